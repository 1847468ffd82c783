// Stand-in for the engine's AssetBundle: loads a plain text bundle (see format below) only where its file or stream exists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    // Text form of a bundle (UTF-8):
    //   line 1:  AssetBundle-Text 1
    //   then one asset per line, '#' starts a comment:
    //     <name>                          an empty prefab (GameObject) named <name>
    //     <name>/<child>/<...>            a child object inside that prefab (parents made as needed)
    //     <path> : <Type>, <Type>, ...    components to add to that object (type names, e.g. RectTransform, Image)
    //     <name> = <Type>                 an asset of that type (Material, Sprite, Texture2D, AudioClip, ...)
    // Prefabs sit under an inactive holder, so they never wake. LoadAsset<T>(name) on a name without a
    // typed asset gives the prefab (T = GameObject), its component (T : Component), or a blank T made on first ask.
    public class AssetBundle : Object
    {
        public const string Header = "AssetBundle-Text 1";
        static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();

        string m_path;
        GameObject m_holder;
        readonly List<string> m_names = new List<string>();
        readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0u, 0ul);
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0ul);
        /// <summary>
        /// crc and offset are ignored here and the file is read from its first byte, unlike Unity,
        /// which starts reading the bundle at offset and, for a nonzero crc, checks the data
        /// against it before loading.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            string full = Path.GetFullPath(path);
            foreach (var b in s_loaded)
                if (b.m_path == full)
                {
                    Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
            return Parse(File.ReadAllBytes(path), full, Path.GetFileName(path));
        }
        public static AssetBundle LoadFromMemory(byte[] binary) => LoadFromMemory(binary, 0u);
        /// <summary>
        /// crc is ignored in this stub, unlike Unity, which checks a nonzero crc against the bytes
        /// before loading.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc) => binary == null ? null : Parse(binary, null, "memory");
        public static AssetBundle LoadFromStream(Stream stream) => LoadFromStream(stream, 0u, 0u);
        /// <summary>
        /// crc and managedReadBufferSize are ignored here, unlike Unity, which checks a nonzero crc
        /// and reads the stream through a buffer of that size.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream, uint crc, uint managedReadBufferSize)
        {
            if (stream == null) return null;
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return Parse(ms.ToArray(), null, "stream");
        }

        static AssetBundle Parse(byte[] data, string path, string name)
        {
            string[] lines;
            try { lines = new UTF8Encoding(false, true).GetString(data).Replace("\r", "").Split('\n'); }
            catch (Exception) { lines = new string[0]; }
            if (lines.Length == 0 || lines[0].Trim().TrimStart('\uFEFF') != Header)
            {
                Debug.LogError("Failed to decompress data for the AssetBundle '" + name + "'.");
                return null;
            }
            var bundle = new AssetBundle { m_path = path, name = name };
            bundle.m_holder = new GameObject("AssetBundle " + name);
            bundle.m_holder.SetActive(false);
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                line = line.Trim();
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    string an = line.Substring(0, eq).Trim();
                    var t = FindType(line.Substring(eq + 1).Trim());
                    if (t == null || !typeof(Object).IsAssignableFrom(t)) continue;
                    bundle.m_assets[an] = MakeAsset(t, an);
                    bundle.m_names.Add(an.ToLowerInvariant());
                    continue;
                }
                int colon = line.IndexOf(':');
                string p = (colon >= 0 ? line.Substring(0, colon) : line).Trim().Trim('/');
                var go = bundle.Node(p);
                if (colon >= 0)
                    foreach (var tn in line.Substring(colon + 1).Split(','))
                    {
                        var t = FindType(tn.Trim());
                        if (t != null && typeof(Component).IsAssignableFrom(t) && go.GetComponent(t) == null) go.AddComponent(t);
                    }
            }
            // An input field shows its value in its child "Text" (the engine's default field), the field's text component.
            foreach (var field in bundle.m_holder.GetComponentsInChildren<UI.InputField>(true))
                field.textComponent = field.transform.Find("Text")?.GetComponent<UI.Text>();
            s_loaded.Add(bundle);
            return bundle;
        }

        GameObject Node(string path)
        {
            var parts = path.Split('/');
            if (!m_prefabs.TryGetValue(parts[0], out var root))
            {
                root = new GameObject(parts[0]);
                root.transform.SetParent(m_holder.transform, false);
                m_prefabs[parts[0]] = root;
                m_names.Add(parts[0].ToLowerInvariant());
            }
            var t = root.transform;
            for (int i = 1; i < parts.Length; i++)
            {
                var c = t.Find(parts[i]);
                if (c == null)
                {
                    var go = new GameObject(parts[i]);
                    if (t.GetType() != typeof(Transform)) go.AddComponent(t.GetType());
                    c = go.transform;
                    c.SetParent(t, false);
                }
                t = c;
            }
            return t.gameObject;
        }

        static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();
        static Type FindType(string name)
        {
            if (s_types.TryGetValue(name, out var t)) return t;
            t = typeof(Object).Assembly.GetType("UnityEngine." + name) ?? typeof(Object).Assembly.GetType(name);
            if (t == null)
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
                    foreach (var x in types)
                        if (x != null && (x.Name == name || x.FullName == name)) { t = x; break; }
                    if (t != null) break;
                }
            return s_types[name] = t;
        }

        // A blank asset of the given type (parameterless constructor where there is one).
        internal static Object MakeAsset(Type t, string name)
        {
            Object o;
            if (t == typeof(GameObject)) o = new GameObject(name);
            else if (typeof(ScriptableObject).IsAssignableFrom(t)) o = ScriptableObject.CreateInstance(t);
            else
            {
                var ctor = t.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                o = ctor != null ? (Object)ctor.Invoke(null) : (Object)RuntimeHelpers.GetUninitializedObject(t);
            }
            o.name = name;
            return o;
        }

        static string Key(string name)
        {
            name = name.Replace('\\', '/');
            int slash = name.LastIndexOf('/');
            if (slash >= 0) name = name.Substring(slash + 1);
            int dot = name.LastIndexOf('.');
            return dot > 0 ? name.Substring(0, dot) : name;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public Object LoadAsset(string name, Type type)
        {
            // A null name gives null in this stub, unlike Unity, which throws.
            if (name == null || m_destroyed) return null;
            if (!m_assets.TryGetValue(name, out var a)) m_assets.TryGetValue(Key(name), out a);
            if (a != null && type.IsInstanceOfType(a)) return a;
            if (!m_prefabs.TryGetValue(name, out var go)) m_prefabs.TryGetValue(Key(name), out go);
            if (go == null) return null;
            if (type.IsAssignableFrom(typeof(GameObject))) return go;
            if (typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            if (type.IsAbstract) return null;
            // A prefab name asked for as some other concrete, non-component type gets a new blank
            // asset here, stored under the prefab's name so that later asks for that type return
            // the same object, while Unity gives null when the bundle holds nothing of that type.
            var made = MakeAsset(type, go.name);
            m_assets[go.name] = made;
            return made;
        }
        public T[] LoadAllAssets<T>() where T : Object
        {
            var r = new List<T>();
            foreach (var n in m_prefabs.Keys) if (LoadAsset(n, typeof(T)) is T t && !r.Contains(t)) r.Add(t);
            foreach (var a in m_assets.Values) if (a is T t && !r.Contains(t)) r.Add(t);
            return r.ToArray();
        }
        public bool Contains(string name) => m_prefabs.ContainsKey(Key(name)) || m_assets.ContainsKey(Key(name)) || m_prefabs.ContainsKey(name) || m_assets.ContainsKey(name);

    }
}
