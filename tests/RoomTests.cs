// Players, text chat, leaving and kicks across host processes, and the rules under them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using ObraLia;
using UnityEngine;
using Xunit;
using static Tests.HostRun;

namespace Tests
{
    /// <summary>
    /// Multi-process tests that put a counselor host and one or two clients on a shared server and
    /// follow player entry, nameplates, join and leave sounds, cameras, text chat, leaving and
    /// kicks through their logs and scene dumps. Each step takes an output mark and waits only
    /// after it, so log lines from earlier steps are not matched again. Bubbles turns the chat log
    /// entries in a scene dump into one line per bubble, so the views of different players can be
    /// compared. The nested Rules class builds inactive components and calls private methods by
    /// reflection, patching SendChatMessage with Harmony where a test must catch what would be
    /// sent. It swaps app statics and puts them back in finally blocks.
    /// </summary>
    public class RoomTests
    {
        /// <summary>
        /// Yes clicks OK on the confirmation dialog, which leaving the room asks for.
        /// </summary>
        const string R = "Canvas/Room/", Chat = "Canvas/Room/Chat/", Yes = "click Canvas/Dialog/Base/Group2/OK";

        // Login, avatar (and background) choice and entry; returns once the room gave a nickname starting with GIVEN.
        static void Enter(Live h, string id, string pass, string nick, string given = null, string comment = null)
        {
            // Every WaitFor returns a newer mark, so each phase line is looked for only after the
            // step that should log it.
            int m = h.Mark;
            h.Do($"wait 0.3\ntype Canvas/Prepare/Login/IdInput {id}\ntype Canvas/Prepare/Login/PasswordInput {pass}\nclick Canvas/Prepare/Login/LoginButton");
            m = h.WaitFor("フェーズ更新 -> [AvatarSelection]", m);
            h.Do("wait 0.3\nclick Canvas/Prepare/AvatarSelect/DecideButton"); // once its Start has run
            // Only counselor accounts get the background screen.
            if (id.StartsWith("counselor"))
            {
                m = h.WaitFor("フェーズ更新 -> [BackgroundSelection]", m);
                h.Do("wait 0.3\nclick Canvas/Prepare/BackgroundSelect/DecideButton");
            }
            m = h.WaitFor("フェーズ更新 -> [EnterRoom]", m);
            h.Do($"wait 0.3\ntype Canvas/Prepare/EnterRoom/NicknameInput {nick}\n" + (comment == null ? "" : $"type Canvas/Prepare/EnterRoom/CommentInput {comment}\n")
                + "click Canvas/Prepare/EnterRoom/EnterButton");
            // GIVEN is matched as a prefix: without it the nickname plus "]" must match exactly,
            // while "Sato " accepts any numbered Sato.
            h.WaitFor("ニックネームを決定 -> [" + (given ?? nick + "]"), m);
        }

        static void Send(Live h, string text) => h.Do($"type {Chat}Input {text}\nclick {Chat}SendButton");

        // Chat bubbles in order as "L|R name: message (private label)".
        static List<string> Bubbles(string show)
        {
            var d = new SortedDictionary<int, Dictionary<string, string>>();
            // Matches dump lines such as ChatLog(Clone)[2]/Name ["Ito"] or ChatLog(Clone)/Bubble
            // [image bubble_right]. The group captures are the clone index, the child name and the
            // image suffix or quoted text.
            foreach (Match m in Regex.Matches(show, @"Log/ChatLog\(Clone\)(?:\[(\d+)\])?/(\w+) \[(?:image bubble_|"")(.*?)""?\]\r?$", RegexOptions.Multiline))
            {
                // The first clone has no index in the dump and counts as 0; the sorted dictionary
                // then keeps the bubbles in clone order.
                int i = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0;
                if (!d.TryGetValue(i, out var b)) d[i] = b = new Dictionary<string, string>();
                b[m.Groups[2].Value] = m.Groups[3].Value;
            }
            // A "right" bubble image gives R, anything else L, and a Private child adds its label,
            // e.g. Bubble right, Name Ito, Message hi all gives "R Ito: hi all".
            return d.Values.Select(b => $"{(b["Bubble"] == "right" ? "R" : "L")} {b["Name"]}: {b["Message"]}"
                + (b.TryGetValue("Private", out var p) ? $" ({p})" : "")).ToList();
        }

        static void NoFaults(params Live[] hosts)
        {
            foreach (var h in hosts) Assert.DoesNotMatch("Exception|\\[Error\\]|\\[Host\\] error", h.Out);
        }

        [Fact]
        public void Players_UniqueNames_Plates_Sounds_Circle_Camera_SameUserKick()
        {
            using var server = new StubServer();
            using var c = new Live(server);
            using var u1 = new Live(server);
            using var u2 = new Live(server);
            Enter(c, "counselor1", "pass1", "Sato");
            // The client asks for the nickname the host already uses and must be given "Sato 1"
            // instead.
            Enter(u1, "client1", "pass2", "Sato", "Sato 1]");
            c.WaitFor("ユーザー名表示UIの名前を設定 -> [Sato 1]");
            u1.WaitFor("ユーザー名表示UIの名前を設定 -> [Sato]");
            // The host seats the new player at position index 1 and keeps itself at 0.
            c.WaitFor("Sato 1の位置インデックスを更新 -> 1");
            c.WaitFor("Satoの位置インデックスを更新 -> 0");
            c.WaitFor("Sato 1のアバターを特定");
            var cs = c.Show();
            var us = u1.Show();
            Assert.Contains("このプレイヤーオブジェクトのRole=Host", c.Out);
            Assert.Contains("このプレイヤーオブジェクトのRole=Client", u1.Out);
            Assert.Contains(R + "NamePlates/NamePlate(Clone)/Name [\"Sato 1\"]", cs);
            Assert.DoesNotContain("NamePlate(Clone)/Staff", cs);
            Assert.Contains(R + "NamePlates/NamePlate(Clone)/Name [\"Sato\"]", us);
            Assert.Contains(R + "NamePlates/NamePlate(Clone)/Staff [image staff_badge]", us);
            // One join sound for each player object, the host's own included.
            Assert.Contains("oneshot se_join x2", cs); // the host's own player and Sato 1
            foreach (var s in new[] { cs, us })
            {
                // Only the local player's camera is on; the scene camera is off in the room.
                Assert.Single(Regex.Matches(s, @"^Avatar/VRMRoot/Players/.*/CameraRig/Camera\b", RegexOptions.Multiline));
                Assert.DoesNotMatch(@"(?m)^MainCamera\b", s);
            }
            Assert.Matches(@"(?m)^Avatar/VRMRoot/Players/Player \[connId=0\]/CameraRig/Camera\b", cs);

            // The same user id logs in again: the host kicks the older connection.
            int m1 = u1.Mark, mc = c.Mark;
            Enter(u2, "client1", "pass2", "Sato", "Sato "); // " 1" or " 2": the older one may be gone already
            // The number the room actually gave, used for the later checks.
            var name2 = Regex.Match(u2.Out, @"ニックネームを決定 -> \[(.*?)\]").Groups[1].Value;
            u1.WaitFor("Reason: SameUserIdDetected", m1);
            var kicked = u1.Show();
            Assert.Equal(@"同じユーザーIDでの入室を確認したため\nログアウトされました", Body(kicked));
            Assert.Contains("Canvas/Prepare/Login/LoginButton", kicked);
            // Disconnect of the kicked player; the new player must be reseated at 1 and get its
            // nameplate after this point.
            int left = c.WaitFor("ObraLiaNetworkManager.OnServerDisconnect()", mc);
            c.WaitFor($"{name2}の位置インデックスを更新 -> 1", left);
            c.WaitFor($"ユーザー名表示UIの名前を設定 -> [{name2}]", left);
            var after = c.Show();
            Assert.Contains("oneshot se_leave", after);
            // Only one numbered Sato nameplate is left once the older connection is gone.
            Assert.Single(Regex.Matches(after, @"NamePlate\(Clone\)(\[\d\])?/Name \[""Sato \d""\]"));
            Assert.Contains($"/Name [\"{name2}\"]", after);

            // The counselor's app ends without leaving: the client is logged out with the notice.
            int m2 = u2.Mark;
            // The host process quits without the leave dialog; the client must notice the lost
            // room and log out with the notice.
            c.Do("quit");
            u2.WaitFor("ObraLiaRoomManager.OnLeftRoom()", m2);
            Assert.Equal(@"ログアウトされました。\n相談室がクローズされた、\nまたは接続が失われました。", Body(u2.Show()));
            NoFaults(c, u1, u2);
        }

        [Fact]
        public void TextChat_PublicPrivate_Bubbles_Badge_FirstComment_LateJoiner()
        {
            using var server = new StubServer();
            using var c = new Live(server);
            using var u1 = new Live(server);
            using var u2 = new Live(server);
            Enter(c, "counselor1", "pass1", "Sato");
            // The entry comment is sent as a first chat message, private to the counselor.
            Enter(u1, "client1", "pass2", "Ito", comment: "hi counselor");
            c.WaitFor("message=hi counselor");

            // The client: one public message, one private one (to the host), then closes the panel once its three bubbles are built.
            int mu = u1.Mark;
            u1.Do($"click {R}ChatButton");
            Send(u1, "hi all");
            u1.Do($"click {Chat}Private/Toggle");
            Send(u1, "secret");
            // Three bubbles on the client: the entry comment, the public message and the private
            // one.
            for (int i = 0; i < 3; i++) mu = u1.WaitFor("チャットログUI生成", mu);
            u1.Do($"click {R}ChatButton");
            u1.WaitFor("Chat panel is hidden", mu);

            // The counselor picks the client in the dropdown, then everyone.
            c.WaitFor("message=secret");
            c.Do($"click {R}ChatButton");
            // The counselor's dropdown lists everyone first, then each client; index 1 is Ito
            // only.
            c.WaitFor("options=全員に送信する,Itoのみに送信する");
            c.Do($"select {Chat}Target/Dropdown 1");
            Send(c, "only for you");
            c.Do($"select {Chat}Target/Dropdown 0");
            Send(c, "hello all");
            mu = u1.WaitFor("message=hello all", mu);
            var closed = u1.Show();
            // A message arriving while the panel is closed shows the new-message badge; opening
            // the panel hides it.
            Assert.Contains(R + "ChatButton/Badge [image badge_new]", closed);
            Assert.DoesNotContain(Chat + "Scroll", closed);
            u1.Do($"click {R}ChatButton");
            u1.WaitFor("Chat badge is hidden", mu);
            var expected = new[] { "R Ito: hi counselor (Satoに送信)", "R Ito: hi all", "R Ito: secret (Satoに送信)", "L Sato: only for you (Itoに送信)", "L Sato: hello all" };
            var open = u1.Show();
            // Bubble order can differ with arrival timing, so both lists are sorted before
            // comparing.
            Assert.Equal(expected.OrderBy(x => x), Bubbles(open).OrderBy(x => x));
            // Own bubbles are anchored right, the others left.
            Assert.Equal(3, Regex.Matches(open, @"Log/ChatLog\(Clone\)(\[\d+\])? \[pivot x 1\]").Count);
            Assert.Equal(2, Regex.Matches(open, @"Log/ChatLog\(Clone\)(\[\d+\])? \[pivot x 0\]").Count);
            Assert.DoesNotContain(R + "ChatButton/Badge", open);
            var cb = Bubbles(c.Show());
            // The counselor sees the same five bubbles with the sides swapped.
            Assert.Equal(new[] { "L Ito: hi all", "L Ito: secret (Satoに送信)", "L Ito: hi counselor (Satoに送信)", "R Sato: only for you (Itoに送信)", "R Sato: hello all" }.OrderBy(x => x), cb.OrderBy(x => x));

            // A late joiner gets the public messages only; the others don't get them twice.
            int mc = c.Mark;
            Enter(u2, "client2", "pass3", "Ueda");
            // The counselor replays the log with the late joiner's user id as the transfer target.
            c.WaitFor("転送先=>[U-K002]", mc);
            u2.WaitFor("message=hello all");
            u2.Do($"click {R}ChatButton");
            u2.WaitFor("Chat panel is shown");
            // Only the two public messages are replayed, in their original order; the private ones
            // are not.
            Assert.Equal(new[] { "L Ito: hi all", "L Sato: hello all" }, Bubbles(u2.Show()));
            // The other client gets nothing twice from the replay.
            Assert.Equal(expected.OrderBy(x => x), Bubbles(u1.Show()).OrderBy(x => x));
            NoFaults(c, u1, u2);
        }

        [Fact]
        public void Leaving_ClientAlone_HostKicksAll_ExitNotices_SecondEntry()
        {
            using var server = new StubServer();
            using var c = new Live(server);
            using var u = new Live(server);
            Enter(c, "counselor1", "pass1", "Sato");
            Enter(u, "client1", "pass2", "Kato");

            // The client leaves alone after confirming, its settings panel open.
            int m = u.Mark, mc = c.Mark;
            // The settings panel is open when leaving, so that a later entry shows it is not left
            // open.
            u.Do($"click {R}SettingButton\nclick {R}LeaveButton");
            u.WaitFor("ShowDialog", m);
            Assert.Equal(@"本当に通話を\n終了してよいですか", Body(u.Show()));
            u.Do(Yes);
            u.WaitFor("退室通知に成功", m);
            var back = u.Show();
            Assert.Contains("Canvas/Prepare/Login/LoginButton", back);
            Assert.DoesNotContain("Canvas/Room", back);
            // Leaving by choice shows no notice dialog.
            Assert.Equal("", Body(back));
            c.WaitFor("ObraLiaNetworkManager.OnServerDisconnect()", mc);
            Assert.Contains("Left match", u.Out);

            // It enters again; the counselor says goodbye and leaves: the client is kicked with its notice.
            Enter(u, "client1", "pass2", "Kato");
            Assert.Contains(R + "Settings/", u.Show($"click {R}SettingButton\nwait 0.3")); // one click opens it again
            c.Do($"click {R}ChatButton");
            Send(c, "bye all");
            m = u.WaitFor("message=bye all", u.Mark);
            // The counselor leaves through the same confirmation, which ends the match for
            // everyone.
            c.Do($"click {R}LeaveButton\nwait 0.3\n{Yes}");
            u.WaitFor("Reason: HostDisconnected", m);
            u.WaitFor("退室通知に成功", m);
            Assert.Equal(@"支援スタッフが相談室から退室したため\nログアウトされました", Body(u.Show()));
            c.WaitFor("退室通知に成功", mc);
            var cs = c.Show();
            Assert.Contains("Canvas/Prepare/Login/LoginButton", cs);
            Assert.Equal("", Body(cs));
            Assert.Contains("DESTROY_MATCH", server.Log);
            // One exit post per leave: the client posts twice (its own leave and the kick), and
            // only the counselor's includes the chat as "nickname:message" lines.
            var exits = Regex.Matches(server.Log, @"POST /api/exit.php (.*)").Select(x => x.Groups[1].Value).ToList();
            Assert.Equal(new[]
            {
                "{\"room_id\":\"1234\",\"user_id\":\"U-K001\",\"chat\":\"\"}",
                "{\"room_id\":\"1234\",\"user_id\":\"U-K001\",\"chat\":\"\"}",
                "{\"room_id\":\"1234\",\"user_id\":\"U-C001\",\"chat\":\"Sato:bye all\\n\"}",
            }, exits.OrderByDescending(x => x.Contains("U-K001")));

            // The counselor enters again and hosts a new match.
            mc = c.Mark;
            Enter(c, "counselor1", "pass1", "Sato");
            c.WaitFor("Created match: 1234", mc);
            // Entering again creates a second match on the server rather than reusing the
            // destroyed one.
            Assert.Equal(2, Regex.Matches(server.Log, "CREATE_MATCH").Count);
            Assert.Contains(R + "LeaveButton", c.Show());
            NoFaults(c, u);
        }

        // Rules run in-process on the app's statics, one at a time.
        [Collection("AppStatics")]
        public class Rules
        {
            // ---- rules ----

            const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

            static T Make<T>() where T : Component
            {
                var go = new GameObject(typeof(T).Name);
                // The object is inactive before the component is added, so Awake and OnEnable do
                // not run yet.
                go.SetActive(false); // no Awake: only the rule under test runs
                return go.AddComponent<T>();
            }

            static object Call(object o, string name, params object[] a) =>
                o.GetType().GetMethod(name, Any).Invoke(o, a);

            // Makes a game manager with USERID the instance; returns the one it replaced.
            static object Login(string userId)
            {
                // No constructor or field initializer runs; only UserId is set below.
                var gm = (ObraLiaGameManager)RuntimeHelpers.GetUninitializedObject(typeof(ObraLiaGameManager));
                // UserId is set through the property's setter by reflection.
                typeof(ObraLiaGameManager).GetProperty("UserId").SetValue(gm, userId);
                var instance = typeof(ObraLiaGameManager).GetProperty("Instance");
                var before = instance.GetValue(null);
                instance.SetValue(null, gm);
                return before;
            }

            static ObraLiaPlayerManagerMirror Player(string nick)
            {
                var p = Make<ObraLiaPlayerManagerMirror>();
                p.playerNickName = nick;
                return p;
            }

            [Theory]
            [InlineData("Sato", "", "Sato")]
            [InlineData("Sato", "Sato", "Sato 1")]
            [InlineData("Sato", "Sato 1,Sato", "Sato 2")]
            [InlineData("Sato", "Sato,Sato 2", "Sato 1")]
            public void SetMyNickName_AppendsTheFirstFreeNumber(string mine, string others, string expected)
            {
                var room = Make<ObraLiaRoomManager>();
                typeof(ObraLiaRoomManager).GetProperty("MyNickName").SetValue(room, mine);
                // The local player has the same name, yet a name clash with it never counts.
                var me = Player(mine); // the local player's own name never counts
                var (list, local) = (ObraLiaPlayerManagerMirror.PlayerList, ObraLiaPlayerManagerMirror.LocalPlayer);
                // An empty OTHERS string gives no other players; the local player is always added
                // last.
                ObraLiaPlayerManagerMirror.PlayerList = others.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Player).Append(me).ToList();
                ObraLiaPlayerManagerMirror.LocalPlayer = me;
                // Numbers start at 1 and the first unused one is taken, e.g. others "Sato,Sato 2"
                // gives "Sato 1" and "Sato 1,Sato" gives "Sato 2". The statics are restored
                // whatever the outcome.
                try { Assert.Equal(expected, Call(room, "SetMyNickName")); }
                finally { (ObraLiaPlayerManagerMirror.PlayerList, ObraLiaPlayerManagerMirror.LocalPlayer) = (list, local); }
            }

            static MessageInfo Msg(string from, string to, string text = "x") =>
                new MessageInfo { SenderUserId = from, RecipientUserId = to, IsPrivate = to != null, Message = text };

            [Fact]
            public void UpdateChatLog_ShowsPrivateMessagesOnlyToSenderAndRecipient()
            {
                var before = Login("me");
                var ui = Make<ObraLiaChatUIManager>(); // inactive: each shown message is queued for OnEnable
                // The private task queue, whose length shows how many messages were accepted for
                // display.
                var queue = (Queue<Action>)typeof(ObraLiaChatUIManager).GetField("taskQueue", Any).GetValue(ui);
                try
                {
                    // The local user "me" sees private messages it sent or received and public
                    // ones, but not a private message between two other users.
                    foreach (var (info, shown) in new[] { (Msg("me", "u2"), true), (Msg("u2", "me"), true), (Msg("u2", "u3"), false), (Msg("u2", null), true) })
                    {
                        int count = queue.Count;
                        Call(ui, "UpdateChatLog", info);
                        Assert.Equal(shown ? count + 1 : count, queue.Count);
                    }
                }
                finally { typeof(ObraLiaGameManager).GetProperty("Instance").SetValue(null, before); }
            }

            static readonly List<string> sent = new List<string>();
            /// <summary>
            /// The parameter names match SendChatMessage's so Harmony can pass its arguments in.
            /// Returning false makes Harmony skip the original, so nothing is really sent.
            /// </summary>
            static bool Capture(string senderUserId, string recipientUserId, string message, string transferTargetUserId)
            {
                sent.Add($"{senderUserId}>{recipientUserId}:{message}@{transferTargetUserId}");
                return false;
            }

            [Fact]
            public void SendPreviousChatLogs_ReplaysPublicAndOwnPrivateMessagesToTheLateJoiner()
            {
                var chat = Make<ObraLiaChatManager>();
                var exporter = Make<ObraLiaChatLogExporter>();
                foreach (var info in new[] { Msg("h", null, "a"), Msg("c1", "h", "b"), Msg("h", "new", "c"), Msg("new", "h", "d"), Msg("c1", null, "e") })
                    Call(exporter, "AddChatLogEntry", info);
                // The late-joiner replay reads its log through this delegate.
                chat.OnOtherPlayerJoined += () => (List<ChatLog>)Call(exporter, "GetChatLogs");
                var harmony = new Harmony("tests.room");
                harmony.Patch(typeof(ObraLiaChatManager).GetMethod("SendChatMessage"), prefix: new HarmonyMethod(typeof(Rules).GetMethod(nameof(Capture), Any)));
                try
                {
                    sent.Clear();
                    chat.SendPreviousChatLogsToNewPlayer("new");
                    // The c1-to-h private message is left out because "new" is not part of it. A
                    // public message has no recipient, so it prints empty, and every replay has
                    // "new" as its transfer target.
                    Assert.Equal(new[] { "h>:a@new", "h>new:c@new", "new>h:d@new", "c1>:e@new" }, sent);
                    sent.Clear();
                    // A manager whose OnOtherPlayerJoined has no handler sends nothing.
                    Make<ObraLiaChatManager>().SendPreviousChatLogsToNewPlayer("new"); // no log source: nothing sent
                    Assert.Empty(sent);
                }
                finally { harmony.UnpatchAll("tests.room"); }
            }

            [Theory]
            [InlineData("", "")]
            [InlineData("abcdefghijklm", "abcdefghijklm")]
            [InlineData("abcdefghijklmn", "abcdefghijklm\nn")]
            [InlineData("abcdefghijklmnopqrstuvwxyz", "abcdefghijklm\nnopqrstuvwxyz")]
            public void InsertLineBreaks_BreaksEvery13Characters(string text, string expected)
            {
                // A break goes after every full 13 characters, but never at the end: 13 characters
                // stay one line, 26 get one break.
                Assert.Equal(expected.Replace("\n", Environment.NewLine), Make<ChatLogUI>().InsertLineBreaks(text, 13));
            }

            [Fact]
            public void ChatLogString_ForExit_ListsEveryMessage_OrTheDefault()
            {
                var exporter = Make<ObraLiaChatLogExporter>();
                var chat = Make<ObraLiaChatManager>();
                chat.OnChatDisconnectedFunc += () => (string)Call(exporter, "GetChatLogStrings");
                // With no entries the final log is the default text.
                chat.OnDisconnected();
                Assert.Equal("チャットなし", chat.FinalChatLogs);
                Call(exporter, "AddChatLogEntry", new MessageInfo { SenderNickName = "Sato", SenderUserId = "h", Message = "hi" });
                Call(exporter, "AddChatLogEntry", new MessageInfo { SenderNickName = "Ito", SenderUserId = "c", RecipientUserId = "h", IsPrivate = true, Message = "secret" });
                chat.OnDisconnected();
                // Each entry becomes one "nickname:message" line, private ones included.
                Assert.Equal("Sato:hi\nIto:secret\n", chat.FinalChatLogs);
                chat.OnChatConnected += () => Call(exporter, "ClearChatLogs");
                // Connecting clears FinalChatLogs and, through the handler, the exporter's
                // entries, so the next disconnect gives the default again.
                chat.ConnectChat();
                Assert.Null(chat.FinalChatLogs);
                chat.OnDisconnected();
                Assert.Equal("チャットなし", chat.FinalChatLogs);
            }
        }
    }
}
