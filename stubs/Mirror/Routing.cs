// Stand-in for the code Mirror's weaver generates (Mirror networking library): [Command]/[ClientRpc]/[TargetRpc] methods are
// routed and [Server] methods guarded by Lib.Harmony prefixes, [SyncVar]s and NetworkTransforms are polled and sent,
// arguments cross as JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mirror
{
    internal static class Routing
    {
        sealed class Rpc { public MethodInfo mi; public ParameterInfo[] ps; public int kind; } // kind 0 Command, 1 ClientRpc, 2 TargetRpc (connection first)
        sealed class SyncField { public FieldInfo f; public MethodInfo hook; }

        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<string, Rpc> rpcs = new Dictionary<string, Rpc>();
        static readonly Dictionary<Type, SyncField[]> syncFields = new Dictionary<Type, SyncField[]>();
        static bool ready;
        static string allowKey; // the one routed call to run for real: a received message being executed
        static object allowTarget;
        static Dictionary<uint, NetworkIdentity> reading; // where netId arguments are looked up

        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Converters = { new NetRef() },
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
        };

        // Like Unity's serializer: public fields only, no properties.
        static void FieldsOnly(JsonTypeInfo ti)
        {
            if (ti.Kind != JsonTypeInfoKind.Object) return;
            for (int i = ti.Properties.Count - 1; i >= 0; i--)
                if (ti.Properties[i].AttributeProvider is PropertyInfo) ti.Properties.RemoveAt(i);
        }

        internal static string Line(Msg m) => JsonSerializer.Serialize(m, Json);
        static string Ser(object v, Type t) => JsonSerializer.Serialize(v, t, Json);
        static object Deser(string s, Type t) => s == null ? null : JsonSerializer.Deserialize(s, t, Json);

        internal static void Setup()
        {
            if (ready) return;
            ready = true;
            Engine.NetworkUpdate += Tick;
            var harmony = new Harmony("Mirror.StandIn");
            var prefix = new HarmonyMethod(typeof(Routing).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic));
            var serverOnly = new HarmonyMethod(typeof(Routing).GetMethod(nameof(ServerOnly), BindingFlags.Static | BindingFlags.NonPublic));
            var mirror = typeof(NetworkBehaviour).Assembly;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || (asm != mirror && !asm.GetReferencedAssemblies().Any(a => a.Name == mirror.GetName().Name))) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var mi in types.Where(t => !t.ContainsGenericParameters).SelectMany(t => t.GetMethods(All))
                             .Where(m => !m.IsAbstract && m.IsDefined(typeof(ServerAttribute))))
                    harmony.Patch(mi, prefix: serverOnly);
                foreach (var t in types.Where(t => t.IsSubclassOf(typeof(NetworkBehaviour)) && !t.ContainsGenericParameters))
                    foreach (var mi in t.GetMethods(All).Where(m => !m.IsAbstract))
                    {
                        var cmd = mi.GetCustomAttribute<CommandAttribute>();
                        var rpc = mi.GetCustomAttribute<ClientRpcAttribute>();
                        var target = mi.GetCustomAttribute<TargetRpcAttribute>();
                        if (cmd == null && rpc == null && target == null) continue;
                        rpcs[Key(mi)] = new Rpc { mi = mi, ps = mi.GetParameters(), kind = cmd != null ? 0 : rpc != null ? 1 : 2 };
                        harmony.Patch(mi, prefix: prefix);
                    }
            }
        }

        // [Server]: outside an active server the body is skipped with the weaver's warning.
        static bool ServerOnly(MethodBase __originalMethod)
        {
            if (NetworkServer.active) return true;
            var m = (MethodInfo)__originalMethod;
            Debug.LogWarning($"[Server] function '{m.ReturnType.FullName} {m.DeclaringType.FullName}::{m.Name}({Params(m)})' called when server was not active");
            return false;
        }

        static string Key(MethodBase m) => $"{m.DeclaringType.FullName}.{m.Name}({Params(m)})";
        static string Params(MethodBase m) => string.Join(",", m.GetParameters().Select(p => p.ParameterType.FullName));

        // Returns true when the original body must run here: host's own Command, host client's Rpc copy, a received call.
        static bool Prefix(NetworkBehaviour __instance, MethodBase __originalMethod, object[] __args)
        {
            var key = Key(__originalMethod);
            if (key == allowKey && ReferenceEquals(__instance, allowTarget)) { allowKey = null; allowTarget = null; return true; }
            var r = rpcs[key];
            var ni = __instance.netIdentity;
            if (ni == null || ni.netId == 0) { Debug.LogWarning($"{r.mi.Name} called on {__instance.name}, which is not spawned."); return false; }
            int c = Array.IndexOf(ni.behaviours, __instance);
            if (r.kind == 0)
            {
                // Every Command needs ownership in this stub, even one marked requiresAuthority =
                // false, which Mirror lets any client call.
                if (!ni.isOwned) { Debug.LogWarning($"Command {r.mi.Name} called on {__instance.name} without authority."); return false; }
                if (ni.isServer)
                {
                    // The host's own Command goes through its local connection, handled in the next frame as Mirror does.
                    var a = (object[])__args.Clone();
                    Engine.Post(() => { if (__instance != null) Call(__instance, r, a); });
                    return false;
                }
                if (!NetworkClient.isConnected) { Debug.LogWarning($"Command {r.mi.Name} called without an active client."); return false; }
                NetworkClient.Send(Line(new Msg { k = "cmd", n = ni.netId, c = c, m = key, p = Args(r, __args, 0) }));
                return false;
            }
            if (!ni.isServer || !NetworkServer.active) { Debug.LogWarning($"Rpc {r.mi.Name} called on {__instance.name} when the server was not active."); return false; }
            var line = Line(new Msg { k = "rpc", n = ni.netId, c = c, m = key, p = Args(r, __args, r.kind == 2 ? 1 : 0) });
            if (r.kind == 1)
            {
                // Goes to every ready connection, the owner included; this stub never reads
                // ClientRpc's includeOwner, which Mirror honours by skipping the owner's
                // connection when it is false.
                NetworkServer.SendToReady(line);
                return ni.isClient;
            }
            var to = __args[0] as NetworkConnection ?? ni.connectionToClient;
            if (to == null) { Debug.LogWarning($"TargetRpc {r.mi.Name} has no target connection."); return false; }
            if (to.link == null) return ni.isClient;
            to.link.Send(line);
            return false;
        }

        static string Args(Rpc r, object[] args, int from)
            => "[" + string.Join(",", Enumerable.Range(from, args.Length - from).Select(i => Ser(args[i], r.ps[i].ParameterType))) + "]";

        internal static void ReceiveCommand(NetworkConnectionToClient conn, Msg m)
        {
            if (!Find(NetworkServer.spawned, m, out var b, out var r)) return;
            // Only the owner's connection may run a Command here, whatever its requiresAuthority
            // setting; Mirror accepts a requiresAuthority = false Command from any client.
            if (r.kind != 0 || b.netIdentity.connectionToClient != conn) { Debug.LogWarning($"Command {m.m} from {conn} refused."); return; }
            reading = NetworkServer.spawned;
            Invoke(b, r, m.p, null);
        }

        internal static void ReceiveRpc(Msg m)
        {
            if (!Find(NetworkClient.spawned, m, out var b, out var r) || r.kind == 0) return;
            reading = NetworkClient.spawned;
            Invoke(b, r, m.p, r.kind == 2 ? NetworkClient.connection : null);
        }

        static bool Find(Dictionary<uint, NetworkIdentity> d, Msg m, out NetworkBehaviour b, out Rpc r)
        {
            b = null; r = null;
            if (d.TryGetValue(m.n, out var ni) && ni != null && m.c >= 0 && m.c < ni.behaviours.Length
                && rpcs.TryGetValue(m.m ?? "", out r) && r.mi.DeclaringType.IsInstanceOfType(ni.behaviours[m.c]))
            { b = ni.behaviours[m.c]; return true; }
            Debug.LogWarning($"Network call {m.m} for unknown object {m.n} dropped.");
            return false;
        }

        static void Invoke(NetworkBehaviour b, Rpc r, string payload, NetworkConnection first)
        {
            var args = new object[r.ps.Length];
            int from = first != null ? 1 : 0;
            if (from == 1) args[0] = first;
            using (var doc = JsonDocument.Parse(payload))
                for (int i = from; i < args.Length; i++) args[i] = doc.RootElement[i - from].Deserialize(r.ps[i].ParameterType, Json);
            Call(b, r, args);
        }

        static void Call(NetworkBehaviour b, Rpc r, object[] args)
        {
            allowKey = Key(r.mi); allowTarget = b;
            try { r.mi.Invoke(b, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            finally { allowKey = null; allowTarget = null; }
        }

        internal static void Safe(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        // ---- spawning (client side) ----
        internal static void SendSpawn(NetworkConnectionToClient conn, NetworkIdentity ni)
        {
            var states = ni.behaviours.Select(b => Fields(b.GetType()).ToDictionary(f => f.f.Name, f => Ser(f.f.GetValue(b), f.f.FieldType))).ToArray();
            conn.link.Send(Line(new Msg { k = "spawn", n = ni.netId, o = ni.connectionToClient == conn, t = Pose(ni.transform), p = JsonSerializer.Serialize(states, Json) }));
            for (int c = 0; c < ni.behaviours.Length; c++)
                if (ni.behaviours[c] is NetworkTransform nt) conn.link.Send(Line(new Msg { k = "tf", n = ni.netId, c = c, t = Pose(nt.transform) }));
        }

        // Same prefab as the server's, same netId; roles set before Awake, SyncVars (with hooks) after it, then OnStartLocalPlayer.
        internal static void ClientSpawn(Msg m)
        {
            if (NetworkClient.spawned.ContainsKey(m.n)) return;
            // Every spawn message builds the player prefab in this stub, whatever object the
            // server spawned; Mirror picks the prefab registered under the object's asset id.
            var prefab = NetworkManager.singleton.playerPrefab;
            var go = Object.Instantiate(prefab, g =>
            {
                var id = g.GetComponent<NetworkIdentity>();
                if (id == null) id = g.AddComponent<NetworkIdentity>();
                id.netId = m.n; id.isClient = true; id.isLocalPlayer = id.isOwned = m.o;
                id.Bind();
                SetPose(g.transform, m.t);
            });
            var ni = go.GetComponent<NetworkIdentity>();
            NetworkClient.spawned[m.n] = ni;
            var states = JsonSerializer.Deserialize<Dictionary<string, string>[]>(m.p, Json);
            for (int c = 0; c < ni.behaviours.Length && c < states.Length; c++) ApplySync(ni.behaviours[c], states[c]);
            if (!m.o) return;
            NetworkClient.connection.identity = ni;
            foreach (var b in ni.behaviours) Safe(b.OnStartLocalPlayer);
        }

        // ---- SyncVars ----
        static SyncField[] Fields(Type t)
        {
            if (syncFields.TryGetValue(t, out var r)) return r;
            var list = new List<SyncField>();
            for (var x = t; x != null && x != typeof(NetworkBehaviour); x = x.BaseType)
                foreach (var f in x.GetFields(All))
                    if (f.GetCustomAttribute<SyncVarAttribute>() is SyncVarAttribute a)
                        list.Add(new SyncField { f = f, hook = a.hook == null ? null : Hook(t, a.hook, f.FieldType) });
            return syncFields[t] = list.ToArray();
        }

        static MethodInfo Hook(Type t, string name, Type ft)
        {
            for (var x = t; x != null; x = x.BaseType)
                if (x.GetMethod(name, All, null, new[] { ft, ft }, null) is MethodInfo m) return m;
            Debug.LogError($"SyncVar hook {t.Name}.{name}({ft.Name}, {ft.Name}) not found.");
            return null;
        }

        internal static string[] Snapshot(NetworkBehaviour b) => Fields(b.GetType()).Select(f => Ser(f.f.GetValue(b), f.f.FieldType)).ToArray();

        static void CallHook(NetworkBehaviour b, MethodInfo hook, object old, object value)
        {
            if (hook == null) return;
            try { hook.Invoke(b, new[] { old, value }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static void PollSyncVars(NetworkIdentity ni, int c)
        {
            var b = ni.behaviours[c];
            if (b == null) return;
            var fs = Fields(b.GetType());
            if (fs.Length == 0) return;
            b.syncState ??= Snapshot(b);
            Dictionary<string, string> changed = null;
            for (int i = 0; i < fs.Length; i++)
            {
                var value = fs[i].f.GetValue(b);
                var s = Ser(value, fs[i].f.FieldType);
                if (s == b.syncState[i]) continue;
                reading = NetworkServer.spawned;
                var old = Deser(b.syncState[i], fs[i].f.FieldType);
                b.syncState[i] = s;
                (changed ??= new Dictionary<string, string>())[fs[i].f.Name] = s;
                // On a host the hook runs here, at the next network update, and only if the value
                // still differs from the last snapshot. A field set from 1 to 2 and back to 1
                // between two updates gives no hook and no sync message. Mirror's SyncVar setter
                // calls the host's hook at the assignment itself.
                if (ni.isClient) CallHook(b, fs[i].hook, old, value);
            }
            if (changed != null) NetworkServer.SendToReady(Line(new Msg { k = "sync", n = ni.netId, c = c, p = JsonSerializer.Serialize(changed, Json) }));
        }

        internal static void ReceiveSync(Msg m)
        {
            if (NetworkClient.spawned.TryGetValue(m.n, out var ni) && ni != null && m.c >= 0 && m.c < ni.behaviours.Length)
                ApplySync(ni.behaviours[m.c], JsonSerializer.Deserialize<Dictionary<string, string>>(m.p, Json));
        }

        static void ApplySync(NetworkBehaviour b, Dictionary<string, string> values)
        {
            reading = NetworkClient.spawned;
            foreach (var sf in Fields(b.GetType()))
            {
                if (!values.TryGetValue(sf.f.Name, out var s)) continue;
                var old = sf.f.GetValue(b);
                if (Ser(old, sf.f.FieldType) == s) continue;
                var value = Deser(s, sf.f.FieldType);
                sf.f.SetValue(b, value);
                CallHook(b, sf.hook, old, value);
            }
        }

        // ---- NetworkTransform ----
        static string Pose(Transform t)
        {
            Vector3 p = t.localPosition, s = t.localScale;
            Quaternion q = t.localRotation;
            return string.Join(",", new[] { p.x, p.y, p.z, q.x, q.y, q.z, q.w, s.x, s.y, s.z }.Select(f => f.ToString("R", CultureInfo.InvariantCulture)));
        }

        static void SetPose(Transform t, string pose)
        {
            var f = pose.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            t.localPosition = new Vector3(f[0], f[1], f[2]);
            t.localRotation = new Quaternion(f[3], f[4], f[5], f[6]);
            t.localScale = new Vector3(f[7], f[8], f[9]);
        }

        static void PollTransform(NetworkIdentity ni, int c, NetworkTransform nt)
        {
            bool authority = nt.syncDirection == SyncDirection.ServerToClient ? ni.isServer : ni.isOwned;
            if (!authority || !nt.enabled || Time.time < nt.next) return;
            nt.next = Time.time + nt.syncInterval;
            var pose = Pose(nt.transform);
            if (pose == nt.last) return;
            nt.last = pose;
            var line = Line(new Msg { k = "tf", n = ni.netId, c = c, t = pose });
            if (ni.isServer) NetworkServer.SendToReady(line); else NetworkClient.Send(line);
        }

        // from == null: on a client, from the server. Otherwise on the server, from an owner with client authority (relayed on).
        internal static void ReceiveTransform(NetworkConnectionToClient from, Msg m)
        {
            var d = from == null ? NetworkClient.spawned : NetworkServer.spawned;
            if (!d.TryGetValue(m.n, out var ni) || ni == null || m.c < 0 || m.c >= ni.behaviours.Length || !(ni.behaviours[m.c] is NetworkTransform nt)) return;
            if (from != null)
            {
                if (nt.syncDirection != SyncDirection.ClientToServer || ni.connectionToClient != from) return;
                NetworkServer.SendToReady(Line(m), from);
            }
            else if (nt.syncDirection == SyncDirection.ClientToServer && ni.isOwned) return;
            nt.last = m.t;
            // The received pose is applied at once with no smoothing, unlike Mirror's
            // NetworkTransform, which interpolates between buffered snapshots.
            SetPose(nt.transform, m.t);
        }

        static void Tick()
        {
            try
            {
                if (NetworkServer.active)
                    foreach (var ni in NetworkServer.spawned.Values.ToArray())
                        if (ni != null) for (int c = 0; c < ni.behaviours.Length; c++) PollSyncVars(ni, c);
                var set = NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned;
                foreach (var ni in set.Values.ToArray())
                    if (ni != null) for (int c = 0; c < ni.behaviours.Length; c++) if (ni.behaviours[c] is NetworkTransform nt && nt != null) PollTransform(ni, c, nt);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        // NetworkIdentity / GameObject / NetworkBehaviour arguments cross as the netId of their object.
        sealed class NetRef : JsonConverterFactory
        {
            public override bool CanConvert(Type t) => t == typeof(GameObject) || typeof(NetworkIdentity).IsAssignableFrom(t) || typeof(NetworkBehaviour).IsAssignableFrom(t);
            public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o) => (JsonConverter)Activator.CreateInstance(typeof(Conv<>).MakeGenericType(t));

            sealed class Conv<T> : JsonConverter<T> where T : class
            {
                public override void Write(Utf8JsonWriter w, T v, JsonSerializerOptions o)
                {
                    var go = v as GameObject ?? (v as Component)?.gameObject;
                    var ni = go != null ? go.GetComponent<NetworkIdentity>() : null;
                    w.WriteNumberValue(ni != null ? ni.netId : 0);
                }

                public override T Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
                {
                    if (reading == null || !reading.TryGetValue(r.GetUInt32(), out var ni) || ni == null) return null;
                    if (t == typeof(GameObject)) return ni.gameObject as T;
                    if (t == typeof(NetworkIdentity)) return ni as T;
                    return ni.behaviours.FirstOrDefault(t.IsInstanceOfType) as T;
                }
            }
        }
    }
}
