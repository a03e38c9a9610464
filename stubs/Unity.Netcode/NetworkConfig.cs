// Stand-in for Netcode's NetworkConfig, NetworkPrefabs and NetworkTransport (Unity.Netcode): player prefab, prefabs, an RTT of 0.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    [Serializable]
    public class NetworkConfig
    {
        /// Spawned for each client that connects, as its player object.
        public GameObject PlayerPrefab;

        public NetworkPrefabs Prefabs = new NetworkPrefabs();

        /// May stay empty: nothing here needs a transport.
        public NetworkTransport NetworkTransport;
    }

    [Serializable]
    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    [Serializable]
    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> m_Prefabs = new List<NetworkPrefab>();

        public IReadOnlyList<NetworkPrefab> Prefabs => m_Prefabs;

        /// Registers a prefab; false when it has no NetworkObject or is already there.
        public bool Add(NetworkPrefab prefab)
        {
            if (prefab == null || prefab.Prefab == null || prefab.Prefab.GetComponent<NetworkObject>() == null)
            {
                Debug.LogError("[Netcode] A network prefab needs a NetworkObject on its root.");
                return false;
            }
            foreach (NetworkPrefab known in m_Prefabs)
            {
                if (known.Prefab == prefab.Prefab)
                    return false;
            }
            m_Prefabs.Add(prefab);
            return true;
        }
    }

    /// The transport sends nothing: all clients are on this machine, the host's own client only.
    public class NetworkTransport : MonoBehaviour
    {
        /// Round-trip time in milliseconds; the host's own client is on this machine.
        public virtual ulong GetCurrentRtt(ulong clientId) => 0;
    }
}
