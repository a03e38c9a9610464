// Stand-in for Unity's GameObject (UnityEngine): active state, layer, components
// (AddComponent honouring [RequireComponent]) and the component lookups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool m_ActiveSelf = true;
        private string m_Tag = "Untagged";

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Add(typeof(Transform), false);
            Engine.Register(this);
            foreach (Type type in components)
                AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }

        public string tag
        {
            get => m_Tag;
            // Unity throws when the tag is not defined in the Tag Manager; this stub stores any
            // string.
            set => m_Tag = value;
        }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf)
                    return false;
                Transform parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        /// True for a prefab: an object kept under the engine's inactive prefab holder.
        internal bool IsPrefab => Engine.IsPrefab(this);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
                return;
            bool wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            Engine.ActiveChanged(this, wasActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (needed != null && GetComponent(needed) == null)
                        AddComponent(needed);
                }
            }
            // Unity refuses a second Transform or a second copy of a [DisallowMultipleComponent]
            // type and returns null; this stub always adds another one.
            return Add(type, true);
        }

        internal Component Add(Type type, bool wake)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_GameObject = this;
            Components.Add(component);
            component.Attached();
            if (wake && activeInHierarchy)
                Engine.Wake(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in Components)
            {
                if (!c.m_Destroyed && c is T t)
                    list.Add(t);
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, list, includeInactive);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
                return;
            list.AddRange(t.gameObject.GetComponents<T>());
            for (int i = 0; i < t.childCount; i++)
                Collect(t.GetChild(i), list, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                    continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }
    }
}
