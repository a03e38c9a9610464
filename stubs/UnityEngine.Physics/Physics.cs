// Stand-in for Unity's Physics (UnityEngine): the ray and overlap queries against the
// colliders' real shapes, IgnoreCollision, and the plain step the engine runs after FixedUpdate.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        internal const int DefaultRaycastLayers = ~(1 << 2);
        internal const int AllLayers = ~0;

        private static readonly List<Collider> s_Found = new List<Collider>();

        /// <summary>
        /// Gravity is a fixed read-only value in this stub. Unity's Physics.gravity also defaults
        /// to (0, -9.81, 0), but scripts can set it there, and the change reaches every body.
        /// </summary>
        internal static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);

        /// One physics step: Engine.Step calls it once a frame, after FixedUpdate.
        internal static void Simulate(float dt) => PhysicsWorld.Step(dt);

        /// Contacts and triggers between the two colliders are ignored (queries still see both).
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
            => PhysicsWorld.Ignore(collider1, collider2, ignore);

        // ---- Rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        /// Is anything between the two points?
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction, out _);

        /// The nearest hit along the ray; a collider the ray starts inside is not hit, as in Unity.
        private static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers, out RaycastHit hit)
        {
            hit = default;
            float length = direction.magnitude;
            if (length < 1e-7f || !(maxDistance >= 0f))
                return false;
            Vector3 d = direction / length;
            float best = maxDistance;
            // The box the ray sweeps (all space for an endless ray), for a first cheap test.
            Vector3 end = origin + d * Math.Min(maxDistance, 1e7f);
            Vector3 min = PhysicsMath.Min(origin, end), max = PhysicsMath.Max(origin, end);
            Collider bestCollider = null;
            Vector3 bestNormal = Vector3.zero;
            foreach (Collider c in PhysicsWorld.Colliders)
            {
                if (!PhysicsWorld.Accepts(c, layerMask, triggers, min, max) || !PhysicsMath.RayBounds(origin, d, c.m_Bounds, best) || !c.Live)
                    continue;
                if (c.RaycastShape(origin, d, best, out float t, out Vector3 normal) && t <= best)
                {
                    best = t;
                    bestCollider = c;
                    bestNormal = normal;
                }
            }
            if (bestCollider == null)
                return false;
            hit = new RaycastHit(bestCollider, origin + d * best, bestNormal, best);
            return true;
        }

        // ---- Overlaps ----

        /// Fills results with the colliders touching the sphere, as many as fit; returns how many.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null)
                return 0;
            FindInSphere(position, radius, layerMask, queryTriggerInteraction, results.Length);
            s_Found.CopyTo(results);
            return s_Found.Count;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            FindInSphere(position, radius, layerMask, queryTriggerInteraction, 1);
            return s_Found.Count > 0;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 min = PhysicsMath.Min(start, end) - Vector3.one * radius, max = PhysicsMath.Max(start, end) + Vector3.one * radius;
            foreach (Collider c in PhysicsWorld.Colliders)
            {
                if (PhysicsWorld.Accepts(c, layerMask, queryTriggerInteraction, min, max) && c.Live
                    && c.OverlapsCapsule(start, end, radius))
                    return true;
            }
            return false;
        }

        /// Does anything overlap the box (half size, turned by orientation)?
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsBox box = PhysicsBox.Oriented(center, orientation, halfExtents);
            Bounds area = box.Bounds;
            Vector3 min = area.min, max = area.max;
            foreach (Collider c in PhysicsWorld.Colliders)
            {
                if (PhysicsWorld.Accepts(c, layerMask, queryTriggerInteraction, min, max) && c.Live
                    && c.OverlapsBox(box))
                    return true;
            }
            return false;
        }

        private static void FindInSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers, int limit)
        {
            s_Found.Clear();
            Vector3 min = position - Vector3.one * radius, max = position + Vector3.one * radius;
            foreach (Collider c in PhysicsWorld.Colliders)
            {
                if (s_Found.Count >= limit)
                    return;
                if (PhysicsWorld.Accepts(c, layerMask, triggers, min, max) && c.Live
                    && c.OverlapsSphere(position, radius))
                    s_Found.Add(c);
            }
        }
    }
}
