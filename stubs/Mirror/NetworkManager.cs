// Stand-in for Mirror's NetworkManager and NobleConnect's NobleNetworkManager (Mirror networking library, NobleConnect
// relay): starts/stops host and client on loopback and fires the callbacks where Mirror fires them.
using System.Net;
using System.Net.Sockets;
using kcp2k;
using UnityEngine;

namespace Mirror
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; private set; }
        public string networkAddress = "localhost";
        public int maxConnections = 100;
        public GameObject playerPrefab;
        public Transport transport;
        bool stopping;

        public virtual void Awake()
        {
            singleton = this;
            if (transport == null) transport = GetComponent<Transport>();
            if (transport == null) transport = gameObject.AddComponent<KcpTransport>();
            Transport.active = transport;
        }

        public virtual void Start() => Routing.Setup();

        // Scene unloaded while networking: close sockets quietly (no callbacks on a dying scene).
        protected virtual void OnDestroy()
        {
            if (singleton != this) return;
            if (NetworkClient.connection != null) NetworkClient.Shutdown();
            if (NetworkServer.active) NetworkServer.Shutdown();
        }

        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active) { Debug.LogWarning("StartHost: server or client already started."); return; }
            Routing.Setup();
            IPEndPoint ep;
            try { ep = NetworkServer.Listen(transport.port); }
            catch (SocketException e) { ListenFailed(e.Message); return; }
            // When the requested port is taken, Listen binds a free one and its number is written
            // back here, so the host starts on a different port; Mirror's KCP transport does not
            // move to another port in that case.
            transport.port = (ushort)ep.Port;
            NetworkClient.ConnectHost();
            OnStartHost();
            var lc = NetworkServer.localConnection;
            OnServerConnect(lc);
            Engine.Post(() => { if (NetworkServer.localConnection == lc && lc != null) OnClientConnect(); });
            Listening(ep);
        }

        public void StartClient()
        {
            if (NetworkClient.active) { Debug.LogWarning("StartClient: client already started."); return; }
            Routing.Setup();
            NetworkClient.Connect(networkAddress, transport.port);
        }

        public void StopHost()
        {
            if (stopping || !NetworkServer.active) return;
            stopping = true;
            try
            {
                OnStopHost();
                if (NetworkClient.connection != null) ClientStopped();
                NetworkServer.Shutdown();
            }
            finally { stopping = false; }
        }

        public void StopClient()
        {
            if (stopping) return;
            if (NetworkClient.isHost) StopHost(); else ClientLost();
        }

        internal void ClientFailed(TransportError error, string reason)
        {
            OnClientError(error, reason);
            ClientLost();
        }

        internal void ClientLost()
        {
            if (stopping || NetworkClient.connection == null) return;
            stopping = true;
            try { ClientStopped(); } finally { stopping = false; }
        }

        void ClientStopped()
        {
            NetworkClient.Disconnect();
            try { OnClientDisconnect(); }
            finally { OnStopClient(); NetworkClient.Shutdown(); }
        }

        internal virtual void Listening(IPEndPoint ep) => Debug.Log($"Mirror server listening on {ep}");
        internal virtual void ListenFailed(string error) => Debug.LogError($"Mirror server could not listen: {error}");

        public virtual void OnClientConnect()
        {
            NetworkClient.Ready();
            NetworkClient.AddPlayer();
        }

        public virtual void OnClientDisconnect() => StopClient();

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            if (playerPrefab == null) { Debug.LogError("The PlayerPrefab is empty on the NetworkManager."); return; }
            var player = Object.Instantiate(playerPrefab, go => NetworkServer.Prepare(go, conn));
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        public virtual void OnServerReady(NetworkConnectionToClient conn) => NetworkServer.SetClientReady(conn);
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => NetworkServer.DestroyPlayerForConnection(conn);

        // Mirror's notification hooks: no-ops unless overridden.
        public virtual void OnStartHost() { }
        public virtual void OnStopHost() { }
        public virtual void OnStopClient() { }
        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }
        public virtual void OnServerError(NetworkConnectionToClient conn, TransportError error, string reason) { }
        public virtual void OnClientError(TransportError error, string reason) { }
    }
}

namespace NobleConnect.Mirror
{
    // The relay is the host's own loopback listener: after StartHost, OnServerPrepared gets its address and port.
    public class NobleNetworkManager : global::Mirror.NetworkManager
    {
        public int networkPort { get => transport.port; set => transport.port = (ushort)value; }

        public virtual void OnServerPrepared(string hostAddress, ushort hostPort) => Debug.Log($"Relay prepared at {hostAddress}:{hostPort}");

        public virtual void OnFatalError(string error)
        {
            if (global::Mirror.NetworkServer.active) StopHost(); else StopClient();
        }

        internal override void Listening(IPEndPoint ep)
        {
            var address = ep.Address.ToString();
            var port = (ushort)ep.Port;
            Engine.Post(() => { if (global::Mirror.NetworkServer.active) OnServerPrepared(address, port); });
        }

        internal override void ListenFailed(string error) => OnFatalError("Relay could not be allocated: " + error);
    }
}
