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
        private Shader m_Shader;
        private PropertySheet m_Properties = new PropertySheet();

        private Material() { }

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = shader != null ? shader.name : "";
        }

        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
        public void SetInt(int nameID, int value) => m_Properties.Set(nameID, value);
        public void SetVector(int nameID, Vector4 value) => m_Properties.Set(nameID, value);
        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, (Vector4)value);
        public void SetTexture(int nameID, Texture value) => m_Properties.Set(nameID, value);
        public void SetVectorArray(int nameID, Vector4[] values) => m_Properties.SetArray(nameID, values);

        /// Makes this material the one the next Graphics.DrawProceduralNow uses.
        public bool SetPass(int pass)
        {
            if (pass < 0)
                return false;
            Graphics.s_Material = this;
            return true;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet m_Properties = new PropertySheet();

        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
        public void SetTexture(int nameID, Texture value) => m_Properties.Set(nameID, value);

        public float GetFloat(int nameID) => m_Properties.GetFloat(nameID);
        public Texture GetTexture(int nameID) => m_Properties.Get(nameID) as Texture;
    }
}
