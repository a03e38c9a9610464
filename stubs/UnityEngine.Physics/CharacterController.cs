// Stand-in for Unity's CharacterController (UnityEngine): an upright capsule collider that Move
// slides plainly: up by the step offset, across, then down, pushed out of what it meets; it stands
// on ground no steeper than the slope limit and stops against walls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class CharacterController : Collider
    {
        private const float k_GroundProbe = 0.03f;

        private Vector3 m_Center;
        private float m_Radius = 0.5f;
        private float m_Height = 2f;
        // Unity's defaults: steps up to 0.3 m are climbed; ground steeper than 45° is a wall.
        private float m_StepOffset = 0.3f;
        private float m_SlopeLimit = 45f;

        [NonSerialized] private bool m_Grounded;
        private static readonly List<Collider> s_Near = new List<Collider>();
        private static readonly Vector3[] s_Offsets = new Vector3[8];
        private static int s_Count;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        public float height
        {
            get => m_Height;
            set => m_Height = value;
        }

        /// Whether the last Move ended standing on something.
        public bool isGrounded => m_Grounded;

        internal override void ReadShape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            float r = Math.Abs(m_Radius) * MaxAbs(s.x, s.z);
            float half = Math.Max(0f, m_Height * Math.Abs(s.y) * 0.5f - r);
            Vector3 c = t.TransformPoint(m_Center);
            SetCapsule(c - Vector3.up * half, c + Vector3.up * half, r);
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || m_Destroyed || !gameObject.activeInHierarchy)
                return CollisionFlags.None;
            // The controller starts from wherever its transform is now.
            Refresh();
            Transform t = transform;
            Vector3 start = t.position;
            float r = m_Radius > 0f ? m_Radius * MaxAbs(t.lossyScale.x, t.lossyScale.z) : 0.01f;
            float climbMax = Math.Min(Math.Max(0f, m_StepOffset), r * 0.9f);
            float cosSlope = Mathf.Cos(Mathf.Clamp(m_SlopeLimit, 0f, 89f) * Mathf.Deg2Rad);

            // Spheres along the capsule's axis, no further apart than the radius.
            Vector3 p0 = m_P0 - start, p1 = m_P1 - start;
            s_Count = Mathf.Clamp(Mathf.CeilToInt((p1 - p0).magnitude / r) + 1, 1, s_Offsets.Length);
            for (int i = 0; i < s_Count; i++)
                s_Offsets[i] = s_Count == 1 ? p0 : Vector3.Lerp(p0, p1, i / (float)(s_Count - 1));

            GatherNear(motion, r + climbMax + k_GroundProbe);

            var flags = CollisionFlags.None;
            bool grounded = m_Grounded;
            int steps = Mathf.Clamp(Mathf.CeilToInt(motion.magnitude / (r * 0.5f)), 1, 32);
            Vector3 step = motion / steps;
            Vector3 p = start;
            for (int s = 0; s < steps; s++)
            {
                var across = new Vector3(step.x, 0f, step.z);
                float climb = grounded && across.sqrMagnitude > 1e-12f ? climbMax : 0f;
                float rise = climb + Math.Max(0f, step.y);
                bool ground = false;
                float climbed = 0f;
                if (rise > 0f)
                {
                    Vector3 before = p;
                    p.y += rise;
                    Resolve(ref p, before, r, cosSlope, false, ref flags, ref ground);
                    climbed = p.y - before.y;
                }
                Vector3 beforeAcross = p;
                p += across;
                Resolve(ref p, beforeAcross, r, cosSlope, false, ref flags, ref ground);
                float down = Math.Max(0f, climbed - Math.Max(0f, step.y)) + Math.Max(0f, -step.y);
                Vector3 beforeDown = p;
                p.y -= down;
                Resolve(ref p, beforeDown, r, cosSlope, true, ref flags, ref ground);
                grounded = ground || Probe(p, r, cosSlope);
            }
            t.position = p;
            Refresh();
            m_Grounded = grounded;
            return flags;
        }

        /// The solid colliders near the move, other than this controller's own object and children.
        private void GatherNear(Vector3 motion, float margin)
        {
            Bounds sweep = m_Bounds;
            sweep.Encapsulate(new Bounds(m_Bounds.center + motion, m_Bounds.size));
            sweep.Expand(2f * margin);
            Vector3 min = sweep.min, max = sweep.max;
            s_Near.Clear();
            foreach (Collider c in PhysicsWorld.Colliders)
            {
                if (!c.enabled || c.isTrigger || ReferenceEquals(c, this))
                    continue;
                c.Sync();
                if (!c.Touches(min, max) || c.m_Kind == ShapeKind.None || !c.Live)
                    continue;
                if (c.transform.IsChildOf(transform) || PhysicsWorld.Ignored(this, c))
                    continue;
                s_Near.Add(c);
            }
        }

        /// Pushes the capsule at p out of what it overlaps. Walkable ground lifts it straight up
        /// (no sliding down slopes); walls push it sideways only; ceilings push it down. Coming
        /// down (landing), whatever is under the lowest sphere holds it up, edges of steps too.
        private void Resolve(ref Vector3 p, Vector3 before, float r, float cosSlope, bool landing, ref CollisionFlags flags, ref bool ground)
        {
            for (int iteration = 0; iteration < 4; iteration++)
            {
                bool moved = false;
                for (int i = 0; i < s_Count; i++)
                {
                    foreach (Collider c in s_Near)
                    {
                        Vector3 centre = p + s_Offsets[i];
                        if (!c.PushSphere(centre, r, before + s_Offsets[i], out Vector3 push))
                            continue;
                        float depth = push.magnitude;
                        if (depth < 1e-6f)
                            continue;
                        Vector3 n = push / depth;
                        if (n.y >= cosSlope || landing && i == 0 && n.y > 0.05f)
                        {
                            p.y += depth / n.y;
                            flags |= CollisionFlags.Below;
                            ground = true;
                        }
                        else if (n.y <= -0.5f)
                        {
                            p += push;
                            flags |= CollisionFlags.Above;
                        }
                        else
                        {
                            var flat = new Vector3(n.x, 0f, n.z);
                            float m = flat.magnitude;
                            if (m < 1e-4f)
                                continue;
                            p += flat / m * (depth / m);
                            flags |= CollisionFlags.Sides;
                        }
                        moved = true;
                    }
                }
                if (!moved)
                    break;
            }
        }

        /// Is there walkable ground just below the lowest sphere?
        private bool Probe(Vector3 p, float r, float cosSlope)
        {
            Vector3 low = p + s_Offsets[0] - Vector3.up * k_GroundProbe;
            foreach (Collider c in s_Near)
            {
                if (c.PushSphere(low, r, low + Vector3.up * k_GroundProbe, out Vector3 push) && push.sqrMagnitude > 1e-12f
                    && push.normalized.y >= cosSlope)
                    return true;
            }
            return false;
        }

    }
}
