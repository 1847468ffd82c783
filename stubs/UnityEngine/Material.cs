// Stand-in for the engine's Material and MaterialPropertyBlock: shader reference and property values held in memory.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        internal Dictionary<int, float> m_floats = new Dictionary<int, float>();
        internal Dictionary<int, int> m_ints = new Dictionary<int, int>();
        internal Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        internal Dictionary<int, Vector4> m_vectors = new Dictionary<int, Vector4>();
        internal Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        internal List<string> m_keywords = new List<string>();
        int m_renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            m_renderQueue = source.m_renderQueue;
            m_floats = new Dictionary<int, float>(source.m_floats);
            m_ints = new Dictionary<int, int>(source.m_ints);
            m_colors = new Dictionary<int, Color>(source.m_colors);
            m_vectors = new Dictionary<int, Vector4>(source.m_vectors);
            m_textures = new Dictionary<int, Texture>(source.m_textures);
            m_keywords = new List<string>(source.m_keywords);
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
        }

        public Shader shader { get; set; }
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : (shader != null ? shader.renderQueue : 2000); set => m_renderQueue = value; }

        static readonly int s_color = Shader.PropertyToID("_Color");
        static readonly int s_mainTex = Shader.PropertyToID("_MainTex");
        public Color color { get => GetColor(s_color); set => SetColor(s_color, value); }
        public Texture mainTexture { get => GetTexture(s_mainTex); set => SetTexture(s_mainTex, value); }
        /// <summary>
        /// In Unity these two read and write the scale and offset of the main texture property;
        /// here they are separate fields with no link to the texture or vector entries.
        /// </summary>
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }

        // A property exists when the shader declares it or a value has been set on this material.
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID)
        {
            if (shader != null && shader.Declares(Shader.IDToName(nameID))) return true;
            return m_floats.ContainsKey(nameID) || m_ints.ContainsKey(nameID) || m_colors.ContainsKey(nameID) || m_vectors.ContainsKey(nameID) || m_textures.ContainsKey(nameID);
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out var v) ? v : (m_ints.TryGetValue(nameID, out var i) ? i : 0f);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetInteger(string name, int value) => m_ints[Shader.PropertyToID(name)] = value;
        public void SetInteger(int nameID, int value) => m_ints[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out var v) ? v : (m_vectors.TryGetValue(nameID, out var w) ? (Color)w : (HasProperty(nameID) ? Color.white : Color.black));
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_vectors[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_textures[nameID] = value;
        public Texture GetTexture(int nameID) => m_textures.TryGetValue(nameID, out var v) ? v : null;
        public void EnableKeyword(string keyword) { if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, Vector4> m_vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();

        public void Clear() { m_floats.Clear(); m_colors.Clear(); m_vectors.Clear(); m_textures.Clear(); }
        public void SetFloat(string name, float value) => m_floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out var v) ? v : 0f;
        public void SetColor(string name, Color value) => m_colors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out var v) ? v : Color.clear;
        public void SetVector(string name, Vector4 value) => m_vectors[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_vectors[nameID] = value;
        public void SetTexture(string name, Texture value) => m_textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_textures[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock o)
        {
            Clear();
            foreach (var kv in o.m_floats) m_floats[kv.Key] = kv.Value;
            foreach (var kv in o.m_colors) m_colors[kv.Key] = kv.Value;
            foreach (var kv in o.m_vectors) m_vectors[kv.Key] = kv.Value;
            foreach (var kv in o.m_textures) m_textures[kv.Key] = kv.Value;
        }
    }
}
