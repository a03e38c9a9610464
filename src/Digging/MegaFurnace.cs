using System;
using WeldeRia.Audio;
using WeldeRia.Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeldeRia.Digging
{
    /// <summary>
    /// The furnace everything else leads to. The server runs it. Buckets carried into the mouth
    /// by the conveyor are emptied and paid for by their material. The shift clock and quota
    /// (ShiftManager) decide when a missed quota makes the furnace suck players and loose things in.
    /// </summary>
    public class MegaFurnace : NetworkBehaviour
    {
        public static MegaFurnace Instance { get; private set; }

        /// <summary>The shift clock and quota the furnace follows.</summary>
        [Tooltip("The shifts: their clock and quota decide when the furnace starves.")]
        [SerializeField] ShiftManager shifts;

        /// <summary>Fired on every client when the farm earns something.</summary>
        public event Action<int> Paid;

        /// <summary>Payment for one full bucket of each material.</summary>
        [Header("Payment for 20 pieces, a full first-tier bucket (others pay their share)")]
        [SerializeField] float earthMoney = 5;
        [SerializeField] float coalMoney = 17.5f;
        [Tooltip("Peat needs a pickaxe of the second tier.")]
        [SerializeField] float peatMoney = 50;
        [Tooltip("Oil shale needs the drill, sold in the third tier.")]
        [SerializeField] float shaleMoney = 100;

        [Header("Conveyor")]
        [Tooltip("Kinematic body of the belt surface. It moves things lying on it along its local X.")]
        [SerializeField] Rigidbody belt;
        [SerializeField] float beltSpeed = 1.2f;
        [Tooltip("Length of the belt along its local X, centred on the belt.")]
        [SerializeField] float beltLength = 8;
        [Tooltip("Slats lying along the belt; they slide and wrap around to show that it runs.")]
        [SerializeField] Transform[] slats;
        [Tooltip("Lit while the conveyor runs.")]
        [SerializeField] GameObject runningLamp;

        [Header("Lever")]
        [SerializeField] FurnaceLever lever;
        [Tooltip("Server-side check: how far from the lever a player may be to pull it.")]
        [SerializeField] float leverReach = 5;

        [Header("Bots")]
        [Tooltip("Where a bot stands to put its bucket on the belt.")]
        [SerializeField] Transform botLoadPoint;
        [Tooltip("Where on the belt a bot's bucket is put down.")]
        [SerializeField] Transform beltLoadPoint;
        [Tooltip("Seconds the conveyor runs after a bot has started it; long enough for a bucket to ride the whole belt.")]
        [SerializeField] float deliveryRunSeconds = 9;
        bool m_RunsForDelivery;
        float m_DeliveryStopTime;

        readonly NetworkVariable<int> m_Money = new NetworkVariable<int>();
        readonly NetworkVariable<bool> m_ConveyorOn = new NetworkVariable<bool>();

        /// <summary>The straggler-suction that follows a missed quota.</summary>
        [Header("Suction after a missed quota")]
        [Tooltip("Where players are pulled to.")]
        [SerializeField] Transform mouth;
        [Tooltip("Pull speed at the first moment, m/s. Below the walking speed, so one can still resist.")]
        [SerializeField] float pullStartSpeed = 2f;
        [Tooltip("How much the pull grows every second, m/s.")]
        [SerializeField] float pullGrowth = 1.5f;
        [SerializeField] float pullMaxSpeed = 25f;
        [Tooltip("A player this close to the mouth is swallowed.")]
        [SerializeField] float swallowRadius = 1f;
        [Tooltip("Whoever is still out after this many seconds of suction is swallowed anyway.")]
        [SerializeField] float swallowAllAfter = 12f;
        [Tooltip("The furnace breathes in: gusts per second at the start of the suction and at its end.")]
        [SerializeField] Vector2 gustRate = new Vector2(0.5f, 1.6f);
        [Tooltip("How much harder it pulls at the peak of a gust, as a share of the pull.")]
        [SerializeField] float gustPull = 0.4f;
        [Tooltip("Loose things (rock pieces, dropped items) are dragged in too: m/s² at the start and at the end.")]
        [SerializeField] Vector2 debrisPull = new Vector2(6f, 45f);
        [Tooltip("Share of that pull that lifts loose things off the ground.")]
        [SerializeField] float debrisLift = 0.35f;
        [Tooltip("Loose things further from the mouth than this stay where they are.")]
        [SerializeField] float debrisRange = 45f;

        [SerializeField] SoundSet leverSound = new SoundSet();
        [SerializeField] SoundSet paidSound = new SoundSet();
        [Tooltip("Fuel thrown into the fire.")]
        [SerializeField] SoundSet fuelSound = new SoundSet();
        [Header("Sounds")]
        [Tooltip("3D looping source in the firebox with the fire's clip; roars louder while it sucks players in.")]
        [SerializeField] AudioSource fireAudio;
        [Tooltip("3D looping source at the belt with the conveyor's clip; runs while the belt does.")]
        [SerializeField] AudioSource conveyorAudio;
        [Tooltip("Fire volume and pitch while the suction goes on, as multiples of their scene values.")]
        [SerializeField] float suctionFireVolume = 1.6f;
        [SerializeField] float suctionFirePitch = 1.35f;
        [Tooltip("3D source at the lever.")]
        [SerializeField] AudioSource leverAudio;
        [Tooltip("3D source at the intake: payment and fuel catching fire.")]
        [SerializeField] AudioSource intakeAudio;
        [Tooltip("3D looping source at the mouth with the howl of the draught; heard only while the furnace sucks.")]
        [SerializeField] AudioSource suctionAudio;
        [Tooltip("Volume of the draught at a full pull, in a gust.")]
        [SerializeField] float draughtVolume = 1;
        [Tooltip("Pitch of the draught as the suction starts and at a full pull.")]
        [SerializeField] Vector2 suctionPitch = new Vector2(0.8f, 1.25f);
        float m_SuctionLevel;

        [Header("Effects")]
        [Tooltip("Flames and sparks out of the mouth when a bucket is paid for.")]
        [SerializeField] ParticleSystem paidBurst;
        [Tooltip("Particles of the burst for a full bucket of fuel; earth only puffs.")]
        [SerializeField] int burstParticles = 60;
        [Tooltip("Smoke out of the chimney; it thins out as the shift runs down.")]
        [SerializeField] ParticleSystem chimneySmoke;
        [Tooltip("Smoke particles per second at the start of a shift and at its end.")]
        [SerializeField] Vector2 smokeRate = new Vector2(10, 1);
        [Tooltip("The light of the fire: it flares up on every payment and gutters at the end of a shift short of its quota.")]
        [SerializeField] Light fireLight;
        [Tooltip("How much brighter the fire flares on a payment, as a multiple of its light.")]
        [SerializeField] float flashStrength = 2.5f;
        [Tooltip("How fast the flare dies down, per second.")]
        [SerializeField] float flashDecay = 2.2f;
        [Tooltip("At or below this many seconds of a shift short of its quota the fire gutters and the lights below flicker.")]
        [SerializeField] float lowSeconds = 30;
        [Tooltip("Lights of the hall that flicker while the furnace is about to starve.")]
        [SerializeField] Light[] lowTimeLights;
        [Tooltip("Dust and grit streaming into the mouth while it sucks.")]
        [SerializeField] ParticleSystem suctionDust;
        [Tooltip("Camera shake of a payment for a player right at the intake, and how far it is felt.")]
        [SerializeField] float paidShake = 0.3f;
        [SerializeField] float paidShakeRadius = 14;
        [Tooltip("Vignette and colour shift of the suction; its weight rises with the pull.")]
        [SerializeField] Volume suctionVolume;
        [Tooltip("Seconds of suction until the volume is at full weight.")]
        [SerializeField] float suctionVolumeRise = 3;
        [Tooltip("Camera shake of the suction at its start and at its end.")]
        [SerializeField] Vector2 suctionShake = new Vector2(0.25f, 0.7f);
        [Tooltip("Degrees the field of view widens at the end of the suction.")]
        [SerializeField] float suctionFov = 16;
        [Tooltip("What the peak of a gust adds: camera shake, degrees of field of view, a jolt of the head in degrees.")]
        [SerializeField] float gustShake = 0.2f;
        [SerializeField] float gustFov = 5;
        [SerializeField] float gustKick = 2.5f;
        [Tooltip("Degrees the head tips towards the mouth at the end of the suction.")]
        [SerializeField] float suctionLean = 9;
        [Tooltip("How much the fire flares at the peak of a gust, as a multiple of its light.")]
        [SerializeField] float gustFlare = 1.4f;
        [Tooltip("The dust streams this many times thicker and faster at the end of the suction.")]
        [SerializeField] float suctionDustGrowth = 3;
        [Tooltip("A player going into the fire: flames out of the mouth, a shake felt this far.")]
        [SerializeField] float swallowShake = 1;
        [SerializeField] float swallowShakeRadius = 30;
        [SerializeField] float swallowFlash = 1.6f;
        [Tooltip("Camera shake in the last seconds of a shift short of its quota.")]
        [SerializeField] float lastSecondsShake = 0.12f;
        [SerializeField] float lastSeconds = 10;

        float m_FireIntensity;
        float m_Flash;
        float[] m_LowLightIntensity;
        bool m_DustOn;
        float m_LastGust;
        Vector3[] m_SlatRest;
        float m_SlatShift;
        float m_FireVolume = 1;
        float m_FirePitch = 1;
        float m_DustRate = 1;

        public int Money => m_Money.Value;
        public bool ConveyorOn => m_ConveyorOn.Value;
        public float BeltSpeed => beltSpeed;

        /// <summary>Is this collider part of the belt itself? Things on the belt are the furnace's to shepherd along.</summary>
        public bool IsBelt(Collider collider) =>
            belt != null && collider != null && collider.attachedRigidbody == belt;

        Collider[] m_BeltColliders;

        /// <summary>
        /// Is this point on the belt, or over it within a storey: a bucket waiting for its paying gust
        /// has left the ground but has not crossed the mouth, and a bot letting go of its handle is
        /// still just above the surface.
        /// </summary>
        public bool IsOnBelt(Vector3 position)
        {
            if (belt == null)
                return false;
            // Belt colliders are collected once on first use. Colliders added to the belt later
            // are not seen, and destroyed ones are skipped.
            if (m_BeltColliders == null)
                m_BeltColliders = belt.GetComponentsInChildren<Collider>();
            foreach (var collider in m_BeltColliders)
            {
                if (collider == null)
                    continue;
                Bounds over = collider.bounds;
                // Extends each collider's box 1 m above its top, so a bucket lifted by a gust
                // still counts as on the belt.
                over.Encapsulate(over.max + Vector3.up);
                if (over.Contains(position))
                    return true;
            }
            return false;
        }

        /// <summary>Is the furnace sucking players in, after missing the quota?</summary>
        public bool IsSucking => IsSpawned && shifts.IsSucking;
        public Transform BotLoadPoint => botLoadPoint;
        public Transform BeltLoadPoint => beltLoadPoint;

        /// <summary>Seconds of the shift left; 0 while the furnace is not spawned.</summary>
        public float SecondsLeft => IsSpawned ? shifts.SecondsLeft : 0;

        /// <summary>Within the last moments of a shift still short of its quota: what the fire gutters for.</summary>
        public bool IsStarving => IsSpawned && shifts.Current == ShiftManager.Phase.Work && !shifts.QuotaMet && shifts.SecondsLeft <= lowSeconds;

        /// <summary>Seconds of the suction current, whatever shift it began in.</summary>
        float SuctionTime => IsSucking ? shifts.PhaseTime : 0;

        /// <summary>0..1 how hard it pulls after the suction began.</summary>
        public float Pull => IsSucking ? Mathf.Clamp01(SuctionTime / Mathf.Max(0.1f, swallowAllAfter)) : 0;

        /// <summary>
        /// 0..1 the furnace breathes: rises to 1 at every intake and falls back, and the rate of that
        /// rises from gustRate.x to gustRate.y over the suction. It modulates how hard it pulls and,
        /// on the players themselves, how much air they feel — so the suction comes in gusts rather
        /// than as one steady draught.
        /// </summary>
        public float Gust
        {
            get
            {
                if (!IsSucking)
                    return 0;
                float t = SuctionTime;
                // The breathing rate only ramps up to swallowAllAfter. Past that, phase grows
                // linearly, so the breaths carry on without jumping.
                float t2 = Mathf.Min(t, swallowAllAfter);
                // Integral of the ramping breathing rate, so the first gust comes later and the last ones pack in.
                float phase = gustRate.x * t2 + (gustRate.y - gustRate.x) * t2 * t2 / (2f * Mathf.Max(0.1f, swallowAllAfter)) + gustRate.y * (t - t2);
                float wave = 0.5f - 0.5f * Mathf.Cos(phase * Mathf.PI * 2f); // 0 at rest, 1 at the peak, and rising again
                return wave * wave; // Sharp at the peak, slack in between.
            }
        }

        void Awake()
        {
            // Rest positions are taken before the belt first moves. Slat offsets are always added
            // to these, not to where the slats currently are.
            m_SlatRest = new Vector3[slats.Length];
            for (int i = 0; i < slats.Length; i++)
                m_SlatRest[i] = slats[i].localPosition;
            runningLamp.SetActive(false);
            if (fireAudio != null)
            {
                m_FireVolume = fireAudio.volume;
                m_FirePitch = fireAudio.pitch;
            }
            if (fireLight != null)
                m_FireIntensity = fireLight.intensity;
            // A missing light array is treated as empty. Missing lights keep a 0 and are skipped.
            m_LowLightIntensity = new float[lowTimeLights != null ? lowTimeLights.Length : 0];
            for (int i = 0; i < m_LowLightIntensity.Length; i++)
                m_LowLightIntensity[i] = lowTimeLights[i] != null ? lowTimeLights[i].intensity : 0;
            if (suctionVolume != null)
                suctionVolume.weight = 0;
            if (suctionDust != null)
                m_DustRate = suctionDust.emission.rateOverTimeMultiplier;
        }

        /// <summary>Fire, lights, smoke, dust, vignette and shake, all from one place every frame on every client.</summary>
        void UpdateEffects()
        {
            float left = SecondsLeft;
            bool sucking = IsSucking;
            bool starving = IsStarving;
            // 0 while all is well, rising to 1 at the final flicker of the dying shift.
            float worry = starving ? 1 - left / Mathf.Max(1, lowSeconds) : sucking ? 1 : 0;
            m_Flash = Mathf.MoveTowards(m_Flash, 0, flashDecay * Time.deltaTime);
            if (fireLight != null)
            {
                float flutter = 1 - 0.55f * worry * Mathf.PerlinNoise(Time.time * 7, 0.3f);
                float fury = sucking ? 1.6f + Pull + gustFlare * Gust : 1;
                // With flashStrength 2.5, a flash of 1 makes the light 3.5 times brighter. It
                // decays back at flashDecay per second.
                fireLight.intensity = m_FireIntensity * flutter * (1 + flashStrength * m_Flash) * fury;
            }
            for (int i = 0; i < m_LowLightIntensity.Length; i++)
            {
                var light = lowTimeLights[i];
                if (light == null)
                    continue;
                float noise = Mathf.PerlinNoise(Time.time * 9, i * 3.1f);
                // The dimming threshold rises with worry, so the lights spend more of the time
                // dimmed as the end nears.
                float dim = worry > 0 && noise < 0.25f + 0.35f * worry ? 0.35f + 0.4f * noise : 1;
                light.intensity = m_LowLightIntensity[i] * dim;
            }
            if (chimneySmoke != null)
            {
                var emission = chimneySmoke.emission;
                // Smoke runs from smokeRate.x at a full shift down to smokeRate.y at its end.
                // During suction it doubles the start rate.
                float calm = Mathf.Clamp01(left / Mathf.Max(1, shifts.ShiftSeconds));
                emission.rateOverTime = sucking ? smokeRate.x * 2 : Mathf.Lerp(smokeRate.y, smokeRate.x, calm);
            }
            if (suctionDust != null && sucking != m_DustOn)
            {
                m_DustOn = sucking;
                if (sucking)
                    suctionDust.Play(true);
                else
                    suctionDust.Stop(true);
            }
            // One number for everything that follows: how hard it pulls on top of its steady breath.
            float pull = Pull;
            float gust = Gust;
            // Fires on the frame the gust crosses 0.6 upwards. m_LastGust is updated every frame,
            // so only one kick lands per breath.
            bool gaspAtClient = gust > 0.6f && m_LastGust <= 0.6f;
            m_LastGust = gust;
            if (suctionDust != null && sucking)
            {
                float growth = 1 + (suctionDustGrowth - 1) * pull + gust;
                var emission = suctionDust.emission;
                emission.rateOverTimeMultiplier = m_DustRate * growth;
                var main = suctionDust.main;
                main.simulationSpeed = 1 + 0.5f * (suctionDustGrowth - 1) * pull + 0.5f * gust;
            }
            if (suctionVolume != null)
                suctionVolume.weight = sucking ? Mathf.Clamp01(SuctionTime / Mathf.Max(0.1f, suctionVolumeRise)) : 0;
            // Everything above runs even without a local camera rig. Only the camera effects below
            // need it.
            var juice = CameraJuice.Local;
            if (juice == null)
                return;
            var me = CoopPlayer.Local;
            if (sucking && me != null && !me.IsSwallowed)
            {
                juice.Sustain(Mathf.Lerp(suctionShake.x, suctionShake.y, pull) + gustShake * gust);
                juice.WidenFov(suctionFov * pull + gustFov * gust);
                Vector3 toward = (mouth.position - juice.transform.position).normalized;
                // The sign tips the head towards whichever side the mouth is on. Even at the
                // start, 30% of the lean applies.
                juice.Lean(-Vector3.Dot(juice.transform.right, toward) * suctionLean * (0.3f + 0.7f * pull));
                if (gaspAtClient)
                    juice.Kick(new Vector3(-gustKick, UnityEngine.Random.Range(-0.5f, 0.5f) * gustKick, UnityEngine.Random.Range(-1f, 1f) * gustKick));
            }
            else if (starving && left <= lastSeconds && left > 0)
                juice.Sustain(lastSecondsShake * (1 - left / Mathf.Max(0.1f, lastSeconds)));
        }

        public override void OnNetworkSpawn()
        {
            // On the server the saved money and a stopped belt are set before the handler is
            // attached, so loading plays no lever sound there.
            if (IsServer)
                Load(SaveSlots.Loading);
            Instance = this;
            m_ConveyorOn.OnValueChanged += OnConveyorChanged;
            // The change handler only fires on later changes, so the state already held at spawn
            // is shown here once.
            ShowConveyor(m_ConveyorOn.Value);
            if (fireAudio != null)
                fireAudio.Play();
        }

        /// <summary>Server only: the pay carries over between runs.</summary>
        public void Load(SaveData save)
        {
            // Negative saved money is clamped to 0. A missing save starts from nothing.
            m_Money.Value = save != null ? Mathf.Max(0, save.money) : 0;
            m_RunsForDelivery = false;
            m_ConveyorOn.Value = false;
        }

        public override void OnNetworkDespawn()
        {
            m_ConveyorOn.OnValueChanged -= OnConveyorChanged;
            if (Instance == this)
                Instance = null;
            // On despawn the belt visuals and all loops are stopped, and the draught level is
            // reset so it does not fade back in.
            ShowConveyor(false);
            if (fireAudio != null)
                fireAudio.Stop();
            if (suctionAudio != null)
                suctionAudio.Stop();
            m_SuctionLevel = 0;
        }

        /// <summary>The draught at the mouth: loudest where the pull is, thrown up again harder at each gust.</summary>
        void UpdateSuctionSound()
        {
            if (suctionAudio == null)
                return;
            float pull = Pull;
            float gust = Gust;
            float target = IsSucking ? draughtVolume * (0.45f + 0.3f * pull + 0.25f * gust) : 0;
            // Fades in at 1.5 per second and out at 0.6 per second. The howl therefore lingers for
            // a moment after the suction ends.
            m_SuctionLevel = Mathf.MoveTowards(m_SuctionLevel, target, Time.deltaTime * (target > m_SuctionLevel ? 1.5f : 0.6f));
            // The source is stopped only once the level has faded to zero, not when the suction
            // ends.
            if (m_SuctionLevel <= 0)
            {
                if (suctionAudio.isPlaying)
                    suctionAudio.Stop();
                return;
            }
            if (!suctionAudio.isPlaying)
                suctionAudio.Play();
            suctionAudio.volume = m_SuctionLevel;
            suctionAudio.pitch = Mathf.Lerp(suctionPitch.x, suctionPitch.y, pull) + 0.12f * gust;
        }

        void OnConveyorChanged(bool previous, bool current)
        {
            ShowConveyor(current);
            leverSound.Play(leverAudio);
        }

        void ShowConveyor(bool on)
        {
            // The running lamp and lever are used without null checks, so both must be assigned.
            runningLamp.SetActive(on);
            lever.Show(on);
            if (conveyorAudio == null)
                return;
            if (on && !conveyorAudio.isPlaying)
                conveyorAudio.Play();
            else if (!on)
                conveyorAudio.Stop();
        }

        void Update()
        {
            if (!IsSpawned)
                return;
            if (fireAudio != null)
            {
                bool raging = IsSucking;
                float rate = Time.deltaTime * 0.5f;
                fireAudio.volume = Mathf.MoveTowards(fireAudio.volume, m_FireVolume * (raging ? suctionFireVolume : 1), rate);
                float target = raging ? suctionFirePitch + 0.25f * Pull + 0.2f * Gust : 1;
                // The pitch climbs three times faster during suction than it settles afterwards.
                fireAudio.pitch = Mathf.MoveTowards(fireAudio.pitch, m_FirePitch * target, raging ? rate * 3 : rate);
            }

            UpdateSuctionSound();
            UpdateEffects();
            if (!m_ConveyorOn.Value || slats.Length == 0)
                return;

            float slatInterval = beltLength / slats.Length;
            // Slats move at most one slat spacing and then snap back. With beltLength 8 and 8
            // slats, each slides 1 m and returns to its rest. This looks continuous only if the
            // slats rest evenly spaced at that interval.
            m_SlatShift = Mathf.Repeat(m_SlatShift + beltSpeed * Time.deltaTime, slatInterval);
            for (int i = 0; i < slats.Length; i++)
                slats[i].localPosition = m_SlatRest[i] + Vector3.right * m_SlatShift;
        }

        void FixedUpdate()
        {
            if (!IsSpawned || !IsServer)
                return;
            // Runs before the belt step, so the stop takes effect in the same physics tick as the
            // deadline.
            if (m_RunsForDelivery && Time.time >= m_DeliveryStopTime)
            {
                m_RunsForDelivery = false;
                m_ConveyorOn.Value = false;
            }
            if (!m_ConveyorOn.Value)
                return;
            // Step the body back and move it forward again: the belt stays where it is, while
            // MovePosition carries whatever lies on it along +local X.
            Vector3 push = belt.transform.right * (beltSpeed * Time.fixedDeltaTime);
            belt.position -= push;
            belt.MovePosition(belt.position + push);
        }

        [Rpc(SendTo.Server)]
        public void ToggleConveyorRpc(RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            if (!NetworkManager.ConnectedClients.TryGetValue(sender, out var client))
                return;
            var playerObject = client.PlayerObject;
            // Server-side reach check against the sender's own player object. Senders with no
            // player object are ignored.
            if (playerObject == null || Vector3.Distance(playerObject.transform.position, lever.transform.position) > leverReach)
                return;
            // A lever pull cancels the bot timer. A belt a player switched on is not stopped by a
            // stale delivery time, and one a player switched off stays off.
            m_RunsForDelivery = false;
            m_ConveyorOn.Value = !m_ConveyorOn.Value;
        }

        /// <summary>Server only: a bot has put a bucket on the belt, so run it at least long enough to carry it in.</summary>
        public void RunConveyorForDelivery()
        {
            if (!IsSpawned || !IsServer)
                return;
            // The timer only starts when a bot is the one to start the belt. A belt already
            // running by lever is left running with no stop time.
            if (!m_ConveyorOn.Value)
            {
                m_ConveyorOn.Value = true;
                m_RunsForDelivery = true;
            }
            // Each further bot delivery pushes the stop time out again, so the last bucket still
            // gets its full ride.
            if (m_RunsForDelivery)
                m_DeliveryStopTime = Time.time + deliveryRunSeconds;
        }

        /// <summary>Server only: a bucket reaching the mouth is emptied and paid for.</summary>
        void OnTriggerEnter(Collider other)
        {
            if (!IsSpawned || !IsServer)
                return;
            // The item may be hit through a child collider, so the WorldItem is looked up on the
            // parents.
            var worldItem = other.GetComponentInParent<WorldItem>();
            if (worldItem == null || !worldItem.IsSpawned)
                return;

            ItemStack content = worldItem.Content;
            if (content.Item != ItemType.Bucket || content.Count == 0)
                return; // Only filled buckets are paid for.

            // Payment scales with pieces over 20. For example, 10 coal pays 17.5 * 0.5 = 8.75,
            // which floors to 8. A bucket holding more than 20 pieces pays more than the
            // full-bucket price.
            float fraction = content.Count / (float)ItemTypeExtensions.BucketCapacity;
            float money;
            bool fuel;
            switch (content.Rock)
            {
                case RockType.Coal: (money, fuel) = (coalMoney, true); break;
                case RockType.Peat: (money, fuel) = (peatMoney, true); break;
                case RockType.Shale: (money, fuel) = (shaleMoney, true); break;
                default: (money, fuel) = (earthMoney, false); break;
            }
            // Floored to whole money. One piece of earth is 5 * 0.05 = 0.25, which pays 0, but the
            // bucket is still emptied.
            // Divided last, so a whole sum such as 21 shale (2100 / 20) stays whole.
            int earned = Mathf.FloorToInt(money * content.Count / ItemTypeExtensions.BucketCapacity);
            // The bucket is emptied before anything else happens. If it touches the trigger again,
            // it now has Count 0 and returns above, so it is never paid twice.
            worldItem.SetContent(ItemStack.Of(ItemType.Bucket, content.Tier));
            m_Money.Value += earned;
            shifts.Earn(earned);
            var quests = QuestBoard.Instance;
            if (quests != null)
            {
                quests.Delivered(content.Rock, content.Count);
                quests.Earned(earned);
            }
            PaidRpc(earned, fuel ? fraction : 0);
        }

        public bool TrySpend(int amount)
        {
            // A negative amount is refused, since subtracting it would add money.
            if (amount < 0 || m_Money.Value < amount)
                return false;
            m_Money.Value -= amount;
            return true;
        }

        [Rpc(SendTo.Everyone)]
        void PaidRpc(int money, float fuel)
        {
            paidSound.Play(intakeAudio);
            if (fuel > 0)
                fuelSound.Play(intakeAudio);
            // Earth always gives a small 0.25 puff. For fuel, the fraction of a full bucket is
            // clamped to 0.4 to 1.5. For example, 10 coal gives 0.4 and 40 pieces give 1.5.
            float fire = fuel > 0 ? Mathf.Clamp(fuel, 0.4f, 1.5f) : 0.25f;
            m_Flash = Mathf.Max(m_Flash, fire);
            if (paidBurst != null)
                paidBurst.Emit(Mathf.RoundToInt(burstParticles * fire));
            CameraJuice.ShakeAt(mouth.position, paidShake * fire, paidShakeRadius);
            Paid?.Invoke(money);
        }

        /// <summary>The mouth's pull on a player standing with their feet at the given point; zero while the furnace is harmless.</summary>
        public Vector3 SuctionVelocity(Vector3 feet)
        {
            if (!IsSucking)
                return Vector3.zero;
            // Aims from a point 1 m above the feet, roughly the body's middle. Within 0.1 m of the
            // mouth the direction is undefined, so it returns zero.
            Vector3 toMouth = mouth.position - (feet + Vector3.up);
            if (toMouth.sqrMagnitude < 0.01f)
                return Vector3.zero;
            // With the defaults, the pull is 2 m/s at the start and 8 m/s after 4 s. It reaches
            // the 25 m/s cap after about 15.3 s, and a gust peak adds up to 40% on top.
            float speed = Mathf.Min(pullMaxSpeed, pullStartSpeed + pullGrowth * SuctionTime) * (1 + gustPull * Gust);
            return toMouth.normalized * speed;
        }

        /// <summary>
        /// The direction towards the mouth for a player with their feet at the given point, scaled
        /// 0..1 by how hard it pulls and gusts.
        /// </summary>
        public Vector3 BodyPull(Vector3 feet)
        {
            if (!IsSucking)
                return Vector3.zero;
            Vector3 toMouth = mouth.position - (feet + Vector3.up);
            return toMouth.sqrMagnitude < 0.01f
                ? Vector3.zero
                : toMouth.normalized * Mathf.Clamp01(0.25f + 0.75f * Pull + 0.25f * Gust);
        }

        /// <summary>
        /// The pull on a loose thing (a rock piece, a fallen item), not a player: how hard it is
        /// dragged in, and whether it has crossed the mouth and is gone. The pull gives every piece
        /// the same acceleration, so a light one does not outrun a heavy.
        /// </summary>
        public bool PullDebris(Rigidbody body)
        {
            if (!IsSucking)
                return false;
            Vector3 toMouth = mouth.position - body.worldCenterOfMass;
            float distance = toMouth.magnitude;
            // The swallow test comes before the kinematic and range checks, so even a kinematic
            // body inside swallowRadius counts as gone.
            if (distance <= swallowRadius)
                return true;
            if (body.isKinematic || distance > debrisRange)
                return false;
            Vector3 direction = toMouth / distance;
            float acceleration = Mathf.Lerp(debrisPull.x, debrisPull.y, Pull) * (1 + gustPull * Gust);
            // Lift is added to the unit direction without normalising, so the total is slightly
            // above the acceleration. ForceMode.Acceleration ignores mass.
            body.AddForce((direction + Vector3.up * debrisLift) * acceleration, ForceMode.Acceleration);
            body.AddTorque(Vector3.Cross(Vector3.up, direction) * (acceleration * 0.3f), ForceMode.Acceleration);
            return false;
        }

        /// <summary>Every client: someone went in.</summary>
        public void PlayerSwallowed(bool local)
        {
            m_Flash = Mathf.Max(m_Flash, swallowFlash);
            if (paidBurst != null)
                paidBurst.Emit(Mathf.RoundToInt(burstParticles * 1.5f));
            fuelSound.Play(intakeAudio);
            CameraJuice.ShakeAt(mouth.position, swallowShake, swallowShakeRadius);
            var juice = CameraJuice.Local;
            if (local && juice != null)
                juice.Kick(new Vector3(-6, UnityEngine.Random.Range(-3f, 3f), UnityEngine.Random.Range(-6f, 6f)));
        }

        /// <summary>Has the suction swallowed this player, by reaching them or by time?</summary>
        public bool Swallows(Vector3 feet)
        {
            if (!IsSucking)
                return false;
            // Once the suction has lasted swallowAllAfter, every player still out is swallowed,
            // wherever they stand.
            return SuctionTime >= swallowAllAfter || Vector3.Distance(mouth.position, feet + Vector3.up) <= swallowRadius;
        }
    }
}
