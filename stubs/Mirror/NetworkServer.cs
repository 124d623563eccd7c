// Stand-in for Mirror's NetworkServer/NetworkClient and kcp2k's wire (Mirror networking library): TCP on loopback,
// one JSON message per line, received on background threads and handled on the main thread (Engine.Post).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mirror
{
    internal sealed class Msg { public string k, m, p, t; public uint n; public int c; public bool o; }

    internal sealed class Link
    {
        readonly TcpClient tcp;
        readonly StreamWriter writer;
        public volatile bool closed;

        public Link(TcpClient t)
        {
            tcp = t; t.NoDelay = true;
            writer = new StreamWriter(t.GetStream(), new UTF8Encoding(false));
        }

        public void Start(Action<Msg> onMsg, Action<string> onBad, Action onClose)
        {
            new Thread(() =>
            {
                try
                {
                    var r = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
                    for (string line; (line = r.ReadLine()) != null;)
                    {
                        Msg m = null; string bad = null;
                        try { m = JsonSerializer.Deserialize<Msg>(line, Routing.Json); } catch (Exception e) { bad = e.Message; }
                        Engine.Post(() => { if (closed) return; if (m != null) onMsg(m); else onBad(bad); });
                    }
                }
                catch (Exception) { }
                try { tcp.Close(); } catch (Exception) { }
                Engine.Post(() => { closed = true; onClose(); });
            }) { IsBackground = true, Name = "Mirror link" }.Start();
        }

        public void Send(string line)
        {
            if (closed) return;
            lock (writer)
            {
                try { writer.Write(line); writer.Write('\n'); writer.Flush(); }
                catch (Exception) { Close(); }
            }
        }

        // Graceful: queued data still reaches the peer; the reader thread closes the socket at the peer's end of stream.
        public void Close()
        {
            closed = true;
            try { tcp.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { try { tcp.Close(); } catch (Exception) { } }
        }
    }

    public static class NetworkServer
    {
        public static bool active { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static NetworkConnectionToClient localConnection { get; internal set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        static readonly Dictionary<string, Action<NetworkConnection, string>> handlers = new Dictionary<string, Action<NetworkConnection, string>>();
        static TcpListener listener;
        static int nextConnId = 1;
        static uint nextNetId = 1;

        public static void RegisterHandler<T>(Action<NetworkConnection, T> handler) where T : struct, NetworkMessage
            => handlers[typeof(T).FullName] = (c, p) => handler(c, JsonSerializer.Deserialize<T>(p, Routing.Json));

        // Taken port or 0: the OS picks a free one.
        internal static IPEndPoint Listen(ushort port)
        {
            TcpListener l;
            // Only the loopback address is bound, so peers on other machines cannot connect in
            // this stub, unlike Mirror's KCP transport, which listens on all interfaces.
            try { l = new TcpListener(IPAddress.Loopback, port); l.Start(); }
            catch (SocketException) { l = new TcpListener(IPAddress.Loopback, 0); l.Start(); }
            listener = l; active = true;
            new Thread(() =>
            {
                try { while (true) { var t = l.AcceptTcpClient(); Engine.Post(() => Accept(l, t)); } }
                catch (Exception) { }
            }) { IsBackground = true, Name = "Mirror accept" }.Start();
            return (IPEndPoint)l.LocalEndpoint;
        }

        static void Accept(TcpListener l, TcpClient t)
        {
            if (l != listener || connections.Count >= NetworkManager.singleton.maxConnections) { t.Close(); return; }
            var conn = new NetworkConnectionToClient { connectionId = nextConnId++, link = new Link(t) };
            connections[conn.connectionId] = conn;
            conn.link.Start(m => Receive(conn, m), e => Invalid(conn, e), () => Disconnected(conn));
            NetworkManager.singleton.OnServerConnect(conn);
        }

        static void Invalid(NetworkConnectionToClient conn, string error)
        {
            conn.link.Close();
            NetworkManager.singleton.OnServerError(conn, TransportError.InvalidReceive, error);
        }

        static void Receive(NetworkConnectionToClient conn, Msg m)
        {
            try
            {
                switch (m.k)
                {
                    case "ready": NetworkManager.singleton.OnServerReady(conn); break;
                    case "add": if (conn.identity == null) NetworkManager.singleton.OnServerAddPlayer(conn); break;
                    case "cmd": Routing.ReceiveCommand(conn, m); break;
                    case "tf": Routing.ReceiveTransform(conn, m); break;
                    case "x": StandInMessages.OnServer(conn, m.m, m.p); break;
                    // A message type with no registered handler is dropped silently in this stub,
                    // while Mirror logs an unknown message id and disconnects the sender.
                    case "msg": if (handlers.TryGetValue(m.m ?? "", out var h)) h(conn, m.p); break;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        // A connection left: it leaves `connections` first, then OnServerDisconnect (base destroys its player).
        static void Disconnected(NetworkConnectionToClient conn)
        {
            if (!connections.TryGetValue(conn.connectionId, out var c) || c != conn) return;
            connections.Remove(conn.connectionId);
            conn.isReady = false;
            NetworkManager.singleton.OnServerDisconnect(conn);
        }

        internal static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            if (conn.link != null) foreach (var ni in spawned.Values.ToArray()) if (ni != null) Routing.SendSpawn(conn, ni);
        }

        // Instantiate's beforeWake: the copy knows its netId, owner and roles before Awake.
        internal static void Prepare(GameObject go, NetworkConnectionToClient owner)
        {
            var ni = go.GetComponent<NetworkIdentity>();
            if (ni == null) ni = go.AddComponent<NetworkIdentity>();
            ni.netId = nextNetId++;
            ni.isServer = true;
            ni.isClient = NetworkClient.isHost;
            ni.connectionToClient = owner;
            ni.isLocalPlayer = ni.isOwned = owner != null && owner == localConnection;
            ni.Bind();
        }

        public static void AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            var ni = player.GetComponent<NetworkIdentity>(); // prepared by Instantiate (OnServerAddPlayer)
            conn.identity = ni;
            spawned[ni.netId] = ni;
            foreach (var b in ni.behaviours) b.syncState = Routing.Snapshot(b);
            foreach (var b in ni.behaviours) Routing.Safe(b.OnStartServer);
            if (ni.isClient)
            {
                NetworkClient.spawned[ni.netId] = ni;
                if (ni.isLocalPlayer)
                {
                    NetworkClient.connection.identity = ni;
                    foreach (var b in ni.behaviours) Routing.Safe(b.OnStartLocalPlayer);
                }
            }
            foreach (var c in connections.Values.ToArray()) if (c.isReady && c.link != null) Routing.SendSpawn(c, ni);
        }

        internal static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (var ni in spawned.Values.Where(n => n == null || n.connectionToClient == conn).ToArray())
            {
                spawned.Remove(ni.netId);
                NetworkClient.spawned.Remove(ni.netId);
                SendToReady(Routing.Line(new Msg { k = "destroy", n = ni.netId }));
                if (ni != null) Object.Destroy(ni.gameObject);
            }
            conn.identity = null;
        }

        internal static void SendToReady(string line, NetworkConnection except = null)
        {
            foreach (var c in connections.Values) if (c.isReady && c.link != null && c != except) c.link.Send(line);
        }

        internal static void Shutdown()
        {
            try { listener?.Stop(); } catch (Exception) { }
            listener = null; active = false;
            foreach (var c in connections.Values) c.link?.Close();
            connections.Clear();
            localConnection = null;
            foreach (var ni in spawned.Values) if (ni != null) Object.Destroy(ni.gameObject);
            spawned.Clear();
            nextNetId = 1;
        }
    }

    public static class NetworkClient
    {
        public static bool active { get; private set; }
        public static bool isConnected { get; private set; }
        public static NetworkConnectionToServer connection { get; private set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        internal static bool isHost;
        static Link link;

        internal static void ConnectHost()
        {
            var lc = new NetworkConnectionToClient { connectionId = 0 };
            NetworkServer.localConnection = lc;
            NetworkServer.connections[0] = lc;
            connection = new NetworkConnectionToServer();
            active = isConnected = isHost = true;
        }

        internal static void Connect(string address, int port)
        {
            var conn = connection = new NetworkConnectionToServer();
            active = true;
            Task.Run(async () =>
            {
                var t = new TcpClient();
                try
                {
                    using var cts = new CancellationTokenSource(10000);
                    await t.ConnectAsync(address, port, cts.Token);
                }
                catch (Exception e)
                {
                    t.Dispose();
                    var err = e is OperationCanceledException ? TransportError.Timeout
                        : e is SocketException se && se.SocketErrorCode == SocketError.ConnectionRefused ? TransportError.Refused
                        : e is SocketException se2 && se2.SocketErrorCode == SocketError.HostNotFound ? TransportError.DnsResolve
                        : TransportError.Unexpected;
                    Engine.Post(() => { if (connection == conn) NetworkManager.singleton.ClientFailed(err, $"connecting to {address}:{port} failed: {e.Message}"); });
                    return;
                }
                Engine.Post(() => Connected(conn, t));
            });
        }

        static void Connected(NetworkConnectionToServer conn, TcpClient t)
        {
            if (connection != conn) { t.Close(); return; }
            conn.link = link = new Link(t);
            isConnected = true;
            link.Start(m => Receive(conn, m),
                e => NetworkManager.singleton.ClientFailed(TransportError.InvalidReceive, e),
                () => { if (connection == conn) NetworkManager.singleton.ClientLost(); });
            NetworkManager.singleton.OnClientConnect();
        }

        static void Receive(NetworkConnectionToServer conn, Msg m)
        {
            if (connection != conn) return;
            try
            {
                switch (m.k)
                {
                    case "spawn": Routing.ClientSpawn(m); break;
                    case "destroy": if (spawned.Remove(m.n, out var ni) && ni != null) Object.Destroy(ni.gameObject); break;
                    case "sync": Routing.ReceiveSync(m); break;
                    case "rpc": Routing.ReceiveRpc(m); break;
                    case "tf": Routing.ReceiveTransform(null, m); break;
                    case "x": StandInMessages.OnClient(m.m, m.p); break;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        // The host client's messages to its server are handled in the next network phase, as Mirror queues them.
        internal static void Ready() => SendOrLocal("ready", lc => NetworkManager.singleton.OnServerReady(lc));
        internal static void AddPlayer() => SendOrLocal("add", lc => { if (lc.identity == null) NetworkManager.singleton.OnServerAddPlayer(lc); });

        static void SendOrLocal(string kind, Action<NetworkConnectionToClient> local)
        {
            if (!isHost) { Send(Routing.Line(new Msg { k = kind })); return; }
            var lc = NetworkServer.localConnection;
            Engine.Post(() => { if (NetworkServer.localConnection == lc && lc != null) local(lc); });
        }

        internal static void Send(string line) { if (isConnected) link?.Send(line); }

        internal static void Disconnect()
        {
            link?.Close();
            active = isConnected = false;
        }

        internal static void Shutdown()
        {
            Disconnect();
            link = null;
            if (!isHost) foreach (var ni in spawned.Values) if (ni != null) Object.Destroy(ni.gameObject);
            spawned.Clear();
            connection = null;
            isHost = false;
        }
    }

    internal static class StandInMessages
    {
        static readonly Dictionary<string, Action<NetworkConnectionToClient, string>> server = new Dictionary<string, Action<NetworkConnectionToClient, string>>();
        static readonly Dictionary<string, Action<string>> client = new Dictionary<string, Action<string>>();

        public static void RegisterServer(string kind, Action<NetworkConnectionToClient, string> handler) => server[kind] = handler;
        public static void RegisterClient(string kind, Action<string> handler) => client[kind] = handler;

        public static void SendToServer(string kind, string payload)
        {
            if (!NetworkClient.isHost) { NetworkClient.Send(Routing.Line(new Msg { k = "x", m = kind, p = payload })); return; }
            var lc = NetworkServer.localConnection;
            Engine.Post(() => { if (lc != null && NetworkServer.localConnection == lc) OnServer(lc, kind, payload); });
        }

        public static void SendToClient(NetworkConnectionToClient conn, string kind, string payload)
        {
            if (conn.link != null) { conn.link.Send(Routing.Line(new Msg { k = "x", m = kind, p = payload })); return; }
            var c = NetworkClient.connection;
            Engine.Post(() => { if (c != null && NetworkClient.connection == c) OnClient(kind, payload); });
        }

        public static void SendToAll(string kind, string payload)
        {
            foreach (var c in NetworkServer.connections.Values.ToArray()) SendToClient(c, kind, payload);
        }

        internal static void OnServer(NetworkConnectionToClient conn, string kind, string payload)
        {
            if (server.TryGetValue(kind ?? "", out var h)) h(conn, payload);
        }

        internal static void OnClient(string kind, string payload)
        {
            if (client.TryGetValue(kind ?? "", out var h)) h(payload);
        }
    }
}
