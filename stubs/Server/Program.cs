// Stand-in for the ObraLia web API, the connectivity check URL, the Slack webhook and the MatchUp matchmaking server.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Server
{
    public static class Program
    {
        static readonly object logLock = new object();

        public static void Log(string line)
        {
            lock (logLock) { Console.Out.WriteLine("[Server] " + line); Console.Out.Flush(); }
        }

        public static int Main(string[] args)
        {
            int webPort = 0, matchPort = 0;
            string accounts = Path.Combine(AppContext.BaseDirectory, "accounts.json");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--web-port": webPort = int.Parse(args[i + 1]); break;
                    case "--match-port": matchPort = int.Parse(args[i + 1]); break;
                    case "--accounts": accounts = args[i + 1]; break;
                    default: Console.Error.WriteLine("usage: Server [--web-port N] [--match-port N] [--accounts FILE]"); return 2;
                }
            }
            if (webPort == 0) webPort = FreePort();
            var web = new Web(webPort, Path.GetFullPath(accounts));
            var match = new Matchmaking(matchPort);
            Log($"ready web={webPort} match={match.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
