/*
 * Runs a self-driving worker that the server moves through a state machine in Tick. It idles and
 * thinks, fetches an empty bucket nobody else has claimed, and drives to loose rock pieces. It
 * pulls matching pieces that are in reach and in sight into the bucket, drives to the furnace, and
 * spawns the bucket as a world item on the belt. Then it waits for that bucket to be emptied so it
 * can fetch it again. Static lists hold every bot, the bucket claims, the one bot at the belt's
 * loading place and one shared BotNav. Every peer turns frame-to-frame transform changes into
 * track blend shapes, body wobble, motor sound and head turns. The server writes the bucket and
 * nickname network variables, and clients rename a bot through a server RPC.
 */
using System.Collections.Generic;
using WeldeRia.Digging;
using WeldeRia.Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace WeldeRia.Bots
{
    /// <summary>A worker that runs itself: without a bucket it picks up an empty one, drives to the pieces lying on the floor,
    /// collects them into the bucket and carries the bucket to the furnace's belt. Only the server simulates it; the bucket and
    /// the nickname are network state, so every player in the game sees them. Outside the shift it stands still.</summary>
    [RequireComponent(typeof(CharacterController))]
    public class MinerBot : NetworkBehaviour, IPieceCollector
    {
        /// <summary>
        /// Horizontal speed in metres per second used when following a path; Drive may go slower
        /// near its point. The driving visuals treat it as top speed, with a floor of 0.1.
        /// </summary>
        [Header("Driving")]
        [SerializeField] private float moveSpeed = 3.2f;

        [Tooltip("Degrees per second the bot turns to where it drives.")]
        [SerializeField] private float turnSpeed = 420f;

        /// <summary>
        /// Added to the vertical velocity each frame while the controller is off the ground; on the
        /// ground Move resets the vertical velocity to -1 instead.
        /// </summary>
        [SerializeField] private float gravity = -15f;

        /// <summary>
        /// Only the horizontal distance to a point is compared with this.
        /// </summary>
        [Tooltip("A point of the path counts as passed from this far, metres.")]
        [SerializeField] private float waypointReach = 0.30f;

        /// <summary>
        /// Until this much time has passed, Repath keeps the current path and reports success.
        /// </summary>
        [Tooltip("Seconds between two looks for a new way while driving.")]
        [SerializeField] private float repathInterval = 1.5f;

        /// <summary>
        /// The timer resets only when the bot gets more than 0.05 m closer to the point than its
        /// best so far.
        /// </summary>
        [Tooltip("A bot that has not got closer to the next point for this long is put on it.")]
        [SerializeField] private float stuckSeconds = 1.5f;

        [Tooltip("Seconds between two looks for something to do while there is nothing to do.")]
        [SerializeField] private float thinkInterval = 1.0f;

        [Header("Bucket")]
        [Tooltip("What the bucket turns into when it is put on the belt.")]
        [SerializeField] private WorldItem bucketPrefab;

        [Tooltip("The bucket in the grips; shown while the bot carries one.")]
        [SerializeField] private GameObject bucketModel;

        /// <summary>
        /// Set from the bucket stack whenever it changes, and punched when its count grows.
        /// </summary>
        [SerializeField] private BucketFill bucketFill;

        [Tooltip("Where collected pieces fly to: the rim of the bucket in the grips.")]
        [SerializeField] private Transform bucketPoint;

        /// <summary>
        /// Paths end at 0.8 of this reach so that the bot stops inside it; the pickup also needs
        /// the bucket between 0.8 m below and 1.6 m above the bot's feet.
        /// </summary>
        [Tooltip("From how far a bucket lying about is taken, metres.")]
        [SerializeField] private float pickupReach = 1.1f;

        [Header("Navigation")]
        [Tooltip("How far the hall's floor goes past the block's +X face, metres.")]
        [SerializeField] private float hallDepth = 32f;

        /// <summary>
        /// Used together with hallDepth when the shared BotNav is built.
        /// </summary>
        [Tooltip("What stands in a bot's way in the hall.")]
        [SerializeField] private LayerMask obstacleMask = 1;

        /// <summary>
        /// Checked with a 0.3 m sphere 0.2 m above the belt's load point before a bucket is dropped
        /// there.
        /// </summary>
        [Tooltip("Dropped items; a bucket still lying on the belt's loading place keeps the next one waiting.")]
        [SerializeField] private LayerMask itemMask = 1 << 7;

        [Tooltip("One bot loads the belt at a time; the others wait this far from the loading place, metres.")]
        [SerializeField] private float beltQueueDistance = 2.5f;

        [Header("Collecting")]
        [Tooltip("The bot stops this far from the pieces it drives to, metres.")]
        [SerializeField] private float approach = 1.0f;

        /// <summary>
        /// The sweep is centred on the bot's Eye, 0.55 m above its feet.
        /// </summary>
        [Tooltip("Pieces within this distance fly into the bucket.")]
        [SerializeField] private float collectRadius = 2.5f;

        [SerializeField] private LayerMask pieceMask = 1 << 6;

        /// <summary>
        /// A linecast from the Eye to a piece that hits this mask leaves that piece out.
        /// </summary>
        [Tooltip("What blocks the line of sight to a piece.")]
        [SerializeField] private LayerMask sightBlockMask = 1;

        [Tooltip("Seconds between two sweeps for pieces around.")]
        [SerializeField] private float collectInterval = 0.3f;

        /// <summary>
        /// A piece's delay is its place in the nearest-first order times this plus a random share
        /// of it. With 0.08, the third piece takes off between 0.16 and 0.24 s after the sweep.
        /// </summary>
        [Tooltip("Pieces of a heap take off one after another, this many seconds apart.")]
        [SerializeField] private float collectStagger = 0.08f;

        /// <summary>
        /// Measured from m_LastGain, which is set when the bucket is picked up and on each piece
        /// received.
        /// </summary>
        [Tooltip("A bucket that is not full is taken to the furnace after this many seconds without a new piece.")]
        [SerializeField] private float deliverPartialAfter = 8f;

        /// <summary>
        /// Any piece within 1.5 m of an avoided point is skipped by FindPieces until the entry
        /// expires.
        /// </summary>
        [Tooltip("Pieces the bot drove to and could not take are left alone for this many seconds.")]
        [SerializeField] private float avoidSeconds = 15f;

        [Header("Looks")]
        [Tooltip("The model; it shivers while the tracks run.")]
        [SerializeField] private Transform visual;

        [Tooltip("How far the model shivers at full speed, metres.")]
        [SerializeField] private float shiver = 0.006f;

        [Header("Tracks")]
        [Tooltip("The robot's mesh; the running of each track is a blend shape of it that loops from 0 to 100.")]
        [SerializeField] private SkinnedMeshRenderer body;

        /// <summary>
        /// A blend shape name the mesh lacks gives index -1, and that track is then not animated.
        /// </summary>
        [SerializeField] private string leftTrackShape = "TrackL";
        [SerializeField] private string rightTrackShape = "TrackR";

        /// <summary>
        /// A bot that runs 0.035 m forward in a frame advances the phase by 0.5, which is 50 weight
        /// points.
        /// </summary>
        [Tooltip("Metres a track runs while its blend shape goes from 0 to 100: the distance between two cleats.")]
        [SerializeField] private float trackPeriod = 0.07f;

        /// <summary>
        /// Turning adds this times the yaw change in radians to one track and takes it from the
        /// other.
        /// </summary>
        [Tooltip("Metres from the middle of the bot to the middle of a track; a turning bot runs its tracks at different speeds.")]
        [SerializeField] private float trackHalfWidth = 0.27f;

        [Header("Head")]
        [Tooltip("The head bone; now and then it turns to a miner or to pieces lying near.")]
        [SerializeField] private Transform head;

        [Tooltip("How far the bot notices miners and pieces, metres.")]
        [SerializeField] private float lookRange = 7f;

        /// <summary>
        /// x limits yaw and y limits pitch. A target past the yaw limit is not looked at, while
        /// pitch is clamped to its limit.
        /// </summary>
        [Tooltip("The head turns no further than this to a side and up or down, degrees.")]
        [SerializeField] private Vector2 lookLimit = new Vector2(80f, 25f);

        [Tooltip("Degrees per second the head turns.")]
        [SerializeField] private float headTurnSpeed = 200f;

        [Tooltip("Seconds the head stays on what it looks at (min, max).")]
        [SerializeField] private Vector2 lookSeconds = new Vector2(1.5f, 3.5f);

        [Tooltip("Seconds the head looks ahead between two looks (min, max).")]
        [SerializeField] private Vector2 lookPause = new Vector2(2f, 6f);

        [Header("Sounds")]
        [Tooltip("3D looping source with the motor's hum; heard while the tracks run.")]
        [SerializeField] private AudioSource driveAudio;

        [Tooltip("Pitch of the motor as the bot pulls away and at full speed.")]
        [SerializeField] private Vector2 drivePitch = new Vector2(0.9f, 1.4f);

        [Tooltip("Volume of the motor at full speed.")]
        [SerializeField] private float driveVolume = 0.5f;

        [Header("Nickname")]
        [Tooltip("Height of the nickname over the bot's feet, metres.")]
        [SerializeField] private float nameplateHeight = 1.0f;

        [Tooltip("The crosshair is on the bot within this far of its middle line, metres.")]
        [SerializeField] private float aimRadius = 0.4f;

        [Tooltip("Its middle line goes from its feet up to this height, metres.")]
        [SerializeField] private float aimHeight = 0.75f;

        /// <summary>
        /// The default stack is empty and means the bot holds no bucket; the server writes it and
        /// every peer reacts in OnBucketChanged.
        /// </summary>
        private readonly NetworkVariable<ItemStack> m_Bucket = new NetworkVariable<ItemStack>();
        private readonly NetworkVariable<FixedString64Bytes> m_Nickname = new NetworkVariable<FixedString64Bytes>();

        /// <summary>Tags handed out to the bots; a new bot takes one that no other bot carries.</summary>
        static readonly string[] s_Nicknames = {
            "Rusty_Digger", "CoalCart", "Pebble_Runner", "OreHauler", "Gravel_Grip", "DustTrack", "Shale",
            "Cinder", "quarryman", "Sledge", "Lamp_Crawler", "Slag", "DrillBit", "Bucket_Brigade"
        };

        /// <summary>
        /// Blend shape indices found in Awake; -1 leaves that track unanimated.
        /// </summary>
        private int m_LeftShape = -1;
        private int m_RightShape = -1;

        /// <summary>
        /// These statics are shared by every bot in the process. Bots are added and removed on
        /// spawn and despawn.
        /// </summary>
        static readonly List<MinerBot> s_Bots = new List<MinerBot>();
        /// <summary>
        /// Maps a bucket to the bot that is driving to it or has just put it on the belt.
        /// FindBucket skips buckets held by another bot that is still spawned.
        /// </summary>
        static readonly Dictionary<WorldItem, MinerBot> s_Claims = new Dictionary<WorldItem, MinerBot>();

        /// <summary>
        /// Built lazily by Nav and rebuilt when the DigCube instance changes.
        /// </summary>
        static BotNav s_Nav;
        /// <summary>
        /// The bot that holds the belt's loading place. It is released when that bot enters any
        /// state other than ToFurnace or Unloading, or despawns.
        /// </summary>
        static MinerBot s_AtBelt;
        /// <summary>
        /// Scratch lists reused by FindBucket, FindPieces and Collect. s_Targets runs parallel to
        /// s_Buckets or s_Pieces, so the index from a path search picks the matching object.
        /// </summary>
        static readonly List<Vector3> s_Targets = new List<Vector3>();
        static readonly List<WorldItem> s_Buckets = new List<WorldItem>();
        static readonly List<ResourcePiece> s_Pieces = new List<ResourcePiece>();
        /// <summary>
        /// OverlapSphereNonAlloc fills at most these 128 slots per sweep.
        /// </summary>
        static readonly Collider[] s_Overlap = new Collider[128];

        private CharacterController m_Controller;
        private readonly List<Vector3> m_Path = new List<Vector3>();
        /// <summary>
        /// Points where a trip to pieces brought nothing, each kept until its time runs out.
        /// </summary>
        private readonly List<(Vector3 point, float until)> m_Avoid = new List<(Vector3, float)>();

        private Vector3 m_Home;
        private Vector3 m_VisualRest;

        /// <summary>
        /// Last frame's position and yaw; ShowDriving derives the track motion from the change.
        /// </summary>
        private Vector3 m_LastPosition;
        private float m_LastYaw;
        private float m_Speed;

        private float m_LeftPhase;
        private float m_RightPhase;

        /// <summary>
        /// Smoothed 0..1 share of top speed run by the faster track. The motor's pitch and volume
        /// follow it.
        /// </summary>
        private float m_TrackLoad;

        /// <summary>
        /// The head's rotation relative to the body in Awake. It is applied last so the modelled
        /// pose is kept under the look angles.
        /// </summary>
        private Quaternion m_HeadRest;
        private float m_HeadYaw;
        private float m_HeadPitch;
        /// <summary>
        /// Time at which the head switches between looking at something and pausing.
        /// </summary>
        private float m_LookSwitch;
        private bool m_Looking;
        private CoopPlayer m_LookPlayer;
        private ResourcePiece m_LookPiece;

        private State m_State;
        private int m_PathIndex;
        private float m_VerticalVelocity;

        private float m_BestDistance;
        private float m_StuckTime;

        /// <summary>
        /// Times measured against Time.time; StartState sets m_NextRepath to 0 so the next Repath
        /// runs at once.
        /// </summary>
        private float m_NextThink;
        private float m_NextRepath;
        private float m_NextCollect;
        /// <summary>
        /// In ToFurnace, 0 means the 1.5 s positioning window has not started. In Unloading it is
        /// the deadline for the bucket to come back.
        /// </summary>
        private float m_StateUntil;

        /// <summary>
        /// The bucket this bot has claimed in s_Claims, if any.
        /// </summary>
        private WorldItem m_TargetBucket;
        private Vector3 m_TargetPoint;
        /// <summary>
        /// Rock of the piece chosen as the target; Collect uses it while the bucket is still empty.
        /// </summary>
        private RockType m_WantRock;

        /// <summary>
        /// Pieces sent flying but not yet arrived. Collect counts them against the room left, and
        /// ReceivePiece or CancelIncomingPiece counts them down.
        /// </summary>
        private int m_IncomingPieces;
        /// <summary>
        /// Whether this trip's sweeps took any piece; a Collecting trip that took none marks its
        /// target point as avoided.
        /// </summary>
        private bool m_GotAnyHere;
        private float m_LastGain;

        /// <summary>
        /// Falls back to 0.6 m above the bot's feet when no rim transform is set.
        /// </summary>
        public Vector3 BucketPoint => bucketPoint != null ? bucketPoint.position : transform.position + Vector3.up * 0.6f;
        private bool HasBucket => !m_Bucket.Value.IsEmpty;

        /// <summary>Where the bot was when it spawned; it drives back here when there is nothing to do.</summary>
        public Vector3 Home => m_Home;

        public ItemStack Bucket => m_Bucket.Value;

        /// <summary>Puts a bucket back into the bot's hands (server only).</summary>
        public void RestoreBucket(ItemStack bucket)
        {
            // Clients and stacks that are not a bucket are ignored.
            if (IsServer && bucket.Item == ItemType.Bucket) m_Bucket.Value = bucket;
        }

        public static IReadOnlyList<MinerBot> All => s_Bots;

        /// <summary>The bot's name tag, as every one in the game sees it.</summary>
        public string Nickname => m_Nickname.Value.ToString();

        /// <summary>Where the bot's name tag is drawn: over its feet, <see cref="nameplateHeight"/> above them.</summary>
        public Vector3 NameplatePosition => transform.position + Vector3.up * nameplateHeight;

        /// <summary>Puts a tag back onto the bot (server only).</summary>
        public void RestoreNickname(string nickname)
        {
            if (IsServer) SetNickname(nickname);
        }

        /// <summary>Sends a new name to the server; every client gets the change in its own copy of the network variable.</summary>
        public void RequestRename(string nickname)
        {
            // The name is sanitised here to drop empty names before sending, and again on the
            // server because the RPC argument arrives from a client.
            if (!IsSpawned) return;

            string clean = PlayerProfile.Sanitize(nickname);
            if (clean.Length == 0) return;

            var fixedName = new FixedString64Bytes();
            // Names longer than the fixed string's 64 bytes are cut off.
            fixedName.CopyFromTruncated(clean);
            RenameRpc(fixedName);
        }

        [Rpc(SendTo.Server)]
        private void RenameRpc(FixedString64Bytes nickname) => SetNickname(nickname.ToString());

        private void SetNickname(string nickname)
        {
            // An empty result after sanitising leaves the current name unchanged.
            string clean = PlayerProfile.Sanitize(nickname);
            if (clean.Length == 0) return;

            var fixedName = new FixedString64Bytes();
            fixedName.CopyFromTruncated(clean);
            m_Nickname.Value = fixedName;
        }

        /// <summary>A tag that none of the other bots carries, or any tag when all of them are taken.</summary>
        private string FreeNickname()
        {
            // Removes every name another spawned bot carries. With 3 of the 14 names taken, one of
            // the other 11 is picked at random.
            var free = new List<string>(s_Nicknames);
            foreach (MinerBot bot in s_Bots)
            {
                if (bot != null && bot != this) free.Remove(bot.Nickname);
            }

            var choices = free.Count > 0 ? free : new List<string>(s_Nicknames);
            return choices[Random.Range(0, choices.Count)];
        }

        /// <summary>True when the ray goes into the bot: the closest point of the ray to the bot's middle line is within
        /// <see cref="aimRadius"/> of it, and that point is ahead of the ray and within <paramref name="range"/>.
        /// <paramref name="distance"/> is how far along the ray that point lies.</summary>
        public bool IsAimedAt(Ray ray, float range, out float distance)
        {
            // Finds the point on the feet-to-aimHeight segment closest to the ray's line. amount
            // is that point's share of the segment, clamped to 0..1; a ray parallel to the segment
            // uses the feet. With a horizontal ray from 3 m away at 0.5 m height aimed straight at
            // the bot, amount = 0.375 / 0.5625 ≈ 0.67. That gives the middle point at 0.5 m, along
            // = 3 and a miss of 0, so the bot is hit at distance 3.
            distance = 0f;

            Vector3 feet = transform.position;
            Vector3 middleTop = feet + Vector3.up * aimHeight;
            Vector3 direction = ray.direction.normalized;

            Vector3 line = middleTop - feet;
            Vector3 fromFeet = ray.origin - feet;
            float lineDotDirection = Vector3.Dot(direction, line);
            float lineDotLine = Vector3.Dot(line, line);
            float directionDotFromFeet = Vector3.Dot(direction, fromFeet);
            float lineDotFromFeet = Vector3.Dot(line, fromFeet);

            float denominator = lineDotLine - lineDotDirection * lineDotDirection;
            float amount = denominator > 1e-5f ? Mathf.Clamp01((lineDotFromFeet - lineDotDirection * directionDotFromFeet) / denominator) : 0f;

            Vector3 middlePoint = feet + line * amount;
            float along = Vector3.Dot(middlePoint - ray.origin, direction);

            if (along < 0f || along > range) return false;
            if ((ray.origin + direction * along - middlePoint).sqrMagnitude > aimRadius * aimRadius) return false;

            distance = along;
            return true;
        }

        /// <summary>
        /// The collect sweep and its sight lines start from here.
        /// </summary>
        private Vector3 Eye => transform.position + Vector3.up * 0.55f;

        private void Awake()
        {
            m_Controller = GetComponent<CharacterController>();

            if (visual != null) m_VisualRest = visual.localPosition;
            // Stored relative to the body so TurnHead can rebuild the head's rotation from the
            // body's current rotation.
            if (head != null) m_HeadRest = Quaternion.Inverse(transform.rotation) * head.rotation;
            if (body != null && body.sharedMesh != null)
            {
                m_LeftShape = body.sharedMesh.GetBlendShapeIndex(leftTrackShape);
                m_RightShape = body.sharedMesh.GetBlendShapeIndex(rightTrackShape);
            }
            // The first head look comes after a random pause.
            m_LookSwitch = Random.Range(lookPause.x, lookPause.y);
        }

        /// <summary>
        /// Runs on every peer; the spawn position becomes Home. Controllers of bots are set to
        /// ignore each other, so bots can pass through one another.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            m_Home = transform.position;
            m_LastPosition = transform.position;
            m_LastYaw = transform.eulerAngles.y;
            s_Bots.RemoveAll(bot => bot == null);

            foreach (MinerBot other in s_Bots) Physics.IgnoreCollision(m_Controller, other.m_Controller);
            s_Bots.Add(this);

            m_Bucket.OnValueChanged += OnBucketChanged;
            ShowBucket();

            if (!IsServer) return;

            // Any bucket set before spawn is cleared. The nickname is kept if it already has one;
            // otherwise the bot takes a free one.
            m_Bucket.Value = default;
            if (m_Nickname.Value.IsEmpty) SetNickname(FreeNickname());
            m_State = State.Idle;
            // A random first think delay of 0.5 to 1.5 s spreads out bots that spawn together.
            m_NextThink = Time.time + Random.Range(0.5f, 1.5f);
        }

        /// <summary>
        /// Releases the belt's loading place and, on the server, the bot's bucket claim, so other
        /// bots are not kept waiting on it.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            m_Bucket.OnValueChanged -= OnBucketChanged;
            s_Bots.Remove(this);
            if (s_AtBelt == this) s_AtBelt = null;
            if (driveAudio != null) driveAudio.Stop();
            if (IsServer) Unclaim();
        }

        /// <summary>
        /// Only the server simulates the bot. The visuals run on every peer from how the transform
        /// changes.
        /// </summary>
        private void Update()
        {
            if (!IsSpawned) return;
            if (IsServer) Tick();
            ShowDriving();
            TurnHead();
        }

        private void OnBucketChanged(ItemStack previous, ItemStack current)
        {
            ShowBucket();
            // The bucket is punched only when a bucket that already existed gains pieces: 1 when
            // it becomes full, otherwise 0.35. Going from 4 to 5 of 10 punches 0.35.
            if (previous.IsEmpty || current.IsEmpty || current.Count <= previous.Count || bucketFill == null) return;
            bucketFill.Punch(current.Count >= current.MaxCount ? 1f : 0.35f);
        }

        private void ShowBucket()
        {
            ItemStack stack = m_Bucket.Value;
            if (bucketModel != null) bucketModel.SetActive(!stack.IsEmpty);
            if (bucketFill != null && !stack.IsEmpty) bucketFill.Set(stack);
        }

        private void ShowDriving()
        {
            float delta = Time.deltaTime;
            // Only horizontal travel drives the tracks.
            Vector3 driven = transform.position - m_LastPosition;
            m_LastPosition = transform.position;
            float yaw = transform.eulerAngles.y;
            // The yaw change in radians; a positive value is a turn to the right seen from above.
            float turned = Mathf.DeltaAngle(m_LastYaw, yaw) * Mathf.Deg2Rad;
            m_LastYaw = yaw;
            driven.y = 0f;

            if (delta <= 0f || driven.sqrMagnitude > 1f) return; // a teleport, not a ride

            // Every track is a loop of cleats; its blend shape goes from 0 to 100 as the track covers one stretch of it,
            // so it covers as much length as the bot ran. Turning runs the tracks at different speeds.
            float forward = Vector3.Dot(driven, transform.forward);
            // The track on the outside of a turn runs farther. Turning right by 0.1 rad while
            // standing still runs the left track +0.027 m and the right track -0.027 m.
            float left = forward + turned * trackHalfWidth;
            float right = forward - turned * trackHalfWidth;

            // Guards against a zero or tiny period.
            float period = Mathf.Max(0.001f, trackPeriod);
            // Wraps the phase into 0..1, so 0.9 plus 0.3 becomes 0.2, and the blend shape loops.
            m_LeftPhase = Mathf.Repeat(m_LeftPhase + left / period, 1f);
            m_RightPhase = Mathf.Repeat(m_RightPhase + right / period, 1f);

            if (body != null)
            {
                if (m_LeftShape >= 0) body.SetBlendShapeWeight(m_LeftShape, m_LeftPhase * 100f);
                if (m_RightShape >= 0) body.SetBlendShapeWeight(m_RightShape, m_RightPhase * 100f);
            }

            // How hard the bot runs relative to its top speed: the hum and the rattle ride on it. Smoothed, so a step
            // of the run does not make them jump.
            float rate = 1f - Mathf.Exp(-10f * delta);
            float topSpeed = Mathf.Max(0.1f, moveSpeed);
            m_Speed = Mathf.Lerp(m_Speed, Mathf.Min(driven.magnitude / delta, topSpeed), rate);

            // Uses the faster track, so turning on the spot still counts as load and keeps the
            // motor running.
            float moving = Mathf.Max(Mathf.Abs(left), Mathf.Abs(right)) / delta;
            m_TrackLoad = Mathf.Lerp(m_TrackLoad, Mathf.Clamp01(moving / topSpeed), rate);

            if (visual != null)
            {
                // Tracks on an uneven floor: a vertical wobble, stronger the faster the bot runs.
                visual.localPosition = m_VisualRest + Vector3.up
                    * (Mathf.Sin(Time.time * 47f) * shiver * Mathf.Clamp01(m_Speed / topSpeed));
            }

            if (driveAudio == null) return;

            // Below 2% load the motor sound stops, and it restarts on the next frame with more
            // load.
            if (m_TrackLoad < 0.02f)
            {
                if (driveAudio.isPlaying) driveAudio.Stop();
                return;
            }

            if (!driveAudio.isPlaying) driveAudio.Play();
            driveAudio.pitch = Mathf.Lerp(drivePitch.x, drivePitch.y, m_TrackLoad);
            driveAudio.volume = driveVolume * Mathf.Sqrt(m_TrackLoad);
        }

        private void TurnHead()
        {
            if (head == null) return;

            if (Time.time >= m_LookSwitch)
            {
                // After a look there is always a pause. After a pause, a look starts only if
                // PickLook finds a target; otherwise another pause follows.
                m_Looking = !m_Looking && PickLook();
                m_LookSwitch = Time.time + (m_Looking ? Random.Range(lookSeconds.x, lookSeconds.y) : Random.Range(lookPause.x, lookPause.y));
            }

            float yaw = 0f;
            float pitch = 0f;

            // A target that despawns, is swallowed, or leaves range or the yaw limit ends the look
            // early, and the head returns to rest.
            if (m_Looking && (!LookPoint(out Vector3 point) || !LookAngles(point, out yaw, out pitch)))
            {
                m_Looking = false;
                yaw = pitch = 0f;
            }

            // Yaw and pitch move toward their targets at the same rate in degrees per second.
            float step = headTurnSpeed * Time.deltaTime;
            m_HeadYaw = Mathf.MoveTowards(m_HeadYaw, yaw, step);
            m_HeadPitch = Mathf.MoveTowards(m_HeadPitch, pitch, step);

            // Body rotation, then the look angles, then the rest pose, so zero angles give the
            // head's original pose.
            head.rotation = transform.rotation * Quaternion.Euler(m_HeadPitch, m_HeadYaw, 0f) * m_HeadRest;
        }

        /// <summary>Takes the nearest miner or the nearest piece of rock in sight; when both are found, one of them at random.</summary>
        private bool PickLook()
        {
            // Each candidate must pass LookAngles, which checks range and the yaw limit. The
            // nearest player and the nearest piece are kept separately.
            m_LookPlayer = null;
            m_LookPiece = null;

            float best = float.MaxValue;

            foreach (CoopPlayer player in CoopPlayer.All)
            {
                if (player == null || !player.IsSpawned || player.IsSwallowed || !LookAngles(player.Eye, out _, out _)) continue;

                float distance = (player.Eye - head.position).sqrMagnitude;
                if (distance >= best) continue;
                best = distance;
                m_LookPlayer = player;
            }

            best = float.MaxValue;

            foreach (ResourcePiece piece in ResourcePiece.All)
            {
                if (piece == null || !piece.IsSpawned) continue;

                Vector3 point = piece.transform.position;
                if (!LookAngles(point, out _, out _)) continue;

                float distance = (point - head.position).sqrMagnitude;
                if (distance >= best) continue;
                best = distance;
                m_LookPiece = piece;
            }

            if (m_LookPlayer != null && m_LookPiece != null)
            {
                // When both are found, a coin flip keeps one of them.
                if (Random.value < 0.5f) m_LookPlayer = null;
                else m_LookPiece = null;
            }

            return m_LookPlayer != null || m_LookPiece != null;
        }

        private bool LookPoint(out Vector3 point)
        {
            point = default;

            // A player is followed by their Eye and a piece by its position. Once neither is
            // valid, the look ends.
            if (m_LookPlayer != null && m_LookPlayer.IsSpawned && !m_LookPlayer.IsSwallowed) point = m_LookPlayer.Eye;
            else if (m_LookPiece != null && m_LookPiece.IsSpawned) point = m_LookPiece.transform.position;
            else return false;

            return true;
        }

        /// <summary>Where the head has to point: yaw to a side of the bot's path forward and pitch up or down from its front,
        /// both held within <see cref="lookLimit"/>.</summary>
        private bool LookAngles(Vector3 point, out float yaw, out float pitch)
        {
            yaw = pitch = 0f;

            // The offset is taken in the bot's local space, so yaw and pitch are relative to its
            // facing. Targets closer than 0.1 m or beyond lookRange are rejected.
            Vector3 local = transform.InverseTransformPoint(point) - transform.InverseTransformPoint(head.position);
            if (local.sqrMagnitude > lookRange * lookRange || local.sqrMagnitude < 0.01f) return false;

            // A point 1 m to the right and 1 m ahead gives 45 degrees.
            yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            if (Mathf.Abs(yaw) > lookLimit.x) return false;

            float side = new Vector2(local.x, local.z).magnitude;
            // Negated because a positive rotation about X tilts the head down. A point 1 m up and
            // 1 m away gives -45, which is clamped to -25 with the default limits.
            pitch = Mathf.Clamp(-Mathf.Atan2(local.y, side) * Mathf.Rad2Deg, -lookLimit.y, lookLimit.y);
            return true;
        }

        /// <summary>
        /// Server-only step, in this order: rescue from a fall, the shift check, navigation, the
        /// collect sweep, then the current state's work.
        /// </summary>
        private void Tick()
        {
            // A bot that falls below y -20 is put back at its Home.
            if (transform.position.y < -20f) Teleport(m_Home);

            var shift = WeldeRia.Digging.ShiftManager.Instance;
            // With no ShiftManager present, the bot works all the time.
            if (shift != null && shift.Current != ShiftManager.Phase.Work)
            {
                Stand();
                return;
            }

            BotNav nav = Nav();
            if (nav == null)
            {
                Stand();
                return;
            }

            // The sweep runs in ToPieces and Collecting while the bot holds a bucket. In
            // Collecting, a sweep that takes nothing with no pieces still in flight ends
            // collecting.
            if (HasBucket && m_State != State.Idle && Time.time >= m_NextCollect
                && m_State is State.ToPieces or State.Collecting)
            {
                m_NextCollect = Time.time + collectInterval;
                int taken = Collect();
                if (taken > 0) m_GotAnyHere = true;
                else if (m_State == State.Collecting && m_IncomingPieces == 0) DoneCollecting();
            }

            switch (m_State)
            {
                case State.Idle:
                    Stand();
                    if (Time.time >= m_NextThink) Think(nav);
                    break;

                case State.ToBucket:
                    DriveToBucket(nav);
                    break;

                case State.ToPieces:
                    // A full bucket goes to the furnace. Otherwise, reaching the end of the path
                    // starts Collecting.
                    if (BucketFull) GoToFurnace(nav);
                    else if (Repath(nav, m_TargetPoint, approach) && Follow()) StartState(State.Collecting);
                    break;

                case State.Collecting:
                    // The bot stays put while pieces fly in. The sweep above ends this state, or a
                    // full bucket sends the bot to the furnace.
                    Stand();
                    if (BucketFull) GoToFurnace(nav);
                    break;

                case State.ToFurnace:
                    DriveToFurnace(nav);
                    break;

                case State.Unloading:
                    WaitForBucket();
                    break;

                case State.ToHome:
                    // When the think time comes, a loose piece somewhere cuts the trip home short
                    // and makes the bot think at once. Arriving home rests it for thinkInterval.
                    if (Time.time >= m_NextThink && AnyLoosePiece()) Rest(0f);
                    else if (Repath(nav, m_Home, 0.45f) && Follow()) Rest(thinkInterval);
                    break;
            }
        }

        private bool BucketFull => HasBucket && m_Bucket.Value.Count >= m_Bucket.Value.MaxCount;

        private BotNav Nav()
        {
            DigCube cube = DigCube.Instance;
            if (cube == null || cube.Field == null) return null;
            // One BotNav is shared by all bots and rebuilt only when the DigCube instance is
            // replaced.
            if (s_Nav == null || !ReferenceEquals(s_Nav.Cube, cube)) s_Nav = new BotNav(cube, hallDepth, obstacleMask);
            return s_Nav;
        }

        private void StartState(State state)
        {
            m_State = state;
            // Leaving the furnace states frees the belt's loading place for the next bot.
            if (state != State.ToFurnace && state != State.Unloading && s_AtBelt == this) s_AtBelt = null;
            m_NextRepath = 0f;
            m_GotAnyHere = false;
        }

        private void Rest(float seconds)
        {
            StartState(State.Idle);
            m_Path.Clear();
            m_NextThink = Time.time + seconds;
        }

        /// <summary>
        /// Without a bucket, the bot fetches one only while loose pieces exist and a bucket can be
        /// reached; otherwise it goes home.
        /// </summary>
        private void Think(BotNav nav)
        {
            m_NextThink = Time.time + thinkInterval;

            if (!HasBucket)
            {
                if (AnyLoosePiece() && FindBucket(nav)) return;
                GoHome();
                return;
            }

            ItemStack stack = m_Bucket.Value;
            if (stack.Count >= stack.MaxCount)
            {
                GoToFurnace(nav);
                return;
            }

            // Pieces are chosen in this order: the rock already in the bucket; any valid rock for
            // an empty bucket; then Earth, for an empty bucket too, as a bucket takes only its rock.
            if ((stack.Count > 0 && FindPieces(nav, piece => piece.Rock == stack.Rock))
                || (stack.Count == 0 && FindPieces(nav, piece => RockTypeExtensions.IsValid((byte)piece.Rock)))
                || (stack.Count == 0 && FindPieces(nav, piece => piece.Rock == RockType.Earth)))
            {
                return;
            }

            // A partly filled bucket with nothing left to collect is delivered once no piece has
            // arrived for deliverPartialAfter seconds.
            if (stack.Count > 0 && Time.time - m_LastGain >= deliverPartialAfter)
            {
                GoToFurnace(nav);
                return;
            }

            if (stack.Count == 0)
            {
                GoHome();
                return;
            }

            // A partly filled bucket that is not yet due waits for pieces, and the bot thinks
            // again after twice the interval.
            m_NextThink = Time.time + thinkInterval * 2f;
        }

        private void GoHome()
        {
            // The bot starts driving home only when it is more than 1 m away horizontally.
            m_NextThink = Time.time + thinkInterval * 2f;
            Vector3 to = m_Home - transform.position;
            to.y = 0f;
            if (to.magnitude > 1f) StartState(State.ToHome);
        }

        private static bool AnyLoosePiece()
        {
            foreach (ResourcePiece piece in ResourcePiece.All)
            {
                if (piece != null && piece.IsSpawned && !piece.IsBeingCollected) return true;
            }
            return false;
        }

        private bool FindBucket(BotNav nav)
        {
            s_Targets.Clear();
            s_Buckets.Clear();

            // Candidates are spawned, empty buckets that no other spawned bot has claimed; a claim
            // left by a despawned or destroyed bot does not count.
            foreach (WorldItem item in WorldItem.All)
            {
                if (item == null || !item.IsSpawned || item.Item != ItemType.Bucket || item.Content.Count > 0) continue;
                if (s_Claims.TryGetValue(item, out MinerBot claim) && claim != this && claim != null && claim.IsSpawned) continue;

                s_Buckets.Add(item);
                s_Targets.Add(item.transform.position);
            }

            // The index returned indexes both s_Targets and s_Buckets.
            if (!nav.FindPathToNearest(transform.position, s_Targets, pickupReach * 0.8f, m_Path, out int index)) return false;

            Claim(s_Buckets[index]);
            StartPath();
            StartState(State.ToBucket);
            // Set after StartState, which zeroes it, so the fresh path is kept for a full
            // interval.
            m_NextRepath = Time.time + repathInterval;
            return true;
        }

        private bool FindPieces(BotNav nav, System.Predicate<ResourcePiece> wanted)
        {
            float now = Time.time;
            // Expired avoid entries are dropped before the search.
            m_Avoid.RemoveAll(avoid => avoid.until <= now);

            s_Targets.Clear();
            s_Pieces.Clear();

            foreach (ResourcePiece piece in ResourcePiece.All)
            {
                if (piece == null || !piece.IsSpawned || piece.IsBeingCollected || !wanted(piece)) continue;

                Vector3 point = piece.transform.position;
                if (Avoided(point)) continue;

                s_Pieces.Add(piece);
                s_Targets.Add(point);
            }

            if (!nav.FindPathToNearest(transform.position, s_Targets, approach, m_Path, out int index)) return false;

            // The chosen piece's position and rock are kept. Repath drives to that point and
            // Collect takes that rock while the bucket is empty.
            m_TargetPoint = s_Targets[index];
            m_WantRock = s_Pieces[index].Rock;
            StartPath();
            StartState(State.ToPieces);
            m_NextRepath = Time.time + repathInterval;
            return true;
        }

        private bool Avoided(Vector3 position)
        {
            foreach (var (point, _) in m_Avoid)
            {
                // The avoid radius is 1.5 m, compared squared.
                if ((point - position).sqrMagnitude < 1.5f * 1.5f) return true;
            }
            return false;
        }

        private void DriveToBucket(BotNav nav)
        {
            WorldItem bucket = m_TargetBucket;
            // The trip is abandoned if the bucket is gone, no longer empty, or the bot already
            // holds one.
            if (bucket == null || !bucket.IsSpawned || bucket.Content.Count > 0 || HasBucket)
            {
                Unclaim();
                Rest(0f);
                return;
            }

            Vector3 to = bucket.transform.position - transform.position;
            float up = to.y;
            to.y = 0f;

            // Pickup needs the bucket within pickupReach horizontally and between 0.8 m below and
            // 1.6 m above the feet.
            if (to.magnitude <= pickupReach && up > -0.8f && up < 1.6f)
            {
                // The bucket's contents move into the network variable and the world item is
                // removed. Resetting m_LastGain starts the partial-delivery timer from the pickup.
                m_Bucket.Value = bucket.Content;
                m_LastGain = Time.time;
                Unclaim();
                bucket.Remove();
                Rest(0f);
                return;
            }

            // A failed Repath has already put the bot to rest, so only the claim is released.
            if (!Repath(nav, bucket.transform.position, pickupReach * 0.8f))
            {
                Unclaim();
                return;
            }
            // At the end of the path but not yet within reach, the next repath comes within 0.3 s.
            if (Follow()) m_NextRepath = Mathf.Min(m_NextRepath, Time.time + 0.3f);
        }

        private void GoToFurnace(BotNav nav)
        {
            MegaFurnace furnace = MegaFurnace.Instance;
            // Without a furnace or either load point, the bot rests for twice the interval
            // instead.
            if (furnace == null || furnace.BotLoadPoint == null || furnace.BeltLoadPoint == null)
            {
                Rest(thinkInterval * 2f);
                return;
            }

            StartState(State.ToFurnace);
            // 0 marks the positioning window as not started.
            m_StateUntil = 0f;
        }

        private void DriveToFurnace(BotNav nav)
        {
            MegaFurnace furnace = MegaFurnace.Instance;
            if (furnace == null || furnace.BotLoadPoint == null || furnace.BeltLoadPoint == null || !HasBucket)
            {
                Rest(thinkInterval);
                return;
            }

            Vector3 spot = furnace.BotLoadPoint.position;
            Vector3 to = spot - transform.position;
            to.y = 0f;

            // The belt is loaded one bucket at a time: while another bot is delivering at the loading place, the next one
            // waits where it stands.
            if (to.magnitude <= beltQueueDistance)
            {
                var busy = s_AtBelt;
                // The bot waits only while the holder is another spawned bot that is still in
                // ToFurnace or Unloading; otherwise it takes over the loading place.
                if (busy != null && busy != this && busy.IsSpawned && busy.m_State is State.ToFurnace or State.Unloading)
                {
                    Stand();
                    m_StateUntil = 0f;
                    return;
                }
                s_AtBelt = this;
            }

            // Farther than 0.9 m, the bot follows a path; closer, it drives straight at the spot.
            if (to.magnitude > 0.9f)
            {
                if (Repath(nav, spot, 0.45f) && Follow()) Drive(spot);
                return;
            }

            // At the loading place: for up to 1.5 seconds the bot edges onto the exact spot, then it turns towards the
            // belt's loading place and drops the bucket there once nothing lies on it.
            if (m_StateUntil == 0f) m_StateUntil = Time.time + 1.5f;
            // Positioning ends either within 0.15 m of the spot or after 1.5 s.
            if (to.magnitude > 0.15f && Time.time < m_StateUntil)
            {
                Drive(spot);
                return;
            }

            Stand();

            Transform loadPoint = furnace.BeltLoadPoint;
            Vector3 ahead = loadPoint.position - transform.position;
            ahead.y = 0f;
            if (ahead.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(
                transform.rotation, Quaternion.LookRotation(ahead), turnSpeed * Time.deltaTime);
            // The bucket drops only once the bot faces the load point within 8 degrees.
            if (ahead.sqrMagnitude > 0.01f && Vector3.Angle(transform.forward, ahead) > 8f) return;

            // The bot waits while an item still lies on the load point.
            if (Physics.CheckSphere(loadPoint.position + Vector3.up * 0.2f, 0.3f, itemMask, QueryTriggerInteraction.Ignore)) return;

            // The world bucket is spawned first and then given the bot's contents. Claiming it
            // keeps other bots from fetching it while it rides the belt. Unloading waits up to 12
            // s for the bucket to come back empty.
            WorldItem spawned = Instantiate(bucketPrefab, loadPoint.position, loadPoint.rotation);
            spawned.NetworkObject.Spawn(true);
            spawned.SetContent(m_Bucket.Value);

            m_Bucket.Value = default;
            furnace.RunConveyorForDelivery();
            Claim(spawned);
            StartState(State.Unloading);
            m_StateUntil = Time.time + 12f;
        }

        /// <summary>
        /// While the bucket still has contents it is on the belt. Once it is emptied the bot drives
        /// to fetch it again. If it disappears or 12 s pass, the claim is dropped and the bot
        /// idles.
        /// </summary>
        private void WaitForBucket()
        {
            Stand();

            WorldItem bucket = m_TargetBucket;
            if (bucket == null || !bucket.IsSpawned || Time.time >= m_StateUntil)
            {
                Unclaim();
                Rest(0f);
                return;
            }

            if (bucket.Content.Count > 0) return; // on the belt

            StartState(State.ToBucket);
            // With the old path cleared, the next Repath in DriveToBucket finds a fresh one from
            // the bot's position.
            m_Path.Clear();
            m_PathIndex = 0;
        }

        private void DoneCollecting()
        {
            // A Collecting stop that took nothing marks its target point, so FindPieces skips
            // pieces near it for avoidSeconds.
            if (!m_GotAnyHere && m_State == State.Collecting) m_Avoid.Add((m_TargetPoint, Time.time + avoidSeconds));
            Rest(0f);
        }

        private void Claim(WorldItem bucket)
        {
            // A bot holds at most one claim; the old one is released first.
            Unclaim();
            m_TargetBucket = bucket;
            s_Claims[bucket] = this;
        }

        private void Unclaim()
        {
            // ReferenceEquals ignores Unity's destroyed-object equality, so the claim of a
            // destroyed bucket is still removed from the dictionary.
            if (!ReferenceEquals(m_TargetBucket, null) && s_Claims.TryGetValue(m_TargetBucket, out MinerBot claim) && claim == this) s_Claims.Remove(m_TargetBucket);
            m_TargetBucket = null;
        }

        private int Collect()
        {
            ItemStack stack = m_Bucket.Value;
            // Pieces in flight count as taken. With MaxCount 10, 6 in the bucket and 2 flying,
            // room is 2 and only the two nearest matching pieces in sight are sent.
            int room = stack.MaxCount - stack.Count - m_IncomingPieces;
            if (room <= 0) return 0;

            // An empty bucket takes the rock of the targeted piece; a filled one takes only its
            // own rock.
            RockType kind = stack.Count > 0 ? stack.Rock : m_WantRock;
            Vector3 eye = Eye;

            int found = Physics.OverlapSphereNonAlloc(eye, collectRadius, s_Overlap, pieceMask, QueryTriggerInteraction.Ignore);
            s_Pieces.Clear();

            for (int i = 0; i < found; i++)
            {
                if (!s_Overlap[i].TryGetComponent(out ResourcePiece piece) || !piece.IsSpawned || piece.IsBeingCollected) continue;
                if (piece.Rock != kind) continue;
                if (Physics.Linecast(eye, piece.transform.position, sightBlockMask, QueryTriggerInteraction.Ignore)) continue;
                s_Pieces.Add(piece);
            }

            // Nearest first, so the closest pieces take off first and fill the room.
            s_Pieces.Sort((a, b) =>
                ((a.transform.position - eye).sqrMagnitude).CompareTo((b.transform.position - eye).sqrMagnitude));

            int taken = 0;
            foreach (ResourcePiece piece in s_Pieces)
            {
                if (room <= 0) break;
                m_IncomingPieces++;
                room--;
                piece.FlyTo(this, taken++ * collectStagger + Random.Range(0f, collectStagger));
            }

            return taken;
        }

        bool IPieceCollector.IsSpawned => IsSpawned;

        /// <summary>
        /// Called when a flying piece arrives. The in-flight count drops whether or not the piece
        /// is taken. A missing bucket, a full one, or a different rock refuses it.
        /// </summary>
        public bool ReceivePiece(ResourcePiece piece)
        {
            m_IncomingPieces = Mathf.Max(0, m_IncomingPieces - 1);

            ItemStack stack = m_Bucket.Value;
            if (stack.Item != ItemType.Bucket || stack.Count >= stack.MaxCount) return false;
            if (stack.Count > 0 && stack.Rock != piece.Rock) return false;

            // The first piece sets the rock of an empty bucket.
            stack.RockId = (byte)piece.Rock;
            stack.Count++;
            m_Bucket.Value = stack;
            m_LastGain = Time.time;
            return true;
        }

        /// <summary>
        /// Counts down a piece that will not arrive, so the room in Collect is freed again.
        /// </summary>
        public void CancelIncomingPiece() => m_IncomingPieces = Mathf.Max(0, m_IncomingPieces - 1);

        private void StartPath()
        {
            m_PathIndex = 0;
            m_BestDistance = float.MaxValue;
            m_StuckTime = 0f;
        }

        /// <summary>
        /// Before the next repath time this keeps the current path and returns true. A failed
        /// search rests the bot for twice the interval and returns false.
        /// </summary>
        private bool Repath(BotNav nav, Vector3 target, float reach)
        {
            if (Time.time < m_NextRepath) return true;
            m_NextRepath = Time.time + repathInterval;

            // A new way that still runs through the next point goes on from it, stuck time and
            // all, so a bot held short of that point is still put on it after stuckSeconds.
            Vector3 next = m_PathIndex < m_Path.Count ? m_Path[m_PathIndex] : transform.position;
            if (nav.FindPath(transform.position, target, reach, m_Path))
            {
                // Continues from a point exactly equal to the old next point if the new path has
                // one; otherwise following restarts from the new path's first point.
                int at = m_Path.IndexOf(next);
                if (at < 0) StartPath();
                else m_PathIndex = at;
                return true;
            }

            Rest(thinkInterval * 2f);
            return false;
        }

        /// <summary>
        /// Skips points within waypointReach and moves toward the first one left at full speed. It
        /// returns true, standing still, only when the path is used up.
        /// </summary>
        private bool Follow()
        {
            while (m_PathIndex < m_Path.Count)
            {
                Vector3 waypoint = m_Path[m_PathIndex];
                Vector3 to = waypoint - transform.position;
                to.y = 0f;

                float distance = to.magnitude;
                if (distance <= waypointReach)
                {
                    m_PathIndex++;
                    m_BestDistance = float.MaxValue;
                    m_StuckTime = 0f;
                    continue;
                }

                // The distance must improve by more than 0.05 m. Creeping closer by less, or not
                // at all, for stuckSeconds puts the bot onto the point.
                if (distance < m_BestDistance - 0.05f)
                {
                    m_BestDistance = distance;
                    m_StuckTime = 0f;
                }
                else if ((m_StuckTime += Time.deltaTime) >= stuckSeconds)
                {
                    Teleport(waypoint);
                    m_PathIndex++;
                    m_BestDistance = float.MaxValue;
                    m_StuckTime = 0f;
                    return false;
                }

                Move(to / distance * moveSpeed);
                return false;
            }

            Stand();
            return true;
        }

        private void Drive(Vector3 point)
        {
            Vector3 to = point - transform.position;
            to.y = 0f;
            float distance = to.magnitude;

            if (distance < 0.02f)
            {
                Stand();
                return;
            }

            // The speed is capped so one frame does not overshoot the point: 0.02 m away at 60 fps
            // allows 1.2 m/s.
            Move(to / distance * Mathf.Min(moveSpeed, distance / Mathf.Max(Time.deltaTime, 0.001f)));
        }

        private void Stand() => Move(Vector3.zero);

        private void Move(Vector3 horizontal)
        {
            // On the ground, a small downward speed keeps the controller pressed to the floor; in
            // the air, gravity accumulates.
            if (m_Controller.isGrounded) m_VerticalVelocity = -1f;
            else m_VerticalVelocity += gravity * Time.deltaTime;

            m_Controller.Move((horizontal + Vector3.up * m_VerticalVelocity) * Time.deltaTime);

            // The bot turns to its direction only above 0.2 m/s, so standing still keeps its
            // facing.
            if (horizontal.sqrMagnitude < 0.04f) return;

            transform.rotation = Quaternion.RotateTowards(
                transform.rotation, Quaternion.LookRotation(horizontal), turnSpeed * Time.deltaTime);
        }

        private void Teleport(Vector3 position)
        {
            // The CharacterController is disabled while the transform is set so the new position
            // sticks, and the bot is placed 0.05 m up to clear the floor.
            m_Controller.enabled = false;
            transform.position = position + Vector3.up * 0.05f;
            m_Controller.enabled = true;
            m_VerticalVelocity = 0f;
        }

        /// <summary>
        /// Idle thinks; ToBucket and Unloading fetch a bucket or wait for it; ToPieces and
        /// Collecting gather; ToFurnace delivers; ToHome returns to the spawn point.
        /// </summary>
        private enum State : byte { Idle, ToBucket, ToPieces, Collecting, ToFurnace, Unloading, ToHome }
    }
}
