// Stand-in for the engine's Shader: a named shader with a property table; Find returns one shared object per name.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_names = new List<string>();

        internal readonly List<KeyValuePair<string, ShaderPropertyType>> m_props = new List<KeyValuePair<string, ShaderPropertyType>>();

        Shader(string name) { this.name = name; }

        // Every name resolves; particle shaders carry _TintColor, the others _Color, all _MainTex.
        public static Shader Find(string name)
        {
            // An unknown name gets a new shader here, where Unity's Find gives null.
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_shaders)
            {
                if (s_shaders.TryGetValue(name, out var s) && s) return s;
                s = new Shader(name);
                s.m_props.Add(new KeyValuePair<string, ShaderPropertyType>("_MainTex", ShaderPropertyType.Texture));
                s.m_props.Add(new KeyValuePair<string, ShaderPropertyType>(name.Contains("Particles") ? "_TintColor" : "_Color", ShaderPropertyType.Color));
                return s_shaders[name] = s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (s_ids.TryGetValue(name, out int id)) return id;
                id = s_names.Count;
                s_ids[name] = id;
                s_names.Add(name);
                return id;
            }
        }
        internal static string IDToName(int id) { lock (s_ids) return id >= 0 && id < s_names.Count ? s_names[id] : null; }

        public int GetPropertyCount() => m_props.Count;
        public string GetPropertyName(int propertyIndex) => m_props[propertyIndex].Key;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_props[propertyIndex].Value;
        internal bool Declares(string propertyName) => m_props.Exists(p => p.Key == propertyName);

        /// <summary>
        /// renderQueue is fixed at 2000 and isSupported at true in this stub, unlike Unity, where
        /// both come from the shader and the device.
        /// </summary>
        public int renderQueue => 2000;
        public bool isSupported => true;
    }
}
