// Helpers of the tests: a fresh player state and a scratch folder per test.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Blocks.Tests
{
    public abstract class TestHost : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "blocks-tests", Guid.NewGuid().ToString("N"));
        TextWriter console;

        protected TestHost()
        {
            Directory.CreateDirectory(Dir);
            Host.Reset();
            HostSettings.DataPath = Path.Combine(Dir, "Assets");
            HostSettings.PersistentDataPath = Path.Combine(Dir, "Persistent");
            HostSettings.StreamingAssetsPath = Path.Combine(Dir, "Assets", "StreamingAssets");
            HostSettings.TemporaryCachePath = Path.Combine(Dir, "Temp");
            HostSettings.Platform = RuntimePlatform.LinuxPlayer;
        }

        protected string Write(string relative, string text)
        {
            var path = Path.Combine(Dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Keeps what the game logs (Debug writes to the console) until the test ends.</summary>
        protected StringWriter CaptureLog()
        {
            console ??= Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            return log;
        }

        /// <summary>A loopback port that nothing listens on: free a moment ago, and not taken since.</summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public virtual void Dispose()
        {
            if (console != null) Console.SetOut(console);
            // A started game leaves its entities in the loader singleton; the next test starts without them.
            var loader = typeof(AssetsLoader).GetField("m_Instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            (loader.GetValue(null) as AssetsLoader)?.CleanUp();
            loader.SetValue(null, null);
            Host.Reset();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
