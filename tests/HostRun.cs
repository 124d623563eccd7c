using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
    // Runs the built stub server and hosts as separate processes for the job tests.
    public sealed class StubServer : IDisposable
    {
        public int WebPort, MatchPort;
        readonly Process proc;
        readonly StringBuilder log = new StringBuilder();

        // accountsFile null: the server's own sample accounts.
        public StubServer(string accountsFile = null)
        {
            var ready = new ManualResetEventSlim();
            proc = HostRun.Start(HostRun.Dll("stubs/Server", "Server"), accountsFile == null ? "" : $"--accounts \"{accountsFile}\"", null, null);
            proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            proc.BeginErrorReadLine();
            proc.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (log) log.AppendLine(e.Data);
                var m = Regex.Match(e.Data, @"^\[Server\] ready web=(\d+) match=(\d+)");
                if (m.Success) { WebPort = int.Parse(m.Groups[1].Value); MatchPort = int.Parse(m.Groups[2].Value); ready.Set(); }
            };
            proc.BeginOutputReadLine();
            proc.StandardInput.Close();
            if (!ready.Wait(TimeSpan.FromSeconds(30))) { Dispose(); throw new TimeoutException("server not ready:\n" + Log); }
        }

        public string Log { get { lock (log) return log.ToString(); } }

        public Dictionary<string, string> Env => new Dictionary<string, string>
        {
            ["MATCHUP_SERVER"] = $"127.0.0.1:{MatchPort}",
            ["URL_REWRITE"] = $"https://www.vrroom.example/=http://127.0.0.1:{WebPort}/ https://connectivity-check.example/=http://127.0.0.1:{WebPort}/check/ https://hooks.slack.com/=http://127.0.0.1:{WebPort}/slack/",
        };

        public void Dispose() { try { proc.Kill(true); proc.WaitForExit(5000); } catch (Exception) { } }
    }

    public static class HostRun
    {
        static string root;
        public static string Root
        {
            get
            {
                if (root != null) return root;
                var d = new DirectoryInfo(AppContext.BaseDirectory);
                while (d != null && !File.Exists(Path.Combine(d.FullName, "ObraLia.sln"))) d = d.Parent;
                return root = d?.FullName ?? throw new DirectoryNotFoundException("ObraLia.sln");
            }
        }

        // The project's built dll in the same configuration as this test assembly, else the copy beside it.
        public static string Dll(string project, string name)
        {
            var config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\')).Parent?.Name ?? "Debug";
            var p = Path.Combine(Root, project, "bin", config, "net10.0", name + ".dll");
            return File.Exists(p) ? p : Path.Combine(AppContext.BaseDirectory, name + ".dll");
        }

        public static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "obralia-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(d);
            return d;
        }

        internal static Process Start(string dll, string args, IDictionary<string, string> env, string workDir)
        {
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8,
                StandardInputEncoding = new UTF8Encoding(false), WorkingDirectory = workDir ?? Root,
            };
            if (env != null) foreach (var kv in env) info.Environment[kv.Key] = kv.Value;
            return Process.Start(info);
        }

        // Runs a host on DATA with the script (fed at once), returns its stdout (and any restarted child's) up to EOF.
        public static string Host(string data, string script, string args = "", StubServer server = null, int timeoutSeconds = 60)
        {
            var p = Start(Dll("host", "Host"), $"--data \"{data}\" {args}", server?.Env, null);
            var read = p.StandardOutput.ReadToEndAsync();
            var err = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(script.Replace("\r\n", "\n").TrimEnd('\n') + "\n");
            p.StandardInput.Close();
            var done = read.Wait(TimeSpan.FromSeconds(timeoutSeconds));
            if (!done)
            {
                // A restarted host is no child of p: its pid is in the data folder.
                try { Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(data, "host.pid")))).Kill(true); } catch (Exception) { }
                try { p.Kill(true); } catch (Exception) { }
            }
            p.WaitForExit(5000);
            var text = (done ? "" : "[HostRun] timeout\n") + (read.Wait(3000) ? read.Result : "");
            return err.Wait(1000) && err.Result.Length > 0 ? text + "[stderr] " + err.Result : text;
        }

        // Two hosts (e.g. counselor and client) at once; the second starts after delaySeconds.
        public static (string, string) Two(string data1, string script1, string data2, string script2, StubServer server,
            string args1 = "", string args2 = "", double delaySeconds = 0, int timeoutSeconds = 90)
        {
            var a = Task.Run(() => Host(data1, script1, args1, server, timeoutSeconds));
            Thread.Sleep(TimeSpan.FromSeconds(delaySeconds));
            var b = Task.Run(() => Host(data2, script2, args2, server, timeoutSeconds));
            return (a.Result, b.Result);
        }
    }
}
