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
            Directory.SetCurrentDirectory(Path.GetFullPath(gameDir));
            double seconds = double.Parse(Setting("BLOCKS_RUN_SECONDS", "10"), System.Globalization.CultureInfo.InvariantCulture);
            Stubs.AssetServer server = null;
            string serve = Setting("BLOCKS_SERVE", "");
            if (serve.Length > 0)
            {
                server = new Stubs.AssetServer(Path.GetFullPath(serve), int.Parse(Setting("BLOCKS_SERVE_PORT", "0")));
                server.Start();
                Debug.Log("Stand-in server on " + server.Url + " serving " + serve);
            }

            Debug.Log("Game folder: " + Directory.GetCurrentDirectory() + ", platform " + Application.platform);
            Scene.Create(server?.Url);
            bool quit = Host.Run(seconds);
            Debug.Log(quit ? "Application quit." : "Time limit reached.");
            server?.Stop();
            return 0;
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
            return root;
        }
    }
}
