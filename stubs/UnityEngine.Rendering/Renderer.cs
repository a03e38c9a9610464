// Stand-in for Unity's MeshFilter and renderers (UnityEngine): they keep their mesh, materials,
// property block, blend shape weights and enabled state as set.
using System;

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;
        // The mesh this filter made for itself through .mesh; a clone makes its own.
        [NonSerialized] private Mesh m_Own;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        /// This object's own mesh: a copy of the shared one, made on first use.
        public Mesh mesh
        {
            get
            {
                if (m_Own == null || m_Own != m_Mesh)
                {
                    m_Own = m_Mesh != null ? Instantiate(m_Mesh) : new Mesh();
                    m_Own.name = (m_Mesh != null ? m_Mesh.name : "") + " Instance";
                    m_Mesh = m_Own;
                }
                return m_Own;
            }
            set => m_Mesh = value;
        }
    }

    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_Materials = Array.Empty<Material>();
        private PropertySheet m_Block = new PropertySheet();
        // Materials this renderer copied for itself through .material; a clone makes its own.
        [NonSerialized] private Material m_Own;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0)
                    m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
        }

        /// The first material, copied for this renderer alone on first use.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null)
                    return null;
                if (m_Own == null || m_Own != shared)
                {
                    m_Own = new Material(shared) { name = shared.name + " (Instance)" };
                    sharedMaterial = m_Own;
                }
                return m_Own;
            }
            set => sharedMaterial = value;
        }

        /// Fills dest with this renderer's block, or clears it when none is set.
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.m_Properties.CopyFrom(m_Block);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
                m_Block.Clear();
            else
                m_Block.CopyFrom(properties.m_Properties);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh m_Mesh;
        private float[] m_Weights = Array.Empty<float>();

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            int count = m_Mesh != null ? m_Mesh.blendShapeCount : 0;
            if (index < 0 || index >= count)
            {
                Debug.LogError("SkinnedMeshRenderer.SetBlendShapeWeight: index " + index + " out of bounds (" + count + " blend shapes).");
                return;
            }
            if (m_Weights.Length < count)
                Array.Resize(ref m_Weights, count);
            m_Weights[index] = value;
        }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_Weights.Length ? m_Weights[index] : 0f;
    }
}
