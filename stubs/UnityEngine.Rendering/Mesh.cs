// Stand-in for Unity's Mesh (UnityEngine): keeps vertices, normals, colours, index lists per submesh
// and blend shape names, checks them as Unity does, and works out its bounds from the vertices.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        // A channel that was never set (or was cleared) is null.
        private Vector3[] m_Normals;
        private Color32[] m_Colors32;
        private int[][] m_Indices = { Array.Empty<int>() };
        private MeshTopology[] m_Topologies = { MeshTopology.Triangles };
        private IndexFormat m_IndexFormat = IndexFormat.UInt16;
        private Bounds m_Bounds;
        private List<string> m_BlendShapes = new List<string>();

        public Mesh() { }

        public int vertexCount => m_Vertices.Length;

        public IndexFormat indexFormat
        {
            get => m_IndexFormat;
            set
            {
                if (value == IndexFormat.UInt16 && m_Vertices.Length > 65535)
                {
                    Debug.LogError("Mesh.indexFormat: " + m_Vertices.Length + " vertices need 32 bit indices.");
                    return;
                }
                m_IndexFormat = value;
            }
        }

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => SetVertexArray(value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>());
        }

        public Vector3[] normals
        {
            get => m_Normals != null ? (Vector3[])m_Normals.Clone() : Array.Empty<Vector3>();
            set
            {
                if (Fits(value, "normals"))
                    m_Normals = Kept(value);
            }
        }

        public Color32[] colors32
        {
            get
            {
                if (m_Colors32 != null)
                    return (Color32[])m_Colors32.Clone();
                return Array.Empty<Color32>();
            }
            set
            {
                if (!Fits(value, "colors32"))
                    return;
                m_Colors32 = Kept(value);
            }
        }

        /// Every triangle of every triangle submesh, in submesh order.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < m_Indices.Length; i++)
                {
                    if (m_Topologies[i] == MeshTopology.Triangles)
                        all.AddRange(m_Indices[i]);
                }
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndexArray(value != null ? (int[])value.Clone() : Array.Empty<int>(), MeshTopology.Triangles, 0, true);
            }
        }

        public int subMeshCount
        {
            get => m_Indices.Length;
            set
            {
                int count = Math.Max(1, value);
                int old = m_Indices.Length;
                Array.Resize(ref m_Indices, count);
                Array.Resize(ref m_Topologies, count);
                for (int i = old; i < count; i++)
                    m_Indices[i] = Array.Empty<int>();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertexArray(inVertices.ToArray());
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
            => SetIndexArray(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
            => SetIndexArray((int[])triangles.Clone(), MeshTopology.Triangles, submesh, calculateBounds);

        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = null;
            m_Colors32 = null;
            for (int i = 0; i < m_Indices.Length; i++)
                m_Indices[i] = Array.Empty<int>();
            m_Bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public int blendShapeCount => m_BlendShapes.Count;

        public int GetBlendShapeIndex(string blendShapeName) => m_BlendShapes.IndexOf(blendShapeName);

        /// Adds a blend shape (one frame of it); the stand-in keeps its name.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // frameWeight, deltaNormals and deltaTangents are ignored and deltaVertices is only
            // checked for length, whereas Unity stores each frame's weight and deltas.
            if (deltaVertices == null || deltaVertices.Length != m_Vertices.Length)
                throw new ArgumentException("AddBlendShapeFrame: the delta arrays must have one entry per vertex.");
            if (!m_BlendShapes.Contains(shapeName))
                m_BlendShapes.Add(shapeName);
        }

        private void SetVertexArray(Vector3[] vertices)
        {
            if (m_IndexFormat == IndexFormat.UInt16 && vertices.Length > 65535)
            {
                Debug.LogError("Mesh.vertices is too large: " + vertices.Length
                    + " vertices, and a mesh with 16 bit indices may not have more than 65535 (set indexFormat to UInt32).");
                return;
            }
            m_Vertices = vertices;
            // The other channels follow the vertex count.
            if (m_Normals != null && m_Normals.Length != vertices.Length)
                Array.Resize(ref m_Normals, vertices.Length);
            if (m_Colors32 != null && m_Colors32.Length != vertices.Length)
                Array.Resize(ref m_Colors32, vertices.Length);
        }

        /// A vertex channel must have one entry per vertex; an empty one removes the channel.
        private bool Fits(Array values, string channel)
        {
            if (values == null || values.Length == 0 || values.Length == m_Vertices.Length)
                return true;
            Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array ("
                + values.Length + " for " + m_Vertices.Length + " vertices).");
            return false;
        }

        private static T[] Kept<T>(T[] values) => values == null || values.Length == 0 ? null : (T[])values.Clone();

        private void SetIndexArray(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_Indices.Length)
            {
                Debug.LogError("Failed setting triangles. Submesh index " + submesh + " is out of bounds (" + m_Indices.Length + " submeshes).");
                return;
            }
            int per = topology switch
            {
                MeshTopology.Triangles => 3,
                MeshTopology.Quads => 4,
                MeshTopology.Lines => 2,
                _ => 1
            };
            if (indices.Length % per != 0)
            {
                Debug.LogError("Failed setting indices. The number of indices (" + indices.Length + ") must be a multiple of " + per + ".");
                return;
            }
            foreach (int index in indices)
            {
                if (index < 0 || index >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + indices.Length + ", VertexCount: " + m_Vertices.Length);
                    return;
                }
            }
            m_Indices[submesh] = indices;
            m_Topologies[submesh] = topology;
            if (calculateBounds)
                RecalculateBounds();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
