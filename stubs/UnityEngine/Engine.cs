// Stand-in for the Unity player loop (Unity engine): scene loading, object lifecycle, coroutines, destroy queue, frame pacing.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    internal static class Engine
    {
        public static string DataFolder;
        public static RuntimePlatform Platform = RuntimePlatform.LinuxPlayer;
        public static int FrameCount;
        public static bool QuitRequested;
        public static event Action NetworkUpdate;
        public static event Action LateFrame;

        internal static string ActiveScene;
        internal static string Data => DataFolder ?? System.IO.Directory.GetCurrentDirectory();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static bool loading, firstLoadDone;
        static readonly List<GameObject> loadList = new List<GameObject>();
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static readonly Dictionary<(Type, string, int), MethodInfo> messages = new Dictionary<(Type, string, int), MethodInfo>();
        static string pendingScene;
        static AsyncOperation pendingOp;
        static Thread mainThread;
        static double lastFrameTime, nextFrameTime;

        public static void RegisterScene(string name, Action builder) => scenes[name] = builder;
        public static void Post(Action action) => posted.Enqueue(action);
        public static GameObject CreatePrefab(string name) => new GameObject(name) { isPrefabRoot = true };

        static void EnsureMainThread()
        {
            if (mainThread != null) return;
            mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new FrameContext());
        }

        sealed class FrameContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Engine.Post(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        // ---- registry ----
        internal static void Register(GameObject go) { lock (objects) objects.Add(go); if (loading) loadList.Add(go); }
        internal static void AddBehaviour(MonoBehaviour mb) { lock (behaviours) behaviours.Add(mb); }
        internal static GameObject[] Live() { lock (objects) return objects.Where(o => !o.destroyed).ToArray(); }
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in Live())
                if (!go.Root.isPrefabRoot && (includeInactive || go.activeInHierarchy))
                    foreach (var c in go.components.ToArray())
                        if (type.IsInstanceOfType(c)) yield return c;
        }

        // ---- messages ----
        internal static MethodInfo FindMessage(Type type, string name, int argCount)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, name, argCount), out var m)) return m;
                for (var t = type; t != null && m == null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && (argCount < 0 ? x.GetParameters().Length <= 1 : x.GetParameters().Length == argCount));
                return messages[(type, name, argCount)] = m;
            }
        }
        internal static object Invoke(Object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }
        internal static object Call(Object target, string name, params object[] args)
        {
            var m = FindMessage(target.GetType(), name, args?.Length ?? 0);
            return m == null ? null : Invoke(target, m, args != null && args.Length > 0 ? args : null);
        }
        internal static void SendToAll(string method, object arg)
        {
            foreach (var mb in Behaviours())
                if (mb.awoken && !mb.destroyed && mb.go.activeInHierarchy) { if (arg == null) Call(mb, method); else Call(mb, method, arg); }
        }
        static MonoBehaviour[] Behaviours() { lock (behaviours) return behaviours.ToArray(); }

        // ---- lifecycle ----
        internal static void WakeComp(MonoBehaviour mb)
        {
            if (loading || mb.destroyed || !mb.go.activeInHierarchy) return;
            if (!mb.awoken)
            {
                mb.awoken = true;
                Call(mb, "Awake");
                if (mb.destroyed || !mb.go.activeInHierarchy) return;
                Call(mb, "OnApplicationPause", false); // as Unity does when an object starts, after Awake
            }
            if (mb.enabledValue && !mb.enableCalled) { mb.enableCalled = true; Call(mb, "OnEnable"); }
        }
        internal static void Activate(GameObject go)
        {
            if (loading || go.destroyed || !go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray()) if (c is MonoBehaviour mb) WakeComp(mb);
            foreach (var ch in go.tr.children.ToArray()) if (ch.go.activeSelfValue) Activate(ch.go);
        }
        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour mb)
                {
                    StopCoroutines(mb);
                    if (mb.enableCalled) { mb.enableCalled = false; Call(mb, "OnDisable"); }
                }
            foreach (var ch in go.tr.children.ToArray()) Deactivate(ch.go);
        }

        internal static void QueueDestroy(Object obj) { lock (destroyQueue) destroyQueue.Add(obj); }
        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                Deactivate(go);
                DestroyTree(go);
                go.tr.par?.children.Remove(go.tr);
            }
            else obj.destroyed = true;
        }
        static void DestroyTree(GameObject go)
        {
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Call(mb, "OnDestroy");
            foreach (var ch in go.tr.children.ToArray()) DestroyTree(ch.go);
            foreach (var c in go.components) c.destroyed = true;
            go.destroyed = true;
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            lock (coroutines) coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutine(Coroutine co) => co.done = true;
        internal static void StopCoroutines(MonoBehaviour owner)
        {
            lock (coroutines) foreach (var co in coroutines) if (co.owner == (object)owner) co.done = true;
        }
        static void Step(Coroutine co)
        {
            co.wait = null;
            while (!co.done)
            {
                if (co.owner.destroyed || !co.owner.go.activeInHierarchy) { co.done = true; return; }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                co.waitFrame = FrameCount + 1;
                if (y is WaitForSeconds w) co.waitUntil = Time.timeAsDouble + w.seconds;
                return;
            }
        }
        static bool Ready(Coroutine co)
        {
            if (FrameCount < co.waitFrame) return false;
            switch (co.wait)
            {
                case WaitForSeconds _: return Time.timeAsDouble >= co.waitUntil;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.IsDone;
                // Any other yielded object waits exactly one frame, while Unity gives types such
                // as WaitForEndOfFrame and WaitForFixedUpdate their own timing.
                default: return true;
            }
        }
        static void RunCoroutines()
        {
            Coroutine[] list;
            lock (coroutines) list = coroutines.ToArray();
            foreach (var co in list)
                if (!co.done && Ready(co)) Step(co);
            lock (coroutines) coroutines.RemoveAll(c => c.done);
        }

        // ---- scenes ----
        internal static AsyncOperation RequestScene(string name)
        {
            pendingScene = name;
            return pendingOp = new AsyncOperation();
        }
        public static void LoadScene(string name)
        {
            EnsureMainThread();
            if (!scenes.TryGetValue(name, out var builder))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            // Only prefab roots survive a load; there is no exemption for objects kept across
            // loads, unlike Unity's DontDestroyOnLoad.
            foreach (var root in Live().Where(o => o.tr.par == null && !o.isPrefabRoot))
                DestroyNow(root);
            Compact();
            ActiveScene = name;
            loading = true;
            loadList.Clear();
            try { builder(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { loading = false; }
            var built = loadList.ToArray();
            loadList.Clear();
            foreach (var go in built)
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var c in go.components.ToArray()) if (c is MonoBehaviour mb) WakeComp(mb);
            if (!firstLoadDone) { firstLoadDone = true; RunInitializers(); }
        }
        // [RuntimeInitializeOnLoadMethod] methods run once, after the first scene has loaded (its default).
        static void RunInitializers()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var n = asm.GetName().Name;
                if (asm.IsDynamic || n.StartsWith("System") || n.StartsWith("Microsoft") || n == "mscorlib" || n == "netstandard") continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // The attribute's load type is never read, so every marked method runs
                        // here after the first scene, even one that Unity would run before the
                        // scene loads.
                        if (!m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)) || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
            }
        }

        static void Compact()
        {
            lock (objects) objects.RemoveAll(o => o.destroyed);
            lock (behaviours) behaviours.RemoveAll(b => b.destroyed);
        }

        // ---- frame ----
        public static void RunFrame()
        {
            EnsureMainThread();
            double now = Time.clock.Elapsed.TotalSeconds;
            float fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            float dt = FrameCount == 0 ? 1f / fps : (float)(now - lastFrameTime);
            lastFrameTime = now;
            FrameCount++;
            Time.deltaTime = Math.Min(dt, 1f / 3f);
            Time.timeAsDouble += Time.deltaTime;
            Time.time = (float)Time.timeAsDouble;
            Input.BeginFrame();

            Guard(NetworkUpdate);
            for (int n = posted.Count; n > 0 && posted.TryDequeue(out var a); n--) Guard(a);

            foreach (var mb in Behaviours())
                if (mb.enableCalled && !mb.started && !mb.destroyed) Start(mb);
            foreach (var mb in Behaviours())
                if (mb.enableCalled && !mb.destroyed) { if (!mb.started) Start(mb); if (mb.enableCalled) Call(mb, "Update"); }
            RunCoroutines();
            Guard(LateFrame);
            GUI.BeginFrame();
            foreach (var mb in Behaviours())
                if (mb.enableCalled && mb.started && !mb.destroyed && FindMessage(mb.GetType(), "OnGUI", 0) != null)
                {
                    GUI.enabled = true; GUI.color = Color.white;
                    // OnGUI runs once per frame here, while Unity calls it once per GUI event,
                    // such as layout and repaint, often several times a frame.
                    Call(mb, "OnGUI");
                }
            GUI.EndFrame();

            Object[] due;
            lock (destroyQueue) { due = destroyQueue.ToArray(); destroyQueue.Clear(); }
            foreach (var obj in due) DestroyNow(obj);
            Compact();

            if (pendingScene != null)
            {
                var name = pendingScene; var op = pendingOp;
                pendingScene = null; pendingOp = null;
                LoadScene(name);
                op.done = true;
            }

            double frame = 1.0 / fps, end = Time.clock.Elapsed.TotalSeconds;
            nextFrameTime = Math.Max(nextFrameTime + frame, end - frame);
            if (nextFrameTime > end) Thread.Sleep(TimeSpan.FromSeconds(nextFrameTime - end));
        }
        static void Start(MonoBehaviour mb)
        {
            mb.started = true;
            if (Call(mb, "Start") is IEnumerator e && mb.go.activeInHierarchy) StartCoroutine(mb, e);
        }
        static void Guard(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
            {
                try { h(); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
