// Stand-in for the Unity engine's serializer-based Instantiate: copies a GameObject tree and remaps references into the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly HashSet<string> stubAssemblies = new HashSet<string> { "UnityEngine", "Mirror", "Dissonance", "Plugins" };

        internal static object Create(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var pairs = new List<(Component, Component)>();
            var root = CloneGo(src, map, pairs);
            foreach (var (s, d) in pairs)
            {
                if (s is Behaviour sb) ((Behaviour)d).enabledValue = sb.enabledValue;
                CopyFields(s, d, map, 0);
            }
            return root;
        }

        static GameObject CloneGo(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, false) { tag = src.tag, layer = src.layer, activeSelfValue = src.activeSelfValue };
            go.components.Clear();
            go.tr = src.tr.CloneFor(go);
            map[src] = go; map[src.tr] = go.tr;
            foreach (var c in src.components)
            {
                if (c == src.tr) { go.components.Add(go.tr); continue; }
                var d = (Component)Create(c.GetType());
                d.go = go;
                go.components.Add(d);
                map[c] = d;
                pairs.Add((c, d));
                if (d is MonoBehaviour mb) Engine.AddBehaviour(mb);
            }
            foreach (var ch in src.tr.children)
            {
                var cg = CloneGo(ch.go, map, pairs);
                cg.tr.par = go.tr;
                go.tr.children.Add(cg.tr);
            }
            return go;
        }

        static bool IsStub(Type t) => stubAssemblies.Contains(t.Assembly.GetName().Name);

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            for (var t = dst.GetType(); t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool stub = IsStub(t);
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsNotSerialized || f.IsLiteral) continue;
                    if (!stub && !(f.IsPublic && !f.IsInitOnly) && !f.IsDefined(typeof(SerializeField))) continue;
                    if (TryCopy(f.GetValue(src), stub, map, depth, out var v)) f.SetValue(dst, v);
                }
            }
        }

        // Unity drops a collection of unserializable items; the stand-ins' own collections share such items.
        static bool Element(object v, bool stub, Dictionary<object, object> map, int depth, out object e)
        {
            if (TryCopy(v, stub, map, depth + 1, out e)) return true;
            e = v;
            return stub && !(v is Delegate);
        }

        static bool TryCopy(object v, bool stub, Dictionary<object, object> map, int depth, out object result)
        {
            result = v;
            // A null field of a serializable class type stays null here, while Unity's serializer
            // fills it with a new instance when copying.
            if (v == null || v is string || v.GetType().IsValueType) return true;
            if (v is Object o) { if (map.TryGetValue(o, out var m)) result = m; return true; }
            if (v is Delegate || depth > 10) return false;
            var type = v.GetType();
            if (v is Array arr)
            {
                var et = type.GetElementType();
                if (arr.Rank != 1 || typeof(Delegate).IsAssignableFrom(et)) return false;
                var copy = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++)
                {
                    if (!Element(arr.GetValue(i), stub, map, depth, out var e)) return false;
                    copy.SetValue(e, i);
                }
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (typeof(Delegate).IsAssignableFrom(type.GetGenericArguments()[0])) return false;
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v)
                {
                    if (!Element(item, stub, map, depth, out var e)) return false;
                    list.Add(e);
                }
                result = list;
                return true;
            }
            if (v is IDictionary dict && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                if (!stub) return false;
                var d = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry e in dict)
                    if (Element(e.Key, stub, map, depth, out var k) && k != null && Element(e.Value, stub, map, depth, out var val)) d[k] = val;
                result = d;
                return true;
            }
            if (v is IEnumerable || !(type.IsSerializable || type.IsDefined(typeof(SerializableAttribute)))) return false;
            var inst = Create(type);
            CopyFields(v, inst, map, depth + 1);
            result = inst;
            return true;
        }
    }
}
