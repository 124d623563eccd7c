// Stand-in for the Unity player: reads the options, builds and loads the start scene, runs the frame loop and
// executes the commands read from stdin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Parses the command-line options into engine and device settings, writes the process id into
    /// the data folder, registers the scene builders and loads the start scene. Stdin is read on a
    /// background task, one line at a time, so the frame loop never blocks on input. Each completed
    /// line is echoed with a "&gt; " prefix and passed to Commands.Run before the next frame runs.
    /// "set Config" lines that arrive before the scene loads are applied first. The loop runs until
    /// Engine.QuitRequested is set, and the process then exits with code 0; an unknown option
    /// returns 2 before anything is written.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Standard output gets a UTF-8 writer with no byte order mark and with AutoFlush on,
            // so nothing comes before the first line and each echoed command reaches a reading
            // process at once.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            string data = "hostdata", scene = "Boot", platform = "LinuxPlayer";
            bool debug = false;
            for (int i = 0; i < args.Length; i++)
            {
                // Next moves the loop index forward itself, so "--data dir" uses two slots. An
                // option given last with no value throws ArgumentException instead of returning an
                // exit code.
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value for " + args[i]);
                switch (args[i])
                {
                    case "--data": data = Next(); break;
                    case "--scene": scene = Next(); break;
                    case "--platform": platform = Next(); break;
                    case "--debug": debug = true; break;
                    case "--mics": Microphone.hostDevices = Split(Next()); break;
                    case "--cameras": WebCamTexture.hostDevices = Split(Next()); break;
                    case "--version": Application.version = Next(); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            // A relative path is resolved against the current directory, and the folder is created
            // if it is absent.
            Engine.DataFolder = Path.GetFullPath(data);
            Directory.CreateDirectory(Engine.DataFolder);
            File.WriteAllText(Path.Combine(Engine.DataFolder, "host.pid"), Environment.ProcessId.ToString());
            // The platform name is matched without regard to case; a name that is not a
            // RuntimePlatform member throws.
            Engine.Platform = Enum.Parse<RuntimePlatform>(platform, true);
            // The debug flag is set before the builders are registered and before any scene is
            // built.
            Scenes.SceneBuilders.DebugMode = debug;
            Scenes.SceneBuilders.RegisterAll();
            var stdin = Console.OpenStandardInput();
            var read = Task.Run(() => ReadLine(stdin));
            // Leading `set Config ...` lines already given apply before the start scene loads, as the config asset's do.
            while (read.Wait(500) && read.Result != null && read.Result.StartsWith("set Config "))
            {
                // Each wait gives a line up to 500 ms. If none arrives in time, the pending task
                // stays in read and the frame loop picks it up later, so no line is lost. A
                // completed line that is not a config line is also left in read and is handled by
                // the frame loop.
                Console.WriteLine("> " + read.Result);
                Commands.Run(read.Result.Trim());
                read = Task.Run(() => ReadLine(stdin));
            }
            Engine.LoadScene(scene);

            // Once stdin has ended, eof stops new reads, but frames keep running until a quit is
            // requested.
            bool eof = false;
            while (!Engine.QuitRequested)
            {
                // Only one read task is outstanding at a time; a new one starts only after the
                // previous line has been taken.
                if (!eof && read == null) read = Task.Run(() => ReadLine(stdin));
                if (read != null && read.IsCompleted)
                {
                    var line = read.Result;
                    read = null;
                    // Blank lines, and lines that start with "#" after leading whitespace, are
                    // skipped without an echo.
                    if (line == null) eof = true;
                    else if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#"))
                    {
                        Console.WriteLine("> " + line);
                        Commands.Run(line.Trim());
                        // The break skips the last RunFrame when the command has just asked to
                        // quit.
                        if (Engine.QuitRequested) break;
                    }
                }
                Engine.RunFrame();
            }
            Console.WriteLine("[Host] quit");
            // Environment.Exit ends the process even while a read task is still blocked on stdin,
            // so the return below is never reached.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// Example: "a, b,,c" gives ["a","b","c"]; entries are trimmed and empty ones are dropped.
        /// </summary>
        static string[] Split(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Byte by byte, so that nothing after this line is taken from the stream a restarted process inherits.
        static string ReadLine(Stream s)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
            // Returns null only when the stream ends before any byte of a line; a last line with
            // no newline is still returned. A trailing carriage return is removed, so CRLF input
            // works. The bytes are decoded all at once, so a multi-byte UTF-8 character is never
            // split.
            return b < 0 && bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }
    }
}
