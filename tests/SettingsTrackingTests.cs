/*
 * Drives the app's host build with scripted command strings (wait, click, select, type, press,
 * send, show, quit) and checks its text output. Desktop settings and mobile tracking tests run the
 * host twice on one data directory, so the second run reads what the first one saved. Vertex
 * messages built by Mesh and Vertices feed the mobile face plugin and drive head pose,
 * blendshapes, calibration and render-texture sizes. The nested Rules class calls private members
 * in-process through reflection, and shares the "AppStatics" collection so those tests never run
 * alongside each other on shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ObraLia;
using UnityEngine;
using Xunit;
using static Tests.HostRun;

namespace Tests
{
    // Desktop settings, mobile tracking and performance, and the rules under them.
    public class SettingsTrackingTests
    {
        /// <summary>
        /// Reaches private and static members too, so the reflection helpers in Rules can find
        /// private fields and methods such as GetPosition or Update.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The background choice is only offered on the counselor path, so true adds that extra
        /// click; the waits give each screen time to appear before the next command.
        /// </summary>
        static string Login(string id, string pass, bool counselor) =>
            $"type Canvas/Prepare/Login/IdInput {id}\ntype Canvas/Prepare/Login/PasswordInput {pass}\nclick Canvas/Prepare/Login/LoginButton\nwait 1.5\n" +
            "click Canvas/Prepare/AvatarSelect/DecideButton\nwait 0.3\n" + (counselor ? "click Canvas/Prepare/BackgroundSelect/DecideButton\nwait 0.3\n" : "") +
            "type Canvas/Prepare/EnterRoom/NicknameInput Ann\nclick Canvas/Prepare/EnterRoom/EnterButton\nwait 4\n";

        /// <summary>
        /// Returns the output from the first occurrence of marker onward; if the marker is absent,
        /// IndexOf gives -1 and Substring throws, so a missing marker fails the test.
        /// </summary>
        static string After(string output, string marker) => output.Substring(output.IndexOf(marker, StringComparison.Ordinal));

        [Fact]
        public void Desktop_settings_apply_sync_both_panels_and_are_kept()
        {
            using var server = new StubServer();
            var data = HostRun.TempDir();
            const string args = "--mics MicA,MicB --cameras CamA,CamB";
            const string p = "Canvas/Prepare/Settings/";
            // Dropdown indexes pick from the --mics and --cameras lists, so Camera 1 is CamB and
            // Microphone 1 is MicB; the settings are chosen before login, and the microphone is
            // changed again from inside the room.
            var run1 = HostRun.Host(data, "wait 1\nclick Canvas/Prepare/SettingButton\nwait 0.3\n" +
                $"select {p}WindowSize 0\nselect {p}Resolution 2\nselect {p}FrameRate 3\nselect {p}Camera 1\nselect {p}LipSync 0\n" +
                $"click {p}CalibrationButton\nclick {p}RestartMicrophoneButton\nclick {p}CloseButton\nwait 0.2\nshow\n" +
                Login("counselor1", "pass1", true) +
                "click Canvas/Room/SettingButton\nwait 0.3\nselect Canvas/Room/Settings/Microphone 1\nwait 0.2\nshow\nquit\n", args, server);
            // Camera 1, Resolution 2 and FrameRate 3 must show up together in the tracker start
            // line as CamB 1280x720 60fps.
            Assert.Contains("[OpenSee] tracker started: CamB 1280x720 60fps", run1);
            Assert.Contains("キャリブレーション実行", run1);
            // Output after the first show, when the panel has been closed and WindowSize 0 has
            // been applied as 800x450.
            var closed = After(run1, "> show");
            Assert.Contains("screen 800x450", closed);
            // Only the first show block is checked, so later room output can't hide a panel that
            // stayed open.
            Assert.DoesNotContain("Canvas/Prepare/Settings/", closed.Substring(0, closed.IndexOf("[show] end")));
            // In the room: the room's panel follows the tracker's dropdowns; the microphone choice reaches both panels.
            var room = After(run1, "> select Canvas/Room/Settings/Microphone 1");
            // Two update lines, one for each settings panel, prove the room choice also reached
            // the prepare panel.
            Assert.Equal(2, Count(room, "マイク機器更新 -> MicB"));
            Assert.Contains("Dissonance: capturing from MicB", room);
            Assert.Contains("Canvas/Room/Settings/Camera [dropdown 1 [CamA|CamB]]", room);
            Assert.Contains("Canvas/Room/Settings/FrameRate [dropdown 3", room);

            // The same data directory, so run1's saved choices are loaded: the tracker starts on
            // CamB and every dropdown is restored without any select command.
            var run2 = HostRun.Host(data, "wait 1\nclick Canvas/Prepare/SettingButton\nwait 0.3\nshow\nquit\n", args, server);
            Assert.Contains("[OpenSee] tracker started: CamB 1280x720 60fps", run2);
            foreach (var kept in new[] { "WindowSize [dropdown 0", "Camera [dropdown 1", "Resolution [dropdown 2", "FrameRate [dropdown 3", "Microphone [dropdown 1", "LipSync [dropdown 0" })
                Assert.Contains(p + kept, run2);
            Assert.Contains("screen 800x450", run2);

            // No microphone: the panel still starts, and closes.
            var run3 = HostRun.Host(HostRun.TempDir(), $"wait 1\nclick Canvas/Prepare/SettingButton\nwait 0.3\nclick {p}CloseButton\nwait 0.2\nshow\nquit\n", "--mics \"\"", server);
            Assert.DoesNotContain("Exception", run3);
            Assert.DoesNotContain(p, After(run3, "> show"));
        }

        // A frontal face mesh in image pixels (ML Kit's 468 points), eye and mouth openness as height/width ratios.
        static Vector3[] Mesh(float eye, float mouth, float dx = 0, Vector3? nose = null)
        {
            // Every point starts at the face centre (300, 300, 0); only the landmarks set below
            // differ from it.
            var v = Enumerable.Repeat(new Vector3(300, 300, 0), 468).ToArray();
            void S(int i, float x, float y, float z = 0) => v[i] = new Vector3(x, y, z);
            // Outline points at x 200 to 210 and 390 to 400 give a face about 200 px wide.
            foreach (var (i, x) in new[] { (234, 200), (93, 205), (132, 210), (127, 200), (454, 400), (356, 400), (323, 395), (361, 390) }) S(i, x, 300);
            // By default the nose sits 20 px above the centre row and 50 units toward the camera.
            v[4] = nose ?? new Vector3(300, 280, -50);
            // Eye corners are 40 px apart and the lids move 20*eye each way, so eye 0.3 gives a 12
            // px gap, a ratio of 0.3.
            S(33, 230, 280); S(133, 270, 280); S(159, 250, 280 - 20 * eye); S(145, 250, 280 + 20 * eye);
            S(263, 370, 280); S(362, 330, 280); S(386, 350, 280 - 20 * eye); S(374, 350, 280 + 20 * eye);
            // Mouth corners are 80 px apart and the lips move 40*mouth each way, so mouth 0.5
            // gives a 40 px gap, a ratio of 0.5.
            S(61, 260, 400); S(291, 340, 400); S(13, 300, 400 - 40 * mouth); S(14, 300, 400 + 40 * mouth);
            // dx shifts every point, nose included, so the face moves sideways without turning.
            return v.Select(p => p + new Vector3(dx, 0, 0)).ToArray();
        }

        /// <summary>
        /// Invariant formatting keeps '.' as the decimal mark whatever the machine's culture; each
        /// point is x,y,z, and every point is followed by ':'.
        /// </summary>
        static string Vertices(float eye, float mouth, float dx) =>
            "send ExecFromMLKitPlugin ReceiveAllVertex " + string.Join(":", Mesh(eye, mouth, dx).Select(p => FormattableString.Invariant($"{p.x},{p.y},{p.z}"))) + ":\n";

        [Fact]
        public void Mobile_plugin_calls_tracking_ui_and_performance()
        {
            using var server = new StubServer();
            var data = HostRun.TempDir();
            // Seeds a RestartHistory entry with the same version as --version before the first
            // run.
            File.WriteAllText(Path.Combine(data, "playerprefs.json"), "{\"RestartHistory\":[\"string\",\"9.9\"]}");
            const string args = "--platform Android --version 9.9", t = "Canvas/Tracking/";
            // One script: dialog, two meshes, a lost-face error, a 300 px move, a short and a long
            // press, quality Low and multiplier 1.5, mirror, camera restart, a plugin log, 30 fps,
            // then login into the room.
            var run1 = HostRun.Host(data, "wait 1.2\nshow\nclick Canvas/Dialog/Base/Group1/OK\n" +
                Vertices(0.3f, 0.5f, 0) + Vertices(0.1f, 0, 30) + "send ExecFromMLKitPlugin OutputLogError lost\nwait 0.1\nshow\n" +
                Vertices(0.3f, 0, 300) + $"wait 0.1\nshow\npress {t}LongPress 0.4\npress {t}LongPress 1.3\n" + Vertices(0.3f, 0, 300) + "wait 0.1\nshow\n" +
                $"click {t}SettingButton\nclick {t}Panel/Quality/Low\nslide {t}Panel/MovementMultiplier 1.5\n" + Vertices(0.3f, 0, 300) + $"wait 0.1\nshow\nclick {t}Panel/MirrorButton\n" +
                $"click {t}Panel/RestartCameraButton\nset ExecFromMLKitPlugin ExecFromMLKitPlugin isShowLog true\nsend ExecFromMLKitPlugin OutputLog plugin-says-hi\n" +
                $"click {t}Panel/30fpsButton\nwait 0.1\nshow\nwait 1\nshow\n" + Login("counselor1", "pass1", true) + "show\nquit\n", args, server);
            // Each block starts at a "[show] scene" header, so shows[0] is the first show command.
            var shows = run1.Split("[show] scene").Skip(1).ToArray();
            Assert.Contains("キャリブレーションします", shows[0]); // first-start dialog
            Assert.Contains("[Permission] granted android.permission.CAMERA", run1);
            Assert.Contains("[Permission] granted android.permission.RECORD_AUDIO", run1);
            // Vertices: the head target follows (smoothed), blink and mouth too; an error shows the marker.
            Assert.Contains("head target (-0.03, -0.2, 0.5)", shows[1]);
            Assert.Contains("blendshapes Blink=0.7 A=0.25", shows[1]);
            Assert.Contains(t + "FaceNotFound [image face_not_found]", shows[1]);
            // A large move stops at the Android width limit; the next vertices clear the marker; only the long press calibrates.
            Assert.Contains("head target (-0.08, -0.2, 0.5)", shows[2]);
            Assert.DoesNotContain("FaceNotFound", shows[2]);
            var presses = After(run1, $"> press {t}LongPress 0.4");
            // Output between the 0.4 s press and the 1.3 s press has no calibration, so the short
            // press did not calibrate.
            Assert.DoesNotContain("キャリブレーション pos", presses.Substring(0, presses.IndexOf($"> press {t}LongPress 1.3")));
            Assert.Contains("キャリブレーション pos=(-0.80, 0.20, 0.00)", presses);
            // Exactly three calibrations are expected, one for each cause named.
            Assert.Equal(3, Count(run1, "キャリブレーション pos=")); // first pose, long press, multiplier slider
            // The slider makes the next pose, at the new multiplier, the neutral one: the unmoved face stays level.
            Assert.Contains("キャリブレーション pos=(-2.00, -0.40, 0.00)", After(run1, "> slide"));
            Assert.Contains("head target (-0.079, -0.2, 0.5)", shows[4]);
            Assert.Contains("ミラー切替 -> True", run1);
            Assert.Equal(2, Count(run1, "顔検出カメラ再起動"));
            Assert.Contains("[Log] plugin-says-hi", run1);
            Assert.Contains(t + "Panel/FaceDistance [\"顔の距離\\n200\"]", shows[5]);
            Assert.Contains("Canvas/MyselfView [rawimage MobileMyselfRT 768x768]", shows[5]);
            Assert.Contains("Canvas/OthersView [rawimage MobileOtherAvatarRT 768x432]", shows[5]);
            // Reads the frame counter printed in a show block.
            int Frame(string s) => int.Parse(Regex.Match(s, @"frame (\d+)").Groups[1].Value);
            // About one second passes between shows[5] and shows[6], so a rise of 5 to 40 frames
            // fits 30 fps and rules out 60.
            Assert.InRange(Frame(shows[6]) - Frame(shows[5]), 5, 40); // 30 fps, not 60
            Assert.Contains("Canvas/MyselfView [rawimage MobileMyselfRT 435x435]", shows[7]); // Low, in the room

            // A second run on the same data skips the first-start dialog and still reports the
            // same render-texture sizes.
            var run2 = HostRun.Host(data, "wait 1.2\nshow\nquit\n", args, server);
            Assert.DoesNotContain("キャリブレーションします", run2);
            Assert.Contains("Canvas/MyselfView [rawimage MobileMyselfRT 768x768]", run2);
            Assert.Contains("Canvas/OthersView [rawimage MobileOtherAvatarRT 768x432]", run2);
        }

        // Rules run in-process on the app's statics, one at a time.
        [Collection("AppStatics")]
        public class Rules
        {
            /// <summary>
            /// Field and Call look members up on the runtime type; Call picks the overload from its
            /// arguments' runtime types, so a null argument throws in GetType.
            /// </summary>
            static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);
            static void Field(object o, string name, object value) => o.GetType().GetField(name, Any).SetValue(o, value);
            static object Call(object o, string name, params object[] a) => o.GetType().GetMethod(name, Any, null, a.Select(x => x.GetType()).ToArray(), null).Invoke(o, a);

            [Theory]
            [InlineData("Rect(100, 50 - 300, 250)", 0.5f, 1.25f, 1.25f)]
            [InlineData("(-40, 330 - 20, -10.5)", -0.2f, -0.15f, -0.0525f)]
            public void Bounding_box_string_is_parsed_and_scaled(string message, float x, float y, float z)
            {
                var ml = Engine.CreatePrefab("ml").AddComponent<ExecFromMLKitPlugin>();
                // Both message forms, with and without the "Rect" prefix, must parse into the same
                // kind of scaled vector.
                ml.OnChangeBoundingBox(message);
                Assert.True(Vector3.Distance(new Vector3(x, y, z), ml.boudingBox) < 1e-5f, ml.boudingBox.ToString());
            }

            [Theory]
            [InlineData(0f, 1f, -0.2f, 0.2f, 35f, 0f)]       // frontal
            [InlineData(0f, 1.5f, -0.8f, -0.4f, 35f, 0f)]    // movement multiplier
            [InlineData(45f, 1f, -0.2f, 0.2f, 35f, 45f)]     // nose turned to +x in the image
            public void Head_pose_from_vertices(float yaw, float multiplier, float x, float y, float pitch, float yawOut)
            {
                var go = Engine.CreatePrefab("ml");
                var ml = go.AddComponent<ExecFromMLKitPlugin>();
                var ftm = go.AddComponent<FaceTrackingManager>();
                ftm.MovementMultiplier = multiplier;
                Field(ml, "faceTrackingManager", ftm);
                var r = yaw * Mathf.Deg2Rad;
                // The nose moves on a 50-unit circle around the face centre, so yaw 45 puts it at
                // about (335.36, 280, -35.36).
                var v = Mesh(0, 0, 0, new Vector3(300 + 50 * Mathf.Sin(r), 280, -50 * Mathf.Cos(r))).ToList();
                var pos = (Vector3)Call(ml, "GetPosition", v);
                // Round-tripping through Quaternion.Euler brings the returned angles into a single
                // canonical range.
                var rot = Quaternion.Euler((Vector3)Call(ml, "GetRotation", v)).eulerAngles;
                Assert.True(Vector3.Distance(new Vector3(x, y, 0), pos) < 1e-4f, pos.ToString());
                // A quaternion dot near 1 accepts Euler triples that describe the same rotation,
                // such as 360 and 0.
                Assert.True(Mathf.Abs(Quaternion.Dot(Quaternion.Euler(pitch, yawOut, 0), Quaternion.Euler(rot))) > 0.99999f, rot.ToString());
            }

            [Theory]
            [InlineData(PerformanceOptions.High, false, 1280)]
            [InlineData(PerformanceOptions.Middle, false, 1024)]
            [InlineData(PerformanceOptions.Low, false, 768)]
            [InlineData(PerformanceOptions.High, true, 870)]
            [InlineData(PerformanceOptions.Middle, true, 652)]
            [InlineData(PerformanceOptions.Low, true, 435)]
            public void Own_avatar_render_texture_size_per_option_and_room_state(PerformanceOptions option, bool inRoom, int size)
            {
                var pm = Engine.CreatePrefab("pm").AddComponent<ObraLiaMobilePerformanceManager>();
                // Setting the private room flag directly chooses between the out-of-room and
                // in-room size tables.
                Field(pm, "isInRoom", inRoom);
                Assert.Equal(new[] { size, size }, (int[])Call(pm, "GetMyselfRTResolution", option));
            }

            [Fact]
            public void Long_press_fires_once_after_the_hold_time_and_resets_on_release()
            {
                var gmGo = Engine.CreatePrefab("gm");
                var gm = gmGo.AddComponent<ObraLiaGameManager>();
                Field(gm, "config", ScriptableObject.CreateInstance<ObraLiaConfig>());
                // The game manager's static Instance is swapped for one with a fresh config, and
                // it is restored in finally along with Time.deltaTime, because other tests share
                // these statics.
                var instance = typeof(ObraLiaGameManager).GetProperty("Instance");
                var (before, dt) = (instance.GetValue(null), Time.deltaTime);
                instance.SetValue(null, gm);
                try
                {
                    var button = Engine.CreatePrefab("press").AddComponent<LongPressButton>();
                    Field(button, "requiredHoldTime", 1f);
                    int fired = 0;
                    button.OnLongPress += () => fired++;
                    // Each Update below adds 0.3 s of hold time.
                    Time.deltaTime = 0.3f;
                    void Hold(int frames) { for (int i = 0; i < frames; i++) Call(button, "Update"); }
                    // Three frames hold for 0.9 s, below the 1 s threshold; after the release, one
                    // more frame is only 0.3 s, so the timer restarted.
                    button.OnPointerDown(null); Hold(3); button.OnPointerUp(null);
                    button.OnPointerDown(null); Hold(1);
                    Assert.Equal(0, fired); // 0.9 s, released, 0.3 s
                    // Three more frames bring the hold to 1.2 s, which fires once.
                    Hold(3);
                    Assert.Equal(1, fired);
                    // Holding on does not fire again until the button is released.
                    Hold(5);
                    Assert.Equal(1, fired);
                    button.OnPointerUp(null); Hold(5);
                    // After the release, four frames (1.2 s) fire a second time.
                    button.OnPointerDown(null); Hold(4);
                    Assert.Equal(2, fired);
                }
                finally { Time.deltaTime = dt; instance.SetValue(null, before); }
            }
        }
    }
}
