using UnityEngine;

namespace WeldeRia.Audio
{
    /// <summary>
    /// A pool of AudioSources placed where a sound is wanted, one-shot and 3D. Children of this
    /// GameObject configured once in the Inspector: spatial blend, distance rolloff, mixer group
    /// and source count.
    /// </summary>
    public class AudioPool : MonoBehaviour
    {
        [Tooltip("Children with 3D AudioSources routed to the SFX group.")]
        [SerializeField] AudioSource[] sources;

        /// <summary>
        /// Where the search for a free source starts. It always stays within 0..sources.Length-1.
        /// </summary>
        int m_Next;

        /// <summary> Plays a random clip of the set. Null when there is nothing to play. </summary>
        public AudioSource PlayAt(SoundSet sound, Vector3 position, float volumeScale = 1f)
        {
            if (sound == null || sources == null || sources.Length == 0)
                return null;

            AudioClip clip = sound.Pick();
            if (clip == null)
                return null;

            // The next source in turn, preferring one that has finished; when all are busy the
            // next one in turn is taken over.
            AudioSource source = sources[m_Next];
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource candidate = sources[(m_Next + i) % sources.Length];
                if (candidate.isPlaying)
                    continue;
                source = candidate;
                break;
            }
            // The next search starts just after the source used. With 4 sources and index 3 taken,
            // it wraps to 0.
            m_Next = (System.Array.IndexOf(sources, source) + 1) % sources.Length;

            source.transform.position = position;
            source.clip = clip;
            source.pitch = sound.RandomPitch();
            // A volumeScale of 0 starts the sound silent, for callers that fade it in themselves.
            source.volume = sound.volume * volumeScale;
            source.Play();
            return source;
        }
    }
}
