// Stand-in for the engine's Resources: built-in assets made on demand, lookups over live objects, no packed resources.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> s_builtin = new Dictionary<(Type, string), Object>();

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path)
        {
            if (!s_builtin.TryGetValue((type, path), out var o) || !Object.IsAlive(o))
            {
                o = AssetBundle.MakeAsset(type, System.IO.Path.GetFileNameWithoutExtension(path));
                s_builtin[(type, path)] = o;
            }
            return o;
        }

        /// <summary>
        /// Load always gives null and LoadAll an empty array in this stub, unlike Unity, which
        /// loads assets from Resources folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var all = EngineLoop.FindAll(typeof(T), true);
            var r = new T[all.Count];
            for (int i = 0; i < r.Length; i++) r[i] = (T)all[i];
            return r;
        }
        public static Object[] FindObjectsOfTypeAll(Type type) => EngineLoop.FindAll(type, true).ToArray();

    }
}
