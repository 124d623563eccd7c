// Stand-in for UnityEngine's static services (Time, Debug, Application, Screen, PlayerPrefs, Input, SceneManager) and enums (Unity engine).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        public static int frameCount => Engine.FrameCount;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }


    public static class Debug
    {
        static readonly object gate = new object();
        internal static void Write(string kind, string msg)
        {
            lock (gate) { Console.Out.WriteLine($"[{kind}] {msg}"); Console.Out.Flush(); }
        }
        public static void Log(object message) => Write("Log", message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Write("Warning", message?.ToString() ?? "Null");
        public static void LogError(object message) => Write("Error", message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Write("Error", exception?.ToString() ?? "Null");
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Chinese = 6, Dutch = 9, English = 10, French = 14, German = 15, Italian = 21,
        Japanese = 22, Korean = 23, Portuguese = 28, Russian = 30, Spanish = 34, Unknown = 42
    }

    public static class Application
    {
        public static string version { get; internal set; } = "1.0.0";
        public static string productName { get; internal set; } = "ObraLia";
        public static RuntimePlatform platform => Engine.Platform;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Reading this path creates the folder under the data folder as a side effect, while Unity
        /// only returns the path.
        /// </summary>
        public static string streamingAssetsPath => Directory.CreateDirectory(Path.Combine(Engine.Data, "StreamingAssets")).FullName;
        public static SystemLanguage systemLanguage
        {
            // A culture whose English name matches no member declared here gives Unknown, and this
            // enum lists only a few of the languages that Unity's enum names.
            get { var c = CultureInfo.CurrentUICulture; while (!c.Parent.Equals(c) && !c.Parent.Equals(CultureInfo.InvariantCulture)) c = c.Parent; return Enum.TryParse(c.EnglishName, out SystemLanguage l) ? l : c.Equals(CultureInfo.InvariantCulture) ? SystemLanguage.English : SystemLanguage.Unknown; }
        }
        /// <summary>
        /// Only sets Engine.QuitRequested and nothing here ends the process, unlike Unity, which
        /// closes the player.
        /// </summary>
        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        /// <summary>
        /// Only stores the two sizes, ignores fullscreen and resizes no window, unlike Unity.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width; Screen.height = height;
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string[]> prefs;
        static readonly object gate = new object();
        static string FilePath => Path.Combine(Engine.Data, "playerprefs.json");
        static Dictionary<string, string[]> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                var p = FilePath;
                prefs = File.Exists(p) ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(p)) : new Dictionary<string, string[]>();
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Save();
                return prefs;
            }
        }
        static void Set(string key, string type, string value) { lock (gate) Prefs[key] = new[] { type, value }; }
        static string Get(string key, string type) { lock (gate) return Prefs.TryGetValue(key, out var v) && v[0] == type ? v[1] : null; }
        public static void SetInt(string key, int value) => Set(key, "int", value.ToString(CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, "string", value ?? "");
        public static int GetInt(string key, int defaultValue = 0) { var v = Get(key, "int"); return v == null ? defaultValue : int.Parse(v, CultureInfo.InvariantCulture); }
        public static string GetString(string key, string defaultValue = "") => Get(key, "string") ?? defaultValue;
        public static void Save()
        {
            lock (gate)
            {
                if (prefs == null) return;
                Directory.CreateDirectory(Engine.Data);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(prefs, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, FilePath, true);
            }
        }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();
        internal static Vector3 hostMousePosition;
        internal static bool hostMouseHeld;
        static HashSet<KeyCode> now = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        static bool mouseNow, mouseBefore;
        internal static void BeginFrame()
        {
            before = now;
            lock (heldKeys) now = new HashSet<KeyCode>(heldKeys);
            mouseBefore = mouseNow;
            mouseNow = hostMouseHeld;
        }
        public static Vector3 mousePosition => hostMousePosition;
        public static bool GetKey(KeyCode key) => now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => now.Contains(key) && !before.Contains(key);
        /// <summary>
        /// Only button 0 is ever reported, so right and middle buttons always read false here,
        /// unlike Unity.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && mouseNow;
        public static bool GetMouseButtonDown(int button) => button == 0 && mouseNow && !mouseBefore;
        public static bool GetMouseButtonUp(int button) => button == 0 && !mouseNow && mouseBefore;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly string n;
        internal Scene(string name) { n = name; }
        public string name => n;
    }


    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);
        /// <summary>
        /// The scene is built in one step at the end of the current RunFrame, not loaded over later
        /// frames as in Unity.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName) => Engine.RequestScene(sceneName);
    }
}

namespace Unity.Collections
{
    public enum NativeLeakDetectionMode { Disabled = 1, Enabled = 2, EnabledWithStackTrace = 3 }
    public static class NativeLeakDetection
    {
        public static NativeLeakDetectionMode Mode { get; set; } = NativeLeakDetectionMode.Enabled;
    }
}
