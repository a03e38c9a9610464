/*
 * Tracks the listener and crossfades two groups of looping sources. The listener is the local
 * player's view, or the menu transform while no player exists. The crossfade follows how far the
 * listener is outside the dig block's bounds. The loop volumes set in the scene are captured in
 * Awake as their full levels. Both groups are scaled by a duck factor that falls as the furnace's
 * timer runs down. On a random timer, and only while mostly inside the cave, it plays a muffled
 * one-shot from the pool. It then fades that sound in and out frame by frame.
 */
using WeldeRia.Digging;
using UnityEngine;

namespace WeldeRia.Audio
{
    /// <summary>
    /// Where the listener is, on two sets of looping sources: the cave ones while he is in the
    /// dig block, the hall ones around it, and a blend of the two within a distance of the block.
    /// Also plays distant, muffled sounds inside the cave, and draws the ambience back while the
    /// furnace runs out.
    /// </summary>
    public class CaveAmbience : MonoBehaviour
    {
        /// <summary>
        /// The cutoff in Hz divided by this gives the 0..1 value written into the filter's custom
        /// cutoff curve.
        /// </summary>
        const float MaxCutoff = 22000f;

        [Tooltip("2D looping sources heard inside the block. Their volume in the scene is their full volume.")]
        [SerializeField] AudioSource[] caveLoops;
        [Tooltip("2D looping sources heard in the hall.")]
        [SerializeField] AudioSource[] hallLoops;
        [Tooltip("Within this many metres of the block the cave fades into the hall.")]
        [SerializeField] float blendDistance = 6f;
        [Tooltip("How fast the loops follow the listener, volume per second.")]
        [SerializeField] float fadeSpeed = 0.6f;
        [Tooltip("Where the menu camera is: the listener while nobody has joined a game.")]
        [SerializeField] Transform menuListener;

        [Header("Distant sounds in the cave")]
        [SerializeField] AudioPool pool;
        [SerializeField] SoundSet distantSounds = new SoundSet();
        [Tooltip("Seconds between two of them (min, max).")]
        [SerializeField] Vector2 interval = new Vector2(14f, 35f);
        [Tooltip("How far from the listener they happen (min, max), metres.")]
        [SerializeField] Vector2 distance = new Vector2(8f, 22f);
        [Tooltip("Seconds a distant sound swells in from silence, so it never starts with a crack...")]
        [SerializeField] float fadeIn = 1.5f;
        [Tooltip("...and dies away at its end instead of stopping dead.")]
        [SerializeField] float fadeOut = 1.5f;
        [Tooltip("Neither fade takes more than this share of a short sound, so a short one still sounds.")]
        [SerializeField, Range(0.05f, 0.5f)] float fadeShareMax = 0.4f;
        [Tooltip("Low-pass cutoff, Hz, of a distant sound at the near and the far end of the distance range: the rock in between muffles it. Needs an AudioLowPassFilter on the pool's sources.")]
        [SerializeField] Vector2 muffleCutoff = new Vector2(1600f, 600f);

        [Header("Furnace running out")]
        [Tooltip("At or below this many seconds on the furnace's timer the ambience draws back...")]
        [SerializeField] float duckBelowSeconds = 30f;
        [Tooltip("...down to this share of its volume when the timer is out, so the fire and the ticking stand out.")]
        [SerializeField, Range(0f, 1f)] float duckedVolume = 0.35f;

        /// <summary>
        /// These are the full volumes captured once, so each Apply scales from them instead of
        /// compounding earlier writes.
        /// </summary>
        float[] m_CaveVolumes;
        float[] m_HallVolumes;
        /// <summary>
        /// -1 means no weight yet. The first Update then snaps straight to the target instead of
        /// fading from a stale value.
        /// </summary>
        float m_CaveWeight = -1f;
        float m_Duck = 1f;
        float m_NextDistant;
        AudioSource m_Distant;
        AudioClip m_DistantClip;
        float m_DistantVolume;
        float m_DistantIn;
        float m_DistantOut;

        void Awake()
        {
            m_CaveVolumes = Volumes(caveLoops);
            m_HallVolumes = Volumes(hallLoops);
        }

        void OnEnable()
        {
            // The loops are silenced before they start, so nothing is heard at full volume before
            // the first Update sets the weights.
            Apply(caveLoops, m_CaveVolumes, 0f);
            Apply(hallLoops, m_HallVolumes, 0f);
            foreach (AudioSource source in caveLoops)
                source.Play();
            foreach (AudioSource source in hallLoops)
                source.Play();
            m_CaveWeight = -1f;
            // The first distant sound waits a whole random interval.
            m_NextDistant = Time.time + Random.Range(interval.x, interval.y);
        }

        static float[] Volumes(AudioSource[] sources)
        {
            float[] volumes = new float[sources.Length];
            for (int i = 0; i < sources.Length; i++)
                volumes[i] = sources[i].volume;
            return volumes;
        }

        static void Apply(AudioSource[] sources, float[] volumes, float weight)
        {
            for (int i = 0; i < sources.Length; i++)
                sources[i].volume = volumes[i] * weight;
        }

        Transform Listener()
        {
            CoopPlayer player = CoopPlayer.Local;
            if (player != null && player.View != null)
                return player.View.transform;
            return menuListener;
        }

        void Update()
        {
            Transform listener = Listener();
            DigCube cube = DigCube.Instance;
            if (listener == null || cube == null)
                return;

            Vector3 ear = listener.position;
            // SqrDistance is 0 anywhere inside the bounds, which gives a target of 1. With
            // blendDistance 6 and the listener 3 m outside, the target is 1 - 0.5 = 0.5. At 6 m or
            // more it is 0.
            float outside = Mathf.Sqrt(cube.WorldBounds.SqrDistance(ear));
            float target = 1f - Mathf.Clamp01(outside / Mathf.Max(0.01f, blendDistance));
            // At fadeSpeed 0.6, a full crossfade from hall to cave takes about 1.7 s.
            m_CaveWeight = m_CaveWeight < 0f
                ? target
                : Mathf.MoveTowards(m_CaveWeight, target, fadeSpeed * Time.deltaTime);

            MegaFurnace furnace = MegaFurnace.Instance;
            float duck = 1f;
            if (furnace != null && duckBelowSeconds > 0f)
            {
                // While sucking, the ambience is fully ducked. While starving, the duck follows
                // the timer: 15 s left with duckBelowSeconds 30 gives 0.5, so duck = Lerp(0.35, 1,
                // 0.5) = 0.675. Otherwise there is no duck.
                float toDuck = furnace.IsSucking
                    ? 0f
                    : furnace.IsStarving
                        ? Mathf.Clamp01(furnace.SecondsLeft / duckBelowSeconds)
                        : 1f;
                duck = Mathf.Lerp(duckedVolume, 1f, toDuck);
            }
            // The duck factor moves at most 1 per second, so ducking changes stay gradual.
            m_Duck = Mathf.MoveTowards(m_Duck, duck, Time.deltaTime);

            Apply(caveLoops, m_CaveVolumes, m_CaveWeight * m_Duck);
            Apply(hallLoops, m_HallVolumes, (1f - m_CaveWeight) * m_Duck);
            // The fade runs every frame, before the spawn timer is checked, so a playing distant
            // sound keeps being shaped between spawns.
            ShapeDistant();

            if (Time.time < m_NextDistant)
                return;

            // The timer is rescheduled even when the spawn is skipped below, so a skipped sound
            // waits a full new interval.
            m_NextDistant = Time.time + Random.Range(interval.x, interval.y);
            if (m_CaveWeight < 0.5f || pool == null)
                return;

            // Somewhere around the listener, kept inside the block.
            Vector3 direction = Random.onUnitSphere;
            // The vertical part is folded upward and halved, so sounds come from level or above.
            // The direction is normalized again afterwards because its length changed.
            direction.y = Mathf.Abs(direction.y) * 0.5f;
            Vector3 point = ear + direction.normalized * Random.Range(distance.x, distance.y);
            // Clamping into the block can pull the point nearer than the chosen distance.
            point = cube.WorldBounds.ClosestPoint(point);

            // The sound starts at volume 0. ShapeDistant raises it from there.
            AudioSource source = pool.PlayAt(distantSounds, point, 0f);
            if (source == null)
                return;
            if (source.TryGetComponent(out AudioLowPassFilter muffle))
            {
                // InverseLerp clamps, so a point pulled nearer than the minimum gets the near
                // cutoff. For a 15 m point with a range of 8..22, fraction is 0.5, giving a cutoff
                // of 1100 Hz and a curve value of 0.05.
                float fraction = Mathf.InverseLerp(
                    distance.x, distance.y, Vector3.Distance(ear, point));
                float cutoff = Mathf.Lerp(muffleCutoff.x, muffleCutoff.y, fraction);
                muffle.customCutoffCurve = AnimationCurve.Constant(0f, 1f, Mathf.Clamp01(cutoff / MaxCutoff));
                muffle.cutoffFrequency = cutoff;
            }

            m_Distant = source;
            m_DistantClip = source.clip;
            m_DistantVolume = distantSounds.volume;
            // This is the playing time in real seconds. A 5 s clip at pitch 1.06 lasts about 4.72
            // s.
            float duration = m_DistantClip.length / Mathf.Max(0.01f, Mathf.Abs(source.pitch));
            // Each fade is capped at its share of the sound. For a 2 s sound with share 0.4,
            // fadeIn 1.5 becomes 0.8 s.
            m_DistantIn = Mathf.Min(fadeIn, duration * fadeShareMax);
            m_DistantOut = Mathf.Min(fadeOut, duration * fadeShareMax);
        }

        // Fades the distant sound in at its start and out at its end.
        void ShapeDistant()
        {
            if (m_Distant == null)
                return;
            // If the source has stopped or the pool gave it another clip, tracking stops, so
            // another sound's volume is not overwritten.
            if (!m_Distant.isPlaying || m_Distant.clip != m_DistantClip)
            {
                m_Distant = null;
                return;
            }

            float speed = Mathf.Max(0.01f, Mathf.Abs(m_Distant.pitch));
            float time = m_Distant.time / speed;
            float left = (m_DistantClip.length - m_Distant.time) / speed;
            // The shape is the lower of the fade-in and fade-out ramps. At 0.4 s into a 0.8 s
            // fade-in, the shape is 0.5, and SmoothStep keeps the sound at half volume.
            float shape = Mathf.Min(
                m_DistantIn > 0f ? Mathf.Clamp01(time / m_DistantIn) : 1f,
                m_DistantOut > 0f ? Mathf.Clamp01(left / m_DistantOut) : 1f);
            m_Distant.volume = m_DistantVolume * Mathf.SmoothStep(0f, 1f, shape);
        }
    }
}
