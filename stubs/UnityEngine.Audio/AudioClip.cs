// Stand-in for Unity's AudioClip (UnityEngine): no samples, only the length they would last.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private int m_Samples;
        private int m_Frequency;

        private AudioClip() { }

        /// Seconds: samples per channel over the sample rate.
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        /// Unity's way to make a clip in code; the start uses it to make clips of a given length.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip { m_Samples = lengthSamples, m_Frequency = frequency };
            clip.name = name;
            return clip;
        }
    }
}
