// Stand-in for UnityEngine's devices (Unity engine): Microphone, WebCamTexture, AudioClip, AudioSource, SystemInfo,
// and UnityEngine.Android.Permission. Devices come from the host's options; the level from the host's `mic` command.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public struct WebCamDevice
    {
        public string name { get; internal set; }
        public bool isFrontFacing { get; internal set; }
    }

    public class WebCamTexture : Texture
    {
        internal static string[] hostDevices = { "Camera" };
        public static WebCamDevice[] devices => hostDevices.Select(n => new WebCamDevice { name = n }).ToArray();

        public string deviceName { get; set; }
        public float requestedFPS { get; set; }
        public int requestedWidth { get; set; }
        public int requestedHeight { get; set; }
        public bool isPlaying { get; private set; }

        public WebCamTexture() : this("", 0, 0, 0) { }
        public WebCamTexture(string deviceName) : this(deviceName, 0, 0, 0) { }
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        {
            this.deviceName = deviceName; this.requestedWidth = requestedWidth; this.requestedHeight = requestedHeight;
            this.requestedFPS = requestedFPS; w = h = 16;
        }

        public void Play()
        {
            var dev = string.IsNullOrEmpty(deviceName) ? hostDevices.FirstOrDefault() : deviceName;
            if (dev == null || !hostDevices.Contains(dev)) { Debug.LogError("Couldn't find webcam device " + deviceName); return; }
            w = requestedWidth > 0 ? requestedWidth : 640; h = requestedHeight > 0 ? requestedHeight : 480;
            pixels = null; isPlaying = true;
        }

        public void Stop() { isPlaying = false; }
    }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        readonly Stopwatch played = new Stopwatch();
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public bool loop { get; set; }
        public bool mute { get; set; }
        internal AudioClip lastOneShot;
        internal int oneShotCount;

        public bool isPlaying => played.IsRunning && clip != null && (loop || played.Elapsed.TotalSeconds < clip.length);

        public void Play() { if (clip != null) played.Restart(); }
        public void Stop() => played.Reset();

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            lastOneShot = clip;
            oneShotCount++;
        }
    }

    public static class Microphone
    {
        internal static string[] hostDevices = { "Microphone" };
        internal static float hostLevel;
        internal static string hostVowel = "";

        class Recording { public AudioClip clip; public Stopwatch time = Stopwatch.StartNew(); public bool loop; }
        static readonly Dictionary<string, Recording> recording = new Dictionary<string, Recording>();

        public static string[] devices => (string[])hostDevices.Clone();

        static string Resolve(string deviceName) => string.IsNullOrEmpty(deviceName) ? hostDevices.FirstOrDefault() : deviceName;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            var dev = Resolve(deviceName);
            if (dev == null || !hostDevices.Contains(dev)) { Debug.LogError("Starting microphone failed: unknown device " + deviceName); return null; }
            var clip = AudioClip.Create(dev, lengthSec * frequency, 1, frequency, false);
            recording[dev] = new Recording { clip = clip, loop = loop };
            return clip;
        }

        public static void End(string deviceName) { var dev = Resolve(deviceName); if (dev != null) recording.Remove(dev); }

        public static bool IsRecording(string deviceName)
        {
            var dev = Resolve(deviceName);
            if (dev == null || !recording.TryGetValue(dev, out var r)) return false;
            return r.loop || r.time.Elapsed.TotalSeconds < r.clip.length;
        }

        public static int GetPosition(string deviceName)
        {
            var dev = Resolve(deviceName);
            if (dev == null || !recording.TryGetValue(dev, out var r) || r.clip.samples == 0) return 0;
            long pos = (long)(r.time.Elapsed.TotalSeconds * r.clip.frequency);
            return (int)(r.loop ? pos % r.clip.samples : Math.Min(pos, r.clip.samples));
        }
    }

    public enum DeviceType { Unknown, Handheld, Console, Desktop }
    public enum OperatingSystemFamily { Other, MacOSX, Windows, Linux }
    public enum BatteryStatus { Unknown, Charging, Discharging, NotCharging, Full }

    public static class SystemInfo
    {
        static string ReadFirst(string path, string key = null)
        {
            try
            {
                if (!File.Exists(path)) return null;
                if (key == null) return File.ReadAllText(path).Trim();
                var line = File.ReadLines(path).FirstOrDefault(l => l.StartsWith(key));
                return line?.Substring(line.IndexOf(':') + 1).Trim();
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        public static string deviceName => Environment.MachineName;
        public static string deviceModel => ReadFirst("/sys/devices/virtual/dmi/id/product_name") ?? RuntimeInformation.OSArchitecture + " PC";
        public static DeviceType deviceType =>
            Engine.Platform == RuntimePlatform.Android || Engine.Platform == RuntimePlatform.IPhonePlayer ? DeviceType.Handheld : DeviceType.Desktop;
        public static string deviceUniqueIdentifier => ReadFirst("/etc/machine-id") ?? Environment.MachineName;
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static OperatingSystemFamily operatingSystemFamily =>
            OperatingSystem.IsLinux() ? OperatingSystemFamily.Linux : OperatingSystem.IsWindows() ? OperatingSystemFamily.Windows
            : OperatingSystem.IsMacOS() ? OperatingSystemFamily.MacOSX : OperatingSystemFamily.Other;
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => ReadFirst("/proc/cpuinfo", "model name") ?? RuntimeInformation.ProcessArchitecture.ToString();
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
        public static int supportedRenderTargetCount => 1;
        public static float batteryLevel => -1f;
        public static BatteryStatus batteryStatus => BatteryStatus.Unknown;
    }
}

namespace UnityEngine.Android
{
    public struct Permission
    {
        public const string Camera = "android.permission.CAMERA";
        public const string Microphone = "android.permission.RECORD_AUDIO";
        static readonly HashSet<string> granted = new HashSet<string>();

        public static bool HasUserAuthorizedPermission(string permission) => granted.Contains(permission);
        public static void RequestUserPermission(string permission) { granted.Add(permission); Debug.Log("[Permission] granted " + permission); }
    }
}
