// Stand-in for the MatchUp matchmaking server: matches in memory, one thread per client, length-prefixed messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Server
{
    public sealed class Matchmaking
    {
        enum Command { GET_EXTERNAL_IP, CREATE_MATCH, GET_MATCH_LIST, JOIN_MATCH, LEAVE_MATCH, DESTROY_MATCH, SET_MATCH_DATA }

        sealed class Value { public char Type; public string Text; }
        sealed class Match
        {
            public long Id, Owner;
            public int MaxClients;
            public Dictionary<string, Value> Data = new Dictionary<string, Value>();
            public HashSet<long> Players = new HashSet<long>();
        }

        readonly TcpListener listener;
        readonly SortedDictionary<long, Match> matches = new SortedDictionary<long, Match>();
        long nextMatchId = 1, nextClientId = 1;
        int listed;
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public Matchmaking(int port)
        {
            // The listener binds only to loopback, so only local clients can connect, and the
            // address sent back for GET_EXTERNAL_IP is always a loopback one.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            long me = Interlocked.Increment(ref nextClientId) - 1;
            var address = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
            string ip = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
            Program.Log($"match client {me} connected from {ip}");
            try
            {
                var stream = client.GetStream();
                var reader = new BinaryReader(stream);
                var writer = new BinaryWriter(stream);
                while (true)
                {
                    var cmd = (Command)reader.ReadInt32();
                    string payload = reader.ReadString();
                    string reply;
                    lock (matches)
                    {
                        reply = cmd == Command.GET_EXTERNAL_IP ? me + "," + ip : Handle(me, cmd, payload);
                        Program.Log($"match client {me} {cmd} {payload} -> " + (cmd == Command.GET_MATCH_LIST ? listed + " match(es)" : reply));
                    }
                    writer.Write((int)cmd);
                    writer.Write(reply);
                    writer.Flush();
                }
            }
            catch (Exception) { }
            client.Close();
            lock (matches)
            {
                foreach (var m in matches.Values.Where(m => m.Owner == me).ToList()) matches.Remove(m.Id);
                foreach (var m in matches.Values) m.Players.Remove(me);
            }
            Program.Log($"match client {me} disconnected, its matches destroyed");
        }

        string Handle(long me, Command cmd, string payload)
        {
            int bar = payload.IndexOf('|');
            matches.TryGetValue(long.TryParse(bar < 0 ? payload : payload.Substring(0, bar), out long id) ? id : -1, out Match m);
            switch (cmd)
            {
                case Command.CREATE_MATCH:
                {
                    int pos = 0, end = 0;
                    ParseQuoted(payload, pos, ref end);
                    int dataStart = payload.IndexOf('|', end);
                    var created = new Match { Id = nextMatchId++, Owner = me, MaxClients = int.Parse(payload.Substring(end + 1, (dataStart < 0 ? payload.Length : dataStart) - end - 1)) };
                    if (dataStart >= 0) { pos = dataStart + 1; created.Data = ParseEntries(payload, ref pos, false).ToDictionary(e => e.key, e => e.value); }
                    created.Players.Add(me);
                    matches[created.Id] = created;
                    return created.Id.ToString();
                }
                case Command.GET_MATCH_LIST:
                {
                    var head = payload.Substring(0, bar).Split(',');
                    long page = long.Parse(head[0]), count = long.Parse(head[1]);
                    int pos = bar + 1;
                    var filters = ParseEntries(payload, ref pos, true);
                    var found = matches.Values.Where(x => filters.All(f => x.Data.TryGetValue(f.key, out Value have) && have.Text == f.value.Text)).Skip((int)Math.Min(int.MaxValue, page * count)).Take((int)Math.Min(int.MaxValue, count)).ToList();
                    listed = found.Count;
                    return string.Join("\n", found.Select(x => Serialize(x, head[2] == "1")));
                }
                case Command.JOIN_MATCH:
                    if (m == null || m.Players.Count >= m.MaxClients) return "";
                    m.Players.Add(me);
                    return Serialize(m, true);
                case Command.LEAVE_MATCH:
                    return m != null && m.Players.Remove(me) ? "1" : "0";
                case Command.DESTROY_MATCH:
                    return m != null && m.Owner == me && matches.Remove(m.Id) ? "1" : "0";
                case Command.SET_MATCH_DATA:
                {
                    if (m == null || m.Owner != me) return "";
                    int pos = bar + 1;
                    foreach (var e in ParseEntries(payload, ref pos, false)) m.Data[e.key] = e.value;
                    return Serialize(m, true);
                }
            }
            return "";
        }

        static string Quote(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";

        static string Serialize(Match m, bool withData) =>
            m.Id + "," + m.Owner + "|" + (withData ? string.Join(",", m.Data.Select(kv => Quote(kv.Key) + kv.Value.Type + Quote(kv.Value.Text))) : "");

        // Entries "key"T"value" joined by commas; filters are prefixed by their operation number (the app sends EQUALS only).
        static List<(string key, Value value)> ParseEntries(string text, ref int pos, bool withOp)
        {
            var list = new List<(string, Value)>();
            while (pos < text.Length)
            {
                if (withOp) pos = text.IndexOf('"', pos);
                if (pos >= text.Length || text[pos] != '"') break;
                int end = 0;
                string key = ParseQuoted(text, pos, ref end);
                char type = text[end];
                string value = ParseQuoted(text, end + 1, ref end);
                list.Add((key, new Value { Type = type, Text = value }));
                pos = end;
                if (pos < text.Length && text[pos] == ',') pos++; else break;
            }
            return list;
        }

        static string ParseQuoted(string text, int start, ref int end)
        {
            int search = start + 1;
            do
            {
                end = text.IndexOf('"', search);
                if (end < 0) throw new FormatException("open quote with no closing quote: " + text);
                search = end + 1;
            } while (text[end - 1] == '\\');
            string s = text.Substring(start + 1, end - start - 1).Replace("\\\"", "\"");
            end++;
            return s;
        }
    }
}
