/*
 * Client for the matchmaking server over one TCP connection. BeginConnect starts a background
 * thread that connects, then reads frames made of an int32 command and a length-prefixed string.
 * The thread pushes each frame, a connected marker or the failure into a concurrent inbox, which
 * Update drains on the main thread. Each request writes a frame and queues its reply callback, and
 * replies are handed to callbacks strictly in send order. The first reply supplies the client ID
 * and external IP and sets ready; Request refuses to send before that, and Close fails every
 * queued callback with null.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using kcp2k;
using Mirror;
using NobleConnect.Mirror;
using UnityEngine;

//=======================================================================
namespace MatchUp {
    // MatchUp client: one TCP connection to the matchmaking server, read on a background thread, results handled in Update.
    public class Matchmaker : MonoBehaviour {
        public string                   matchmakerURL  = "127.0.0.1";
        public int                      matchmakerPort = 20205;
        public static string            externalIP;
        public Match                    currentMatch;
        public Action<Exception>        onLostConnectionToMatchmakingServer;

        string                          internalIP;
        long                            clientID = -1;
        Conn                            conn;
        bool                            ready;
        /// <summary>
        /// Each item carries the Conn it came from, so Update drops items from a closed connection
        /// instead of taking them as replies on a newer one.
        /// </summary>
        readonly ConcurrentQueue<(Conn conn, Message msg, Exception error)> inbox = new ConcurrentQueue<(Conn, Message, Exception)>();
        /// <summary>
        /// Reply callbacks in send order; a null argument means the request failed or the
        /// connection closed.
        /// </summary>
        readonly Queue<Action<string>>  pending = new Queue<Action<string>>();

        public bool IsReady => ready;

        class Conn {
            public TcpClient    tcp = new TcpClient();
            public BinaryWriter writer;
        }


        //CONNECTION-------------------------------
        void Start() {
            BeginConnect();
        }

        public IEnumerator ConnectToMatchmaker() {
            BeginConnect();
            // Also ends when the attempt fails, because Close sets conn to null.
            while (conn != null && !ready)
                yield return null;
        }

        void BeginConnect() {
            // Keeps Start and ConnectToMatchmaker from both starting a connection.
            if (conn != null)
                return;

            var    c    = conn = new Conn();
            string host = matchmakerURL;
            int    port = matchmakerPort;
            new Thread(() => {
                try {
                    // Waits at most 5000 ms; Wait wraps connect failures in AggregateException,
                    // which the catch below unwraps.
                    if (!c.tcp.ConnectAsync(host, port).Wait(5000))
                        throw new TimeoutException("connect timed out");
                    var stream = c.tcp.GetStream();
                    c.writer = new BinaryWriter(stream);
                    // A null message with no error tells Update that the socket is up.
                    inbox.Enqueue((c, null, null));

                    var reader = new BinaryReader(stream);
                    // Loops until a read throws, which Close causes by closing the socket; that
                    // last error is then ignored because conn has changed.
                    while (true)
                        inbox.Enqueue((c, new Message((Command)reader.ReadInt32(), reader.ReadString()), null));
                }
                catch (Exception e) {
                    inbox.Enqueue((c, null, e is AggregateException a ? a.InnerException : e));
                }
            }) { IsBackground = true, Name = "MatchUp" }.Start();
        }

        void Update() {
            while (inbox.TryDequeue(out var item)) {
                if (item.conn != conn)
                    continue;

                if (item.error != null)
                    Drop(item.error);
                else if (item.msg == null)
                    Send(Command.GET_EXTERNAL_IP, "", OnExternalIP);
                else if (pending.Count > 0)
                    pending.Dequeue()(item.msg.payload);
            }
        }

        void OnExternalIP(string reply) {
            if (reply == null)
                return;

            // The reply holds the client ID before the first comma and the external IP after it.
            int comma = reply.IndexOf(',');
            clientID   = long.Parse(reply.Substring(0, comma));
            externalIP = reply.Substring(comma + 1);
            var local = ((IPEndPoint)conn.tcp.Client.LocalEndPoint).Address;
            // An IPv4-mapped IPv6 local address is reduced to plain IPv4 text.
            internalIP = (local.IsIPv4MappedToIPv6 ? local.MapToIPv4() : local).ToString();
            ready = true;
            Debug.Log($"Match Up: connected to {matchmakerURL}:{matchmakerPort} externalIP={externalIP}");
        }

        void Drop(Exception e) {
            // Read before Close clears it, to tell a lost session apart from a failed first
            // connect.
            bool wasReady = ready;
            Close();
            if (wasReady) {
                Debug.LogWarning("Match Up: lost connection to the matchmaking server: " + e.Message);
                onLostConnectionToMatchmakingServer?.Invoke(e);
            }
            else {
                Debug.LogWarning($"Match Up: could not connect to {matchmakerURL}:{matchmakerPort}: {e.Message}");
            }
        }

        void Close() {
            var c = conn;
            conn  = null;
            ready = false;
            try {
                c?.tcp.Close();
            }
            catch (Exception) { }

            // These callbacks run after conn is cleared, so any request they make is answered with
            // null at once instead of being queued.
            while (pending.Count > 0)
                pending.Dequeue()(null);
        }

        public void Disconnect() {
            Close();
        }

        void OnDestroy() {
            Close();
        }


        //REQUESTS-------------------------------
        void Send(Command command, string payload, Action<string> onReply) {
            if (conn?.writer == null) {
                onReply(null);
                return;
            }

            try {
                conn.writer.Write((int)command);
                conn.writer.Write(payload);
                conn.writer.Flush();
                // Queued only after a successful write, so a failed send never leaves a callback
                // waiting.
                pending.Enqueue(onReply);
            }
            catch (Exception e) {
                // The callback gets null before Drop runs, so Close does not invoke it a second
                // time.
                onReply(null);
                Drop(e);
            }
        }

        void Request(Command command, string payload, Action<string> onReply) {
            if (!ready) {
                Debug.LogWarning($"Match Up: {command} while not connected");
                onReply(null);
                return;
            }

            Send(command, payload, onReply);
        }


        //PUBLIC - matches-------------------------------
        public void CreateMatch(int maxClients, Dictionary<string, MatchData> matchData, Action<bool, Match> onCreateMatch) {
            var match = new Match(-1, matchData) { clientID = clientID };
            // Adds externalIP, internalIP and mirrorPort (the KCP port, else 0) to the caller's
            // own dictionary before it is serialized.
            matchData["externalIP"] = externalIP;
            matchData["internalIP"] = internalIP;
            matchData["mirrorPort"] = Transport.active is KcpTransport kcp ? kcp.Port : 0;
            Request(Command.CREATE_MATCH, Match.Serialize(maxClients, matchData), reply => {
                // Success needs a numeric reply of 0 or more; only then does the match get its ID
                // and become current.
                bool ok = long.TryParse(reply, out long id) && id >= 0;
                if (ok) {
                    match.id     = id;
                    currentMatch = match;
                }
                onCreateMatch(ok, match);
            });
        }

        public void GetMatchList(Action<bool, Match[]> onMatchListReceived, int pageNumber = 0, int resultsPerPage = int.MaxValue, List<MatchFilter> filters = null, bool includeMatchData = true) {
            // The defaults give a payload that starts "0,2147483647,1|", followed by the
            // serialized filters.
            string payload = pageNumber + "," + resultsPerPage + "," + (includeMatchData ? 1 : 0) + "|" + MatchFilter.Serialize(filters);
            Request(Command.GET_MATCH_LIST, payload, reply => {
                var list = new List<Match>();
                // An empty reply yields an empty list with success; pos++ skips the one character
                // after each parsed match.
                for (int pos = 0; reply != null && pos < reply.Length; pos++)
                    list.Add(ParseMatch(reply, ref pos));
                onMatchListReceived?.Invoke(reply != null, reply == null ? null : list.ToArray());
            });
        }

        public void JoinMatch(Match match, Action<bool, Match> onJoinMatch = null) {
            Request(Command.JOIN_MATCH, match.id.ToString(), reply => {
                int pos    = 0;
                // A null or empty reply means the join failed, and currentMatch is kept.
                var joined = string.IsNullOrEmpty(reply) ? null : ParseMatch(reply, ref pos);
                if (joined != null)
                    currentMatch = joined;
                onJoinMatch?.Invoke(joined != null, joined);
            });
        }

        public void LeaveMatch(Action<bool> onLeaveMatch = null) {
            EndMatch(Command.LEAVE_MATCH, onLeaveMatch);
        }

        public void DestroyMatch(Action<bool> onDestroyMatch = null) {
            EndMatch(Command.DESTROY_MATCH, onDestroyMatch);
        }

        void EndMatch(Command command, Action<bool> callback) {
            if (currentMatch == null) {
                callback?.Invoke(false);
                return;
            }

            string id = currentMatch.id.ToString();
            // currentMatch is cleared before the request, whatever the server answers; success is
            // a reply of exactly "1".
            currentMatch = null;
            Request(command, id, reply => callback?.Invoke(reply == "1"));
        }

        public void SetMatchData(string key, MatchData value, Action<bool, Match> onSetMatchData = null) {
            SetMatchData(new Dictionary<string, MatchData> { { key, value } }, onSetMatchData);
        }

        public void SetMatchData(Dictionary<string, MatchData> matchData, Action<bool, Match> onSetMatchData = null) {
            var match = currentMatch;
            if (match == null) {
                onSetMatchData?.Invoke(false, null);
                return;
            }

            // The local copy is updated first, then replaced by the server's full data when a
            // non-empty reply arrives.
            foreach (var kv in matchData)
                match.matchData[kv.Key] = kv.Value;
            Request(Command.SET_MATCH_DATA, match.id + "|" + MatchData.SerializeDictionary(matchData), reply => {
                int pos = 0;
                if (!string.IsNullOrEmpty(reply))
                    match.matchData = ParseMatch(reply, ref pos).matchData;
                onSetMatchData?.Invoke(!string.IsNullOrEmpty(reply), match);
            });
        }

        // "id,clientID|entries"; pos ends after the entries.
        static Match ParseMatch(string text, ref int pos) {
            // Example: "5,3|" followed by entries gives id 5 and owner 3, with pos just after the
            // bar where the entries start.
            int  comma = text.IndexOf(',', pos);
            int  bar   = text.IndexOf('|', comma);
            long id    = long.Parse(text.Substring(pos, comma - pos));
            long owner = long.Parse(text.Substring(comma + 1, bar - comma - 1));
            pos = bar + 1;
            return new Match(id, MatchData.ParseDictionary(text, ref pos)) { clientID = owner };
        }


        //UTILITIES-------------------------------
        public static void SetTransportPort(int port) {
            // Sets the port on whichever of the KCP transport and the Noble network manager is
            // active.
            if (Transport.active is KcpTransport kcp)
                kcp.Port = (ushort)port;
            if (NetworkManager.singleton is NobleNetworkManager noble)
                noble.networkPort = port;
        }

        public static string PickCorrectAddressToConnectTo(string hostExternalIP, string hostInternalIP) {
            return hostExternalIP == externalIP ? hostInternalIP : hostExternalIP;
        }
    }
}
