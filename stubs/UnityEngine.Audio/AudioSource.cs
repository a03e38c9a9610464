// Stand-in for Unity's AudioSource (UnityEngine): keeps what is set; isPlaying lasts the clip's length.
using System;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        private AudioClip m_Clip;
        private float m_Volume = 1f;
        private float m_Pitch = 1f;
        private bool m_Loop;
        private bool m_PlayOnAwake = true;

        // Play state: the position in the clip, brought up to Time.time whenever it is read.
        [NonSerialized] private bool m_Playing;
        [NonSerialized] private float m_Position;
        [NonSerialized] private float m_Stamp;
        [NonSerialized] private float m_OneShotEnd = -1f;

        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                // A new clip stops what was playing.
                if (value != m_Clip)
                {
                    m_Playing = false;
                    m_Position = 0f;
                }
                m_Clip = value;
            }
        }

        public float volume
        {
            get => m_Volume;
            set => m_Volume = Mathf.Clamp01(value);
        }

        public float pitch
        {
            get => m_Pitch;
            set
            {
                // The time played so far counts at the old pitch.
                Advance();
                // Unity clamps pitch to -3..3 and plays backwards below zero; this stub keeps any
                // value and only uses its size.
                m_Pitch = value;
            }
        }

        public bool loop
        {
            get => m_Loop;
            set => m_Loop = value;
        }

        public bool playOnAwake
        {
            get => m_PlayOnAwake;
            set => m_PlayOnAwake = value;
        }

        /// Playing the clip, or a one-shot still sounding.
        public bool isPlaying
        {
            get
            {
                Advance();
                return m_Playing || Time.time < m_OneShotEnd;
            }
        }

        /// Seconds into the clip.
        public float time
        {
            get
            {
                Advance();
                return m_Position;
            }
            set
            {
                Advance();
                m_Position = m_Clip != null ? Mathf.Clamp(value, 0f, m_Clip.length) : 0f;
            }
        }

        public void Play()
        {
            if (!isActiveAndEnabled || m_Clip == null)
                return;
            m_Playing = true;
            m_Position = 0f;
            m_Stamp = Time.time;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Position = 0f;
            m_OneShotEnd = -1f;
        }

        /// <summary>
        /// volumeScale is ignored here, while Unity scales the one-shot's loudness by it.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (!isActiveAndEnabled || clip == null)
                return;
            float end = Time.time + clip.length / Mathf.Max(0.01f, Mathf.Abs(m_Pitch));
            m_OneShotEnd = Mathf.Max(m_OneShotEnd, end);
        }

        private void OnEnable()
        {
            if (m_PlayOnAwake && m_Clip != null)
                Play();
        }

        private void OnDisable() => Stop();

        private void Advance()
        {
            float now = Time.time;
            float elapsed = Mathf.Max(0f, now - m_Stamp);
            m_Stamp = now;
            if (!m_Playing)
                return;
            float length = m_Clip != null ? m_Clip.length : 0f;
            m_Position += elapsed * Mathf.Abs(m_Pitch);
            if (m_Position < length)
                return;
            if (m_Loop && length > 0f)
            {
                m_Position %= length;
            }
            else
            {
                m_Playing = false;
                m_Position = 0f;
            }
        }
    }
}
