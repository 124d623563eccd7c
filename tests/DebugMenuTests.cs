// Debug mode, editor menu items and the rules they rest on.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ObraLia;
using UnityEngine;
using Xunit;
using static Tests.HostRun;

namespace Tests
{
    /// <summary>
    /// Two scripted end-to-end runs, each driving a desktop and a second host against one
    /// StubServer, plus a nested Rules class that calls the app's statics directly; every run is
    /// judged only from the hosts' printed output and the server log.
    /// </summary>
    public class DebugMenuTests
    {
        /// <summary>
        /// Path prefixes for the prepare screens; Player carries its own double quotes because its
        /// path contains spaces, unlike the other script arguments.
        /// </summary>
        const string L = "Canvas/Prepare/Login/", A = "Canvas/Prepare/AvatarSelect/", B = "Canvas/Prepare/BackgroundSelect/",
            E = "Canvas/Prepare/EnterRoom/", Player = "\"Avatar/VRMRoot/Players/Player [connId=0]\"";

        /// <summary>
        /// Script fragment that fills both login fields, clicks login and then waits 3 so the login
        /// answer has arrived before the caller's next step.
        /// </summary>
        static string Login(string id, string pwd) =>
            $"type {L}IdInput {id}\ntype {L}PasswordInput {pwd}\nclick {L}LoginButton\nwait 3\n";

        /// <summary>
        /// Fails the test if a host printed "[Host] ignored" or "[Host] error", so a script step
        /// that did not run cannot pass unnoticed; every run's output goes through it.
        /// </summary>
        static void Clean(string output)
        {
            Assert.DoesNotContain("[Host] ignored", output);
            Assert.DoesNotContain("[Host] error", output);
        }

        [Fact]
        public void DebugMode()
        {
            // Both hosts share this server, so server.Log holds the web and matchmaker traffic of
            // both; using disposes it when the test ends.
            using var server = new StubServer();
            // Separate data folders keep each host's prefs and exported files apart, so the chat
            // log lookup below finds only C's file.
            string dataC = HostRun.TempDir(), dataU = HostRun.TempDir();
            // Ten room ids in selector order: "1234", then for i = 1..9 the digit '0' + i repeated
            // eight times, so i = 1 gives "11111111" and i = 9 gives "99999999".
            var rooms = new[] { "1234" }.Concat(Enumerable.Range(1, 9).Select(i => new string((char)('0' + i), 8)));
            // Decides the avatar and then the background, which only the counselor path passes
            // through.
            var toRoom = $"click {A}DecideButton\nwait 0.5\nclick {B}DecideButton\nwait 0.5\n";
            // C (Desktop): Space toggles the debug items; the role button cycles 4 times (back to counselor) and makes
            // client1 a counselor on the next login through /test/api/; the room id selector wraps after 10; in the room
            // Space scales the preview and the chat log is exported once its flag is set.
            var c = "set Config displayDetailedDebugItemsDuration 0.5\nset Config connectToTestApiEndpoint true\nwait 1\nshow\n"
                + "key Space 0.8\ngui [デバッグ] あなたの役割はログインで判定\ngui [デバッグ] あなたは常に支援スタッフ\n"
                + "gui [デバッグ] あなたは常に利用者\ngui [デバッグ] あなたの役割はログインで判定\n"
                + Login("client1", "pass2") + toRoom + "show\n" + string.Concat(rooms.Select(r => $"gui [デバッグ]ルームID={r}\n"))
                + $"show\ntype {E}NicknameInput Alice\nclick {E}EnterButton\nwait 5\nkey Space\nshow\n"
                + "click Canvas/Room/ChatButton\ntype Canvas/Room/Chat/Input hello\nclick Canvas/Room/Chat/SendButton\nwait 0.5\n"
                + "menu Canvas/Room Export Chat Logs\nset Config debugChatExportOnDisconnected true\nmenu Canvas/Room Export Chat Logs\n"
                + "wait 11\nquit\n";
            // U (Mobile): a long press toggles the debug items and TrackingUIManager's debug objects; back to login;
            // entering a room id nobody opened fails and posts the Slack notice with the match list (C's room).
            File.WriteAllText(Path.Combine(dataU, "playerprefs.json"), "{\"RestartHistory\":[\"string\",\"1.0.0\"]}"); // no first-start restart
            // A long press of 1.4 on the tracking canvas, followed by a short wait so the toggle
            // has settled before the next show.
            var press = "press Canvas/Tracking/LongPress 1.4\nwait 0.2\n";
            // Three presses: the first shows the debug items, the second hides them again and the
            // third shows them before login, so the back-to-login and room id buttons can be
            // clicked later.
            var u = "wait 1\nset Config displayDetailedDebugItemsDuration 1\n" + press + "show\n" + press + "show\n" + press
                + Login("client2", "pass3") + "gui [デバッグ]ログイン画面に戻る\nwait 0.2\nshow\n" + Login("client2", "pass3")
                + $"click {A}DecideButton\nwait 0.5\ngui [デバッグ]ルームID=1234\nwait 3\n"
                + $"type {E}NicknameInput Bob\nclick {E}EnterButton\nwait 6\nquit\n";
            // C runs as the desktop debug build, U as the Android debug build; both scripts run
            // against the same server.
            var (outC, outU) = HostRun.Two(dataC, c, dataU, u, server, "--debug", "--debug --platform Android", 1);
            Clean(outC);
            Clean(outU);
            // C's script prints four snapshots: at start, after login, after the room id clicks
            // and in the room.
            var sc = Shows(outC);
            Assert.Equal(4, sc.Length);
            // Before Space is pressed only the version label and the version gui label appear; no
            // debug gui button is drawn yet.
            Assert.Contains(L + "Version [\"v1.0.0\"]", sc[0]);
            Assert.Contains("gui Label: ObraLia 1.0.0 β", sc[0]);
            Assert.DoesNotContain("gui Button", sc[0]);
            // Four clicks on the role button log four changes, moving from login-decided to always
            // staff, always client and back to login-decided.
            Assert.Equal(4, Regex.Matches(outC, "役割シミュレーションを変更").Count);
            // Because the cycle ended on login-decided, the role comes from client1's login
            // answer.
            Assert.Contains("ログイン処理により役割が確定 -> [Counselor]", outC);
            // With connectToTestApiEndpoint set, login and enter go to the /test/api/ paths and
            // the regular login path is never used for client1.
            Assert.Matches("POST /test/api/login.php .*client1", server.Log);
            Assert.Contains("POST /test/api/enter.php", server.Log);
            Assert.DoesNotContain("POST /api/login.php {\"id\":\"client1\"", server.Log);
            // Right after login the room id shown is the one from the login answer.
            Assert.Contains(E + "RoomId [\"1234\"]", sc[1]);
            // Clicking the button labelled 88888888 advances the selector to the last id.
            Assert.Contains("[デバッグ]：ルームID => 99999999", outC);
            // The tenth click wraps the selector back to the first id, so the field and the button
            // label both read 1234 again.
            Assert.Contains(E + "RoomId [\"1234\"]", sc[2]);
            Assert.Contains("gui Button: [デバッグ]ルームID=1234", sc[2]);
            // Space in the room changes the preview's scale to 5.
            Assert.Contains("Canvas/Room/Preview scale 5", sc[3]);
            // The export menu runs twice, but only the second run, after
            // debugChatExportOnDisconnected is set, writes a log, so the message appears exactly
            // once.
            Assert.Single(Regex.Matches(outC, "Chat logs exported"));
            // The single exported file lies under StreamingAssets/ChatLog in C's data folder.
            var log = Assert.Single(Directory.GetFiles(Path.Combine(dataC, "StreamingAssets", "ChatLog"), "*.txt"));
            // Each line is nickname, user id in parentheses, a colon, then the message.
            Assert.Equal("Alice(U-K001):hello", File.ReadAllText(log).Trim());

            var su = Shows(outU);
            // U prints three snapshots: after the first press, after the second press, and after
            // returning to login.
            Assert.Equal(3, su.Length);
            // The first long press shows the tracking debug objects and the console together with
            // the debug gui buttons.
            Assert.Contains("Canvas/Tracking/DebugObjects", su[0]);
            Assert.Contains("Canvas/Tracking/LunarConsole", su[0]);
            Assert.Contains("gui Button: [デバッグ] あなたの役割はログインで判定", su[0]);
            // The second long press hides the debug objects again.
            Assert.DoesNotContain("DebugObjects", su[1]);
            Assert.Contains(L + "LoginButton", su[2]); // back to login from the avatar selection
            // U clicked the button labelled 1234 once, which advanced the selector to 11111111; no
            // host opened that room, so the wait report gives RoomNotFound.
            Assert.Contains("POST /api/waiting.php {\"room_id\":\"11111111\",\"reason\":\"RoomNotFound\"", server.Log);
            // The failed entry also posts a Slack notice under this username.
            Assert.Contains("\"username\":\"入室失敗通知 ObraLia\"", server.Log);
            // The notice text lists U's ids, nickname and reason, then the match list between
            // dashed lines; the lazy key group skips other match data until C's RoomId 1234
            // appears.
            Assert.Matches(@"UserId: U-K002\nRoomId: 11111111\nNickName: Bob\nErrorReason: RoomNotFound\nMatchList: \n-{10}\n-{10}\n  ID: \d+\n"
                + @"  Client ID: \d+\n  Match Data:\n(    Key: .*\n)*?    Key: RoomId, Value: 1234\n", server.Log);
        }

        [Fact]
        public void EditorMenuItems()
        {
            using var server = new StubServer();
            string dataC = HostRun.TempDir(), dataU = HostRun.TempDir(), outDir = HostRun.TempDir();
            var png = Path.Combine(outDir, "in.png");
            // An 8x6 PNG serves as both the shared image and the converter's input; its size is
            // checked again on U's background.
            File.WriteAllBytes(png, new Texture2D(8, 6).EncodeToPNG());
            // C: thumbnails deleted, in the room: image shared to U, match destroyed then listed, converter, connectivity
            // check, Slack test post, and the dialog tests over the leave confirmation.
            var c = "wait 1\n" + Login("counselor1", "pass1") + $"show\nmenu {A.TrimEnd('/')} サムネイル全削除\nwait 0.1\nshow\n"
                + $"click {A}DecideButton\nwait 0.5\nclick {B}DecideButton\nwait 0.5\ntype {E}NicknameInput Alice\nclick {E}EnterButton\n"
                + $"wait 10\nset {Player} ObraLiaImageSharingManager originalImagePath {png}\nmenu {Player} StartImageSharingToAllPlayers\n"
                + "wait 12\nmenu GameManager DestroyMatchTest\nwait 0.5\nmenu GameManager GetMatchListTest\nwait 3\n"
                + $"set ImageConverter ObraLiaImageConverter imagePath {png}\nset ImageConverter ObraLiaImageConverter outputDirectory {outDir}\n"
                + "menu ImageConverter Convert Bytes to Image and Save\nmenu ImageConverter Load Image and Cache Bytes\n"
                + "menu ImageConverter Convert Bytes to Image and Save\nmenu GameManager インターネット接続チェック\n"
                + "menu GameManager/SlackNotify Slack投稿テスト\nclick Canvas/Room/LeaveButton\nwait 0.2\n"
                + "menu Canvas/Dialog Test ShowDialog1\nshow\nmenu Canvas/Dialog Test ShowDialog2\nshow\nmenu Canvas/Dialog Test HideDialog\nshow\nwait 1\nquit\n";
            // U: receives the image, then leaves by StopClientTest and comes back by StartClientTest.
            var u = "wait 1\n" + Login("client1", "pass2") + $"click {A}DecideButton\nwait 0.5\ntype {E}NicknameInput Bob\n"
                + $"click {E}EnterButton\nwait 18\nshow\nmenu GameManager StopClientTest\nwait 1\nshow\nmenu GameManager StartClientTest\nwait 3\nshow\nquit\n";
            // Both hosts run as desktop debug builds.
            var (outC, outU) = HostRun.Two(dataC, c, dataU, u, server, "--debug", "--debug", 1);
            Clean(outC);
            Clean(outU);
            var sc = Shows(outC);
            // Five snapshots: after login, after thumbnail deletion, and one after each of the
            // three dialog menus.
            Assert.Equal(5, sc.Length);
            Assert.Contains(A + "Scroll/Viewport/Content/", sc[0]);
            Assert.Contains(A + "Dots/", sc[0]);
            // After the delete-all-thumbnails menu, both the avatar thumbnails and the page dots
            // are gone.
            Assert.DoesNotContain(A + "Scroll/Viewport/Content/", sc[1]);
            Assert.DoesNotContain(A + "Dots/", sc[1]);
            // Starting the image share from the player's menu logs its first send.
            Assert.Contains("SendImageBytes 0/", outC);
            Assert.Matches(@"DESTROY_MATCH \d+ -> ", server.Log);
            // The list request follows the destroy, and the server answers with no matches because
            // C's only match is gone.
            Assert.Matches(@"DESTROY_MATCH[\s\S]*GET_MATCH_LIST 0,10,\S* -> 0 match", server.Log);
            // The result header and footer are adjacent, so nothing was listed between them.
            Assert.Contains("マッチ検索結果----ここから----\n[Log] マッチ検索結果----ここまで----", outC);
            // The first Convert runs before any bytes were loaded and only logs this error; the
            // second one, after Load, writes the file.
            Assert.Contains("[Error] No image bytes cached", outC);
            // The written outputImage.png matches the input byte for byte.
            Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(Path.Combine(outDir, "outputImage.png")));
            Assert.Contains("インターネット接続チェック結果 -> True", outC);
            Assert.Contains("\"username\":\"てすと名前\",\"text\":\"DateTime: ", server.Log);
            // Dialog 1 carries its test message and the single OK button of Group1.
            Assert.Contains("Canvas/Dialog/Base/Body [\"This is a test message for Dialog 1\"]", sc[2]);
            Assert.Contains("Canvas/Dialog/Base/Group1/OK", sc[2]);
            // Dialog 2 carries its own message and the Cancel button of Group2.
            Assert.Contains("Canvas/Dialog/Base/Body [\"This is a test message for Dialog 2\"]", sc[3]);
            Assert.Contains("Canvas/Dialog/Base/Group2/Cancel", sc[3]);
            // HideDialog removes the whole dialog, including the leave confirmation opened before
            // the tests.
            Assert.DoesNotContain("Canvas/Dialog/Base", sc[4]);

            var su = Shows(outU);
            Assert.Equal(3, su.Length);
            // U received the shared 8x6 image and shows it as its background.
            Assert.Contains("Background/Image [image 8x6]", su[0]);
            // StopClientTest leaves the room and returns U to the login screen.
            Assert.Contains(L + "LoginButton", su[1]);
            Assert.DoesNotContain("Canvas/Room", su[1]);
            // StartClientTest brings U back into the room.
            Assert.Contains("Canvas/Room/LeaveButton", su[2]);
            // The host adds a player for itself, for U, and for U again after the reconnect.
            Assert.Equal(3, Regex.Matches(outC, "OnServerAddPlayer").Count); // own, U, U again
        }

        // Rules run in-process on the app's statics, one at a time.
        [Collection("AppStatics")]
        public class Rules
        {
            // The Slack notice's text: labelled lines in a fixed order, the reason and match list after the ids.
            [Fact]
            public void SlackPayload_DeviceInformation()
            {
                // Every label the notice text must contain, in the required order.
                var labels = new[] { "DateTime", "UserId", "RoomId", "NickName", "ErrorReason", "MatchList", "App Name", "App Version",
                    "Device Model", "Device Name", "Device Type", "Device Unique Identifier", "Operating System", "Processor Count",
                    "Processor Type", "System Memory Size", "Graphics Device Name", "Graphics Memory Size", "Local IP", "Battery Level",
                    "Battery Status", "Operating System Family", "Supported Render Texture Count", "System Language" };
                // The text ends in a newline, which is trimmed before splitting so the last
                // element is not empty.
                var lines = ObraLiaSlackNotify.GetDeviceInformation("Timeout", "No Match").TrimEnd('\n').Split('\n');
                // The label is everything before the first ": ", which avoids a wrong split when a
                // value also contains colons.
                Assert.Equal(labels, lines.Select(l => l.Substring(0, l.IndexOf(": "))));
                Assert.Equal("ErrorReason: Timeout", lines[4]);
                Assert.Equal("MatchList: No Match", lines[5]);
                Assert.Equal("App Name: " + Application.productName, lines[6]);
                Assert.Equal("App Version: " + Application.version, lines[7]);
                // The local IP is either "?" or four dot-separated numbers.
                Assert.Matches(@"^Local IP: (\?|\d+\.\d+\.\d+\.\d+)$", lines[18]);
                Assert.Matches(@"^System Memory Size: \d+ MB$", lines[15]);
                // With no arguments the reason and match list stay empty, but their lines are
                // still present at the same positions.
                var test = ObraLiaSlackNotify.GetDeviceInformation().Split('\n');
                Assert.Equal("ErrorReason: ", test[4]);
                Assert.Equal("MatchList: ", test[5]);
            }

            // The role simulation, test endpoint and detailed items only take effect in debug mode.
            [Theory]
            [InlineData(true)]
            [InlineData(false)]
            public void DebugSwitches_OnlyInDebugMode(bool debug)
            {
                // A fresh config whose private fields are set by reflection below, since their
                // setters are not used here.
                var config = ScriptableObject.CreateInstance<ObraLiaConfig>();
                foreach (var (f, v) in new (string, object)[] { ("debugMode", debug), ("connectToTestApiEndpoint", true), ("debugChatExportOnDisconnected", true) })
                    typeof(ObraLiaConfig).GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(config, v);
                // Set before the detailed items are switched on, so the assertions check what the
                // config returns afterwards.
                config.SimulateRole = RoleEnum.Client;
                config.UpdateIsDisplayDetailedDebugItems(true);
                // Outside debug mode the simulated role reads UseApiResult whatever was set, and
                // the test endpoint and detailed items read false.
                Assert.Equal(debug ? RoleEnum.Client : RoleEnum.UseApiResult, config.SimulateRole);
                Assert.Equal(debug, config.ConnectToTestApiEndpoint);
                Assert.Equal(debug, config.IsDisplayDetailedDebugItems);
                // The chat export flag is the one switch that is not tied to debug mode.
                Assert.True(config.DebugChatExportOnDisconnected);
            }
        }
    }
}
