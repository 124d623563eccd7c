/*
 * Runs the Simple sample scene through HostRun with gui and guitype commands, either one host or
 * two hosts sharing one StubServer, and reads state from the text printed by show. One test
 * follows creating, joining and leaving a room on both sides, including seats, names and voice
 * ids. Another fills the match server over a raw TCP socket before the host runs. Rules calls
 * CircleSpawner's private seating method directly on NetworkServer's static connection table.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using MatchUp;
using Mirror;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The simple multiplayer sample scene (--scene Simple) and the rules under it.
    public class SimpleSceneTests
    {
        /// <summary>
        /// Singleline mode lets the lazy group span lines up to the nearest end marker; n picks the
        /// block, and a missing one throws.
        /// </summary>
        static string Show(string o, int n) =>
            Regex.Matches(o, @"\[show\] scene Simple[^\n]*\n(.*?)\[show\] end", RegexOptions.Singleline)[n].Groups[1].Value;

        // A hosts room 4321; B is refused creating it, joins; both seated and named on both sides; B leaves, then A.
        [Fact]
        public void TwoHostsCreateJoinAndLeaveRoom()
        {
            using var server = new StubServer();
            // B also tries CreateRoom first with the same room id; that attempt must be refused
            // because A already holds 4321, after which B joins.
            var (a, b) = HostRun.Two(HostRun.TempDir(),
                "wait 1\nguitype 0 4321\nguitype 1 Alice\ngui CreateRoom\nwait 9\nshow\nwait 10\ngui LeaveRoom\nwait 1\nshow\nquit",
                HostRun.TempDir(),
                "wait 1\nguitype 0 4321\nguitype 1 Bob\ngui CreateRoom\nwait 1\ngui JoinRoom\nwait 3\nshow\nwait 5\ngui LeaveRoom\nwait 1\n"
                + "guitype 2 typed\ngui ミュート：オフ\nshow\nquit", server, "--scene Simple", "--scene Simple", delaySeconds: 3);
            string a0 = Show(a, 0), b0 = Show(b, 0);
            // The relay port comes from A's log, and both GUIs must show that port.
            var port = Regex.Match(a, @"Relay prepared at 127\.0\.0\.1:(\d+)").Groups[1].Value;
            Assert.Contains($"gui Label: Host Port: {port}\n", a0);
            Assert.Contains($"gui Label: Host Port: {port}\n", b0);
            Assert.Contains("gui Label: Host Address: 127.0.0.1\ngui Label: Host Port", b0);
            Assert.Contains("Status: Match Created", a0);
            Assert.Contains("Status: Match Joined", b0);
            // On the host, connIds 0 and 1 sit at z 5 and -5 facing each other; "-?0" accepts a
            // printed negative zero.
            Assert.Matches(@"SimplePlayer \[connId=0\] \[at \(-?0, 0, 5\) rot \(-?0, 180, 0\)\]", a0);
            Assert.Matches(@"SimplePlayer \[connId=1\] \[at \(-?0, 0, -5\) rot \(-?0, 0, 0\)\]", a0);
            Assert.Matches(@"SimplePlayer\(Clone\)\[0\] \[at \(-?0, 0, 5\) rot \(-?0, 180, 0\)\]", b0);
            Assert.Matches(@"SimplePlayer\(Clone\)\[1\] \[at \(-?0, 0, -5\) rot \(-?0, 0, 0\)\]", b0);
            // Exactly one camera line per host shows that only the local player's camera exists.
            Assert.Single(Regex.Matches(a0, "/Camera\n")); // only the local player's camera
            Assert.Single(Regex.Matches(b0, "/Camera\n"));
            Assert.Contains("Player name changed from  to Bob", a);
            Assert.Contains("Player name changed from  to Alice", b);
            var aliceId = Regex.Match(a, "Player DissonanceId changed from  to (\\w+)").Groups[1].Value;
            Assert.Contains("Player DissonanceId changed from  to " + aliceId, b);
            // The negative lookahead skips Alice's id, so bobId is a different id.
            var bobId = Regex.Match(b, "Player DissonanceId changed from  to (?!" + aliceId + ")(\\w+)").Groups[1].Value;
            Assert.Contains("Player DissonanceId changed from  to " + bobId + "\n", a); // a client's voice id reaches the others
            Assert.Matches("(?s)同じルームIDのマッチがあるためマッチ作成を中断.*Joined match: 4321 127.0.0.1:" + port, b);
            Assert.DoesNotContain("Host has started", b);
            Assert.Matches("(?s)Left match.*クライアントとして切断された", b);
            // On the host, the seating is redone for two players and then for one before the match
            // is destroyed and the host stops.
            Assert.Matches("(?s)プレイヤーの再配置 playerCount=2.*プレイヤーの再配置 playerCount=1.*Destroyed match.*Host has stopped", a);
            Assert.Contains("gui Button: CreateRoom", Show(a, 1));
            var b1 = Show(b, 1);
            Assert.Contains("gui Button: JoinRoom", b1);
            Assert.Contains("gui TextField[2]: typed", b1); // SimpleMultiplayerGUI's field
            Assert.Contains("gui Button: ミュート：オン", b1);
            Assert.Contains("gui Label: Simple multiplayer test: type a room id", b1); // GUILabelFromText's text asset
            Assert.Matches(@"LEAVE_MATCH \d+ -> 1", server.Log);
            Assert.Matches(@"DESTROY_MATCH \d+ -> 1", server.Log);
        }

        // CreateRoom goes on past matches without a RoomId and matches of other room ids.
        [Fact]
        public void CreateRoomIgnoresOtherAndMissingRoomIds()
        {
            using var server = new StubServer();
            // A raw client adds two matches before the host starts.
            using var tcp = new TcpClient("127.0.0.1", server.MatchPort);
            var w = new BinaryWriter(tcp.GetStream());
            var r = new BinaryReader(tcp.GetStream());
            // One match has no RoomId and one has "12345", which must not be taken as equal to
            // "1234".
            foreach (var data in new[] { new Dictionary<string, MatchData> { ["Other"] = "1234" }, new Dictionary<string, MatchData> { ["RoomId"] = "12345" } })
            {
                w.Write((int)Command.CREATE_MATCH);
                w.Write(MatchUp.Match.Serialize(5, data));
                w.Flush();
                // Reading each reply keeps the stream in step for the next request.
                r.ReadInt32();
                r.ReadString();
            }
            var o = HostRun.Host(HostRun.TempDir(), "wait 1\nguitype 0 1234\ngui CreateRoom\nwait 1.5\nquit", "--scene Simple", server);
            Assert.Contains("Created match: 1234", o);
            // The list returns both matches and neither blocks creation, so the host goes on to
            // create 1234.
            Assert.Contains("GET_MATCH_LIST 0,2147483647,1| -> 2 match(es)", server.Log);
        }

        // Rules run in-process on the app's statics, one at a time.
        [Collection("AppStatics")]
        public class Rules
        {
            // Seats: playerCount counts every connection, only those with a player get the next seat, facing the centre.
            [Fact]
            public void SeatsPlayersOnCircleFacingCentre()
            {
                var spawner = Engine.CreatePrefab("spawner").AddComponent<CircleSpawner>();
                spawner.radius = 4;
                var players = new List<Transform>();
                try
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // Connections 900 to 902 are removed in finally, so the static table is
                        // left as it was found.
                        var c = new NetworkConnectionToClient { connectionId = 900 + i };
                        // The middle connection has no player: it counts toward playerCount but
                        // gets no seat.
                        if (i != 1) { c.identity = Engine.CreatePrefab("p").AddComponent<NetworkIdentity>(); players.Add(c.identity.transform); }
                        NetworkServer.connections[c.connectionId] = c;
                    }
                    typeof(CircleSpawner).GetMethod("UpdatePlayerPositions", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(spawner, null);
                }
                finally { for (int i = 0; i < 3; i++) NetworkServer.connections.Remove(900 + i); }
                // Three connections give 120° steps: seat one is at 0° (0, 0, 4) facing 180, and
                // seat two is at 120° (4 sin 120 = 3.464, 4 cos 120 = -2) facing 300, toward the
                // centre.
                Assert.Equal(new Vector3(0, 0, 4), players[0].position);
                Assert.Equal(180f, players[0].eulerAngles.y, 2);
                Assert.Equal(3.464f, players[1].position.x, 2); // second seat at 120 degrees of 3
                Assert.Equal(-2f, players[1].position.z, 2);
                Assert.Equal(300f, players[1].eulerAngles.y, 2);
            }
        }
    }
}
