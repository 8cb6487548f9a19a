// Helpers of the tests: a fresh player state and a scratch folder per test.
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Blocks.Tests
{
    public abstract class TestHost : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "blocks-tests", Guid.NewGuid().ToString("N"));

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

        public virtual void Dispose()
        {
            Host.Reset();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
