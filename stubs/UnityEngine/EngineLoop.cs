// Stand-in for the engine's player loop: lifecycle calls, coroutines, Invoke, destroy queue and simulated time, driven by the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The host calls EngineLoop.Step(dt) (one frame) or EngineLoop.RunFor(seconds) to run the world.
    public static class EngineLoop
    {
        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        static readonly List<Object> s_destroyNow = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> s_destroyLater = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string, bool), MethodInfo> s_methods = new Dictionary<(Type, string, bool), MethodInfo>();
        static int s_deadObjects, s_deadBehaviours;
        static float s_fixedAcc;

        sealed class InvokeEntry
        {
            public MonoBehaviour owner; public string name; public MethodInfo method; public float due, rate;
        }

        /// Default frame length used by RunFor.
        public static float FrameTime = 0.02f;

        /// Runs one frame of dt seconds (unscaled).
        public static void Step(float dt)
        {
            Time.BeginFrame(dt);
            RunStarts();
            if (Time.timeScale > 0f)
            {
                s_fixedAcc += Time.deltaTime;
                float fdt = Time.fixedDeltaTime;
                int guard = 0;
                while (s_fixedAcc >= fdt - 1e-6f && guard++ < 1000)
                {
                    s_fixedAcc -= fdt;
                    Time.BeginFixed(fdt);
                    CallAll("FixedUpdate");
                    Physics.Simulate(fdt);
                    ResumeCoroutines(Phase.Fixed);
                    Time.EndFixed();
                    RunStarts();
                }
            }
            CallAll("Update");
            RunInvokes();
            ResumeCoroutines(Phase.Update);
            CallAll("LateUpdate");
            ResumeCoroutines(Phase.EndOfFrame);
            FlushDestroys();
            Input.EndFrame();
        }

        /// Runs frames of FrameTime (or the given frame length) until the given simulated seconds have passed.
        public static void RunFor(float seconds) => RunFor(seconds, FrameTime);
        public static void RunFor(float seconds, float frameTime)
        {
            if (frameTime <= 0f) frameTime = FrameTime;
            int n = Math.Max(1, (int)Math.Ceiling(seconds / frameTime - 1e-4));
            for (int i = 0; i < n; i++) Step(frameTime);
        }

        /// Destroys now whatever Destroy() queued for the end of the frame (also run at the end of each Step).
        public static void FlushDestroys()
        {
            for (int i = s_destroyLater.Count - 1; i >= 0; i--)
                if (s_destroyLater[i].Value <= Time.time)
                {
                    s_destroyNow.Add(s_destroyLater[i].Key);
                    s_destroyLater.RemoveAt(i);
                }
            while (s_destroyNow.Count > 0)
            {
                var list = s_destroyNow.ToArray();
                s_destroyNow.Clear();
                foreach (var o in list) DestroyNow(o);
            }
            Compact();
        }

        /// Every live GameObject (active or not), in creation order.
        public static IEnumerable<GameObject> AllGameObjects()
        {
            foreach (var go in s_objects.ToArray())
                if (!go.m_destroyed) yield return go;
        }

        // ---- registration and activation ----
        internal static void Register(GameObject go) => s_objects.Add(go);

        /// The client whose code runs right now (set by the game stand-in; 0: the server). A component that a client's
        /// code adds outside an Instantiate is that client's own, and goes when the client leaves.
        public static Func<long> CurrentClient;
        /// Runs a trigger message between two colliders in the scope of the client they concern (set by the game stand-in).
        public static Action<Collider, Collider, Action> TriggerScope;
        internal static int s_instantiating;   // object set-up (waking an object's components) in progress

        public static void DestroyClientComponents(long client)
        {
            foreach (var go in s_objects.ToArray())
                if (!go.m_destroyed)
                    foreach (var c in go.m_components.ToArray())
                        if (c.m_client == client && !c.m_destroyed) QueueDestroy(c, 0f);
        }

        internal static void ComponentAdded(Component c)
        {
            if (s_instantiating == 0 && CurrentClient != null) c.m_client = CurrentClient();
            Physics.Register(c);
            if (c is MonoBehaviour mb && c.m_go.activeInHierarchy) Wake(mb);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (mb.m_destroyed || !mb.m_go.activeInHierarchy) return;
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                s_behaviours.Add(mb);
                CallLife(mb, "Awake");
            }
            if (mb.m_enabled && !mb.m_onEnabled && !mb.m_destroyed && mb.m_go.activeInHierarchy)
            {
                mb.m_onEnabled = true;
                CallLife(mb, "OnEnable");
            }
        }

        internal static void Activate(GameObject go)
        {
            if (go.m_destroyed || !go.activeInHierarchy) return;
            s_instantiating++;
            try
            {
                foreach (var c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb) Wake(mb);
                foreach (var ch in go.m_transform.m_children.ToArray())
                    if (ch.m_go.m_activeSelf) Activate(ch.m_go);
            }
            finally { s_instantiating--; }
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb)
                {
                    StopAllCoroutines(mb);
                    if (mb.m_onEnabled) { mb.m_onEnabled = false; CallLife(mb, "OnDisable"); }
                }
            foreach (var ch in go.m_transform.m_children.ToArray()) Deactivate(ch.m_go);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.m_go.activeInHierarchy) return;
            if (mb.m_enabled) Wake(mb);
            else if (mb.m_onEnabled) { mb.m_onEnabled = false; CallLife(mb, "OnDisable"); }
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) s_destroyLater.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
            else if (!s_destroyNow.Contains(obj)) s_destroyNow.Add(obj);
        }

        /// <summary>
        /// Destroying a Transform does nothing here and logs no message; Unity logs an error
        /// telling the caller to destroy the GameObject instead.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Deactivate(go);
                DestroyTree(go);
                if (go.m_transform.m_parent != null) RemoveRef(go.m_transform.m_parent.m_children, go.m_transform);
                go.m_transform.m_parent = null;
                GameObject.HierarchyChanged();
            }
            else if (obj is Transform) { }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb) KillBehaviour(mb);
                RemoveRef(c.m_go.m_components, c);
                GameObject.ComponentVersion++;
                c.m_destroyed = true;
                Physics.Unregister(c);
            }
            else obj.m_destroyed = true;
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var ch in go.m_transform.m_children.ToArray()) DestroyTree(ch.m_go);
            foreach (var c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour mb) KillBehaviour(mb);
                Physics.Unregister(c);
                c.m_destroyed = true;
            }
            go.m_destroyed = true;
            GameObject.HierarchyChanged();
            GameObject.ComponentVersion++;
            s_deadObjects++;
        }

        static void KillBehaviour(MonoBehaviour mb)
        {
            StopAllCoroutines(mb);
            CancelInvoke(mb, null);
            if (mb.m_onEnabled) { mb.m_onEnabled = false; CallLife(mb, "OnDisable"); }
            if (mb.m_awoken) { CallLife(mb, "OnDestroy"); s_deadBehaviours++; }
            mb.m_destroyed = true;
        }

        static void Compact()
        {
            if (s_deadObjects > 256) { s_objects.RemoveAll(o => o.m_destroyed); s_deadObjects = 0; }
            if (s_deadBehaviours > 256) { s_behaviours.RemoveAll(b => b.m_destroyed); s_deadBehaviours = 0; }
        }

        // List.Remove compares with Object.Equals, where all destroyed objects are equal; this removes by reference.
        internal static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            int i = list.FindIndex(x => ReferenceEquals(x, item));
            if (i >= 0) list.RemoveAt(i);
        }

        // ---- lookups ----
        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var r = new List<Object>();
            bool wantGo = type.IsAssignableFrom(typeof(GameObject));
            foreach (var go in s_objects.ToArray())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (wantGo) { r.Add(go); continue; }
                foreach (var c in go.m_components)
                    if (!c.m_destroyed && type.IsInstanceOfType(c)) r.Add(c);
            }
            if (!wantGo && !typeof(Component).IsAssignableFrom(type)) r.AddRange(ScriptableObject.FindLive(type));
            return r;
        }

        // ---- lifecycle calls ----
        static void RunStarts()
        {
            foreach (var mb in s_behaviours.ToArray())
            {
                if (mb.m_started || mb.m_destroyed || !mb.m_enabled || !mb.m_go.activeInHierarchy) continue;
                mb.m_started = true;
                var m = FindMethod(mb.GetType(), "Start", true);
                if (m == null) continue;
                if (Call(mb, m, null) is IEnumerator e) StartCoroutine(mb, e);
            }
        }

        static void CallAll(string method)
        {
            foreach (var mb in s_behaviours.ToArray())
            {
                if (!mb.m_started || mb.m_destroyed || !mb.m_enabled || !mb.m_go.activeInHierarchy) continue;
                var m = FindMethod(mb.GetType(), method, true);
                if (m != null) Call(mb, m, null);
            }
        }

        static void CallLife(MonoBehaviour mb, string method)
        {
            var m = FindMethod(mb.GetType(), method, true);
            if (m != null) Call(mb, m, null);
        }

        /// Calls a message such as OnTriggerEnter(Collider) on every behaviour of a GameObject that has it.
        internal static void SendToBehaviours(GameObject go, string method, object arg)
        {
            foreach (var c in go.m_components.ToArray())
            {
                // Disabled behaviours are skipped here, while Unity also sends trigger and
                // collision messages to disabled MonoBehaviours.
                if (!(c is MonoBehaviour mb) || mb.m_destroyed || !mb.m_enabled || !go.activeInHierarchy) continue;
                var m = FindMethod(mb.GetType(), method);
                if (m == null) continue;
                Call(mb, m, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
        }

        internal static object Call(Object mb, MethodInfo m, object[] args)
        {
            try { return m.Invoke(mb, args); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            catch (Exception ex) { Debug.LogException(ex); }
            return null;
        }

        internal static MethodInfo FindMethod(Type type, string name) => FindMethod(type, name, false);

        // The most derived instance method of that name (public or not); lifecycle calls take only parameterless ones.
        internal static MethodInfo FindMethod(Type type, string name, bool noParams)
        {
            var key = (type, name, noParams);
            lock (s_methods)
            {
                if (s_methods.TryGetValue(key, out var found)) return found;
                MethodInfo hit = null;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object) && hit == null; t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        int n = m.GetParameters().Length;
                        if (m.Name != name || m.IsGenericMethodDefinition || n > (noParams ? 0 : 1)) continue;
                        hit = m;
                        if (n == 0) break;
                    }
                s_methods[key] = hit;
                return hit;
            }
        }

        // ---- coroutines ----
        enum Phase { Update, Fixed, EndOfFrame }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!Object.IsAlive(owner) || !owner.m_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + (owner != null ? owner.name : "") + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_owner = owner, m_root = routine };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            co.m_wait = null;
            while (co.m_stack.Count > 0 && !co.m_done)
            {
                var e = co.m_stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(co); return; }
                if (co.m_done) return;
                if (!more) { co.m_stack.Pop(); continue; }
                var y = e.Current;
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                co.m_wait = y;
                co.m_waitFrame = Time.frameCount;
                if (y is WaitForSeconds ws) co.m_waitUntil = Time.time + ws.m_Seconds;
                return;
            }
            Finish(co);
        }

        static void Finish(Coroutine co)
        {
            co.m_done = true;
            co.m_stack.Clear();
            s_coroutines.Remove(co);
        }

        static void ResumeCoroutines(Phase phase)
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (!Object.IsAlive(co.m_owner) || !co.m_owner.m_go.activeInHierarchy) { Finish(co); continue; }
                var w = co.m_wait;
                bool go;
                switch (phase)
                {
                    case Phase.Fixed: go = w is WaitForFixedUpdate; break;
                    case Phase.EndOfFrame: go = w is WaitForEndOfFrame; break;
                    // Anything else yielded, null included, resumes in the first Update after the
                    // frame it was yielded in; in Unity, an AsyncOperation is instead waited on
                    // until it completes.
                    default:
                        if (w is WaitForFixedUpdate || w is WaitForEndOfFrame) go = false;
                        else if (w is WaitForSeconds) go = Time.time >= co.m_waitUntil - 1e-5f;
                        else if (w is Coroutine other) go = other.m_done;
                        else go = Time.frameCount > co.m_waitFrame;
                        break;
                }
                if (go) Advance(co);
            }
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co)
        {
            if (co != null && co.m_owner == owner) Finish(co);
        }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in s_coroutines.ToArray())
                if (co.m_owner == owner && co.m_root == routine) Finish(co);
        }
        internal static void StopCoroutine(MonoBehaviour owner, string methodName)
        {
            foreach (var co in s_coroutines.ToArray())
                if (co.m_owner == owner && co.m_root.GetType().Name.Contains("<" + methodName + ">")) Finish(co);
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in s_coroutines.ToArray())
                if (co.m_owner == owner) Finish(co);
        }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour owner, string name, float time, float rate)
        {
            var m = FindMethod(owner.GetType(), name, true);
            if (m == null) { Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + name + " couldn't be called."); return; }
            s_invokes.Add(new InvokeEntry { owner = owner, name = name, method = m, due = Time.time + Math.Max(0f, time), rate = rate });
        }
        internal static void CancelInvoke(MonoBehaviour owner, string name)
            => s_invokes.RemoveAll(e => e.owner == (object)owner && (name == null || e.name == name));
        internal static bool IsInvoking(MonoBehaviour owner, string name)
            => s_invokes.Exists(e => e.owner == (object)owner && (name == null || e.name == name));

        static void RunInvokes()
        {
            foreach (var e in s_invokes.ToArray())
            {
                if (!s_invokes.Contains(e)) continue;
                if (!Object.IsAlive(e.owner)) { s_invokes.Remove(e); continue; }
                if (e.due > Time.time + 1e-5f || !e.owner.m_go.activeInHierarchy) continue;
                if (e.rate < 0f) s_invokes.Remove(e);
                else e.due += Math.Max(e.rate, 1e-4f);
                Call(e.owner, e.method, null);
            }
        }
    }
}
