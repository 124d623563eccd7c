// Entering the room (counselor hosts, client joins, client waits and join failures), and the rules under them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using MatchUp;
using ObraLia;
using Xunit;
using static Tests.HostRun;
using Match = MatchUp.Match;

namespace Tests
{
    /// <summary>
    /// Scripted entry runs with live hosts, optional raw matchmaker peers and a shared StubServer,
    /// plus in-process checks of the room expiry rules.
    /// </summary>
    public class EnterRoomTests
    {
        /// <summary>
        /// The waiting dialog's single button is Group1/OK, labelled cancel, so this click cancels
        /// the wait.
        /// </summary>
        const string E = "Canvas/Prepare/EnterRoom/", Cancel = "click Canvas/Dialog/Base/Group1/OK";
        /// <summary>
        /// Binding flags for the private static ObraLiaRoomManager methods read by reflection in
        /// Rules.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;

        // Login, avatar (and for the counselor background) choice, nickname and comment; Enter clicks the entry button.
        static string Ready(string id, string pwd, string nick, string comment) =>
            $"wait 2\ntype Canvas/Prepare/Login/IdInput {id}\ntype Canvas/Prepare/Login/PasswordInput {pwd}\n" +
            "click Canvas/Prepare/Login/LoginButton\nwait 3\nclick Canvas/Prepare/AvatarSelect/DecideButton\nwait 1\n" +
            (id == "counselor1" ? "click Canvas/Prepare/BackgroundSelect/DecideButton\nwait 1\n" : "") +
            $"type {E}NicknameInput {nick}\n" + (comment == null ? "" : $"type {E}CommentInput {comment}\n");

        /// <summary>
        /// The Enter click is kept separate from Ready so a run can stop on the entry screen and
        /// click later.
        /// </summary>
        const string Enter = "click " + E + "EnterButton";
        /// <summary>
        /// The counselor passes no comment, so its script never types into CommentInput; the
        /// client's comment "Hello" is the message later checked on the host.
        /// </summary>
        static readonly string Counselor = Ready("counselor1", "pass1", "Sato", null) + Enter, Client = Ready("client1", "pass2", "Tanaka", "Hello") + Enter;

        // A host given SCRIPT at once.
        static Live Start(StubServer s, string script)
        {
            // The host starts and receives the whole script at once; callers add more steps with
            // Do while it runs.
            var h = new Live(s);
            h.Do(script);
            return h;
        }

        /// <summary>
        /// Polls done every 100 ms and throws TimeoutException after the given seconds, using
        /// context, usually the output so far, as the message so a failure shows what happened.
        /// </summary>
        static void Until(Func<bool> done, string context, int seconds = 90)
        {
            var sw = Stopwatch.StartNew();
            while (!done()) { if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException(context); Thread.Sleep(100); }
        }

        /// <summary>
        /// Local time shifted by the given hours in the MM/dd/yyyy HH:mm:ss form with invariant
        /// culture; At(-2) is two hours ago.
        /// </summary>
        static string At(double hours) => DateTime.Now.AddHours(hours).ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

        static Dictionary<string, MatchData> Room(string room, int port, string created, string drop = null)
        {
            var d = new Dictionary<string, MatchData> { ["HostAddress"] = "127.0.0.1", ["HostPort"] = port, ["RoomId"] = room, ["CreatedAt"] = created };
            if (drop != null) d.Remove(drop);
            return d;
        }

        /// <summary>
        /// Binds an ephemeral loopback port and releases it at once, so nothing listens there and
        /// any connection to it fails.
        /// </summary>
        static int DeadPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        // Another device's matchmaker connection speaking the MatchUp wire protocol (its matches live while it stays connected).
        sealed class Peer : IDisposable
        {
            readonly TcpClient tcp;
            readonly BinaryWriter w;
            readonly BinaryReader r;
            public Peer(int port) { tcp = new TcpClient("127.0.0.1", port); w = new BinaryWriter(tcp.GetStream()); r = new BinaryReader(tcp.GetStream()); }
            /// <summary>
            /// One request and reply: the command as an int, the payload string, then an int that
            /// is read and discarded, and the reply string; calls must not overlap on one Peer.
            /// </summary>
            public string Ask(Command c, string payload) { w.Write((int)c); w.Write(payload); w.Flush(); r.ReadInt32(); return r.ReadString(); }
            /// <summary>
            /// Six places by default; a smaller maxClients makes the matchmaker refuse joins once
            /// they are taken.
            /// </summary>
            public string Create(Dictionary<string, MatchData> data, int maxClients = 6) => Ask(Command.CREATE_MATCH, Match.Serialize(maxClients, data));
            /// <summary>
            /// Closing the connection makes the matchmaker drop every match this peer created.
            /// </summary>
            public void Dispose() => tcp.Dispose();
        }

        [Fact]
        public void CounselorHostsPublishesAndRefreshesMatch()
        {
            using var server = new StubServer();
            using var c = Start(server, Counselor);
            const string set = "set GameManager ObraLiaRoomManager ";
            // Waits until the counselor holds its own match before the refresh timer is moved.
            Until(() => c.Out.Contains("現在のマッチ情報がnullでなくなった"), c.Out);
            // Moving the timer to 27 makes the refresh run soon instead of after its full period.
            c.Do(set + "matchExsitanceCheckTimer 27");
            Until(() => c.Out.Contains("マッチデータを登録した"), c.Out);
            // With the flag, a match gone from the list (its matchmaker connection dropped) is created again.
            c.Do(set + "searchOwnMatchAndRecreatePeriodically true\ncall GameManager Matchmaker Disconnect\n" + set + "matchExsitanceCheckTimer 27");
            Until(() => c.Out.Contains("マッチ再作成 success="), c.Out);
            // With the match destroyed each refresh stops at once, and the next one still runs.
            const string none = "現在のマッチがnull";
            // Once the match is destroyed, each refresh logs the null match and stops.
            c.Do("menu GameManager DestroyMatchTest\n" + set + "matchExsitanceCheckTimer 27");
            Until(() => c.Out.Contains(none), c.Out);
            c.Do(set + "matchExsitanceCheckTimer 27");
            // A second null line shows the timer kept running after the first refresh stopped
            // early.
            Until(() => Count(c.Out, none) == 2, c.Out, 15);
            var log = server.Log;
            // Captures the host port, mirrorPort and the new match id from the first creation
            // record.
            var created = Regex.Match(log, @"CREATE_MATCH """",6\|""HostAddress""s""127\.0\.0\.1"",""HostPort""i""(\d+)"",""RoomId""s""1234"",""CreatedAt""s""[\d/ :]+"",""externalIP""[^\n]*""mirrorPort""i""(\d+)"" -> (\d+)");
            Assert.True(created.Success, log);
            // The published HostPort is the mirror port itself.
            Assert.Equal(created.Groups[1].Value, created.Groups[2].Value);
            Assert.Contains("Created match: 1234", c.Out);
            // The recreation does not call enter.php again: exactly one enter post for the
            // counselor.
            Assert.Equal(1, Count(log, @"POST /api/enter.php {""room_id"":""1234"",""nickname"":""Sato"",""comment"":"""",""user_id"":""U-C001""}"));
            // The 30 s refresh without the flag: UpdatedAt and PlayerCount only.
            Assert.Matches($@"SET_MATCH_DATA {created.Groups[3].Value}\|""UpdatedAt""s""[\d/ :]+"",""PlayerCount""i""1"" -> {created.Groups[3].Value},", log);
            // The first refresh ran without the flag, so no search and no recreation took place.
            Assert.Contains("フラグがないため検索とマッチ再作成は実施しない", c.Out);
            Assert.Contains("このマッチが検索結果から消失しているので再度作成", c.Out);
            // The recreated match keeps the same HostPort and RoomId and already carries
            // UpdatedAt.
            Assert.Matches($@"CREATE_MATCH """",6\|""HostAddress""s""127\.0\.0\.1"",""HostPort""i""{created.Groups[1].Value}"",""RoomId""s""1234"",""CreatedAt""s""[\d/ :]+"",""UpdatedAt""s", log);
            Assert.Contains("マッチ再作成 success=True", c.Out);
        }

        [Fact]
        public void ClientFindsNewestValidRoomJoinsAndSendsCommentToHost()
        {
            using var server = new StubServer();
            // Peer rooms point at a port where nothing listens.
            int dead = DeadPort();
            // The peer stays connected for the whole test so its three rooms remain listed.
            using var peer = new Peer(server.MatchPort);
            peer.Create(Room("9999", dead, At(1)));                    // another room, newer
            peer.Create(Room("1234", dead, At(1), drop: "HostPort"));  // invalid: a key is missing
            peer.Create(Room("1234", dead, "yesterday"));              // invalid: unreadable date
            using var c = Start(server, Counselor);
            // Matches the counselor's own creation record, whose HostPort is the port the client
            // must end up using.
            var created = new Regex(@"""HostPort""i""(\d+)"",""RoomId""s""1234"",""CreatedAt""s""[\d/ :]+"",""externalIP""");
            Until(() => created.IsMatch(server.Log), server.Log);
            // Created after the counselor's room but dated two hours back, so it is the most
            // recently created valid 1234 room yet not the newest by CreatedAt.
            peer.Create(Room("1234", dead, At(-2)));                   // valid but older than the counselor's room
            using var u = Start(server, Client);
            // Waits until the host has received the comment and the client has logged sending it.
            Until(() => c.Out.Contains("message=Hello") && u.Out.Contains("にひとこと"), u.Out + c.Out);
            var log = server.Log;
            // The joined entry's HostPort equals the counselor's, so the client passed over the
            // other room id, both invalid entries and the older valid one.
            Assert.Matches($@"ヒットしたので参加する[^\[]*Key: HostPort, Value: {created.Match(log).Groups[1].Value}\n", u.Out);
            Assert.Contains("ObraLiaNetworkManager.OnClientConnect()", u.Out);
            Assert.Contains(@"POST /api/enter.php {""room_id"":""1234"",""nickname"":""Tanaka"",""comment"":""Hello"",""user_id"":""U-K001""}", log);
            Assert.Contains("[Tanaka](自分) から [U-C001](ホスト) にひとこと[Hello]を送信", u.Out);
            Assert.Matches(@"SenderId=U-K001\s+SenderNickName=.*\s+RecipientId=U-C001\s+RecipientNickName=Sato\s+message=Hello", c.Out);
            // After the join, each host's room shows the other's nickname.
            Assert.Contains("Name [\"Tanaka\"]", c.Show("wait 1"));
            Assert.Contains("Name [\"Sato\"]", u.Show("wait 1"));
        }

        [Fact]
        public void ClientWaitsNotifyingEachMissThenEnters()
        {
            using var server = new StubServer();
            // The exact wait report U-K001 sends each time room 1234 is not found.
            const string wait = @"POST /api/waiting.php {""room_id"":""1234"",""reason"":""RoomNotFound"",""user_id"":""U-K001""}";
            using var u = Start(server, Client);
            // Two misses prove the client keeps retrying while no counselor exists.
            Until(() => Count(server.Log, wait) >= 2, server.Log);
            var waiting = u.Show("wait 1");
            // Only the text up to "[show] end" is searched, so the waiting message must be in this
            // snapshot's dialog body.
            Assert.Contains("Body [\"まだ相談室の準備ができていません。", waiting[..waiting.IndexOf("[show] end")]);
            Assert.Contains("OK/Label [\"キャンセル\"]", waiting);
            using var c = Start(server, Counselor);
            Until(() => u.Out.Contains("にひとこと") && c.Out.Contains("message=Hello"), u.Out + c.Out);
            var log = server.Log;
            // Index of the client's enter post; only the log before it is counted.
            int entered = log.IndexOf(@"POST /api/enter.php {""room_id"":""1234"",""nickname"":""Tanaka""");
            // At least three misses were reported before the counselor's room appeared and the
            // client entered.
            Assert.True(Count(log[..entered], wait) >= 3, log);
            Assert.Contains(@"POST /api/enter.php {""room_id"":""1234"",""nickname"":""Sato""", log);
            // The waiting dialog is hidden after the client has joined the room.
            Assert.Contains("HideDialog", u.Out[u.Out.IndexOf("OnJoinedRoom")..]);
            var room = u.Show("wait 1");
            Assert.DoesNotContain("Dialog/Base", room);
            Assert.Contains("Name [\"Sato\"]", room);
            Assert.Contains("Name [\"Tanaka\"]", c.Show("wait 1"));
        }

        [Fact]
        public void JoinFailuresShowDialogAndNotify_CancelStopsWaiting()
        {
            // Five client accounts whose room ids follow their index: full 2000, invalid 2001,
            // waits 2002, offline 2003, shut 2004.
            var accounts = Path.Combine(HostRun.TempDir(), "accounts.json");
            File.WriteAllText(accounts, "[" + string.Join(",", new[] { "full", "invalid", "waits", "offline", "shut" }.Select((id, i) =>
                $@"{{""id"":""{id}"",""password"":""p"",""user_id"":""U-{id}"",""is_staff"":false,""room_id"":""200{i}"",""reserve_minutes"":0}}")) + "]");
            using var server = new StubServer(accounts);
            // A second server with the same accounts, disposed mid-test to take away the offline
            // client's whole network.
            using var lost = new StubServer(accounts);
            using var peer = new Peer(server.MatchPort);
            var crowded = Room("2000", DeadPort(), At(0));
            // A PlayerCount of 4 marks the room as full for the client's check.
            crowded["PlayerCount"] = 4;
            peer.Create(crowded);
            peer.Create(Room("2004", DeadPort(), At(0)), 1); // the matchmaker refuses to join: its one place is taken
            // Runs an account to the entry button and then the given step; offline passes an empty
            // step and stays on the entry screen.
            Live Run(string id, StubServer s, string then = Enter) => Start(s, Ready(id, "p", id, "c") + then);
            using var full = Run("full", server);
            using var shut = Run("shut", server);
            using var invalid = Run("invalid", server);
            // The invalid room turns up while its client waits: the failure dialog replaces the waiting one.
            Until(() => server.Log.Contains(@"POST /api/waiting.php {""room_id"":""2001"",""reason"":""RoomNotFound"""), server.Log);
            // Room 2001 appears only after its client has started waiting and points at a dead
            // port.
            peer.Create(Room("2001", DeadPort(), At(0)));
            using var waits = Run("waits", server);
            using var offline = Run("offline", lost, "");
            // No connection: the whole network (web and matchmaker) goes away once the entry screen is up.
            Until(() => offline.Out.Contains("フェーズ更新 -> [EnterRoom]"), offline.Out);
            lost.Dispose();
            offline.Do(Enter);
            // All four failing clients must have logged their failure notice; the timeout message
            // shows the server log.
            Until(() => full.Out.Contains("入室失敗通知に") && invalid.Out.Contains("入室失敗通知に") && offline.Out.Contains("入室失敗通知に")
                && shut.Out.Contains("入室失敗通知に"), server.Log);
            var log = server.Log;
            // Each failure: its room id, the reason posted to waiting.php, and the text shown in
            // the dialog body.
            foreach (var (host, room, reason, text) in new[] { (full, "2000", "System:RoomIsFull", "ルーム内人数が上限"), (invalid, "2001", "System:InvalidRoom", "ルームが無効"),
                (shut, "2004", "System:SystemError", "原因不明") })
            {
                var shown = host.Show("wait 1");
                Assert.Contains($"Body [\"入室に失敗:\\n{text}\"]", shown);
                // After a failure the entry button is labelled for entering again.
                Assert.Contains("EnterButton/Label [\"入室\"]", shown);
                Assert.Contains($@"POST /api/waiting.php {{""room_id"":""{room}"",""reason"":""{reason}""", log);
            }
            Assert.Contains("Body [\"入室に失敗:\\nインターネット接続がありません\"]", offline.Show("wait 1"));
            // The offline client's notice is only seen in its own output, since its server is
            // gone.
            Assert.Contains("waiting.php] room_id=[2003] reason=[System:NoInternetConnection]", offline.Out);
            // Cancel on the waiting dialog stops the retries.
            Until(() => Count(server.Log, @"POST /api/waiting.php {""room_id"":""2002"",""reason"":""RoomNotFound""") >= 2, server.Log);
            waits.Do(Cancel);
            Until(() => waits.Out.Contains("入室試行ループをキャンセル"), waits.Out);
            // Only the output written after this point is checked for further attempts.
            int mark = waits.Out.Length;
            waits.Do("wait 5");
            var after = waits.Show("wait 1");
            // No match list fetch happens after the cancel, and the dialog is gone.
            Assert.DoesNotContain("Fetching match(room) list", waits.Out[mark..]);
            Assert.DoesNotContain("Dialog/Base", after);
        }

        // Rules run in-process on the app's statics, one at a time.
        [Collection("AppStatics")]
        public class Rules
        {
            [Fact]
            public void ExceptExpiredRoom_DropsUnreadableAndExpired_NewestFirst()
            {
                var except = typeof(ObraLiaRoomManager).GetMethod("ExceptExpiredRoom", Hidden);
                var expired = typeof(ObraLiaRoomManager).GetMethod("IsExpired", Hidden);
                // A match whose data holds only CreatedAt, the one key the expiry rule reads.
                Match M(long id, string created) => new Match(id, new Dictionary<string, MatchData> { ["CreatedAt"] = created });
                var got = (List<Match>)except.Invoke(null, new object[] { new List<Match> {
                    // 1, 4 and 5 are within 24 h, 3 is just past it, and 2 and 6 are not in
                    // MM/dd/yyyy form (6 has 13 in the month place), so they are dropped.
                    M(1, At(-23.9)), M(2, "2024-01-01 10:00:00"), M(3, At(-24.1)), M(4, At(-0.1)), M(5, At(-5)), M(6, "13/01/2024 10:00:00") } });
                // Survivors come back newest first: 0.1 h, 5 h, then 23.9 h old.
                Assert.Equal(new long[] { 4, 5, 1 }, got.Select(m => m.id));
                // A list whose only entry is unreadable gives null, not an empty list.
                Assert.Null(except.Invoke(null, new object[] { new List<Match> { M(7, "yesterday") } }));
                // A list of only expired rooms gives an empty list.
                Assert.Empty((List<Match>)except.Invoke(null, new object[] { new List<Match> { M(8, At(-30)) } }));
                var day = TimeSpan.FromHours(24);
                // At the 24 h limit: 24.05 h old counts as expired and 23.95 h does not.
                Assert.True((bool)expired.Invoke(null, new object[] { At(-24.05), day }));
                Assert.False((bool)expired.Invoke(null, new object[] { At(-23.95), day }));
                // An unreadable date never counts as expired.
                Assert.False((bool)expired.Invoke(null, new object[] { "not a date", day }));
            }
        }
    }
}
