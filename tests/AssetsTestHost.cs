// Helpers of the asset-system tests: a served asset site (stand-in server) made with the project's own
// classes, the start with BLOCKS_* settings, and a listener that records what a check reports.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Xunit;

namespace Blocks.Tests
{
    public abstract class AssetsTestHost : TestHost
    {
        /// <summary>
        /// One 2048-bit key serves every test. Start writes its public half for the player, and
        /// Script signs every script with its private half.
        /// </summary>
        protected static readonly RSA Key = RSA.Create(2048);
        protected readonly Stubs.AssetServer Server;
        /// <summary>
        /// Manifest accumulates every entity and the global pack published so far, and each Entity
        /// or Global call rewrites the served file in full.
        /// </summary>
        protected readonly AssetsManifest Manifest = new AssetsManifest();
        protected string Served => Path.Combine(Dir, "site", "Assets1");
        /// <summary>
        /// Storage is where the player keeps what a check downloads and unpacks; the tests read it
        /// to see what was written.
        /// </summary>
        protected string Storage => Path.Combine(Dir, "Persistent", "Assets");

        protected AssetsTestHost()
        {
            // The player caches these once per run; each test has its own folders.
            foreach (var f in new[] { "m_StorageRootPath", "mBuildInRootPath" }) Static(typeof(AssetsConst), f).SetValue(null, null);
            // The server serves the whole site folder, so a file at Dir/site/f.bin is reached as
            // Server.Url + "f.bin".
            Directory.CreateDirectory(Served);
            Server = new Stubs.AssetServer(Path.Combine(Dir, "site"));
            Server.Start();
        }

        public override void Dispose()
        {
            // The server is stopped before the base Dispose runs.
            Server.Stop();
            base.Dispose();
        }

        static FieldInfo Static(Type t, string name) => t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>The start in StorageAssets mode with the server, version 1 and the test key; more settings as name, value pairs.</summary>
        protected Assets Start(params string[] settings)
        {
            File.WriteAllText(Path.Combine(Dir, "key.pem"), Key.ExportSubjectPublicKeyInfoPem());
            var all = new[] { "BLOCKS_ASSET_LOAD", "StorageAssets", "BLOCKS_SCRIPT_LOAD", "StorageAssets", "BLOCKS_ASSET_VERSION", "1",
                "BLOCKS_PUBLIC_KEY", Path.Combine(Dir, "key.pem"), "BLOCKS_LUA_LAUNCH_AWAKE", "false" }.Concat(settings).ToArray();
            // Settings are applied as environment variables only while Example.Scene.Create runs,
            // and they are cleared in finally so none carry into the next test. Extra pairs are
            // set after the defaults and so replace them: Start("BLOCKS_ASSET_LOAD", "Resources")
            // first sets StorageAssets and then Resources.
            for (int i = 0; i < all.Length; i += 2) Environment.SetEnvironmentVariable(all[i], all[i + 1]);
            try { Example.Scene.Create(Server.Url); }
            finally { for (int i = 0; i < all.Length; i += 2) Environment.SetEnvironmentVariable(all[i], null); }
            Host.Frame();
            return Assets.I;
        }

        protected class Listener : IAssetsCheckListener
        {
            /// <summary>
            /// Result stays null until OnCheckFinished, and Check waits on exactly that. The
            /// counters let tests assert how many progress, unpack and waiting callbacks arrived.
            /// </summary>
            public AssetsCheckError? Result;
            public int Waiting, Updates, Decompressed;
            public void OnUpdateAssets(string filename, float progress, string downloaded, string total, string speed) => Updates++;
            public void OnDecompressFiles(string name, float progress) => Decompressed++;
            public void OnCheckFinished(AssetsCheckError error, string errorMsg) => Result = error;
            public void OnWaittingUpdate() => Waiting++;
        }

        protected Listener Check(params string[] entities)
        {
            var l = new Listener();
            // Every named entity goes through a single CheckAssetEntities call, and the test fails
            // if no result arrives within the limit.
            AssetsChecker.I.CheckAssetEntities(entities, l);
            Assert.True(Host.RunUntil(() => l.Result != null, 20), "the check did not finish");
            return l;
        }

        /// <summary>
        /// Requests is read under its own lock, the same one the tests take when polling it. Only
        /// requests whose text contains .zip count as pack requests.
        /// </summary>
        protected string[] PackRequests() { lock (Server.Requests) return Server.Requests.Where(r => r.Contains(".zip")).ToArray(); }

        /// <summary>Serves the folder as an entity (pack, meta, manifest with record ranges), listed in the top manifest.</summary>
        protected void Entity(string name, string src, string[] dependencies = null, string[] atlas = null, string[] fonts = null)
        {
            string dir = Path.Combine(Served, name), pack = Path.Combine(dir, name + ".zip");
            Directory.CreateDirectory(dir);
            AssetsCompress.CompressDirectory(src, pack);
            // Each element gives a record's path, its source-file hash and its inclusive byte
            // range in the pack. A record spanning 0 to 57 therefore has size 58.
            var manifest = new AssetEntityManifest { entityName = name, fileshash = AssetEntityManifest.GetDirectoryFilesHash(src),
                elements = Records(src, pack).Select(r => new AssetEntityElement { path = r.path, hash = r.hash, size = r.end - r.start + 1, start = (int)r.start, end = (int)r.end }).ToArray() };
            // The meta hash covers the whole pack file, while the manifest hashes cover each
            // source file.
            var meta = new AssetEntityMeta { name = name, hash = Md5(File.ReadAllBytes(pack)), size = new FileInfo(pack).Length };
            meta.dependencies.AddRange(dependencies ?? new string[0]);
            meta.atlas.AddRange(atlas ?? new string[0]);
            meta.fonts.AddRange(fonts ?? new string[0]);
            File.WriteAllBytes(Path.Combine(dir, AssetsConst.AssetMetaName), meta.ToBytes());
            File.WriteAllBytes(Path.Combine(dir, AssetsConst.AssetEntityManifestName), manifest.ToBytes());
            // Publishing an entity again replaces its meta in the top manifest instead of adding a
            // second entry.
            Manifest.entities.RemoveAll(e => e.name == name);
            Manifest.entities.Add(meta);
            Publish();
        }

        /// <summary>Serves the folder's files as Global/Global.zip, listed in the global manifest.</summary>
        protected void Global(string src)
        {
            string pack = Path.Combine(Served, "Global", "Global.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(pack));
            AssetsCompress.CompressDirectory(src, pack);
            // Each Global call starts a fresh global manifest, so only the latest folder's records
            // are listed.
            Manifest.globalManifest = new AssetGlobalManifest();
            foreach (var r in Records(src, pack))
                Manifest.globalManifest.elements.Add(new AssetGlobalElement { name = r.path, hash = r.hash, size = r.end - r.start + 1, start = r.start, end = r.end });
            Publish();
        }

        void Publish()
        {
            var bytes = Manifest.ToBytes();
            File.WriteAllBytes(Path.Combine(Served, AssetsConst.AssetsManifestName), bytes);
            // The top manifest is written beside a meta file holding its Md5 string.
            File.WriteAllText(Path.Combine(Served, AssetsConst.AssetMetaName), Md5(bytes));
        }

        // Walks the records of a pack: int32 length, gzip(path), int32 length, gzip(bytes).
        static IEnumerable<(string path, string hash, long start, long end)> Records(string src, string pack)
        {
            var b = File.ReadAllBytes(pack);
            for (int at = 0; at < b.Length;)
            {
                // n is the compressed path's length and m the compressed data's length, so a
                // record runs from at to at + 8 + n + m - 1. With n = 20 and m = 30 at offset 0,
                // the range is 0 to 57 and the next record starts at 58.
                int n = BitConverter.ToInt32(b, at), m = BitConverter.ToInt32(b, at + 4 + n);
                string path = AssetsCompress.DecompressString(b[(at + 4)..(at + 4 + n)]);
                // The hash is taken from the source file, not from the compressed record.
                yield return (path, Md5(File.ReadAllBytes(Path.Combine(src, path))), at, at + 8 + n + m - 1);
                at += 8 + n + m;
            }
        }

        /// <summary>
        /// Hashes are formatted with AssetsConst.AssetFileHashToString so they compare equal to the
        /// strings the player stores.
        /// </summary>
        protected static string Md5(byte[] data) => AssetsConst.AssetFileHashToString(MD5.HashData(data));

        /// <summary>An entity's folder as the build leaves it: a resources bundle (Config/Hello, or Base/Common
        /// for Base), a prefab bundle (View/Panel), the mapping, and scripts name/main and name/bad.</summary>
        protected string Folder(string name, string text = "hello")
        {
            string src = Path.Combine(Dir, "src", name), lower = name.ToLower();
            // Base's resources pack holds Base/Common and every other entity's holds Config/Hello.
            // The text becomes both that asset's content and the main script's return value, so
            // republishing with new text changes the resources pack and name/main together.
            string asset = name == "Base" ? "Base/Common" : "Config/Hello";
            Bundle(Path.Combine(src, lower + "_resources_pack"), "assets/res/" + asset.ToLower() + ".txt", text);
            // The prefab bundle's content never varies, and Bundle fixes the entry time, so it
            // stays byte-identical between versions and is never a changed record.
            Bundle(Path.Combine(src, lower + "_prefab_panel"), "assets/res/view/panel.prefab", "{\"name\":\"Panel\"}");
            File.WriteAllBytes(Path.Combine(src, AssetsConst.AssetEntityMappingName), new AssetEntityMapping { elements = new[] {
                new AssetEntityMappingElement { name = lower + "_resources_pack", assets = new[] { asset } },
                new AssetEntityMappingElement { name = lower + "_prefab_panel", assets = new[] { "View/Panel" } } } }.ToBytes());
            Script(src, name + "/main", "return '" + text + "'", true);
            Script(src, name + "/bad", "return 'bad'", false);
            return src;
        }

        /// <summary>A script as the build makes it: Scripts/(output name), [int32 n][RSA-SHA256 signature][encrypted].</summary>
        protected static void Script(string src, string module, string text, bool goodSignature)
        {
            string name = AssetsConst.GetOutputScriptName(module);
            var payload = AssetsCrypto.Encrypt(name, Encoding.UTF8.GetBytes(text));
            var sig = Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Flipping one bit of the signature makes verification fail, which the tests observe
            // as LoadScripts returning null.
            if (!goodSignature) sig[0] ^= 1;
            Directory.CreateDirectory(Path.Combine(src, AssetsConst.AssetScriptFolderName));
            // The file starts with the signature length as four bytes, followed by the signature
            // and then the encrypted payload.
            File.WriteAllBytes(Path.Combine(src, AssetsConst.AssetScriptFolderName, name), BitConverter.GetBytes(sig.Length).Concat(sig).Concat(payload).ToArray());
        }

        /// <summary>An AssetBundle in the stand-in's form: a zip holding one asset (lower-case path, text).</summary>
        protected static void Bundle(string path, string asset, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Any earlier bundle is deleted first, because Create mode needs a new file and tests
            // rebuild bundles in place.
            File.Delete(path);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            var entry = zip.CreateEntry(asset);
            entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero); // same text, same bytes
            using (var w = new StreamWriter(entry.Open())) w.Write(text);
        }

        /// <summary>Lobby (atlas global_atlas_ui) depending on Base, and the Global pack.</summary>
        protected void Site()
        {
            // The atlas bundle lists a single sprite named icon.
            Bundle(Path.Combine(Dir, "src", "Global", "global_atlas_ui"), "assets/res/atlas/ui.spriteatlas", "[\"icon\"]");
            Global(Path.Combine(Dir, "src", "Global"));
            Entity("Base", Folder("Base", "common"));
            Entity("Lobby", Folder("Lobby"), new[] { "Base" }, new[] { "global_atlas_ui" });
        }
    }
}
