// Stand-in for Unity's Joint, ConfigurableJoint and JointDrive (UnityEngine): data only, no joint
// solver. A body with a joint is left where its transform parent carries it.
using System;

namespace UnityEngine
{
    public class Joint : Component
    {
    }

    public class ConfigurableJoint : Joint
    {
        private Quaternion m_TargetRotation = Quaternion.identity;
        private JointDrive m_SlerpDrive;

        public Quaternion targetRotation
        {
            get => m_TargetRotation;
            set => m_TargetRotation = value;
        }

        public JointDrive slerpDrive
        {
            get => m_SlerpDrive;
            set => m_SlerpDrive = value;
        }
    }

    [Serializable]
    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
        public bool useAcceleration { get; set; }
    }
}
