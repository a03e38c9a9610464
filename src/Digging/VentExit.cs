using WeldeRia.Audio;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// The vent grate by the cart.  Whoever uses it asks to escape; the grate
    /// tells who of the survivors is within gatherRadius of it and sounds when
    /// someone got out.
    /// </summary>
    public class VentExit : MonoBehaviour
    {
        /// <summary>
        /// Set by the last grate to wake; other code reaches the grate through this.
        /// </summary>
        public static VentExit Instance { get; private set; }

        [Tooltip("Everyone still in the game has to be within this distance of the grate for it to let them out.")]
        [SerializeField] private float gatherRadius = 8f;
        [Tooltip("The grate clangs shut behind whoever got out.")]
        [SerializeField] private SoundSet escapeSound = new SoundSet();
        [Tooltip("3D source at the grate.")]
        [SerializeField] private AudioSource ventAudio;

        void Awake() { Instance = this; }
        /// <summary>
        /// Clears only its own registration, so destroying an older grate never blanks a newer one.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Someone used the grate.</summary>
        public void Use(CoopPlayer player)
        {
            player.RequestEscape();
        }

        /// <param name="feet">Where the player's feet are.</param>
        public bool IsNear(Vector3 feet) =>
            Vector3.Distance(feet + Vector3.up, transform.position) <= gatherRadius;

        /// <summary>How many spawned survivors are not at the grate yet.</summary>
        public int MissingPlayers()
        {
            int missing = 0;
            foreach (CoopPlayer other in CoopPlayer.All)
            {
                // Only spawned survivors who are not swallowed count, so a swallowed one never
                // keeps the others waiting. Distance is measured from one unit above the feet.
                if (other.IsSpawned && !other.IsSwallowed &&
                    !IsNear(other.transform.position)) missing++;
            }
            return missing;
        }

        /// <summary>The mine heard the player leave.</summary>
        public void PlayerEscaped()
        {
            escapeSound.Play(ventAudio, 1f);
        }
    }
}
