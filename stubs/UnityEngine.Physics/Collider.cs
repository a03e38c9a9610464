// Stand-in for Unity's Collider and BoxCollider (UnityEngine):
// shapes in the object's world pose, with bounds, layers, triggers and the tests the queries and
// the plain simulation run against them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        /// The world shape the physics reads: an oriented box, a capsule (a sphere when its two
        /// ends meet), mesh triangles, or none (wheels, which only cast rays).
        internal enum ShapeKind { None, Box, Capsule, Mesh }

        private bool m_Enabled = true;
        private bool m_IsTrigger;

        // World shape, read from the transform when the physics world syncs (as Unity does at
        // each step: moves made by scripts are seen from the next step on).
        [NonSerialized] internal int m_SyncedAt = -1;
        [NonSerialized] internal Rigidbody m_Body;
        [NonSerialized] internal Bounds m_Bounds;
        [NonSerialized] internal Vector3 m_Min, m_Max;
        [NonSerialized] internal int m_Stamp;
        [NonSerialized] internal ShapeKind m_Kind;
        [NonSerialized] internal PhysicsBox m_Box;
        [NonSerialized] internal Vector3 m_P0, m_P1;
        [NonSerialized] internal float m_ShapeRadius;
        [NonSerialized] internal TriangleTree m_Tree;

        private static readonly List<int> s_Triangles = new List<int>();

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        /// The world-space box around the shape.
        public Bounds bounds
        {
            get
            {
                Sync();
                return m_Bounds;
            }
        }

        /// The Rigidbody on this object or the nearest parent.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody body = t.gameObject.GetComponent<Rigidbody>();
                    if (body != null)
                        return body;
                }
                return null;
            }
        }

        internal override void Attached() => PhysicsWorld.Register(this);
        internal override void Detached() => PhysicsWorld.Unregister(this);

        /// Enabled, not destroyed, on an active object (so not a prefab).
        internal bool Live => m_Enabled && !m_Destroyed && gameObject.activeInHierarchy;

        internal void Sync()
        {
            if (m_SyncedAt != PhysicsWorld.Version)
                Refresh();
        }

        internal void Refresh()
        {
            m_SyncedAt = PhysicsWorld.Version;
            m_Body = attachedRigidbody;
            ReadShape();
            m_Min = m_Bounds.min;
            m_Max = m_Bounds.max;
        }

        /// Does the synced world box meet the box min..max?
        internal bool Touches(Vector3 min, Vector3 max) =>
            m_Min.x <= max.x && m_Max.x >= min.x && m_Min.y <= max.y && m_Max.y >= min.y && m_Min.z <= max.z && m_Max.z >= min.z;

        /// Reads the world shape from the transform.
        internal virtual void ReadShape()
        {
            m_Kind = ShapeKind.None;
            m_Bounds = new Bounds(transform.position, Vector3.zero);
        }

        internal void SetCapsule(Vector3 p0, Vector3 p1, float radius)
        {
            m_Kind = ShapeKind.Capsule;
            m_P0 = p0;
            m_P1 = p1;
            m_ShapeRadius = radius;
            var b = new Bounds();
            b.SetMinMax(PhysicsMath.Min(p0, p1) - Vector3.one * radius, PhysicsMath.Max(p0, p1) + Vector3.one * radius);
            m_Bounds = b;
        }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));

        // ---- Queries (the shape must be synced) ----

        internal bool RaycastShape(Vector3 o, Vector3 d, float maxDistance, out float t, out Vector3 normal)
        {
            normal = Vector3.zero;
            t = 0f;
            bool hit;
            switch (m_Kind)
            {
                case ShapeKind.Box:
                    hit = PhysicsMath.RayBox(o, d, m_Box, out t, out normal);
                    break;
                case ShapeKind.Capsule:
                    hit = PhysicsMath.RayCapsule(o, d, m_P0, m_P1, m_ShapeRadius, out t, out normal);
                    break;
                case ShapeKind.Mesh:
                    hit = m_Tree.Raycast(o, d, maxDistance, out t, out int tri);
                    if (hit)
                    {
                        // Either face is hit; the normal faces back along the ray.
                        normal = m_Tree.N[tri];
                        if (Vector3.Dot(normal, d) > 0f)
                            normal = -normal;
                    }
                    break;
                default:
                    return false;
            }
            return hit && t <= maxDistance;
        }

        internal bool OverlapsSphere(Vector3 c, float r)
        {
            switch (m_Kind)
            {
                case ShapeKind.Box:
                    return (m_Box.ClosestPoint(c) - c).sqrMagnitude <= r * r;
                case ShapeKind.Capsule:
                {
                    float reach = r + m_ShapeRadius;
                    return (PhysicsMath.ClosestOnSegment(c, m_P0, m_P1) - c).sqrMagnitude <= reach * reach;
                }
                case ShapeKind.Mesh:
                    s_Triangles.Clear();
                    m_Tree.Overlapping(new Bounds(c, Vector3.one * (2f * r)), s_Triangles);
                    foreach (int k in s_Triangles)
                    {
                        if ((PhysicsMath.ClosestOnTriangle(c, m_Tree.A[k], m_Tree.B[k], m_Tree.C[k]) - c).sqrMagnitude <= r * r)
                            return true;
                    }
                    return false;
            }
            return false;
        }

        internal bool OverlapsCapsule(Vector3 a, Vector3 b, float r)
        {
            switch (m_Kind)
            {
                case ShapeKind.Box:
                    return PhysicsMath.SegmentBox(a, b, m_Box) <= r * r;
                case ShapeKind.Capsule:
                {
                    float reach = r + m_ShapeRadius;
                    return PhysicsMath.SegmentSegment(a, b, m_P0, m_P1, out _, out _) <= reach * reach;
                }
                case ShapeKind.Mesh:
                {
                    var box = new Bounds();
                    box.SetMinMax(PhysicsMath.Min(a, b) - Vector3.one * r, PhysicsMath.Max(a, b) + Vector3.one * r);
                    s_Triangles.Clear();
                    m_Tree.Overlapping(box, s_Triangles);
                    foreach (int k in s_Triangles)
                    {
                        // Both ends further than r on one side of the triangle's plane: apart.
                        float da = Vector3.Dot(a - m_Tree.A[k], m_Tree.N[k]), db = Vector3.Dot(b - m_Tree.A[k], m_Tree.N[k]);
                        if (da > r && db > r || da < -r && db < -r)
                            continue;
                        if (PhysicsMath.SegmentTriangle(a, b, m_Tree.A[k], m_Tree.B[k], m_Tree.C[k]) <= r * r)
                            return true;
                    }
                    return false;
                }
            }
            return false;
        }

        internal bool OverlapsBox(in PhysicsBox box)
        {
            switch (m_Kind)
            {
                case ShapeKind.Box:
                    return PhysicsMath.BoxBox(box, m_Box);
                case ShapeKind.Capsule:
                    return PhysicsMath.SegmentBox(m_P0, m_P1, box) <= m_ShapeRadius * m_ShapeRadius;
                case ShapeKind.Mesh:
                    s_Triangles.Clear();
                    m_Tree.Overlapping(box.Bounds, s_Triangles);
                    foreach (int k in s_Triangles)
                    {
                        if (PhysicsMath.TriangleBox(m_Tree.A[k], m_Tree.B[k], m_Tree.C[k], m_Tree.N[k], box))
                            return true;
                    }
                    return false;
            }
            return false;
        }

        // ---- Contacts ----

        /// The box this collider stands for when it moves with a body.
        internal PhysicsBox ContactBox => m_Kind == ShapeKind.Box ? m_Box : PhysicsBox.Aligned(m_Bounds);

        /// Pushes a moving body's box out of this collider, plainly: against a box (or the bounds of
        /// a round shape) along the axis of least overlap, preferring an axis it was clear of before
        /// this step's move; against mesh triangles along their normals, to the side it came from.
        /// relMove is the box's move this step relative to this collider.
        internal bool Depenetrate(ref PhysicsBox box, Vector3 relMove, out Vector3 push)
        {
            push = Vector3.zero;
            if (m_Kind == ShapeKind.Mesh)
                return PushOutOfTriangles(ref box, relMove, out push);
            if (m_Kind == ShapeKind.None)
                return false;
            PhysicsBox other = ContactBox;
            float best = float.MaxValue;
            bool bestWasClear = false;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = other.Axis(i);
                float h = other.HalfOf(i);
                float c = Vector3.Dot(box.Center - other.Center, axis), r = box.Radius(axis);
                if (c - r >= h || c + r <= -h)
                    return false;
                float up = h - (c - r), down = c + r + h;
                float before = c - Vector3.Dot(relMove, axis);
                bool clearUp = before - r >= h - 1e-4f, clearDown = before + r <= -h + 1e-4f;
                bool wasClear = clearUp || clearDown;
                float depth, sign;
                if (clearUp || !clearDown && up <= down)
                    (depth, sign) = (up, 1f);
                else
                    (depth, sign) = (down, -1f);
                if (wasClear && !bestWasClear || wasClear == bestWasClear && depth < best)
                {
                    best = depth;
                    bestWasClear = wasClear;
                    push = axis * (sign * depth);
                }
            }
            box.Center += push;
            return true;
        }

        private bool PushOutOfTriangles(ref PhysicsBox box, Vector3 relMove, out Vector3 push)
        {
            push = Vector3.zero;
            s_Triangles.Clear();
            m_Tree.Overlapping(box.Bounds, s_Triangles);
            Vector3 before = box.Center - relMove;
            foreach (int k in s_Triangles)
            {
                Vector3 a = m_Tree.A[k], n = m_Tree.N[k];
                if (!PhysicsMath.TriangleBox(a, m_Tree.B[k], m_Tree.C[k], n, box))
                    continue;
                if (Vector3.Dot(before - a, n) < 0f)
                    n = -n;
                float r = box.Radius(n);
                float depth = r - Vector3.Dot(box.Center - a, n);
                if (depth <= 0f || depth > 2f * r + relMove.magnitude + 0.05f)
                    continue;
                box.Center += n * depth;
                push += n * depth;
            }
            return push.sqrMagnitude > 0f;
        }

        /// How far a sphere (a character controller's) must move out of this collider: the deepest
        /// push, or false when they do not touch. before is the sphere's centre before the move.
        internal bool PushSphere(Vector3 c, float r, Vector3 before, out Vector3 push)
        {
            push = Vector3.zero;
            switch (m_Kind)
            {
                case ShapeKind.Box:
                {
                    Vector3 q = m_Box.ClosestPoint(c);
                    float d = (c - q).magnitude;
                    if (d >= r)
                        return false;
                    if (d > 1e-6f)
                    {
                        push = (c - q) / d * (r - d);
                        return true;
                    }
                    // The centre is inside: out through the nearest face, preferring one it was
                    // outside of before.
                    Vector3 l = m_Box.Local(c), lb = m_Box.Local(before);
                    float best = float.MaxValue;
                    bool bestWasOut = false;
                    for (int i = 0; i < 3; i++)
                    {
                        float li = PhysicsMath.Get(l, i), h = m_Box.HalfOf(i);
                        bool wasOut = Math.Abs(PhysicsMath.Get(lb, i)) >= h;
                        float sign = wasOut ? Math.Sign(PhysicsMath.Get(lb, i)) : li >= 0f ? 1f : -1f;
                        float depth = r + h - li * sign;
                        if (wasOut && !bestWasOut || wasOut == bestWasOut && depth < best)
                        {
                            best = depth;
                            bestWasOut = wasOut;
                            push = m_Box.Axis(i) * (sign * depth);
                        }
                    }
                    return true;
                }
                case ShapeKind.Capsule:
                {
                    Vector3 s = PhysicsMath.ClosestOnSegment(c, m_P0, m_P1);
                    float d = (c - s).magnitude, reach = r + m_ShapeRadius;
                    if (d >= reach)
                        return false;
                    push = (d > 1e-6f ? (c - s) / d : Vector3.up) * (reach - d);
                    return true;
                }
                case ShapeKind.Mesh:
                {
                    s_Triangles.Clear();
                    m_Tree.Overlapping(new Bounds(c, Vector3.one * (2f * r)), s_Triangles);
                    float deepest = 0f;
                    foreach (int k in s_Triangles)
                    {
                        Vector3 a = m_Tree.A[k], n = m_Tree.N[k];
                        float side = Vector3.Dot(before - a, n), now = Vector3.Dot(c - a, n);
                        Vector3 q = PhysicsMath.ClosestOnTriangle(c, a, m_Tree.B[k], m_Tree.C[k]);
                        float d = (c - q).magnitude;
                        Vector3 p;
                        if (side * now < 0f && Crosses(before, c, a, m_Tree.B[k], m_Tree.C[k]))
                        {
                            // Crossed the face during the move: back out to the side it came from.
                            Vector3 face = side >= 0f ? n : -n;
                            p = face * (r + Math.Abs(now));
                        }
                        else if (d < r && d > 1e-6f)
                        {
                            p = (c - q) / d * (r - d);
                        }
                        else if (d <= 1e-6f)
                        {
                            p = (side >= 0f ? n : -n) * r;
                        }
                        else
                        {
                            continue;
                        }
                        if (p.sqrMagnitude > deepest)
                        {
                            deepest = p.sqrMagnitude;
                            push = p;
                        }
                    }
                    return deepest > 0f;
                }
            }
            return false;
        }

        /// Does the move from a to b pass through triangle t0 t1 t2?
        private static bool Crosses(Vector3 a, Vector3 b, Vector3 t0, Vector3 t1, Vector3 t2)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            return len > 1e-7f && PhysicsMath.RayTriangle(a, d / len, t0, t1, t2, out float t) && t <= len;
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 m_Center;
        private Vector3 m_Size = Vector3.one;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public Vector3 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        internal override void ReadShape()
        {
            Transform t = transform;
            m_Kind = ShapeKind.Box;
            m_Box = PhysicsBox.Oriented(t.TransformPoint(m_Center), t.rotation, Vector3.Scale(m_Size, t.lossyScale) * 0.5f);
            m_Bounds = m_Box.Bounds;
        }
    }
}
