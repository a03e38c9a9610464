// Stand-in for Unity's Shader (UnityEngine): property ids for names, the global properties kept as
// set, and Find, which in the stand-in finds every shader (the start makes its shaders with it).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly PropertySheet s_Globals = new PropertySheet();

        private Shader() { }

        /// The shader of that name: one object per name. The stand-in has every shader.
        public static Shader Find(string name)
        {
            lock (s_Shaders)
            {
                if (!s_Shaders.TryGetValue(name, out Shader shader) || shader == null)
                {
                    shader = new Shader { name = name };
                    s_Shaders[name] = shader;
                }
                return shader;
            }
        }

        /// The same id for the same name, for the whole run.
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                {
                    id = s_Ids.Count + 1;
                    s_Ids[name] = id;
                }
                return id;
            }
        }

        public static void SetGlobalFloat(int nameID, float value) => s_Globals.Set(nameID, value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals.Set(nameID, value);

        public static Vector4 GetGlobalVector(int nameID) => s_Globals.GetVector(nameID);
        public static Texture GetGlobalTexture(int nameID) => s_Globals.Get(nameID) as Texture;
    }
}
