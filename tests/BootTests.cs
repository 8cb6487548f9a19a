// The start-up from the start (Example.Scene.Create and frames): GameEntry's boot, server ping,
// asset check of Lobby, client update and restart, against the stand-in server the test starts.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Blocks.Lua;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Blocks.Tests
{
    public class BootTests : AssetsTestHost
    {
        /// <summary>
        /// True only while a Lua environment exists and LobbyMain has set its global LOBBY to
        /// "launched". It is false before the boot, after a failed load, and in the gap of a
        /// restart while luaEnv is still null.
        /// </summary>
        static bool Launched => LuaMain.I != null && LuaMain.I.luaEnv != null && LuaMain.I.luaEnv.Global.Get<string>("LOBBY") == "launched";

        /// <summary>Lobby with the scripts the boot runs, served; builtIn also ships it in StreamingAssets/BuildIn.zip.</summary>
        void Lobby(bool builtIn = false)
        {
            string src = Folder("Lobby");
            Script(src, "LuaGlobal", "return {}", true);
            Script(src, "LobbyMain", "LOBBY = 'launched'", true);
            Entity("Lobby", src);
            // Without builtIn, the entity exists only on the served site. The built-in copy also
            // needs the meta and entity manifest that Entity wrote into Served, so they are copied
            // into the source folder before zipping.
            if (!builtIn) return;
            foreach (var f in new[] { AssetsConst.AssetMetaName, AssetsConst.AssetEntityManifestName })
                File.Copy(Path.Combine(Served, "Lobby", f), Path.Combine(src, f));
            Directory.CreateDirectory(Application.streamingAssetsPath);
            // The whole Dir/src directory is compressed into BuildIn.zip under the streaming
            // assets path. That path is created first because the archive is written straight into
            // it.
            AssetsCompress.CompressDirectory(Path.Combine(Dir, "src"), Path.Combine(Application.streamingAssetsPath, "BuildIn.zip"));
        }

        /// <summary>
        /// The boot compares versioncode with the client version and uses downloadurl as the update
        /// target. content is the text ClickUpdate expects ("C") in the update view.
        /// </summary>
        void Pong(string version, string url = "") =>
            Write("site/ping.json", "{\"versioncode\":\"" + version + "\",\"downloadurl\":\"" + url + "\",\"title\":\"T\",\"content\":\"C\",\"button\":\"B\"}");

        /// <summary>The view once it is shown, after the frame that runs its Start.</summary>
        static T Shown<T>(Func<T, bool> when = null) where T : Component
        {
            // The failure message is the view's type name. The optional filter lets a caller wait
            // for one particular view, such as a dialog with given content.
            Assert.True(Host.RunUntil(() => { var v = UnityEngine.Object.FindObjectOfType<T>(); return v != null && (when == null || when(v)); }, 20), typeof(T).Name);
            Host.Frame();
            return UnityEngine.Object.FindObjectOfType<T>();
        }

        /// <summary>The start with the served ping file in pingList.</summary>
        void Boot(params string[] settings) => Start(new[] { "BLOCKS_PING_LIST", Server.Url + "ping.json" }.Concat(settings).ToArray());

        /// <summary>
        /// Matches on the start of the content text, so the wait ends only when a dialog of that
        /// kind is shown, even if other dialogs come first.
        /// </summary>
        static UIGameAlertView Alert(string content) => Shown<UIGameAlertView>(v => v.R_ContentTxt.text.StartsWith(content));

        [Fact]
        public void PingPongCachedThenLobbyCheckedWithProgressThenLobbyMainLaunches()
        {
            Lobby();
            Pong(Application.version);
            // The listed ping answers 404; the backup list served beside it names the good one.
            Write("site/pings.txt", Server.Url + "ping.json");
            // The listed ping path does not exist on the server, so only the backup list at
            // BLOCKS_PING_LIST_SERVER can lead the boot to ping.json.
            Start("BLOCKS_PING_LIST", Server.Url + "nosuch", "BLOCKS_PING_LIST_SERVER", Server.Url + "pings.txt");
            var view = UnityEngine.Object.FindObjectOfType<UIGameEntryView>();
            bool progress = false;
            // progress is OR-ed on every poll, so a count with "/" seen in any frame still counts
            // after launch changes the text.
            Assert.True(Host.RunUntil(() => (progress |= view.R_DownloadedTxt.text.Contains("/")) && Launched, 20));
            // The URL of the ping that answered is what gets cached, not the failing one that was
            // listed first.
            Assert.Equal(Server.Url + "ping.json", PlayerPrefs.GetString("SERVER_PING_CACHE"));
            Assert.Equal("资源检查完成，正在启动游戏...", view.R_ProgressTxt.text);
            // The Lobby pack was fetched from the server, so the asset check really downloaded
            // rather than finding the entity locally.
            Assert.Contains(PackRequests(), r => r.Contains("Lobby.zip"));
        }

        [Fact]
        public void SkipPingUnpacksTheBuiltInLobbyAndLaunchesWithoutTheServer()
        {
            Lobby(builtIn: true);
            Start("BLOCKS_SKIP_PING", "1");
            Assert.True(Host.RunUntil(() => Launched, 20));
            // No request at all reached the server, so skipping the ping also skips any asset
            // download; Lobby comes from BuildIn.zip.
            Assert.Equal(0, Server.RequestCount);
        }

        [Fact]
        public void FailedLobbyLoadEndsInTheLoadFailedDialogWhichQuits()
        {
            // No Lobby is made in this test, so the load has nothing to read. Confirming the
            // failure dialog asks the host to quit, and LobbyMain never runs.
            Start("BLOCKS_SKIP_PING", "1");
            Alert("加载资源失败").R_ConfirmBtn.onClick.Invoke();
            Assert.True(Host.QuitRequested);
            Assert.False(Launched);
        }

        [Fact]
        public void NoNetworkOffersRetryThenServerDownEndsInConnectFailed()
        {
            // With the server stopped and the network reported unreachable, the first dialog is
            // the no-network one with retry and exit buttons.
            Server.Stop();
            HostSettings.InternetReachability = NetworkReachability.NotReachable;
            // The finally puts reachability back even when an assert fails, so later tests do not
            // start offline.
            try
            {
                Boot();
                var alert = Alert("无法访问网络");
                Assert.Equal(new[] { "重试", "退出" }, new[] { alert.R_ConfirmTxt.text, alert.R_CancelTxt.text });
                // Reachability is restored before retry, so the retry passes the network check and
                // then fails on the stopped server instead.
                HostSettings.InternetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
                alert.R_ConfirmBtn.onClick.Invoke();
                Assert.False(alert.gameObject.activeSelf);
                alert = Alert("连接服务器失败");
                // The connect-failed dialog hides its cancel button and leaves a single confirm,
                // which quits.
                Assert.False(alert.R_CancelBtn.gameObject.activeSelf);
                Assert.Equal("确认", alert.R_ConfirmTxt.text);
                alert.R_ConfirmBtn.onClick.Invoke();
                Assert.True(Host.QuitRequested);
            }
            finally { HostSettings.InternetReachability = NetworkReachability.ReachableViaLocalAreaNetwork; }
        }

        [Fact]
        public void DecompressErrorOffersRepairWhichChecksAgainAndLaunches()
        {
            Lobby();
            Pong(Application.version);
            // The served assets manifest is swapped for unparsable text. The meta gets that text's
            // MD5, so the download is accepted and only reading the manifest fails, giving the
            // format-error dialog.
            string manifest = Path.Combine(Served, AssetsConst.AssetsManifestName), good = manifest + ".good";
            File.Move(manifest, good);
            File.WriteAllText(manifest, "not a manifest");
            File.WriteAllText(Path.Combine(Served, AssetsConst.AssetMetaName), Md5(File.ReadAllBytes(manifest)));
            Boot();
            var alert = Alert("资源格式错误");
            Assert.False(Launched);
            // The good manifest and its matching MD5 are put back before the confirm, so the
            // repair's second check succeeds and Lobby launches.
            File.Move(good, manifest, true);
            File.WriteAllText(Path.Combine(Served, AssetsConst.AssetMetaName), Md5(File.ReadAllBytes(manifest)));
            alert.R_ConfirmBtn.onClick.Invoke();
            Assert.True(Host.RunUntil(() => Launched, 20));
        }

        [Fact]
        public void OlderClientOnAndroidDownloadsTheApkResumingAnInterruptedTryThenInstallFails()
        {
            HostSettings.Platform = RuntimePlatform.Android;
            // 16 << 20 is 16,777,216 bytes of seeded random data, enough that the download is
            // still running when the server is stopped.
            var apk = new byte[16 << 20];
            new System.Random(5).NextBytes(apk);
            File.WriteAllBytes(Path.Combine(Dir, "site", "game.apk"), apk);
            Pong("99.0", Server.Url + "game.apk");
            // game.temp in Persistent/Download is where the APK download writes its partial bytes.
            string temp = Path.Combine(Dir, "Persistent", "Download", "game.temp");
            ClickUpdate();
            // The wait ends once some bytes are on disk, so there is a part to resume after the
            // failure.
            Assert.True(Host.RunUntil(() => File.Exists(temp) && new FileInfo(temp).Length > 0, 20));
            Server.Stop();
            Alert("下载失败");
            // The player goes away with its half-written file; the next start resumes it.
            Host.Reset();
            // Collecting and waiting for finalizers lets the reset player's objects be finalized
            // before the second start opens the same temp file.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Server.Start();
            ClickUpdate();
            Alert("自动安装失败");
            // The finished APK is stored as Persistent/Apk/<versioncode>.apk and must equal the
            // served bytes exactly.
            Assert.Equal(apk, File.ReadAllBytes(Path.Combine(Dir, "Persistent", "Apk", "99.0.apk")));
            // A Range header on a GET of the APK shows the second start resumed from the kept part
            // instead of starting over.
            lock (Server.Requests) Assert.Contains(Server.Requests, r => r.StartsWith("GET /game.apk") && r.Contains("Range: bytes="));
        }

        [Fact]
        public void AGivenUpOrRefusedApkDownloadKeepsItsPartForTheNextTryAndAChunkedOneIsSaved()
        {
            // 4 << 20 is 4,194,304 bytes.
            var apk = new byte[4 << 20];
            new System.Random(5).NextBytes(apk);
            File.WriteAllBytes(Path.Combine(Dir, "site", "game.apk"), apk);
            string save = Path.Combine(Dir, "game.apk");
            // The handler is driven directly here, without any boot or dialogs.
            var first = Download(Server.Url + "game.apk", save);
            Assert.True(Host.RunUntil(() => ((ContinuableDownloadHandler)first.downloadHandler).downloaded > 0, 10));
            // Disposing the request while it is still receiving gives up the download, leaving its
            // part behind.
            first.Dispose();
            // Meanwhile the server has no such file: the reply saves nothing and keeps the part for the next try.
            string served = Path.Combine(Dir, "site", "game.apk");
            File.Move(served, served + ".x");
            var missing = Download(Server.Url + "game.apk", save);
            Assert.True(Host.RunUntil(() => missing.isDone, 10));
            missing.Dispose();
            // The 404 reply writes nothing to the save path, while the part from the first try is
            // kept.
            Assert.False(File.Exists(save));
            File.Move(served + ".x", served);
            var again = Download(Server.Url + "game.apk", save);
            Assert.True(Host.RunUntil(() => again.isDone, 20));
            Assert.Equal(apk, File.ReadAllBytes(save));
            // The last request, the third try, carries a Range header, so it resumed from the part
            // kept through both earlier tries.
            lock (Server.Requests) Assert.Contains("Range: bytes=", Server.Requests.Last());

            // A server that sends the body chunked, with no Content-Length.
            var chunked = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 gives a free loopback port. The task reads request headers up to the blank
            // line, then answers with one 5-byte chunk "hello" and the closing zero chunk.
            chunked.Start();
            Task.Run(() =>
            {
                using var c = chunked.AcceptTcpClient();
                var reader = new StreamReader(c.GetStream());
                while (reader.ReadLine() != "") { }
                c.GetStream().Write(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\nConnection: close\r\n\r\n5\r\nhello\r\n0\r\n\r\n"));
            });
            var r = Download("http://127.0.0.1:" + ((IPEndPoint)chunked.LocalEndpoint).Port + "/new.apk", save);
            Assert.True(Host.RunUntil(() => r.isDone, 10));
            chunked.Stop();
            // The chunked body, which has no length, replaces the complete APK saved earlier at
            // the same path with just "hello".
            Assert.Equal("hello", File.ReadAllText(save));
        }

        /// <summary>
        /// Returns as soon as the request is sent. Callers poll isDone or the handler's downloaded
        /// count through Host.RunUntil.
        /// </summary>
        static UnityWebRequest Download(string url, string save)
        {
            var r = UnityWebRequest.Get(url);
            r.downloadHandler = new ContinuableDownloadHandler(r, save);
            r.SendWebRequest();
            return r;
        }

        [Fact]
        public void AnApkOfThatVersionAlreadyDownloadedIsOfferedForInstall()
        {
            HostSettings.Platform = RuntimePlatform.Android;
            // A file already named after the served versioncode 99.0 makes the boot offer install
            // instead of download.
            Write("Persistent/Apk/99.0.apk", "apk");
            Pong("99.0", Server.Url + "game.apk");
            Boot();
            Alert("您已下载最新安装包").R_ConfirmBtn.onClick.Invoke();
            Alert("自动安装失败"); // the install fails at once here: its dialog, opened from the confirm, stays shown
            // After the confirm, the update view is gone, and no GET of the APK was ever sent.
            Assert.Null(UnityEngine.Object.FindObjectOfType<UIClientUpdateView>());
            lock (Server.Requests) Assert.DoesNotContain(Server.Requests, r => r.StartsWith("GET /game.apk"));
        }

        /// <summary>
        /// Boots, waits for the update view, checks it shows the ping's content "C", then presses
        /// update.
        /// </summary>
        void ClickUpdate()
        {
            Boot();
            var update = Shown<UIClientUpdateView>();
            Assert.Equal("C", update.R_ContentTxt.text);
            update.R_UpdateBtn.onClick.Invoke();
        }

        [Theory]
        [InlineData(RuntimePlatform.IPhonePlayer, "新版本已经发布", false)]
        [InlineData(RuntimePlatform.LinuxPlayer, "您的版本过低", true)]
        public void ConfigChangeOrResumeWithANewerVersionSendsToTheStoreOrQuits(RuntimePlatform platform, string dialog, bool resume)
        {
            HostSettings.Platform = platform;
            // This reply carries only versioncode and downloadurl.
            string pong = "{\"versioncode\":\"99.0\",\"downloadurl\":\"https://store/app\"}";
            // With the server stopped, the boot ends at the connect-failed dialog, and the newer
            // version arrives afterwards by another path.
            Server.Stop();
            Boot();
            Alert("连接服务器失败");
            try
            {
                if (resume)
                {
                    // On resume, any AndroidJavaObject call whose arguments contain "update"
                    // answers with the reply JSON, and ApplicationPause(false) makes the client
                    // check it.
                    AndroidJavaObject.Answer = (o, member, args, type) => args.Contains("update") ? pong : null;
                    Host.ApplicationPause(false);
                }
                else // as the SDK tells its receiver (made again here: an earlier test's reset destroyed it)
                    (TelromexConfigEvent.Instance ? TelromexConfigEvent.Instance : new GameObject("TelromexConfig").AddComponent<TelromexConfigEvent>())
                        .OnConfigChanged("{\"module\":\"update\",\"config\":\"" + pong.Replace("\"", "\\\"") + "\"}");
                // The dialog expected depends on the path taken; its confirm must quit in both
                // cases.
                Alert(dialog).R_ConfirmBtn.onClick.Invoke();
            }
            finally { AndroidJavaObject.Answer = null; }
            // Both paths quit. Only the iPhone config-change path must also have opened the store
            // URL from downloadurl.
            Assert.True(Host.QuitRequested);
            Assert.True(resume || Application.LastOpenedURL == "https://store/app");
        }

        [Fact]
        public void RestartFromLuaClearsTheViewsAndRunsEntryAgain()
        {
            Lobby(builtIn: true);
            Start("BLOCKS_SKIP_PING", "1");
            Assert.True(Host.RunUntil(() => Launched, 20));
            var env = LuaMain.I.luaEnv;
            var view = UnityEngine.Object.FindObjectOfType<UIGameEntryView>();
            // The restart is called from Lua, as game scripts would call it.
            env.DoString("CS.Blocks.Lua.LuaManager.ApplicationRestart()");
            // Requiring a different luaEnv makes sure Launched comes from the new run, not the old
            // one.
            Assert.True(Host.RunUntil(() => Launched && LuaMain.I.luaEnv != env, 20));
            // Unity's overloaded == makes a destroyed view equal null, which Assert.Null on the C#
            // reference would not see.
            Assert.True(view == null);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<UIGameEntryView>());
        }

        /// <summary>
        /// "1.9" against "1.10" gives -1, so parts compare as numbers, not text. In this case "1.0"
        /// and "1.0.0" compare equal. The result is negative when the client is older.
        /// </summary>
        [Theory]
        [InlineData("1.0.0", "1.0.1", -1)]
        [InlineData("1.9", "1.10", -1)]
        [InlineData("1.0", "1.0.0", 0)]
        [InlineData("2.0.0", "1.99.9", 1)]
        public void CheckVersionComparesApplicationVersionWithVersioncode(string client, string server, int expected)
        {
            HostSettings.Version = client;
            // Version is cleared in the finally, so later tests see the real application version.
            try
            {
                Telromex.App.Pong.FromJson("{\"versioncode\":\"" + server + "\"}");
                Assert.Equal(expected, Telromex.App.Pong.I.CheckVersion());
                // A reply with no versioncode leaves Pong.I null.
                Telromex.App.Pong.FromJson("{\"title\":\"no version\"}");
                Assert.Null(Telromex.App.Pong.I);
            }
            finally { HostSettings.Version = null; }
        }
    }
}
