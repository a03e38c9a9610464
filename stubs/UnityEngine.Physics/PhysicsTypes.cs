// Stand-in for Unity's small physics types (UnityEngine): QueryTriggerInteraction, ForceMode,
// CollisionFlags, LayerMask, RaycastHit and Collision.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// A set of layers, one bit a layer; converts to and from int as in Unity.
    [Serializable]
    public struct LayerMask
    {
        private int m_Mask;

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
    }

    /// A new contact, as OnCollisionEnter receives it, seen from the receiver.
    public class Collision
    {
        internal Collision(Vector3 relativeVelocity)
        {
            this.relativeVelocity = relativeVelocity;
        }

        public Vector3 relativeVelocity { get; }
    }
}
