// Stand-in for Unity's ParticleSystem (UnityEngine): keeps its settings as set and counts its live
// particles plainly: Emit and the rate over time (while playing) add them, and each lives its start
// lifetime of simulated time. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Unity's ParticleSystem is a Component; the stand-in is a Behaviour so the frame loop steps it.
    public sealed class ParticleSystem : Behaviour
    {
        // Unity's defaults for a new system.
        private float m_SimulationSpeed = 1f;
        private float m_StartLifetime = 5f;
        private int m_MaxParticles = 1000;
        private bool m_PlayOnAwake = true;
        private MinMaxCurve m_RateOverTime = 10f;

        // Live particles, as the simulated seconds each has left.
        [NonSerialized] private readonly List<float> m_Left = new List<float>();
        // The part of a particle the rate has owed so far.
        [NonSerialized] private float m_Owed;
        [NonSerialized] private bool m_Emitting;
        [NonSerialized] private bool m_AutoPlay;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public int particleCount => m_Left.Count;

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                system.m_AutoPlay = false;
                system.m_Emitting = true;
            }
        }

        /// Stops emitting; the live particles run out their lifetimes.
        public void Stop(bool withChildren = true)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                system.m_AutoPlay = false;
                system.m_Emitting = false;
            }
        }

        public void Emit(int count) => Spawn(count);

        public void Emit(EmitParams emitParams, int count) => Spawn(count);

        private ParticleSystem[] Family(bool withChildren)
            => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        private void Spawn(int count)
        {
            // An inactive system simulates nothing, and a system holds at most maxParticles.
            if (!gameObject.activeInHierarchy || m_StartLifetime <= 0f)
                return;
            count = Math.Min(count, m_MaxParticles - m_Left.Count);
            for (int i = 0; i < count; i++)
                m_Left.Add(m_StartLifetime);
        }

        private void OnEnable() => m_AutoPlay = true;

        private void OnDisable()
        {
            m_Emitting = false;
            m_Left.Clear();
            m_Owed = 0f;
        }

        private void Update()
        {
            // Play on awake, once whoever set the system up this frame has had their say.
            if (m_AutoPlay)
            {
                m_AutoPlay = false;
                m_Emitting |= m_PlayOnAwake;
            }
            float dt = Time.deltaTime * m_SimulationSpeed;
            for (int i = 0; i < m_Left.Count; i++)
                m_Left[i] -= dt;
            m_Left.RemoveAll(left => left <= 0f);
            if (m_Emitting)
            {
                m_Owed += Math.Max(0f, m_RateOverTime.constant) * dt;
                int whole = (int)m_Owed;
                m_Owed -= whole;
                Spawn(whole);
            }
        }

        public struct MinMaxCurve
        {
            private float m_Constant;

            public MinMaxCurve(float constant)
            {
                m_Constant = constant;
            }

            public float constant
            {
                get => m_Constant;
                set => m_Constant = value;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// A view of the system: what is set on it is set on the system.
        public struct MainModule
        {
            private readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system)
            {
                m_System = system;
            }

            public float simulationSpeed
            {
                get => m_System.m_SimulationSpeed;
                set => m_System.m_SimulationSpeed = value;
            }

            public bool playOnAwake
            {
                get => m_System.m_PlayOnAwake;
                set => m_System.m_PlayOnAwake = value;
            }
        }

        /// A view of the system's emission: what is set on it is set on the system.
        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;

            internal EmissionModule(ParticleSystem system)
            {
                m_System = system;
            }

            public MinMaxCurve rateOverTime
            {
                get => m_System.m_RateOverTime;
                set => m_System.m_RateOverTime = value;
            }

            /// For a constant rate, the rate itself.
            public float rateOverTimeMultiplier
            {
                get => m_System.m_RateOverTime.constant;
                set => m_System.m_RateOverTime.constant = value;
            }
        }

        /// What one Emit call overrides on its particles.
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
        }
    }
}
