using System.Collections.Generic;
using WeldeRia.Audio;
using WeldeRia.Elevator;
using UnityEngine;
using Unity.Netcode;

namespace WeldeRia.Digging
{
    /// <summary>
    /// A filled unit of a pile: one rock. It lies in the chamber where it was
    /// thrown until a collector carries it home; once a bucket takes it, it
    /// ceases to exist.
    ///
    /// Networking: it is a server object. Flying into a bucket it follows a
    /// scripted arc with its collider off, so nothing can knock it loose
    /// mid-flight.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class ResourcePiece : NetworkBehaviour
    {
        [SerializeField] private RockType rock;

        [Tooltip("Server despawns the piece if it falls below this height.")]
        [SerializeField] private float killHeight = -30f;

        [Header("Flying into a bucket")]
        [Tooltip("Seconds of flight for a piece right next to the bucket.")]
        [SerializeField] private float flyBaseTime = 0.45f;
        [Tooltip("Extra seconds of flight per metre of distance.")]
        [SerializeField] private float flyTimePerMetre = 0.16f;
        [Tooltip("How high the piece hops off the ground at the start of its arc (min, max).")]
        [SerializeField] private Vector2 liftRange = new Vector2(0.35f, 0.9f);
        [Tooltip("How far the arc swings sideways, as a share of the distance.")]
        [SerializeField] private float sideSwing = 0.3f;
        [Tooltip("Height above the bucket from which the piece falls into it.")]
        [SerializeField] private float dropHeight = 0.45f;
        [SerializeField] private float tumbleSpeed = 540f;   // degrees per second

        private Rigidbody m_Body;
        private Collider m_Collider;

        private IPieceCollector m_Collector;

        private bool m_Flying;
        private float m_Delay;
        private float m_FlyTime;
        private float m_Duration;
        private Vector3 m_Start;
        private Vector3 m_LiftOffset;
        private Vector3 m_TumbleAxis;

        /// <summary>Every piece in the world. Collectors poll this instead of
        /// running a physics scan.</summary>
        public static readonly List<ResourcePiece> All = new List<ResourcePiece>();

        /// <summary>The rock the piece is; the collectors sort it by this.</summary>
        public RockType Rock => rock;

        /// <summary>True once a collector has claimed it; other collectors
        /// leave it alone.</summary>
        public bool IsBeingCollected => m_Collector != null;

        private void Awake()
        {
            m_Body     = GetComponent<Rigidbody>();
            m_Collider = GetComponent<Collider>();
        }

        public override void OnNetworkSpawn()
        {
            // Added on every peer the piece spawns on, not only the server, so clients can poll
            // the list too.
            All.Add(this);
        }

        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            // Only the server holds claims. If the piece goes while still claimed, the collector
            // gets its slot back here.
            if (IsServer) Release(false);
        }

        /// <summary>Server: sets the throw.</summary>
        public void Launch(Vector3 velocity, Vector3 angularVelocity)
        {
            m_Body.linearVelocity = velocity;
            m_Body.angularVelocity = angularVelocity;
        }

        /// <summary>
        /// Server: the collector has chosen this piece. It carries it into
        /// the bucket on its own timing, so the grab reads as a grab rather
        /// than the piece vanishing into the bucket.
        /// </summary>
        public void FlyTo(IPieceCollector collector, float delay)
        {
            m_Collector = collector;
            m_Delay = delay;
            m_Flying = false;
        }

        private void FixedUpdate()
        {
            // Flight, the kill floor and collection run on the server only; clients do nothing
            // here.
            if (!IsSpawned || !IsServer) return;

            if (transform.position.y < killHeight)
            {
                Release(false);
                // The claim is returned before the despawn, so OnNetworkDespawn finds none and
                // releases nothing twice.
                NetworkObject.Despawn(true);
                return;
            }

            // The furnace soaks up loose rock. Done after the kill floor: a
            // piece the floor has taken counts as lost. Before the collector
            // check, which returns early.
            var furnace = MegaFurnace.Instance;
            if (furnace != null && furnace.PullDebris(m_Body))
            {
                Release(false);
                NetworkObject.Despawn(true);
                return;
            }

            // The shift may shake the piece.
            var shift = ShiftManager.Instance;
            if (shift != null) shift.Rattle(m_Body);

            if (m_Collector == null) return;     // lying around; physics handles it

            // A collector that has despawned can no longer take the piece:
            // free it to be scooped instead.
            if (!m_Collector.IsSpawned)
            {
                // Cleared before Release so CancelIncomingPiece is never called on a collector
                // that has already despawned.
                m_Collector = null;
                Release(true);
                return;
            }

            if (!m_Flying)
            {
                m_Delay -= Time.fixedDeltaTime;
                // A delay of zero or less takes off on the first tick after the claim.
                if (m_Delay > 0f) return;
                TakeOff();
            }

            m_FlyTime += Time.fixedDeltaTime;
            // m_Duration is at least flyBaseTime, so it stays above zero as long as that does.
            float t = Mathf.Clamp01(m_FlyTime / m_Duration);

            // Ease in, so it leaves the ground slowly and picks up speed.
            float eased = t * t * (1.6f - 0.6f * t);

            // It lifts off, arcs toward the bucket, then falls the last bit
            // in. The hop and the sideways swing are this piece's own.
            Vector3 target = m_Collector.BucketPoint;
            // Cubic Bézier from m_Start through apex and above to target. The bucket point is read
            // every tick, so a moving bucket is followed; only the start and the hop are fixed.
            // eased is 0 at t = 0, 0.325 at t = 0.5 and 1 at t = 1.
            Vector3 apex   = m_Start + m_LiftOffset;
            Vector3 above  = target + Vector3.up * dropHeight;
            float u = 1f - eased;
            transform.position = u * u * u * m_Start
                               + 3f * u * u * eased * apex
                               + 3f * u * eased * eased * above
                               + eased * eased * eased * target;

            // And it tumbles as it goes, spinning down: it is arriving, not
            // being flung.
            transform.Rotate(m_TumbleAxis, tumbleSpeed * (1f - 0.5f * t) * Time.fixedDeltaTime, Space.World);

            // t is clamped, so the last tick lands exactly on the bucket point.
            if (t < 1f) return;

            // Arrived: the bucket takes it, and it stops existing. The claim is
            // cleared first so the despawn does not cancel it.
            var collector = m_Collector;
            m_Collector = null;
            // If the bucket refuses the piece, its claim is already cleared, so Release(true) only
            // restores physics and drops it where it is.
            if (collector.ReceivePiece(this)) NetworkObject.Despawn(true);
            else Release(true);
        }

        /// <summary>Server: starts the arc into the bucket.</summary>
        private void TakeOff()
        {
            m_Flying = true;
            m_FlyTime = 0f;
            m_Start = transform.position;

            // Kinematic, with the collider off: nothing may shove a piece that
            // has its own arc to fly.
            m_Body.isKinematic = true;
            m_Collider.enabled = false;

            Vector3 toTarget = m_Collector.BucketPoint - m_Start;
            float distance = toTarget.magnitude;
            // Example: 5 m from the bucket gives 0.45 + 0.16 × 5 = 1.25 s of flight.
            m_Duration = flyBaseTime + flyTimePerMetre * distance;

            // One hop off the ground and one sideways swing, picked once: the
            // arc over the whole flight is a curve between those two and the
            // landing, so it does not wobble in flight.
            Vector3 side = Vector3.Cross(Vector3.up, toTarget);
            // The cross product vanishes when the bucket is straight above or below; any
            // horizontal axis then serves.
            side = side.sqrMagnitude > 1e-4f ? side.normalized : Vector3.right;
            // The swing scales with distance: 5 m and sideSwing 0.3 give up to ±1.5 m sideways.
            m_LiftOffset = Vector3.up * Random.Range(liftRange.x, liftRange.y)
                         + side * (Random.Range(-sideSwing, sideSwing) * distance);

            m_TumbleAxis = Random.onUnitSphere;
        }

        /// <summary>
        /// Back to free physics, wherever the flight had got. \p restorePhysics
        /// is false when the piece is being removed anyway.
        /// </summary>
        private void Release(bool restorePhysics)
        {
            // Hand the collector its slot back, so it does not wait for a piece
            // that will never arrive.
            if (m_Collector != null)
            {
                m_Collector.CancelIncomingPiece();
                m_Collector = null;
            }

            // Physics is only restored if TakeOff turned it off; a piece still waiting out its
            // delay was never made kinematic.
            if (!restorePhysics || !m_Flying) return;

            m_Flying = false;
            m_Body.isKinematic = false;
            m_Collider.enabled = true;
        }
    }
}
