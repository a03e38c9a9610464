// Stand-in for Netcode's NetworkManager (Unity.Netcode): one machine that is the host; StartHost spawns, Shutdown despawns.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        /// The server's own client: the host's.
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public event Action OnClientStarted;
        /// Raised with true when the stopped client was the host's.
        public event Action<bool> OnClientStopped;
        /// No other client ever connects, so nothing raises it here.
        public event Action<ulong> OnClientDisconnectCallback;

        [NonSerialized] private readonly Dictionary<ulong, NetworkClient> m_Clients = new Dictionary<ulong, NetworkClient>();
        /// The spawned objects in the order they spawned.
        [NonSerialized] private readonly List<NetworkObject> m_Spawned = new List<NetworkObject>();
        [NonSerialized] private ulong m_NextObjectId = 1;
        [NonSerialized] private double m_StartTime;

        [field: NonSerialized] public bool IsServer { get; private set; }
        [field: NonSerialized] public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        [field: NonSerialized] public bool IsListening { get; private set; }
        public bool IsConnectedClient => IsListening && IsClient;
        [field: NonSerialized] public bool ShutdownInProgress { get; private set; }

        /// This machine's client: the host's, 0.
        public ulong LocalClientId => ServerClientId;

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => m_Clients;
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        /// Seconds since the host started, on the engine clock.
        public NetworkTime ServerTime => new NetworkTime(IsListening ? Time.time - m_StartTime : 0.0);

        private void Awake()
        {
            if (Singleton == null)
                Singleton = this;
        }

        private void OnEnable()
        {
            if (Singleton == null)
                Singleton = this;
        }

        private void OnDestroy()
        {
            if (IsListening)
                Shutdown();
            if (Singleton == this)
                Singleton = null;
        }

        /// Registers a prefab that may be spawned at run time.
        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        /// Starts the server with this machine as its client 0.
        public bool StartHost()
        {
            if (IsListening || ShutdownInProgress)
            {
                Debug.LogWarning("[Netcode] Cannot start the host: it is already running.");
                return false;
            }
            IsServer = true;
            IsClient = true;
            IsListening = true;
            m_StartTime = Time.time;
            var host = new NetworkClient();
            m_Clients[ServerClientId] = host;

            // The objects placed in the scene come first: active ones, never spawned at run time.
            foreach (NetworkObject placed in FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
            {
                if (!placed.IsSpawned && !placed.m_SpawnedAtRunTime)
                    placed.SpawnInternal(ServerClientId, true, false);
            }

            if (NetworkConfig.PlayerPrefab != null)
            {
                GameObject player = Instantiate(NetworkConfig.PlayerPrefab);
                NetworkObject playerObject = player.GetComponent<NetworkObject>();
                if (playerObject == null)
                    Debug.LogError("[Netcode] The player prefab has no NetworkObject.");
                else
                    playerObject.SpawnInternal(ServerClientId, false, true);
            }

            OnClientStarted?.Invoke();
            return true;
        }

        /// Despawns everything (run-time spawns are destroyed, placed ones stay) and stops.
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening || ShutdownInProgress)
                return;
            ShutdownInProgress = true;
            bool wasHost = IsServer;
            try
            {
                // Last spawned first; a despawn handler may despawn or spawn others meanwhile.
                while (m_Spawned.Count > 0)
                {
                    NetworkObject spawned = m_Spawned[m_Spawned.Count - 1];
                    spawned.DespawnInternal(!spawned.InScenePlaced);
                }
            }
            finally
            {
                m_Spawned.Clear();
                SpawnManager.SpawnedObjects.Clear();
                m_Clients.Clear();
                IsListening = false;
                IsServer = false;
                IsClient = false;
                ShutdownInProgress = false;
            }
            OnClientStopped?.Invoke(wasHost);
        }

        internal ulong NextObjectId() => m_NextObjectId++;

        internal void Added(NetworkObject spawned)
        {
            m_Spawned.Add(spawned);
            SpawnManager.SpawnedObjects[spawned.NetworkObjectId] = spawned;
            if (spawned.IsPlayerObject && m_Clients.TryGetValue(spawned.OwnerClientId, out NetworkClient client))
                client.PlayerObject = spawned;
        }

        internal void Removed(NetworkObject despawned)
        {
            m_Spawned.Remove(despawned);
            SpawnManager.SpawnedObjects.Remove(despawned.NetworkObjectId);
            foreach (NetworkClient client in m_Clients.Values)
            {
                if (ReferenceEquals(client.PlayerObject, despawned))
                    client.PlayerObject = null;
            }
        }
    }

    /// The spawned objects by their id.
    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    /// A connected client and its player object.
    public class NetworkClient
    {
        public NetworkObject PlayerObject;
    }

    /// A point on the network clock.
    public struct NetworkTime
    {
        private readonly double m_Time;

        public NetworkTime(double time)
        {
            m_Time = time;
        }

        /// Seconds since the server started.
        public double Time => m_Time;
    }
}
