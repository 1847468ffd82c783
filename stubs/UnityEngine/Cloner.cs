// Stand-in for the engine's Instantiate copy: clones a hierarchy and its serialized component data, re-pointing internal references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Assembly s_engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<string> s_skip = new HashSet<string>
        {
            "m_go", "m_awoken", "m_onEnabled", "m_started", "m_parent", "m_par", "m_children", "m_destroyed", "m_id", "m_name", "m_stamp",
            "m_cacheStamp", "m_cacheRb", "m_cacheRbKey"
        };

        public static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            var srcT = srcGo.transform;
            var t = root.transform;
            foreach (var kv in new List<KeyValuePair<object, object>>(map))
                if (kv.Key is Component sc) CopyFields(sc, (Component)kv.Value, map);

            if (pos.HasValue)
            {
                Attach(t, parent);
                t.position = pos.Value;
                t.rotation = rot ?? Quaternion.identity;
            }
            else if (parent != null && !worldStays)
                Attach(t, parent);
            else
            {
                Vector3 wp = srcT.position; Quaternion wr = srcT.rotation;
                Attach(t, parent);
                t.position = wp;
                t.rotation = wr;
            }

            GameObject.HierarchyChanged();
            foreach (var v in new List<object>(map.Values))
                if (v is Component pc) Physics.Register(pc);
            if (root.activeInHierarchy) EngineLoop.Activate(root);
            return original is GameObject ? root : (Object)map[original];
        }

        static void Attach(Transform t, Transform parent)
        {
            if (parent == null || parent.m_destroyed) return;
            t.m_parent = parent;
            parent.m_children.Add(t);
            GameObject.HierarchyChanged();
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name);
            go.m_activeSelf = src.m_activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.isStatic = src.isStatic;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            var st = src.transform;
            if (st.GetType() != typeof(Transform)) go.AddComponent(st.GetType());
            map[st] = go.transform;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_go = go;
                go.m_components.Add(nc);
                GameObject.ComponentVersion++;
                map[c] = nc;
            }
            foreach (var ch in st.m_children)
            {
                if (ch.m_destroyed) continue;
                var ng = CloneTree(ch.m_go, map);
                ng.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(ng.m_transform);
                GameObject.HierarchyChanged();
            }
            return go;
        }

        static Object CloneAsset(Object original)
        {
            var type = original.GetType();
            bool script = type.Assembly != s_engine;
            var copy = script ? (Object)Activator.CreateInstance(type, true) : original.ShallowCopy();
            if (!script) copy.m_id = EngineLoopIds.Next();
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var f in Fields(type))
            {
                bool engine = f.DeclaringType.Assembly == s_engine;
                if (engine ? s_skip.Contains(f.Name) : !IsSerialized(f)) continue;
                f.SetValue(copy, CopyValue(f.GetValue(original), map, engine, 0));
            }
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so)
            {
                ScriptableObject.Track(so);
                foreach (var n in new[] { "Awake", "OnEnable" })
                {
                    var m = EngineLoop.FindMethod(type, n, true);
                    if (m != null) EngineLoop.Call(so, m, null);
                }
            }
            return copy;
        }

        static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                bool engine = f.DeclaringType.Assembly == s_engine;
                if (engine) { if (s_skip.Contains(f.Name)) continue; }
                else if (!IsSerialized(f)) continue;
                f.SetValue(dst, CopyValue(f.GetValue(src), map, engine, 0));
            }
        }

        static FieldInfo[] Fields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out var fs)) return fs;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        list.Add(f);
                return s_fields[type] = list.ToArray();
            }
        }

        // The engine's serialization rules for script fields.
        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) return false;
            return IsSerializableType(f.FieldType, 0);
        }

        static bool IsSerializableType(Type t, int depth)
        {
            if (depth > 1) return false;
            // Every enum passes here, while Unity's serializer only takes enums of 32 bits or
            // less, so a field of a long-based enum is copied here but keeps its initial value in
            // Unity's clone.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.Assembly == s_engine) return !t.IsAbstract || typeof(Object).IsAssignableFrom(t);
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0], depth + 1);
            // A field of a closed generic serializable class is left out here, while Unity
            // serializes fields of concrete generic serializable types.
            if (t.IsGenericType || t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsSerializable;
        }

        static object CopyValue(object v, Dictionary<object, object> map, bool engine, int depth)
        {
            // A null field of a plain serializable class type stays null here, whereas Unity's
            // clone gets a new default instance there unless the field has SerializeReference.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (v is Delegate) return null; // listeners added at run time are not copied
            if (depth > 10) return engine ? v : null;
            if (v is Array a)
            {
                var et = t.GetElementType();
                if (typeof(Delegate).IsAssignableFrom(et)) return Array.CreateInstance(et, 0);
                if (a.Rank != 1 || et.IsPrimitive || et.IsEnum || et == typeof(string) || (et.IsValueType && et.Assembly == s_engine)) return a.Clone();
                var na = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, engine, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var nl = (IList)Activator.CreateInstance(t, src.Count);
                if (typeof(Delegate).IsAssignableFrom(t.GetGenericArguments()[0])) return nl;
                foreach (var e in src) nl.Add(CopyValue(e, map, engine, depth + 1));
                return nl;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                if (!engine) return null;
                var src = (IDictionary)v;
                var nd = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in src) nd[e.Key] = CopyValue(e.Value, map, engine, depth + 1);
                return nd;
            }
            bool engineType = t.Assembly == s_engine;
            if (!engineType && !t.IsSerializable) return engine ? v : null;
            if (!engineType && t.Assembly == typeof(object).Assembly) return v;
            if (engineType && t.IsValueType && !HasRefs(t)) return v;
            object copy;
            // The copy takes the value's runtime type, so a derived instance stays derived, while
            // Unity without SerializeReference stores it as the field's declared type.
            var ctor = t.IsValueType || engineType ? null : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            copy = ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
            // Mapping the original before its fields are copied lets a cycle end and turns an
            // object reached twice into one shared copy, while Unity without SerializeReference
            // gives each reference its own copy.
            map[v] = copy;
            for (var bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engineType && !IsSerialized(f)) continue;
                    f.SetValue(copy, CopyValue(f.GetValue(v), map, engine || engineType, depth + 1));
                }
            return copy;
        }

        static readonly Dictionary<Type, bool> s_hasRefs = new Dictionary<Type, bool>();
        static bool HasRefs(Type t)
        {
            lock (s_hasRefs)
            {
                if (s_hasRefs.TryGetValue(t, out var r)) return r;
                s_hasRefs[t] = false;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasRefs(f.FieldType))) { r = true; break; }
                return s_hasRefs[t] = r;
            }
        }
    }

    internal static class EngineLoopIds
    {
        static int s_next = 1 << 24;
        public static int Next() => System.Threading.Interlocked.Increment(ref s_next);
    }
}
