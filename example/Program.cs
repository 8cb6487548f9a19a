// The start: the host's part of the Unity player. It makes the game folder the current directory,
// creates the first scene's root objects with the framework's components, sets their serialized
// fields from its settings, and runs the frame loop until Application.Quit or the time limit.
// Settings (environment variables): see README.md.
using System;
using System.IO;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string gameDir = args.Length > 0 ? args[0] : Setting("BLOCKS_GAME_DIR", Path.Combine(AppContext.BaseDirectory, "Game"));
            string serve = Setting("BLOCKS_SERVE", "");
            if (serve.Length > 0) serve = Path.GetFullPath(serve);
            Directory.SetCurrentDirectory(Path.GetFullPath(gameDir));
            double seconds = double.Parse(Setting("BLOCKS_RUN_SECONDS", "10"), System.Globalization.CultureInfo.InvariantCulture);
            Stubs.AssetServer server = null;
            if (serve.Length > 0)
            {
                server = new Stubs.AssetServer(serve, int.Parse(Setting("BLOCKS_SERVE_PORT", "0")));
                server.Start();
                Debug.Log("Stand-in server on " + server.Url + " serving " + serve);
            }

            Debug.Log("Game folder: " + Directory.GetCurrentDirectory() + ", platform " + Application.platform);
            Scene.Create(server?.Url);
            // There is no user: BLOCKS_TAP names a button (by its text) that is tapped once it shows.
            string tap = Setting("BLOCKS_TAP", "");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            if (tap.Length > 0 && Host.RunUntil(() => Tap(tap), seconds)) Debug.Log("Tapped: " + tap);
            bool quit = Host.Run(seconds - clock.Elapsed.TotalSeconds);
            if (server != null) lock (server.Requests) foreach (var r in server.Requests) Debug.Log("Served: " + r);
            // Nothing is drawn: the texts on screen at the end go to the log instead.
            foreach (var text in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>())
                if (!string.IsNullOrEmpty(text.text)) Debug.Log("On screen: " + text.text);
            Debug.Log(quit ? "Application quit." : "Time limit reached.");
            server?.Stop();
            return 0;
        }

        static int shownFrames;
        static bool Tap(string text)
        {
            foreach (var button in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>())
                if (button.GetComponentInChildren<UnityEngine.UI.Text>()?.text == text && ++shownFrames > 1)
                {
                    // A frame after it shows, as a person would: its view's Start has bound the click by then.
                    button.onClick.Invoke();
                    return true;
                }
            return false;
        }

                public static string Setting(string name, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }

    /// <summary>The first scene's root objects, as the Unity player loads them.</summary>
    public static class Scene
    {
        public static GameObject Create(string serverUrl)
        {
            var root = new GameObject("Main");
            // Inactive while the components are added, so their serialized fields are set before Awake.
            root.SetActive(false);
            AddAssets(root, serverUrl);
            // LuaMain after Assets: its script loader reads Assets.I when Lua launches.
            var luaMain = root.AddComponent<Blocks.Lua.LuaMain>();
            luaMain.launchAwake = Program.Setting("BLOCKS_LUA_LAUNCH_AWAKE", "false") == "true";
            luaMain.mainFileName = Program.Setting("BLOCKS_LUA_MAIN", "LobbyMain");
            root.AddComponent<Blocks.GameManager>();
            AddGameEntry(root, serverUrl);
            root.SetActive(true);
            return root;
        }

        /// <summary>The asset system (Assets) with its serialized fields from the BLOCKS_* settings.</summary>
        static void AddAssets(GameObject root, string serverUrl)
        {
            var assets = root.AddComponent<Blocks.Assets>();
            assets.assetLoadType = LoadType("BLOCKS_ASSET_LOAD");
            assets.scriptLoadType = LoadType("BLOCKS_SCRIPT_LOAD");
            assets.AssetDownloadUrl = Program.Setting("BLOCKS_ASSET_URL", serverUrl ?? "http://127.0.0.1/");
            assets.AssetVersion = Program.Setting("BLOCKS_ASSET_VERSION", "");
            assets.ConfigVersion = Program.Setting("BLOCKS_CONFIG_VERSION", "");
            assets.SupportMultipartRange = Program.Setting("BLOCKS_MULTIPART_RANGE", "0") == "1";
            assets.QueuedUpdate = Program.Setting("BLOCKS_QUEUED_UPDATE", "0") == "1";
            string key = Program.Setting("BLOCKS_PUBLIC_KEY", "");
            if (key.Length > 0) assets.publicKey = new TextAsset(File.ReadAllText(key));
        }

        /// <summary>The start-up (GameEntry) with its serialized fields from the BLOCKS_* settings; the boot views
        /// come from Resources/View beside the program.</summary>
        static void AddGameEntry(GameObject root, string serverUrl)
        {
            if (!AssetFiles.AssetRoots.Contains(AppContext.BaseDirectory)) AssetFiles.AssetRoots.Add(AppContext.BaseDirectory);
            var entry = root.AddComponent<Blocks.GameEntry>();
            entry.skipPing = Program.Setting("BLOCKS_SKIP_PING", "0") == "1";
            bool served = serverUrl != null && Program.Setting("BLOCKS_SERVE", "").Length > 0;
            entry.pingList = List("BLOCKS_PING_LIST", served ? serverUrl + "ping.json" : "");
            entry.pingListSever = List("BLOCKS_PING_LIST_SERVER", "");
        }

        static string[] List(string setting, string fallback) => Program.Setting(setting, fallback).Split(',', StringSplitOptions.RemoveEmptyEntries);

        static Blocks.AssetLoadType LoadType(string setting) =>
            (Blocks.AssetLoadType)Enum.Parse(typeof(Blocks.AssetLoadType), Program.Setting(setting, "Resources"), true);
    }
}
