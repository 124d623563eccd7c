// Login, avatar selection, background selection, enter-room screen and the rules they rest on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ObraLia;
using Xunit;
using static Tests.HostRun;

namespace Tests
{
    /// <summary>
    /// Single-host scripted runs through login, avatar, background and entry screens, each checked
    /// through printed snapshots, plus an in-process theory on how login answers map to results.
    /// </summary>
    public class PrepareTests
    {
        /// <summary>
        /// Ok closes the current dialog through its Group1 button.
        /// </summary>
        const string L = "Canvas/Prepare/Login/", A = "Canvas/Prepare/AvatarSelect/", B = "Canvas/Prepare/BackgroundSelect/",
            E = "Canvas/Prepare/EnterRoom/", Ok = "click Canvas/Dialog/Base/Group1/OK\n";

        /// <summary>
        /// Fills both login fields, clicks login and waits 2 for the answer.
        /// </summary>
        static string Login(string id, string pwd) =>
            $"type {L}IdInput {id}\ntype {L}PasswordInput {pwd}\nclick {L}LoginButton\nwait 2\n";

        [Fact]
        public void Login_EachOutcomeShowsItsDialog_AndRememberRefills()
        {
            using var server = new StubServer();
            var data = HostRun.TempDir();
            // An empty login, four failing accounts each followed by closing the dialog, then
            // Remember and a valid login, with a show after each attempt.
            var script = $"wait 0.5\nclick {L}LoginButton\nwait 0.2\nshow\n"
                + Login("client1", "wrong") + "show\n" + Ok + Login("noreserve", "pass5") + "show\n" + Ok
                + Login("early", "pass4") + "show\n" + Ok + Login("refused", "pass6") + "show\n" + Ok
                + $"click {L}Remember\n" + Login("client1", "pass2") + "show\nquit\n";
            var shows = Shows(HostRun.Host(data, script, "", server));
            // Six snapshots: empty attempt, four failures, success.
            Assert.Equal(6, shows.Length);
            // The empty attempt only marks both fields as required.
            Assert.Contains(L + "IdRequired [image required_mark]", shows[0]);
            Assert.Contains(L + "PasswordRequired [image required_mark]", shows[0]);
            // Five attempts reached the server; the empty one sent no request.
            Assert.Equal(5, Regex.Matches(server.Log, "POST /api/login.php").Count); // the empty attempt sent nothing
            // A wrong password gives the invalid-input dialog.
            Assert.Equal(@"ログインに失敗しました。\nログイン情報を確認してください。", Body(shows[1]));
            Assert.Equal(@"予約が存在しません。 \n予約を入れてください。", Body(shows[2]));
            // The too-early dialog names the next reservation in yyyy/MM/dd HH:mm.
            var early = Regex.Match(Body(shows[3]), @"^次の予約は(\d{4}/\d\d/\d\d \d\d:\d\d)からです。 \\n予約された時間の10分前からログインできます。$");
            Assert.True(early.Success, shows[3]);
            // The reservation is about an hour ahead; the shown time drops seconds and time passes
            // during the run, so 57 to 61 minutes is accepted.
            Assert.InRange((DateTime.ParseExact(early.Groups[1].Value, "yyyy/MM/dd HH:mm", null) - DateTime.Now).TotalMinutes, 57, 61);
            // A refused login shows the unknown error code.
            Assert.Equal(@"ログインに失敗しました。\nエラーコード：Unknown", Body(shows[4]));
            Assert.Contains(A + "DecideButton", shows[5]);
            // After the failures the login button is labelled for logging in again.
            Assert.Contains(L + "LoginButton/Label [\"ログインする\"]", shows[4]);

            // Next start: "Remember me" refills the fields.
            var next = Shows(HostRun.Host(data, "wait 0.5\nshow\nquit\n", "", server))[0];
            // Same data folder: the remembered id, password and toggle come back on the next
            // start.
            Assert.Contains(L + "IdInput [input \"client1\"]", next);
            Assert.Contains(L + "PasswordInput [input \"pass2\"]", next);
            Assert.Contains(L + "Remember [toggle on]", next);

            // No connection: the connectivity check fails against a stopped server.
            server.Dispose();
            // A new data folder and a stopped server: the connectivity check fails before any
            // login is sent.
            var off = Shows(HostRun.Host(HostRun.TempDir(), "wait 0.3\n" + Login("client1", "pass2") + "show\nquit\n", "", server))[0];
            Assert.Equal(@"ログインに失敗しました。\nインターネット接続がありません。", Body(off));
            Assert.Contains(L + "LoginButton/Label [\"ログインする\"]", off);
        }

        [Fact]
        public void AvatarSelection_PagesFlickPreviewDecide_Preselected()
        {
            using var server = new StubServer();
            var data = HostRun.TempDir();
            // Container whose page and thumbnail clones are counted below.
            const string content = A + "Scroll/Viewport/Content/";
            // Login, next page, click the lone thumbnail on page 1, flick both ways, decide, then
            // go back by the indicator and try to jump forward.
            var script = "wait 0.5\n" + Login("client1", "pass2") + "show\n"
                + $"click {A}NextButton\nwait 0.5\nshow\n"
                + $"click {content}Page(Clone)[1]/Thumbnail(Clone)\nwait 0.3\nshow\n"
                + "drag 100 50 300 50 0.2\nwait 0.5\nshow\ndrag 300 50 100 50 0.2\nwait 0.5\nshow\n"
                + $"click {A}DecideButton\nwait 0.3\nshow\nclick Canvas/Prepare/Phases/Avatar\nwait 0.3\n"
                + "click Canvas/Prepare/Phases/EnterRoom\nwait 0.3\nshow\nquit\n";
            var output = HostRun.Host(data, script, "", server);
            var s = Shows(output);
            // Seven snapshots, one per show in the script.
            Assert.Equal(7, s.Length);
            // 6 presets: a page of 5 and a page of 1, one dot each.
            Assert.Equal(5, Regex.Matches(s[0], @"Page\(Clone\)\[0\]/Thumbnail\(Clone\)\[\d\] \[").Count);
            // Page 1 holds the single sixth thumbnail, so its path has no index suffix, and there
            // is no third page.
            Assert.Contains(content + "Page(Clone)[1]/Thumbnail(Clone) [", s[0]);
            Assert.DoesNotContain("Page(Clone)[2]", s[0]);
            Assert.Contains(A + "Dots/Dot(Clone)[0] [image dot_active]", s[0]);
            Assert.Contains(A + "Dots/Dot(Clone)[1] [image dot_inactive]", s[0]);
            // On the first page the previous arrow is disabled.
            Assert.Contains(A + "PrevButton [image arrow_prev, button disabled]", s[0]);
            Assert.Contains(A + "Dots/Dot(Clone)[1] [image dot_active]", s[1]);
            // On the last page the next arrow is disabled.
            Assert.Contains(A + "NextButton [image arrow_next, button disabled]", s[1]);
            // Clicking the sixth thumbnail previews its avatar and outlines the thumbnail.
            Assert.Matches(@"OfflineAvatar/Avatar_Mei\(Clone\)[ \n]", s[2]);
            Assert.Contains(content + "Page(Clone)[1]/Thumbnail(Clone)/Outline [image thumbnail_outline]", s[2]);
            // Dragging from x 100 to x 300 is a flick to the right and goes back to page 0.
            Assert.Contains(A + "Dots/Dot(Clone)[0] [image dot_active]", s[3]); // flick right: previous page
            Assert.Contains(A + "Dots/Dot(Clone)[1] [image dot_active]", s[4]); // flick left: next page
            // Deciding saves the zero-based index 5 of the sixth preset.
            Assert.Contains("Prefsにアバターインデックスセーブ (5)", output);
            Assert.Contains(E + "RoomId", s[5]);
            Assert.DoesNotContain("Phases/Background", s[5]); // clients skip background selection
            // The avatar indicator goes back; the entry indicator click that follows leaves the
            // screen where it is.
            Assert.Contains(A + "DecideButton", s[6]); // back by indicator; forward click ignored
            Assert.DoesNotContain(E + "RoomId", s[6]);

            // Next start: a counselor logs in and goes back, then the client logs in on the same app.
            var next = Shows(HostRun.Host(data, "wait 0.5\n" + Login("counselor1", "pass1") + "click Canvas/Prepare/Phases/Login\nwait 0.3\n"
                + Login("client1", "pass2") + "show\nquit\n", "", server))[0];
            // A counselor logging in before on the same app does not make the later client see the
            // background step.
            Assert.DoesNotContain("Phases/Background", next);
            Assert.Matches(@"OfflineAvatar/Avatar_Mei\(Clone\)[ \n]", next);
            // The saved index preselects the sixth avatar and outlines its thumbnail.
            Assert.Contains(content + "Page(Clone)[1]/Thumbnail(Clone)/Outline [image thumbnail_outline]", next);
        }

        [Fact]
        public void BackgroundSelection_LocalFilesAddNumberedCopyDecide_Preselected()
        {
            using var server = new StubServer();
            var data = HostRun.TempDir();
            // The local background folder starts with one 16x16 room.png.
            var local = Directory.CreateDirectory(Path.Combine(data, "StreamingAssets", "background")).FullName;
            File.WriteAllBytes(Path.Combine(local, "room.png"), Png(16, 16));
            var src = HostRun.TempDir();
            // Two source files both named room.png, so each copy must get a new numbered name.
            Directory.CreateDirectory(Path.Combine(src, "1"));
            Directory.CreateDirectory(Path.Combine(src, "2"));
            File.WriteAllBytes(Path.Combine(src, "1", "room.png"), Png(32, 18));
            File.WriteAllBytes(Path.Combine(src, "2", "room.png"), Png(20, 10));
            const string page = B + "Scroll/Viewport/Content/Page(Clone)";
            var toBackground = "wait 0.5\n" + Login("counselor1", "pass1") + $"click {A}DecideButton\nwait 0.5\nshow\n";
            // An empty file command cancels the picker; the two later adds copy the files in.
            var script = toBackground + $"file\nclick {B}AddFileButton\nwait 0.5\n"
                + $"file {src}/1/room.png\nclick {B}AddFileButton\nwait 0.6\nshow\n"
                + $"file {src}/2/room.png\nclick {B}AddFileButton\nwait 0.6\nshow\n"
                + $"click {B}DecideButton\nwait 0.3\nshow\nquit\n";
            var output = HostRun.Host(data, script, "", server);
            var s = Shows(output);
            Assert.Equal(4, s.Length);
            // The built-in background comes first and the local file sits at index 3; nothing
            // follows it.
            Assert.Contains(page + "/Thumbnail(Clone)[0]/Image [image bg_counselingroom]", s[0]);
            Assert.Contains(page + "/Thumbnail(Clone)[3]/Image [image 16x16]", s[0]);
            Assert.DoesNotContain("Thumbnail(Clone)[4]", s[0]);
            // The cancelled pick only logs the cancellation.
            Assert.Contains("ファイルの選択をキャンセル", output);
            // room(1).png sorts before room.png: index 3, selected and shown; 5 thumbnails are still one page.
            Assert.Contains(page + "/Thumbnail(Clone)[3]/Image [image 32x18]", s[1]);
            Assert.Contains(page + "/Thumbnail(Clone)[3]/Outline [image thumbnail_outline]", s[1]);
            Assert.Contains(page + "/Thumbnail(Clone)[4]/Image [image 16x16]", s[1]);
            // The added file is also applied to the background at once.
            Assert.Contains("Background/Image [image 32x18]", s[1]);
            Assert.Contains(B + "Dots/Dot(Clone) [image dot_active]", s[1]);
            // room(2).png: index 4; 6 thumbnails make two pages.
            Assert.Contains(page + "[0]/Thumbnail(Clone)[4]/Image [image 20x10]", s[2]);
            Assert.Contains(page + "[0]/Thumbnail(Clone)[4]/Outline [image thumbnail_outline]", s[2]);
            Assert.Contains(page + "[1]/Thumbnail(Clone)/Image [image 16x16]", s[2]);
            Assert.Contains(B + "Dots/Dot(Clone)[1] [image dot_inactive]", s[2]);
            Assert.Contains("Background/Image [image 20x10]", s[2]);
            // Ordinal order puts '(' before '.', so room(1).png and room(2).png come before
            // room.png, which is also the order seen in the thumbnails.
            Assert.Equal(new[] { "room(1).png", "room(2).png", "room.png" }, Directory.GetFiles(local).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Contains("Prefsに背景インデックスセーブ (4)", output);
            Assert.Contains(E + "RoomId [\"1234\"]", s[3]);
            // On the counselor's entry screen the comment field is marked as disabled.
            Assert.Contains(E + "CommentDisabled [image comment_disabled]", s[3]); // counselors write no comment

            var next = Shows(HostRun.Host(data, toBackground + "quit\n", "", server))[0];
            // The next start preselects index 4 and shows its 20x10 image.
            Assert.Contains("Background/Image [image 20x10]", next);
            Assert.Contains(page + "[0]/Thumbnail(Clone)[4]/Outline [image thumbnail_outline]", next);
        }

        [Fact]
        public void EnterRoomScreen_NicknameRequired_LabelWhileEntering()
        {
            using var server = new StubServer();
            // Entry with an empty nickname, then with nickname and comment, a show right after the
            // click, and finally closing the waiting dialog.
            var script = "wait 0.5\n" + Login("client1", "pass2") + $"click {A}DecideButton\nwait 0.3\nshow\n"
                + $"click {E}EnterButton\nwait 0.2\nshow\n"
                + $"type {E}NicknameInput taro\ntype {E}CommentInput hi\nclick {E}EnterButton\nshow\nwait 1\n"
                + Ok + "wait 0.3\nshow\nquit\n";
            var s = Shows(HostRun.Host(HostRun.TempDir(), script, "", server));
            Assert.Equal(4, s.Length);
            Assert.Contains(E + "RoomId [\"1234\"]", s[0]);
            // A client may write a comment, and no required mark shows before the first attempt.
            Assert.DoesNotContain("CommentDisabled", s[0]);
            Assert.DoesNotContain("NicknameRequired", s[0]);
            // Entering without a nickname shows the required mark.
            Assert.Contains(E + "NicknameRequired [image required_mark]", s[1]);
            // Right after the click the button shows the entering label and the mark is gone.
            Assert.Contains(E + "EnterButton/Label [\"入室中...\"]", s[2]);
            Assert.DoesNotContain("NicknameRequired", s[2]);
            // Cancelling the wait for the room ends the attempt: the label is back.
            Assert.Contains(E + "EnterButton/Label [\"入室\"]", s[3]);
        }

        // Rules run in-process on the app's statics, one at a time.
        [Collection("AppStatics")]
        public class Rules
        {
            // ObraLiaGameManager.TryLogin on the login API's answer, served here (err: the connectivity check or the request fails).
            [Theory]
            [InlineData(false, "NoInternetConnection", null, null, null, null, LoginResultEnum.Failed_NoInternetConnection, "NoInternetConnection")]
            [InlineData(false, "Unknown", null, null, null, null, LoginResultEnum.Failed_Unknown, "Unknown")]
            [InlineData(false, "", "", null, "+0", "1", LoginResultEnum.Failed_InvalidInput, null)]
            [InlineData(false, "", "u", "Login_Failed", null, null, LoginResultEnum.Failed_InvalidInput, "Login_Failed")]
            [InlineData(false, "", "u", "Unknown", null, null, LoginResultEnum.Failed_Unknown, "Unknown")]
            [InlineData(false, "", "u", "Banned", null, null, LoginResultEnum.Failed_InvalidInput, "Banned")]
            [InlineData(true, "", "u", null, "", "1", LoginResultEnum.Failed_NoReservation, null)]
            [InlineData(true, "", "u", null, "not a date", "1", LoginResultEnum.Failed_Unknown, null)]
            [InlineData(true, "", "u", null, "+9.5", "", LoginResultEnum.Failed_NoReservation, null)]
            [InlineData(true, "", "u", null, "+9.5", "7", LoginResultEnum.Success, null)]
            [InlineData(true, "", "u", null, "+10.5", "7", LoginResultEnum.Failed_TooEarlyToEnterRoom, "*")]
            public void LoginAnswer_MapsToResult_AndEachFailureHasDialog(bool success, string err, string userId, string reason,
                string reserved, string roomId, LoginResultEnum expected, string expectedMsg)
            {
                // A reserved value like "+9.5" is minutes from now; it is turned into a time here,
                // and any other value is passed through unchanged.
                var when = reserved != null && Regex.IsMatch(reserved, @"^[+-][\d.]+$")
                    ? DateTime.Now.AddMinutes(double.Parse(reserved, System.Globalization.CultureInfo.InvariantCulture)) : (DateTime?)null;
                // The time is written in the yyyy-MM-dd HH:mm:ss form for the login answer.
                if (when != null) reserved = when.Value.ToString("yyyy-MM-dd HH:mm:ss");
                // Every answer has is_staff true, so a successful login makes a counselor.
                var answer = Encoding.UTF8.GetBytes(UnityEngine.JsonUtility.ToJson(new LoginResponse { success = success, user_id = userId, failed_reason = reason, reserved_date = reserved, room_id = roomId, is_staff = true }));
                // Takes a free loopback port by binding and releasing it.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                using var web = new HttpListener();
                web.Prefixes.Add($"http://127.0.0.1:{port}/");
                web.Start();
                Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var ctx = web.GetContext();
                            // GET requests are the connectivity check and get "ok"; every other
                            // request gets the login answer.
                            bool check = ctx.Request.HttpMethod == "GET";
                            // err "NoInternetConnection" fails the check with 500, err "Unknown"
                            // fails the login request with 500, and an empty err answers both with
                            // 200.
                            ctx.Response.StatusCode = err == (check ? "NoInternetConnection" : "Unknown") ? 500 : 200;
                            ctx.Response.OutputStream.Write(check ? Encoding.UTF8.GetBytes("ok") : answer);
                            ctx.Response.Close();
                        }
                    }
                    catch (Exception) { } // stopped
                });

                // The game manager with the screens its Awake switches (kept asleep under an inactive root).
                var ui = new UnityEngine.GameObject("ui");
                ui.SetActive(false);
                // Adds a component on a new object under the inactive root, so its Awake does not
                // run.
                T Under<T>() where T : UnityEngine.Component
                {
                    var g = new UnityEngine.GameObject(typeof(T).Name);
                    g.transform.SetParent(ui.transform);
                    return g.AddComponent<T>();
                }
                // Writes a private instance field that the serialized scene would normally fill.
                void Set(object o, string field, object value) => o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
                var prepare = Under<ObraLiaPrepareEnterRoomUIManager>();
                Set(prepare, "loginUI", Under<ObraLiaLoginUIManager>());
                Set(prepare, "avatarSelectionUI", Under<ObraLiaItemSelectionUIManager>());
                Set(prepare, "enterRoomUI", Under<ObraLiaEnterRoomUIManager>());
                Set(prepare, "phaseIndicators", new UnityEngine.UI.Button[0]);
                var go = new UnityEngine.GameObject("GameManager");
                // Kept inactive while components and fields are added, so the manager's Awake runs
                // only once it is wired up.
                go.SetActive(false);
                var gm = go.AddComponent<ObraLiaGameManager>();
                go.AddComponent<ObraLiaApiManager>();
                go.AddComponent<InternetConnectionChecker>();
                Set(gm, "config", new ObraLiaConfig());
                Set(gm, "prepareEnterRoomUIManager", prepare);
                Set(gm, "counselingRoom", Under<ObraLiaCounselingRoomUIManager>());
                Set(gm, "dialogUIManager", Under<ObraLiaDialogUIManager>());
                var instance = typeof(ObraLiaGameManager).GetProperty("Instance");
                // Saves the Instance singleton, the checker instance and URL_REWRITE so the
                // finally block can restore them for other tests.
                var (before, checker, rewrite) = (instance.GetValue(null), InternetConnectionChecker.instance, Environment.GetEnvironmentVariable("URL_REWRITE"));
                // Cleared so the new manager starts with no earlier Instance.
                instance.SetValue(null, null);
                go.SetActive(true);
                // Rewrites the app's web and connectivity-check base URLs to the local listener.
                Environment.SetEnvironmentVariable("URL_REWRITE", $"https://www.vrroom.example/=http://127.0.0.1:{port}/ https://connectivity-check.example/=http://127.0.0.1:{port}/");
                (LoginResultEnum result, string msg)? got = null;
                try
                {
                    gm.TryLogin("id", "pwd", (r, m) => got = (r, m));
                    // Runs engine frames every 5 ms until the callback fires, for at most 20 s.
                    for (var sw = Stopwatch.StartNew(); got == null && sw.Elapsed.TotalSeconds < 20; Thread.Sleep(5)) UnityEngine.Engine.RunFrame();
                }
                finally
                {
                    // The statics are restored even when the login throws, since the whole
                    // collection shares them.
                    go.SetActive(false);
                    instance.SetValue(null, before);
                    InternetConnectionChecker.instance = checker;
                    Environment.SetEnvironmentVariable("URL_REWRITE", rewrite);
                }

                Assert.Equal(expected, got?.result);
                // "*" stands for the too-early case, whose message is the reservation time
                // formatted yyyy/MM/dd HH:mm.
                Assert.Equal(expectedMsg == "*" ? when.Value.ToString("yyyy/MM/dd HH:mm") : expectedMsg, got?.msg);
                if (expected == LoginResultEnum.Success)
                {
                    // Success stores the answer's room id, the counselor role and the logged-in
                    // flag.
                    Assert.Equal((roomId, RoleEnum.Counselor, true), (gm.RoomId, gm.CurrentRole, gm.LoggedIn));
                    return;
                }
                // A fresh UI manager's map from result to dialog text must cover every failure
                // result.
                var dialogs = (Dictionary<LoginResultEnum, string>)typeof(ObraLiaPrepareEnterRoomUIManager)
                    .GetField("LoginResultEnumToDialogText", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(new ObraLiaPrepareEnterRoomUIManager());
                Assert.True(dialogs.ContainsKey(expected), $"no dialog for {expected}");
            }
        }

        /// <summary>
        /// An empty texture of the given size, encoded as PNG, used as a test image.
        /// </summary>
        static byte[] Png(int w, int h) => new UnityEngine.Texture2D(w, h).EncodeToPNG();
    }
}
