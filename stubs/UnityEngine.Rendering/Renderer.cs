// Stand-in for Unity's MeshFilter and renderers (UnityEngine): they keep their mesh, materials,
// property block, blend shape weights and enabled state as set.
using System;

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }
    }

    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_Materials = Array.Empty<Material>();
        private PropertySheet m_Block = new PropertySheet();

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
            // The weight is only stored; Unity also deforms the skinned mesh by it.
            m_Weights[index] = value;
        }
    }
}
