// Stand-in for Netcode's NetworkList (Unity.Netcode): keeps its items and raises OnListChanged on the machine that changes it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Netcode
{
    /// <summary>
    /// Netcode's NetworkListEvent also carries the Index of the change, but this stub's has none,
    /// so handlers here cannot tell which slot changed.
    /// </summary>
    public struct NetworkListEvent<T>
    {
        public enum EventType : byte
        {
            Add,
            RemoveAt,
            Value,
            Clear
        }

        public EventType Type;
        public T Value;
        public T PreviousValue;
    }

    /// <summary>
    /// Unlike Netcode's NetworkList, this stub has no Insert or Remove(T). Only Add, RemoveAt,
    /// Clear and the indexer setter write.
    /// </summary>
    public class NetworkList<T> : NetworkVariableBase, IEnumerable<T> where T : unmanaged, IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);

        public event OnListChangedDelegate OnListChanged;

        private readonly List<T> m_List = new List<T>();

        public NetworkList()
            : base(NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server)
        {
        }

        public int Count => m_List.Count;

        public T this[int index]
        {
            get => m_List[index];
            set
            {
                if (!CanWrite())
                    return;
                T previous = m_List[index];
                m_List[index] = value;
                if (!previous.Equals(value))
                    Raise(NetworkListEvent<T>.EventType.Value, value, previous);
            }
        }

        public void Add(T item)
        {
            if (!CanWrite())
                return;
            m_List.Add(item);
            Raise(NetworkListEvent<T>.EventType.Add, item);
        }

        public void RemoveAt(int index)
        {
            if (!CanWrite())
                return;
            T removed = m_List[index];
            m_List.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.RemoveAt, removed);
        }

        public void Clear()
        {
            if (!CanWrite())
                return;
            m_List.Clear();
            Raise(NetworkListEvent<T>.EventType.Clear, default);
        }

        public bool Contains(T item) => m_List.Contains(item);

        public int IndexOf(T item) => m_List.IndexOf(item);

        public IEnumerator<T> GetEnumerator() => m_List.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Raise(NetworkListEvent<T>.EventType type, T value, T previous = default)
        {
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Value = value, PreviousValue = previous });
        }
    }
}
