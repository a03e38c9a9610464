/*
 * Shows a bucket's tier model, the heap of rock inside it, and a short jolt when a piece drops in.
 * Set picks the tier's mesh from BucketLooks and hides the heap when the stack is empty. It also
 * places and scales the heap by how full the stack is and chooses its material by rock type. Punch
 * restarts a jolt that Update plays over punchTime, offsetting scale and position from the rest
 * values Awake captured. Awake must therefore run before any jolt plays. m_PunchAge starting at
 * float.MaxValue means no jolt is running.
 */
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// Shows a miner's bucket: which model, and how much rock is piled in it.
    /// </summary>
    public class BucketFill : MonoBehaviour
    {
        [Header("Jolt when a piece drops in")]
        [Tooltip("How much the bucket swells at the strongest jolt, as a share of its size.")]
        [SerializeField] float punchScale = 0.14f;
        [Tooltip("How far the bucket sinks at the strongest jolt, metres.")]
        [SerializeField] float punchDrop = 0.03f;
        [SerializeField] float punchTime = 0.28f;
        [Tooltip("Model and inside of the bucket of each tier.")]
        [SerializeField] BucketLooks looks;

        [Tooltip("The heap. Its mesh has radius 1, so its scale is its radius in metres.")]
        [SerializeField] Transform heap;
        [SerializeField] MeshRenderer heapRenderer;
        [SerializeField] Material earthMaterial;
        [SerializeField] Material coalMaterial;
        [SerializeField] Material peatMaterial;
        [SerializeField] Material shaleMaterial;

        Vector3 m_RestScale;
        Vector3 m_RestPosition;
        float m_PunchStrength;
        /// <summary>
        /// Starting past punchTime means Update does nothing until the first Punch.
        /// </summary>
        float m_PunchAge = float.MaxValue;

        void Awake()
        {
            m_RestScale = transform.localScale;
            m_RestPosition = transform.localPosition;
        }

        /// <summary>When a piece lands: the bucket swells and sinks once.</summary>
        public void Punch(float strength)
        {
            // A punch arriving during a running jolt keeps the stronger of the two, so 0.8 running
            // followed by 0.3 stays at 0.8; once the jolt has ended, the old strength no longer
            // counts.
            m_PunchStrength = Mathf.Max(Mathf.Clamp01(strength), m_PunchAge < punchTime ? m_PunchStrength : 0f);
            m_PunchAge = 0f;
        }

        void Update()
        {
            if (m_PunchAge >= punchTime)
            {
                return;
            }

            m_PunchAge += Time.deltaTime;
            // The 0.01 floor keeps a zero punchTime from dividing by zero.
            float t = Mathf.Clamp01(m_PunchAge / Mathf.Max(0.01f, punchTime));
            // A swelling that bounces back and dies away, played at the strength the piece earned.
            float phase = Mathf.Sin(t * Mathf.PI * 3f) * (1f - t) * m_PunchStrength;
            transform.localScale = m_RestScale * (1f + punchScale * phase);
            transform.localPosition = m_RestPosition - Vector3.up * (punchDrop * Mathf.Abs(phase));
            // The last frame restores the exact rest values, so no leftover offset remains.
            if (t >= 1f)
            {
                transform.localScale = m_RestScale;
                transform.localPosition = m_RestPosition;
            }
        }

        public void Set(ItemStack bucket)
        {
            BucketLooks.Tier look = looks.Get(bucket.Tier);
            ShowModel(look);

            bool any = bucket.Count > 0;
            if (heap.gameObject.activeSelf != any)
            {
                heap.gameObject.SetActive(any);
            }

            if (!any)
            {
                return;
            }

            // One piece gives 0 and a full stack gives 1; with MaxCount 10 and Count 4, t = 3/9 ≈
            // 0.33. The floor of 1 keeps MaxCount 1 from dividing by zero.
            float t = Mathf.Clamp01((bucket.Count - 1f) / Mathf.Max(1f, bucket.MaxCount - 1f));
            heap.localPosition = new Vector3(0f, Mathf.Lerp(look.heightRange.x, look.heightRange.y, t), 0f);
            heap.localScale = Vector3.one * Mathf.Lerp(look.radiusRange.x, look.radiusRange.y, t);
            // Any other rock type falls back to the earth material.
            heapRenderer.sharedMaterial = bucket.Rock switch
            {
                RockType.Coal => coalMaterial,
                RockType.Peat => peatMaterial,
                RockType.Shale => shaleMaterial,
                _ => earthMaterial
            };
        }

        void ShowModel(BucketLooks.Tier look)
        {
            var filter = GetComponent<MeshFilter>();
            // A bucket already showing this mesh keeps its materials and collider, so repeated Set
            // calls cost nothing here.
            if (filter.sharedMesh == look.mesh)
            {
                return;
            }

            filter.sharedMesh = look.mesh;
            GetComponent<MeshRenderer>().sharedMaterials = look.materials;
            // Mesh bounds are in local space, matching the box collider's center and size.
            if (TryGetComponent(out BoxCollider box))
            {
                // The collider follows the new model.
                box.center = look.mesh.bounds.center;
                box.size = look.mesh.bounds.size;
            }
        }
    }
}
