/*
 * The server alone, and only once the object is spawned, reacts to collisions. It turns the impact
 * speed into a one-byte loudness and sends it to every peer, and each peer plays a variation on
 * its own source. A cooldown limits how often one body knocks.
 */
using Unity.Netcode;
using UnityEngine;

namespace WeldeRia.Audio
{
    /// <summary>
    /// The body knocks when it hits something: the server hears the contact and tells every
    /// peer, with a loudness that follows the impact speed.
    /// </summary>
    public class NetworkImpactSound : NetworkBehaviour
    {
        [SerializeField] SoundSet hits = new SoundSet();
        [SerializeField] AudioSource source;
        [Tooltip("Relative speed below which a contact makes no sound, m/s.")]
        [SerializeField] float minSpeed = 1.2f;
        [Tooltip("Relative speed at which the knock is at full volume, m/s.")]
        [SerializeField] float fullSpeed = 6f;
        [Tooltip("Shortest time between two knocks of this body, seconds.")]
        [SerializeField] float cooldown = 0.25f;

        float m_NextHit;

        void OnCollisionEnter(Collision collision)
        {
            if (!IsSpawned || !IsServer || Time.time < m_NextHit)
                return;

            float speed = collision.relativeVelocity.magnitude;
            if (speed < minSpeed)
                return;

            // The cooldown starts only when a knock is sent, so soft contacts do not delay the
            // next one.
            m_NextHit = Time.time + cooldown;
            float loudness = Mathf.InverseLerp(minSpeed, fullSpeed, speed);
            // With the range 1.2..6 m/s, a 3.6 m/s hit gives loudness 0.5, so 0.625 × 255 sends
            // 159. The faintest audible knock is 25%, which sends 64.
            HitRpc((byte)Mathf.RoundToInt(Mathf.Lerp(0.25f, 1f, loudness) * 255f));
        }

        /// <summary>
        /// The message is unreliable, so a lost knock is simply not heard. Everyone includes the
        /// sending server itself.
        /// </summary>
        [Rpc(SendTo.Everyone, Delivery = RpcDelivery.Unreliable)]
        void HitRpc(byte loudness)
        {
            hits.Play(source, loudness / 255f);
        }
    }
}
