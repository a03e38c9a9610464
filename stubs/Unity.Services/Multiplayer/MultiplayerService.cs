// Stand-in for Unity Multiplayer Services sessions (Unity.Services.Multiplayer), offline: create
// makes a session with a fresh code and id and, with the relay network, starts the Netcode host,
// as the real SDK does; join by code reaches no session and fails with the service's "not found";
// leaving shuts the host down and drops the session.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Services.Authentication;

namespace Unity.Services.Multiplayer
{
    public interface ISession
    {
        string Id { get; }
        string Code { get; }
        Task LeaveAsync();
    }

    /// The error the sessions service fails with.
    public class SessionException : Exception
    {
        public SessionException(string message) : base(message) { }
    }

    public sealed class MultiplayerService
    {
        const string CodeCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        const int CodeLength = 6;

        public static MultiplayerService Instance { get; } = new MultiplayerService();

        readonly Dictionary<string, ISession> m_Sessions = new Dictionary<string, ISession>();

        /// The sessions this player is in, by id.
        public IReadOnlyDictionary<string, ISession> Sessions => m_Sessions;

        public Task<ISession> CreateSessionAsync(SessionOptions options)
        {
            if (!AuthenticationService.Instance.IsSignedIn)
                return Task.FromException<ISession>(new SessionException("The player is not signed in."));
            if (options == null || options.MaxPlayers < 1)
                return Task.FromException<ISession>(new SessionException("MaxPlayers must be at least 1."));

            NetworkManager host = null;
            if (options.m_RelayNetwork)
            {
                host = NetworkManager.Singleton;
                if (host == null)
                    return Task.FromException<ISession>(new SessionException("No NetworkManager to start the session's network."));
                if (!host.StartHost())
                    return Task.FromException<ISession>(new SessionException("The Netcode host could not be started."));
            }

            var session = new Session(this, Guid.NewGuid().ToString(), NewCode(), host);
            m_Sessions.Add(session.Id, session);
            return Task.FromResult<ISession>(session);
        }

        public Task<ISession> JoinSessionByCodeAsync(string code, JoinSessionOptions options)
        {
            if (!AuthenticationService.Instance.IsSignedIn)
                return Task.FromException<ISession>(new SessionException("The player is not signed in."));
            // Offline no other machine's session can be reached.
            return Task.FromException<ISession>(new SessionException("Session not found: no session has the code " + code + "."));
        }

        /// Leaves a session: its host is shut down if it still runs, and the session is dropped.
        internal void Leave(Session session)
        {
            m_Sessions.Remove(session.Id);
            NetworkManager host = session.m_Host;
            session.m_Host = null;
            if (host != null && host == NetworkManager.Singleton && host.IsListening)
                host.Shutdown();
        }

        string NewCode()
        {
            while (true)
            {
                string code = new string(System.Random.Shared.GetItems(CodeCharacters.AsSpan(), CodeLength));
                bool taken = false;
                foreach (ISession s in m_Sessions.Values)
                    taken |= s.Code == code;
                if (!taken)
                    return code;
            }
        }
    }

    sealed class Session : ISession
    {
        readonly MultiplayerService m_Service;
        /// The NetworkManager this session started as host; null once left or without a network.
        internal NetworkManager m_Host;

        public string Id { get; }
        public string Code { get; }

        internal Session(MultiplayerService service, string id, string code, NetworkManager host)
        {
            m_Service = service;
            Id = id;
            Code = code;
            m_Host = host;
        }

        /// Leaving a session already left does nothing.
        public Task LeaveAsync()
        {
            if (m_Service.Sessions.ContainsKey(Id))
                m_Service.Leave(this);
            return Task.CompletedTask;
        }
    }
}
