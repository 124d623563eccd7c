/*
 * Extends the NobleConnect network manager for Mirror: it logs each connection event, forwards it
 * to public Action hooks that other code subscribes to, and publishes the hosted server as a
 * MatchUp match. Awake sets the static instance. Start fetches the Matchmaker and hooks its
 * lost-connection callback. OnServerPrepared records the host address and port and creates the
 * match. RequestCreateOnlyMatch reuses that stored address and port, so it depends on
 * OnServerPrepared having run first. Stopping the host destroys any current match.
 */
using System;
using System.Collections.Generic;
using Mirror;
using NobleConnect.Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using MatchUp;

namespace ObraLia
{
    public class ObraLiaNetworkManager : NobleNetworkManager {
        /// <summary>
        /// Assigned in Awake, so it stays null until a manager has woken and then refers to the
        /// last one that woke.
        /// </summary>
        public static ObraLiaNetworkManager instance;
        /// <summary>
        /// Fetched in Start, and every matchmaking call below goes through it.
        /// </summary>
        Matchmaker matchUp;

        /// <summary>
        /// Hooks are raised with ?.Invoke, so they may have no subscribers, and most fire only
        /// after the base override has run.
        /// </summary>
        public Action OnClientConnected;
        public Action OnClientDisconnected;
        public Action OnGotFatalError;
        public Action OnClientGotError;
        public Action OnMatchmakingServerLostConnection;
        public Action<NetworkConnectionToClient> OnNewPlayerJoined;
        public Action<NetworkConnectionToClient> OnPlayerLeft;
        public Action<bool, Match> OnMatchCreated;

        /// <summary>
        /// Written by OnServerPrepared and read by RequestCreateOnlyMatch; until then they hold
        /// null and 0.
        /// </summary>
        private string _hostAddress;
        private ushort _hostPort;

        public override void Awake() {
            base.Awake();
            instance = this;
        }

        public override void Start() {
            base.Start();
            matchUp = GetComponent<Matchmaker>();
            // The Matchmaker must be on this GameObject, or GetComponent returns null and this
            // assignment throws.
            matchUp.onLostConnectionToMatchmakingServer = OnLostConnectionToMatchmakingServer;
        }

        public override void OnStartHost() {
            base.OnStartHost();
            Debug.Log("Host has started.");
        }

        public override void OnStopHost() {
            base.OnStopHost();
            // A host that never published a match skips the matchmaking call.
            if (this.matchUp.currentMatch != null)
            {
                this.matchUp.DestroyMatch(null);
            }
            Debug.Log("Host has stopped.");
        }

        public override void OnClientConnect() {
            Debug.Log("ObraLiaNetworkManager.OnClientConnect() クライアントが接続された");
            // Only a NullReferenceException is turned into OnClientGotError, and other exceptions
            // propagate; if the base call throws, OnClientConnected is not raised.
            try {
                base.OnClientConnect();
                this.OnClientConnected?.Invoke();
            }
            catch (NullReferenceException e)
            {
                Debug.LogWarning("OnClientConnectで例外発生 OnClientErrorをコールする " + e);
                this.OnClientGotError?.Invoke();
            }
        }

        public override void OnStopClient() {
            Debug.Log("ObraLiaNetworkManager.OnStopClient() クライアントが停止された");
            base.OnStopClient();
        }

        public override void OnClientDisconnect() {
            Debug.Log("ObraLiaNetworkManager.OnClientDisconnect()  クライアントが切断された");
            base.OnClientDisconnect();
            this.OnClientDisconnected?.Invoke();
        }

        public override void OnFatalError(string error) {
            Debug.LogError("ObraLiaNetworkManager.OnFatalError()" + error);
            base.OnFatalError(error);
            this.OnGotFatalError?.Invoke();
        }

        public override void OnServerAddPlayer(NetworkConnectionToClient conn) {
            Debug.Log("ObraLiaNetworkManager.OnServerAddPlayer()");
            base.OnServerAddPlayer(conn);
            OnNewPlayerJoined?.Invoke(conn);
        }

        public override void OnServerConnect(NetworkConnectionToClient conn) {
            base.OnServerConnect(conn);
        }

        public override void OnServerReady(NetworkConnectionToClient conn) {
            base.OnServerReady(conn);
        }

        public override void OnServerError(NetworkConnectionToClient conn, TransportError error, string reason) {
            Debug.LogError($"ObraLiaNetworkManager.OnServerError() error={error} reason={reason}");
            base.OnServerError(conn, error, reason);
        }

        public override void OnClientError(TransportError error, string reason) {
            Debug.LogWarning($"ObraLiaNetworkManager.OnClientError() error={error} reason={reason}");
            base.OnClientError(error, reason);
            OnClientGotError?.Invoke();
        }

        public override void OnServerDisconnect(NetworkConnectionToClient conn) {
            Debug.Log("ObraLiaNetworkManager.OnServerDisconnect()");
            // The guard lets OnPlayerLeft still fire for this connection when the base disconnect
            // logic throws, and the exception is only logged.
            try
            {
                base.OnServerDisconnect(conn);
            }
            catch (Exception e)
            {
                Debug.LogWarning(e);
            }

            OnPlayerLeft?.Invoke(conn);
        }

        void OnLostConnectionToMatchmakingServer(Exception ex)
        {
            Debug.LogError($"マッチメイキングサーバーで例外発生{ex}");
            OnMatchmakingServerLostConnection?.Invoke();
        }

        public override void OnServerPrepared(string hostAddress, ushort hostPort)
        {
            Debug.Log($"OnServerPrepared( hostAddress={hostAddress}, hostPort={hostPort})");

            _hostAddress = hostAddress;
            _hostPort = hostPort;

            // Local time, formatted with the room manager's CreatedAtFormat.
            string dateString = DateTime.Now.ToString(ObraLiaRoomManager.CreatedAtFormat);
            // The port is stored as an int, and every ushort value from 0 to 65535 fits.
            Dictionary<string, MatchData> matchData = new Dictionary<string, MatchData>
            {
                {ObraLiaRoomManager.MatchKeyHostAddress, hostAddress},
                {ObraLiaRoomManager.MatchKeyHostPort, (int)hostPort},
                {ObraLiaRoomManager.MatchKeyRoomId, ObraLiaGameManager.Instance.RoomId},
                {ObraLiaRoomManager.MatchKeyCreatedAt, dateString}
            };
            
            // Match size is maxConnections + 1, so 4 gives 5. The outcome reaches subscribers only
            // through OnMatchCreated inside the callback.
            matchUp.CreateMatch(maxConnections + 1, matchData, (success, match) =>
            {
                Debug.Log($"Match Created success={success} match={match}");
                OnMatchCreated?.Invoke(success, match);
            });

            Debug.Log("Creating match: " + hostAddress + ":" + hostPort);
        }

        public void RequestCreateOnlyMatch(Dictionary<string, MatchData> matchDataDic, Action<bool, Match> callback)
        {
            string dateString = DateTime.Now.ToString(ObraLiaRoomManager.CreatedAtFormat);
            Dictionary<string, MatchData> matchDataStandard = new Dictionary<string, MatchData>
            {
                {ObraLiaRoomManager.MatchKeyHostAddress, _hostAddress},
                {ObraLiaRoomManager.MatchKeyHostPort, (int)_hostPort},
                {ObraLiaRoomManager.MatchKeyRoomId, ObraLiaGameManager.Instance.RoomId},
                {ObraLiaRoomManager.MatchKeyCreatedAt, dateString}
            };

            // Caller entries overwrite the standard ones, so passing the RoomId key replaces the
            // game manager's room id. An empty dictionary leaves the standard data as built, and a
            // null one throws here.
            foreach (var kv in matchDataDic)
            {
                matchDataStandard[kv.Key] = kv.Value;
            }

            // Same size rule as OnServerPrepared, but the result goes only to the caller's
            // callback, not to OnMatchCreated.
            matchUp.CreateMatch(maxConnections + 1, matchDataStandard, (success, match) =>
            {
                Debug.Log($"Match Created success={success} match={match}");
                callback?.Invoke(success, match);
            });

            Debug.Log("Creating match: " + _hostAddress + ":" + _hostPort);
        }
    }
}
