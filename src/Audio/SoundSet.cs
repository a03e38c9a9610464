using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace WeldeRia.Audio
{
    /// <summary>
    /// One effect as a list of clip variations plus a base volume and a pitch range, so the same
    /// sound never plays twice in a row as the same sample. Plays through the source it is handed.
    /// </summary>
    [Serializable]
    public class SoundSet
    {
        public AudioClip[] clips;
        [Range(0f, 1f)] public float volume = 1f;
        [Tooltip("Pitch is picked between these two values on every play.")]
        public Vector2 pitch = new Vector2(0.94f, 1.06f);

        /// <summary>
        /// Not saved with the set, so every load starts with no previous pick.
        /// </summary>
        [NonSerialized] int m_Last = -1;

        public bool IsEmpty => clips == null || clips.Length == 0;

        /// <summary>
        /// A random clip, never the one of the previous play while another variation exists.
        /// </summary>
        public AudioClip Pick()
        {
            if (IsEmpty)
                return null;

            int pick = Random.Range(0, clips.Length);
            // A repeat moves on to the next clip, which doubles that clip's odds. With 3 clips and
            // 1 last, clip 2 comes at 2/3 and clip 0 at 1/3.
            if (clips.Length > 1 && pick == m_Last)
                pick = (pick + 1) % clips.Length;
            m_Last = pick;
            return clips[pick];
        }

        public float RandomPitch()
        {
            return Random.Range(pitch.x, pitch.y);
        }

        /// <summary> Plays a random variation once on the given source. </summary>
        public void Play(AudioSource source, float volumeScale = 1f)
        {
            // A disabled source cannot play, and the call would only log a warning.
            if (source == null || !source.isActiveAndEnabled)
                return;
            AudioClip clip = Pick();
            if (clip == null)
                return;

            // Pitch belongs to the source, so it also changes any one-shot still sounding on it.
            source.pitch = RandomPitch();
            source.PlayOneShot(clip, volume * volumeScale);
        }
    }
}
