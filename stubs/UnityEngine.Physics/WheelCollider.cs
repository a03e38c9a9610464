// Stand-in for Unity's WheelCollider (UnityEngine): a ray down from the wheel finds the ground; a
// grounded wheel holds its body up, turns motor torque into a push along its steered forward and
// brake torque into slowing, keeps the body from sliding sideways, and the steered wheels turn the
// body plainly (bicycle model). Not a shape for queries or contacts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class WheelCollider : Collider
    {
        private float m_Radius = 0.5f;
        // How far the wheel may hang below its centre (Unity's default); it rests halfway down.
        private float m_SuspensionDistance = 0.3f;

        [NonSerialized] private float m_SteerAngle, m_MotorTorque, m_BrakeTorque;
        [NonSerialized] private bool m_Grounded;
        [NonSerialized] private float m_HitDistance;
        [NonSerialized] private float m_Rpm;
        [NonSerialized] private float m_Spin;
        [NonSerialized] private Vector3 m_Forward;

        public float radius
        {
            get => m_Radius;
            set => m_Radius = Math.Max(1e-3f, value);
        }

        /// Degrees about the wheel's up axis; positive turns right.
        public float steerAngle
        {
            get => m_SteerAngle;
            set => m_SteerAngle = value;
        }

        public float motorTorque
        {
            get => m_MotorTorque;
            set => m_MotorTorque = value;
        }

        public float brakeTorque
        {
            get => m_BrakeTorque;
            set => m_BrakeTorque = Math.Max(0f, value);
        }

        public bool isGrounded => m_Grounded;
        public float rpm => m_Rpm;

        /// Where the wheel is: on the ground it touches, else hanging at full suspension.
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            Transform t = transform;
            float drop = m_Grounded ? Math.Max(0f, m_HitDistance - m_Radius) : m_SuspensionDistance;
            pos = t.position - t.up * drop;
            quat = t.rotation * Quaternion.Euler(0f, m_SteerAngle, 0f) * Quaternion.Euler(m_Spin, 0f, 0f);
        }

        /// Nothing to set: the plain model takes one step a frame.
        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold)
        {
        }

        internal override void ReadShape()
        {
            m_Kind = ShapeKind.None;
            m_Bounds = new Bounds(transform.position, Vector3.one * (2f * m_Radius));
        }

        /// One physics step of the wheels of a simulated body, after its move: hold it up on the
        /// ground, then change its velocity by the wheels' torques, grip and steering.
        internal static void Drive(Rigidbody body, List<WheelCollider> wheels, float dt)
        {
            Transform bodyTransform = body.transform;
            float lift = 0f;
            int grounded = 0;
            Vector3 normal = Vector3.zero;
            foreach (WheelCollider w in wheels)
            {
                Transform t = w.transform;
                Vector3 down = -t.up;
                float reach = w.m_SuspensionDistance + w.m_Radius;
                w.m_Grounded = PhysicsWorld.CastForWheel(t.position, down, reach, body, out float distance, out Vector3 hitNormal);
                if (!w.m_Grounded)
                    continue;
                w.m_HitDistance = distance;
                lift += (w.m_Radius + w.m_SuspensionDistance * 0.5f - distance) * Math.Max(0.1f, -down.y);
                normal += hitNormal;
                grounded++;
            }
            Vector3 v = body.m_Velocity;
            if (grounded > 0)
            {
                // Held up: the body rises to where the wheels rest halfway down their travel.
                lift /= grounded;
                if (lift > 0f)
                {
                    bodyTransform.position += Vector3.up * lift;
                    foreach (WheelCollider w in wheels)
                    {
                        if (w.m_Grounded)
                            w.m_HitDistance -= lift / Math.Max(0.1f, -(-w.transform.up).y);
                    }
                    if (v.y < 0f)
                        v.y = 0f;
                    PhysicsWorld.Moved(body);
                }
                normal = normal.normalized;
                Vector3 forward = Vector3.ProjectOnPlane(bodyTransform.forward, normal).normalized;
                Vector3 side = Vector3.Cross(normal, forward);

                Vector3 push = Vector3.zero;
                float brake = 0f;
                Vector3 steeredAt = Vector3.zero, fixedAt = Vector3.zero;
                float steer = 0f;
                int steered = 0, fixedCount = 0;
                foreach (WheelCollider w in wheels)
                {
                    Transform t = w.transform;
                    w.m_Forward = Vector3.ProjectOnPlane(t.rotation * Quaternion.Euler(0f, w.m_SteerAngle, 0f) * Vector3.forward, normal).normalized;
                    if (Math.Abs(w.m_SteerAngle) > 0.01f)
                    {
                        steeredAt += t.position;
                        steered++;
                        if (w.m_Grounded)
                            steer += w.m_SteerAngle;
                    }
                    else
                    {
                        fixedAt += t.position;
                        fixedCount++;
                    }
                    if (!w.m_Grounded)
                        continue;
                    push += w.m_Forward * (w.m_MotorTorque / w.m_Radius);
                    brake += w.m_BrakeTorque / w.m_Radius;
                }
                float mass = body.mass;
                v += push * (dt / mass);
                // Brakes slow the body along its heading, never past standing still.
                float along = Vector3.Dot(v, forward);
                float slow = Math.Min(Math.Abs(along), brake * dt / mass);
                v -= forward * (Math.Sign(along) * slow);
                // The tyres grip: no sliding sideways.
                v -= side * Vector3.Dot(v, side);

                // Steering: the body turns about the ground normal at speed × tan(angle) / wheelbase.
                Vector3 w0 = body.m_AngularVelocity;
                w0 -= normal * Vector3.Dot(w0, normal);
                int steeredGrounded = 0;
                foreach (WheelCollider w in wheels)
                {
                    if (w.m_Grounded && Math.Abs(w.m_SteerAngle) > 0.01f)
                        steeredGrounded++;
                }
                if (steeredGrounded > 0)
                {
                    steer /= steeredGrounded;
                    Vector3 rear = fixedCount > 0 ? fixedAt / fixedCount : body.worldCenterOfMass;
                    float wheelbase = Math.Abs(Vector3.Dot(steeredAt / steered - rear, forward));
                    if (fixedCount == 0)
                        wheelbase *= 2f;
                    wheelbase = Math.Max(0.5f, wheelbase);
                    float yaw = Vector3.Dot(v, forward) * (float)Math.Tan(steer * Mathf.Deg2Rad) / wheelbase;
                    w0 += normal * yaw;
                }
                body.m_AngularVelocity = w0;
            }
            body.m_Velocity = v;

            foreach (WheelCollider w in wheels)
            {
                if (w.m_Grounded)
                    w.m_Rpm = Vector3.Dot(v, w.m_Forward) / w.m_Radius * 60f / (2f * Mathf.PI);
                else
                    w.m_Rpm *= 0.99f;
                w.m_Spin = Mathf.Repeat(w.m_Spin + w.m_Rpm * 6f * dt, 360f);
            }
        }
    }
}
