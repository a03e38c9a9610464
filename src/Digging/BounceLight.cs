/*
 * Lights the tunnel wall where the flashlight beam lands, using a second point light. Each
 * LateUpdate casts a ray along the flashlight's forward axis, up to its range. On a hit, it picks
 * a surface colour from the rock behind the hit and tints the flashlight colour with it. It then
 * eases a stored position and colour toward a spot just off the wall. The bounce intensity moves
 * toward a target that fades with distance and drops to zero when there is no hit. The point light
 * is switched on only while that intensity is above a small threshold.
 */
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// The flashlight's rays that reached the side of the tunnel, shown as light again where
    /// they landed.
    /// </summary>
    public class BounceLight : MonoBehaviour
    {
        [Tooltip("The flashlight whose beam is bounced.")]
        [SerializeField] Light source;

        [Tooltip("Point light placed in the scene hierarchy of the player; moved to where the beam lands.")]
        [SerializeField] Light bounce;

        /// <summary>
        /// A mask of 1 is layer 0 alone.
        /// </summary>
        [SerializeField] LayerMask surfaceMask = 1;

        [Tooltip("Bounce intensity as a share of the flashlight's.")]
        [SerializeField] float strength = 0.1f;

        [Tooltip("How far off the surface the bounce light sits; larger spreads it wider and softer.")]
        [SerializeField] float standOff = 0.7f;

        [Tooltip("How quickly the bounce follows the beam (per second).")]
        [SerializeField] float follow = 10f;

        [Tooltip("How much of the surface colour the bounce keeps: 0 = white light, 1 = fully tinted.")]
        [Range(0f, 1f)]
        [SerializeField] float tint = 0.55f;

        [Header("What the surface throws back")]
        [SerializeField] Color earthAlbedo = new Color(0.42f, 0.3f, 0.19f);
        [SerializeField] Color coalAlbedo = new Color(0.04f, 0.045f, 0.05f);
        [SerializeField] Color peatAlbedo = new Color(0.13f, 0.085f, 0.05f);
        [SerializeField] Color shaleAlbedo = new Color(0.20f, 0.18f, 0.15f);
        [SerializeField] Color otherAlbedo = new Color(0.30f, 0.30f, 0.30f);

        /// <summary>
        /// Smoothed state carried between frames; m_Placed says whether m_Position and m_Color hold
        /// a real spot yet.
        /// </summary>
        Vector3 m_Position;
        Color m_Color;
        float m_Intensity;
        bool m_Placed;

        void LateUpdate()
        {
            // Radiance cascades already light the surface, so a bounce placed anyway would light it twice.
            var wanted = 0f;
            // Trigger colliders are ignored, so only solid geometry can catch the beam.
            if (!RadianceCascadesGI.Active && source.enabled && source.gameObject.activeInHierarchy &&
                Physics.Raycast(source.transform.position, source.transform.forward, out RaycastHit hit, source.range, surfaceMask, QueryTriggerInteraction.Ignore))
            {
                Color albedo = otherAlbedo;
                // The hit collider may sit below the DigCube in the hierarchy; without a cube the
                // wall keeps otherAlbedo.
                var cube = hit.collider.GetComponentInParent<DigCube>();
                if (cube != null)
                {
                    // Sampled 0.3 m back along the normal, so the point lies inside the solid
                    // rather than on its boundary.
                    albedo = cube.RockAt(hit.point - hit.normal * 0.3f) switch
                    {
                        RockType.Coal => coalAlbedo,
                        RockType.Peat => peatAlbedo,
                        RockType.Shale => shaleAlbedo,
                        _ => earthAlbedo
                    };
                }

                Vector3 position = hit.point + hit.normal * standOff;
                // Blends from a grey of the same luminance toward the real albedo, so a tint of 0
                // gives an uncoloured bounce.
                albedo = Color.Lerp(Color.white * albedo.grayscale, albedo, tint);
                Color color = source.color * albedo;

                // On the first hit after being dark, the light snaps to the spot instead of
                // sliding in from an old one.
                if (!m_Placed)
                {
                    m_Position = position;
                    m_Color = color;
                    m_Placed = true;
                }

                // The step is frame-rate independent: with follow 10 and a frame of 1/60 s, t = 1
                // - e^-0.167 ≈ 0.15.
                float t = 1f - Mathf.Exp(-follow * Time.deltaTime);
                m_Position = Vector3.Lerp(m_Position, position, t);
                m_Color = Color.Lerp(m_Color, color, t);
                // Full strength up to half the range, then falling linearly to zero at the range;
                // with range 20 and a hit at 15 m, 2 × (1 - 0.75) = 0.5.
                wanted = source.intensity * strength * Mathf.Clamp01(2f * (1f - hit.distance / source.range));
            }

            // A beam that stopped landing fades out here, so nothing pops.
            m_Intensity = Mathf.MoveTowards(m_Intensity, wanted, source.intensity * strength * follow * 0.5f * Time.deltaTime);

            // Below this level the light is treated as off.
            bool visible = m_Intensity > 0.001f;
            if (bounce.enabled != visible)
            {
                bounce.enabled = visible;
            }

            if (!visible)
            {
                // Clearing this makes the next hit snap rather than ease from where the light last
                // was.
                m_Placed = false;
                return;
            }

            // Colour and intensity are kept apart: the colour is scaled to its brightest channel
            // and the intensity carries the rest.
            float peak = Mathf.Max(m_Color.maxColorComponent, 0.001f);
            bounce.transform.position = m_Position;
            // For example, a colour of (0.5, 0.25, 0.1) gives a peak of 0.5, a light colour of (1,
            // 0.5, 0.2) and half the intensity.
            bounce.color = m_Color / peak;
            bounce.intensity = m_Intensity * peak;
        }
    }
}
