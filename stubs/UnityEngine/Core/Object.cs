// Stand-in for UnityEngine.Object, ScriptableObject, TextAsset and Resources (Unity engine): Unity null semantics, deferred Destroy, deep-copy Instantiate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        internal int id = Interlocked.Increment(ref lastId);
        internal volatile bool destroyed;
        string _name = "";
        internal void Alive() { if (destroyed) throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it."); }
        internal void NewId() { id = Interlocked.Increment(ref lastId); destroyed = false; }

        public string name
        {
            get => this is Component c && c.go != null ? c.go.name : _name;
            set { if (this is Component c && c.go != null) c.go.name = value; else _name = value; }
        }
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static void Destroy(Object obj) { if (!(obj is null)) Engine.QueueDestroy(obj); }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null);
        internal static T Instantiate<T>(T original, Action<GameObject> beforeWake) where T : Object => Clone(original, null, beforeWake);

        // Copies a GameObject (or a component's GameObject): the project instantiates nothing else.
        static T Clone<T>(T original, Transform parent, Action<GameObject> beforeWake) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            // A ScriptableObject or TextAsset fails the Component cast here and throws, while
            // Unity's Instantiate returns a copy of such an object.
            var srcGo = original as GameObject ?? ((Component)(Object)original).go;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = Cloner.CloneTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            if (parent != null) root.tr.SetParent(parent, false, false);
            beforeWake?.Invoke(root);
            if (root.activeInHierarchy) Engine.Activate(root);
            return (T)map[original];
        }

        public static T FindObjectOfType<T>() where T : Object => (T)Engine.FindAll(typeof(T), false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
    }

    public class MissingReferenceException : SystemException { public MissingReferenceException(string message) : base(message) { } }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Cloner.Create(typeof(T));
        }
    }

    public class TextAsset : Object
    {
        readonly string _text;
        public TextAsset(string text) { _text = text ?? ""; }
        public string text => _text;
        public override string ToString() => _text;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        internal static void Register(string path, Object asset) { lock (assets) assets[path] = asset; }
        /// <summary>
        /// Only paths given to Register are found and nothing is read from disk, unlike Unity,
        /// which loads assets from the build's Resources folders; an unknown path gives null in
        /// both.
        /// </summary>
        public static T Load<T>(string path) where T : Object { lock (assets) return assets.TryGetValue(path, out var a) && a ? a as T : null; }
    }
}
