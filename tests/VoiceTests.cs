/*
 * These tests check voice chat behaviour: the mute button and level meter, speaking name plates,
 * audio lip sync on the robot avatar, and Dissonance text chat. The end-to-end facts start Live
 * hosts against one StubServer and drive them with script commands such as wait, type, click,
 * select, mic and call. Next is given text to reach in a host's output and returns the output read
 * up to it, and Show returns a dump of the UI and scene. The nested Rules class builds components
 * in-process, writes their private fields with Set and runs their private methods with Call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dissonance;
using ObraLia;
using UnityEngine;
using UnityEngine.UI;
using VRM;
using Xunit;

namespace Tests
{
    // Voice, lip sync, DissonanceTextChat.
    public class VoiceTests
    {
        /// <summary>
        /// Covers public and non-public instance members, so Set and Call can reach private fields
        /// and methods; static members are not matched.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // A host on the login screen, then running BEFORE.
        static Live Start(StubServer s, string before = "")
        {
            var h = new Live(s);
            // Waiting for the Login phase keeps BEFORE from typing or clicking before the login
            // screen exists.
            h.Next("フェーズ更新 -> [Login]");
            h.Do(before);
            return h;
        }

        // Login, avatar (and background) choice and entry, until InitializeAfterAvatarSync has set the Dissonance id.
        static void Enter(Live h, string id, string pass, string nick)
        {
            h.Do($"wait 0.5\ntype Canvas/Prepare/Login/IdInput {id}\ntype Canvas/Prepare/Login/PasswordInput {pass}\nclick Canvas/Prepare/Login/LoginButton");
            // The avatar selection phase comes only after a successful login, so a wrong password
            // stalls here.
            h.Next("[AvatarSelection]");
            h.Do("wait 0.3\nclick Canvas/Prepare/AvatarSelect/DecideButton\nwait 0.3\nclick Canvas/Prepare/BackgroundSelect/DecideButton");
            h.Next("[EnterRoom]");
            h.Do($"wait 0.3\ntype Canvas/Prepare/EnterRoom/NicknameInput {nick}\nclick Canvas/Prepare/EnterRoom/EnterButton");
            // Callers may rely on the Dissonance id being set once this returns.
            h.Next("dissonanceIdを設定");
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field fails with a
        /// NullReferenceException instead of being skipped.
        /// </summary>
        static void Set(object o, string field, object value) => o.GetType().GetField(field, Any).SetValue(o, value);
        /// <summary>
        /// Invoke wraps exceptions thrown by the target in a TargetInvocationException, and an
        /// overloaded name makes GetMethod throw AmbiguousMatchException.
        /// </summary>
        static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any).Invoke(o, args);

        [Fact]
        public void MuteMeterAndSpeakingPlates()
        {
            using var server = new StubServer();
            // A separate host in its own temp dir runs the Simple scene alongside the others;
            // simple.Result blocks until its script ends with quit.
            var simple = Task.Run(() => HostRun.Host(HostRun.TempDir(), "wait 0.5\ngui ミュート：オフ\nwait 0.2\nshow\nquit", "--scene Simple"));
            using Live c = Start(server, "mic 0.1 A"), u = Start(server, "mic 0.3 E");
            Enter(c, "counselor1", "pass1", "Coun");
            Enter(u, "client1", "pass2", "Cli");
            // Each side waits for the other's nickname on its plate, so both are in the room
            // before the dumps.
            u.Next("ユーザー名表示UIの名前を設定 -> [Coun]");
            c.Next("ユーザー名表示UIの名前を設定 -> [Cli]");
            // Both speak: the counselor's meter is half full at 0.1, the client's full at 0.3; each sees the other's plate animate.
            var c0 = c.Show("wait 1");
            var u0 = u.Show("wait 0.5");
            Assert.Contains("Canvas/Room/Volume [image mic_normal fill 0.5]", c0);
            Assert.Contains("Canvas/Room/VolumeBackground [image volume_background]", c0);
            Assert.Contains("Canvas/Room/Volume [image mic_normal]", u0);
            // \d accepts any animation frame, because the frame shown depends on timing.
            Assert.Matches(@"NamePlate\(Clone\)/Voice \[image voice_speaking\d\]", c0);
            Assert.Matches(@"NamePlate\(Clone\)/Voice \[image voice_speaking\d\]", u0);
            // The counselor mutes: mute icon, full meter, background hidden; the client's plate for it falls silent.
            var c1 = c.Show("click Canvas/Room/MuteButton\nwait 0.3");
            // The client waits longer so that the mute state has time to reach its view of the
            // counselor.
            var u1 = u.Show("wait 1.5");
            Assert.Contains("Canvas/Room/Volume [image mic_mute]", c1);
            // The newline right after the name means the background line lists no image while
            // muted.
            Assert.Contains("Canvas/Room/VolumeBackground\n", c1);
            Assert.Contains("NamePlate(Clone)/Voice [image voice_silent]", u1);
            // Entry re-opened the capture after InitializeAfterAvatarSync (RestartMic).
            Assert.True(c.Out.IndexOf("Dissonance: capturing", c.Out.IndexOf("dissonanceIdを設定")) > 0);
            // MuteController's OnGUI button (Simple scene) flips its label with the mute state.
            Assert.Contains("gui Button: ミュート：オン", simple.Result);
        }

        [Fact]
        public void AudioLipSyncDrivesVowelPresets()
        {
            using var server = new StubServer();
            // Login is passed as BEFORE instead of using Enter, because this test picks a
            // different avatar and changes settings before entering.
            using var c = Start(server, "wait 0.5\ntype Canvas/Prepare/Login/IdInput counselor1\ntype Canvas/Prepare/Login/PasswordInput pass1\nclick Canvas/Prepare/Login/LoginButton");
            c.Next("[AvatarSelection]");
            // The robot avatar, audio lip sync chosen in the settings: its vowel presets follow the mic before the room...
            var s0 = c.Show("wait 0.3\nclick Canvas/Prepare/AvatarSelect/Scroll/Viewport/Content/Page(Clone)[0]/Thumbnail(Clone)[4]\n" +
                "click Canvas/Prepare/AvatarSelect/DecideButton\nclick Canvas/Prepare/SettingButton\nwait 0.3\n" +
                "select Canvas/Prepare/Settings/LipSync 0\nselect Canvas/Prepare/Settings/LipSync 1\nmic 0.4 A");
            // [^\n]* keeps the match on the avatar's own line, and \b stops 0.4 from also matching
            // 0.41.
            Assert.Matches(@"OfflineAvatar/Avatar_Robo\(Clone\) \[[^\n]*blendshapes A=0\.4\b", s0);
            // The rest of the Enter steps, without the login that has already been done.
            c.Do("click Canvas/Prepare/BackgroundSelect/DecideButton\ntype Canvas/Prepare/EnterRoom/NicknameInput Coun\nclick Canvas/Prepare/EnterRoom/EnterButton");
            c.Next("dissonanceIdを設定");
            // ... and in the room.
            var s1 = c.Show("mic 0.3 O\nwait 0.3");
            // In the room the avatar sits under VerticalMove and its name has no (Clone) suffix.
            Assert.Matches(@"VerticalMove/Avatar_Robo \[[^\n]*blendshapes O=0\.3\b", s1);
            // Image lip sync chosen: the vowel presets no longer follow the mic.
            var s2 = c.Show("click Canvas/Room/SettingButton\nwait 0.2\nselect Canvas/Room/Settings/LipSync 0\nmic 0.5 U");
            // O keeps the 0.3 it had before, and the next assertion shows the later U=0.5 was not
            // applied.
            Assert.Matches(@"VerticalMove/Avatar_Robo \[[^\n]*blendshapes O=0\.3\b", s2);
            Assert.DoesNotContain("U=0.5", s2);
        }

        [Fact]
        public void DissonanceTextChat_SendsWhispersAndReportsMessages()
        {
            using var server = new StubServer();
            // The rest of each command is the target followed by the message text.
            const string send = "call Dissonance DissonanceTextChat SendTextMessage ";
            using Live c = Start(server), u = Start(server);
            // Each player's generated Dissonance name, as the host logs it: its own, then the client's.
            string NextId() => Regex.Match(c.Next("PlayerDissonanceId changed from  to ") + c.Next("\n"), @"PlayerDissonanceId changed from  to (\w+)").Groups[1].Value;
            Enter(c, "counselor1", "pass1", "Coun");
            // The first id logged is the counselor's own; the next, read after the client enters,
            // is the client's.
            var id = NextId();
            Enter(u, "client1", "pass2", "Cli");
            var uid = NextId();
            // Five sends: public, a whisper to the client, an empty target, an empty body, and an
            // unknown target.
            c.Do($"{send}Global hello-all\n{send}{uid} psst\n{send}\"\" empty\n{send}{uid} \"\"\n{send}nobody lost");
            // Reaching the unknown-target error means every earlier send has already been logged
            // in sent.
            var sent = c.Next("[nobody]が見つからない");
            u.Next($"Received message from {id}: psst");
            u.Do($"{send}Global hi-from-u");
            c.Next($"Received message from {uid}: hi-from-u");
            // The extra second gives any stray message time to reach the client before its output
            // is checked.
            u.Show("wait 1");
            Assert.Contains("Sent message to Global: hello-all", sent);
            Assert.Contains($"Sent message to {uid}: psst", sent);
            // Exactly two refusals, one for the empty target and one for the empty body.
            Assert.Equal(2, Regex.Matches(sent, "送信先または本文が未設定").Count);
            Assert.Contains($"Received message from {id}: hello-all", u.Out);
            // The text sent to the unknown target never reaches the client.
            Assert.DoesNotContain("lost", u.Out);
            Assert.DoesNotContain($"Received message from {uid}", u.Out); // no echo to the sender
        }

        // Rules run in-process on the app's statics, one at a time.
        [Collection("AppStatics")]
        public class Rules
        {
            // Mute display and level meter: sprite, background, colour; fill = amplitude x 5, full while muted.
            [Theory]
            [InlineData(false, 0f, 0f)]
            [InlineData(false, 0.1f, 0.5f)]
            [InlineData(true, 0.1f, 1f)]
            public void MuteDisplayAndMeterScale(bool muted, float amplitude, float fill)
            {
                var go = new GameObject("voice");
                // Inactive, so Unity calls no Awake or Update on the components before their
                // fields are set.
                go.SetActive(false);
                var ui = go.AddComponent<ObraLiaVoiceChatUIManager>();
                var vol = go.AddComponent<Image>();
                var bg = new GameObject("bg").AddComponent<Image>();
                // Two separate sprites, so Assert.Same can tell which one was assigned.
                Sprite normal = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero), mute = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
                Set(ui, "volumeIndicator", vol);
                Set(ui, "volumeIndicatorBackground", bg);
                Set(ui, "micNormalSprite", normal);
                Set(ui, "micMuteSprite", mute);
                Set(ui, "_myVoicePlayerStete", new VoicePlayerState("me") { Amplitude = amplitude });
                Set(ui, "isMuted", muted);
                // The mute display is updated first, then the meter; while muted the fill is 1
                // whatever the amplitude, e.g. 0.1 gives 1 instead of 0.5.
                Call(ui, "UpdateMicIndicatorMute");
                Call(ui, "UpdateIndicator");
                Assert.Same(muted ? mute : normal, vol.sprite);
                Assert.Equal(!muted, bg.enabled);
                // White while muted, a fixed colour otherwise.
                Assert.Equal(muted ? Color.white : new Color(0, 0xe3 / 255f, 0x7b / 255f), vol.color);
                // Compared to three decimal places, so 0.1 × 5 computed in float still equals 0.5.
                Assert.Equal(fill, vol.fillAmount, 3);
            }

            // Whisper vs room: "Global" is public, a known Dissonance id a whisper, anything else refused;
            // sent and received messages are reported with the same private flag.
            [Fact]
            public void TextChatRouting()
            {
                var go = new GameObject("text");
                go.SetActive(false);
                var chat = go.AddComponent<DissonanceTextChat>();
                // A DissonanceComms component on the same object fills the chat's private comms
                // field.
                Set(chat, "dissonanceComms", go.AddComponent<DissonanceComms>());
                var me = go.AddComponent<ObraLiaPlayerManagerMirror>();
                var them = new GameObject("them");
                them.SetActive(false);
                var other = them.AddComponent<ObraLiaPlayerManagerMirror>();
                me.dissonanceId = "me";
                other.dissonanceId = "them";
                var reported = new List<string>();
                // Each entry records sender, private flag, recipient and text.
                chat.OnTextMessageReceived += (s, p, r, m) => reported.Add($"{s} {p} {r} {m}");
                // LocalPlayer and PlayerList are statics; the old LocalPlayer is kept so finally
                // can restore it even if a send throws.
                var oldLocal = ObraLiaPlayerManagerMirror.LocalPlayer;
                ObraLiaPlayerManagerMirror.LocalPlayer = me;
                ObraLiaPlayerManagerMirror.PlayerList.Add(other);
                try
                {
                    // The three refused sends report nothing, so only hi and psst appear among the
                    // sent entries.
                    foreach (var (to, text) in new[] { ("Global", "hi"), ("them", "psst"), ("", "x"), ("them", ""), ("nobody", "x") })
                        chat.SendTextMessage(to, text);
                    // A Player-channel message is reported as private (True), a Room-channel one
                    // as public (False).
                    Call(chat, "OnMessageReceived", new TextMessage("them", ChannelType.Player, "me", "p"));
                    Call(chat, "OnMessageReceived", new TextMessage("them", ChannelType.Room, "Global", "r"));
                }
                finally
                {
                    ObraLiaPlayerManagerMirror.LocalPlayer = oldLocal;
                    ObraLiaPlayerManagerMirror.PlayerList.Remove(other);
                }
                Assert.Equal(new[] { "me False Global hi", "me True them psst", "them True me p", "them False Global r" }, reported);
            }

            // Robot lip sync: the referenced component's A/I/U/E/O weights go to the same VRM presets; other names are skipped.
            [Theory]
            [InlineData("A", BlendShapePreset.A)]
            [InlineData("a", BlendShapePreset.Unknown)]
            public void RobotPhonemeToPreset(string phoneme, BlendShapePreset preset)
            {
                var go = new GameObject("robot");
                go.SetActive(false);
                var proxy = go.AddComponent<VRMBlendShapeProxy>();
                var source = go.AddComponent<uLipSync.uLipSyncBlendShape>();
                var robot = go.AddComponent<ObraLiaRobotLipSyncController>();
                Set(robot, "uLipSyncBlendShape", source);
                Set(robot, "blendShapeProxy", proxy);
                var vowels = new[] { BlendShapePreset.A, BlendShapePreset.I, BlendShapePreset.U, BlendShapePreset.E, BlendShapePreset.O };
                // Every vowel starts at 0.5, so any preset the call did not touch can be
                // recognised.
                foreach (var v in vowels) proxy.SetValue(v, 0.5f);
                source.blendShapes.Add(new uLipSync.uLipSyncBlendShape.BlendShapeInfo { phoneme = phoneme, weight = 0.8f });
                Call(robot, "OnApplyBlendShapes");
                // Lowercase "a" matches no vowel, so with Unknown every preset keeps its 0.5 and
                // only an exact "A" moves A to 0.8.
                foreach (var v in vowels) Assert.Equal(v == preset ? 0.8f : 0.5f, proxy.GetValues().Single(kv => kv.Key.Equals(BlendShapeKey.CreateFromPreset(v))).Value);
            }
        }
    }
}
