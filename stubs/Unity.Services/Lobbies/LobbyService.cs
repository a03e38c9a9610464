// Stand-in for Unity Lobby (Unity.Services.Lobbies), offline: each session has a lobby with the
// session's id, so this player's memberships are the sessions this machine is in; removing the
// player from one leaves that session.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;

namespace Unity.Services.Lobbies
{
    /// The error the lobby service fails with.
    public class LobbyServiceException : Exception
    {
        public LobbyServiceException(string message) : base(message) { }
    }

    public sealed class LobbyService
    {
        public static LobbyService Instance { get; } = new LobbyService();

        /// The ids of the lobbies this player is in.
        public Task<List<string>> GetJoinedLobbiesAsync()
        {
            if (!AuthenticationService.Instance.IsSignedIn)
                return Task.FromException<List<string>>(new LobbyServiceException("The player is not signed in."));
            return Task.FromResult(new List<string>(MultiplayerService.Instance.Sessions.Keys));
        }

        public Task RemovePlayerAsync(string lobbyId, string playerId)
        {
            if (!AuthenticationService.Instance.IsSignedIn)
                return Task.FromException(new LobbyServiceException("The player is not signed in."));
            if (lobbyId == null || !MultiplayerService.Instance.Sessions.TryGetValue(lobbyId, out ISession session))
                return Task.FromException(new LobbyServiceException("Lobby not found: " + lobbyId + "."));
            // This player is the only member a lobby here can have.
            if (playerId != AuthenticationService.Instance.PlayerId)
                return Task.FromException(new LobbyServiceException("Player " + playerId + " is not in the lobby " + lobbyId + "."));
            MultiplayerService.Instance.Leave((Session)session);
            return Task.CompletedTask;
        }
    }
}
