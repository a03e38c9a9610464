// Stand-in for Netcode's NetworkVariable (Unity.Netcode): keeps its value and raises OnValueChanged on the machine that writes it.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission
    {
        Everyone
    }

    public enum NetworkVariableWritePermission
    {
        Server,
        Owner
    }

    /// What network variables and lists share: permissions and the behaviour that holds them.
    public abstract class NetworkVariableBase
    {
        public readonly NetworkVariableWritePermission WritePerm;

        /// Set when the holding behaviour spawns.
        internal NetworkBehaviour m_Behaviour;

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        {
            WritePerm = writePerm;
        }

        /// Whether this machine, client 0, may write now: always before spawning or outside a session.
        internal bool CanWrite()
        {
            if (m_Behaviour == null || !m_Behaviour.IsSpawned)
                return true;
            NetworkManager manager = m_Behaviour.NetworkManager;
            if (manager == null || !manager.IsListening || manager.ShutdownInProgress)
                return true;
            ulong local = manager.LocalClientId;
            bool allowed = WritePerm == NetworkVariableWritePermission.Server
                ? local == NetworkManager.ServerClientId
                : local == m_Behaviour.OwnerClientId;
            if (!allowed)
                Debug.LogError($"[Netcode] Client {local} may not write a {WritePerm}-written variable of {m_Behaviour.name}.");
            return allowed;
        }
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        /// Raised on the writer's machine when a write changes the value.
        public OnValueChangedDelegate OnValueChanged;

        private T m_Value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm)
        {
            m_Value = value;
        }

        public T Value
        {
            get => m_Value;
            set
            {
                if (!CanWrite() || EqualityComparer<T>.Default.Equals(m_Value, value))
                    return;
                T previous = m_Value;
                m_Value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }
}
