// UI effects from the start (Example.Scene.Create and frames): the boot view's fader through UIManager,
// and Lua scripts of the started game driving tweens, an ObjectEjector, a StateImage and a vector line.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Blocks.Audio;
using Blocks.Core;
using Blocks.Lua;
using Blocks.UI;
using UnityEngine;
using UnityEngine.UI;
using XLua;
using Xunit;
using Object = UnityEngine.Object;

namespace Blocks.Tests
{
    public class UIEffectTests : TestHost
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the working directory
        /// from before the switch to Dir, and Dispose can put it back.
        /// </summary>
        readonly string cwd = Directory.GetCurrentDirectory();

        /// <summary>
        /// Each test works inside Dir, so the relative paths given to Write and the files the boot
        /// reads from Assets all resolve there.
        /// </summary>
        public UIEffectTests() { Directory.SetCurrentDirectory(Dir); }

        /// <summary>
        /// Undoes what the constructor and Boot changed, the working directory and both environment
        /// variables, before the base cleanup runs, so the next test starts without them.
        /// </summary>
        public override void Dispose()
        {
            Directory.SetCurrentDirectory(cwd);
            Environment.SetEnvironmentVariable("BLOCKS_SKIP_PING", null);
            Environment.SetEnvironmentVariable("BLOCKS_LUA_LAUNCH_AWAKE", null);
            base.Dispose();
        }

        /// <summary>The start, without the ping; the boot launches LobbyMain of the game folder.</summary>
        void Boot(string lobbyMain = "")
        {
            // An empty table is enough for the global script; the tests only need the boot to
            // reach LobbyMain.
            Write("Assets/LuaScripts/LuaGlobal.lua", "return {}");
            // The appended line runs last, so LAUNCHED becomes true only after the caller's whole
            // chunk ran. The newline keeps it from joining the chunk's final statement.
            Write("Assets/LuaScripts/LobbyMain.lua", lobbyMain + "\nLAUNCHED = true");
            Environment.SetEnvironmentVariable("BLOCKS_SKIP_PING", "1");
            Environment.SetEnvironmentVariable("BLOCKS_LUA_LAUNCH_AWAKE", "false");
            Host.Frame(); // the first frame of the start measures its time from here
            Example.Scene.Create(null);
        }

        /// <summary>The Lua globals once LobbyMain ran.</summary>
        LuaTable Start(string lobbyMain)
        {
            Boot(lobbyMain);
            // The null check comes first and && short-circuits, so Global is never read before the
            // Lua environment exists. Failing within the limit fails the test here instead of in a
            // later lookup.
            Assert.True(Host.RunUntil(() => LuaMain.I.luaEnv != null && LuaMain.I.luaEnv.Global.Get<bool>("LAUNCHED"), 5));
            return LuaMain.I.luaEnv.Global;
        }

        /// <summary>
        /// Every chunk runs in the same environment, so globals from earlier chunks stay visible; T
        /// set at one call is used by the next.
        /// </summary>
        static LuaTable Lua(string chunk) { LuaMain.I.luaEnv.DoString(chunk); return LuaMain.I.luaEnv.Global; }
        /// <summary>
        /// FindObjectsOfType skips inactive objects by default, so pooled, deactivated clones are
        /// not counted here.
        /// </summary>
        static GameObject[] Named(string name) => Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == name).ToArray();

        /// <summary>
        /// The view is created during the frames after Example.Scene.Create, not by the call
        /// itself, so this polls until it exists.
        /// </summary>
        static UIGameEntryView EntryView()
        {
            UIGameEntryView view = null;
            Assert.True(Host.RunUntil(() => (view = Object.FindObjectOfType<UIGameEntryView>()) != null, 5));
            return view;
        }

        [Fact]
        public void BootViewScalesInOnOpenAndOutBeforeItHidesOnClose()
        {
            Boot();
            var view = EntryView().transform;
            // peak keeps the largest scale seen across the frames, because the overshoot has
            // passed by the time the scale settles at one.
            float opened = Time.time, peak = 0;
            Assert.True(view.localScale.x < 0.5f);
            // Both parts must hold: the scale went above one at some frame and now equals exactly
            // one.
            Assert.True(Host.RunUntil(() => (peak = Math.Max(peak, view.localScale.x)) > 1 && view.localScale == Vector3.one, 3));
            Assert.InRange(Time.time - opened, 0.25f, 0.7f); // the clip's 0.3 s, with OutBack's overshoot on the way
            // Closing starts the out clip; the view stays active until the clip finishes, as the
            // next assert checks.
            UIManager.CloseView(view.GetComponent<UIBaseView>());
            Assert.True(view.gameObject.activeSelf);
            float closed = Time.time;
            Assert.True(Host.RunUntil(() => !view.gameObject.activeSelf, 3));
            Assert.InRange(Time.time - closed, 0.15f, 0.6f);
            // The default out clip ends at zero scale; the replaced clip in the next test ends at
            // its originScale instead.
            Assert.Equal(Vector3.zero, view.localScale);
        }

        [Fact]
        public void ClipOfTheSameNameInUISettingReplacesTheFadersClipAndPlaysItsSounds()
        {
            // The clip paths below are relative to Assets/Resources and carry no extension, in the
            // form Resources.Load takes.
            Write("Assets/Resources/Sounds/open.wav", "");
            Write("Assets/Resources/Sounds/close.wav", "");
            var clip = ScriptableObject.CreateInstance<UIScaleFadeClip>();
            clip.clipName = "ViewScale";
            clip.originScale = new Vector3(0.5f, 0.5f, 0.5f);
            clip.inDuration = clip.outDuration = 0.1f;
            clip.inAudio = "Sounds/open";
            clip.outAudio = "Sounds/close";
            // The UISetting exists before Boot, so the view opens with this clip. Its clipName
            // matches the default "ViewScale", which is why it replaces the fader's clip.
            new GameObject("UI").AddComponent<UISetting>().fadeClips = new UIFadeClip[] { clip };
            Boot();
            var view = EntryView();
            // Right after opening the view starts from originScale, 0.5, not from the smaller
            // default start.
            Assert.Equal(0.5f, view.transform.localScale.x, 1);
            // Reads the name of the last AudioSource on AudioManager.I whose LastOneShotClip is
            // set; sources that never played give null and are skipped.
            string Played() => AudioManager.I.GetComponents<AudioSource>().Select(s => s.LastOneShotClip?.name).LastOrDefault(n => n != null);
            Assert.Equal("open", Played());
            UIManager.CloseView(view);
            // The close sound is played when CloseView is called, before the 0.1 s out clip ends.
            Assert.Equal("close", Played());
            Assert.True(Host.RunUntil(() => !view.gameObject.activeSelf, 1));
            // With this clip the view hides at originScale 0.5 rather than zero.
            Assert.Equal(0.5f, view.transform.localScale.x, 3);
        }

        [Fact]
        public void LuaTweensMoveOverTheFramesWithTheirEaseDelayAndCallbacks()
        {
            var g = Start(@"
local G, T, Time = CS.UnityEngine.GameObject, CS.LuaTween, CS.UnityEngine.Time
local t = T.DoMoveTo(G('A'), 10, 0, 0, 0.6)
t:SetEase(1)
t:OnComplete(function() arrived = CS.UnityEngine.GameObject.Find('A').transform.position.x end)
local b = G('B', typeof(CS.UnityEngine.RectTransform))
b:AddComponent(typeof(CS.UnityEngine.UI.Image))
local seq = T.CreateSequence()
seq:Append(T.DoScale(b, 2, 2, 2, 0.2))
seq:Join(T.DoColor(b, 255, 0, 0, 51, 0.2))
seq:AppendInterval(0.1)
seq:AppendCallback(function() called = Time.time end)
seq:Insert(0, T.DoAnchorMoveBy(b, 0, 50, 0, 0.1))
seq:OnComplete(function() seqDone = Time.time end)
local late = T.DoMoveBy(G('C'), 1, 0, 0, 0.1)
late:SetDelay(0.2)
late:OnStart(function() started = Time.time end)
T.DoMoveTo(G('D'), 5, 0, 0, 0.1):Kill()
noFill = T.DoFillAmount(G('E'), 0.5, 0.1) == nil
local h = G('H', typeof(CS.UnityEngine.UI.Slider), typeof(CS.UnityEngine.UI.ScrollRect))
T.DoRotate(h, 0, 90, 0, 0.1) T.DoSliderValue(h, 0.5, 0.1) T.DoScrollHorizontalValue(h, 0.75, 0.1)
t0 = Time.time");
            var a = GameObject.Find("A").transform;
            // Waits until 0.25 s have passed since t0, which the chunk set last, after creating
            // every tween.
            Assert.True(Host.RunUntil(() => Time.time - g.Get<float>("t0") >= 0.25f, 2));
            Assert.InRange(a.position.x, 3f, 9.9f); // linear: 10 * 0.25 / 0.6 or a little more
            // All three callbacks set globals, so waiting on all of them means the move, the
            // sequence and the delayed tween are done.
            Assert.True(Host.RunUntil(() => g.Get<object>("seqDone") != null && g.Get<object>("started") != null && g.Get<object>("arrived") != null, 3));
            float t0 = g.Get<float>("t0");
            Assert.Equal(10f, g.Get<float>("arrived"));
            // started may not come before C's 0.2 s delay.
            Assert.InRange(g.Get<float>("started") - t0, 0.2f, 0.55f);
            // The sequence's first step lasts 0.2 s and the interval adds 0.1, so the callback
            // fires about 0.3 s after t0; the Insert at 0 runs alongside and adds no time.
            Assert.InRange(g.Get<float>("called") - t0, 0.3f, 0.65f);
            Assert.True(g.Get<float>("seqDone") >= g.Get<float>("called"));
            var b = GameObject.Find("B");
            Assert.Equal(new Vector3(2, 2, 2), b.transform.localScale);
            // DoColor took its components on a 0 to 255 scale, so 51 is alpha 0.2. Unity's Color
            // == compares approximately, which Assert.Equal would not.
            Assert.True(new Color(1, 0, 0, 0.2f) == b.GetComponent<Image>().color);
            Assert.Equal(50f, ((RectTransform)b.transform).anchoredPosition.y, 3);
            // D's tween was killed right after creation, so D never left the origin.
            Assert.Equal(Vector3.zero, GameObject.Find("D").transform.position);
            // E has no Image, and DoFillAmount returned nil for it instead of a tween.
            Assert.True(g.Get<bool>("noFill"));
            var h = GameObject.Find("H");
            Assert.Equal(90f, h.transform.eulerAngles.y, 2);
            Assert.Equal((0.5f, 0.75f), (h.GetComponent<Slider>().value, h.GetComponent<ScrollRect>().horizontalNormalizedPosition));
            // PauseAll stops F's tween, so after 0.2 s, twice its duration, F has not moved.
            Lua("T = CS.LuaTween T.DoMoveTo(CS.UnityEngine.GameObject('F'), 5, 0, 0, 0.1) T.PauseAll()");
            Host.Run(0.2);
            Assert.Equal(0f, GameObject.Find("F").transform.position.x);
            // KillAll drops the paused tween, so only the new one moves F. The exact == test means
            // the tween ends on its target value.
            Lua("T.KillAll() T.DoMoveTo(CS.UnityEngine.GameObject.Find('F'), 5, 0, 0, 0.05)");
            Assert.True(Host.RunUntil(() => GameObject.Find("F").transform.position.x == 5, 1));
        }

        [Fact]
        public void EjectorFromLuaKeepsMaxOutReusesItsPoolAndCollectsByDistance()
        {
            var g = Start(@"
local G, V = CS.UnityEngine.GameObject, CS.UnityEngine.Vector3
coin, gem, origin, bag = G('Coin'), G('Gem'), G('Origin'), G('Bag')
coin:SetActive(false) gem:SetActive(false)
bag.transform.position = V(0, 100, 0)
e = CS.Blocks.Core.ObjectEjector()
e.ejectDuration = 0.1
e:Eject(origin, coin, 5, 4, 3)
e:Eject(V(1, 0, 0), gem, 5)
ok, err = pcall(e.Eject, e, origin)");
            var e = g.Get<ObjectEjector>("e");
            // A call with only an origin matches no overload, and the error text comes back
            // through pcall.
            Assert.Contains("invalid arguments to Blocks.Core.ObjectEjector.Eject!", g.Get<string>("err"));
            Host.Run(0.2);
            // The coin call with 4 and 3 left 3 coins active, and the gem call 1 gem.
            Assert.Equal(new[] { 3, 1 }, e.objActives.Select(l => l.Count));
            Assert.All(e.objActives[0], c => Assert.True(c.activeSelf && c.transform.position.magnitude <= 5.001f));
            Lua("e:Collect(bag, 10, 0.1) e:CollectExclude(origin, 10, gem, 0.1)");
            Assert.True(Host.RunUntil(() => e.objPools[0].Count == 3, 1));
            // Collect took every coin, while CollectExclude skipped the gem, so only the gem is
            // still active.
            Assert.Equal(new[] { 0, 1 }, e.objActives.Select(l => l.Count));
            // Collected objects go back to the pool deactivated.
            Assert.All(e.objPools[0], c => Assert.False(c.activeSelf));
            Lua("e:Eject(origin, coin, 5, 2) e:LuaCollectArea(bag, 10, origin, 0.1)");
            // The two active coins plus those left in the pool still make 3, so the eject reused
            // pooled coins and made no new clone.
            Assert.Equal(3, Named("Coin(Clone)").Length + e.objPools[0].Count);
            Assert.True(Host.RunUntil(() => e.objPools[0].Count == 3 && e.objPools[1].Count == 1, 1));
            Lua("e:Eject(origin, coin, 5, 2) e:Eject(origin, gem, 5) e:LuaCollectExculde(origin, 10, coin, 0.1)");
            Assert.True(Host.RunUntil(() => e.objPools[1].Count == 1, 1));
            // Excluding coin collected only the gem; both coins from this eject stay active.
            Assert.Equal(2, e.objActives[0].Count);
            Lua("e:CleanUp()");
            // Object.Destroy takes effect at the end of a frame, so one frame must pass before the
            // clones are gone.
            Host.Frame();
            Assert.Empty(Named("Coin(Clone)").Concat(Named("Gem(Clone)")));
        }

        [Fact]
        public void EjectorWeightsShareAnAmountAndPickByNumber()
        {
            var g = Start(@"
local G, V = CS.UnityEngine.GameObject, CS.UnityEngine.Vector3
coin, gem, origin, bag = G('Coin'), G('Gem'), G('Origin'), G('Bag')
bag.transform.position = V(0, 100, 0)
e = CS.Blocks.Core.ObjectEjector()
e.ejectDuration = 0.05
e.samples = { coin, gem }
e:LuaEjectSetWeights({ 1, 3 })
e:LuaEjectByAmount(origin, bag, 10, 50, -1)");
            var e = g.Get<ObjectEjector>("e");
            Assert.Equal(new[] { 3, 7 }, e.objActives.Select(l => l.Count)); // 2.5 and 7.5: the tie goes to the first
            Host.Run(0.15);
            Assert.All(e.objActives.SelectMany(l => l), c => Assert.Equal(new Vector3(0, 50, 0), c.transform.position));
            // Weights 0 and 1 send everything to the gem sample.
            Lua("e.weights = { 0, 1 } e:LuaEjectByNum(10, 0, 360, origin, 0, 20, 25)");
            // Coins stay at 3, and gems grow from 7 to 25.
            Assert.Equal(new[] { 3, 25 }, e.objActives.Select(l => l.Count));
            Host.Run(0.15);
            // The earlier 7 gems sit at distance 50 from the origin, so 18 gems, the ones this
            // call added, landed at distance 10.
            Assert.Equal(18, e.objActives[1].Count(c => Math.Abs(c.transform.position.magnitude - 10) < 0.01f));
        }

        [Fact]
        public void StateImageSwapsItsSpriteByStateNameFromLua()
        {
            var g = Start(@"
local function sprite() return CS.UnityEngine.Sprite.Create(CS.UnityEngine.Texture2D(2, 2), CS.UnityEngine.Rect(0, 0, 2, 2), CS.UnityEngine.Vector2(0.5, 0.5)) end
on, off = sprite(), sprite()
local go = CS.UnityEngine.GameObject('State')
go:SetActive(false)
si = go:AddComponent(typeof(CS.Blocks.UI.StateImage))
si.states = { { state = 'on', sprite = on }, { state = 'off', sprite = off } }
go:SetActive(true)
first = si.curState
si:TriggerState('off')
si:TriggerState('nosuch')
si:SetColor('#FF000080')
current = si:GetSprite(nil)");
            var image = GameObject.Find("State").GetComponent<Image>();
            // The state reads 'on' right after activation, when the first entry of states was
            // applied.
            Assert.Equal("on", g.Get<string>("first"));
            // An unknown state name left the current state at 'off'.
            Assert.Equal("off", g.Get<StateImage>("si").curState);
            Assert.Same(g.Get<Sprite>("off"), image.sprite);
            Assert.Same(g.Get<Sprite>("off"), g.Get<Sprite>("current"));
            // The alpha byte 80 in hex is 128 out of 255.
            Assert.True(new Color(1, 0, 0, 128 / 255f) == image.color);
        }

        [Fact]
        public void LuaVectorLineDrawsTheGivenPointsOnTheLuaCanvas()
        {
            var g = Start(@"
CS.UnityEngine.GameObject('Canvas', typeof(CS.UnityEngine.RectTransform), typeof(CS.UnityEngine.Canvas))
line = CS.Blocks.Lua.LuaVectorLine.DrawLine2D('Path', 3, 1, { { x = 1, y = 2 }, { x = 3 } })");
            var line = g.Get<Vectrosity.VectorLine>("line");
            // A point without y gets y = 0.
            Assert.Equal(new[] { new Vector2(1, 2), new Vector2(3, 0) }, line.points2);
            Assert.Equal(Vectrosity.LineType.Discrete, line.lineType);
            // The line is parented to the Lua canvas returned by LuaUIManager.GetCanvas, and its
            // pivot sits at the lower left.
            Assert.Same(LuaUIManager.GetCanvas().transform, line.rectTransform.parent);
            Assert.Equal(Vector2.zero, line.rectTransform.pivot);
        }
    }
}
