// Stand-in for Unity's VideoPlayer (UnityEngine.Video): prepares on the next frame, plays for the
// clip's length of game time and raises its events; no picture or sound.
using System;

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        [field: NonSerialized] public event EventHandler prepareCompleted;
        [field: NonSerialized] public event EventHandler loopPointReached;
        [field: NonSerialized] public event ErrorEventHandler errorReceived;

        private VideoClip m_Clip;

        [NonSerialized] private bool m_Preparing;
        [NonSerialized] private bool m_Prepared;
        [NonSerialized] private bool m_Playing;
        [NonSerialized] private double m_Time;

        public VideoClip clip
        {
            get => m_Clip;
            set
            {
                if (value != m_Clip)
                    Stop();
                m_Clip = value;
            }
        }

        public bool isPlaying => m_Playing;

        /// Prepared on the next frame, then prepareCompleted; without a clip, errorReceived.
        public void Prepare()
        {
            if (!m_Prepared)
                m_Preparing = true;
        }

        /// Plays from where it stands, once prepared (preparing first if need be).
        public void Play()
        {
            Prepare();
            m_Playing = true;
        }

        public void Stop()
        {
            m_Preparing = false;
            m_Prepared = false;
            m_Playing = false;
            m_Time = 0;
        }

        private void Update()
        {
            // Playback counts from the frame after the one it was prepared in.
            if (m_Playing && m_Prepared)
            {
                m_Time += Time.deltaTime;
                double length = m_Clip != null ? m_Clip.length : 0;
                if (m_Time >= length)
                {
                    m_Playing = false;
                    loopPointReached?.Invoke(this);
                }
            }
            if (m_Preparing)
            {
                m_Preparing = false;
                if (m_Clip == null)
                {
                    m_Playing = false;
                    errorReceived?.Invoke(this, "VideoPlayer has no clip to prepare.");
                    return;
                }
                m_Prepared = true;
                prepareCompleted?.Invoke(this);
            }
        }
    }
}
