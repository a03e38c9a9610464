// Stand-in only, no Unity counterpart: the plain physics world behind Physics.Simulate: the
// registry of colliders and bodies, kinematic moves, gravity and velocity, wheels, pushing bodies
// out of what they overlap (resting on it, carried by a kinematic body that moved), and the
// trigger and collision messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Runs a simpler step than the engine behind Unity's Physics.Simulate. It gathers live
    /// colliders and bodies, applies MovePosition, integrates gravity and velocity, and drives
    /// wheels. It then pushes bodies out of overlaps found through a coarse grid, and sends trigger
    /// and collision messages once the step is done. Contacts here apply no torque. For messages,
    /// only trigger enter and exit and collision enter are sent.
    /// </summary>
    internal static class PhysicsWorld
    {
        /// <summary>
        /// One fixed friction serves every pair, both on impact and at rest. Unity instead combines
        /// the physic materials of the two colliders, whose default friction is also 0.6.
        /// </summary>
        private const float k_Friction = 0.6f;
        // The cosine of the steepest slope friction holds a body on: atan(0.6), about 31°.
        private const float k_Holds = 0.857f;

        /// Bumped when every collider must read its transform again (each step).
        internal static int Version = 1;
        internal static readonly List<Collider> Colliders = new List<Collider>();
        private static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        private static readonly HashSet<long> s_Ignored = new HashSet<long>();

        private static Dictionary<long, (Collider a, Collider b)> s_Triggers = new Dictionary<long, (Collider, Collider)>();
        private static Dictionary<long, (Collider a, Collider b)> s_TriggersNow = new Dictionary<long, (Collider, Collider)>();
        private static HashSet<long> s_Contacts = new HashSet<long>();
        private static HashSet<long> s_ContactsNow = new HashSet<long>();

        private static readonly List<Collider> s_Live = new List<Collider>();
        private static readonly List<Rigidbody> s_Active = new List<Rigidbody>();
        private static readonly List<Rigidbody> s_Simulated = new List<Rigidbody>();
        private static readonly Dictionary<Rigidbody, List<WheelCollider>> s_Wheels = new Dictionary<Rigidbody, List<WheelCollider>>();
        private static readonly List<(Collider a, Collider b, Vector3 velocity)> s_NewContacts = new List<(Collider, Collider, Vector3)>();

        internal static void Register(Collider c) => Colliders.Add(c);
        internal static void Unregister(Collider c) => Colliders.Remove(c);
        internal static void Register(Rigidbody b) => s_Bodies.Add(b);
        internal static void Unregister(Rigidbody b) => s_Bodies.Remove(b);

        internal static long Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            if (x > y)
                (x, y) = (y, x);
            return ((long)x << 32) | (uint)y;
        }

        internal static bool Ignored(Collider a, Collider b) => s_Ignored.Count > 0 && s_Ignored.Contains(Key(a, b));

        internal static void Ignore(Collider a, Collider b, bool ignore)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return;
            if (ignore)
                s_Ignored.Add(Key(a, b));
            else
                s_Ignored.Remove(Key(a, b));
        }

        /// A body was placed by hand: its colliders read their pose again now.
        internal static void Moved(Rigidbody body)
        {
            foreach (Collider c in Colliders)
            {
                if (c.m_SyncedAt == Version && ReferenceEquals(c.m_Body, body))
                    c.Refresh();
            }
        }

        private static void RefreshBody(Rigidbody body)
        {
            foreach (Collider c in body.m_Colliders)
                c.Refresh();
        }

        // ---- The step ----

        internal static void Step(float dt)
        {
            Version++;
            Gather();
            MoveKinematic();
            Integrate(dt);
            BuildGrid();
            foreach (KeyValuePair<Rigidbody, List<WheelCollider>> pair in s_Wheels)
            {
                if (pair.Key.m_Simulated)
                {
                    WheelCollider.Drive(pair.Key, pair.Value, dt);
                    RefreshBody(pair.Key);
                }
            }
            ResolveContacts(dt);
            FindTriggers();
            SendMessages();
        }

        /// The live colliders, read from their transforms, and the live bodies with theirs.
        private static void Gather()
        {
            s_Live.Clear();
            s_Active.Clear();
            s_Simulated.Clear();
            s_Wheels.Clear();
            foreach (Rigidbody body in s_Bodies)
            {
                body.m_Index = -1;
                body.m_Colliders.Clear();
                body.m_Carries = false;
                if (!body.Live)
                    continue;
                body.m_Index = s_Active.Count;
                // A body with any Joint is left out of the simulation here: it neither falls nor
                // is pushed. Unity simulates jointed bodies under their joints' constraints.
                body.m_Simulated = !body.isKinematic && body.GetComponent<Joint>() == null;
                s_Active.Add(body);
                if (body.m_Simulated)
                    s_Simulated.Add(body);
            }
            foreach (Collider c in Colliders)
            {
                if (!c.Live)
                    continue;
                c.Refresh();
                s_Live.Add(c);
                Rigidbody body = c.m_Body;
                if (body == null || body.m_Index < 0)
                    continue;
                if (c is WheelCollider wheel)
                {
                    if (!s_Wheels.TryGetValue(body, out List<WheelCollider> list))
                        s_Wheels[body] = list = new List<WheelCollider>();
                    list.Add(wheel);
                }
                else
                {
                    body.m_Colliders.Add(c);
                }
            }
        }

        /// MovePosition takes effect; a kinematic body remembers its move so what
        /// rests on it is carried along.
        private static void MoveKinematic()
        {
            foreach (Rigidbody body in s_Active)
            {
                Transform t = body.transform;
                body.m_StepFrom = t.position;
                if (!body.m_HasTargetPosition)
                    continue;
                Vector3 from = t.position;
                t.position = body.m_TargetPosition;
                body.m_HasTargetPosition = false;
                if (body.isKinematic)
                {
                    body.m_Carries = true;
                    body.m_CarryShift = t.position - from;
                }
                RefreshBody(body);
            }
        }

        /// Gravity, the forces asked for, damping, then the move.
        private static void Integrate(float dt)
        {
            foreach (Rigidbody body in s_Active)
            {
                if (!body.m_Simulated)
                {
                    body.m_PendingVelocity = body.m_PendingAngular = Vector3.zero;
                    continue;
                }
                Vector3 v = body.m_Velocity + body.m_PendingVelocity;
                v += Physics.Gravity * dt;
                Vector3 w = body.m_AngularVelocity + body.m_PendingAngular;
                // Angular damping here is a fixed 0.05 per second, and linear velocity is not
                // damped at all. Unity uses each body's angularDrag and drag.
                w *= 1f / (1f + 0.05f * dt);
                if (w.magnitude > body.maxAngularVelocity)
                    w = w.normalized * body.maxAngularVelocity;
                body.m_PendingVelocity = body.m_PendingAngular = Vector3.zero;
                body.m_Velocity = v;
                body.m_AngularVelocity = w;
                Transform t = body.transform;
                t.position += Sweep(body, v * dt);
                float angle = w.magnitude * dt * Mathf.Rad2Deg;
                if (angle > 1e-4f)
                    t.rotation = Quaternion.AngleAxis(angle, w) * t.rotation;
                RefreshBody(body);
            }
        }

        /// The move, cut short before a solid collider a fast body would pass through in one step.
        private static Vector3 Sweep(Rigidbody body, Vector3 move)
        {
            float length = move.magnitude;
            if (body.m_Colliders.Count == 0 || length < 1e-4f)
                return move;
            bool any = false;
            Bounds all = default;
            float thinnest = float.MaxValue;
            foreach (Collider c in body.m_Colliders)
            {
                if (c.isTrigger || c.m_Kind == Collider.ShapeKind.None)
                    continue;
                Vector3 half = c.ContactBox.Half;
                thinnest = Math.Min(thinnest, Math.Min(half.x, Math.Min(half.y, half.z)));
                if (any)
                    all.Encapsulate(c.m_Bounds);
                else
                    all = c.m_Bounds;
                any = true;
            }
            if (!any || length <= thinnest)
                return move;
            Vector3 direction = move / length;
            if (!Cast(all.center, direction, length + thinnest, body, false, out float distance, out _))
                return move;
            return direction * Math.Max(0f, Math.Min(length, distance - thinnest));
        }

        private static Vector3 StepMove(Rigidbody body) =>
            body == null || body.m_Index < 0 ? Vector3.zero : body.transform.position - body.m_StepFrom;

        /// Each simulated body is pushed out of the solid colliders it overlaps. Velocity into the
        /// contact is removed; ground below gives friction, and a kinematic body that moved this step
        /// carries what rests on it. Two simulated bodies share the push by their masses.
        private static void ResolveContacts(float dt)
        {
            s_ContactsNow.Clear();
            s_NewContacts.Clear();
            foreach (Rigidbody body in s_Simulated)
            {
                body.m_GroundNormal = Vector3.zero;
                body.m_Support = null;
            }
            foreach (Rigidbody body in s_Simulated)
            {
                for (int ci = 0; ci < body.m_Colliders.Count; ci++)
                {
                    Collider mine = body.m_Colliders[ci];
                    if (mine.isTrigger || mine.m_Kind == Collider.ShapeKind.None)
                        continue;
                    Near(mine.m_Min, mine.m_Max, s_Others);
                    foreach (Collider other in s_Others)
                    {
                        Rigidbody otherBody = other.m_Body;
                        if (other.isTrigger || ReferenceEquals(otherBody, body))
                            continue;
                        bool otherSimulated = otherBody != null && otherBody.m_Index >= 0 && otherBody.m_Simulated;
                        // A pair of simulated bodies is handled once, from the first of them.
                        if (otherSimulated && otherBody.m_Index < body.m_Index)
                            continue;
                        // Contacts here ignore the layer collision matrix and skip only pairs
                        // passed to IgnoreCollision. Unity also skips layer pairs turned off with
                        // Physics.IgnoreLayerCollision.
                        if (!mine.Touches(other.m_Min, other.m_Max) || Ignored(mine, other))
                            continue;
                        PhysicsBox box = mine.ContactBox;
                        Vector3 relMove = StepMove(body) - StepMove(otherBody);
                        if (!other.Depenetrate(ref box, relMove, out Vector3 push))
                            continue;
                        float depth = push.magnitude;
                        if (depth < 1e-7f)
                            continue;
                        Vector3 n = push / depth;
                        // Ground no steeper than friction holds (about 31°) bears the body straight
                        // up, so it does not creep down the slope.
                        if (!otherSimulated && n.y >= k_Holds)
                            push = new Vector3(0f, depth / n.y, 0f);
                        Vector3 otherVelocity = otherSimulated ? otherBody.m_Velocity : Vector3.zero;
                        Vector3 relative = body.m_Velocity - otherVelocity;
                        long key = Key(mine, other);
                        s_ContactsNow.Add(key);
                        if (!s_Contacts.Contains(key))
                            s_NewContacts.Add((mine, other, relative));
                        // The push and the impulse act at no contact point, so a collision never
                        // changes a body's spin. In Unity, contact impulses can set a body
                        // turning.
                        if (otherSimulated)
                        {
                            float ia = 1f / body.mass, ib = 1f / otherBody.mass, share = ia / (ia + ib);
                            body.transform.position += push * share;
                            otherBody.transform.position -= push * (1f - share);
                            float vn = Vector3.Dot(relative, n);
                            if (vn < 0f)
                            {
                                float j = -vn / (ia + ib);
                                body.m_Velocity += n * (j * ia);
                                otherBody.m_Velocity -= n * (j * ib);
                            }
                            RefreshBody(otherBody);
                            if (n.y > 0.5f)
                                OnGround(body, n, otherBody);
                            else if (n.y < -0.5f)
                                OnGround(otherBody, -n, body);
                        }
                        else
                        {
                            body.transform.position += push;
                            float vn = Vector3.Dot(body.m_Velocity, n);
                            if (vn < 0f)
                            {
                                // The speed into the contact is lost, and on impact friction takes its
                                // share of the sliding speed with it (resting friction is in Rest).
                                Vector3 v = body.m_Velocity - n * vn;
                                Vector3 slide = v - n * Vector3.Dot(v, n);
                                float impact = Math.Max(0f, -vn - Physics.Gravity.magnitude * dt);
                                float speed = slide.magnitude, cut = impact * k_Friction;
                                body.m_Velocity = speed > cut ? v - slide * (cut / speed) : v - slide;
                            }
                            if (n.y > 0.5f)
                                OnGround(body, n, otherBody);
                        }
                        RefreshBody(body);
                    }
                }
            }
            foreach (Rigidbody body in s_Simulated)
            {
                if (body.m_GroundNormal != Vector3.zero)
                    Rest(body, dt);
            }
            (s_Contacts, s_ContactsNow) = (s_ContactsNow, s_Contacts);
        }

        /// Notes what a body rests on; a kinematic body that moved is kept over anything else.
        private static void OnGround(Rigidbody body, Vector3 n, Rigidbody support)
        {
            body.m_GroundNormal = n;
            if (body.m_Support == null || !body.m_Support.m_Carries)
                body.m_Support = support;
        }

        /// A body on the ground: friction slows its sliding and spinning; on a kinematic body that
        /// moved this step it is carried along by the same move.
        private static void Rest(Rigidbody body, float dt)
        {
            Vector3 n = body.m_GroundNormal;
            Rigidbody support = body.m_Support;
            Vector3 supportVelocity = support != null && support.m_Simulated ? support.m_Velocity : Vector3.zero;
            Vector3 relative = body.m_Velocity - supportVelocity;
            Vector3 normalPart = n * Vector3.Dot(relative, n);
            Vector3 slide = relative - normalPart;
            float speed = slide.magnitude;
            float slow = k_Friction * Physics.Gravity.magnitude * dt;
            slide = speed > slow ? slide * (1f - slow / speed) : Vector3.zero;
            body.m_Velocity = supportVelocity + normalPart + slide;
            body.m_AngularVelocity *= Math.Max(0f, 1f - 10f * dt);
            if (support != null && support.m_Carries)
            {
                body.transform.position += support.m_CarryShift;
                RefreshBody(body);
            }
        }

        /// Trigger pairs whose bounds overlap now; at least one side has a body (or is a character
        /// controller), as in Unity.
        private static void FindTriggers()
        {
            s_TriggersNow.Clear();
            foreach (Collider trigger in s_Live)
            {
                if (!trigger.isTrigger || trigger.m_Kind == Collider.ShapeKind.None)
                    continue;
                Near(trigger.m_Min, trigger.m_Max, s_Others);
                foreach (Collider other in s_Others)
                {
                    if (ReferenceEquals(other, trigger))
                        continue;
                    // Two triggers make one pair.
                    if (other.isTrigger && other.GetInstanceID() < trigger.GetInstanceID())
                        continue;
                    Rigidbody a = trigger.m_Body, b = other.m_Body;
                    if (a != null && a == b)
                        continue;
                    if (a == null && b == null && !(trigger is CharacterController) && !(other is CharacterController))
                        continue;
                    // Trigger overlap is tested against the other collider's bounding box, not its
                    // exact shape as in Unity, so a trigger can fire early near rounded or slanted
                    // shapes.
                    if (!trigger.Touches(other.m_Min, other.m_Max) || Ignored(trigger, other))
                        continue;
                    s_TriggersNow[Key(trigger, other)] = (trigger, other);
                }
            }
        }

        private static readonly List<(string message, GameObject target, object argument)> s_Messages =
            new List<(string, GameObject, object)>();

        /// The messages of this step, sent once the step is done.
        private static void SendMessages()
        {
            s_Messages.Clear();
            // No OnTriggerStay is sent for pairs that remain overlapping. Unity sends it each
            // physics step.
            foreach (KeyValuePair<long, (Collider a, Collider b)> pair in s_TriggersNow)
            {
                if (!s_Triggers.ContainsKey(pair.Key))
                    QueueTrigger("OnTriggerEnter", pair.Value.a, pair.Value.b);
            }
            foreach (KeyValuePair<long, (Collider a, Collider b)> pair in s_Triggers)
            {
                // A collider that was disabled or destroyed leaves without a message, as in Unity.
                if (!s_TriggersNow.ContainsKey(pair.Key) && pair.Value.a.Live && pair.Value.b.Live)
                    QueueTrigger("OnTriggerExit", pair.Value.a, pair.Value.b);
            }
            (s_Triggers, s_TriggersNow) = (s_TriggersNow, s_Triggers);
            // Only OnCollisionEnter is sent, and its Collision carries just the relative velocity.
            // Unity also sends OnCollisionStay and OnCollisionExit, and its Collision also gives
            // contacts, impulse and the other collider.
            foreach ((Collider mine, Collider other, Vector3 velocity) in s_NewContacts)
            {
                s_Messages.Add(("OnCollisionEnter", BodyObject(mine), new Collision(velocity)));
                s_Messages.Add(("OnCollisionEnter", BodyObject(other), new Collision(-velocity)));
            }
            foreach ((string message, GameObject target, object argument) in s_Messages.ToArray())
                Engine.SendToObject(target, message, argument);
        }

        private static GameObject BodyObject(Collider c) => c.m_Body != null ? c.m_Body.gameObject : c.gameObject;

        /// Each side hears of the other, on the collider's object and on its body's if different.
        private static void QueueTrigger(string message, Collider a, Collider b)
        {
            s_Messages.Add((message, a.gameObject, b));
            if (a.m_Body != null && a.m_Body.gameObject != a.gameObject)
                s_Messages.Add((message, a.m_Body.gameObject, b));
            s_Messages.Add((message, b.gameObject, a));
            if (b.m_Body != null && b.m_Body.gameObject != b.gameObject)
                s_Messages.Add((message, b.m_Body.gameObject, a));
        }

        // ---- Queries ----

        /// Is the collider one a query with this mask and trigger rule sees, near the box min..max?
        /// Syncs its shape.
        internal static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction triggers, Vector3 min, Vector3 max)
        {
            if (!c.enabled)
                return false;
            c.Sync();
            if (!c.Touches(min, max) || c.m_Kind == Collider.ShapeKind.None)
                return false;
            if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore)
                return false;
            return (layerMask & (1 << (c.gameObject.layer & 31))) != 0;
        }

        /// The nearest solid collider below a wheel, skipping its own body's.
        internal static bool CastForWheel(Vector3 origin, Vector3 direction, float reach, Rigidbody body, out float distance, out Vector3 normal)
            => Cast(origin, direction, reach, body, true, out distance, out normal);

        /// The nearest solid collider along the ray of this step, skipping the body's own.
        private static bool Cast(Vector3 origin, Vector3 direction, float reach, Rigidbody body, bool gridMade, out float distance, out Vector3 normal)
        {
            distance = reach;
            normal = Vector3.up;
            bool found = false;
            if (gridMade)
            {
                Vector3 end = origin + direction * reach;
                Near(PhysicsMath.Min(origin, end), PhysicsMath.Max(origin, end), s_Candidates);
            }
            foreach (Collider c in gridMade ? s_Candidates : s_Live)
            {
                if (c.m_Kind == Collider.ShapeKind.None)
                    continue;
                if (c.isTrigger || c.m_Body == body)
                    continue;
                if (!PhysicsMath.RayBounds(origin, direction, c.m_Bounds, distance))
                    continue;
                if (c.RaycastShape(origin, direction, distance, out float t, out Vector3 n) && t <= distance)
                {
                    distance = t;
                    normal = n;
                    found = true;
                }
            }
            return found;
        }

        // ---- A grid of the step's colliders, so each body meets only those near it ----

        private const float k_Cell = 2f;
        // Colliders are filed with this margin, as bodies move a little after the grid is made.
        private const float k_Margin = 0.5f;
        private const int k_MostCells = 64;
        private static readonly Dictionary<long, List<Collider>> s_Grid = new Dictionary<long, List<Collider>>();
        private static readonly List<List<Collider>> s_Filled = new List<List<Collider>>();
        private static readonly List<Collider> s_Big = new List<Collider>();
        private static readonly List<Collider> s_Candidates = new List<Collider>();
        private static readonly List<Collider> s_Others = new List<Collider>();
        private static int s_Stamp;

        private static void BuildGrid()
        {
            foreach (List<Collider> cell in s_Filled)
                cell.Clear();
            s_Filled.Clear();
            s_Big.Clear();
            if (s_Grid.Count > 50000)
                s_Grid.Clear();
            foreach (Collider c in s_Live)
            {
                if (c.m_Kind == Collider.ShapeKind.None)
                    continue;
                Cells(c.m_Min - Vector3.one * k_Margin, c.m_Max + Vector3.one * k_Margin, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1);
                if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1) > k_MostCells)
                {
                    s_Big.Add(c);
                    continue;
                }
                for (int x = x0; x <= x1; x++)
                {
                    for (int y = y0; y <= y1; y++)
                    {
                        for (int z = z0; z <= z1; z++)
                        {
                            long key = CellKey(x, y, z);
                            if (!s_Grid.TryGetValue(key, out List<Collider> cell))
                                s_Grid[key] = cell = new List<Collider>();
                            if (cell.Count == 0)
                                s_Filled.Add(cell);
                            cell.Add(c);
                        }
                    }
                }
            }
        }

        /// The step's colliders whose boxes meet min..max now, each once.
        private static void Near(Vector3 min, Vector3 max, List<Collider> into)
        {
            into.Clear();
            s_Stamp++;
            foreach (Collider c in s_Big)
            {
                if (c.Touches(min, max))
                    into.Add(c);
            }
            Cells(min, max, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1);
            if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1) > k_MostCells)
            {
                // A large box: every filed collider is looked at.
                foreach (Collider c in s_Live)
                {
                    if (c.m_Kind != Collider.ShapeKind.None && c.m_Stamp != s_Stamp && !s_Big.Contains(c) && c.Touches(min, max))
                    {
                        c.m_Stamp = s_Stamp;
                        into.Add(c);
                    }
                }
                return;
            }
            for (int x = x0; x <= x1; x++)
            {
                for (int y = y0; y <= y1; y++)
                {
                    for (int z = z0; z <= z1; z++)
                    {
                        if (!s_Grid.TryGetValue(CellKey(x, y, z), out List<Collider> cell))
                            continue;
                        foreach (Collider c in cell)
                        {
                            if (c.m_Stamp == s_Stamp)
                                continue;
                            c.m_Stamp = s_Stamp;
                            if (c.Touches(min, max))
                                into.Add(c);
                        }
                    }
                }
            }
        }

        private static void Cells(Vector3 min, Vector3 max, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1)
        {
            x0 = Cell(min.x);
            y0 = Cell(min.y);
            z0 = Cell(min.z);
            x1 = Cell(max.x);
            y1 = Cell(max.y);
            z1 = Cell(max.z);
        }

        private static int Cell(float v) => (int)Math.Floor(Mathf.Clamp(v / k_Cell, -1e6f, 1e6f));

        private static long CellKey(int x, int y, int z) =>
            ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (uint)(z & 0x1FFFFF);
    }
}
