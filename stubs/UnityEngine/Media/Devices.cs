// Stand-in for UnityEngine's devices (Unity engine): Microphone, WebCamTexture, AudioClip, AudioSource, SystemInfo,
// and UnityEngine.Android.Permission. Devices come from the host's options; the level from the host's `mic` command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public struct WebCamDevice
    {
        public string name { get; internal set; }
    }

    public class WebCamTexture : Texture
    {
        internal static string[] hostDevices = { "Camera" };
        public static WebCamDevice[] devices => hostDevices.Select(n => new WebCamDevice { name = n }).ToArray();

        readonly string deviceName;
        public bool isPlaying { get; private set; }

        // No frames are captured: the camera is a device, playing or not.
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS) { this.deviceName = deviceName; }

        public void Play()
        {
            if (hostDevices.Contains(deviceName)) isPlaying = true;
            else Debug.LogError("Couldn't find webcam device " + deviceName);
        }

        public void Stop() { isPlaying = false; }
    }

    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };
    }

    // No sound is played: one-shots are counted for the host's `show`.
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        internal AudioClip lastOneShot;
        internal int oneShotCount;

        public bool isPlaying { get; private set; }
        /// <summary>
        /// Stays true until Stop even for a clip that isn't looping, while Unity's turns false once
        /// the clip has played out.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;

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

        public static string[] devices => (string[])hostDevices.Clone();

        // No samples are recorded: the level and vowel come from the host; a started device records until End.
        static readonly HashSet<string> recording = new HashSet<string>();
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            var dev = string.IsNullOrEmpty(deviceName) ? hostDevices.FirstOrDefault() : deviceName;
            if (dev == null || !hostDevices.Contains(dev)) { Debug.LogError("Starting microphone failed: unknown device " + deviceName); return null; }
            recording.Add(dev);
            return AudioClip.Create(dev, lengthSec * frequency, 1, frequency, false);
        }

        public static void End(string deviceName) => recording.Remove(string.IsNullOrEmpty(deviceName) ? hostDevices.FirstOrDefault() ?? "" : deviceName);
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
        /// <summary>
        /// Taken from the memory the .NET GC may use, which a container limit can lower, where
        /// Unity reports the machine's physical memory in megabytes.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string graphicsDeviceName => "Null Device";
        /// <summary>
        /// graphicsMemorySize and supportedRenderTargetCount are fixed here whatever the hardware,
        /// while Unity reports the graphics device's real values.
        /// </summary>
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
        /// <summary>
        /// Granted at once with no prompt, so a permission is never denied here; on Android, Unity
        /// asks the user, who may refuse.
        /// </summary>
        public static void RequestUserPermission(string permission) { granted.Add(permission); Debug.Log("[Permission] granted " + permission); }
    }
}
