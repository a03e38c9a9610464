// Stand-in for Unity's AudioLowPassFilter (UnityEngine): keeps its cutoff and curve.
namespace UnityEngine
{
    public class AudioLowPassFilter : Behaviour
    {
        private float m_CutoffFrequency = 5000f;
        private AnimationCurve m_CustomCutoffCurve;

        public float cutoffFrequency
        {
            get => m_CutoffFrequency;
            set => m_CutoffFrequency = Mathf.Clamp(value, 10f, 22000f);
        }

        /// The cutoff over the distance to the listener, as a share of 22000 Hz.
        public AnimationCurve customCutoffCurve
        {
            get => m_CustomCutoffCurve;
            set => m_CustomCutoffCurve = value;
        }
    }
}
