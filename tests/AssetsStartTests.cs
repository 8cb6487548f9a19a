/*
 * Tests the start-up paths of Assets: unpacking the built-in archive from streaming assets, and
 * fetching the configuration through Assets.InitAsync. Then wraps a coroutine so that a callback
 * runs once it has finished. Run starts that wrapper on the given MonoBehaviour and waits with
 * Host.RunUntil for the flag it sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

namespace Blocks.Tests
{
    public class AssetsStartTests : AssetsTestHost
    {
        static IEnumerator Then(IEnumerator routine, Action done) { yield return routine; done(); }

        void Run(MonoBehaviour owner, IEnumerator routine)
        {
            bool done = false;
            owner.StartCoroutine(Then(routine, () => done = true));
            Assert.True(Host.RunUntil(() => done, 10));
        }

        [Fact]
        public void TheBuiltInArchiveUnpacksOnceAndBringsTheMarshal()
        {
            // BuildIn.zip is built in streaming assets with one entity file and a marshal folder.
            Write("buildin/Lobby/meta", "built in");
            Write("buildin/marshal/marshal.json", "{\"version\":\"1\"}");
            Directory.CreateDirectory(HostSettings.StreamingAssetsPath);
            AssetsCompress.CompressDirectory(Path.Combine(Dir, "buildin"), Path.Combine(HostSettings.StreamingAssetsPath, "BuildIn.zip"));
            var assets = Start();
            float progress = 0;
            Run(assets, AssetsBuildInProcessor.CheckBuildIn((f, p) => progress = p));
            Assert.Equal(1f, progress);
            Assert.Equal("built in", File.ReadAllText(Path.Combine(Storage, "Lobby", "meta")));
            // The marshal folder ends up under Persistent/marshal, not inside the asset storage.
            Assert.True(File.Exists(Path.Combine(Dir, "Persistent", "marshal", "marshal.json")));
            Assert.False(Directory.Exists(Path.Combine(Storage, "marshal")));

            // A second CheckBuildIn leaves storage untouched, so a file changed after the first
            // unpack keeps its new text.
            File.WriteAllText(Path.Combine(Storage, "Lobby", "meta"), "downloaded later");
            Run(assets, AssetsBuildInProcessor.CheckBuildIn((f, p) => { }));
            Assert.Equal("downloaded later", File.ReadAllText(Path.Combine(Storage, "Lobby", "meta")));
        }

        [Fact]
        public void InitAsyncBringsTheConfigurationOnce()
        {
            var data = Encoding.UTF8.GetBytes("{\"hp\":10}");
            var folder = Path.Combine(Dir, "site", "marshal7");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "hero.json"), data);
            // The served marshal.json lists hero.json with its MD5 string and byte size, in the
            // format the Md5 helper produces.
            File.WriteAllText(Path.Combine(folder, "marshal.json"), JsonUtility.ToJson(new MarshalData
            {
                version = "7", fields = new[] { new MarshalField { name = "hero.json", code = Md5(data), size = data.Length } },
            }));
            var assets = Start();
            // The "7" passed here is the version carried by the served marshal7 folder, and
            // Configuartion.version reports it afterwards.
            assets.SetAssetUrl(Server.Url, "1", "7", "Lobby", false);
            var results = new List<bool>();
            Assets.InitAsync(false, false, results.Add, null);
            Assert.True(Host.RunUntil(() => results.Count > 0, 10));
            Assert.Equal("7", Configuartion.version);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Dir, "Persistent", "marshal", "hero.json")));
            // The second call reports false at once, without waiting, so the configuration is
            // fetched only once.
            Assets.InitAsync(false, false, results.Add, null);
            Assert.Equal(new[] { true, false }, results);
        }
    }
}
