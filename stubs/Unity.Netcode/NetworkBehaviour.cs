// Stand-in for Netcode's NetworkBehaviour (Unity.Netcode): network state on the host; gets OnNetworkSpawn/Despawn from its NetworkObject.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_VariableFields = new Dictionary<Type, FieldInfo[]>();

        [NonSerialized] private NetworkObject m_NetworkObject;

        public NetworkManager NetworkManager => NetworkManager.Singleton;

        /// The NetworkObject on this object or the nearest parent.
        public NetworkObject NetworkObject => FindNetworkObject();

        /// False again while OnNetworkDespawn runs, as in Netcode.
        [field: NonSerialized] public bool IsSpawned { get; private set; }

        public bool IsServer => Listening && NetworkManager.IsServer;
        public bool IsOwner => Listening && HasNetworkObject && m_NetworkObject.IsOwner;
        public ulong OwnerClientId => HasNetworkObject ? m_NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => HasNetworkObject ? m_NetworkObject.NetworkObjectId : 0;

        private bool Listening => NetworkManager != null && NetworkManager.IsListening;
        private bool HasNetworkObject => FindNetworkObject() != null;

        public virtual void OnNetworkSpawn() { }

        public virtual void OnNetworkDespawn() { }

        /// <summary>
        /// This stub's OnDestroy does nothing, unlike Netcode's, which cleans up the behaviour's
        /// network state. An override that skips base.OnDestroy therefore loses nothing here.
        /// </summary>
        public virtual void OnDestroy() { }

        internal NetworkObject FindNetworkObject()
        {
            if (m_NetworkObject == null)
                m_NetworkObject = GetComponentInParent<NetworkObject>(true);
            return m_NetworkObject;
        }

        internal void Spawned()
        {
            foreach (NetworkVariableBase variable in Variables())
                variable.m_Behaviour = this;
            IsSpawned = true;
            try
            {
                OnNetworkSpawn();
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
        }

        internal void Despawned()
        {
            IsSpawned = false;
            try
            {
                OnNetworkDespawn();
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
        }

        /// The network variables and lists in this behaviour's fields, which Netcode finds the same way.
        private IEnumerable<NetworkVariableBase> Variables()
        {
            Type type = GetType();
            if (!s_VariableFields.TryGetValue(type, out FieldInfo[] fields))
            {
                var found = new List<FieldInfo>();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(flags))
                    {
                        if (typeof(NetworkVariableBase).IsAssignableFrom(field.FieldType))
                            found.Add(field);
                    }
                }
                fields = found.ToArray();
                s_VariableFields[type] = fields;
            }
            foreach (FieldInfo field in fields)
            {
                if (field.GetValue(this) is NetworkVariableBase variable)
                    yield return variable;
            }
        }
    }
}
