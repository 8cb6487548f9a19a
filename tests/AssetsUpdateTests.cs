/*
 * Drives AssetsChecker and AssetsDownloader through full downloads, record-level updates, resumed
 * and refused ranges, failures and repairs. The .zip requests the server saw are counted to prove
 * what was fetched. The low-level tests call AssetsDownloadHandler directly with a body split at
 * every offset, and read a request's data after split ranges. Temp recreates the temp file and
 * meta an interrupted download leaves behind, and Unpacked compares Base's stored resources pack
 * with its source.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Blocks.Tests
{
    public class AssetsUpdateTests : AssetsTestHost
    {
        [Fact]
        public void FromTheStartAnEntityUpdatesOnceThenLoadsAndGivesItsScripts()
        {
            Site();
            Start();
            var first = Check("Lobby");
            Assert.Equal(AssetsCheckError.Finished, first.Result);
            // The first check waited once, reported download progress and reported unpacking.
            Assert.True(first.Waiting == 1 && first.Updates > 0 && first.Decompressed > 0);
            foreach (var f in new[] { "Lobby/meta", "Lobby/assetsmanfiest", "Lobby/lobby_resources_pack", "Base/meta", "Global/global_atlas_ui", "Global/globalmanifest", "Manifest" })
                Assert.True(File.Exists(Path.Combine(Storage, f)), f);
            Assert.Equal(3, PackRequests().Length); // Lobby.zip, Base.zip, Global.zip
            // A second check of an unchanged site sends no new pack request.
            Assert.Equal(AssetsCheckError.Finished, Check("Lobby").Result);
            Assert.Equal(3, PackRequests().Length);

            Assert.True(AssetsLoader.I.LoadEntity("Lobby"));
            Assert.Equal("hello", AssetsLoader.I.LoadAsset<TextAsset>("Config/Hello").text);
            Assert.Equal("common", AssetsLoader.I.LoadAsset<TextAsset>("Base/Common").text);
            Assert.Equal("Panel", AssetsLoader.I.LoadAsset<GameObject>("View/Panel").name);
            Assert.Equal("return 'hello'", Encoding.UTF8.GetString(AssetsLoader.I.LoadScripts("Lobby/main")));
            // The bad script's signature does not verify, so no bytes are returned.
            Assert.Null(AssetsLoader.I.LoadScripts("Lobby/bad"));

            // A newer Lobby whose pack is missing: its changed records are asked one request each, all 404.
            Entity("Lobby", Folder("Lobby", "newer"), new[] { "Base" }, new[] { "global_atlas_ui" });
            File.Delete(Path.Combine(Served, "Lobby", "Lobby.zip"));
            // The failed check adds one request per changed record (the resources pack and
            // Lobby/main) to the three made earlier, so 3 + 2 = 5.
            Assert.Equal(AssetsCheckError.DownloadNetError, Check("Lobby").Result);
            Assert.Equal(5, PackRequests().Length);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void OnlyTheChangedRecordsAreFetched(bool multipart)
        {
            Entity("Base", Folder("Base", "one"));
            Start("BLOCKS_MULTIPART_RANGE", multipart ? "1" : "0");
            Assert.Equal(AssetsCheckError.Finished, Check("Base").Result);
            var src = Folder("Base", "two"); // the resources bundle and Base/main change
            Entity("Base", src);
            Assert.Equal(AssetsCheckError.Finished, Check("Base").Result);
            // Skip(1) drops the first check's whole-pack request, leaving only the update's
            // requests.
            var sent = PackRequests().Skip(1).ToArray();
            // The two changed records go either as one request whose range header joins them with
            // a comma, or as two single-range requests.
            Assert.Equal(multipart ? 1 : 2, sent.Length);
            Assert.All(sent, r => Assert.Equal(multipart, r.Contains(",")));
            Unpacked(src);
        }

        [Fact]
        public void AnInterruptedDownloadResumesFromItsTempFile()
        {
            var src = Folder("Base");
            Entity("Base", src);
            Start();
            var pack = File.ReadAllBytes(Path.Combine(Served, "Base", "Base.zip"));
            // Left by an interrupted run: all but the last byte, which a one-short count took as complete.
            var temp = Temp(0, pack.Length - 1, pack[..^1], null);
            Assert.Equal(AssetsCheckError.Finished, Check("Base").Result);
            // Only the missing last byte is requested. For a pack of 1000 bytes, the temp holds
            // bytes 0 to 998 and the header reads bytes=999-999.
            Assert.EndsWith(" Range: bytes=" + (pack.Length - 1) + "-" + (pack.Length - 1), PackRequests().Single());
            Unpacked(src);
            // The temp file is removed once the download has been used.
            Assert.False(File.Exists(temp));
        }

        [Fact]
        public void ARangeRefusedWith412IsFetchedAgainWhole()
        {
            Entity("Base", Folder("Base", "one"));
            Start();
            Assert.Equal(AssetsCheckError.Finished, Check("Base").Result);
            var src = Folder("Base", "two");
            Entity("Base", src);
            var pack = File.ReadAllBytes(Path.Combine(Served, "Base", "Base.zip"));
            var old = AssetEntityManifest.FromBytes(File.ReadAllBytes(Path.Combine(Storage, "Base", AssetsConst.AssetEntityManifestName)));
            // changed lists the served elements whose hash differs from the stored manifest, in
            // pack order. The resources pack and Base/main give two.
            var changed = AssetEntityManifest.FromBytes(File.ReadAllBytes(Path.Combine(Served, "Base", AssetsConst.AssetEntityManifestName)))
                .elements.Where(e => old.GetAssetByPath(e.path).hash != e.hash).OrderBy(e => e.start).ToArray();
            Assert.Equal(2, changed.Length);
            // The first range is whole on disk; the second has a start from a file that has changed since.
            Temp(changed[0].start, changed[0].end, pack[changed[0].start..(changed[0].end + 1)], null);
            Temp(changed[1].start, changed[1].end, new byte[10], "\"stale\"");
            Assert.Equal(AssetsCheckError.Finished, Check("Base").Result);
            // The last pack request asks for the second range from its start, not resumed after
            // the ten stale bytes on disk.
            Assert.EndsWith("Range: bytes=" + changed[1].start + "-" + changed[1].end, PackRequests().Last());
            Unpacked(src);
        }

        [Fact]
        public void MoreThanTenRangesThatAllFailEndTheCheckWithANetError()
        {
            Entity("Base", Files("one"));
            Start();
            Assert.Equal(AssetsCheckError.Finished, Check("Base").Result);
            Entity("Base", Files("two"));
            File.Delete(Path.Combine(Served, "Base", "Base.zip"));
            Assert.Equal(AssetsCheckError.DownloadNetError, Check("Base").Result);
            Assert.Equal(13, PackRequests().Length); // the whole pack, then each of the 12 changed records
        }

        /// <summary>
        /// Twelve files make twelve records, and every one differs between the texts "one" and
        /// "two".
        /// </summary>
        string Files(string text)
        {
            for (int i = 0; i < 12; i++) Write("src/Base/" + i + ".txt", text + i);
            return Path.Combine(Dir, "src", "Base");
        }

        [Fact]
        public void SplitRangesComeBackInRangeOrderAndLostFocusIsReadBeforeAnError()
        {
            Start();
            var file = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(Dir, "site", "f.bin"), file);
            string url = Server.Url + "f.bin";
            // The second range is whole on disk, so it is done before the first.
            var temp = AssetsConst.GetDownloadTemporaryPath(url, new List<AssetsRequestRange> { new AssetsRequestRange(200, 299) });
            File.WriteAllBytes(temp, file[200..]);
            File.WriteAllText(Path.ChangeExtension(temp, "temp.meta"), "{\"ranges\":[{\"s\":200,\"e\":299}]}");
            // With the platform set to IPhonePlayer, a pause that comes after the request is done
            // leaves both iosLoseFocus and isError false.
            HostSettings.Platform = RuntimePlatform.IPhonePlayer;
            using var r = AssetsDownloader.I.GetRequest(url, new List<AssetsRequestRange> { new AssetsRequestRange(0, 99), new AssetsRequestRange(200, 299) });
            Assert.True(Host.RunUntil(() => r.isDone, 10));
            Host.ApplicationPause(true);
            Assert.False(r.iosLoseFocus);
            Assert.False(r.isError);
            // data joins the ranges in request order, bytes 0 to 99 and then 200 to 299, 200 bytes
            // in all, even though the second range was ready first.
            Assert.Equal(file[..100].Concat(file[200..]), r.data);
        }

        void Unpacked(string src) => Assert.Equal(File.ReadAllBytes(Path.Combine(src, "base_resources_pack")), File.ReadAllBytes(Path.Combine(Storage, "Base", "base_resources_pack")));

        /// <summary>The temp file and its meta a download of Base.zip's range s-e leaves.</summary>
        string Temp(long s, long e, byte[] data, string etag)
        {
            string url = AssetsConst.GetAssetEntityDownloadUrl("Base", AssetsConst.AssetFileType.Asset);
            var temp = AssetsConst.GetDownloadTemporaryPath(url, new List<AssetsRequestRange> { new AssetsRequestRange(s, e) });
            File.WriteAllBytes(temp, data);
            File.WriteAllText(Path.ChangeExtension(temp, "temp.meta"), "{\"url\":\"" + url + "\",\"ranges\":[{\"s\":" + s + ",\"e\":" + e + "}],\"etag\":\"" + etag?.Replace("\"", "\\\"") + "\"}");
            return temp;
        }

        [Fact]
        public void TheHandlerWritesEachPartOnceWhereverAChunkEndsAndA200StartsItsFileOver()
        {
            var file = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(Dir, "site", "f.bin"), file);
            string temp = Path.Combine(Dir, "f.temp");
            var parts = Get("f.bin", "bytes=0-99,200-299");
            // The multipart body is split at every offset from 1 to its end, so in some pass each
            // boundary and part header falls across two chunks. Every split must still yield the
            // same 200 bytes.
            for (int at = 1; at < parts.body.Length; at++)
            {
                // The temp is deleted on each pass so that no earlier pass's bytes are reused.
                File.Delete(temp);
                Assert.Equal(file[..100].Concat(file[200..]), Handle(parts.r, temp, parts.body[..at], parts.body[at..]));
            }
            // A resumed download whose server ignores the range and sends the whole file.
            var whole = Get("f.bin", null);
            // The temp already holds 50 bytes, but a whole-file response starts it over instead of
            // appending, so the result is exactly the 300-byte file.
            File.WriteAllBytes(temp, file[..50]);
            Assert.Equal(file, Handle(whole.r, temp, whole.body));
        }

        (UnityWebRequest r, byte[] body) Get(string path, string range)
        {
            var r = UnityWebRequest.Get(Server.Url + path);
            if (range != null) r.SetRequestHeader("Range", range);
            r.SendWebRequest();
            Assert.True(Host.RunUntil(() => r.isDone, 10));
            return (r, r.downloadHandler.data);
        }

        static byte[] Handle(UnityWebRequest r, string temp, params byte[][] chunks)
        {
            // The handler gets an empty range list and the temp path with a .meta path beside it.
            // It is fed the chunks in order and then completed.
            var h = new AssetsDownloadHandler(r, new List<AssetsRequestRange>(), temp, temp + ".meta");
            foreach (var c in chunks) Assert.True(h.ReceiveDataInternal(c, c.Length));
            h.CompleteContentInternal();
            return h.data;
        }

        [Fact]
        public void AFailedManifestLoadDoesNotFailLaterChecks()
        {
            Start();
            Assert.Equal(AssetsCheckError.DownloadNetError, Check("Base").Result); // nothing served yet
            Entity("Base", Folder("Base"));
            // After the failed manifest load, publishing Base lets the next check finish normally.
            Assert.Equal(AssetsCheckError.Finished, Check("Base").Result);
        }

        [Fact]
        public void AGlobalFileNotFetchedIsNotRecordedAsCurrent()
        {
            Site();
            Start();
            Assert.Equal(AssetsCheckError.Finished, Check("Lobby").Result);
            var src = Path.Combine(Dir, "src", "Global", "global_atlas_ui");
            Bundle(src, "assets/res/atlas/ui.spriteatlas", "[\"icon\",\"star\"]");
            Global(Path.GetDirectoryName(src));
            AssetsChecker.I.ResetAssetsCheck();
            // Another caller holds the download of the same global range, so the check gets no request.
            var e = Manifest.globalManifest.elements[0];
            // Because other holds the same global range, the check cannot fetch it and ends with
            // DownloadNetError. The new atlas must not be recorded as current.
            var other = AssetsDownloader.I.GetRequest(AssetsConst.GetGlobalAssetsDownloadUrl(AssetsConst.AssetFileType.Asset),
                new List<AssetsRequestRange> { new AssetsRequestRange(e.start, e.end) });
            Assert.Equal(AssetsCheckError.DownloadNetError, Check("Lobby").Result);
            // Once other is disposed and its cache cleared, the next check fetches the atlas, and
            // storage must match the new source.
            other.Dispose();
            other.CleanUpCache();
            Assert.Equal(AssetsCheckError.Finished, Check("Lobby").Result);
            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(Path.Combine(Storage, "Global", "global_atlas_ui")));
        }

        [Fact]
        public void RepairAllStopsTheRunningQueuedCheck()
        {
            var src = Folder("Base");
            Entity("Base", src);
            Start("BLOCKS_QUEUED_UPDATE", "1");
            // Stopped while it asks for Base's meta, the check unpacks nothing into the cleared storage.
            AssetsChecker.I.CheckAssetEntity("Base", new Listener());
            Assert.True(Host.RunUntil(() => { lock (Server.Requests) return Server.Requests.Any(r => r.Contains("Base/meta")); }, 10));
            AssetsChecker.I.RepairAll();
            // After RepairAll and Host.Run(1), the stopped check must not have recreated the
            // storage folder.
            Host.Run(1);
            Assert.False(Directory.Exists(Storage));
            // Stopped while it downloads, it frees the pack's temp path for the next check.
            var l = new Listener();
            AssetsChecker.I.CheckAssetEntity("Base", l);
            Assert.True(Host.RunUntil(() => l.Updates > 0, 10));
            AssetsChecker.I.RepairAll();
            // A check started right after RepairAll finishes and unpacks Base correctly, showing
            // the pack's temp path was freed.
            Assert.Equal(AssetsCheckError.Finished, Check("Base").Result);
            Unpacked(src);
        }

        [Fact]
        public void EditorDirectSkipsTheCheck()
        {
            // In Edior_Direct mode the listener gets Finished at once without any waiting, the
            // status is None, and the server receives no request.
            Start("BLOCKS_ASSET_LOAD", "Edior_Direct");
            var l = new Listener();
            AssetsChecker.I.CheckAssetEntity("Lobby", l);
            Assert.Equal(AssetsCheckError.Finished, l.Result);
            Assert.Equal(AssetEntityStatus.None, AssetsChecker.I.CheckAssetEntityUpdate("Lobby"));
            Assert.Equal(0, Server.RequestCount);
        }
    }
}
