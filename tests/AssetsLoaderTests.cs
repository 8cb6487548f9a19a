using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.U2D;
using Xunit;

namespace Blocks.Tests
{
    public class AssetsLoaderTests : AssetsTestHost
    {
        [Fact]
        public void AsyncLoadReportsProgressAndBindsTheAtlasLate()
        {
            Site();
            Start();
            Assert.Equal(AssetsCheckError.Finished, Check("Lobby").Result);
            var progress = new List<float>();
            bool done = false;
            SpriteAtlas bound = null;
            Assert.True(AssetsLoader.I.LoadEntityAsync("Lobby", (d, p) => { done = d; progress.Add(p); }));
            Assert.True(SpriteAtlasManager.RequestAtlas("ui", a => bound = a));
            Assert.Null(bound);
            Assert.True(Host.RunUntil(() => done, 10));
            Assert.True(progress.Count > 1 && progress.Last() == 1f);
            Assert.Equal("icon", bound.GetSprite("icon").name);
            Assert.Equal("common", AssetsLoader.I.LoadAsset<TextAsset>("Base/Common").text);
        }

        [Fact]
        public void EntitiesMoveBetweenTheStackAndThePool()
        {
            Site();
            Write("Assets/Resources/Only/InResources.txt", "from resources");
            Start();
            Assert.Equal(AssetsCheckError.Finished, Check("Lobby").Result);
            var loader = AssetsLoader.I;
            Assert.True(loader.LoadEntity("Base"));
            var b = loader.GetEntity("Base");
            Assert.True(loader.LoadEntity("Lobby")); // Base goes to the pool and is Lobby's dependency
            Assert.Equal(new[] { "Lobby", "Base" }, loader.GetActiveEntities().Select(e => e.name));
            Assert.Same(b, loader.GetEntity("Base"));
            Assert.True(loader.LoadEntity("Base")); // taken back from the pool; Lobby goes there
            Assert.Same(b, loader.GetActiveEntities().Single());
            Assert.NotNull(loader.GetEntity("Lobby"));
            Assert.Equal("from resources", loader.LoadAsset<TextAsset>("Only/InResources").text);
            loader.Flush();
            Assert.Null(loader.GetEntity("Lobby"));
            loader.CleanUp();
            Assert.Empty(loader.GetActiveEntities());
            Assert.False(loader.LoadEntity("Nope"));
        }

        [Fact]
        public void EntityStatusFollowsTheServer()
        {
            Site();
            Start("BLOCKS_QUEUED_UPDATE", "1");
            var checker = AssetsChecker.I;
            Assert.Equal(AssetsCheckError.Finished, Check("Base").Result);
            Assert.Equal(AssetEntityStatus.None, checker.CheckAssetEntityUpdate("Base"));
            Assert.Equal(AssetEntityStatus.NeedDownload, checker.CheckAssetEntityUpdate("Lobby"));
            var l = new Listener();
            checker.CheckAssetEntity("Lobby", l);
            Assert.Equal(AssetEntityStatus.Updating, checker.CheckAssetEntityUpdate("Lobby"));
            Assert.True(Host.RunUntil(() => l.Result == AssetsCheckError.Finished, 20));
            Assert.Equal(AssetEntityStatus.None, checker.CheckAssetEntityUpdate("Lobby"));

            Entity("Base", Folder("Base", "newer"));
            checker.ResetAssetsCheck();
            Assert.NotEqual(AssetsCheckError.Finished, Check("Nope").Result); // reloads the manifest; Nope is not served
            Assert.Equal(AssetEntityStatus.NeedUpdate, checker.CheckAssetEntityUpdate("Lobby"));
            var exist = new Dictionary<string, bool>();
            checker.CheckRemoteAssetEntityExist("Lobby", ok => exist["Lobby"] = ok);
            checker.CheckRemoteAssetEntityExist("Nope", ok => exist["Nope"] = ok);
            Assert.True(Host.RunUntil(() => exist.Count == 2, 10));
            Assert.True(exist["Lobby"]);
            Assert.False(exist["Nope"]);
        }

        [Fact]
        public void QueuedChecksRunOneAtATime()
        {
            Site();
            Start("BLOCKS_QUEUED_UPDATE", "1");
            Listener first = new Listener(), second = new Listener();
            AssetsChecker.I.CheckAssetEntity("Base", first);
            AssetsChecker.I.CheckAssetEntity("Lobby", second);
            Assert.True(Host.RunUntil(() => first.Result != null, 20));
            Assert.Equal(0, second.Updates);
            Assert.True(Host.RunUntil(() => second.Result == AssetsCheckError.Finished, 20));
            Assert.True(second.Updates > 0);
        }

        [Fact]
        public void RepairDropsInactiveEntitiesThenEverything()
        {
            Site();
            Start();
            Assert.Equal(AssetsCheckError.Finished, Check("Lobby").Result);
            Assert.True(AssetsLoader.I.LoadEntity("Base"));
            AssetsRepairer.RepairDisactive();
            Assert.True(Directory.Exists(Path.Combine(Storage, "Base")));
            Assert.False(Directory.Exists(Path.Combine(Storage, "Lobby")));
            AssetsChecker.I.RepairAll();
            Assert.False(Directory.Exists(Storage));
            AssetsChecker.I.ResetAssetsCheck();
            Assert.Equal(AssetsCheckError.Finished, Check("Lobby").Result);
            Assert.True(File.Exists(Path.Combine(Storage, "Lobby", "meta")));
            Assert.Equal(6, PackRequests().Length);
        }

        [Fact]
        public void InResourcesModeAssetsComeFromResources()
        {
            Write("Assets/Resources/Config/Hello.txt", "from resources");
            Start("BLOCKS_ASSET_LOAD", "Resources", "BLOCKS_SCRIPT_LOAD", "Resources");
            Assert.True(AssetsLoader.I.LoadEntity("Lobby"));
            Assert.Equal("from resources", AssetsLoader.I.LoadAsset<TextAsset>("Config/Hello").text);
            Assert.Null(AssetsLoader.I.LoadScripts("Lobby/main"));
        }
    }
}
