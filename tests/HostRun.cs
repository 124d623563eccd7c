using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
    // In-process rule tests that set the app's statics; run one at a time, after the job tests.
    [Xunit.CollectionDefinition("AppStatics", DisableParallelization = true)]
    public class AppStatics { }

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

        // The text of each `show` in order.
        public static string[] Shows(string output) =>
            Regex.Matches(output, @"\[show\] scene.*?\[show\] end", RegexOptions.Singleline).Select(m => m.Value).ToArray();

        // The dialog's text in a `show`.
        public static string Body(string show) => Regex.Match(show, @"Canvas/Dialog/Base/Body \[""(.*)""\]").Groups[1].Value;

        public static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
    }

    // A host fed step by step, each step waiting for the line it needs, so several hosts keep their order under load.
    public sealed class Live : IDisposable
    {
        readonly Process p;
        readonly StringBuilder sb = new StringBuilder();
        int at; // where Next goes on from

        // data null: a fresh folder.
        public Live(StubServer server, string data = null)
        {
            p = HostRun.Start(HostRun.Dll("host", "Host"), $"--data \"{data ?? HostRun.TempDir()}\"", server.Env, null);
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine("[stderr] " + e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }

        public string Out { get { lock (sb) return sb.ToString(); } }
        public int Mark => Out.Length;
        public void Do(string script) { p.StandardInput.Write(script.TrimEnd('\n') + "\n"); p.StandardInput.Flush(); }

        // Waits until TEXT is printed after position FROM; returns the position after it.
        public int WaitFor(string text, int from = 0, int seconds = 60)
        {
            var sw = Stopwatch.StartNew();
            int i;
            while ((i = Out.IndexOf(text, from, StringComparison.Ordinal)) < 0)
            {
                if (sw.Elapsed.TotalSeconds > seconds || p.HasExited) throw new TimeoutException($"no [{text}] in:\n{Out[from..]}");
                Thread.Sleep(50);
            }
            return i + text.Length;
        }

        // Runs the commands, then waits until UNTIL is printed after them; returns what was printed from them on.
        public string Do(string commands, string until)
        {
            int from = Mark;
            Do(commands);
            WaitFor(until, from);
            return Out[from..];
        }

        // Waits for TEXT after the text the last Next waited for; returns the output between them.
        public string Next(string text)
        {
            int from = at;
            at = WaitFor(text, from);
            return Out[from..at];
        }

        // Runs BEFORE (may be empty), then `show`; returns the screen it printed.
        public string Show(string before = "wait 0.3")
        {
            int from = Mark;
            Do(before.Length == 0 ? "show" : before + "\nshow");
            int end = WaitFor("[show] end", from);
            return Out[Out.IndexOf("[show] scene", from, StringComparison.Ordinal)..end];
        }

        public void Dispose() { try { Do("quit"); if (!p.WaitForExit(10000)) p.Kill(true); } catch (Exception) { } }
    }
}
