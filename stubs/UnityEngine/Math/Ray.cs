// Stand-in for Unity's Ray (UnityEngine): the maths the game calls, as Unity documents it.
using System;

namespace UnityEngine
{
    // A half line; the direction is always kept normalized.
    [Serializable]
    public struct Ray
    {
        Vector3 m_Origin;
        Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin
        {
            get => m_Origin;
            set => m_Origin = value;
        }

        public Vector3 direction
        {
            get => m_Direction;
            set => m_Direction = value.normalized;
        }
    }
}
