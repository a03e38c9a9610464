using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeldeRia.Digging
{
    /// <summary>
    /// One piece of the block's surface: the triangles DigCube builds for a run of cells, shown
    /// through the MeshFilter and made solid through the MeshCollider, so tools, lights, pieces and
    /// tractors meet the rock where it is drawn.
    ///
    /// The vertices come in DigCube's local space, so a chunk sits under the cube with an identity
    /// transform.
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider))]
    public class DigChunk : MonoBehaviour
    {
        private Mesh m_Mesh;
        private MeshCollider m_Collider;

        /// <summary>0 until the first surface arrives, so DigCube can skip chunks that stay empty.</summary>
        public int TriangleCount { get; private set; }

        /// <summary>
        /// Replaces the surface. The lists are DigCube's scratch and are copied; every three indices
        /// form a triangle. Empty lists leave the chunk with nothing to draw or hit.
        /// </summary>
        public void SetSurface(List<Vector3> vertices, List<Vector3> normals, List<Color32> colors, List<int> indices)
        {
            // Made here rather than in Awake: DigCube builds the first surfaces from its own Awake,
            // which may run before the chunks'.
            if (m_Mesh == null)
            {
                // 32 cells a side can give more than 65535 vertices.
                m_Mesh = new Mesh { name = gameObject.name, indexFormat = IndexFormat.UInt32 };
                GetComponent<MeshFilter>().sharedMesh = m_Mesh;
                m_Collider = GetComponent<MeshCollider>();
            }

            m_Mesh.Clear();
            TriangleCount = indices.Count / 3;
            // The collider is emptied either way; assigning the mesh again below is what makes it
            // read the new triangles.
            m_Collider.sharedMesh = null;
            if (TriangleCount == 0)
                return;

            m_Mesh.SetVertices(vertices);
            m_Mesh.SetNormals(normals);
            m_Mesh.SetColors(colors);
            // Also works out the bounds.
            m_Mesh.SetTriangles(indices, 0);
            m_Collider.sharedMesh = m_Mesh;
        }
    }
}
