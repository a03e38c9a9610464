// Stand-in for Unity's MeshCollider (UnityEngine): the triangles of its mesh in the object's world
// pose. As in Unity, the collider reads the mesh when sharedMesh is assigned (assign it again after
// changing the mesh).
using System;

namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        private Mesh m_SharedMesh;

        [NonSerialized] private bool m_Baked;
        [NonSerialized] private Vector3[] m_Vertices;
        [NonSerialized] private int[] m_Triangles;
        [NonSerialized] private Matrix4x4 m_TreeMatrix;

        public Mesh sharedMesh
        {
            get => m_SharedMesh;
            set
            {
                m_SharedMesh = value;
                m_Baked = false;
                m_Tree = null;
                if (m_SyncedAt == PhysicsWorld.Version)
                    Refresh();
            }
        }

        internal override void ReadShape()
        {
            if (!m_Baked)
            {
                // Read once per assignment (a clone made by Instantiate reads its own).
                m_Baked = true;
                m_Vertices = m_SharedMesh != null ? m_SharedMesh.vertices : null;
                m_Triangles = m_SharedMesh != null ? m_SharedMesh.triangles : null;
                m_Tree = null;
            }
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            if (m_Tree == null || !Same(toWorld, m_TreeMatrix))
            {
                m_Tree = new TriangleTree(m_Vertices, m_Triangles, toWorld);
                m_TreeMatrix = toWorld;
            }
            if (m_Tree.Count == 0)
            {
                m_Kind = ShapeKind.None;
                m_Bounds = new Bounds(transform.position, Vector3.zero);
                return;
            }
            m_Kind = ShapeKind.Mesh;
            m_Bounds = m_Tree.Bounds;
        }

        private static bool Same(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }
    }
}
