// Stand-in for Netcode's NetworkObject (Unity.Netcode): spawns and despawns its NetworkBehaviours on the host; keeps owner and id.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        [NonSerialized] private NetworkManager m_Manager;
        [NonSerialized] private readonly List<NetworkBehaviour> m_Behaviours = new List<NetworkBehaviour>();
        /// Set once spawned at run time: such an object is no scene object for a later StartHost.
        [NonSerialized] internal bool m_SpawnedAtRunTime;

        [field: NonSerialized] public bool IsSpawned { get; private set; }
        [field: NonSerialized] public ulong NetworkObjectId { get; private set; }
        [field: NonSerialized] public ulong OwnerClientId { get; private set; }
        /// True for an object that came with the scene and was spawned by StartHost.
        [field: NonSerialized] public bool InScenePlaced { get; private set; }
        [field: NonSerialized] public bool IsPlayerObject { get; private set; }

        public NetworkManager NetworkManager => m_Manager != null ? m_Manager : NetworkManager.Singleton;

        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        /// Spawns the object on the network, owned by the server.
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
                throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects.");
            if (!manager.IsServer)
                throw new InvalidOperationException("Only the server can spawn NetworkObjects.");
            if (IsSpawned)
                throw new InvalidOperationException($"{name} is already spawned.");
            SpawnInternal(NetworkManager.ServerClientId, false, false);
        }

        /// Despawns the object; with destroy, the object is destroyed at the end of the frame.
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                Debug.LogError($"[Netcode] {name} is not spawned.");
                return;
            }
            if (!NetworkManager.IsServer)
                throw new InvalidOperationException("Only the server can despawn NetworkObjects.");
            DespawnInternal(destroy);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!IsSpawned)
                throw new InvalidOperationException($"{name} is not spawned.");
            if (!NetworkManager.IsServer)
                throw new InvalidOperationException("Only the server can change ownership.");
            OwnerClientId = newOwnerClientId;
        }

        /// Gives the object back to the server.
        public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);

        internal void SpawnInternal(ulong owner, bool sceneObject, bool playerObject)
        {
            m_Manager = NetworkManager.Singleton;
            NetworkObjectId = m_Manager.NextObjectId();
            OwnerClientId = owner;
            InScenePlaced = sceneObject;
            IsPlayerObject = playerObject;
            m_SpawnedAtRunTime |= !sceneObject;
            IsSpawned = true;
            m_Manager.Added(this);

            // The behaviours on this object and its children that belong to no nearer NetworkObject.
            m_Behaviours.Clear();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour.FindNetworkObject() == this)
                    m_Behaviours.Add(behaviour);
            }
            foreach (NetworkBehaviour behaviour in m_Behaviours.ToArray())
            {
                if (IsSpawned && behaviour != null)
                    behaviour.Spawned();
            }
        }

        internal void DespawnInternal(bool destroy)
        {
            NetworkManager manager = NetworkManager;
            IsSpawned = false;
            if (manager != null)
                manager.Removed(this);
            foreach (NetworkBehaviour behaviour in m_Behaviours.ToArray())
                behaviour.Despawned();
            m_Behaviours.Clear();
            IsPlayerObject = false;
            if (destroy)
                Destroy(gameObject);
        }

        // A spawned object that is destroyed is despawned first, as Netcode does on the server.
        private void OnDestroy()
        {
            if (IsSpawned)
                DespawnInternal(false);
        }

        internal override void Detached()
        {
            if (IsSpawned)
                DespawnInternal(false);
        }
    }
}
