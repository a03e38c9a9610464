using UnityEngine;

namespace WeldeRia.Player
{
    /// <summary>
    /// Moves the head on its own. Four things happen: a kick; the ground coming up when the
    /// player lands; a step; running widening the view.
    /// </summary>
    public class CameraJuice : MonoBehaviour
    {
        /// <summary>
        /// One setting from 0 to 1 that scales every effect below. It is read from PlayerPrefs on
        /// the first get and cached after that; a set writes to PlayerPrefs only when the clamped
        /// value differs from the current one.
        /// </summary>
        public static float Intensity
        {
            get
            {
                // The stored value is clamped to 0–1 and so is never negative, which means
                // PlayerPrefs is read at most once.
                if (s_Intensity < 0)
                {
                    s_Intensity = Mathf.Clamp01(PlayerPrefs.GetFloat(IntensityKey, 1f));
                }

                return s_Intensity;
            }
            set
            {
                value = Mathf.Clamp01(value);
                // Calling the getter here loads the saved value first, so setting the value it
                // already has writes nothing.
                if (Mathf.Approximately(value, Intensity))
                {
                    return;
                }

                s_Intensity = value;
                PlayerPrefs.SetFloat(IntensityKey, value);
            }
        }

        /// <summary>The camera of the player on this machine.</summary>
        public static CameraJuice Local { get; private set; }

        /// <summary>Offset of the head from where it rests: shake, bob and landing dip.</summary>
        public Vector3 Position { get; private set; }

        /// <summary>Rotation of the head: shake, kick, the roll of a step and lean.</summary>
        public Quaternion Rotation { get; private set; } = Quaternion.identity;

        const string IntensityKey = "camera.shake";

        /// <summary>
        /// -1 marks the setting as not yet read.
        /// </summary>
        static float s_Intensity = -1f;

        [Header("Shake")]
        [Tooltip("Rotation at full trauma, degrees: pitch, yaw, roll.")]
        [SerializeField] Vector3 maxShakeAngles = new Vector3(3.2f, 2.4f, 2.8f);
        [Tooltip("Offset at full trauma, metres.")]
        [SerializeField] float maxShakeOffset = 0.05f;
        [Tooltip("How fast the shake wanders, per second.")]
        [SerializeField] float shakeFrequency = 24f;
        [Tooltip("Trauma lost per second.")]
        [SerializeField] float traumaDecay = 1.8f;

        [Header("Kick")]
        [Tooltip("Spring that brings a kicked head back.")]
        [SerializeField] float kickStiffness = 260f;
        [SerializeField] float kickDamping = 22f;

        [Header("Walking")]
        [Tooltip("Metres walked per full bob cycle: two steps.")]
        [SerializeField] float bobCycleLength = 3.4f;
        [SerializeField] float bobHeight = 0.028f;
        [SerializeField] float bobSide = 0.018f;
        [Tooltip("Roll of the head with each step, degrees.")]
        [SerializeField] float bobRoll = 0.35f;
        [Tooltip("How fast the bob fades in and out, per second.")]
        [SerializeField] float bobFade = 6f;

        [Header("Landing")]
        [Tooltip("Metres the head dips per m/s of fall speed.")]
        [SerializeField] float landingDipPerSpeed = 0.014f;
        [SerializeField] float maxLandingDip = 0.16f;
        [SerializeField] float landingStiffness = 120f;
        [SerializeField] float landingDamping = 14f;

        [Header("Field of view")]
        [Tooltip("How fast the field of view follows what is asked of it, per second.")]
        [SerializeField] float fovFollow = 3f;
        [Tooltip("The camera whose field of view this widens.")]
        [SerializeField] Camera view;

        [Header("Lean")]
        [Tooltip("How fast the head tips over to where it is dragged, per second.")]
        [SerializeField] float leanFollow = 2.5f;

        float m_Trauma;
        float m_Sustained;
        float m_FovTarget;
        float m_Fov;
        float m_BaseFov;
        float m_LeanTarget;
        float m_Lean;
        Vector3 m_Kick;
        Vector3 m_KickVelocity;
        float m_Dip;
        float m_DipVelocity;
        float m_BobPhase;
        float m_BobWeight;
        float m_Seed;

        void Awake()
        {
            if (view != null)
            {
                m_BaseFov = view.fieldOfView;
            }

            m_Seed = Random.value * 100f;
        }

        void OnDisable()
        {
            // Clearing Local here stops ShakeAt from reaching a camera that is disabled.
            if (Local == this)
            {
                Local = null;
            }
        }

        /// <summary>
        /// Only one camera is Local at a time: true replaces whichever was Local, and false clears
        /// Local only if it is this one.
        /// </summary>
        public void SetLocal(bool local)
        {
            if (local)
            {
                Local = this;
                return;
            }

            if (Local == this)
            {
                Local = null;
            }
        }

        /// <summary>Shake that decays on its own.</summary>
        public void AddTrauma(float amount)
        {
            // Trauma is scaled by the intensity in force when it is added, and it is capped at 1.
            m_Trauma = Mathf.Clamp01(m_Trauma + amount * Intensity);
        }

        /// <summary>The same shake but held rather than decaying, for a roof that is coming down.</summary>
        public void Sustain(float amount)
        {
            // The strongest request wins rather than the requests adding up. Tick clears it, so
            // the shake only holds while something keeps calling this.
            m_Sustained = Mathf.Max(m_Sustained, amount * Intensity);
        }

        /// <summary>Widens the field of view by degrees while asked for each tick; eases back once no longer asked.</summary>
        public void WidenFov(float degrees)
        {
            // The widest request of the tick wins, and Tick clears it again.
            m_FovTarget = Mathf.Max(m_FovTarget, degrees * Intensity);
        }

        /// <summary>
        /// The head tipping over, degrees, to the side the force is pulling. Asked for each tick
        /// by whatever is dragging it; once that stops asking, the head lifts back up on its own.
        /// The kicks and the bob ride over the top.
        /// </summary>
        public void Lean(float degrees)
        {
            degrees *= Intensity;
            // The pull with the largest magnitude wins and keeps its sign; on a tie the first one
            // stays.
            if (Mathf.Abs(degrees) > Mathf.Abs(m_LeanTarget))
            {
                m_LeanTarget = degrees;
            }
        }

        /// <summary>A one-off jolt of the head, degrees by axis: pitch, yaw, roll.</summary>
        public void Kick(Vector3 degrees)
        {
            // Adds to the spring's velocity, so kicks that come close together stack. At intensity
            // 1 a 2° pitch kick adds 2 × 260 × 0.12 = 62.4°/s.
            m_KickVelocity += degrees * (kickStiffness * 0.12f * Intensity);
        }

        /// <summary>The ground coming up when the player lands. Harder the longer they fell.</summary>
        public void Land(float fallSpeed)
        {
            // The dip is capped, and intensity is applied when Tick outputs it. A fall at 8 m/s
            // gives 0.112 m × 120 × 0.12, about 1.6 m/s downward.
            m_DipVelocity -= Mathf.Min(maxLandingDip, fallSpeed * landingDipPerSpeed) * landingStiffness * 0.12f;
        }

        /// <summary>Whatever happened at a point in the tunnel, felt the more nearly it was there.</summary>
        public static void ShakeAt(Vector3 point, float amount, float radius)
        {
            // A radius of zero or less would make the division below meaningless, so nothing
            // shakes.
            if (Local == null || radius <= 0f)
            {
                return;
            }

            float distance = Vector3.Distance(Local.transform.position, point);
            float nearness = 1f - Mathf.Clamp01(distance / radius);
            if (nearness > 0f)
            {
                // Falloff is squared: at half the radius a quarter of the amount arrives, and at
                // or beyond the radius nothing does.
                Local.AddTrauma(amount * nearness * nearness);
            }
        }

        public void Tick(float deltaTime, float walked, bool grounded)
        {
            // The speed below divides by deltaTime.
            if (deltaTime <= 0f)
            {
                return;
            }

            m_Trauma = Mathf.Max(0f, m_Trauma - traumaDecay * deltaTime);
            float shake = Mathf.Clamp01(Mathf.Max(m_Trauma, m_Sustained));
            // Squaring keeps light trauma subtle: a trauma of 0.5 shakes at 0.25.
            shake *= shake;
            m_Sustained = 0f; // Held afresh every tick that asks for it.

            float time = Time.time * shakeFrequency;
            var angles = new Vector3(
                maxShakeAngles.x * Noise(time, 0),
                maxShakeAngles.y * Noise(time, 1),
                maxShakeAngles.z * Noise(time, 2)) * shake;
            var offset = new Vector3(Noise(time, 3), Noise(time, 4), 0f) * (maxShakeOffset * shake);

            // Springs, semi-implicit Euler.
            m_KickVelocity += (-m_Kick * kickStiffness - m_KickVelocity * kickDamping) * deltaTime;
            // Position is updated with the new velocity. Swapping these two lines gives explicit
            // Euler, which gains energy with stiff springs.
            m_Kick += m_KickVelocity * deltaTime;
            m_DipVelocity += (-m_Dip * landingStiffness - m_DipVelocity * landingDamping) * deltaTime;
            m_Dip += m_DipVelocity * deltaTime;

            // Bob with the walked distance, not Time: stopping stops the head.
            float speed = walked / deltaTime;
            // Walking starts above 0.5 m/s, and the bob reaches full weight at 5 m/s.
            bool walking = grounded && speed > 0.5f;
            m_BobWeight = Mathf.MoveTowards(m_BobWeight, walking ? Mathf.Clamp01(speed / 5f) : 0f, bobFade * deltaTime);
            if (walking)
            {
                // With a 3.4 m cycle, walking 0.85 m advances the phase by a quarter cycle (π/2).
                // The 0.1 floor guards against a cycle length of zero.
                m_BobPhase = Mathf.Repeat(m_BobPhase + walked / Mathf.Max(0.1f, bobCycleLength) * Mathf.PI * 2f, Mathf.PI * 2f);
            }

            // |cos| dips twice per cycle, once per step, while the sideways sway and roll happen
            // once per cycle.
            var bob = new Vector3(Mathf.Sin(m_BobPhase) * bobSide, -Mathf.Abs(Mathf.Cos(m_BobPhase)) * bobHeight, 0f) * m_BobWeight;
            float roll = Mathf.Sin(m_BobPhase) * bobRoll * m_BobWeight;

            // One setting dials the bob and the landing dip down too.
            float intensity = Intensity;
            bob *= intensity;
            roll *= intensity;

            // Exponential easing that reaches the same point over the same time at any frame rate.
            m_Lean = Mathf.Lerp(m_Lean, m_LeanTarget, 1f - Mathf.Exp(-leanFollow * deltaTime));
            m_LeanTarget = 0f; // Held only while something keeps pulling.

            // The kick and lean were already scaled when they were asked for, and the shake
            // through trauma, so only the roll is scaled here.
            Rotation = Quaternion.Euler(angles.x + m_Kick.x, angles.y + m_Kick.y, angles.z + m_Kick.z + roll + m_Lean);
            // The landing dip is scaled here because Land does not scale it.
            Position = offset + bob + Vector3.up * (m_Dip * intensity);

            if (view != null)
            {
                m_Fov = Mathf.Lerp(m_Fov, m_FovTarget, 1f - Mathf.Exp(-fovFollow * deltaTime));
                view.fieldOfView = m_BaseFov + m_Fov;
            }

            // This is cleared even without a view, so requests never pile up.
            m_FovTarget = 0f; // Held only while something keeps asking for it.
        }

        /// <summary>
        /// Perlin output is remapped to roughly -1..1. Each channel reads a row 17.3 apart so the
        /// axes move independently, and the random seed keeps two cameras out of step.
        /// </summary>
        float Noise(float time, float channel) => (Mathf.PerlinNoise(time, m_Seed + channel * 17.3f) * 2f) - 1f;
    }
}
