// Stand-in for Unity's small physics types (UnityEngine): QueryTriggerInteraction, ForceMode,
// CollisionFlags, LayerMask, RaycastHit and Collision.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// A set of layers, one bit a layer; converts to and from int as in Unity.
    [Serializable]
    public struct LayerMask
    {
        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };
    }

    /// What a ray query found: the nearest hit.
    public struct RaycastHit
    {
        private Collider m_Collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        /// The body's transform when the collider belongs to one, else the collider's, as in Unity.
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                if (body != null)
                    return body.transform;
                return m_Collider != null ? m_Collider.transform : null;
            }
        }
    }

    /// A new contact, as OnCollisionEnter receives it: what was hit, seen from the receiver.
    public class Collision
    {
        private readonly Collider m_Collider;

        internal Collision(Collider other, Vector3 relativeVelocity)
        {
            m_Collider = other;
            this.relativeVelocity = relativeVelocity;
        }

        public Vector3 relativeVelocity { get; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public GameObject gameObject => m_Collider != null ? m_Collider.gameObject : null;
    }
}
