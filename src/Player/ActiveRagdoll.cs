/*
 * Drives a ten-body active ragdoll from a per-frame Input. Awake first records the bind pose: rest
 * rotations, offsets, limb lengths and each hold's anchor, strike and grips, in the root's or each
 * parent's space. Drive then builds a frame from the root or the seat, places the kinematic pelvis
 * in it, aims every joint motor at a target built from walk phase, air, seat, pull, look and
 * swing, and sets the hands, the held visual, the fingers and the feet. FixedUpdate adds forces:
 * the pelvis's acceleration reversed, the furnace pull with flutter, and the recoil and landing
 * kicks that Drive queues. SetSimulated switches every body kinematic and clears that acceleration
 * history, and in first person HoldOnCamera can take an arm out of the physics and pose it
 * directly.
 */
using UnityEngine;

namespace WeldeRia.Player
{
    /// <summary>
    /// The player's body in third person: ten rigidbodies on configurable joints, hung from a kinematic pelvis that follows
    /// the mover or the seat. Each frame the joint motors are aimed at a walking, jumping, swinging, seated or furnace-dragged
    /// pose, and the arms are solved onto the held tool or the wheel. In first person the hands may be taken onto the tool
    /// the camera shows instead.
    /// </summary>
    public class ActiveRagdoll : MonoBehaviour
    {
        /// <summary>
        /// What the player is carrying, as much as this body needs to know.
        /// </summary>
        public enum Hold : byte
        {
            /// <summary>
            /// Zero means nothing held; Drive subtracts 1 from the others to index holds, so Shovel
            /// uses holds[0] and Pouch holds[5].
            /// </summary>
            Empty = 0,
            Shovel = 1,
            Pickaxe = 2,
            Bucket = 3,
            Scanner = 4,
            Drill = 5,
            Pouch = 6,
        }

        /// <summary>
        /// Per held thing: where it is carried, and where the hands take it.
        /// </summary>
        [System.Serializable]
        public struct HoldPose
        {
            /// <summary>
            /// Read once in Awake, in the root's space; an entry with no anchor is treated by Drive
            /// as nothing held.
            /// </summary>
            [Tooltip("Where the tool is carried, standing still: origin at the end of the handle, Y along it.")]
            public Transform anchor;

            /// <summary>
            /// When null, Awake copies the anchor into the strike pose, so a swing leaves the tool
            /// where it is carried.
            /// </summary>
            [Tooltip("Where the tool ends up at the bottom of a swing. Empty for a thing that is not swung.")]
            public Transform strike;

            /// <summary>
            /// Read by Awake whenever anchor is set: its offset, forward and up are stored in the
            /// anchor's space, forward becoming the grip axis and up the back of the hand when
            /// palms is set.
            /// </summary>
            [Tooltip("On the handle; Z is where the thumb points.")]
            public Transform rightGrip;

            /// <summary>
            /// With no left grip the left arm swings free in third person, and in first person at
            /// the grips the left hand stays off.
            /// </summary>
            [Tooltip("Empty for a one-handed hold.")]
            public Transform leftGrip;

            /// <summary>
            /// Its local pose is saved in Awake and put back once it is no longer shown in the
            /// hands.
            /// </summary>
            [Tooltip("What other players see in the hands; it is moved into the hands every frame.")]
            public Transform visual;

            /// <summary>
            /// Measured along the visual's own Y from its origin, in its world pose this frame.
            /// </summary>
            [Tooltip("In first person the right hand takes the handle this far from its end, metres: where the camera sees it. 0 keeps the hand off the thing, unless it is taken at its grips.")]
            public float firstPersonGripR;

            [Tooltip("The same for the left hand. 0 leaves it free.")]
            public float firstPersonGripL;

            [Tooltip("In first person the hands take the thing where other players see them on it, at the grips (a bucket by its sides), instead of along the handle.")]
            public bool firstPersonAtGrips;

            /// <summary>
            /// Chooses the palm branch of PlaceHand and closes the fingers only to palmCurl instead
            /// of fingerCurl.
            /// </summary>
            [Tooltip("The hands press the thing between open palms (a bucket by its sides) instead of closing on a handle. Each grip is then where the palm lies on it: Z is where the fingers point, Y where the back of the hand looks.")]
            public bool palms;

            /// <summary>
            /// Scaled by the clamped swing, so a wind-up (negative swing) leans back; zero in first
            /// person.
            /// </summary>
            [Tooltip("The chest leans this far into a swing, degrees.")]
            public float swingLean;

            /// <summary>
            /// Only positive swing counts and it fades out in the air; the crouch also lowers the
            /// pelvis and the carried tool.
            /// </summary>
            [Tooltip("The knees give this much on a swing, degrees.")]
            public float swingCrouch;
        }

        /// <summary>
        /// Everything of the mover's state the body needs this frame.
        /// </summary>
        public struct Input
        {
            /// <summary>The seat sat in, null on foot: the body is then carried by it rather than by the mover.</summary>
            public Transform Seat;

            /// <summary>What the hands hold while seated, or null: they go on its rim, which lies in its local x-z plane.</summary>
            public Transform Wheel;

            /// <summary>-1..1: how far round the rim the hands are turned, a full lock being <see cref="wheelHandTurn"/>.</summary>
            public float Steer;

            /// <summary>Where the look points, degrees (positive down): the chest, the head and the carried tool follow it.</summary>
            public float Pitch;

            /// <summary>
            /// Ignored while seated: Drive then treats the hands as empty.
            /// </summary>
            public Hold Held;

            /// <summary>The strength of the swing in progress, negative while it is being wound up.</summary>
            public float SwingAmount;

            /// <summary>
            /// Removes look pitch from chest, head and tool, removes the pull tilt, and moves the
            /// frame back by firstPersonBack when on foot.
            /// </summary>
            public bool FirstPerson;

            /// <summary>
            /// False counts as airborne, as does a pull share at or above pullLosesFooting; time
            /// spent airborne sizes the landing kick.
            /// </summary>
            public bool Grounded;

            /// <summary>The furnace's pull on the body; its length, up to 1, is how strong it is.</summary>
            public Vector3 Pull;
        }

        // Joint indices: 0 chest, 1 head, 2 upper arm L, 3 lower arm L, 4 upper arm R,
        // 5 lower arm R, 6 upper leg L, 7 lower leg L, 8 upper leg R, 9 lower leg R.
        const int Chest = 0, Head = 1, UpperArmL = 2, LowerArmL = 3, UpperArmR = 4, LowerArmR = 5;
        /// <summary>
        /// The order is relied on: Drive picks spine, arm or leg motor frequencies by comparing an
        /// index with Head and LowerArmR, and the landing kick goes to indices 0 to LowerArmR.
        /// </summary>
        const int UpperLegL = 6, LowerLegL = 7, UpperLegR = 8, LowerLegR = 9, BoneCount = 10;

        /// <summary>
        /// Moved directly by Drive each frame; joints whose s_Parent entry is -1 hang from it.
        /// </summary>
        [Header("Skeleton")]
        [Tooltip("The pelvis: kinematic, carries every other body.")]
        [SerializeField]
        Rigidbody hips;

        /// <summary>
        /// Not a joint: Drive sets its rotation, and in first person its local position is
        /// stretched with the arm.
        /// </summary>
        [SerializeField]
        Transform handL;

        [SerializeField]
        Transform handR;

        /// <summary>
        /// Feet are turned flat in the frame while on the ground; the right hand and foot also give
        /// the arm and leg lengths measured in Awake.
        /// </summary>
        [SerializeField]
        Transform footL;

        [SerializeField]
        Transform footR;

        /// <summary>
        /// Curl rotates each of these about its local X on top of its rest rotation.
        /// </summary>
        [Tooltip("Finger bones of each hand that curl around a handle (not the thumbs).")]
        [SerializeField]
        Transform[] fingersL;

        [SerializeField]
        Transform[] fingersR;

        /// <summary>
        /// Must hold ten joints in this order; Awake takes each one's Rigidbody and finds its
        /// parent through s_Parent.
        /// </summary>
        [Tooltip("Chest, head, upper arm L, lower arm L, upper arm R, lower arm R, upper leg L, lower leg L, upper leg R, lower leg R.")]
        [SerializeField]
        ConfigurableJoint[] joints = new ConfigurableJoint[BoneCount];

        /// <summary>
        /// SetMotor turns a frequency f into a spring of (2πf)², so 6 Hz gives about 1421.
        /// </summary>
        [Header("Joint motors")]
        [Tooltip("How fast a joint reaches its target, Hz: spine and head, arms, legs.")]
        [SerializeField]
        float spineFrequency = 6f;

        [SerializeField]
        float armFrequency = 7f;

        [SerializeField]
        float legFrequency = 7f;

        /// <summary>
        /// Multiplies the arm frequency of each arm marked as holding: on the wheel, on a
        /// third-person tool, or on the camera's tool.
        /// </summary>
        [Tooltip("Arms that hold something are this much stiffer.")]
        [SerializeField]
        float holdStiffness = 1.5f;

        /// <summary>
        /// A damping ratio: the damper is 2·damping·ω, so at 6 Hz (ω ≈ 37.7) and 0.55 it is about
        /// 41.5.
        /// </summary>
        [Tooltip("1 stops dead on the target, lower wobbles around it.")]
        [Range(0.1f, 1.5f)]
        [SerializeField]
        float damping = 0.55f;

        /// <summary>
        /// The limb frequency is lerped from 1 to this by the air blend: a 7 Hz leg drops to 3.15
        /// Hz fully in the air; the spine and head keep theirs.
        /// </summary>
        [Tooltip("In the air the arms and legs go this limp.")]
        [Range(0.1f, 1f)]
        [SerializeField]
        float airLimpness = 0.45f;

        /// <summary>
        /// Multiplies the reversed pelvis acceleration each body is given in FixedUpdate.
        /// </summary>
        [Tooltip("How strongly the player's own acceleration throws the limbs about. 1 is physically right.")]
        [SerializeField]
        float inertia = 1f;

        /// <summary>
        /// Caps that acceleration, m/s², before inertia is applied.
        /// </summary>
        [SerializeField]
        float maxInertiaAcceleration = 45f;

        /// <summary>
        /// The phase advances 2π per stride, so at 5 m/s and 3.4 m one full leg cycle takes 0.68 s.
        /// </summary>
        [Header("Walking")]
        [Tooltip("Metres covered by one full cycle of both legs.")]
        [SerializeField]
        float strideLength = 3.4f;

        /// <summary>
        /// stride is speed over this, clamped to 0..1: 2.5 m/s gives a half-strength walk.
        /// </summary>
        [Tooltip("At this speed, m/s, the walk is at full swing.")]
        [SerializeField]
        float runSpeed = 5f;

        /// <summary>
        /// Thigh swing amplitude, degrees; the free arms reuse it multiplied by armSwing.
        /// </summary>
        [SerializeField]
        float legSwing = 30f;

        /// <summary>
        /// Added only on each leg's forward half of the cycle, on top of a 6° base, all scaled by
        /// stride.
        /// </summary>
        [SerializeField]
        float kneeLift = 52f;

        [SerializeField]
        float armSwing = 0.85f;

        /// <summary>
        /// Lerped towards elbowBendRunning by stride.
        /// </summary>
        [SerializeField]
        float elbowBend = 14f;

        [SerializeField]
        float elbowBendRunning = 38f;

        /// <summary>
        /// The pelvis leans this far about the horizontal axis across the move direction at full
        /// stride.
        /// </summary>
        [SerializeField]
        float bodyLean = 9f;

        /// <summary>
        /// The pelvis rolls about the frame's forward by this times the sine of the phase.
        /// </summary>
        [SerializeField]
        float hipSway = 5f;

        /// <summary>
        /// The chest turns about up against the step, opposite to the hip sway's sign.
        /// </summary>
        [SerializeField]
        float chestTwist = 9f;

        /// <summary>
        /// The drop follows 0.5 − 0.5·cos(2·phase), so the body dips twice per cycle, from 0 to bob
        /// at full stride.
        /// </summary>
        [SerializeField]
        float bob = 0.05f;

        /// <summary>
        /// PoseLeg lerps the thigh and knee angles towards these by the air blend.
        /// </summary>
        [Header("In the air")]
        [SerializeField]
        float airThigh = 32f;

        [SerializeField]
        float airKnee = 60f;

        /// <summary>
        /// A free arm spreads out by 3° plus this times the air blend.
        /// </summary>
        [SerializeField]
        float airArms = 40f;

        /// <summary>
        /// On landing the strength is airTime / 0.8, clamped to 1: 0.4 s in the air gives 0.5, so
        /// with landingKick 2.2 a 1.1 m/s downward kick.
        /// </summary>
        [Tooltip("A landing after this long in the air, seconds, drives the body down.")]
        [SerializeField]
        float landingAirTime = 0.3f;

        [SerializeField]
        float landingKick = 2.2f;

        /// <summary>
        /// Scaled by the pull share, which eases in at 2.5 per second.
        /// </summary>
        [Header("Dragged by the furnace")]
        [Tooltip("At full pull the body is laid back this far, feet towards the mouth, degrees. Not in first person.")]
        [SerializeField]
        float pullTilt = 62f;

        [Tooltip("The body rocks this much while it is dragged, degrees.")]
        [SerializeField]
        float pullWobble = 9f;

        /// <summary>
        /// Compared with the eased pull share, not with the raw pull.
        /// </summary>
        [Tooltip("From this much pull on the feet no longer hold: the limbs go limp and fly.")]
        [Range(0f, 1f)]
        [SerializeField]
        float pullLosesFooting = 0.45f;

        /// <summary>
        /// Chest and head get 0.4 of it, the limbs all of it.
        /// </summary>
        [Tooltip("The limbs stream towards the mouth with this acceleration at full pull, m/s².")]
        [SerializeField]
        float pullForce = 38f;

        /// <summary>
        /// Each axis gets Perlin noise in −0.5..0.5 times 2·flutter·share, so at 0.7 and full pull
        /// up to ±0.7 of the pull force.
        /// </summary>
        [Tooltip("How much they flap about in the stream, as a share of that.")]
        [SerializeField]
        float pullFlutter = 0.7f;

        /// <summary>
        /// Share of Input.Pitch on the chest, applied in third person only.
        /// </summary>
        [Header("Looking")]
        [Range(0f, 1f)]
        [SerializeField]
        float chestPitchShare = 0.4f;

        [Range(0f, 1f)]
        [SerializeField]
        float headPitchShare = 0.75f;

        /// <summary>
        /// Share of Input.Pitch on the carried tool's pose in third person.
        /// </summary>
        [Tooltip("The carried tool follows the look this much.")]
        [Range(0f, 1f)]
        [SerializeField]
        float holdPitchShare = 0.55f;

        /// <summary>
        /// Measured up from the frame's origin, the root or the seat.
        /// </summary>
        [Tooltip("Height above the feet around which the carried tool turns with the look.")]
        [SerializeField]
        float aimPivotHeight = 0.9f;

        /// <summary>
        /// Subtracted along the frame's forward before anything is posed, so the whole body shifts
        /// back.
        /// </summary>
        [Header("First person")]
        [Tooltip("The body its own player looks down at stands this far behind the eyes, metres: the chest stays out of the camera and the neck out of sight. Not at the wheel.")]
        [SerializeField]
        float firstPersonBack = 0.16f;

        /// <summary>
        /// Multiplies the arm's length to give the largest reach; once on the camera the limit
        /// grows by a further 6%, so a hand near the edge does not take hold and let go on
        /// alternate frames.
        /// </summary>
        [Tooltip("The arms may grow this much longer to reach the tool on the camera: it hangs further out than an arm is long, and an arm seen from its own shoulder does not show its length. A hand that still cannot reach hangs free.")]
        [SerializeField]
        float firstPersonReach = 3.2f;

        /// <summary>
        /// The grab weight rises from 0 to 1 over this time and slerps the arm from its simulated
        /// pose to the solved one.
        /// </summary>
        [Tooltip("Seconds a hand takes to close on the tool.")]
        [SerializeField]
        float firstPersonGrabTime = 0.15f;

        /// <summary>
        /// Indexed by Hold minus one; Drive holds nothing when the index is past the end or the
        /// entry has no anchor.
        /// </summary>
        [Header("Holding")]
        [Tooltip("One per thing held, in the order of Hold: shovel, pickaxe, bucket, scanner, drill, pouch.")]
        [SerializeField]
        HoldPose[] holds = new HoldPose[3];

        /// <summary>
        /// InHand returns (±x, y, 0) in the hand's space, x mirrored for the left hand; the wrist
        /// is placed that far back from the grip.
        /// </summary>
        [Tooltip("Where a handle sits in the fist: across the palm, along the fingers. Metres.")]
        [SerializeField]
        Vector2 gripInHand = new Vector2(0.03f, 0.085f);

        /// <summary>
        /// The fingers move towards this or fingerRelaxed at 400° per second.
        /// </summary>
        [SerializeField]
        float fingerCurl = 62f;

        [SerializeField]
        float fingerRelaxed = 16f;

        [Tooltip("Where an open palm touches what it presses: out of the palm, along the fingers. Metres.")]
        [SerializeField]
        Vector2 palmInHand = new Vector2(0.025f, 0.06f);

        [Tooltip("Fingers of a palm pressed flat on a thing, degrees: just enough to follow its side.")]
        [SerializeField]
        float palmCurl = 6f;

        /// <summary>
        /// Used as (±x, −y, −z) in the frame, x mirrored per side, then projected off the
        /// shoulder–wrist line to choose the elbow's side.
        /// </summary>
        [Tooltip("Where the elbows point: out, down, back.")]
        [SerializeField]
        Vector3 elbowHint = new Vector3(0.55f, 0.75f, 0.35f);

        /// <summary>
        /// Queued when the swing first reaches 0.85 and applied once in FixedUpdate.
        /// </summary>
        [Tooltip("A hit throws the forearms back at this speed, m/s.")]
        [SerializeField]
        float recoilKick = 1.6f;

        /// <summary>
        /// Caps the turn that makes the visual follow both fists.
        /// </summary>
        [Tooltip("A two-handed tool can be turned this far by the hands, degrees.")]
        [SerializeField]
        float maxToolTilt = 40f;

        /// <summary>
        /// Added to the pelvis's rest position and blended in by the seat share.
        /// </summary>
        [Header("At the wheel")]
        [Tooltip("Where the pelvis sits relative to its standing place, in the seat's space.")]
        [SerializeField]
        Vector3 seatHipsOffset = new Vector3(0f, -0.01f, -0.05f);

        /// <summary>
        /// The pelvis turns back about the frame's X by this, blended by the seat share.
        /// </summary>
        [SerializeField]
        float seatRecline = 8f;

        /// <summary>
        /// Seated leg targets in PoseLeg: thigh and shin angles about X, turned out by the knee
        /// splay.
        /// </summary>
        [SerializeField]
        float seatThigh = 78f;

        [SerializeField]
        float seatShin = 6f;

        [SerializeField]
        float seatKneeSplay = 16f;

        /// <summary>
        /// Distance from the wheel's centre to each hand grip.
        /// </summary>
        [SerializeField]
        float wheelRadius = 0.17f;

        [Tooltip("The hands travel this far round the rim at full lock, degrees.")]
        [SerializeField]
        float wheelHandTurn = 55f;

        // Parent of each joint: -1 for those hung from the pelvis.
        static readonly int[] s_Parent = { -1, 0, 0, 2, 0, 4, -1, 6, -1, 8 };
        /// <summary>
        /// Inverses of a frame with Z forward and Y to the left or right: after a LookRotation from
        /// the grip axis, they put the hand's Z along that axis and its X against the chosen up for
        /// the right hand, along it for the left.
        /// </summary>
        static readonly Quaternion s_GripToHandR = Quaternion.Inverse(Quaternion.LookRotation(Vector3.forward, Vector3.left));
        static readonly Quaternion s_GripToHandL = Quaternion.Inverse(Quaternion.LookRotation(Vector3.forward, Vector3.right));

        /// <summary>
        /// Each joint's Rigidbody, in the same order as joints.
        /// </summary>
        readonly Rigidbody[] m_Bodies = new Rigidbody[BoneCount];
        readonly Quaternion[] m_RestRot = new Quaternion[BoneCount];    // Limb rotation in the root's frame at rest.
        readonly Quaternion[] m_RestLocal = new Quaternion[BoneCount];  // Limb rotation in its parent's frame at rest.
        readonly Vector3[] m_RestOffset = new Vector3[BoneCount];       // In the parent's frame at rest.
        readonly Vector3[] m_RestDir = new Vector3[BoneCount];          // The limb's up at rest, in the root's frame.
        readonly Quaternion[] m_Target = new Quaternion[BoneCount];     // Where each is asked to point, in the frame.
        /// <summary>
        /// Per body, the velocity the pelvis's motion alone gave its centre of mass over the last
        /// fixed step; the matching Known flag is false when there is no usable previous sample.
        /// </summary>
        readonly Vector3[] m_FrameVelocity = new Vector3[BoneCount];
        readonly bool[] m_FrameVelocityKnown = new bool[BoneCount];
        /// <summary>
        /// What SetMotor last applied; it starts at 0, so the first call with a real frequency
        /// always writes the drive.
        /// </summary>
        readonly float[] m_AppliedFrequency = new float[BoneCount];
        Transform m_Root;
        Quaternion m_HipsRestRot;
        Vector3 m_HipsRestPos;
        /// <summary>
        /// Measured on the right side in Awake and used for both arms and both legs.
        /// </summary>
        float m_UpperArm, m_LowerArm, m_UpperLeg, m_LowerLeg;
        Quaternion m_HandRestL, m_HandRestR;
        Quaternion m_FootRestL, m_FootRestR;
        Quaternion m_FootLocalL, m_FootLocalR;
        Quaternion[] m_FingerRestL, m_FingerRestR;
        Vector3[] m_VisualRestPos;
        Quaternion[] m_VisualRestRot;
        bool[] m_VisualCarried;
        /// <summary>
        /// Anchor and strike poses in the root's space, one per hold entry.
        /// </summary>
        Vector3[] m_AnchorPos, m_StrikePos;
        Quaternion[] m_AnchorRot, m_StrikeRot;
        /// <summary>
        /// Grip offsets, axes and backs in the anchor's space, so they follow any rotation the tool
        /// is later given.
        /// </summary>
        Vector3[] m_GripPosR, m_GripAxisR, m_GripPosL, m_GripAxisL, m_GripBackR, m_GripBackL;
        Vector3 m_LastRootPosition;
        /// <summary>
        /// Smoothed level velocity in the frame, used for stride and move direction.
        /// </summary>
        Vector3 m_Velocity;
        /// <summary>
        /// Walk phase, radians, kept in 0..2π.
        /// </summary>
        float m_Phase;
        /// <summary>
        /// Seat and air blends, 0..1, eased towards their targets over 0.2 s and 0.15 s.
        /// </summary>
        float m_Seat;
        float m_Air;
        float m_AirTime;
        float m_CurlL, m_CurlR;
        /// <summary>
        /// Last frame's swing, so the recoil fires once on the rising edge.
        /// </summary>
        float m_LastSwing;
        /// <summary>
        /// Set in Drive, consumed and cleared in FixedUpdate.
        /// </summary>
        float m_PendingRecoil;
        float m_PendingLanding;
        /// <summary>
        /// The pelvis's world matrix at the last fixed step, for the carried-acceleration estimate.
        /// </summary>
        Matrix4x4 m_LastHips;
        bool m_HasLastHips;
        /// <summary>
        /// Whether each arm is currently kinematic and posed onto the camera's tool.
        /// </summary>
        bool m_OnCameraL, m_OnCameraR;
        float m_GrabL, m_GrabR;
        /// <summary>
        /// Local positions of elbow and wrist at rest, restored when a stretched arm lets go.
        /// </summary>
        Vector3 m_ElbowRestL, m_ElbowRestR;
        Vector3 m_WristRestL, m_WristRestR;

        /// <summary>
        /// Only updated above 0.3 m/s, so lean and swing axes keep their last direction when
        /// standing still.
        /// </summary>
        Vector3 m_MoveDir = Vector3.forward;

        // The frame the pose is built in this frame: the root's, the seat's, or either tilted by the pull.
        Quaternion m_FrameRotation = Quaternion.identity;
        /// <summary>
        /// Starts true; Drive and FixedUpdate do nothing while false.
        /// </summary>
        bool m_Simulated = true;

        /// <summary>
        /// The pull clamped to length 1, and its last non-vertical horizontal direction.
        /// </summary>
        Vector3 m_Pull, m_PullDir = Vector3.forward;
        /// <summary>
        /// The eased pull strength that drives tilt, limpness and the FixedUpdate forces.
        /// </summary>
        float m_PullShare;

        void Awake()
        {
            // Everything below is captured from the transforms as they are now, so the rig must be
            // in its rest pose when Awake runs.
            m_Root = transform;
            var toRoot = Quaternion.Inverse(m_Root.rotation);
            m_HipsRestRot = toRoot * hips.rotation;
            m_HipsRestPos = m_Root.InverseTransformPoint(hips.position);

            for (int i = 0; i < BoneCount; i++)
            {
                var bone = joints[i].transform;
                var parent = s_Parent[i] < 0 ? hips.transform : joints[s_Parent[i]].transform;
                m_Bodies[i] = joints[i].GetComponent<Rigidbody>();
                m_Bodies[i].solverIterations = 12;
                m_Bodies[i].maxAngularVelocity = 40f;
                m_RestRot[i] = toRoot * bone.rotation;
                // Used in Drive to convert each frame-space target into the joint's
                // targetRotation.
                m_RestLocal[i] = Quaternion.Inverse(parent.rotation) * bone.rotation;
                m_RestOffset[i] = parent.InverseTransformPoint(bone.position);
                m_RestDir[i] = m_RestRot[i] * Vector3.up;
                m_Target[i] = m_RestRot[i];
            }

            // Only the right side is measured; the left arm and leg are assumed to have the same
            // lengths.
            m_UpperArm = Vector3.Distance(joints[UpperArmR].transform.position, joints[LowerArmR].transform.position);
            m_LowerArm = Vector3.Distance(joints[LowerArmR].transform.position, handR.position);
            m_UpperLeg = Vector3.Distance(joints[UpperLegR].transform.position, joints[LowerLegR].transform.position);
            m_LowerLeg = Vector3.Distance(joints[LowerLegR].transform.position, footR.position);
            m_ElbowRestL = joints[LowerArmL].transform.localPosition;
            m_ElbowRestR = joints[LowerArmR].transform.localPosition;
            m_WristRestL = handL.localPosition;
            m_WristRestR = handR.localPosition;
            m_HandRestL = handL.localRotation;
            m_HandRestR = handR.localRotation;
            m_FootLocalL = footL.localRotation;
            m_FootLocalR = footR.localRotation;
            m_FootRestL = toRoot * footL.rotation;
            m_FootRestR = toRoot * footR.rotation;
            m_FingerRestL = RestRotations(fingersL);
            m_FingerRestR = RestRotations(fingersR);
            m_CurlL = m_CurlR = fingerRelaxed;

            // All per-hold arrays share this size, which is why Drive checks held against
            // holds.Length before indexing.
            int count = holds.Length;
            m_AnchorPos = new Vector3[count];
            m_AnchorRot = new Quaternion[count];
            m_StrikePos = new Vector3[count];
            m_StrikeRot = new Quaternion[count];
            m_GripPosR = new Vector3[count];
            m_GripAxisR = new Vector3[count];
            m_GripPosL = new Vector3[count];
            m_GripAxisL = new Vector3[count];
            m_GripBackR = new Vector3[count];
            m_GripBackL = new Vector3[count];
            m_VisualRestPos = new Vector3[count];
            m_VisualRestRot = new Quaternion[count];
            m_VisualCarried = new bool[count];

            for (int i = 0; i < count; i++)
            {
                var pose = holds[i];
                // Entries with no anchor keep default zero data and are never used, since Drive
                // treats them as nothing held.
                if (pose.anchor == null)
                {
                    continue;
                }

                m_AnchorPos[i] = m_Root.InverseTransformPoint(pose.anchor.position);
                m_AnchorRot[i] = toRoot * pose.anchor.rotation;
                // With no strike transform the strike pose equals the anchor pose, so
                // LerpUnclamped by any swing returns the anchor.
                var strike = pose.strike != null ? pose.strike : pose.anchor;
                m_StrikePos[i] = m_Root.InverseTransformPoint(strike.position);
                m_StrikeRot[i] = toRoot * strike.rotation;

                var toAnchor = Quaternion.Inverse(pose.anchor.rotation);
                // Grip offsets taken relative to the anchor's position and rotated into its space.
                m_GripPosR[i] = toAnchor * (pose.rightGrip.position - pose.anchor.position);
                m_GripAxisR[i] = toAnchor * pose.rightGrip.forward;
                m_GripBackR[i] = toAnchor * pose.rightGrip.up;
                if (pose.leftGrip != null)
                {
                    m_GripPosL[i] = toAnchor * (pose.leftGrip.position - pose.anchor.position);
                    m_GripAxisL[i] = toAnchor * pose.leftGrip.forward;
                    m_GripBackL[i] = toAnchor * pose.leftGrip.up;
                }

                if (pose.visual != null)
                {
                    m_VisualRestPos[i] = pose.visual.localPosition;
                    m_VisualRestRot[i] = pose.visual.localRotation;
                }
            }

            // Seeds the last root position so the first Drive does not read the spawn position as
            // movement.
            m_LastRootPosition = m_Root.position;
        }

        /// <summary>
        /// Captures each bone's local rotation so Curl can apply its angle on top rather than
        /// accumulate.
        /// </summary>
        static Quaternion[] RestRotations(Transform[] bones)
        {
            var rest = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                rest[i] = bones[i].localRotation;
            }

            return rest;
        }

        /// <summary>
        /// Toggles physics for the whole body; a repeat call with the same value does nothing.
        /// </summary>
        public void SetSimulated(bool simulated)
        {
            if (m_Simulated == simulated)
            {
                return;
            }

            m_Simulated = simulated;
            // m_Simulated is already updated here, so a released camera arm takes the new
            // kinematic state like the rest.
            LetGoOfCamera(UpperArmL, LowerArmL, handL, m_ElbowRestL, m_WristRestL, ref m_OnCameraL, ref m_GrabL);
            LetGoOfCamera(UpperArmR, LowerArmR, handR, m_ElbowRestR, m_WristRestR, ref m_OnCameraR, ref m_GrabR);

            foreach (var body in m_Bodies)
            {
                body.isKinematic = !simulated;
            }

            // The pelvis may have moved while not simulated, so the next steps must not read that
            // or the velocities from before as acceleration.
            m_HasLastHips = false;
            System.Array.Clear(m_FrameVelocityKnown, 0, BoneCount);
        }

        /// <summary>
        /// One frame: places the pelvis, aims every joint motor at this frame's pose, and puts the hands, the held tool,
        /// the fingers and the feet where the pose wants them.
        /// </summary>
        public void Drive(in Input input)
        {
            // A zero delta time, as when paused, would divide by zero in the velocity below.
            float deltaTime = Time.deltaTime;
            if (!m_Simulated || deltaTime <= 0f)
            {
                return;
            }

            bool seated = input.Seat != null;
            var framePosition = seated ? input.Seat.position : m_Root.position;
            var frame = seated ? input.Seat.rotation : m_Root.rotation;
            // On foot in first person the whole pose is built firstPersonBack behind the root.
            if (input.FirstPerson && !seated)
            {
                framePosition -= frame * Vector3.forward * firstPersonBack;
            }

            m_FrameRotation = frame;
            var inverseFrame = Quaternion.Inverse(frame);

            // The walk is read off how the root moved, in the frame and level.
            var rootDelta = m_Root.position - m_LastRootPosition;
            // Root movement, not the physics bodies, gives the walk speed.
            m_LastRootPosition = m_Root.position;
            var velocity = Vector3.zero;
            // A jump of a metre or more in one frame, as after a teleport, and any seated frame
            // both read as standing still.
            if (!seated && rootDelta.sqrMagnitude < 1f)
            {
                velocity = inverseFrame * (rootDelta / deltaTime);
                velocity.y = 0f;
            }

            // Exponential smoothing: the factor is 1 − e^(−12·dt), about 0.18 per frame at 60 fps.
            m_Velocity = Vector3.Lerp(m_Velocity, velocity, 1f - Mathf.Exp(-12f * deltaTime));
            float speed = m_Velocity.magnitude;
            if (speed > 0.3f)
            {
                m_MoveDir = m_Velocity / speed;
            }

            // Advances by distance over stride: at 5 m/s, 60 fps and a 3.4 m stride, about 0.154
            // rad per frame.
            m_Phase = Mathf.Repeat(m_Phase + speed * deltaTime / Mathf.Max(0.1f, strideLength) * Mathf.PI * 2f, Mathf.PI * 2f);

            m_Pull = seated ? Vector3.zero : Vector3.ClampMagnitude(input.Pull, 1f);
            // Moves by dt / 0.4 per frame, so going from none to full pull takes 0.4 s.
            m_PullShare = Mathf.MoveTowards(m_PullShare, m_Pull.magnitude, deltaTime / 0.4f);

            // Dragged: the whole frame is laid back about the pelvis, feet towards the mouth, and rocks.
            if (m_PullShare > 0f && !seated && !input.FirstPerson)
            {
                var flatPull = Vector3.ProjectOnPlane(m_Pull, Vector3.up);
                // A purely vertical pull keeps the last horizontal direction.
                if (flatPull.sqrMagnitude > 1e-06f)
                {
                    m_PullDir = flatPull.normalized;
                }

                // Lays the body back about the horizontal axis across the pull, wobbling at 5.3
                // rad/s, and rolls it about the pull direction at 3.1 rad/s, both scaled by the
                // pull share.
                var tilt = Quaternion.AngleAxis(-((pullTilt + pullWobble * Mathf.Sin(Time.time * 5.3f)) * m_PullShare), Vector3.Cross(Vector3.up, m_PullDir)) *
                           Quaternion.AngleAxis(pullWobble * m_PullShare * Mathf.Sin(Time.time * 3.1f), m_PullDir);
                // The pelvis's place is taken before the tilt and the frame's origin moved after
                // it, so the body turns about the pelvis rather than the root.
                var pelvisPosition = framePosition + frame * m_HipsRestPos;
                frame = tilt * frame;
                framePosition = pelvisPosition - frame * m_HipsRestPos;
                m_FrameRotation = frame;
                inverseFrame = Quaternion.Inverse(frame);
            }

            // A seated body is never airborne, whatever the grounding or the pull.
            bool airborne = (!input.Grounded || m_PullShare >= pullLosesFooting) && !seated;
            if (airborne)
            {
                m_AirTime += deltaTime;
            }
            else
            {
                // Only a landing after at least landingAirTime queues a kick, sized by total air
                // time.
                if (m_AirTime >= landingAirTime)
                {
                    m_PendingLanding = Mathf.Clamp01(m_AirTime / 0.8f);
                }

                m_AirTime = 0f;
            }

            // Eased at dt / 0.2 for the seat and dt / 0.15 for the air, so poses blend rather than
            // snap.
            m_Seat = Mathf.MoveTowards(m_Seat, seated ? 1f : 0f, deltaTime / 0.2f);
            m_Air = Mathf.MoveTowards(m_Air, airborne ? 1f : 0f, deltaTime / 0.15f);

            // Fires only when the swing crosses 0.85 from below, not while it stays above.
            if (input.SwingAmount >= 0.85f && m_LastSwing < 0.85f)
            {
                m_PendingRecoil = 1f;
            }

            m_LastSwing = input.SwingAmount;

            // Seated forces Empty, which gives −1 and so no hold.
            int held = (int)(seated ? Hold.Empty : input.Held) - 1;
            bool holding = held >= 0 && held < holds.Length && holds[held].anchor != null;
            // The swing is clamped to −0.35..1.15; with LerpUnclamped the tool can wind back 35%
            // beyond the anchor and overshoot the strike by 15%.
            float swing = holding ? Mathf.Clamp(input.SwingAmount, -0.35f, 1.15f) : 0f;
            float thirdPerson = input.FirstPerson ? 0f : 1f;
            float swingLean = holding ? holds[held].swingLean * swing * thirdPerson : 0f;
            float crouch = holding ? holds[held].swingCrouch * Mathf.Max(0f, swing) * (1f - m_Air) : 0f;
            // Walk strength: zero when seated, cut to 40% fully in the air.
            float stride = Mathf.Clamp01(speed / Mathf.Max(0.1f, runSpeed)) * (1f - m_Seat) * (1f - 0.6f * m_Air);
            float stepSin = Mathf.Sin(m_Phase);
            float stepCos = Mathf.Cos(m_Phase);
            // The horizontal axis across the move direction, about which legs and free arms swing.
            var moveAxis = Vector3.Cross(Vector3.up, m_MoveDir);
            float breath = Mathf.Sin(Time.time * 1.7f);

            // Seated, the chest and head turn towards where the root faces.
            float seatYaw = 0f;
            // Seated, the root's forward measured in the seat frame gives a yaw clamped to ±85°;
            // the head takes all of it and the chest a quarter.
            if (seated)
            {
                var rootForward = inverseFrame * m_Root.forward;
                seatYaw = Mathf.Clamp(Mathf.Atan2(rootForward.x, rootForward.z) * Mathf.Rad2Deg, -85f, 85f) * m_Seat;
            }

            // Walking lean plus sideways sway, replaced by the seat recline as the seat share
            // rises.
            var hipsTilt = Quaternion.AngleAxis(stride * bodyLean, moveAxis) * Quaternion.AngleAxis(stride * hipSway * stepSin, Vector3.forward);
            hipsTilt = Quaternion.Slerp(hipsTilt, Quaternion.AngleAxis(-seatRecline, Vector3.right), m_Seat);
            float crouchAngle = crouch * Mathf.Deg2Rad;
            // Crouch drop is leg length times (1 − cos crouch): with 0.9 m of leg and a 20°
            // crouch, about 0.054 m.
            float drop = stride * bob * (0.5f - 0.5f * Mathf.Cos(m_Phase * 2f)) + (m_UpperLeg + m_LowerLeg) * (1f - Mathf.Cos(crouchAngle));
            // Standing with bob and crouch drop, blended to the seated offset by the seat share.
            var hipsPosition = Vector3.Lerp(m_HipsRestPos + Vector3.down * drop, m_HipsRestPos + seatHipsOffset, m_Seat);
            var hipsRotation = hipsTilt * m_HipsRestRot;

            // Chest target in the frame: seat yaw and walking twist about up, look pitch, swing
            // lean and breathing about X, on top of the pelvis tilt.
            var chest = Quaternion.AngleAxis(seatYaw * 0.25f - stride * chestTwist * stepSin, Vector3.up) *
                        Quaternion.AngleAxis(input.Pitch * chestPitchShare * thirdPerson + swingLean + breath * 1.2f, Vector3.right) * hipsTilt;
            m_Target[Chest] = chest * m_RestRot[Chest];
            // The head's target is set in the frame, not relative to the chest; the joint loop
            // converts it.
            m_Target[Head] = Quaternion.AngleAxis(seatYaw, Vector3.up) * Quaternion.AngleAxis(input.Pitch * headPitchShare * thirdPerson, Vector3.right) * m_RestRot[Head];
            // Built from the target pelvis pose rather than the simulated chest, so the arm solve
            // is independent of physics lag.
            var chestPosition = hipsPosition + hipsRotation * m_RestOffset[Chest];

            // The legs get opposite signs of the sine, so one swings forward while the other
            // swings back, and each knee lifts only on its own forward half.
            PoseLeg(UpperLegL, LowerLegL, -1f, stride * legSwing * stepSin, stride * (kneeLift * Mathf.Max(0f, stepCos) + 6f), crouch, moveAxis);
            PoseLeg(UpperLegR, LowerLegR, 1f, -stride * legSwing * stepSin, stride * (kneeLift * Mathf.Max(0f, -stepCos) + 6f), crouch, moveAxis);

            // Defaults for the case where neither arm holds anything.
            var handRotationR = Quaternion.identity;
            var handRotationL = Quaternion.identity;
            bool armHeldR = false, armHeldL = false;
            var toolPosition = default(Vector3);
            var gripR = default(Vector3);
            var gripL = default(Vector3);
            var toolRotation = Quaternion.identity;

            // At the wheel the seat overrides any tool: both hands go on the rim.
            if (seated && input.Wheel != null)
            {
                // The hands on the rim, opposite each other, turned round it by the steering.
                var hub = inverseFrame * (input.Wheel.position - framePosition);
                // The rim's plane is the wheel's local X–Z, expressed in the frame.
                var rimX = inverseFrame * input.Wheel.right;
                var rimY = inverseFrame * input.Wheel.forward;
                float turn = Mathf.Clamp(input.Steer, -1f, 1f) * wheelHandTurn * Mathf.Deg2Rad;
                // Right hand at angle 0 and left at π, both shifted by the steering: at full lock
                // with 55° the right grip sits at −55°.
                float angleR = -turn;
                float angleL = Mathf.PI - turn;
                gripR = hub + wheelRadius * (Mathf.Cos(angleR) * rimX + Mathf.Sin(angleR) * rimY);
                gripL = hub + wheelRadius * (Mathf.Cos(angleL) * rimX + Mathf.Sin(angleL) * rimY);
                // Tangents to the rim at each grip, opposite in sense for the two hands.
                var axisR = -Mathf.Sin(angleR) * rimX + Mathf.Cos(angleR) * rimY;
                var axisL = Mathf.Sin(angleL) * rimX - Mathf.Cos(angleL) * rimY;
                handRotationR = SolveArm(UpperArmR, LowerArmR, true, chestPosition, gripR, axisR, Vector3.zero);
                handRotationL = SolveArm(UpperArmL, LowerArmL, false, chestPosition, gripL, axisL, Vector3.zero);
                armHeldR = armHeldL = true;
            }
            else
            {
                // In third person the tool's pose is computed, then each arm is solved onto its
                // grip on it.
                if (holding && !input.FirstPerson)
                {
                    // The tool between its carried and struck place, turned with the look about the aim pivot.
                    var pivot = Vector3.up * aimPivotHeight;
                    var aim = Quaternion.AngleAxis(input.Pitch * holdPitchShare, Vector3.right);
                    // Between anchor and strike by the clamped swing, then turned about the aim
                    // pivot by the look and lowered with the pelvis.
                    var carried = Vector3.LerpUnclamped(m_AnchorPos[held], m_StrikePos[held], swing);
                    toolPosition = pivot + aim * (carried - pivot) + Vector3.down * drop;
                    toolRotation = aim * Quaternion.SlerpUnclamped(m_AnchorRot[held], m_StrikeRot[held], swing);
                    bool palms = holds[held].palms;

                    gripR = toolPosition + toolRotation * m_GripPosR[held];
                    handRotationR = SolveArm(UpperArmR, LowerArmR, true, chestPosition, gripR, toolRotation * m_GripAxisR[held], palms ? toolRotation * m_GripBackR[held] : Vector3.zero);
                    armHeldR = true;

                    // Without a left grip only the right arm holds and the left swings free.
                    if (holds[held].leftGrip != null)
                    {
                        gripL = toolPosition + toolRotation * m_GripPosL[held];
                        handRotationL = SolveArm(UpperArmL, LowerArmL, false, chestPosition, gripL, toolRotation * m_GripAxisL[held], palms ? toolRotation * m_GripBackL[held] : Vector3.zero);
                        armHeldL = true;
                    }
                }

                // The free arms take the sign opposite to their same-side leg, so each
                // counter-swings it.
                if (!armHeldR)
                {
                    PoseFreeArm(UpperArmR, LowerArmR, 1f, stride * legSwing * stepSin * armSwing, stride, moveAxis);
                }

                if (!armHeldL)
                {
                    PoseFreeArm(UpperArmL, LowerArmL, -1f, -stride * legSwing * stepSin * armSwing, stride, moveAxis);
                }
            }

            // The pelvis is kinematic and placed directly; every other body follows through its
            // joint.
            hips.transform.SetPositionAndRotation(framePosition + frame * hipsPosition, frame * hipsRotation);

            // 1 on the ground, airLimpness fully in the air.
            float limpness = Mathf.Lerp(1f, airLimpness, m_Air);
            for (int i = 0; i < BoneCount; i++)
            {
                // Joints hung from the pelvis use its target rotation as their parent.
                var parentTarget = s_Parent[i] < 0 ? hipsRotation : m_Target[s_Parent[i]];
                // Converts the frame-space target into the parent-relative form the joint takes,
                // measured against the rest local rotation from Awake; at rest this comes out as
                // identity.
                joints[i].targetRotation = Quaternion.Inverse(Quaternion.Inverse(parentTarget) * m_Target[i]) * m_RestLocal[i];

                float frequency;
                // Index ranges pick the group: 0..1 spine, 2..5 arms, 6..9 legs.
                if (i <= Head)
                {
                    frequency = spineFrequency;
                }
                else if (i <= LowerArmR)
                {
                    frequency = armFrequency * ((i <= LowerArmL ? armHeldL : armHeldR) ? holdStiffness : 1f) * limpness;
                }
                else
                {
                    frequency = legFrequency * limpness;
                }

                SetMotor(i, frequency);
            }

            // First person: the hands may be taken onto the tool the camera shows.
            var toolTilt = Quaternion.identity;
            bool showTool = holding && !input.FirstPerson;
            // Frame-space hand rotations taken into world space; HoldOnCamera may replace them.
            var worldHandR = frame * handRotationR;
            var worldHandL = frame * handRotationL;
            bool atGrips = holding && holds[held].firstPersonAtGrips;
            // The right hand goes on the camera's tool only in first person, with a visual, and
            // when it is held at the grips or a positive grip distance is set.
            bool cameraR = holding && input.FirstPerson && holds[held].visual != null && (atGrips || holds[held].firstPersonGripR > 0f);
            var visualPosition = cameraR ? holds[held].visual.position : Vector3.zero;
            var visualRotation = cameraR ? holds[held].visual.rotation : Quaternion.identity;
            // The left hand only ever joins the right on the camera.
            bool cameraL = cameraR && (atGrips ? holds[held].leftGrip != null : holds[held].firstPersonGripL > 0f);
            // Points in the visual's local space: the designed grip offset, or a distance up its
            // Y.
            var onToolR = cameraR ? (atGrips ? m_GripPosR[held] : Vector3.up * holds[held].firstPersonGripR) : Vector3.zero;
            var onToolL = cameraL ? (atGrips ? m_GripPosL[held] : Vector3.up * holds[held].firstPersonGripL) : Vector3.zero;
            bool cameraPalms = atGrips && holds[held].palms;

            // A true result means the hand is on the tool, so its rotation and finger curl are
            // then treated as holding.
            if (HoldOnCamera(UpperArmR, LowerArmR, handR, true, cameraR, visualPosition + visualRotation * onToolR,
                    visualRotation * (cameraR ? m_GripAxisR[held] : Vector3.forward),
                    cameraPalms ? visualRotation * m_GripBackR[held] : Vector3.zero,
                    m_ElbowRestR, m_WristRestR, ref m_OnCameraR, ref m_GrabR, deltaTime, ref worldHandR))
            {
                armHeldR = true;
            }

            if (HoldOnCamera(UpperArmL, LowerArmL, handL, false, cameraL, visualPosition + visualRotation * onToolL,
                    visualRotation * (!cameraL ? Vector3.forward : holds[held].leftGrip != null ? m_GripAxisL[held] : m_GripAxisR[held]),
                    cameraPalms && cameraL ? visualRotation * m_GripBackL[held] : Vector3.zero,
                    m_ElbowRestL, m_WristRestL, ref m_OnCameraL, ref m_GrabL, deltaTime, ref worldHandL))
            {
                armHeldL = true;
            }

            // Visuals no longer in the hands go back where they were.
            for (int i = 0; i < holds.Length; i++)
            {
                if (!m_VisualCarried[i] || (showTool && i == held) || holds[i].visual == null)
                {
                    continue;
                }

                holds[i].visual.SetLocalPositionAndRotation(m_VisualRestPos[i], m_VisualRestRot[i]);
                m_VisualCarried[i] = false;
            }

            // The visual follows the right hand, turned as far as the left hand lets it.
            if (showTool)
            {
                var gripWorldR = framePosition + frame * gripR;
                bool palms = holds[held].palms;
                // Where the handle lies inside the right fist.
                var handGripR = handR.position + worldHandR * InHand(true, palms);
                if (armHeldL)
                {
                    var gripWorldL = framePosition + frame * gripL;
                    var handGripL = handL.position + worldHandL * InHand(false, palms);
                    // Turns the designed right-to-left grip line onto the line between the two
                    // fists, capped: a 60° turn is cut to maxToolTilt about the same axis.
                    toolTilt = Quaternion.FromToRotation(gripWorldL - gripWorldR, handGripL - handGripR);
                    toolTilt.ToAngleAxis(out float tiltAngle, out var tiltAxis);
                    if (tiltAngle > maxToolTilt)
                    {
                        toolTilt = Quaternion.AngleAxis(maxToolTilt, tiltAxis);
                    }
                }

                var visual = holds[held].visual;
                if (visual != null)
                {
                    var toolWorld = framePosition + frame * toolPosition;
                    // The visual pivots about the right fist, keeping its designed offset from the
                    // right grip.
                    visual.SetPositionAndRotation(handGripR + toolTilt * (toolWorld - gripWorldR), toolTilt * (frame * toolRotation));
                    m_VisualCarried[held] = true;
                }
            }

            // A holding hand gets the solved rotation, turned with the tool.
            if (armHeldR)
            {
                handR.rotation = toolTilt * worldHandR;
            }
            else
            {
                // A free hand is put back to its rest local rotation.
                handR.localRotation = m_HandRestR;
            }

            if (armHeldL)
            {
                handL.rotation = toolTilt * worldHandL;
            }
            else
            {
                handL.localRotation = m_HandRestL;
            }

            // At 400° per second, closing from 16° to 62° takes about 0.115 s.
            float curlStep = 400f * deltaTime;
            float closedCurl = holding && holds[held].palms ? palmCurl : fingerCurl;
            m_CurlR = Mathf.MoveTowards(m_CurlR, armHeldR ? closedCurl : fingerRelaxed, curlStep);
            m_CurlL = Mathf.MoveTowards(m_CurlL, armHeldL ? closedCurl : fingerRelaxed, curlStep);
            Curl(fingersR, m_FingerRestR, m_CurlR);
            Curl(fingersL, m_FingerRestL, m_CurlL);

            // Feet flat in the frame while on the ground.
            float footing = 1f - m_Air;
            // The local rotation is reset first, so the slerp starts from the leg's own pose and
            // does not build up across frames.
            footL.localRotation = m_FootLocalL;
            footR.localRotation = m_FootLocalR;
            if (footing > 0f)
            {
                footL.rotation = Quaternion.Slerp(footL.rotation, frame * m_FootRestL, footing);
                footR.rotation = Quaternion.Slerp(footR.rotation, frame * m_FootRestR, footing);
            }
        }

        /// <summary>
        /// Writes targets for one leg in the frame: walk, air and seated poses blended by the air
        /// and seat shares.
        /// </summary>
        void PoseLeg(int upper, int lower, float side, float thigh, float knee, float crouch, Vector3 moveAxis)
        {
            thigh = Mathf.Lerp(thigh, airThigh, m_Air);
            knee = Mathf.Lerp(knee, airKnee, m_Air);
            // The crouch turns the thigh one way and the shin back the other; the shin's knee bend
            // is taken relative to the thigh's turn.
            var upperTurn = Quaternion.AngleAxis(-crouch, Vector3.right) * Quaternion.AngleAxis(-thigh, moveAxis);
            var lowerTurn = Quaternion.AngleAxis(crouch, Vector3.right) * Quaternion.AngleAxis(knee - thigh, moveAxis);

            // Seated legs bend up by seatThigh and splay out, mirrored by side.
            if (m_Seat > 0f)
            {
                var splay = Quaternion.AngleAxis(side * seatKneeSplay, Vector3.up);
                upperTurn = Quaternion.Slerp(upperTurn, splay * Quaternion.AngleAxis(-seatThigh, Vector3.right), m_Seat);
                lowerTurn = Quaternion.Slerp(lowerTurn, splay * Quaternion.AngleAxis(-seatShin, Vector3.right), m_Seat);
            }

            m_Target[upper] = upperTurn * m_RestRot[upper];
            m_Target[lower] = lowerTurn * m_RestRot[lower];
        }

        /// <summary>
        /// Writes targets for an arm holding nothing: spread out by side, swung about moveAxis,
        /// forearm bent more at speed.
        /// </summary>
        void PoseFreeArm(int upper, int lower, float side, float swing, float stride, Vector3 moveAxis)
        {
            var spread = Quaternion.AngleAxis(side * (3f + airArms * m_Air), Vector3.forward);
            float bend = Mathf.Lerp(elbowBend, elbowBendRunning, stride);
            m_Target[upper] = spread * Quaternion.AngleAxis(-swing, moveAxis) * m_RestRot[upper];
            m_Target[lower] = spread * Quaternion.AngleAxis(-bend, Vector3.right) * Quaternion.AngleAxis(-swing, moveAxis) * m_RestRot[lower];
        }

        /// <summary>The hand's rotation on a grip, and where its wrist then is.</summary>
        Quaternion PlaceHand(bool right, Vector3 forearmFrom, Vector3 grip, Vector3 axis, Vector3 palmBack, out Vector3 wrist)
        {
            var gripToHand = right ? s_GripToHandR : s_GripToHandL;
            // Any non-zero palmBack chooses an open palm; zero chooses a fist around the axis.
            bool palm = palmBack.sqrMagnitude > 1e-06f;
            Quaternion rotation;
            if (palm)
            {
                var fingers = axis;
                var back = palmBack;
                // The back is kept and the fingers made perpendicular to it before building the
                // rotation.
                Vector3.OrthoNormalize(ref back, ref fingers);
                rotation = Quaternion.LookRotation(right ? Vector3.Cross(fingers, back) : Vector3.Cross(back, fingers), back) * gripToHand;
            }
            else
            {
                axis.Normalize();
                // For a fist, the hand's up is chosen from where the forearm comes from, so the
                // palm faces away from the forearm across the handle.
                var fromForearm = Vector3.ProjectOnPlane(forearmFrom - grip, axis);
                // When the forearm point lies on the axis line this falls back to straight down.
                var down = fromForearm.sqrMagnitude > 1e-06f ? -fromForearm.normalized : Vector3.down;
                var up = right ? Vector3.Cross(axis, down) : Vector3.Cross(down, axis);
                rotation = Quaternion.LookRotation(axis, up) * gripToHand;
            }

            // The wrist sits back from the grip by the in-hand offset, rotated into place.
            wrist = grip - rotation * InHand(right, palm);
            return rotation;
        }

        /// <summary>
        /// Offset from the hand bone to where a handle or pressed surface lies, in the hand's
        /// space, mirrored in X for the left hand.
        /// </summary>
        Vector3 InHand(bool right, bool palm)
        {
            float side = right ? 1f : -1f;
            if (!palm)
            {
                return new Vector3(side * gripInHand.x, gripInHand.y, 0f);
            }

            return new Vector3(side * palmInHand.x, palmInHand.y, 0f);
        }

        /// <summary>Aims an arm's two joints so the hand reaches a grip, all in the frame; returns the hand's rotation.</summary>
        Quaternion SolveArm(int upper, int lower, bool right, Vector3 chestPosition, Vector3 grip, Vector3 axis, Vector3 palmBack)
        {
            float side = right ? 1f : -1f;
            // The shoulder is placed from the chest's target, not its simulated pose.
            var shoulder = chestPosition + m_Target[Chest] * m_RestOffset[upper];
            // The forearm is taken to come from just outside, below and behind the shoulder.
            var handRotation = PlaceHand(right, shoulder + new Vector3(side * 0.08f, -0.2f, -0.05f), grip, axis, palmBack, out var wrist);
            var toWrist = wrist - shoulder;
            // Keeps the wrist within reach: with arm parts of 0.3 and 0.28 m the distance stays in
            // 0.03..0.576 m, so an out-of-reach grip leaves the hand short along the same line.
            float distance = Mathf.Clamp(toWrist.magnitude, Mathf.Abs(m_UpperArm - m_LowerArm) + 0.01f, m_UpperArm + m_LowerArm - 0.004f);
            var direction = toWrist.sqrMagnitude > 1e-06f ? toWrist.normalized : Vector3.down;
            // Law of cosines for the angle at the shoulder between the wrist line and the upper
            // arm.
            float cosShoulder = Mathf.Clamp((m_UpperArm * m_UpperArm + distance * distance - m_LowerArm * m_LowerArm) / (2f * m_UpperArm * distance), -1f, 1f);
            float sinShoulder = Mathf.Sqrt(1f - cosShoulder * cosShoulder);
            // The elbow bends towards the hint, taken perpendicular to the wrist line; a hint
            // along that line falls back to backwards.
            var bend = Vector3.ProjectOnPlane(new Vector3(side * elbowHint.x, -elbowHint.y, -elbowHint.z), direction);
            bend = bend.sqrMagnitude > 1e-06f ? bend.normalized : Vector3.back;
            var elbow = shoulder + direction * (m_UpperArm * cosShoulder) + bend * (m_UpperArm * sinShoulder);
            var reached = shoulder + direction * distance;
            // Each bone's rest up is turned onto its new direction, keeping the rest twist about
            // it.
            m_Target[upper] = Quaternion.FromToRotation(m_RestDir[upper], (elbow - shoulder).normalized) * m_RestRot[upper];
            m_Target[lower] = Quaternion.FromToRotation(m_RestDir[lower], (reached - elbow).normalized) * m_RestRot[lower];
            return handRotation;
        }

        /// <summary>
        /// In first person, takes an arm out of the simulation and onto the tool the camera shows, stretching it as far as
        /// it must; lets go when it is not wanted or cannot reach.
        /// </summary>
        bool HoldOnCamera(int upper, int lower, Transform hand, bool right, bool wanted, Vector3 grip, Vector3 axis, Vector3 palmBack,
                          Vector3 elbowRest, Vector3 wristRest, ref bool onCamera, ref float grab, float deltaTime, ref Quaternion handRotation)
        {
            if (!wanted)
            {
                LetGoOfCamera(upper, lower, hand, elbowRest, wristRest, ref onCamera, ref grab);
                return false;
            }

            float side = right ? 1f : -1f;
            var upperBone = joints[upper].transform;
            var lowerBone = joints[lower].transform;
            // Works in world space from the simulated shoulder, so frame-space hints are rotated
            // by m_FrameRotation.
            var shoulder = upperBone.position;
            var rotation = PlaceHand(right, shoulder + m_FrameRotation * new Vector3(side * 0.08f, -0.2f, -0.05f), grip, axis, palmBack, out var wrist);
            var toWrist = wrist - shoulder;
            float armLength = m_UpperArm + m_LowerArm;
            // Arm length times at least 1, with 6% more room while already held.
            float reach = armLength * Mathf.Max(1f, firstPersonReach) * (onCamera ? 1.06f : 1f);
            if (toWrist.magnitude > reach)
            {
                LetGoOfCamera(upper, lower, hand, elbowRest, wristRest, ref onCamera, ref grab);
                return false;
            }

            // On the first frame of a grab both arm bodies become kinematic and the weight
            // restarts at 0.
            if (!onCamera)
            {
                onCamera = true;
                grab = 0f;
                m_Bodies[upper].isKinematic = true;
                m_Bodies[lower].isKinematic = true;
            }

            grab = Mathf.MoveTowards(grab, 1f, deltaTime / Mathf.Max(0.01f, firstPersonGrabTime));

            // When the wrist is further than the arm reaches, both parts stretch by the same
            // factor: 0.9 m for a 0.6 m arm gives about 1.51.
            float stretch = Mathf.Max(1f, toWrist.magnitude / (armLength - 0.004f));
            float upperLength = m_UpperArm * stretch;
            float lowerLength = m_LowerArm * stretch;
            float distance = Mathf.Clamp(toWrist.magnitude, Mathf.Abs(upperLength - lowerLength) + 0.01f, upperLength + lowerLength - 0.004f);
            var direction = toWrist.sqrMagnitude > 1e-06f ? toWrist.normalized : Vector3.down;
            float cosShoulder = Mathf.Clamp((upperLength * upperLength + distance * distance - lowerLength * lowerLength) / (2f * upperLength * distance), -1f, 1f);
            float sinShoulder = Mathf.Sqrt(1f - cosShoulder * cosShoulder);
            var bend = Vector3.ProjectOnPlane(m_FrameRotation * new Vector3(side * elbowHint.x, -elbowHint.y, -elbowHint.z), direction);
            bend = bend.sqrMagnitude > 1e-06f ? bend.normalized : m_FrameRotation * Vector3.back;
            var elbow = shoulder + direction * (upperLength * cosShoulder) + bend * (upperLength * sinShoulder);
            var reached = shoulder + direction * distance;
            var upperRotation = Quaternion.FromToRotation(m_FrameRotation * m_RestDir[upper], (elbow - shoulder).normalized) * (m_FrameRotation * m_RestRot[upper]);
            var lowerRotation = Quaternion.FromToRotation(m_FrameRotation * m_RestDir[lower], (reached - elbow).normalized) * (m_FrameRotation * m_RestRot[lower]);

            // The slerp by the grab weight eases the arm from its current pose onto the solved
            // one.
            upperBone.rotation = Quaternion.Slerp(upperBone.rotation, upperRotation, grab);
            // The elbow and wrist bones are moved out by the stretch, so the arm visibly
            // lengthens.
            lowerBone.localPosition = elbowRest * stretch;
            lowerBone.rotation = Quaternion.Slerp(lowerBone.rotation, lowerRotation, grab);
            hand.localPosition = wristRest * stretch;
            handRotation = rotation;
            return true;
        }

        /// <summary>
        /// Undoes a camera hold: weight reset, elbow and wrist back to rest, bodies kinematic only
        /// if the ragdoll is not simulated; does nothing if the arm was not on the camera.
        /// </summary>
        void LetGoOfCamera(int upper, int lower, Transform hand, Vector3 elbowRest, Vector3 wristRest, ref bool onCamera, ref float grab)
        {
            if (!onCamera)
            {
                return;
            }

            onCamera = false;
            grab = 0f;
            joints[lower].transform.localPosition = elbowRest;
            hand.localPosition = wristRest;
            m_Bodies[upper].isKinematic = !m_Simulated;
            m_Bodies[lower].isKinematic = !m_Simulated;
        }

        /// <summary>
        /// Rewrites a joint's slerp drive only when the frequency moved by 0.05 Hz or more since
        /// the last write.
        /// </summary>
        void SetMotor(int index, float frequency)
        {
            if (Mathf.Abs(m_AppliedFrequency[index] - frequency) < 0.05f)
            {
                return;
            }

            m_AppliedFrequency[index] = frequency;
            float omega = frequency * Mathf.PI * 2f;
            // Acceleration mode makes the spring and damper independent of each body's mass; the
            // force is uncapped.
            joints[index].slerpDrive = new JointDrive
            {
                positionSpring = omega * omega,
                positionDamper = 2f * damping * omega,
                maximumForce = float.MaxValue,
                useAcceleration = true,
            };
        }

        /// <summary>
        /// Each finger gets its rest rotation then the same curl about its local X.
        /// </summary>
        static void Curl(Transform[] fingers, Quaternion[] rest, float angle)
        {
            var curl = Quaternion.AngleAxis(angle, Vector3.right);
            for (int i = 0; i < fingers.Length; i++)
            {
                fingers[i].localRotation = rest[i] * curl;
            }
        }

        /// <summary>
        /// Forces are applied here, in the physics step; Drive only sets what they use.
        /// </summary>
        void FixedUpdate()
        {
            if (!m_Simulated)
            {
                return;
            }

            float deltaTime = Time.fixedDeltaTime;
            var hipsMatrix = hips.transform.localToWorldMatrix;

            // The pelvis carrying the bodies along: its acceleration is passed on to them, backwards.
            if (m_HasLastHips)
            {
                // Maps the pelvis's current pose back to the last one, so carried is how far the
                // pelvis's motion alone moved each centre of mass.
                var toLast = m_LastHips * hipsMatrix.inverse;
                for (int i = 0; i < BoneCount; i++)
                {
                    var body = m_Bodies[i];
                    var centre = body.worldCenterOfMass;
                    var carried = centre - toLast.MultiplyPoint3x4(centre);
                    // Over 0.5 m in one step is treated as a jump and drops the sample instead of
                    // producing a huge acceleration.
                    if (carried.sqrMagnitude > 0.25f)
                    {
                        m_FrameVelocityKnown[i] = false;
                    }
                    else
                    {
                        var frameVelocity = carried / deltaTime;
                        if (m_FrameVelocityKnown[i])
                        {
                            // Two successive carried velocities give the pelvis's acceleration at
                            // that body, pushed onto it reversed so the limbs lag behind.
                            var acceleration = Vector3.ClampMagnitude((frameVelocity - m_FrameVelocity[i]) / deltaTime, maxInertiaAcceleration);
                            body.AddForce(-acceleration * inertia, ForceMode.Acceleration);
                        }

                        m_FrameVelocity[i] = frameVelocity;
                        m_FrameVelocityKnown[i] = true;
                    }
                }
            }

            m_LastHips = hipsMatrix;
            m_HasLastHips = true;

            // Drag on every body towards the pull, with independent noise per body from offset
            // Perlin coordinates.
            if (m_PullShare > 0f)
            {
                float time = Time.time * 3.5f;
                for (int i = 0; i < BoneCount; i++)
                {
                    var flutter = new Vector3(
                        Mathf.PerlinNoise(time, i * 7.1f) - 0.5f,
                        Mathf.PerlinNoise(time, i * 7.1f + 31f) - 0.5f,
                        Mathf.PerlinNoise(time, i * 7.1f + 67f) - 0.5f) * (2f * pullFlutter * m_PullShare);
                    // Chest and head are pulled at 0.4 of the limbs' force.
                    float share = i <= Head ? 0.4f : 1f;
                    m_Bodies[i].AddForce((m_Pull + flutter) * (pullForce * share), ForceMode.Acceleration);
                }
            }

            if (m_PendingRecoil > 0f)
            {
                // Back and up in the frame; the forearms take it fully, the chest 0.35 of it, and
                // the head 0.3 the other way.
                var kick = m_FrameRotation * new Vector3(0f, 0.45f, -1f) * (recoilKick * m_PendingRecoil);
                m_Bodies[LowerArmL].AddForce(kick, ForceMode.VelocityChange);
                m_Bodies[LowerArmR].AddForce(kick, ForceMode.VelocityChange);
                m_Bodies[Chest].AddForce(kick * 0.35f, ForceMode.VelocityChange);
                m_Bodies[Head].AddForce(-kick * 0.3f, ForceMode.VelocityChange);
                m_PendingRecoil = 0f;
            }

            if (m_PendingLanding > 0f)
            {
                // Straight down, only on chest, head and arms; the legs do not get it.
                var kick = Vector3.down * (landingKick * m_PendingLanding);
                for (int i = 0; i <= LowerArmR; i++)
                {
                    m_Bodies[i].AddForce(kick, ForceMode.VelocityChange);
                }

                m_PendingLanding = 0f;
            }
        }
    }
}
