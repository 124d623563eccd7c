// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour (Unity engine): real lifecycle on the stand-in frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform tr;
        internal bool activeSelfValue = true;
        internal bool isPrefabRoot;
        string _tag = "Untagged";

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            Init(name, components.Contains(typeof(RectTransform)));
            foreach (var t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }
        internal GameObject(string name, bool rect) { Init(name, rect); }
        void Init(string name, bool rect)
        {
            this.name = name;
            tr = rect ? new RectTransform() : new Transform();
            tr.go = this;
            components.Add(tr);
            Engine.Register(this);
        }

        public Transform transform { get { Alive(); return tr; } }
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted here, while Unity throws for a tag that is not defined.
        /// </summary>
        public string tag { get => _tag; set => _tag = value ?? "Untagged"; }
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        internal GameObject Root { get { var t = tr; while (t.par != null) t = t.par; return t.go; } }
        internal bool ActiveChain => activeSelfValue && (tr.par == null || tr.par.go.ActiveChain);
        public bool activeInHierarchy => !destroyed && ActiveChain && !Root.isPrefabRoot;
        public bool CompareTag(string tag) => _tag == tag;

        public void SetActive(bool value)
        {
            if (destroyed || activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            bool now = activeInHierarchy;
            if (!was && now) Engine.Activate(this);
            else if (was && !now) Engine.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform)) return tr is RectTransform ? null : tr.ToRect();
            if (type == typeof(Transform)) return null;
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Cloner.Create(type);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) { Engine.AddBehaviour(mb); if (activeInHierarchy) Engine.WakeComp(mb); }
            return c;
        }

        public T GetComponent<T>() { Alive(); foreach (var c in components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { Alive(); foreach (var c in components) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() { Alive(); return components.OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = tr; t != null; t = t.par)
                if (includeInactive || t.go.ActiveChain) { var c = t.go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            Alive();
            if (!includeInactive && !ActiveChain) yield break;
            foreach (var c in components.ToArray()) if (c is T t) yield return t;
            foreach (var ch in tr.children.ToArray())
                foreach (var c in ch.go.InChildren<T>(includeInactive)) yield return c;
        }

        public void SendMessage(string methodName, object value)
        {
            bool found = false;
            foreach (var mb in components.OfType<MonoBehaviour>().ToArray())
            {
                var m = Engine.FindMessage(mb.GetType(), methodName, -1);
                if (m == null) continue;
                found = true;
                var args = m.GetParameters().Length == 0 ? null : new[] { ConvertArg(value, m.GetParameters()[0].ParameterType) };
                Engine.Invoke(mb, m, args);
            }
            if (!found)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        static object ConvertArg(object v, Type t) => v == null || t.IsInstanceOfType(v) ? v : Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Only whole names match here; Unity's Find also takes a path with '/' separators, which
        /// matches nothing in this stub.
        /// </summary>
        public static GameObject Find(string name) => Engine.Live().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        public static GameObject FindWithTag(string tag) => Engine.Live().FirstOrDefault(g => g._tag == tag && g.activeInHierarchy);
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject { get { Alive(); return go; } }
        public Transform transform { get { Alive(); return go.tr; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour mb && mb.awoken && !destroyed)
                {
                    if (value && go.activeInHierarchy && !mb.enableCalled) { mb.enableCalled = true; Engine.Call(mb, "OnEnable"); }
                    else if (!value && mb.enableCalled) { mb.enableCalled = false; Engine.Call(mb, "OnDisable"); }
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enableCalled, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) Engine.StopCoroutine(routine); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public string fileName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}
