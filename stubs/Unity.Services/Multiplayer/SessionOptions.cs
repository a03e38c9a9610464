// Stand-in for the session options of Unity Multiplayer Services (Unity.Services.Multiplayer):
// they keep what is set; CreateSessionAsync reads whether the relay network was asked for.
namespace Unity.Services.Multiplayer
{
    public enum RelayProtocol
    {
        DTLS
    }

    public class NetworkOptions
    {
        public RelayProtocol RelayProtocol { get; set; }
    }

    /// What create and join options share.
    public abstract class BaseSessionOptions
    {
    }

    public class SessionOptions : BaseSessionOptions
    {
        public int MaxPlayers { get; set; }

        internal bool m_RelayNetwork;
    }

    public class JoinSessionOptions : BaseSessionOptions
    {
    }

    public static class SessionOptionsExtensions
    {
        /// The session's players connect through Netcode over the relay; the host is started on create.
        public static SessionOptions WithRelayNetwork(this SessionOptions options)
        {
            options.m_RelayNetwork = true;
            return options;
        }

        public static T WithNetworkOptions<T>(this T options, NetworkOptions networkOptions) where T : BaseSessionOptions
        {
            return options;
        }
    }
}
