using WeldeRia.UI;
using Unity.Netcode;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// Notices when the connection has gone quiet.
    ///
    /// While a client is playing, the server's counter moves once a second; silence here means
    /// nothing has come back from the host. The RTT and the connected flag are logged alongside.
    ///
    /// After a while without anything from the host, the client leaves the session itself.
    /// </summary>
    public class ConnectionWatchdog : NetworkBehaviour
    {
        [Tooltip("Seconds between two ticks of the server's counter.")]
        [SerializeField] float beatInterval = 1f;

        [Tooltip("Seconds without a tick before the player is told and the log gets a line.")]
        [SerializeField] float warnAfter = 5f;

        [Tooltip("Seconds without a tick before the client leaves the session.")]
        [SerializeField] float leaveAfter = 20f;

        [SerializeField] SessionMenu sessionMenu;

        /// <summary>
        /// Only the server writes this; clients see its changes.
        /// </summary>
        readonly NetworkVariable<int> m_Beat = new NetworkVariable<int>(0);

        float m_NextBeat;
        float m_LastHeard;
        float m_NextNotice;
        bool m_Warned;
        bool m_Left;

        float Silence => Time.realtimeSinceStartup - m_LastHeard;

        public override void OnNetworkSpawn()
        {
            m_LastHeard = Time.realtimeSinceStartup;
            // Zero makes the server tick on its first Update.
            m_NextBeat = 0f;
            m_Warned = false;
            m_Left = false;
            if (!IsServer)
            {
                // Only clients listen. The server never checks for silence, because it returns
                // before that point in Update.
                m_Beat.OnValueChanged += OnBeat;
            }
        }

        public override void OnNetworkDespawn()
        {
            // Removing a handler that was never added does nothing, so the server can run this
            // too.
            m_Beat.OnValueChanged -= OnBeat;
        }

        void OnBeat(int previous, int current)
        {
            if (m_Warned)
            {
                Debug.Log($"[Connection] The host is heard again after {Silence:0.0} s of silence.");
            }

            // Any change counts as hearing the host; the value itself is ignored.
            m_LastHeard = Time.realtimeSinceStartup;
            m_Warned = false;
        }

        void Update()
        {
            if (!IsSpawned)
            {
                return;
            }

            // Real time, not Time.time, so a time scale of zero does not stop the counter.
            if (IsServer)
            {
                if (Time.realtimeSinceStartup < m_NextBeat)
                {
                    return;
                }

                m_NextBeat = Time.realtimeSinceStartup + beatInterval;
                m_Beat.Value++;
                return;
            }

            // Set once LeaveLostHost has been called, so it is not called again until the next
            // spawn.
            if (m_Left)
            {
                return;
            }

            float silence = Silence;
            if (silence < warnAfter)
            {
                return;
            }

            // Logged once per silence; OnBeat clears the flag when the host is heard again.
            if (!m_Warned)
            {
                m_Warned = true;
                m_NextNotice = 0f; // The first on-screen notice is due now, not in a second.
                Debug.LogWarning($"[Connection] Nothing from the host for {silence:0.0} s; RTT {Rtt()} ms, still connected: {NetworkManager.IsConnectedClient}.");
            }

            // Leaving is checked before the notice, so the countdown never shows zero.
            if (silence >= leaveAfter)
            {
                m_Left = true;
                Debug.LogWarning($"[Connection] Nothing from the host for {silence:0.0} s: leaving the session.");
                if (sessionMenu != null)
                {
                    sessionMenu.LeaveLostHost();
                }

                return;
            }

            // The notice is shown at most once a second, in unscaled time.
            if (Time.unscaledTime < m_NextNotice)
            {
                return;
            }

            m_NextNotice = Time.unscaledTime + 1f;
            // Rounded up: 20 − 7.3 shows 13.
            HudNotice.Show($"Нет связи с хостом. Выход в меню через {Mathf.CeilToInt(leaveAfter - silence)} с");
        }

        ulong Rtt()
        {
            NetworkTransport transport = NetworkManager.NetworkConfig.NetworkTransport;
            // Without a transport the RTT is reported as 0.
            return transport != null ? transport.GetCurrentRtt(NetworkManager.ServerClientId) : 0UL;
        }
    }
}
