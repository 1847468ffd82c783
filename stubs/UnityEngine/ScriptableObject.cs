// Stand-in for the engine's ScriptableObject: a data object created in memory, woken on creation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        static readonly List<WeakReference<ScriptableObject>> s_live = new List<WeakReference<ScriptableObject>>();

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Track(so);
            foreach (var n in new[] { "Awake", "OnEnable" })
            {
                var m = EngineLoop.FindMethod(type, n, true);
                if (m != null) EngineLoop.Call(so, m, null);
            }
            return so;
        }

        internal static void Track(ScriptableObject so)
        {
            lock (s_live)
            {
                if (s_live.Count > 512) s_live.RemoveAll(w => !w.TryGetTarget(out var x) || x.m_destroyed);
                s_live.Add(new WeakReference<ScriptableObject>(so));
            }
        }

        internal static List<Object> FindLive(Type type)
        {
            var r = new List<Object>();
            lock (s_live)
                foreach (var w in s_live)
                    if (w.TryGetTarget(out var so) && !so.m_destroyed && type.IsInstanceOfType(so)) r.Add(so);
            return r;
        }
    }
}
