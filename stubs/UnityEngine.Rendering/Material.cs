// Stand-in for Unity's Material and MaterialPropertyBlock (UnityEngine): they keep the properties
// set on them, by property id; SetPass makes the material the one the next procedural draw uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// Stand-in only: the property values of a material, block, shader globals or compute shader.
    /// Lists rather than a dictionary, so Instantiate copies them as it copies other fields.
    [Serializable]
    internal sealed class PropertySheet
    {
        private List<int> m_Ids = new List<int>();
        private List<object> m_Values = new List<object>();

        public int Count => m_Ids.Count;

        public void Set(int id, object value)
        {
            int i = m_Ids.IndexOf(id);
            if (i < 0)
            {
                m_Ids.Add(id);
                m_Values.Add(value);
            }
            else
            {
                m_Values[i] = value;
            }
        }

        public object Get(int id)
        {
            int i = m_Ids.IndexOf(id);
            return i < 0 ? null : m_Values[i];
        }

        public float GetFloat(int id) => Get(id) switch
        {
            float f => f,
            int n => n,
            _ => 0f
        };

        public Vector4 GetVector(int id) => Get(id) is Vector4 v ? v : Vector4.zero;

        public Color GetColor(int id)
        {
            Vector4 v = GetVector(id);
            return new Color(v.x, v.y, v.z, v.w);
        }

        /// An array keeps the length of its first set, as Unity does: a longer array is cut to
        /// it, and a shorter one leaves the elements past its end as they were.
        public void SetArray<T>(int id, T[] values)
        {
            if (values == null || values.Length == 0)
                throw new ArgumentException("Zero-sized array for property " + id + ".");
            if (Get(id) is T[] kept)
                Array.Copy(values, kept, Math.Min(values.Length, kept.Length));
            else
                Set(id, values.Clone());
        }

        public void Clear()
        {
            m_Ids.Clear();
            m_Values.Clear();
        }

        public void CopyFrom(PropertySheet other)
        {
            m_Ids = new List<int>(other.m_Ids);
            m_Values = new List<object>(other.m_Values.Count);
            foreach (object value in other.m_Values)
                m_Values.Add(value is Array array ? array.Clone() : value);
        }
    }

    public class Material : Object
    {
        private static readonly int k_Color = Shader.PropertyToID("_Color");

        private Shader m_Shader;
        private PropertySheet m_Properties = new PropertySheet();

        private Material() { }

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            m_Properties.CopyFrom(source.m_Properties);
            name = source.name;
        }

        public Shader shader
        {
            get => m_Shader;
            set => m_Shader = value;
        }

        public Color color
        {
            get => GetColor(k_Color);
            set => SetColor(k_Color, value);
        }

        /// The pass the last SetPass chose (stand-in only, for the draw that follows).
        [NonSerialized] internal int m_Pass = -1;

        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
        public void SetInt(int nameID, int value) => m_Properties.Set(nameID, value);
        public void SetVector(int nameID, Vector4 value) => m_Properties.Set(nameID, value);
        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, (Vector4)value);
        public void SetTexture(int nameID, Texture value) => m_Properties.Set(nameID, value);
        public void SetVectorArray(int nameID, Vector4[] values) => m_Properties.SetArray(nameID, values);

        public float GetFloat(int nameID) => m_Properties.GetFloat(nameID);
        public int GetInt(int nameID) => (int)m_Properties.GetFloat(nameID);
        public Vector4 GetVector(int nameID) => m_Properties.GetVector(nameID);
        public Color GetColor(int nameID) => m_Properties.GetColor(nameID);
        public Texture GetTexture(int nameID) => m_Properties.Get(nameID) as Texture;

        /// Makes this material's pass the one the next Graphics.DrawProceduralNow uses.
        public bool SetPass(int pass)
        {
            if (pass < 0)
                return false;
            m_Pass = pass;
            Graphics.s_Material = this;
            return true;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet m_Properties = new PropertySheet();

        public bool isEmpty => m_Properties.Count == 0;

        public void Clear() => m_Properties.Clear();

        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
        public void SetTexture(int nameID, Texture value) => m_Properties.Set(nameID, value);

        public float GetFloat(int nameID) => m_Properties.GetFloat(nameID);
        public Texture GetTexture(int nameID) => m_Properties.Get(nameID) as Texture;
    }
}
