// Stand-in for the Unity engine (UnityEngine): the player runtime (HostSettings, Application, Screen,
// PlayerPrefs, Debug, Random and their enums). Not Unity's code; written from the calls src/ makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16,
    }

    public enum NetworkReachability { NotReachable = 0, ReachableViaLocalAreaNetwork = 2 }

    public enum ScreenOrientation { Portrait = 1, LandscapeLeft = 3, LandscapeRight = 4 }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public enum ThreadPriority { BelowNormal = 1, Normal = 2 }

    // The host's settings. Unset values come from environment variables, else from the current
    // directory, read on each access until the host sets them.
    public static class HostSettings
    {
        static RuntimePlatform? platform;
        static string dataPath, persistentDataPath, streamingAssetsPath, temporaryCachePath, version, identifier;
        static int? screenWidth, screenHeight;

        static string Env(string name) { var v = Environment.GetEnvironmentVariable(name); return string.IsNullOrEmpty(v) ? null : v; }
        static string EnvPath(string name) { var v = Env(name); return v == null ? null : Path.GetFullPath(v); }
        static int EnvInt(string name, int def) => int.TryParse(Env(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : def;

        public static RuntimePlatform Platform
        {
            get => platform ?? (Enum.TryParse(Env("UNITY_PLATFORM"), true, out RuntimePlatform p) ? p : RuntimePlatform.LinuxPlayer);
            set => platform = value;
        }
        public static string DataPath
        {
            get => dataPath ?? EnvPath("UNITY_DATA_PATH") ?? Path.Combine(Directory.GetCurrentDirectory(), "Assets");
            set => dataPath = value;
        }
        public static string PersistentDataPath
        {
            get => persistentDataPath ?? EnvPath("UNITY_PERSISTENT_DATA_PATH") ?? Path.Combine(Directory.GetCurrentDirectory(), "Persistent");
            set => persistentDataPath = value;
        }
        public static string StreamingAssetsPath
        {
            get => streamingAssetsPath ?? EnvPath("UNITY_STREAMING_ASSETS_PATH") ?? Path.Combine(DataPath, "StreamingAssets");
            set => streamingAssetsPath = value;
        }
        public static string TemporaryCachePath
        {
            get => temporaryCachePath ?? EnvPath("UNITY_TEMPORARY_CACHE_PATH")
                ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(PersistentDataPath).TrimEnd('/', '\\')) ?? Path.GetTempPath(), "Temp");
            set => temporaryCachePath = value;
        }
        public static int ScreenWidth { get => screenWidth ?? EnvInt("UNITY_SCREEN_WIDTH", 1080); set => screenWidth = value; }
        public static int ScreenHeight { get => screenHeight ?? EnvInt("UNITY_SCREEN_HEIGHT", 1920); set => screenHeight = value; }
        public static string Version { get => version ?? Env("UNITY_APP_VERSION") ?? "1.0.0"; set => version = value; }
        public static string Identifier { get => identifier ?? Env("UNITY_APP_IDENTIFIER") ?? "com.blocks.game"; set => identifier = value; }
        public static NetworkReachability InternetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
    }

    public static class Application
    {
        static string Made(string path) { Directory.CreateDirectory(path); return path; }

        public static string version => HostSettings.Version;
        public static string identifier => HostSettings.Identifier;
        /// <summary>
        /// This stub returns a fixed string, unlike Unity, which reports the version of the running
        /// engine.
        /// </summary>
        public static string unityVersion => "2020.3.48f1";
        public static RuntimePlatform platform => HostSettings.Platform;
        /// <summary>
        /// This is always true in this stub, unlike Unity, which gives false in the editor outside
        /// Play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static string dataPath => HostSettings.DataPath;
        public static string streamingAssetsPath => HostSettings.StreamingAssetsPath;
        public static string persistentDataPath => Made(HostSettings.PersistentDataPath);
        public static string temporaryCachePath => Made(HostSettings.TemporaryCachePath);
        public static NetworkReachability internetReachability => HostSettings.InternetReachability;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
        public static string LastOpenedURL { get; private set; }

        /// <summary>
        /// Nothing is opened in this stub: the address is only stored in LastOpenedURL and logged.
        /// Unity hands it to the platform's browser or URL handler.
        /// </summary>
        public static void OpenURL(string url)
        {
            LastOpenedURL = url;
            Debug.Log("Application.OpenURL: " + url);
        }

        public static void Quit() => Host.Quit();
    }

    public static class Screen
    {
        static ScreenOrientation? orientationSet;
        public static int width => HostSettings.ScreenWidth;
        public static int height => HostSettings.ScreenHeight;
        public static ScreenOrientation orientation
        {
            get => orientationSet ?? (height >= width ? ScreenOrientation.Portrait : ScreenOrientation.LandscapeLeft);
            set => orientationSet = value;
        }
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    // Kept in <persistentDataPath>/PlayerPrefs.json as {"strings":{}}; written on each change.
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, string> data;
        static string loadedFrom;

        static Dictionary<string, string> Data()
        {
            string path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
            if (data != null && path == loadedFrom) return data;
            data = new Dictionary<string, string>();
            loadedFrom = path;
            if (!File.Exists(path)) return data;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("strings", out var strings))
                    foreach (var kv in strings.EnumerateObject()) data[kv.Name] = kv.Value.GetString();
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs: cannot read " + path + ": " + e.Message); }
            return data;
        }

        static void Write()
        {
            string tmp = loadedFrom + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>> { ["strings"] = Data() }));
            File.Move(tmp, loadedFrom, true);
        }

        public static void SetString(string key, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate) { Data()[key] = value ?? ""; Write(); }
        }
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue)
        {
            lock (gate) return key != null && Data().TryGetValue(key, out var v) ? v : defaultValue;
        }
        public static void Save() { lock (gate) Write(); }
    }

    // Writes each message to stdout as one line prefixed with its level: [Log], [Warning], [Error], [Exception].
    public static class Debug
    {
        static void Write(string level, object message) => Console.Out.WriteLine("[" + level + "] " + (message?.ToString() ?? "Null"));
        public static void Log(object message) => Write("Log", message);
        public static void LogFormat(string format, params object[] args) => Write("Log", string.Format(format, args));
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarningFormat(string format, params object[] args) => Write("Warning", string.Format(format, args));
        public static void LogError(object message) => Write("Error", message);
        public static void LogErrorFormat(string format, params object[] args) => Write("Error", string.Format(format, args));
        public static void LogException(Exception exception) => Write("Exception", exception);
    }

    // Callable from any thread.
    public static class Random
    {
        static System.Random R => System.Random.Shared;
        public static float value => (float)(R.Next(0, 16777217) / 16777216.0);
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => min == max ? min : min < max ? R.Next(min, max) : R.Next(max + 1, min + 1);
    }
}
