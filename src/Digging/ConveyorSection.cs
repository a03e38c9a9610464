using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// One stretch of the conveyor that feeds the mega-furnace. It runs while the furnace's
    /// conveyor is switched on.
    ///
    /// A stretch is a kinematic rigidbody moved along its own X. Whatever lies on it is carried
    /// by that motion like on a moving platform, while the stretch itself stays in place.
    ///
    /// The slats are purely cosmetic, laid along the stretch and shifted along it at the belt's
    /// speed, wrapping every slat spacing so the belt reads as one band. They change nothing
    /// about the conveying.
    /// </summary>
    public class ConveyorSection : MonoBehaviour
    {
        [SerializeField]
        MegaFurnace furnace;
        [Tooltip("Length of this stretch along its local X.")]
        [SerializeField]
        float length = 5f;
        [Tooltip("Kinematic body of this stretch. It moves things lying on it along its local X.")]
        [SerializeField]
        Rigidbody body;
        [Tooltip("Slats lying along this stretch, children of an object turned like the body.")]
        [SerializeField]
        Transform[] slats;

        Vector3[] m_SlatRest;
        float m_SlatShift;

        void Awake()
        {
            // Rest positions are kept so each frame places the slats from them plus the shift, and
            // no drift builds up.
            m_SlatRest = new Vector3[slats.Length];
            for (var i = 0; i < slats.Length; i++)
            {
                m_SlatRest[i] = slats[i].localPosition;
            }
        }

        void Update()
        {
            // The slats move along the belt while it runs and rest otherwise.
            if (!furnace.IsSpawned || !furnace.ConveyorOn || slats.Length == 0)
            {
                // Stopping leaves the slats at their last shift rather than at rest.
                return;
            }

            // With a length of 5 and 5 slats the pitch is 1, so the shift wraps within [0, 1) and
            // no slat moves more than one spacing from rest. The zero-slat check above keeps this
            // from dividing by zero.
            var pitch = length / slats.Length;
            m_SlatShift = Mathf.Repeat(
                m_SlatShift + furnace.BeltSpeed * Time.deltaTime, pitch);
            for (var i = 0; i < slats.Length; i++)
            {
                slats[i].localPosition = m_SlatRest[i] + Vector3.right * m_SlatShift;
            }
        }

        void FixedUpdate()
        {
            // Only the server carries things.
            if (!furnace.IsSpawned || !furnace.IsServer || !furnace.ConveyorOn)
            {
                return;
            }

            // The body is set back by one step's travel and then moved forward by it again,
            // so it stays where it is while whatever lies on it is carried along by the motion.
            var shift = body.transform.right * (furnace.BeltSpeed * Time.fixedDeltaTime);
            // A speed of 2 with a 0.02 step gives 0.04 units per step along the stretch's own X.
            body.position -= shift;
            body.MovePosition(body.position + shift);
        }
    }
}
