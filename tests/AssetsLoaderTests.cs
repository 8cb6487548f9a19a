/*
 * Exercises AssetsLoader, AssetsChecker and AssetsRepairer against a site built by AssetsTestHost.
 * Each test builds the site and starts the player with Start. It runs a Check until it reports
 * Finished, then loads entities and asserts which assets load, which atlases and fonts stay bound,
 * and which bundles and folders are let go. Host.RunUntil must return true wherever an
 * asynchronous load or download has to finish before the next step. Free tells whether a bundle
 * file is still held by trying to open it again.
 */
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
            SpriteAtlas second = null;
            Assert.True(AssetsLoader.I.LoadEntityAsync("Lobby", (d, p) => { done = d; progress.Add(p); }));
            // The atlas request succeeds while the entity is still loading, but its callback is
            // held back, so bound stays null until the load completes.
            Assert.True(SpriteAtlasManager.RequestAtlas("ui", a => bound = a));
            Assert.True(SpriteAtlasManager.RequestAtlas("ui", a => second = a)); // a second caller waits too
            Assert.Null(bound);
            Assert.True(Host.RunUntil(() => done, 10));
            Assert.True(progress.Count > 1 && progress.Last() == 1f);
            // The global atlas bundle from Site lists one sprite named icon, and both waiting
            // callers must receive that same atlas object.
            Assert.Equal("icon", bound.GetSprite("icon").name);
            Assert.Same(bound, second);
            // Base is Lobby's dependency in Site, so Base's asset resolves once Lobby is loaded.
            Assert.Equal("common", AssetsLoader.I.LoadAsset<TextAsset>("Base/Common").text);
        }

        [Fact]
        public void AsyncLoadSkipsACorruptBundleAndReleasesScenes()
        {
            Site();
            Start();
            Assert.Equal(AssetsCheckError.Finished, Check("Lobby").Result);
            string lobby = Path.Combine(Storage, "Lobby"), scene = Path.Combine(lobby, "lobby_scene_main");
            // After the check, this rewrites Lobby's stored folder: a bundle named Lobby lists
            // lobby_prefab_panel under lobby_resources_pack, and lobby_prefab_panel is then
            // overwritten with text that is not a bundle.
            Bundle(Path.Combine(lobby, "Lobby"), "assetbundlemanifest", "{\"lobby_resources_pack\": [\"lobby_prefab_panel\"]}");
            File.WriteAllText(Path.Combine(lobby, "lobby_prefab_panel"), "corrupt");
            // Adds a bundle holding one .unity asset, and a mapping that names it as Scenes/Main,
            // so loading Lobby also opens a scene bundle.
            Bundle(scene, "assets/scenes/main.unity", "");
            File.WriteAllBytes(Path.Combine(lobby, AssetsConst.AssetEntityMappingName), new AssetEntityMapping { elements = new[] {
                new AssetEntityMappingElement { name = "lobby_resources_pack", assets = new[] { "Config/Hello" } },
                new AssetEntityMappingElement { name = "lobby_scene_main", assets = new[] { "Scenes/Main" } } } }.ToBytes());
            bool done = false;
            Assert.True(AssetsLoader.I.LoadEntityAsync("Lobby", (d, p) => done = d));
            Assert.True(Host.RunUntil(() => done, 10));
            // The load still finishes, and Config/Hello comes from the intact resources pack
            // despite the unreadable bundle.
            Assert.Equal("hello", AssetsLoader.I.LoadAsset<TextAsset>("Config/Hello").text);
            AssetsLoader.I.CleanUp();
            Assert.True(Free(scene)); // the scene bundle went with its entity
            // After CleanUp, a synchronous load of the same entity still succeeds.
            Assert.True(AssetsLoader.I.LoadEntity("Lobby"));
            AssetsLoader.I.CleanUp(); // the corrupt bundle has nothing to unload
        }

        [Fact]
        public void EntitiesShareADependencyAndAGlobalPackUntilTheLastLetsGo()
        {
            Site();
            // Game uses Base and the same global atlas as Lobby, and Hall needs both Lobby and
            // Game, so Base is reached from Hall by two paths.
            Entity("Game", Folder("Game"), new[] { "Base" }, new[] { "global_atlas_ui" });
            Entity("Hall", Folder("Hall"), new[] { "Lobby", "Game" });
            Start();
            Assert.Equal(AssetsCheckError.Finished, Check("Hall").Result);
            var loader = AssetsLoader.I;
            Assert.True(loader.LoadEntity("Hall"));
            var hall = loader.GetEntity("Hall");
            Assert.Same(hall.dependencies[0].dependencies[0], hall.dependencies[1].dependencies[0]); // one Base
            // CleanUp drops Hall and everything under it before Lobby is loaded alone.
            loader.CleanUp();
            Assert.True(loader.LoadEntity("Lobby"));
            var common = loader.LoadAsset<TextAsset>("Base/Common");
            Assert.True(loader.LoadEntity("Game")); // Lobby goes to the pool; Game takes its Base and atlas pack
            // Flush discards pooled entities, so Lobby goes, but Game still holds Base and the
            // atlas pack.
            loader.Flush();
            // A Unity object tests false once destroyed, so this shows the asset loaded through
            // Lobby outlived the flush because Base stayed.
            Assert.True(common);
            SpriteAtlas bound = null;
            SpriteAtlasManager.RequestAtlas("ui", a => bound = a);
            Assert.True(bound);
            // After CleanUp nothing holds the global atlas bundle or Base's resources bundle, so
            // Free can open both again.
            loader.CleanUp();
            Assert.True(Free(Path.Combine(AssetsConst.GetAssetGlobalStoragePath(), "global_atlas_ui")));
            Assert.True(Free(Path.Combine(Storage, "Base", "base_resources_pack")));
        }

        [Fact]
        public void UnloadingAPackageKeepsTheSameNamedAtlasAndFontOfAnother()
        {
            string src = Path.Combine(Dir, "src", "Global");
            // Two global bundles hold an atlas at the same asset path, and two more hold a font
            // with the same file name. Atlas ui and font main are therefore each supplied by two
            // packs.
            foreach (var n in new[] { "ui", "uicopy" }) Bundle(Path.Combine(src, "global_atlas_" + n), "assets/res/atlas/ui.spriteatlas", "[\"icon\"]");
            foreach (var n in new[] { "main", "maincopy" }) Bundle(Path.Combine(src, "global_font_" + n), "assets/res/fonts/main.ttf", "");
            Global(src);
            Entity("Lobby", Folder("Lobby"), null, new[] { "global_atlas_ui" }, new[] { "global_font_main" });
            Entity("Game", Folder("Game"), null, new[] { "global_atlas_uicopy" }, new[] { "global_font_maincopy" });
            Start();
            Assert.Equal(AssetsCheckError.Finished, Check("Lobby", "Game").Result);
            Assert.True(AssetsLoader.I.LoadEntity("Lobby", true));
            Assert.True(AssetsLoader.I.LoadEntity("Game"));
            // Releasing Game lets go of its copies. The checks that follow show that Lobby's ui
            // atlas and main font are still registered.
            AssetsLoader.I.GetEntity("Game").Release();
            SpriteAtlas bound = null;
            SpriteAtlasManager.RequestAtlas("ui", a => bound = a);
            Assert.True(bound);
            // fontDict is a private static field of GlobalAssetsLoader, read by reflection. It
            // must still contain the key main.
            var fonts = (System.Collections.IDictionary)typeof(AssetsLoader).Assembly.GetType("Blocks.GlobalAssetsLoader")
                .GetField("fontDict", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.True(fonts.Contains("main"));
        }

        /// <summary>
        /// Unity will not load a bundle that is already loaded, so a successful load means nothing
        /// else holds it. The probe unloads with true so it leaves nothing held.
        /// </summary>
        static bool Free(string bundle)
        {
            var b = AssetBundle.LoadFromFile(bundle);
            bool loaded = b;
            if (loaded) b.Unload(true);
            return loaded;
        }

        [Fact]
        public void EntitiesMoveBetweenTheStackAndThePool()
        {
            Site();
            // No entity's mapping lists this file under Assets/Resources, so a successful load of
            // Only/InResources shows that LoadAsset falls back to Resources.
            Write("Assets/Resources/Only/InResources.txt", "from resources");
            Start();
            Assert.Equal(AssetsCheckError.Finished, Check("Lobby").Result);
            var loader = AssetsLoader.I;
            Assert.True(loader.LoadEntity("Base"));
            var b = loader.GetEntity("Base");
            Assert.True(loader.LoadEntity("Lobby")); // Base goes to the pool and is Lobby's dependency
            // The active list names Lobby first and then its dependency Base, and the Base object
            // is the one loaded before, reused rather than loaded again.
            Assert.Equal(new[] { "Lobby", "Base" }, loader.GetActiveEntities().Select(e => e.name));
            Assert.Same(b, loader.GetEntity("Base"));
            Assert.True(loader.LoadEntity("Base")); // taken back from the pool; Lobby goes there
            Assert.Same(b, loader.GetActiveEntities().Single());
            Assert.NotNull(loader.GetEntity("Lobby"));
            Assert.Equal("from resources", loader.LoadAsset<TextAsset>("Only/InResources").text);
            // Flush removes pooled entities, so Lobby can no longer be found. CleanUp then empties
            // the active list too.
            loader.Flush();
            Assert.Null(loader.GetEntity("Lobby"));
            loader.CleanUp();
            Assert.Empty(loader.GetActiveEntities());
            // An entity that the manifest does not list fails to load and returns false.
            Assert.False(loader.LoadEntity("Nope"));
        }

        [Fact]
        public void EntityStatusFollowsTheServer()
        {
            Site();
            Start("BLOCKS_QUEUED_UPDATE", "1");
            var checker = AssetsChecker.I;
            Assert.Equal(AssetsCheckError.Finished, Check("Base").Result);
            // Base was fetched by the check just run, so it needs nothing. Lobby was never
            // checked, so it needs a download.
            Assert.Equal(AssetEntityStatus.None, checker.CheckAssetEntityUpdate("Base"));
            Assert.Equal(AssetEntityStatus.NeedDownload, checker.CheckAssetEntityUpdate("Lobby"));
            var l = new Listener();
            checker.CheckAssetEntity("Lobby", l);
            // As soon as the queued check is started, Lobby reads Updating, and it stays so until
            // its listener sees Finished.
            Assert.Equal(AssetEntityStatus.Updating, checker.CheckAssetEntityUpdate("Lobby"));
            Assert.True(Host.RunUntil(() => l.Result == AssetsCheckError.Finished, 20));
            Assert.Equal(AssetEntityStatus.None, checker.CheckAssetEntityUpdate("Lobby"));

            // Republishing Base with new text changes its pack. Lobby depends on Base, so after
            // the reset and manifest reload Lobby reports NeedUpdate.
            Entity("Base", Folder("Base", "newer"));
            checker.ResetAssetsCheck();
            Assert.NotEqual(AssetsCheckError.Finished, Check("Nope").Result); // reloads the manifest; Nope is not served
            Assert.Equal(AssetEntityStatus.NeedUpdate, checker.CheckAssetEntityUpdate("Lobby"));
            var exist = new Dictionary<string, bool>();
            // Asks the server whether each entity exists. Only Lobby is served, and both answers
            // arrive asynchronously.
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
            // When the first check has a result, the second has not yet had a single progress
            // update, which shows the queued checks ran one after the other.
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
            // RepairDisactive deletes the storage folders of entities that are not loaded: Base is
            // loaded and kept, while Lobby is removed.
            AssetsRepairer.RepairDisactive();
            Assert.True(Directory.Exists(Path.Combine(Storage, "Base")));
            Assert.False(Directory.Exists(Path.Combine(Storage, "Lobby")));
            // RepairAll removes the whole storage folder.
            AssetsChecker.I.RepairAll();
            Assert.False(Directory.Exists(Storage));
            // After a reset the check downloads everything again. The server saw three pack
            // requests from the first check (Lobby, Base, Global) and three more now, so 3 + 3 =
            // 6.
            AssetsChecker.I.ResetAssetsCheck();
            Assert.Equal(AssetsCheckError.Finished, Check("Lobby").Result);
            Assert.True(File.Exists(Path.Combine(Storage, "Lobby", "meta")));
            Assert.Equal(6, PackRequests().Length);
        }

        [Fact]
        public void InResourcesModeAssetsComeFromResources()
        {
            Write("Assets/Resources/Config/Hello.txt", "from resources");
            // With both load modes set to Resources, no site is built and no check runs, yet
            // LoadEntity succeeds and assets come from Assets/Resources.
            Start("BLOCKS_ASSET_LOAD", "Resources", "BLOCKS_SCRIPT_LOAD", "Resources");
            Assert.True(AssetsLoader.I.LoadEntity("Lobby"));
            Assert.Equal("from resources", AssetsLoader.I.LoadAsset<TextAsset>("Config/Hello").text);
            // No script is found in this mode, so LoadScripts returns null.
            Assert.Null(AssetsLoader.I.LoadScripts("Lobby/main"));
        }
    }
}
