// Stand-in only, no Unity counterpart: the geometry the physics stand-in works with: oriented
// boxes, closest points, ray and overlap tests, and a bounding-volume tree over mesh triangles.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// An oriented box: its centre, three unit axes and the half size along each.
    internal struct PhysicsBox
    {
        public Vector3 Center;
        public Vector3 X, Y, Z;
        public Vector3 Half;

        public static PhysicsBox Aligned(Bounds b) => new PhysicsBox
        {
            Center = b.center, X = Vector3.right, Y = Vector3.up, Z = Vector3.forward, Half = b.extents,
        };

        public static PhysicsBox Oriented(Vector3 center, Quaternion rotation, Vector3 half) => new PhysicsBox
        {
            Center = center, X = rotation * Vector3.right, Y = rotation * Vector3.up, Z = rotation * Vector3.forward,
            Half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)),
        };

        public Vector3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;
        public float HalfOf(int i) => i == 0 ? Half.x : i == 1 ? Half.y : Half.z;

        /// Half the box's length along the direction n (times |n|).
        public float Radius(Vector3 n) =>
            Math.Abs(Vector3.Dot(n, X)) * Half.x + Math.Abs(Vector3.Dot(n, Y)) * Half.y + Math.Abs(Vector3.Dot(n, Z)) * Half.z;

        public Bounds Bounds => new Bounds(Center, 2f * new Vector3(
            Math.Abs(X.x) * Half.x + Math.Abs(Y.x) * Half.y + Math.Abs(Z.x) * Half.z,
            Math.Abs(X.y) * Half.x + Math.Abs(Y.y) * Half.y + Math.Abs(Z.y) * Half.z,
            Math.Abs(X.z) * Half.x + Math.Abs(Y.z) * Half.y + Math.Abs(Z.z) * Half.z));

        public Vector3 Local(Vector3 p)
        {
            Vector3 d = p - Center;
            return new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));
        }

        public Vector3 LocalDirection(Vector3 d) => new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));

        public Vector3 World(Vector3 l) => Center + X * l.x + Y * l.y + Z * l.z;

        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = Local(p);
            return World(new Vector3(Mathf.Clamp(l.x, -Half.x, Half.x), Mathf.Clamp(l.y, -Half.y, Half.y),
                Mathf.Clamp(l.z, -Half.z, Half.z)));
        }
    }

    /// Closest points, ray casts and overlap tests between the simple shapes.
    internal static class PhysicsMath
    {
        public static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-12f)
                return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        /// The closest points of two segments; returns their squared distance.
        public static float SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            const float eps = 1e-12f;
            if (a <= eps && e <= eps)
            {
                s = t = 0f;
            }
            else if (a <= eps)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= eps)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom > eps ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return (c1 - c2).sqrMagnitude;
        }

        /// The point of triangle abc nearest to p (by Voronoi regions).
        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f)
                return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3)
                return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
                return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6)
                return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
                return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
                return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// Ray against a triangle, either face; t is the distance along the unit direction d.
        public static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-14f)
                return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f)
                return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f)
                return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        /// Squared distance between segment pq and triangle abc; 0 when they cross.
        public static float SegmentTriangle(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 d = q - p;
            float len = d.magnitude;
            if (len > 1e-6f && RayTriangle(p, d / len, a, b, c, out float t) && t <= len)
                return 0f;
            float best = (ClosestOnTriangle(p, a, b, c) - p).sqrMagnitude;
            best = Math.Min(best, (ClosestOnTriangle(q, a, b, c) - q).sqrMagnitude);
            best = Math.Min(best, SegmentSegment(p, q, a, b, out _, out _));
            best = Math.Min(best, SegmentSegment(p, q, b, c, out _, out _));
            best = Math.Min(best, SegmentSegment(p, q, c, a, out _, out _));
            return best;
        }

        /// Squared distance between segment ab and a box. The distance to a convex shape is convex
        /// along the segment, so a ternary search finds its least value.
        public static float SegmentBox(Vector3 a, Vector3 b, in PhysicsBox box)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 32; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                Vector3 p1 = Vector3.LerpUnclamped(a, b, m1), p2 = Vector3.LerpUnclamped(a, b, m2);
                if ((box.ClosestPoint(p1) - p1).sqrMagnitude <= (box.ClosestPoint(p2) - p2).sqrMagnitude)
                    hi = m2;
                else
                    lo = m1;
            }
            Vector3 p = Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f);
            return (box.ClosestPoint(p) - p).sqrMagnitude;
        }

        /// Ray (unit direction) against an oriented box from outside; the normal of the face entered.
        public static bool RayBox(Vector3 o, Vector3 d, in PhysicsBox box, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 lo = box.Local(o), ld = box.LocalDirection(d);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(lo, i), di = Get(ld, i), h = box.HalfOf(i);
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < -h || oi > h)
                        return false;
                    continue;
                }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di, s = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    s = 1f;
                }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                    sign = s;
                }
                if (t2 < tmax)
                    tmax = t2;
                if (tmin > tmax)
                    return false;
            }
            // A ray that starts inside does not hit, as in Unity.
            if (axis < 0 || tmin < 0f)
                return false;
            t = tmin;
            normal = box.Axis(axis) * sign;
            return true;
        }

        /// Ray (unit direction) against a sphere from outside.
        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 center, float radius, out float t)
        {
            t = 0f;
            Vector3 m = o - center;
            float b = Vector3.Dot(m, d), c = Vector3.Dot(m, m) - radius * radius;
            if (c <= 0f || b > 0f)
                return false;
            float disc = b * b - c;
            if (disc < 0f)
                return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        /// Ray (unit direction) against a capsule (segment ab, radius r) from outside: the nearest of
        /// its side and its two end spheres.
        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity;
            normal = Vector3.zero;
            if ((ClosestOnSegment(o, a, b) - o).sqrMagnitude <= r * r)
                return false;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float k2 = baba - bard * bard;
            if (baba > 1e-12f && k2 > 1e-12f)
            {
                float k1 = baba * Vector3.Dot(d, oa) - baoa * bard;
                float k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float h = k1 * k1 - k2 * k0;
                if (h >= 0f)
                {
                    float tc = (-k1 - (float)Math.Sqrt(h)) / k2;
                    float y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba)
                    {
                        t = tc;
                        normal = o + d * tc - (a + ba * (y / baba));
                    }
                }
            }
            if (RaySphere(o, d, a, r, out float ta) && ta < t)
            {
                t = ta;
                normal = o + d * ta - a;
            }
            if (RaySphere(o, d, b, r, out float tb) && tb < t)
            {
                t = tb;
                normal = o + d * tb - b;
            }
            normal = normal.normalized;
            return !float.IsPositiveInfinity(t);
        }

        /// Does the ray (unit direction) meet the box within maxT? Starting inside counts.
        public static bool RayBounds(Vector3 o, Vector3 d, Bounds b, float maxT) => RayBox(o, d, b.min, b.max, maxT);

        public static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, float maxT)
        {
            float tmin = 0f, tmax = maxT;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(o, i), di = Get(d, i), lo = Get(min, i), hi = Get(max, i);
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi)
                        return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2)
                    (t1, t2) = (t2, t1);
                if (t1 > tmin)
                    tmin = t1;
                if (t2 < tmax)
                    tmax = t2;
                if (tmin > tmax)
                    return false;
            }
            return true;
        }

        /// Do two oriented boxes overlap? Separating axes: the six face axes and nine edge pairs.
        public static bool BoxBox(in PhysicsBox a, in PhysicsBox b)
        {
            Vector3 d = b.Center - a.Center;
            for (int i = 0; i < 3; i++)
            {
                if (Separates(a.Axis(i), a, b, d) || Separates(b.Axis(i), a, b, d))
                    return false;
            }
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Vector3 axis = Vector3.Cross(a.Axis(i), b.Axis(j));
                    if (axis.sqrMagnitude > 1e-10f && Separates(axis, a, b, d))
                        return false;
                }
            }
            return true;
        }

        private static bool Separates(Vector3 axis, in PhysicsBox a, in PhysicsBox b, Vector3 d) =>
            Math.Abs(Vector3.Dot(d, axis)) > a.Radius(axis) + b.Radius(axis);

        /// Does triangle abc overlap the box? Separating axes: the box's faces, the triangle's plane
        /// and the nine edge pairs.
        public static bool TriangleBox(Vector3 a, Vector3 b, Vector3 c, Vector3 normal, in PhysicsBox box)
        {
            Vector3 v0 = a - box.Center, v1 = b - box.Center, v2 = c - box.Center;
            if (TriangleSeparates(box.X, v0, v1, v2, box) || TriangleSeparates(box.Y, v0, v1, v2, box)
                || TriangleSeparates(box.Z, v0, v1, v2, box) || TriangleSeparates(normal, v0, v1, v2, box))
                return false;
            Vector3 e0 = v1 - v0, e1 = v2 - v1, e2 = v0 - v2;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = box.Axis(i);
                if (EdgeSeparates(Vector3.Cross(axis, e0), v0, v1, v2, box)
                    || EdgeSeparates(Vector3.Cross(axis, e1), v0, v1, v2, box)
                    || EdgeSeparates(Vector3.Cross(axis, e2), v0, v1, v2, box))
                    return false;
            }
            return true;
        }

        private static bool EdgeSeparates(Vector3 axis, Vector3 v0, Vector3 v1, Vector3 v2, in PhysicsBox box) =>
            axis.sqrMagnitude > 1e-14f && TriangleSeparates(axis, v0, v1, v2, box);

        private static bool TriangleSeparates(Vector3 axis, Vector3 v0, Vector3 v1, Vector3 v2, in PhysicsBox box)
        {
            float p0 = Vector3.Dot(v0, axis), p1 = Vector3.Dot(v1, axis), p2 = Vector3.Dot(v2, axis);
            float r = box.Radius(axis);
            return Math.Min(p0, Math.Min(p1, p2)) > r || Math.Max(p0, Math.Max(p1, p2)) < -r;
        }
    }

    /// World-space triangles of a mesh collider, with a bounding-volume tree for rays and boxes.
    internal sealed class TriangleTree
    {
        private struct Node
        {
            public Vector3 Min, Max;
            public int Start, Count, Left, Right;
        }

        public readonly Vector3[] A, B, C, N;
        public readonly Bounds Bounds;
        private readonly int[] m_Order;
        private readonly Node[] m_Nodes;
        private readonly int[] m_Stack = new int[128];

        public int Count => A.Length;

        public TriangleTree(Vector3[] vertices, int[] triangles, Matrix4x4 toWorld)
        {
            var a = new List<Vector3>();
            var b = new List<Vector3>();
            var c = new List<Vector3>();
            var n = new List<Vector3>();
            Vector3[] world = new Vector3[vertices != null ? vertices.Length : 0];
            for (int i = 0; i < world.Length; i++)
                world[i] = toWorld.MultiplyPoint3x4(vertices[i]);
            for (int i = 0; triangles != null && i + 2 < triangles.Length; i += 3)
            {
                int i0 = triangles[i], i1 = triangles[i + 1], i2 = triangles[i + 2];
                if ((uint)i0 >= (uint)world.Length || (uint)i1 >= (uint)world.Length || (uint)i2 >= (uint)world.Length)
                    continue;
                Vector3 p0 = world[i0], p1 = world[i1], p2 = world[i2];
                Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0);
                float len = normal.magnitude;
                if (len < 1e-12f)
                    continue;
                a.Add(p0);
                b.Add(p1);
                c.Add(p2);
                n.Add(normal / len);
            }
            A = a.ToArray();
            B = b.ToArray();
            C = c.ToArray();
            N = n.ToArray();
            m_Order = new int[A.Length];
            var centres = new Vector3[A.Length];
            for (int i = 0; i < A.Length; i++)
            {
                m_Order[i] = i;
                centres[i] = (A[i] + B[i] + C[i]) / 3f;
            }
            var nodes = new List<Node>();
            if (A.Length > 0)
            {
                Build(nodes, 0, A.Length, centres, new float[A.Length]);
                Bounds = new Bounds();
                Bounds.SetMinMax(nodes[0].Min, nodes[0].Max);
            }
            m_Nodes = nodes.ToArray();
        }

        private int Build(List<Node> nodes, int start, int count, Vector3[] centres, float[] keys)
        {
            var node = new Node { Start = start, Count = count, Left = -1, Right = -1 };
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            Vector3 cmin = min, cmax = max;
            for (int i = start; i < start + count; i++)
            {
                int t = m_Order[i];
                min = PhysicsMath.Min(PhysicsMath.Min(min, A[t]), PhysicsMath.Min(B[t], C[t]));
                max = PhysicsMath.Max(PhysicsMath.Max(max, A[t]), PhysicsMath.Max(B[t], C[t]));
                cmin = PhysicsMath.Min(cmin, centres[t]);
                cmax = PhysicsMath.Max(cmax, centres[t]);
            }
            node.Min = min;
            node.Max = max;
            int index = nodes.Count;
            nodes.Add(node);
            if (count <= 4)
                return index;
            Vector3 span = cmax - cmin;
            int axis = span.x >= span.y && span.x >= span.z ? 0 : span.y >= span.z ? 1 : 2;
            for (int i = start; i < start + count; i++)
                keys[i] = PhysicsMath.Get(centres[m_Order[i]], axis);
            Array.Sort(keys, m_Order, start, count);
            int half = count / 2;
            node.Count = 0;
            node.Left = Build(nodes, start, half, centres, keys);
            node.Right = Build(nodes, start + half, count - half, centres, keys);
            nodes[index] = node;
            return index;
        }

        /// Adds the triangles whose boxes meet the given box.
        public void Overlapping(Bounds box, List<int> into)
        {
            if (m_Nodes.Length == 0)
                return;
            Vector3 min = box.min, max = box.max;
            int top = 0;
            m_Stack[top++] = 0;
            while (top > 0)
            {
                Node node = m_Nodes[m_Stack[--top]];
                if (node.Min.x > max.x || node.Max.x < min.x || node.Min.y > max.y || node.Max.y < min.y
                    || node.Min.z > max.z || node.Max.z < min.z)
                    continue;
                if (node.Count > 0)
                {
                    for (int i = node.Start; i < node.Start + node.Count; i++)
                        into.Add(m_Order[i]);
                }
                else if (top + 2 <= m_Stack.Length)
                {
                    m_Stack[top++] = node.Left;
                    m_Stack[top++] = node.Right;
                }
            }
        }

        /// The nearest triangle along the ray (unit direction) within maxT.
        public bool Raycast(Vector3 o, Vector3 d, float maxT, out float t, out int triangle)
        {
            t = maxT;
            triangle = -1;
            if (m_Nodes.Length == 0)
                return false;
            int top = 0;
            m_Stack[top++] = 0;
            while (top > 0)
            {
                Node node = m_Nodes[m_Stack[--top]];
                if (!PhysicsMath.RayBox(o, d, node.Min, node.Max, t))
                    continue;
                if (node.Count > 0)
                {
                    for (int i = node.Start; i < node.Start + node.Count; i++)
                    {
                        int k = m_Order[i];
                        // RayTriangle accepts either face, so a ray here also hits a mesh from
                        // behind. Unity's queries skip the back faces of mesh colliders unless
                        // Physics.queriesHitBackfaces is set.
                        if (PhysicsMath.RayTriangle(o, d, A[k], B[k], C[k], out float hit) && hit <= t)
                        {
                            t = hit;
                            triangle = k;
                        }
                    }
                }
                else if (top + 2 <= m_Stack.Length)
                {
                    m_Stack[top++] = node.Left;
                    m_Stack[top++] = node.Right;
                }
            }
            return triangle >= 0;
        }
    }
}
