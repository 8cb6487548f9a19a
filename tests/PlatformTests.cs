// The platform SDK bridges and utilities in the started game (Example.Scene.Create) on the Android
// platform setting: WeChat, billing, QR code, deep link and the Java bridges from a Lua script, and the
// rules they rest on. Java calls are recorded through AndroidJavaObject.Answer as "Class.member(args)".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Blocks.Lua;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using XLua;
using Xunit;
using ZXing;

namespace Blocks.Tests
{
    /// <summary>
    /// Each test starts with Dir as the working directory and the Android platform setting. Dispose
    /// undoes the process-wide state a test here can change: the Java hook, the keyboard flag, the
    /// variables and the directory.
    /// </summary>
    public class PlatformTests : TestHost
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the directory from
        /// before the change to Dir.
        /// </summary>
        readonly string cwd = Directory.GetCurrentDirectory();
        /// <summary>
        /// Java calls in the order Record saw them, each formatted by J.
        /// </summary>
        readonly List<string> calls = new List<string>();

        public PlatformTests()
        {
            // Relative paths the started game opens, such as Assets/LuaScripts, resolve under the
            // test's directory.
            Directory.SetCurrentDirectory(Dir);
            HostSettings.Platform = RuntimePlatform.Android;
        }

        /// <summary>
        /// Resets the static Java hook, the keyboard flag and the two launch variables Game sets,
        /// and restores the directory before the base cleanup runs.
        /// </summary>
        public override void Dispose()
        {
            AndroidJavaObject.Answer = null;
            TouchScreenKeyboard.visible = false;
            Environment.SetEnvironmentVariable("BLOCKS_LUA_LAUNCH_AWAKE", null);
            Environment.SetEnvironmentVariable("BLOCKS_LUA_MAIN", null);
            Directory.SetCurrentDirectory(cwd);
            base.Dispose();
        }

        /// <summary>Records the Java calls; answer gives the answer by member name (null: the default value).</summary>
        void Record(Func<string, object> answer = null) =>
            AndroidJavaObject.Answer = (target, member, args, type) => { calls.Add(J(target.ClassName, member, args)); return answer?.Invoke(member); };

        /// <summary>
        /// Formats a call the way Record does, so expected and recorded calls compare as strings.
        /// String arrays print as "[a,b]", Java objects as their class name and nulls as "null";
        /// for example, J("P", "m", "inapp", new[] { "gem" }) gives "P.m(inapp, [gem])".
        /// </summary>
        static string J(string cls, string member, params object[] args) => cls + "." + member + "(" + string.Join(", ", args.Select(a =>
            a is string[] s ? "[" + string.Join(",", s) + "]" : a is AndroidJavaObject o ? o.ClassName : a?.ToString() ?? "null")) + ")";

        /// <summary>The game started with this main.lua, after its first frame; R is the script's table of results.</summary>
        LuaTable Game(string main)
        {
            // LuaGlobal returns an empty table, with no Update function like the one the start
            // test gives it, so only main.lua's top-level code acts.
            Write("Assets/LuaScripts/LuaGlobal.lua", "return {}");
            // The script stores its results in the global R, made fresh here ahead of the test's
            // code.
            Write("Assets/LuaScripts/main.lua", "R = {}\n" + main);
            // Together these make the scene load main.lua at launch; Dispose clears both.
            Environment.SetEnvironmentVariable("BLOCKS_LUA_LAUNCH_AWAKE", "true");
            Environment.SetEnvironmentVariable("BLOCKS_LUA_MAIN", "main");
            Example.Scene.Create(null);
            Host.Frame();
            // Reads R from the same Lua environment the script ran in, so later frames and
            // callbacks keep filling this table.
            return LuaMain.I.luaEnv.Global.Get<LuaTable>("R");
        }

        [Fact]
        public void WeChatFromLuaIsNotInstalledAndEachCallbackHearsItFailed()
        {
            // Nothing answers the Java calls here, so every query is false and each callback hears
            // a failure. Logout and the share without a callback only have to run without
            // throwing.
            var r = Game(@"local W = CS.LuaWeChat
R.installed, R.opened, R.shares = W.IsWeChatInstalled(), W.OpenWeChat(), 0
W.Login(function(ok, code) R.login, R.code = ok, code end)
W.Authz(function(ok) R.authz = ok end)
W.Pay('1', 'prepay', 'Sign=WXPay', 'n', '0', 's', function(ok) R.pay = ok end)
W.Share(1, 1, 'shot.png', 't', 'd', function(err) R.shares, R.err = R.shares + 1, err end)
W.Share(0, 0, 'http://127.0.0.1/', 't', 'd', nil)
W.Logout()");
            foreach (var k in new[] { "installed", "opened", "login", "authz", "pay" }) Assert.Equal(false, r.Get<object>(k));
            Assert.Null(r.Get<object>("code"));
            // A share without a callback leaves the last one in place.
            Assert.Equal(2, r.Get<int>("shares"));
            // The one counted share reported -1 to its callback.
            Assert.Equal(-1, r.Get<int>("err"));
        }

        [Fact]
        public void BillingFromLuaAsksThePayClassAndAnswersUnpaidWhatEverTheScriptTries()
        {
            // With no answer function, each recorded call gets the default value.
            Record();
            // The script first tries to replace AndroidJavaObject.Answer from Lua. pcall returning
            // false shows the assignment fails, so the calls below still go through the recorder
            // and get default answers.
            var r = Game(@"local P = CS.TelromexPay
R.set = pcall(function() CS.UnityEngine.AndroidJavaObject.Answer = function() return true end end)
R.ready, R.subs, R.owned, R.history = P.IsReady(), P.IsSubscriptionSupported(), P.QueryInAppPurchases(), P.QuerySubscriptionPurchasesHistory()
R.sku, R.bill, R.consume = P.QueryInAppSkuDetails('gem'), P.StartSubscriptionBilling('vip'), P.ConsumeInApp('gem', 'tok')");
            foreach (var k in new[] { "set", "ready", "subs" }) Assert.Equal(false, r.Get<object>(k));
            // The query results stay null when the Java side answers nothing.
            foreach (var k in new[] { "owned", "history", "sku", "bill", "consume" }) Assert.Null(r.Get<object>(k));
            string pay = TelromexPlugin.AndroidTelromexPayClass();
            // Only the pay class's calls count, in order. Each carries its product type first,
            // "inapp" or "subs", and the SKU query passes its IDs as a string array.
            Assert.Equal(new[] { J(pay, TelromexPlugin.PayIsReadyMethod()), J(pay, TelromexPlugin.PayIsSubscriptionSupportedMethod()),
                J(pay, TelromexPlugin.PayQueryPurchasesMethod(), "inapp"), J(pay, TelromexPlugin.PayQueryPurchasesHistoryMethod(), "subs"),
                J(pay, TelromexPlugin.PayQuerySkuDetailsMethod(), "inapp", new[] { "gem" }), J(pay, TelromexPlugin.PayStartBillingMethod(), "subs", "vip"),
                J(pay, TelromexPlugin.PayConsumeMethod(), "inapp", "gem", "tok") }, calls.Where(c => c.StartsWith(pay)));
        }

        [Fact]
        public void QrCodeOfTheInviteLinkFromLuaIsA256SpriteThatReadsBackAsTheLink()
        {
            // A link ending in one numeric code parameter, the form GetInviteCode reads.
            const string link = "http://127.0.0.1/join?code=123";
            var r = Game(@"local function image(name) return CS.UnityEngine.GameObject(name):AddComponent(typeof(CS.UnityEngine.UI.Image)) end
CS.Zxing.I:ShowQrCode(image('Qr'), '" + link + @"')
CS.Zxing.I:ShowQrCode(image('NoUrl'), nil)
R.code = CS.DeepLink.GetInviteCode('" + link + "')");
            Assert.Equal(123, r.Get<long>("code"));
            // A null link leaves the image without a sprite.
            Assert.Null(GameObject.Find("NoUrl").GetComponent<Image>().sprite);
            var sprite = GameObject.Find("Qr").GetComponent<Image>().sprite;
            // The sprite covers the whole 256x256 texture.
            Assert.Equal(new Rect(0, 0, 256, 256), sprite.rect);
            // Texture rows start at the bottom; the reader wants them from the top.
            var pixels = sprite.texture.GetPixels();
            var gray = new byte[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++) gray[y * 256 + x] = (byte)(pixels[(255 - y) * 256 + x].r * 255);
            // Decoding the gray image must give back the exact link; ?.Text makes a failed decode
            // compare as null.
            Assert.Equal(link, new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(gray, 256, 256, RGBLuminanceSource.BitmapFormat.Gray8))?.Text);
            // A new code destroys the sprite and texture made for the image's last one; a sprite made elsewhere stays.
            var other = GameObject.Find("NoUrl").GetComponent<Image>();
            // This sprite and its texture were made by the test, not by ShowQrCode.
            var theirs = other.sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
            Zxing.I.ShowQrCode(GameObject.Find("Qr").GetComponent<Image>(), link);
            Zxing.I.ShowQrCode(other, link);
            // Destroy takes effect at the end of the frame, so a frame must pass before the
            // objects test as gone.
            Host.Frame();
            // A destroyed engine object converts to false, which is what the tuple checks.
            Assert.Equal((false, false, true, true), ((bool)sprite, (bool)sprite.texture, (bool)theirs, (bool)theirs.texture));
        }

        [Theory]
        [InlineData("http://127.0.0.1/join?id=123")]
        [InlineData("http://127.0.0.1/join?code=12&x=1")]
        [InlineData("http://127.0.0.1/join?code=abc")]
        [InlineData(null)]
        public void InviteCodeIsZeroUnlessTheLinkEndsInOneNumericCode(string url) => Assert.Equal(0u, DeepLink.GetInviteCode(url));

        [Fact]
        public void CaptureScreenFromLuaWritesTheScreenPngToTheCacheAndCallsBack()
        {
            // A nil rect captures the whole screen. The coroutine runs on LuaMain and calls back
            // with the file's path.
            var r = Game("CS.Blocks.Lua.LuaMain.I:StartCoroutine(CS.Zxing.I:CaptureScreen(nil, function(path) R.path = path end))");
            // The capture takes frames, so the host runs them for up to 10 seconds until the path
            // arrives.
            Assert.True(Host.RunUntil(() => r.Get<string>("path") != null, 10));
            Assert.Equal(Path.Combine(Application.temporaryCachePath, "lastss.png"), r.Get<string>("path"));
            // The file has the host screen's full 1080x1920 size.
            Assert.Equal((1080, 1920), PngSize(r.Get<string>("path")));
        }

        [Fact]
        public void CaptureOfARectScalesItByScreenWidthOverReferenceWidthAndNeedsACanvasScaler()
        {
            var owner = new GameObject("Owner").AddComponent<Image>();
            var rect = new GameObject("Shot", typeof(RectTransform)).GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(200, 100);
            string path = null;
            owner.StartCoroutine(Zxing.I.CaptureScreen(rect, p => path = p));
            // With no CanvasScaler in the scene, no path arrives within 0.1 seconds.
            Host.Run(0.1);
            Assert.Null(path);
            // The scale is screen width over reference width, 1080 / 720 = 1.5, so the 200x100
            // rect becomes 300x150.
            new GameObject("Canvas").AddComponent<CanvasScaler>().referenceResolution = new Vector2(720, 1280);
            owner.StartCoroutine(Zxing.I.CaptureScreen(rect, p => path = p));
            Assert.True(Host.RunUntil(() => path != null, 10));
            Assert.Equal((300, 150), PngSize(path));
        }

        /// <summary>
        /// Reads width and height from a PNG's header chunk. After the 8-byte signature, the 4-byte
        /// length and the 4-byte type, width sits at byte 16 and height at byte 20, each
        /// big-endian.
        /// </summary>
        static (int, int) PngSize(string path)
        {
            var b = File.ReadAllBytes(path);
            int At(int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
            return (At(16), At(20));
        }

        [Fact]
        public void KeyboardFixAndToastsFromLuaReachTheirJavaClassesWithTheActivity()
        {
            // Only currentActivity gets an answer, an object whose class name is "activity", so
            // calls that pass the activity show it by that name.
            Record(m => m == "currentActivity" ? new AndroidJavaObject("activity") : null);
            Game(@"CS.AndroidBug5497Workaround.Fix('Canvas', 'OnResize')
CS.AndroidTools.I:ShowShortToast('short')
CS.AndroidTools.I:ShowLongToast('long')");
            const string tools = "com.utility.nativetools.Main";
            // The keyboard fix is a class named under the app identifier. It gets the activity,
            // the canvas name and the resize method.
            Assert.Contains(J(Application.identifier + ".AndroidBug5497Workaround", "assistActivity", "activity", "Canvas", "OnResize"), calls);
            // Init gives the tools class its receiver and method before the toasts. The short
            // toast passes 1 and the long one 0.
            Assert.Equal(new[] { J(tools, "Init", "AndroidTools", "OnReceive"), J(tools, "Toast", "activity", "short", 1), J(tools, "Toast", "activity", "long", 0) },
                calls.Where(c => c.StartsWith(tools)));
        }

        [Fact]
        public void BridgeCallsCarryThePluginsNamesWithArgumentsAsJsonAndGetChannelReadsTheUserInfo()
        {
            // The user info is read once a process; this test is a fresh start.
            typeof(TelromexAnalytics).GetField("sUserInfo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Answers by member name: the cached check gets 2, which Cached reports as true, and
            // Show returns the text "shown". The user info is a JSON object with a channel.
            Record(m => m == TelromexPlugin.msaacc() ? 2 : m == TelromexPlugin.msaas() ? "shown"
                : m == TelromexPlugin.msagui() ? "{\"uid\":7,\"channel\":\"google\"}" : (object)null);
            Assert.True(TelromexAd.Cached("p"));
            Assert.Equal("shown", TelromexAd.Show("p", "sp", "cb"));
            TelromexAd.ShowBanner("p", null, null);
            TelromexAnalytics.OnEvent("a", "l", 3);
            TelromexAnalytics.OnEvent("b", (string)null);
            // The second GetChannel reuses the user info, so the recorded calls hold only one
            // user-info read.
            Assert.Equal("google", TelromexAnalytics.GetChannel());
            Assert.Equal("google", TelromexAnalytics.GetChannel());
            string ad = TelromexPlugin.msaa(), an = TelromexPlugin.msa();
            // Arguments go as JSON. The show placement becomes {"show_placement_id":"sp"}, a
            // banner with nulls sends "{}", and OnEvent packs label and count but passes null when
            // the label is null.
            Assert.Equal(new[] { J(ad, TelromexPlugin.msaacc(), "p"), J(ad, TelromexPlugin.msaas(), "p", "{\"show_placement_id\":\"sp\"}", null, null, "cb"),
                J(ad, TelromexPlugin.msaasb(), "p", "{}"), J(an, TelromexPlugin.msaoe(), "a", "{\"label\":\"l\",\"count\":3}"),
                J(an, TelromexPlugin.msaoe(), "b", null), J(an, TelromexPlugin.msagui()) }, calls);
        }

        [Fact]
        public void SdkMessagesToTheReceiversRaiseTheBridgesEventsAndAdOnesReachLua()
        {
            Record();
            // Lua defines handlers for OnFailed and OnLoad, but only the failed one is reached, as
            // the asserts below show.
            Game("function TelromexAdEventOnFailed(s, p, c, code) R.failed = s .. p .. c .. code end\nfunction TelromexAdEventOnLoad() R.load = true end");
            var heard = new List<string>();
            Action<string, string, string> load = (s, p, c) => heard.Add("load " + s + p + c);
            Action<string, string, string, int> failed = (s, p, c, code) => heard.Add("failed " + code);
            Action network = () => heard.Add("network");
            Action<int, string, string, string> note = (id, t, sub, cb) => heard.Add("note " + id + t + sub + cb);
            Action<string, string> config = (m, c) => heard.Add("config " + m + c);
            Action<string, TelromexPayEvent.PurchaseEvent> bought = (id, e) =>
                heard.Add("bought " + id + e.purchases[0].productId + e.purchases[0].purchaseTime);
            // These events are static, so the finally block removes every handler to keep them
            // from hearing other tests.
            TelromexAdEvent.OnLoadEvent += load; TelromexAdEvent.OnFailedEvent += failed; TelromexAdEvent.OnNetworkEvent += network;
            TelromexNotificationEvent.OnLocalNotificationReceivedEvent += note; TelromexConfigEvent.OnConfigChangedEvent += config;
            TelromexPayEvent.OnPurchasesUpdatedEvent += bought;
            try
            {
                const string adJson = "{\"session\":\"s\",\"placement\":\"p\",\"callback\":\"c\",\"code\":3}",
                    noteJson = "{\"notification_id\":4,\"title\":\"t\",\"sub_title\":\"u\",\"callback\":\"c\"}";
                // Receiver finds the object Init made or makes one. SendMessage then hands the
                // JSON string to the receiver's method of that name.
                Receiver<TelromexAdEvent>("TelromexAd").SendMessage("OnLoad", adJson);
                Receiver<TelromexAdEvent>("TelromexAd").SendMessage("OnFailed", adJson);
                Receiver<TelromexAdEvent>("TelromexAd").SendMessage("OnNetwork", "{}");
                Receiver<TelromexNotificationEvent>("TelromexNotification").SendMessage("OnLocalNotificationReceived", noteJson);
                Receiver<TelromexConfigEvent>("TelromexConfig").SendMessage("OnConfigChanged", "{\"module\":\"m\",\"config\":\"{}\"}");
                Receiver<TelromexPayEvent>("TelromexPay").SendMessage("OnPurchasesUpdated",
                    "{\"sessionId\":\"x\",\"responseCode\":0,\"purchases\":[{\"productId\":\"gem\",\"purchaseTime\":1700000000000}]}");
                // Each message raised its event once, in sending order, with fields parsed from
                // the JSON; purchaseTime survives as a whole number.
                Assert.Equal(new[] { "load spc", "failed 3", "network", "note 4tuc", "config m{}", "bought xgem1700000000000" }, heard);
                var r = LuaMain.I.luaEnv.Global.Get<LuaTable>("R");
                Assert.Equal("spc3", r.Get<string>("failed"));
                Assert.Null(r.Get<object>("load"));
                // Two messages also call back into Java. The network event reaches the ad class
                // with "network" and null, and the notification's JSON goes to the notification
                // class unchanged.
                Assert.Equal(new[] { J(TelromexPlugin.msaa(), TelromexPlugin.msaapc(), "network", null),
                    J(TelromexPlugin.AndroidTelromexNotificationClass(), TelromexPlugin.NotificationOnLocalNotificationReceivedMethod(), noteJson) },
                    calls.Where(c => c.Contains(TelromexPlugin.msaapc()) || c.Contains(TelromexPlugin.NotificationOnLocalNotificationReceivedMethod())));
            }
            finally
            {
                TelromexAdEvent.OnLoadEvent -= load; TelromexAdEvent.OnFailedEvent -= failed; TelromexAdEvent.OnNetworkEvent -= network;
                TelromexNotificationEvent.OnLocalNotificationReceivedEvent -= note; TelromexConfigEvent.OnConfigChangedEvent -= config;
                TelromexPayEvent.OnPurchasesUpdatedEvent -= bought;
            }
        }

        [Fact]
        public void UnansweredTheSdkAndTheDeviceGiveLuaTheChannelTheKeyboardHeightAndAPauseWithoutExceptions()
        {
            // Clears the user info that is read once a process, so GetChannel asks the unanswered
            // SDK again.
            typeof(TelromexAnalytics).GetField("sUserInfo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var log = CaptureLog();
            // GetChannel runs under pcall, so an exception would show as ok being false. The
            // keyboard component sits under a canvas that has a CanvasScaler.
            var r = Game(@"R.ok, R.heights = pcall(function() R.channel = CS.TelromexAnalytics.GetChannel() end), {}
local canvas = CS.UnityEngine.GameObject('Canvas', typeof(CS.UnityEngine.RectTransform), typeof(CS.UnityEngine.UI.CanvasScaler))
local input = CS.UnityEngine.GameObject('Input', typeof(CS.UnityEngine.RectTransform))
input.transform:SetParent(canvas.transform)
input:AddComponent(typeof(CS.Blocks.UI.AdaptiveMobileKeyboard)).OnKeyboardHeightChanged = function(h) R.heights[#R.heights + 1] = h end");
            // The user opens an 800-pixel keyboard on the 1080x1920 screen (the canvas's size), then closes it.
            TouchScreenKeyboard.area = new Rect(0, 1120, 1080, 800);
            // Showing and then hiding the keyboard, one frame each, should report 800 and then 0.
            TouchScreenKeyboard.visible = true;
            Host.Frame();
            TouchScreenKeyboard.visible = false;
            Host.Frame();
            // Pause and resume run through the host with no Java answers; the log check below
            // shows they raise nothing.
            Host.ApplicationPause(true);
            Host.ApplicationPause(false);
            // With nothing answered, GetChannel returns nil without throwing.
            Assert.Equal(new object[] { true, null }, new[] { r.Get<object>("ok"), r.Get<object>("channel") });
            var heights = r.Get<LuaTable>("heights");
            Assert.Equal(new[] { 800.0, 0.0 }, Enumerable.Range(1, heights.Length).Select(i => heights.Get<int, double>(i)));
            Assert.DoesNotContain("[Exception]", log.ToString());
        }

        [Fact]
        public void OnIPhoneTheKeyboardHeightIsItsAreaWithoutJavaCalls()
        {
            // On this platform the height comes from TouchScreenKeyboard.area alone, so the
            // recorder must stay empty.
            HostSettings.Platform = RuntimePlatform.IPhonePlayer;
            Record();
            var log = CaptureLog();
            var input = new GameObject("Input", typeof(RectTransform));
            input.transform.SetParent(new GameObject("Canvas", typeof(RectTransform), typeof(CanvasScaler)).transform);
            var heights = new List<float>();
            input.AddComponent<Blocks.UI.AdaptiveMobileKeyboard>().OnKeyboardHeightChanged = h => heights.Add(h);
            TouchScreenKeyboard.area = new Rect(0, 1120, 1080, 800);
            TouchScreenKeyboard.visible = true;
            Host.Frame();
            Assert.Equal(new[] { 800f }, heights);
            Assert.Empty(calls);
            Assert.DoesNotContain("[Exception]", log.ToString());
        }

        /// <summary>The receiver Telromex.Init made, when the bridge's first use in this process fell in this test; else one made the same way.</summary>
        static GameObject Receiver<T>(string name) => GameObject.Find(name) ?? new GameObject(name, typeof(T));

        [Fact]
        public void AwaitingAWebRequestGetsTheServersTextOnTheMainThreadAndADoneOneAtOnce()
        {
            Write("site/hello.txt", "hello");
            using var server = new Stubs.AssetServer(Path.Combine(Dir, "site"));
            server.Start();
            // SendWebRequest returns the operation at once, before the response arrives.
            var op = UnityWebRequest.Get(server.Url + "hello.txt").SendWebRequest();
            // The code after await must run on the main thread, as Text's second value records.
            var text = Text(op);
            Assert.True(Host.RunUntil(() => text.IsCompleted, 10));
            Assert.Equal(("hello", true), text.Result);
            // Awaiting an operation that is already done completes synchronously.
            Assert.True(Text(op).IsCompleted);
        }

        [Fact]
        public void AnAwaiterWhoseRequestEndsBeforeItIsAskedGoesOnWithoutAContinuation()
        {
            var log = CaptureLog();
            // A refused request ends on the network thread; await asks IsCompleted after that and gives no continuation.
            var op = UnityWebRequest.Get("http://127.0.0.1:" + FreePort() + "/").SendWebRequest();
            // The awaiter is taken before the request ends. The test then waits on the request
            // itself rather than on host frames.
            var awaiter = op.GetAwaiter();
            Assert.True(System.Threading.SpinWait.SpinUntil(() => op.isDone, 10000));
            Assert.True(awaiter.IsCompleted);
            // With no continuation registered, a frame must not call a null one; the log check
            // covers that.
            Host.Frame();
            Assert.DoesNotContain("NullReferenceException", log.ToString());
        }

        /// <summary>
        /// Returns the downloaded text and whether the code after await ran on the main thread.
        /// </summary>
        static async Task<(string, bool)> Text(UnityWebRequestAsyncOperation op)
        {
            await op;
            return (op.webRequest.downloadHandler.text, Host.IsMainThread);
        }

        [Fact]
        public void ReporterGuiDrawsThroughTheReporterEachFrameAndTheServerAddressStaysIpv4()
        {
            // ReporterGUI draws through the Reporter, so one frame gives one draw.
            var go = new GameObject("Reporter", typeof(Reporter), typeof(ReporterGUI));
            Host.Frame();
            Assert.Equal(1, go.GetComponent<Reporter>().DrawCount);
            // An IPv4 literal comes back unchanged with the InterNetwork family.
            NetWorkSupport.getIPType("127.0.0.1", "11100", out string ip, out AddressFamily family);
            Assert.Equal(("127.0.0.1", AddressFamily.InterNetwork), (ip, family));
        }
    }
}
