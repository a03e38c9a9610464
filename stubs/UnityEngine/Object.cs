// Stand-in for Unity's Object (UnityEngine): names, Unity's == null for destroyed objects,
// Destroy at the end of the frame, Instantiate cloning a whole hierarchy, and the object finds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    /// <summary>
    /// Unity's enum also has Exclude; here Include is the only value, so the overload that takes it
    /// always includes inactive objects.
    /// </summary>
    public enum FindObjectsInactive { Include }
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        private static int s_NextId;
        private readonly int m_Id = ++s_NextId;
        private string m_Name = "";

        [NonSerialized] internal bool m_Destroyed;

        public string name
        {
            get => NameOf();
            set => SetName(value);
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string NameOf() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public int GetInstanceID() => m_Id;

        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_Id;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj, float t = 0f) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static T Instantiate<T>(T original) where T : Object
            => (T)Cloner.Clone(original, null, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, position, rotation);

        public static T[] FindObjectsByType<T>() where T : Object
            => Find<T>(false);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Find<T>(false);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findInactive, FindObjectsSortMode sortMode = FindObjectsSortMode.None) where T : Object
            => Find<T>(findInactive == FindObjectsInactive.Include);

        private static T[] Find<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in Engine.AllObjects())
            {
                // Prefabs under an inactive holder are assets, not scene objects.
                if (go.IsPrefab || (!includeInactive && !go.activeInHierarchy))
                    continue;
                if (go is T g)
                    result.Add(g);
                foreach (Component c in go.Components)
                {
                    if (c is T t && (includeInactive || !(c is Behaviour b) || b.enabled))
                        result.Add(t);
                }
            }
            return result.ToArray();
        }
    }

    /// Assets made in code: meshes, materials, textures and the like.
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = typeof(T).Name;
            return asset;
        }
    }
}
