// Stand-in for Unity's Rigidbody (UnityEngine): mass, velocities, forces and kinematic moves kept
// for the plain simulation in Physics.Simulate, which moves the body's transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        private float m_Mass = 1f;
        private bool m_IsKinematic;
        private Vector3 m_CenterOfMass;
        private bool m_CenterOfMassSet;
        private int m_SolverIterations = 6;
        private float m_MaxAngularVelocity = 7f;

        [NonSerialized] internal Vector3 m_Velocity;
        [NonSerialized] internal Vector3 m_AngularVelocity;
        // Velocity changes asked for since the last step (forces already turned into a change).
        [NonSerialized] internal Vector3 m_PendingVelocity;
        [NonSerialized] internal Vector3 m_PendingAngular;
        [NonSerialized] internal bool m_HasTargetPosition;
        [NonSerialized] internal Vector3 m_TargetPosition;

        // Step state kept by PhysicsWorld.
        [NonSerialized] internal readonly List<Collider> m_Colliders = new List<Collider>();
        [NonSerialized] internal int m_Index = -1;
        [NonSerialized] internal bool m_Simulated;
        [NonSerialized] internal Vector3 m_StepFrom;
        [NonSerialized] internal bool m_Carries;
        [NonSerialized] internal Vector3 m_CarryShift;
        [NonSerialized] internal Vector3 m_GroundNormal;
        [NonSerialized] internal Rigidbody m_Support;

        public float mass
        {
            get => m_Mass;
            set => m_Mass = Math.Max(1e-7f, value);
        }

        public bool isKinematic
        {
            get => m_IsKinematic;
            set => m_IsKinematic = value;
        }

        public Vector3 linearVelocity
        {
            get => m_Velocity;
            set => m_Velocity = value;
        }

        /// In radians per second, about the world axes.
        public Vector3 angularVelocity
        {
            get => m_AngularVelocity;
            set => m_AngularVelocity = value;
        }

        /// The body's pose is its transform's; setting it moves the body at once.
        public Vector3 position
        {
            get => transform.position;
            set
            {
                transform.position = value;
                PhysicsWorld.Moved(this);
            }
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set
            {
                transform.rotation = value;
                PhysicsWorld.Moved(this);
            }
        }

        /// In the body's space. Until set, the centre of the body's colliders, as Unity works it out.
        public Vector3 centerOfMass
        {
            get => m_CenterOfMassSet ? m_CenterOfMass : ColliderCentre();
            set
            {
                m_CenterOfMass = value;
                m_CenterOfMassSet = true;
            }
        }

        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        public int solverIterations
        {
            get => m_SolverIterations;
            set => m_SolverIterations = Math.Max(1, value);
        }

        public float maxAngularVelocity
        {
            get => m_MaxAngularVelocity;
            set => m_MaxAngularVelocity = Math.Max(0f, value);
        }

        /// Moves the body there during the next physics step; what rests on a kinematic body is
        /// carried along by the same move.
        public void MovePosition(Vector3 position)
        {
            m_TargetPosition = position;
            m_HasTargetPosition = true;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!m_IsKinematic)
                m_PendingVelocity += Change(force, mode);
        }

        /// Torque is taken about the world axes with an inertia of the mass (no inertia tensor).
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!m_IsKinematic)
                m_PendingAngular += Change(torque, mode);
        }

        private Vector3 Change(Vector3 amount, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return amount * (Time.fixedDeltaTime / m_Mass);
                case ForceMode.Acceleration: return amount * Time.fixedDeltaTime;
                case ForceMode.Impulse: return amount / m_Mass;
                default: return amount;
            }
        }

        private Vector3 ColliderCentre()
        {
            bool any = false;
            var all = new Bounds();
            foreach (Collider c in gameObject.GetComponentsInChildren<Collider>(true))
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != this)
                    continue;
                Bounds b = c.bounds;
                if (any)
                    all.Encapsulate(b);
                else
                    all = b;
                any = true;
            }
            if (!any)
                return Vector3.zero;
            return Quaternion.Inverse(transform.rotation) * (all.center - transform.position);
        }

        internal bool Live => !m_Destroyed && gameObject.activeInHierarchy;

        internal override void Attached() => PhysicsWorld.Register(this);
        internal override void Detached() => PhysicsWorld.Unregister(this);
    }
}
