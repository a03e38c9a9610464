using System.Collections.Generic;
using WeldeRia.Audio;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// The scanner's drawing.
    ///
    /// A scan sweeps a box ahead of the scanner and marks the fuel it finds
    /// with coloured points, which light up in a wave running away from the
    /// scanner. If the ventilation grate lies within range and ahead, it is
    /// marked too.
    /// </summary>
    public class ScanMarkers : MonoBehaviour
    {
        [Header("Sweep")]
        [Tooltip("How far ahead the scanner looks, metres.")]
        [SerializeField] private float length = 16f;
        [Tooltip("Width and height of the swept box, metres.")]
        [SerializeField] private float width = 4f;
        [Tooltip("Distance between two probed points, metres; the rock's samples are half a metre apart.")]
        [SerializeField] private float step = 1f;
        [Tooltip("How fast the sweep runs away from the scanner, m/s: further points light up later.")]
        [SerializeField] private float sweepSpeed = 28f;
        [Tooltip("Colour of a point by rock: earth (unused), coal, peat, oil shale.")]
        [SerializeField] private Color[] rockColors =
        {
            Color.clear, new Color(0.35f, 0.75f, 1f), new Color(1f, 0.6f, 0.15f), new Color(0.85f, 0.4f, 1f)
        };
        [SerializeField] private float pointSize = 0.22f;

        [Header("Ventilation")]
        [Tooltip("From how far the scanner picks up the ventilation grate, metres.")]
        [SerializeField] private float ventRange = 40f;
        [Tooltip("Half-angle of the cone ahead of the scanner in which it picks the grate up.")]
        [SerializeField] private float ventHalfAngle = 35f;
        [SerializeField] private Color ventColor = new Color(0.3f, 1f, 0.45f);
        [SerializeField] private float ventSize = 3f;

        [Header("Points")]
        [Tooltip("The points: a system that only ever emits what this asks for, drawn through the rock.")]
        [SerializeField] private ParticleSystem points;

        [Header("Sounds")]
        [Tooltip("3D source; it is moved to where the scan was made.")]
        [SerializeField] private AudioSource scanAudio;
        [SerializeField] private SoundSet scanSound = new SoundSet();
        [Tooltip("The grate has been picked up.")]
        [SerializeField] private SoundSet ventSound = new SoundSet();

        /// <summary>The one scanner drawing in the scene.</summary>
        public static ScanMarkers Instance { get; private set; }

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            // Only the registered instance clears the reference, so destroying another copy leaves
            // the current one in place.
            if (Instance == this) Instance = null;
        }

        private readonly List<Mark> m_Pending = new List<Mark>();

        private struct Mark { public float Time; public Vector3 Position; public Color32 Color; public float Size; }

        /// <summary>
        /// Sweeps the box ahead of the scanner and lights whatever fuel is in
        /// it, and picks the grate up if it is in range and ahead. Returns the
        /// distance to the grate, or -1 if it was not picked up.
        /// </summary>
        public float Scan(Vector3 origin, Vector3 forward)
        {
            // Normalized so that along, side and across measure metres.
            forward.Normalize();

            // Two axes across the scan direction, for the sweep's grid.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // Scanning straight up or down makes the cross product vanish; world right is used
            // instead.
            right = right.sqrMagnitude > 1e-3f ? right.normalized : Vector3.right;
            Vector3 upward = Vector3.Cross(forward, right);

            if (scanAudio != null) scanAudio.transform.position = origin;
            scanSound.Play(scanAudio);

            float now = Time.time;
            var cube = DigCube.Instance;
            if (cube != null)
            {
                float half = width * 0.5f;
                int probes = 0;
                // Probes sit at the centres of step-sized cells. The defaults give 16 along by 4 ×
                // 4 across, 256 probes per scan.
                for (float along = step * 0.5f; along < length; along += step)
                for (float side = -half + step * 0.5f; side < half; side += step)
                for (float across = -half + step * 0.5f; across < half; across += step)
                {
                    // Counted for every probe, hit or miss, so a probe's nudge depends only on its
                    // place in the grid.
                    probes++;
                    // A little of each axis, reproducibly, so the marks are not
                    // seen through a perfect lattice.
                    var p = origin + forward * (along + Nudge(probes, 1) * step)
                                 + right * (side + Nudge(probes, 2) * step)
                                 + upward * (across + Nudge(probes, 3) * step);

                    // Misses are skipped. The mark goes at the position FuelAt returns, not at the
                    // probe.
                    if (!cube.FuelAt(p, out var rock, out var at)) continue;

                    // The colours follow RockType order; an out-of-range rock takes the last
                    // colour.
                    var color = rockColors[Mathf.Clamp((int)rock, 0, rockColors.Length - 1)];
                    // Delay grows with distance: at the defaults the far end lights up 16 / 28 ≈
                    // 0.57 s after the scan.
                    m_Pending.Add(new Mark
                    {
                        Time = now + along / sweepSpeed,
                        Position = at,
                        Color = color,
                        Size = pointSize
                    });
                }
            }

            // The grate, if there is one.
            var vent = VentExit.Instance;
            // −1 means the grate was not picked up, since 0 is a valid distance.
            if (vent == null) return -1f;

            var to = vent.transform.position - origin;
            float distance = to.magnitude;
            if (distance > ventRange || Vector3.Angle(forward, to) > ventHalfAngle)
                return -1f;

            // The grate lights up when the sweep reaches the far end of the box, whatever its
            // actual distance.
            m_Pending.Add(new Mark
            {
                Time = now + length / sweepSpeed,
                Position = vent.transform.position,
                Color = ventColor,
                Size = ventSize
            });
            ventSound.Play(scanAudio);

            return distance;
        }

        /// <summary>
        /// An offset in [−0.5, 0.5] that is the same for the same mark on
        /// every client, so that two scanners agree on where a layer's
        /// points lie.
        /// </summary>
        private static float Nudge(int index, int axis)
        {
            // The same index and axis always give the same offset, at most half a step either way.
            int h = index * 73856093 ^ axis * 19349663;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            // The low 16 bits divided by 65535 give [0, 1], shifted to [−0.5, 0.5].
            return ((h ^ (int)((uint)h >> 15)) & 0xFFFF) / 65535f - 0.5f;
        }

        private void Update()
        {
            // Without a particle system the marks stay queued.
            if (m_Pending.Count == 0 || points == null) return;

            float now = Time.time;
            // Runs backwards so RemoveAt does not skip a mark; marks not yet due stay in the
            // queue.
            for (int i = m_Pending.Count - 1; i >= 0; i--)
            {
                var mark = m_Pending[i];
                if (mark.Time > now) continue;

                points.Emit(new ParticleSystem.EmitParams
                {
                    position = mark.Position,
                    startColor = mark.Color,
                    startSize = mark.Size,
                    velocity = Vector3.zero
                }, 1);
                m_Pending.RemoveAt(i);
            }
        }
    }
}
