using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// Current running along the power cable while the furnace is alive: a
    /// band flowing along the cable, like current flowing through a conductor.
    /// It fades while the furnace sucks instead of burning, and moves faster
    /// while the conveyor runs.
    /// </summary>
    public class CableCurrent : MonoBehaviour
    {
        static readonly int FlowId = Shader.PropertyToID("_Flow");
        static readonly int FlowSpeedId = Shader.PropertyToID("_FlowSpeed");
        static readonly int FlowOffsetId = Shader.PropertyToID("_FlowOffset");

        [SerializeField] MegaFurnace furnace;
        [Tooltip("Renderers with the Power Cable material.")]
        [SerializeField] Renderer[] cable;
        [Tooltip("Pulse speed, m/s, while the furnace only burns.")]
        [SerializeField] float idleSpeed = 3f;
        [Tooltip("Pulse speed, m/s, while the conveyor runs as well.")]
        [SerializeField] float conveyorSpeed = 7f;
        [Tooltip("How fast the strength and the speed follow the furnace's state, per second.")]
        [SerializeField] float response = 2f;

        MaterialPropertyBlock m_Block;
        float m_Flow = 1f;
        float m_Speed;
        float m_Travelled;

        void Awake()
        {
            m_Block = new MaterialPropertyBlock();
            m_Speed = idleSpeed;
        }

        void Update()
        {
            if (furnace == null || !furnace.IsSpawned)
            {
                return;
            }
            // Smoothing that does not depend on frame rate. With response 2 a 1/60 s frame gives t
            // ≈ 0.033, and after one second about 86% of the gap is closed at any frame rate.
            float t = 1f - Mathf.Exp(-response * Time.deltaTime);
            m_Flow = Mathf.Lerp(m_Flow, furnace.IsSucking ? 0f : 1f, t);
            m_Speed = Mathf.Lerp(m_Speed, furnace.ConveyorOn ? conveyorSpeed : idleSpeed, t);

            // Travelled distance, not actual time, is animated - otherwise every change
            // of speed would jump the pulse across every cable.
            m_Travelled += m_Speed * m_Flow * Time.deltaTime;
            foreach (Renderer c in cable)
            {
                if (c == null)
                {
                    continue;
                }
                // Reading the block first keeps other per-renderer properties already set on it.
                c.GetPropertyBlock(m_Block);
                m_Block.SetFloat(FlowId, m_Flow);
                // Speed is zeroed so the band moves only by the offset written below.
                m_Block.SetFloat(FlowSpeedId, 0f);
                m_Block.SetFloat(FlowOffsetId, m_Travelled);
                c.SetPropertyBlock(m_Block);
            }
        }
    }
}
