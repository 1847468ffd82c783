// Stand-in for the engine's GameObject: a named node holding components, active state, layer and tag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_dontDestroy;
        string m_tag = "Untagged";

        public GameObject() : this("GameObject") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_go = this;
            m_components.Add(m_transform);
            EngineLoop.Register(this);
            if (components != null)
                foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, with null becoming Untagged, unlike Unity, which throws for
        /// a tag that is not defined in the tag manager.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_tag == tag;
        public bool activeSelf => m_activeSelf;
        // Cached per hierarchy change: any SetActive, re-parenting or destroy bumps s_hierarchyVersion.
        static int s_hierarchyVersion;
        int m_activeVersion = -1;
        bool m_activeCached;
        internal static void HierarchyChanged() => s_hierarchyVersion++;
        internal static int HierarchyVersion => s_hierarchyVersion;
        // Bumped whenever a component is added or removed anywhere (cached attached rigidbodies).
        internal static int ComponentVersion;

        public bool activeInHierarchy
        {
            get
            {
                if (m_activeVersion == s_hierarchyVersion) return m_activeCached;
                var p = m_transform.m_parent;
                bool a = m_activeSelf && !m_destroyed && (p == null || p.m_go.activeInHierarchy);
                m_activeCached = a;
                m_activeVersion = s_hierarchyVersion;
                return a;
            }
        }
        public bool isStatic { get; set; }
        /// <summary>
        /// Always gives the active scene here, while Unity gives the scene that holds this object,
        /// which can differ when several scenes are loaded.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            HierarchyChanged();
            bool now = activeInHierarchy;
            if (!was && now) EngineLoop.Activate(this);
            else if (was && !now) EngineLoop.Deactivate(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return m_transform;
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(m_transform)) return m_transform;
                var nt = (Transform)Activator.CreateInstance(type, true);
                nt.m_go = this;
                m_transform.MoveTo(nt);
                m_components[0] = nt;
                m_transform = nt;
                return nt;
            }
            foreach (var req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                var rc = (RequireComponent)req;
                foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_go = this;
            m_components.Add(c);
            ComponentVersion++;
            EngineLoop.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components)
                if (c is T t && !c.m_destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_components)
                if (!c.m_destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() { var r = new List<T>(); GetComponents(r); return r.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_components)
                if (c is T t && !c.m_destroyed) results.Add(t);
        }
        public Component[] GetComponents(Type type)
        {
            var r = new List<Component>();
            foreach (var c in m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed) r.Add(c);
            return r.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var c = GetComponentInChildren(typeof(T), includeInactive);
            return c is T t ? t : default;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var r = new List<Component>();
            Collect(this, type, includeInactive, r, true);
            return r.Count > 0 ? r[0] : null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); GetComponentsInChildren(includeInactive, r); return r.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            var r = new List<Component>();
            Collect(this, typeof(T), includeInactive, r, false);
            results.Clear();
            foreach (var c in r) results.Add((T)(object)c);
        }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var r = new List<Component>();
            Collect(this, type, includeInactive, r, false);
            return r.ToArray();
        }

        static bool Collect(GameObject go, Type type, bool includeInactive, List<Component> r, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (var c in go.m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed) { r.Add(c); if (firstOnly) return true; }
            var kids = go.m_transform.m_children;
            for (int i = 0; i < kids.Count; i++)
                if (Collect(kids[i].m_go, type, includeInactive, r, firstOnly) && firstOnly) return true;
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            var c = GetComponentInParent(typeof(T), includeInactive);
            return c is T t ? t : default;
        }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_go.activeInHierarchy) continue;
                var c = t.m_go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var r = new List<T>();
            for (var t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_go.activeInHierarchy)
                    foreach (var c in t.m_go.m_components)
                        if (c is T x && !c.m_destroyed) r.Add(x);
            return r.ToArray();
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        /// <summary>
        /// The options argument is ignored: with RequireReceiver, Unity logs an error when no
        /// component has the method, while here such a call silently does nothing.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (var c in m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || c.m_destroyed) continue;
                var m = EngineLoop.FindMethod(c.GetType(), methodName);
                if (m == null) continue;
                EngineLoop.Call(mb, m, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }

        // ---- static lookups ----
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/');
                foreach (var go in EngineLoop.AllGameObjects())
                    if (go.m_transform.m_parent == null && go.activeInHierarchy)
                    {
                        int i = parts.IndexOf('/');
                        if (i < 0) { if (go.name == parts) return go; continue; }
                        if (go.name != parts.Substring(0, i)) continue;
                        var t = go.m_transform.Find(parts.Substring(i + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            foreach (var go in EngineLoop.AllGameObjects())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        static readonly Dictionary<PrimitiveType, Mesh> s_primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!s_primitiveMeshes.TryGetValue(type, out var mesh) || mesh == null)
            {
                var size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                    : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
                // Only a name and bounds are set on this mesh, whereas Unity's built-in primitives
                // come with full vertex and triangle data.
                mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
                s_primitiveMeshes[type] = mesh;
            }
            if (s_defaultMaterial == null) s_defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = s_defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}
