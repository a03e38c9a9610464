using System.Collections.Generic;
using WeldeRia.Audio;
using WeldeRia.Digging;
using WeldeRia.Player;
using WeldeRia.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace WeldeRia.Vehicles
{
    // The tractor in the world: four wheel colliders on a boxy body, one
    // driver in the seat at a time.
    //
    // Driving: W/S throttle, A/D steer the front wheels, Space the
    // handbrake. Driver input runs on the client that owns the object;
    // everyone else replays the wheels and the steering angle.
    //
    // Hold Left Mouse to run the drill: while it runs the server bores a
    // sphere in front of the tractor and clears spheres along its back, and
    // the bored-out pieces of rock drop out behind the trailer. The head of
    // the drill spins and raises dust while there is rock ahead of it.
    // Running the drill is a network variable written by the owner, so
    // everyone sees it.
    //
    // The bed holds buckets. E with a bucket in hand puts it in the first
    // free slot; E on a slot gives the bucket back to whoever is looking.
    // Only the server rewrites the slots, so nothing can be taken by two
    // players at the same time.
    [RequireComponent(typeof(Rigidbody))]
    public partial class Tractor : NetworkBehaviour
    {
        [Header("Wheels: front left, front right, rear left, rear right")]
        [SerializeField] private WheelCollider[] wheels = new WheelCollider[4];
        [Tooltip("The models of those four wheels, in the same order.")]
        [SerializeField] private Transform[] wheelModels = new Transform[4];
        [Tooltip("Wheels of the trailer: no colliders, they only turn with the speed.")]
        [SerializeField] private Transform[] trailerWheelModels = new Transform[2];
        [SerializeField] private float trailerWheelRadius = 0.36f;

        [Header("Drive")]
        [Tooltip("Engine torque on each rear wheel, N·m.")]
        [SerializeField] private float motorTorque = 2600f;
        [Tooltip("Brake torque on each wheel when driving against the motion, N·m.")]
        [SerializeField] private float brakeTorque = 4500f;
        [Tooltip("Engine braking when no pedal is pressed, N·m per wheel.")]
        [SerializeField] private float idleBrake = 450f;
        [Tooltip("Parking brake with nobody in the seat or with Space held, N·m per wheel.")]
        [SerializeField] private float parkingBrake = 8000f;
        [SerializeField] private float maxForwardSpeed = 7f;
        [SerializeField] private float maxReverseSpeed = 3f;
        [SerializeField] private float maxSteerAngle = 35f;
        [Tooltip("At top speed the wheels turn only this part of the full angle.")]
        [SerializeField] private float steerAtSpeed = 0.45f;
        [Tooltip("How fast the front wheels turn, degrees per second.")]
        [SerializeField] private float steerSpeed = 90f;
        [Tooltip("Centre of mass in the tractor's space: low, between the axles.")]
        [SerializeField] private Vector3 centerOfMass = new Vector3(0f, 0.55f, 0.35f);
        [Tooltip("Which colliders keep the driver from stepping out at an exit.")]
        [SerializeField] private LayerMask exitBlockMask = 1;

        [Header("Bed")]
        [Tooltip("Six bucket models in the bed, shown only while their slot is taken.")]
        [SerializeField] private TractorBucketSlot[] bucketSlots = new TractorBucketSlot[Tractor.BedSlots];
        [Tooltip("A player must be this close to the bed to put a bucket in or take one out.")]
        [SerializeField] private float bedReach = 5f;
        [SerializeField] private float seatReach = 4.5f;
        [SerializeField] private SoundSet engineStartSound = new SoundSet();
        [SerializeField] private SoundSet engineStopSound = new SoundSet();
        [Tooltip("Getting in and out.")]
        [SerializeField] private SoundSet doorSound = new SoundSet();
        [SerializeField] private SoundSet headlightsSound = new SoundSet();
        [SerializeField] private SoundSet bedStoreSound = new SoundSet();
        [SerializeField] private SoundSet bedTakeSound = new SoundSet();
        [Tooltip("Engine pitch standing still and at top speed.")]
        [SerializeField] private Vector2 enginePitch = new Vector2(0.75f, 1.35f);
        [Tooltip("Engine volume standing still and at top speed.")]
        [SerializeField] private Vector2 engineVolume = new Vector2(0.45f, 0.9f);
        [Tooltip("How fast the engine follows the speed and fades in and out, per second.")]
        [SerializeField] private float engineResponse = 3f;
        [Tooltip("Pitch of the engine under load as it pulls away and at top speed.")]
        [SerializeField] private Vector2 drivePitch = new Vector2(0.8f, 1.2f);
        [Tooltip("Volume of the engine under load at top speed.")]
        [SerializeField] private float driveVolume = 0.8f;

        [Header("Feel")]
        [Tooltip("Diesel smoke out of the exhaust; thicker under load, a puff when the engine starts.")]
        [SerializeField] private ParticleSystem exhaust;
        [Tooltip("Smoke particles per second idling and at top speed.")]
        [SerializeField] private Vector2 exhaustRate = new Vector2(4f, 22f);
        [SerializeField] private int startPuff = 30;
        [Tooltip("Dust kicked up behind the rear wheels, left then right.")]
        [SerializeField] private ParticleSystem[] wheelDust;
        [Tooltip("Dust particles per second for each m/s of speed.")]
        [SerializeField] private float dustPerSpeed = 5f;
        [Tooltip("Below this speed, m/s, the wheels throw no dust.")]
        [SerializeField] private float dustMinSpeed = 0.8f;
        [Tooltip("The driver's view rattles this much idling and at top speed.")]
        [SerializeField] private Vector2 cabRattle = new Vector2(0.05f, 0.16f);
        [Tooltip("A change of vertical speed above this, m/s, jolts the driver's view.")]
        [SerializeField] private float bumpThreshold = 1.2f;
        [Tooltip("Trauma per m/s of vertical speed change above the threshold.")]
        [SerializeField] private float bumpTrauma = 0.15f;

        // The drill: a spinning head on the front. Spinning is a variable the
        // driver flips and everyone replays, and the debris at its tip is the
        // drill's own dust, lifted while the rock is actually there.
        [Header("Drill")]
        [Tooltip("The spinning head of the drill on the front; turns about its own axis while the drill runs.")]
        [SerializeField] private Transform drillHead;
        [Tooltip("The head's axis in its own space.")]
        [SerializeField] private Vector3 drillAxis = Vector3.up;
        [Tooltip("How fast the head turns at full speed, degrees per second.")]
        [SerializeField] private float drillSpinSpeed = 720f;
        [Tooltip("How fast the head gets up to speed and runs down again, of full speed per second.")]
        [SerializeField] private float drillSpinUp = 1.5f;
        [Tooltip("3D looping source at the drill with the clip of its motor.")]
        [SerializeField] private AudioSource drillAudio;
        [Tooltip("Centre of the sphere the drill bores out, in the tractor's space turned only by its heading. The tunnel it leaves is as wide and as high as the sphere: everything behind the centre fits in it.")]
        [SerializeField] private Vector3 boreCenter = new Vector3(0f, 1.35f, 2.2f);
        [Tooltip("Radius of that sphere, m (kept to 1/16 m).")]
        [SerializeField] private float boreRadius = 2f;
        [Tooltip("Spheres of the same size along the back, in the same space. Going straight they find nothing left; in a turn the rear wheels cut the corner and the trailer swings out, and these clear the walls so the tractor does not wedge itself in its own tunnel.")]
        [SerializeField] private Vector3[] boreClear = new Vector3[] { new Vector3(0f, 1.35f, -0.4f), new Vector3(0f, 1.35f, -2.2f) };
        [Tooltip("The drill bores again once the tractor has moved this far, m...")]
        [SerializeField] private float boreStep = 0.5f;
        [Tooltip("...or after this long, s, while it stands still against the rock.")]
        [SerializeField] private float boreInterval = 0.4f;
        [Tooltip("Pieces of rock thrown out each time the drill bores into rock (the rest is ground to dust).")]
        [SerializeField] private int piecesPerBore = 1;
        [Tooltip("Where the bored-out pieces of rock drop out, in the tractor's space: behind the trailer, so the tractor leaves them in its tunnel instead of wedging them between its wheels and the wall. X goes left and right in turn.")]
        [SerializeField] private Vector3 pieceOut = new Vector3(0.35f, 0.8f, -3.3f);
        private float m_PieceSide = 1f;
        [Tooltip("Top speed while the drill runs, m/s.")]
        [SerializeField] private float drillMaxSpeed = 1.6f;
        [Tooltip("Points just ahead of the drill, in the tractor's space: while there is rock at one of them the drill bites.")]
        [SerializeField] private Vector3[] drillProbes = new Vector3[] { new Vector3(0f, 0.62f, 4.15f), new Vector3(0f, 1.2f, 4.3f) };
        [Tooltip("Pitch of the drill's motor running free and biting into rock.")]
        [SerializeField] private Vector2 drillPitch = new Vector2(0.9f, 0.7f);
        [SerializeField] private float drillVolume = 0.8f;
        [Tooltip("Dust and chips at the drill's tip while it bites into rock.")]
        [SerializeField] private ParticleSystem drillDust;
        [Tooltip("Dust particles per second while it bites.")]
        [SerializeField] private float drillDustRate = 45f;
        [Tooltip("Extra rattle of the driver's view while the drill bites into rock.")]
        [SerializeField] private float drillRattle = 0.14f;

        public const int BedSlots = 6;
        private const ulong NoDriver = ulong.MaxValue;
        private static readonly List<Tractor> s_All = new List<Tractor>();

        [Header("Seat")]
        [Tooltip("Where the driver's feet are; the driver's eyes end up 1.6 m above it.")]
        [SerializeField] private Transform seat;
        [Tooltip("Where the driver steps out, first choice first.")]
        [SerializeField] private Transform[] exits;
        [Tooltip("Centre of the steering wheel, for the driver's hands: X to the driver's right, Z to the top of the rim.")]
        [SerializeField] private Transform steeringWheel;

        [Header("Lights")]
        [SerializeField] private Light[] headlights;
        [SerializeField] private Transform bedCenter;

        [Header("Sounds")]
        [Tooltip("3D looping source at the engine with the engine's clip; runs while someone is in the seat.")]
        [SerializeField] private AudioSource engineAudio;
        [Tooltip("3D source at the cab: the engine starting and stopping, the door, the light switch.")]
        [SerializeField] private AudioSource cabAudio;
        [Tooltip("3D source at the bed: buckets going in and out.")]
        [SerializeField] private AudioSource bedAudio;
        [Tooltip("3D looping source at the engine with the clip of the engine under load; fades in with the speed.")]
        [SerializeField] private AudioSource driveAudio;

        private readonly NetworkVariable<ulong> m_Driver = new NetworkVariable<ulong>(
            NoDriver, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> m_HeadlightsOn = new NetworkVariable<bool>();

        // The bucket slots: everyone reads them, only the server writes them,
        // so two players can never end up with the same bucket.
        private NetworkList<ItemStack> m_Bed;

        private Rigidbody m_Body;
        private readonly NetworkVariable<float> m_Steer = new NetworkVariable<float>(
            0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private float m_SteerAngle;
        private readonly NetworkVariable<bool> m_Drilling = new NetworkVariable<bool>(
            false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private Quaternion m_DrillRest;
        private float m_DrillSpin;
        private float m_DrillAngle;
        private float m_DrillBite;
        private Vector3 m_LastBore;
        private float m_NextBore;
        private float m_Speed;
        private float m_EngineLoad;
        private float m_EngineFade;
        private float m_LastVerticalSpeed;
        private Quaternion[] m_WheelRest;
        private Vector3[] m_WheelRestPosition;
        private Quaternion[] m_TrailerWheelRest;
        private float[] m_Spin;
        private float m_TrailerSpin;
        private Vector3 m_LastPosition;
        private float m_Throttle;
        private float m_SteerInput;
        private bool m_Handbrake;
        private bool m_DrillInput;

        public Transform Seat => seat;
        public Transform SteeringWheel => steeringWheel;
        /// <summary>
        /// Normalised to −1..1. The owner uses its own angle, which leads the shared one; Max(1, …)
        /// avoids dividing by zero when maxSteerAngle is 0.
        /// </summary>
        public float Steer => Mathf.Clamp(
            (IsSpawned && IsOwner ? m_SteerAngle : m_Steer.Value) / Mathf.Max(1f, maxSteerAngle), -1f, 1f);
        public bool HasDriver => m_Driver.Value != NoDriver;
        public bool HeadlightsOn => m_HeadlightsOn.Value;

        // True while the drill runs (the driver holds Left Mouse).
        public bool Drilling => m_Drilling.Value && HasDriver;

        public ItemStack GetBedSlot(int index)
        {
            if (m_Bed == null || index < 0 || index >= m_Bed.Count)
                return default;
            return m_Bed[index];
        }

        // Puts a bucket, or nothing, back in a slot; only on the server.
        public void RestoreBedSlot(int index, ItemStack bucket)
        {
            // Before spawning the list is empty, so nothing is written. Items other than buckets
            // are ignored.
            if (!IsServer || index < 0 || index >= m_Bed.Count)
                return;
            if (bucket.IsEmpty || bucket.Item == ItemType.Bucket)
                m_Bed[index] = bucket;
        }

        // The tractor a client is sitting in, or null; any computer may ask,
        // the network variable says who holds the seat.
        public static Tractor DrivenBy(ulong clientId)
        {
            foreach (Tractor tractor in s_All)
                if (tractor.IsSpawned && tractor.m_Driver.Value == clientId)
                    return tractor;
            return null;
        }

        private void Awake()
        {
            // The list is created before the object spawns, as Netcode needs for network lists.
            m_Bed = new NetworkList<ItemStack>();
            m_Body = GetComponent<Rigidbody>();
            m_Body.centerOfMass = centerOfMass;
            m_WheelRest = new Quaternion[wheelModels.Length];
            m_WheelRestPosition = new Vector3[wheelModels.Length];
            m_Spin = new float[wheelModels.Length];
            for (int i = 0; i < wheelModels.Length; i++)
            {
                // Rest rotation and position of each wheel model in the body's space.
                m_WheelRest[i] = Quaternion.Inverse(transform.rotation) * wheelModels[i].rotation;
                m_WheelRestPosition[i] = transform.InverseTransformPoint(wheelModels[i].position);
            }
            if (drillHead != null)
                m_DrillRest = drillHead.localRotation;
            m_TrailerWheelRest = new Quaternion[trailerWheelModels.Length];
            for (int i = 0; i < trailerWheelModels.Length; i++)
                m_TrailerWheelRest[i] = Quaternion.Inverse(transform.rotation) * trailerWheelModels[i].rotation;

            // More wheel substeps for this body than the default.
            if (wheels.Length > 0 && wheels[0] != null)
                wheels[0].ConfigureVehicleSubsteps(5f, 12, 15);
        }

        public override void OnNetworkSpawn()
        {
            s_All.Add(this);
            if (IsServer)
            {
                // Only the server fills the bed, with six empty slots; clients receive them
                // through the list.
                while (m_Bed.Count < BedSlots)
                    m_Bed.Add(default);

                NetworkManager.OnClientDisconnectCallback += OnClientDisconnected;
            }

            m_Bed.OnListChanged += OnBedChanged;
            m_HeadlightsOn.OnValueChanged += OnHeadlightsChanged;
            m_Driver.OnValueChanged += OnDriverChanged;

            // OnListChanged fires only for later changes, so the slots already present at spawn
            // are shown here.
            RefreshBed();
            ShowHeadlights(m_HeadlightsOn.Value);
            m_LastPosition = transform.position;
        }

        public override void OnNetworkDespawn()
        {
            s_All.Remove(this);
            if (IsServer && NetworkManager != null)
                NetworkManager.OnClientDisconnectCallback -= OnClientDisconnected;

            m_Bed.OnListChanged -= OnBedChanged;
            m_HeadlightsOn.OnValueChanged -= OnHeadlightsChanged;
            m_Driver.OnValueChanged -= OnDriverChanged;

            if (engineAudio != null) engineAudio.Stop();
            if (driveAudio != null) driveAudio.Stop();
            if (drillAudio != null) drillAudio.Stop();
        }

        private void Update()
        {
            if (!IsSpawned)
                return;

            // A driver who is gone or swallowed is taken out of the seat on the server.
            if (IsServer && HasDriver)
            {
                CoopPlayer driver = CoopPlayer.ForClient(m_Driver.Value);
                if (driver == null || driver.IsSwallowed)
                    ClearDriver();
            }

            ReadInput();

            // The owner writes the drill switch.
            bool drilling = m_DrillInput && HasDriver;
            // Written only on change, which avoids a network write every frame. After the driver
            // leaves, ownership returns to the server, which then finds HasDriver false and writes
            // false.
            if (IsOwner && m_Drilling.Value != drilling)
                m_Drilling.Value = drilling;

            // Only the server bores.
            if (IsServer)
                Bore();

            UpdateDrill();
            UpdateEngineSound();
            UpdateFeel();
        }

        // Server only. While the drill runs, every step bores a sphere in
        // front of the tractor and clears spheres of the same size along its
        // back; the pieces of rock drop out behind the trailer, left and
        // right in turn.
        private void Bore()
        {
            DigCube dig = DigCube.Instance;
            if (!Drilling || dig == null)
                return;
            // Far enough from the last bore, or long enough since it while
            // standing against the rock.
            if ((transform.position - m_LastBore).sqrMagnitude < boreStep * boreStep
                && Time.time < m_NextBore)
                return;

            m_LastBore = transform.position;
            m_NextBore = Time.time + boreInterval;
            // Yaw only, so the bore spheres stay level with the world when the tractor pitches or
            // rolls on uneven ground.
            Quaternion heading = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            // Flipped before use, so starting from 1 the first piece drops on the −X side, then
            // they alternate.
            m_PieceSide = -m_PieceSide;
            Vector3 drop = transform.position + heading *
                           new Vector3(pieceOut.x * m_PieceSide, pieceOut.y, pieceOut.z);
            // The throw points backwards, a little up and outward toward the drop side. The vector
            // is normalised before it is turned by the heading.
            Vector3 throwDir = heading * new Vector3(0.25f * m_PieceSide, 0.35f, -1f).normalized;
            dig.MachineDig(transform.position + heading * boreCenter, boreRadius,
                           1, piecesPerBore, drop, throwDir);
            for (int i = 0; i < boreClear.Length; i++)
                dig.MachineDig(transform.position + heading * boreClear[i], boreRadius,
                               1, 0, drop, throwDir);
        }

        // Every machine turns the head off the same networked switch. The
        // motor bites and the dust flies while a probe just ahead of the
        // drill finds rock.
        private void UpdateDrill()
        {
            float dt = Time.deltaTime;
            // At 1.5 per second the head spins up from rest in about 0.67 s and runs down just as
            // fast.
            m_DrillSpin = Mathf.MoveTowards(m_DrillSpin, Drilling ? 1f : 0f, drillSpinUp * dt);

            bool bite = false;
            DigCube dig = DigCube.Instance;
            // Rock is probed only above half spin; the bite then eases in and out at 4 per second,
            // about 0.25 s.
            if (m_DrillSpin > 0.5f && dig != null && drillProbes != null)
                foreach (Vector3 probe in drillProbes)
                    if (dig.SolidAt(transform.TransformPoint(probe)))
                    {
                        bite = true;
                        break;
                    }
            m_DrillBite = Mathf.MoveTowards(m_DrillBite, bite ? 1f : 0f, 4f * dt);

            if (drillHead != null)
            {
                // Wrapping to [0, 360) keeps the angle from growing without bound while the drill
                // runs.
                m_DrillAngle = Mathf.Repeat(m_DrillAngle + drillSpinSpeed * m_DrillSpin * dt, 360f);
                drillHead.localRotation = m_DrillRest * Quaternion.AngleAxis(m_DrillAngle, drillAxis);
            }

            if (drillDust != null)
            {
                var emission = drillDust.emission;
                emission.rateOverTime = drillDustRate * m_DrillBite * m_DrillSpin;
            }

            if (drillAudio == null)
                return;

            // MoveTowards lands exactly on 0, so the loop stops once the head has fully run down.
            if (m_DrillSpin <= 0f)
            {
                if (drillAudio.isPlaying)
                    drillAudio.Stop();
                return;
            }

            if (!drillAudio.isPlaying)
                drillAudio.Play();
            // At zero spin the pitch starts at half the free pitch. At full spin it goes from free
            // to biting pitch with the bite. At spin 0.5 with no bite: Lerp(0.45, 0.9, 0.5) =
            // 0.675.
            drillAudio.pitch = Mathf.Lerp(drillPitch.x * 0.5f, Mathf.Lerp(drillPitch.x, drillPitch.y, m_DrillBite), m_DrillSpin);
            drillAudio.volume = drillVolume * m_DrillSpin;
        }

        // Every machine shows the exhaust and the wheel dust; only the owner
        // knows whether the rear wheels are on the ground, everyone else
        // throws dust by speed alone.
        private void UpdateFeel()
        {
            if (exhaust != null)
            {
                var emission = exhaust.emission;
                emission.rateOverTime = m_EngineFade > 0f
                    ? Mathf.Lerp(exhaustRate.x, exhaustRate.y, m_EngineLoad) * m_EngineFade
                    : 0f;
            }

            float speed = Mathf.Abs(m_Speed);
            bool checkGround = IsOwner;
            for (int i = 0; wheelDust != null && i < wheelDust.Length; i++)
            {
                ParticleSystem dust = wheelDust[i];
                if (dust == null)
                    continue;
                // Dust emitters map onto the last wheels. With four wheels and two emitters,
                // emitter 0 is wheel 2 (rear left) and emitter 1 is wheel 3 (rear right). An index
                // outside the wheel array counts as rolling.
                int wheel = wheels.Length - wheelDust.Length + i;
                // Only the owner's wheel colliders are stepped with forces here, so isGrounded is
                // consulted only there. Other machines go by speed alone.
                bool roll = !checkGround || wheel < 0 || wheel >= wheels.Length || wheels[wheel].isGrounded;
                var emission = dust.emission;
                emission.rateOverTime = roll && speed > dustMinSpeed
                    ? speed * dustPerSpeed : 0f;
            }

            // The seat shakes are the driver's own: onlookers see the tractor, not you.
            if (!IsSpawned || m_Driver.Value != NetworkManager.LocalClientId)
                return;
            CameraJuice juice = CameraJuice.Local;
            if (juice == null)
                return;
            juice.Sustain(Mathf.Lerp(cabRattle.x, cabRattle.y, m_EngineLoad) * m_EngineFade
                          + drillRattle * m_DrillBite * m_DrillSpin);
        }

        // The engine follows the speed and fades in when somebody climbs in.
        // The drill's motor is its own source at the head.
        private void UpdateEngineSound()
        {
            if (engineAudio == null)
                return;

            float response = engineResponse * Time.deltaTime;
            // At a response of 3 per second, the engine fades fully in or out in about 0.33 s.
            m_EngineFade = Mathf.MoveTowards(m_EngineFade, HasDriver ? 1f : 0f, response);
            m_EngineLoad = Mathf.MoveTowards(m_EngineLoad,
                Mathf.Clamp01(Mathf.Abs(m_Speed) / maxForwardSpeed), response);

            if (m_EngineFade <= 0f)
            {
                if (engineAudio.isPlaying)
                    engineAudio.Stop();
                if (driveAudio != null && driveAudio.isPlaying)
                    driveAudio.Stop();
                return;
            }

            if (!engineAudio.isPlaying)
                engineAudio.Play();
            engineAudio.pitch = Mathf.Lerp(enginePitch.x, enginePitch.y, m_EngineLoad);
            engineAudio.volume = Mathf.Lerp(engineVolume.x, engineVolume.y, m_EngineLoad) * m_EngineFade;

            if (driveAudio == null)
                return;
            if (!driveAudio.isPlaying)
                driveAudio.Play();
            driveAudio.pitch = Mathf.Lerp(drivePitch.x, drivePitch.y, m_EngineLoad);
            // The square root lifts the load sound early. Load 0.25 gives a factor of 0.5, so
            // volume is 0.4 at full fade.
            driveAudio.volume = driveVolume * Mathf.Sqrt(m_EngineLoad) * m_EngineFade;
        }

        // Read only on the driver's machine, straight off the keyboard, no
        // Input Actions asset: W/S throttle, A/D steer, Space handbrake,
        // Left Mouse the drill.
        private void ReadInput()
        {
            // Cleared every frame, so every machine but the driver's keeps zero input.
            m_Throttle = m_SteerInput = 0f;
            m_Handbrake = false;
            m_DrillInput = false;

            // Both must hold: owning the object and sitting in the seat. Between the seat being
            // granted and ownership arriving, no input is read.
            if (!IsOwner || m_Driver.Value != NetworkManager.LocalClientId)
                return;

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null
                || Cursor.lockState != CursorLockMode.Locked || PauseMenu.IsOpen)
                return;
            ShiftManager shift = ShiftManager.Instance;
            if (shift != null && shift.HoldsPlayers)
                return;

            if (keyboard.wKey.isPressed) m_Throttle += 1f;
            if (keyboard.sKey.isPressed) m_Throttle -= 1f;
            if (keyboard.dKey.isPressed) m_SteerInput += 1f;
            if (keyboard.aKey.isPressed) m_SteerInput -= 1f;
            m_Handbrake = keyboard.spaceKey.isPressed;
            // Mouse.current can be null where no mouse is registered, and
            // would then throw inside Update on the driver's machine.
            m_DrillInput = Mouse.current != null && Mouse.current.leftButton.isPressed;
        }

        // Forces run on the owner, the driver's machine; the steering angle
        // goes out to everyone else.
        private void FixedUpdate()
        {
            // Wheel forces are applied only on the owner; other machines only replay the steering
            // angle in LateUpdate.
            if (!IsSpawned || !IsOwner)
                return;

            float forwardSpeed = Vector3.Dot(m_Body.linearVelocity, transform.forward);
            float motor = 0f;
            float brake = 0f;
            // Order matters: an empty seat or Space overrides any throttle, and no pedal gives
            // engine braking before the drive branch is reached.
            if (!HasDriver || m_Handbrake)
                brake = parkingBrake;
            else if (Mathf.Abs(m_Throttle) < 0.01f)
                brake = idleBrake;
            else if (forwardSpeed * m_Throttle < -0.3f)
                brake = brakeTorque;
            else
            {
                float target = m_Throttle > 0f ? maxForwardSpeed : maxReverseSpeed;
                if (Drilling)
                    target = Mathf.Min(target, drillMaxSpeed);
                // Motor torque tapers off over the last 30% of the target speed, so the tractor
                // eases up to its limit instead of hunting around it. With target 7 m/s the taper
                // starts at 4.9 m/s: at 5.6 m/s margin is (7 − 5.6) / 2.1 ≈ 0.67, and at 7 m/s or
                // above it is 0. While drilling the target is 1.6 m/s, so the taper runs from 1.12
                // to 1.6 m/s.
                float margin = Mathf.Clamp01((target - Mathf.Abs(forwardSpeed)) / (target * 0.3f));
                motor = m_Throttle * motorTorque * margin;
            }

            float fraction = Mathf.Clamp01(Mathf.Abs(forwardSpeed) / maxForwardSpeed);
            // Steering lock shrinks with forward speed. At 3.5 m/s the factor is Lerp(1, 0.45,
            // 0.5) = 0.725, giving about 25.4°. At 7 m/s or above it is 35 × 0.45 = 15.75°.
            float wantedAngle = m_SteerInput * maxSteerAngle * Mathf.Lerp(1f, steerAtSpeed, fraction);
            // Steering eases toward the wanted angle at 90° per second, so full lock from centre
            // takes about 0.39 s.
            m_SteerAngle = Mathf.MoveTowards(m_SteerAngle, wantedAngle, steerSpeed * Time.fixedDeltaTime);

            for (int i = 0; i < wheels.Length; i++)
            {
                // Relies on the inspector order: indices 0 and 1 are the front wheels and steer;
                // the rest take the motor torque.
                bool front = i < 2;
                wheels[i].steerAngle = front ? m_SteerAngle : 0f;
                wheels[i].motorTorque = front ? 0f : motor;
                wheels[i].brakeTorque = brake;
            }

            // The shared angle is written only when it differs from the local one by more than
            // half a degree. This saves a network write every physics step, and other machines may
            // show the wheels up to that much off.
            if (Mathf.Abs(m_Steer.Value - m_SteerAngle) > 0.5f)
                m_Steer.Value = m_SteerAngle;
        }

        // Every machine measures the speed from the movement and turns the
        // wheel models with it; only the driver's view is jolted by bumps.
        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Time.deltaTime is zero while the time scale is zero; the divisions below would then
            // be by zero.
            if (dt <= 0f)
                return;

            // Speed comes from the frame-to-frame displacement along the forward axis, not from
            // the rigidbody. This gives the same value on every machine, and it is negative in
            // reverse.
            float speed = Vector3.Dot(transform.position - m_LastPosition, transform.forward) / dt;
            float verticalSpeed = (transform.position.y - m_LastPosition.y) / dt;
            m_LastPosition = transform.position;
            m_Speed = speed;

            // Only sharp changes of vertical speed, never the ordinary driving vibration.
            float verticalJolt = Mathf.Abs(verticalSpeed - m_LastVerticalSpeed);
            m_LastVerticalSpeed = verticalSpeed;
            // Trauma is capped at 0.4. A jolt of 2.2 m/s gives (2.2 − 1.2) × 0.15 = 0.15.
            if (verticalJolt > bumpThreshold && IsSpawned
                && m_Driver.Value == NetworkManager.LocalClientId && CameraJuice.Local != null)
                CameraJuice.Local.AddTrauma(Mathf.Min(0.4f, (verticalJolt - bumpThreshold) * bumpTrauma));

            // On the owner the wheel colliders give the wheel positions and
            // the spin; everywhere else the wheels sit at their rest positions
            // and spin with the measured speed.
            bool predicted = IsSpawned && IsOwner;
            float wheelSteer = predicted ? m_SteerAngle : m_Steer.Value;
            for (int i = 0; i < wheelModels.Length; i++)
            {
                WheelCollider wheel = wheels[i];
                if (predicted)
                {
                    // Only the position is taken from the collider. The rotation is rebuilt below
                    // from spin and steer, the same way as on other machines.
                    wheel.GetWorldPose(out Vector3 wheelPosition, out Quaternion wheelRotation);
                    wheelModels[i].position = wheelPosition;
                    // Converts rpm to degrees this frame: 1 rpm is 360° per 60 s, that is 6° per
                    // second, so 60 rpm turns the model 360° per second.
                    m_Spin[i] += wheel.rpm * 6f * dt;
                }
                else
                {
                    wheelModels[i].position = transform.TransformPoint(m_WheelRestPosition[i]);
                    // Rolling without slip: speed / radius is rad/s. At 1 m/s with a 0.5 m wheel
                    // that is 2 rad/s, about 114.6° per second.
                    m_Spin[i] += speed / wheel.radius * Mathf.Rad2Deg * dt;
                }
                m_Spin[i] = Mathf.Repeat(m_Spin[i], 360f);
                float steerTurn = i < 2 ? wheelSteer : 0f;
                // Composed outermost first: body rotation, then the steer about the vertical, then
                // the spin about X, then the model's rest rotation captured in Awake.
                wheelModels[i].rotation = transform.rotation
                                          * Quaternion.Euler(0f, steerTurn, 0f)
                                          * Quaternion.Euler(m_Spin[i], 0f, 0f)
                                          * m_WheelRest[i];
            }

            // The trailer's wheels follow the same speed, without colliders.
            m_TrailerSpin = Mathf.Repeat(m_TrailerSpin + speed / trailerWheelRadius * Mathf.Rad2Deg * dt, 360f);
            for (int i = 0; i < trailerWheelModels.Length; i++)
                trailerWheelModels[i].rotation = transform.rotation
                                                 * Quaternion.Euler(m_TrailerSpin, 0f, 0f)
                                                 * m_TrailerWheelRest[i];
        }

        // E from the player script: get in if aimed at the tractor outside the
        // bed, otherwise put a bucket in or take one out of a slot.
        public void Interact(Collider aimed, Vector3 point, bool holdingBucket)
        {
            TractorBucketSlot slot = aimed.GetComponentInParent<TractorBucketSlot>();
            bool onCab = slot == null && aimed.GetComponentInParent<TractorBed>() == null;
            if (onCab)
            {
                EnterRpc();
                return;
            }

            if (holdingBucket)
            {
                StoreRpc();
                return;
            }

            // Aiming at the bed but not at a slot takes the taken slot nearest to the hit point.
            int take = slot != null ? slot.Index : NearestTakenSlot(point);
            if (take >= 0)
                TakeRpc((byte)take);
        }

        public void RequestExit()
        {
            ExitRpc();
        }

        public void RequestToggleHeadlights()
        {
            ToggleHeadlightsRpc();
        }

        // Where the driver steps out: the first exit with room for a standing
        // player; above the seat if every exit is blocked.
        public void ExitPose(out Vector3 position, out Quaternion rotation)
        {
            rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            foreach (Transform option in exits)
            {
                Vector3 point = option.position;
                // The capsule spans 0.05 m to 1.8 m above the exit with radius 0.4 m. Its bottom
                // stays just off the ground, so the floor itself does not block; triggers are
                // ignored.
                if (!Physics.CheckCapsule(point + Vector3.up * 0.45f, point + Vector3.up * 1.4f, 0.4f,
                        exitBlockMask, QueryTriggerInteraction.Ignore))
                {
                    position = point;
                    return;
                }
            }
            // Used even when that spot is blocked as well.
            position = seat.position + Vector3.up * 2.4f;
        }

        private int NearestTakenSlot(Vector3 point)
        {
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < bucketSlots.Length; i++)
            {
                // GetBedSlot returns an empty stack for indices past the list, so extra slot
                // models count as empty.
                if (GetBedSlot(i).IsEmpty)
                    continue;
                float distance = (bucketSlots[i].transform.position - point).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        [Rpc(SendTo.Server)]
        private void EnterRpc(RpcParams rpcParams = default)
        {
            ulong id = rpcParams.Receive.SenderClientId;
            // One driver per tractor, and one tractor per client.
            if (HasDriver || DrivenBy(id) != null)
                return;

            CoopPlayer player = CoopPlayer.ForClient(id);
            if (player == null || player.IsSwallowed)
                return;
            // Measured from the player's eye to where a seated driver's eye would be, 1.6 m above
            // the seat.
            if (Vector3.Distance(player.Eye, seat.position + Vector3.up * 1.6f) > seatReach)
                return;

            m_Driver.Value = id;
            // The driver's machine becomes owner, so it runs the wheel physics and may write the
            // steer and drill variables.
            if (OwnerClientId != id)
                NetworkObject.ChangeOwnership(id);
        }

        [Rpc(SendTo.Server)]
        private void ExitRpc(RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId == m_Driver.Value)
                ClearDriver();
        }

        [Rpc(SendTo.Server)]
        private void ToggleHeadlightsRpc(RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId == m_Driver.Value)
                m_HeadlightsOn.Value = !m_HeadlightsOn.Value;
        }

        // Put a bucket in the first free slot; only from a player standing by
        // the bed who is not the driver.
        [Rpc(SendTo.Server)]
        private void StoreRpc(RpcParams rpcParams = default)
        {
            CoopPlayer player = PlayerAtBed(rpcParams);
            if (player == null)
                return;

            int slot = -1;
            for (int i = 0; i < m_Bed.Count && slot < 0; i++)
                if (m_Bed[i].IsEmpty)
                    slot = i;
            // A free slot is found before the bucket is taken from the player, so with a full bed
            // the player keeps the bucket.
            if (slot < 0 || !player.TakeHeld(ItemType.Bucket, out ItemStack bucket))
                return;

            m_Bed[slot] = bucket;
        }

        // Hand a bucket back to whoever asks: only the server rewrites the slot, so
        // two players asking at once cannot both end up with the bucket.
        [Rpc(SendTo.Server)]
        private void TakeRpc(byte slot, RpcParams rpcParams = default)
        {
            CoopPlayer player = PlayerAtBed(rpcParams);
            // A byte is never negative, so only the upper bound is checked.
            if (player == null || slot >= m_Bed.Count ||
                m_Bed[slot].IsEmpty)
                return;
            // The slot is emptied only if the player accepted the bucket; otherwise it stays in
            // the bed.
            if (player.Give(m_Bed[slot]))
                m_Bed[slot] = default;
        }

        // The requesting player, if it is at the bed and not the driver.
        private CoopPlayer PlayerAtBed(RpcParams rpcParams)
        {
            ulong id = rpcParams.Receive.SenderClientId;
            // The driver cannot reach into the bed from the seat.
            if (id == m_Driver.Value)
                return null;
            CoopPlayer player = CoopPlayer.ForClient(id);
            if (player == null || player.IsSwallowed)
                return null;
            return Vector3.Distance(player.Eye, bedCenter.position) <= bedReach ? player : null;
        }

        private void ClearDriver()
        {
            m_Driver.Value = NoDriver;
            // Hand ownership back to the server.
            if (OwnerClientId != NetworkManager.ServerClientId)
                NetworkObject.RemoveOwnership();
        }

        private void OnClientDisconnected(ulong clientId)
        {
            if (clientId == m_Driver.Value)
                ClearDriver();
        }

        private void OnHeadlightsChanged(bool previous, bool current)
        {
            ShowHeadlights(current);
            headlightsSound.Play(cabAudio);
        }

        private void OnDriverChanged(ulong previous, ulong current)
        {
            // The door sounds on every change of driver, before the start or stop sound.
            doorSound.Play(cabAudio);
            if (previous == NoDriver && current != NoDriver)
            {
                engineStartSound.Play(cabAudio);
                if (exhaust != null)
                    exhaust.Emit(startPuff);
            }
            else if (previous != NoDriver && current == NoDriver)
                engineStopSound.Play(cabAudio);
        }

        private void ShowHeadlights(bool on)
        {
            foreach (Light headlight in headlights)
                headlight.enabled = on;
        }

        private void RefreshBed()
        {
            for (int i = 0; i < bucketSlots.Length; i++)
            {
                ItemStack bucket = GetBedSlot(i);
                bool taken = !bucket.IsEmpty;
                TractorBucketSlot slot = bucketSlots[i];
                if (slot.gameObject.activeSelf != taken)
                    slot.gameObject.SetActive(taken);
                if (taken)
                    slot.Show(bucket);
            }
        }
    }
}
