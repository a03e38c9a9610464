// Stand-in for Unity's Component, Behaviour and MonoBehaviour (UnityEngine). The messages a
// MonoBehaviour declares (Awake, Start, Update...) are found by name, as Unity does; Engine calls them.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;

        internal override string NameOf() => m_GameObject != null ? m_GameObject.name : base.NameOf();
        internal override void SetName(string value)
        {
            if (m_GameObject != null)
                m_GameObject.name = value;
        }

        /// Called once the component sits on its object, before any message.
        internal virtual void Attached() { }

        /// Called when the component is destroyed.
        internal virtual void Detached() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                Engine.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && gameObject.activeInHierarchy;

        // Lifecycle state kept by Engine.
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal bool m_EnableCalled;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
