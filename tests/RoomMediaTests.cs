// Background in the room, avatars in the room, facial expressions, and the rules under them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Mirror;
using ObraLia;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// End-to-end tests that start one or two app hosts against a shared server, drive them with
    /// text commands (clicks, typing, waits, field sets, menu calls) and then check their logs and
    /// scene dumps. The helpers log in, walk through avatar, background and nickname screens, and
    /// fail a test on any logged exception or error. The tests cover a preset background reaching a
    /// joining client, a local image background streamed in chunks with progress bars, each
    /// player's avatar shown to others, and expression crossfades with camera zoom. The nested
    /// Rules class runs the image-sharing manager's private chunking, size-check and resize steps
    /// directly through reflection, swapping the background manager's static instance and restoring
    /// it afterwards.
    /// </summary>
    public class RoomMediaTests
    {
        // A host whose matchmaker is connected.
        static Live Start(StubServer s, string data = null)
        {
            // DATA, when given, is the host's own data folder; the local-image test puts a
            // StreamingAssets/background folder there.
            var h = new Live(s, data);
            // Every test clicks the login screen next, so the matchmaker has to be connected
            // before any command is sent.
            h.WaitFor("Match Up: connected");
            return h;
        }

        /// <summary>
        /// Screen path prefixes for the preparation screens. P0 is quoted because the host's player
        /// path contains spaces, and Set prefixes a field write on that player's
        /// ObraLiaImageSharingManager.
        /// </summary>
        const string L = "Canvas/Prepare/Login/", A = "Canvas/Prepare/AvatarSelect/", B = "Canvas/Prepare/BackgroundSelect/",
            E = "Canvas/Prepare/EnterRoom/", P0 = "\"Avatar/VRMRoot/Players/Player [connId=0]\"", Set = "set " + P0 + " ObraLiaImageSharingManager ";

        static string Thumb(string screen, int i) => $"click {screen}Scroll/Viewport/Content/Page(Clone)[0]/Thumbnail(Clone)[{i}]\n";

        static void Login(Live h, string id, string pass) =>
            h.Do($"type {L}IdInput {id}\ntype {L}PasswordInput {pass}\nclick {L}LoginButton", "フェーズ更新 -> [AvatarSelection]");

        // From the avatar screen into the room, picking thumbnails (a counselor also a background).
        static void Enter(Live h, string nick, int avatar = -1, int background = -1)
        {
            bool counselor = nick == "Teacher";
            // Only the nickname "Teacher" is treated as the counselor, which gets a background
            // screen after the avatar screen; everyone else goes straight to room entry. A
            // negative index clicks no thumbnail and keeps the default choice.
            h.Do("wait 0.3\n" + (avatar < 0 ? "" : Thumb(A, avatar)) + $"click {A}DecideButton", counselor ? "[BackgroundSelection]" : "[EnterRoom]");
            if (counselor) h.Do("wait 0.3\n" + (background < 0 ? "" : Thumb(B, background)) + $"click {B}DecideButton", "[EnterRoom]");
            h.Do($"wait 0.3\ntype {E}NicknameInput {nick}\nclick {E}EnterButton", $"ニックネームを決定 -> [{nick}]");
        }

        static void NoFaults(params Live[] hosts)
        {
            // Any exception, "[Error]" line, or host line reporting an error or an ignored message
            // fails the test.
            foreach (var h in hosts) Assert.DoesNotMatch(@"Exception|\[Error\]|\[Host\] (error|ignored)", h.Out);
        }

        // A PNG of noise, made big by PADDING bytes in a private ancillary chunk (decoders skip it).
        static byte[] Png(int w, int h, int padding = 0)
        {
            // The fill is seeded with the width, so every call with the same width gives the same
            // noise. Noise keeps the PNG encoder from compressing the image much.
            var t = new Texture2D(w, h);
            new System.Random(w).NextBytes(t.Pixels);
            var png = t.EncodeToPNG();
            if (padding == 0) return png;
            // The added chunk takes 4 length bytes, 4 type bytes, PADDING zero data bytes and a
            // 4-byte CRC, so the result grows by PADDING + 12.
            var r = new byte[png.Length + padding + 12];
            png.AsSpan(0, png.Length - 12).CopyTo(r); // the chunk goes before IEND
            // The last 12 bytes of a PNG are the empty IEND chunk (length, type, CRC). They are
            // moved to the very end so the new chunk sits just before them.
            png.AsSpan(png.Length - 12).CopyTo(r.AsSpan(r.Length - 12));
            var chunk = r.AsSpan(png.Length - 12, padding + 12);
            // The chunk's length field counts only its data bytes, which stay zero because the
            // array is new.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(chunk, padding);
            Encoding.ASCII.GetBytes("prVt").CopyTo(chunk[4..]);
            // Standard CRC-32 table as PNG requires: for each byte value, eight shift steps, with
            // the polynomial XORed in whenever the low bit is 1 (0u - 1 gives an all-ones mask, 0u
            // - 0 gives zero).
            var table = Enumerable.Range(0, 256).Select(n => Enumerable.Range(0, 8).Aggregate((uint)n, (c, _) => (c >> 1) ^ (0xEDB88320u & (0u - (c & 1))))).ToArray();
            uint crc = ~0u;
            // The PNG CRC covers the type and data bytes but not the length field, hence the slice
            // from 4 up to the last 4 bytes.
            foreach (var x in chunk[4..^4]) crc = table[(crc ^ x) & 0xFF] ^ (crc >> 8);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(chunk[^4..], ~crc);
            return r;
        }

        [Fact]
        public void PresetBackground_ReachesJoiningClient()
        {
            using var server = new StubServer();
            using var c = Start(server);
            using var u = Start(server);
            Login(c, "counselor1", "pass1");
            Enter(c, "Teacher", background: 2);
            Login(u, "client1", "pass2");
            Enter(u, "Kid");
            // Offset 0 searches the client's whole output, so the index line still counts if it
            // was logged before this call.
            u.WaitFor("SetBackground index=2", 0);
            var us = u.Show("");
            // The host sends the chosen background index to connection 1 when that player enters;
            // the two checks below show the client resolved index 2 to the same sprite for both
            // the room and its preview.
            Assert.Contains("入室してきたプレイヤーconnection(1)に対しRpcSetBackgroundを送信", c.Out);
            Assert.Contains("Background/Image [image bg_sea]", us);
            Assert.Contains("Canvas/Room/Preview/PreviewBackground [image bg_sea]", us);
            Assert.DoesNotContain("SetBackground index", c.Out); // the host's own player gets no index
            NoFaults(c, u);
        }

        [Fact]
        public void LocalImageBackground_SentInChunks_WithProgress_AndResizedShare()
        {
            using var server = new StubServer();
            // The counselor host gets its own data folder. room.png goes where local backgrounds
            // are read, and big.png is kept outside it for the menu share later.
            string dataC = HostRun.TempDir(), big = Path.Combine(dataC, "big.png"), dir = Path.Combine(dataC, "StreamingAssets", "background");
            var room = Png(120, 80);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "room.png"), room);
            File.WriteAllBytes(big, Png(200, 150, 11 << 20)); // 11 MiB of padding: over the 10 MiB limit
            using var c = Start(server, dataC);
            using var u = Start(server);
            Login(c, "counselor1", "pass1");
            // Thumbnail 3 is expected to be the local room.png, since the client ends up showing a
            // 120x80 image.
            Enter(c, "Teacher", background: 3);
            // A half-second pause between chunk Rpcs makes the transfer slow enough to catch both
            // progress bars mid-way.
            c.Do(Set + "callingRpcInterval 0.5", "> set");
            Login(u, "client1", "pass2");
            Enter(u, "Kid");
            // "progress=0." matches only a fraction, so the dump is taken while bytes are still
            // arriving.
            u.WaitFor("UpdateReceiveProgress progress=0.", 0);
            var receiving = u.Show("");
            c.WaitFor("UpdateSendProgress ID=1 progress=0.", 0);
            var sending = c.Show("");
            u.WaitFor("EndOfImageBytes", 0);
            // The progress UI is removed about a second after the last chunk, so this wait lets
            // the final dump show it gone.
            u.Do("wait 1.5", "> wait");
            var us = u.Show("");

            // Ceiling division by the 9000-byte default chunk size, e.g. 38 KB gives 5 chunks with
            // a shorter last one. Host send lines and client receive lines must each appear
            // exactly that many times.
            int chunks = (room.Length + 8999) / 9000;
            Assert.Equal(chunks, Regex.Matches(c.Out, @"SendImageBytes \d+/" + room.Length + @" \(\d+%\) to player connection\(1\)").Count);
            Assert.Contains("Send Progress with ID 1 completed.", c.Out);
            foreach (var (show, label) in new[] { (sending, "送信中"), (receiving, "受信中") })
                Assert.Matches(@"ImageSharingProgress\(Clone\)/Bar \[image progress_bar fill 0\.\d+\]\n.*ImageSharingProgress\(Clone\)/Label \[""背景画像を" + label, show);
            Assert.Equal(chunks, Regex.Matches(u.Out, @"ReceiveImageBytes [\d.]+%").Count);
            Assert.Contains("Background/Image [image 120x80]", us);
            Assert.Contains("Canvas/Room/Preview/PreviewBackground [image 120x80]", us);
            Assert.DoesNotContain("ImageSharingProgress", us); // removed a second after the end

            // The editor menu shares a file over 10 MiB with everyone: one pass at full size brings it under the limit.
            int from = u.Out.Length;
            // Faster, larger chunks keep the share of the big file short. The menu command shares
            // the file set in originalImagePath with every player and returns once the host logs
            // EndOfImageBytes.
            var menu = c.Do($"{Set}callingRpcInterval 0.1\n{Set}bytesPerRpcCall 60000\n{Set}originalImagePath {big}\n"
                + $"menu {P0} StartImageSharingToAllPlayers", "EndOfImageBytes");
            u.WaitFor("EndOfImageBytes", from);
            Assert.Matches(@"Starting image resize\. Original size: 11\.\d\d MB", menu);
            // After one resize pass the file is under the limit, so the loop stops at once.
            Assert.Single(Regex.Matches(menu, "After resize iteration"));
            Assert.Matches(@"Finished image resize\. New size: 0\.\d\d MB", menu);
            // The resized image keeps its 200x150 pixels; only the padding chunk is lost when it
            // is re-encoded.
            Assert.Contains("Background/Image [image 200x150]", u.Show(""));
            Assert.Contains("Background/Image [image 200x150]", c.Show("")); // the host's own client too
            NoFaults(c, u);
        }

        [Fact]
        public void ChosenAvatarsShownOnOthers_OfflineAvatarBackOnLeaving()
        {
            using var server = new StubServer();
            using var c = Start(server);
            using var u = Start(server);
            Login(c, "counselor1", "pass1");
            Enter(c, "Teacher", avatar: 2);
            Login(u, "client1", "pass2");
            // Choosing Sora shows it at once on the offline avatar stand, but its Body renderers
            // are still hidden, so they are missing from this dump.
            var hidden = u.Do("wait 0.3\n" + Thumb(A, 3) + "show", "[show] end"); // InitAvatar hides the renderers for 60 frames
            // 1.5 s is well past the 60 hidden frames, so the Body renderers are back.
            var shown = u.Do("wait 1.5\nshow", "[show] end");
            Enter(u, "Kid");
            u.WaitFor("Teacherのアバターを特定", 0);
            // The height offset moves the client's vertical mover; its NetworkTransform sends it on.
            u.Do("wait 0.5\nset Avatar/VRMRoot/IKRig/HeadIKTarget/HeadTarget HeadTargetLimitAndCopy VertPosOffset 0.05", "> set");
            // The half-second waits give the offset time to travel from the client to the host
            // before the host's scene is dumped.
            var cs = c.Do("wait 0.5\nshow", "[show] end");
            var us = u.Show("");
            // Leaving needs the dialog's OK; the final dump must again show the offline avatar and
            // no networked players.
            var left = u.Do("click Canvas/Room/LeaveButton\nwait 0.3\nclick Canvas/Dialog/Base/Group2/OK\nwait 1.5\nshow", "[show] end");

            Assert.Contains("Avatar/VRMRoot/OfflineAvatar/Avatar_Sora(Clone)", hidden);
            Assert.DoesNotContain("Avatar_Sora(Clone)/Body", hidden);
            Assert.Contains("Avatar/VRMRoot/OfflineAvatar/Avatar_Sora(Clone)/Body", shown);
            Assert.Contains("Players/Player [connId=0]/VerticalMove/Avatar_Hina/Body", cs);
            Assert.Contains("Players/Player [connId=1]/VerticalMove/Avatar_Sora/Body", cs);
            // The offset moves VerticalMove up by 0.05, away from its base height; "-?0" allows x
            // to print as negative zero.
            Assert.Matches(@"Players/Player \[connId=1\]/VerticalMove \[at \(-?0, 0\.05, -0\.5\)", cs);
            // On the client, networked players appear as numbered Player(Clone) entries rather
            // than by connection id, and each avatar has a head target.
            Assert.Matches(@"Players/Player\(Clone\)\[\d\]/VerticalMove/Avatar_Hina \[head target ", us);
            Assert.Matches(@"Players/Player\(Clone\)\[\d\]/VerticalMove/Avatar_Sora \[head target ", us);
            Assert.DoesNotContain("Avatar/VRMRoot/OfflineAvatar/Avatar_", cs);
            Assert.Contains("Avatar/VRMRoot/OfflineAvatar/Avatar_Sora(Clone)", left);
            Assert.DoesNotContain("Players/Player", left);
            NoFaults(c, u);
        }

        [Fact]
        public void FacialExpressions_CrossFade_Zoom_BackToNeutral()
        {
            using var server = new StubServer();
            using var c = Start(server);
            Login(c, "counselor1", "pass1");
            Enter(c, "Teacher", avatar: 1);
            const string Av = "Avatar/VRMRoot/Players/Player [connId=0]/VerticalMove/Avatar_Ren";
            // Returns the blendshape list printed in Ren's dump line, e.g. "Joy=1", or an empty
            // string if the line has no blendshapes.
            string Shapes(string show) => Regex.Match(show, Regex.Escape(Av) + @" \[.*blendshapes ([^\]]*)\]").Groups[1].Value;
            // Blink is set straight on the blendshape proxy as a stray value the expression change
            // has to clear.
            var before = c.Do($"wait 1\ncall \"{Av}\" VRMBlendShapeProxy SetValue Blink 0.6\nshow", "[show] end");
            var joy = c.Do("click Canvas/Room/Facial/Joy\nwait 0.6\nshow", "[show] end");
            // Alpha4 alone must not pick an expression, while Shift with Alpha5 must pick Angry,
            // replacing Joy while Joy is still held.
            var keyed = c.Do("key Alpha4\nkey LeftShift+Alpha5\nwait 0.6\nshow", "[show] end");
            // The first command returns only once Angry has timed out back to Neutral; the second
            // then lets the crossfade and zoom-out finish before the dump.
            var back = c.Do("wait 0.1", "表情をAngry　-> Neutralへ変更") + c.Do("wait 0.5\nshow", "[show] end");

            Assert.Equal("Blink=0.6", Shapes(before));
            // 0.4 is the unzoomed size; an active expression zooms in to 0.3 and going back to
            // Neutral restores 0.4.
            Assert.Contains("MyAvatarCamera [ortho size 0.4]", before);
            Assert.Contains("表情変更入力を検出 [Joy(index=3)]", joy);
            Assert.Equal("Joy=1", Shapes(joy)); // the stray Blink reset, Neutral faded out
            Assert.Contains("MyAvatarCamera [ortho size 0.3]", joy);
            Assert.DoesNotContain("[Sorrow(", keyed); // no Shift, no expression
            Assert.Contains("表情変更入力を検出 [Angry(index=0)]", keyed);
            Assert.Equal("Angry=1", Shapes(keyed)); // Joy -> Angry within the hold: only the two crossfaded presets
            Assert.Contains("カメラズーム解除", back);
            Assert.Equal("Neutral=1", Shapes(back));
            Assert.Contains("MyAvatarCamera [ortho size 0.4]", back);
            NoFaults(c);
        }

        // Rules run in-process on the app's statics, one at a time.
        [Collection("AppStatics")]
        public class Rules
        {
            /// <summary>
            /// Private instance methods only; a wrong name gives a null method and the Invoke call
            /// then throws.
            /// </summary>
            static object Call(object target, string method, params object[] args) =>
                target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

            static T Field<T>(object target, string name) =>
                (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

            // A background manager with its image as the instance; the caller puts SAVED back.
            static Image UseBackground(out ObraLiaBackgroundManager saved)
            {
                var bg = Engine.CreatePrefab("bg").AddComponent<ObraLiaBackgroundManager>();
                var image = Engine.CreatePrefab("Image").AddComponent<Image>();
                image.gameObject.AddComponent<AspectRatioFitter>();
                // Puts IMAGE into the manager's private backgroundImage field, so a decoded image
                // shows up as IMAGE's sprite.
                typeof(ObraLiaBackgroundManager).GetField("backgroundImage", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(bg, image);
                saved = ObraLiaBackgroundManager.instance;
                // The app reaches the background manager through this static, so it is swapped for
                // the test's own; every caller restores SAVED in a finally block.
                ObraLiaBackgroundManager.instance = bg;
                return image;
            }

            [Fact]
            public void ChunkSplit_ReassemblyWithProgress_DecodesRealSize()
            {
                var sharing = Engine.CreatePrefab("share").AddComponent<ObraLiaImageSharingManager>();
                var progress = new List<float>();
                // Every progress value the manager raises is recorded in order.
                sharing.OnImageReceived += progress.Add;
                var png = Png(120, 80); // 38 KB: 5 chunks of 9000 bytes, the last one shorter
                var image = UseBackground(out var saved);
                try
                {
                    // Not networked here, so the Rpcs run on this copy: each step sends one chunk, then waits.
                    var steps = (IEnumerator)Call(sharing, "SendImageBytesToAllPlayers", png);
                    for (int n = 0; n < 5 && steps.MoveNext(); n++)
                        Assert.Equal(9000 * n / (float)png.Length, Field<float>(sharing, "progress"));
                    // After five steps all chunks have come back through the Rpcs into the receive
                    // buffer in order.
                    Assert.Equal(png, Field<List<byte>>(sharing, "receivedBytes"));
                    // The sixth step ends the coroutine; the end message runs here while the test
                    // background manager is still the instance.
                    Assert.False(steps.MoveNext());
                }
                finally { ObraLiaBackgroundManager.instance = saved; }
                // One event per chunk with the received total capped at the length, so the fifth
                // chunk gives exactly 1, then one more 1 from the end message: six values.
                var expected = Enumerable.Range(1, 5).Select(i => Math.Min(9000f * i, png.Length) / png.Length).Append(1f);
                Assert.Equal(expected, progress);
                // The buffer is cleared once the image has been handed to the background.
                Assert.Empty(Field<List<byte>>(sharing, "receivedBytes"));
                // The sprite rect comes from decoding the PNG, so it has the image's real 120x80
                // size.
                Assert.Equal(new Rect(0, 0, 120, 80), image.sprite.rect);
            }

            [Fact]
            public void ReceivedImageMessages_SizeChecks()
            {
                var m = Engine.CreatePrefab("share").AddComponent<ObraLiaImageSharingManager>();
                var progress = new List<float>();
                m.OnImageReceived += progress.Add;
                // Two separate client connections, to check that chunks and end messages are taken
                // only from the connection that started the transfer.
                NetworkConnection a = new NetworkConnectionToClient(), b = new NetworkConnectionToClient();
                List<byte> Buffer() => Field<List<byte>>(m, "receivedBytes");
                // A null chunk is built for negative lengths.
                void Start(NetworkConnection c, int total) => Call(m, "OnStartImageBytes", c, new StartImageBytesMessage { totalBytes = total });
                void Chunk(NetworkConnection c, int length) => Call(m, "OnReceiveImageBytes", c, new ReceiveImageBytesMessage { chunk = length < 0 ? null : new byte[length] });

                Start(a, (10 << 20) + 1); // over 10 MiB: refused, no sender
                // A negative size is refused as well, so b never becomes a sender.
                Start(b, -1);
                // Nothing was accepted yet, so this chunk is ignored and raises no progress.
                Chunk(a, 5);
                Start(a, 10 << 20); // the limit itself is accepted
                // Raises progress 4 / (10 << 20).
                Chunk(a, 4);
                // A new start from the same connection begins a fresh transfer: the 4 bytes held
                // are dropped, since the next 12-byte chunk reports 12/20 = 0.6, not 16/20.
                Start(a, 20);
                Chunk(b, 5);  // another connection
                Chunk(a, -1); // no chunk
                Chunk(a, 12);
                // 12 + 9 = 21 is more than the 20 declared, so the buffer is emptied and no
                // progress is raised.
                Chunk(a, 9);  // past the declared size: the transfer is dropped
                Assert.Empty(Buffer());
                Chunk(a, 1);  // and its sender forgotten
                Start(a, 20);
                Chunk(a, 12);
                // 12 + 8 fills the 20 declared bytes exactly and raises 1.
                Chunk(a, 8);
                // The end message from b is ignored, so the 20 bytes are still held.
                Call(m, "OnEndOfImageBytes", b, new EndOfImageBytesMessage());
                Assert.Equal(20, Buffer().Count);
                var image = UseBackground(out var saved);
                try { Call(m, "OnEndOfImageBytes", a, new EndOfImageBytesMessage()); }
                finally { ObraLiaBackgroundManager.instance = saved; }
                Assert.NotNull(image.sprite); // the uploaded image becomes the background
                Assert.Empty(Buffer());
                // 4 bytes of the 10 MiB transfer, 12/20 from the dropped transfer, 12/20 and 20/20
                // from the full one, and a final 1 from its end message.
                Assert.Equal(new[] { 4f / (10 << 20), 0.6f, 0.6f, 1f, 1f }, progress);
            }

            [Fact]
            public void Resize_OverHundredMiB_StartsAtTenPercent_StopsUnderLimit()
            {
                var m = Engine.CreatePrefab("share").AddComponent<ObraLiaImageSharingManager>();
                // Over 100 MiB the resize starts at 10% of the size; 300x200 becomes 30x20, and
                // re-encoding also drops the padding chunk.
                var resized = (byte[])Call(m, "ResizeImageToMaxSize", Png(300, 200, 101 << 20));
                // The 2x2 size is replaced by the decoded image's size when LoadImage succeeds.
                var t = new Texture2D(2, 2);
                Assert.True(t.LoadImage(resized));
                Assert.Equal((30, 20), (t.width, t.height)); // one pass at 10%, already under 10 MiB
            }
        }
    }
}
