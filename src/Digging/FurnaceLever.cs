using Unity.Netcode;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// The industrial lever by the mega-furnace that switches its conveyor.
    /// It leans one way while the belt is off and the other while it is running, and the
    /// handle glides between the two.
    /// </summary>
    public class FurnaceLever : MonoBehaviour
    {
        [SerializeField]
        MegaFurnace furnace;
        [Tooltip("Pivot of the handle; it leans around its local X.")]
        [SerializeField]
        Transform handle;
        [Tooltip("Lean of the handle when the conveyor is off; the opposite when it is on.")]
        [SerializeField]
        float offAngle = -40f;
        [SerializeField]
        float leanSpeed = 12f;

        float m_Angle;
        float m_TargetAngle;

        void Awake()
        {
            // The handle starts leaning as off, whatever the conveyor's state, until Show is
            // called.
            m_Angle = m_TargetAngle = offAngle;
            Apply();
        }

        public void Pull()
        {
            if (furnace.IsSpawned)
            {
                // The handle does not move here; only Show changes its target.
                furnace.ToggleConveyorRpc();
            }
        }

        public void Show(bool on)
        {
            // An off lean of -40 gives 40 when on.
            m_TargetAngle = on ? -offAngle : offAngle;
        }

        void Update()
        {
            if (Mathf.Approximately(m_Angle, m_TargetAngle))
            {
                return;
            }

            // Speed scales with the remaining gap, so an 80 degree swing at leanSpeed 12 starts at
            // 960 degrees per second. The floor of 1 keeps the last degree from crawling.
            m_Angle = Mathf.MoveTowards(
                m_Angle, m_TargetAngle,
                Mathf.Max(1f, Mathf.Abs(m_TargetAngle - m_Angle)) * leanSpeed * Time.deltaTime);
            Apply();
        }

        void Apply()
        {
            handle.localRotation = Quaternion.Euler(m_Angle, 0f, 0f);
        }
    }
}
