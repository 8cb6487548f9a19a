// The Lua runtime from the start: LuaMain on the root object made by Example.Scene.Create, Lua
// scripts in the test's game folder, frames run.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Blocks.Lua;
using UnityEngine;
using UnityEngine.UI;
using XLua;
using Xunit;

namespace Blocks.Tests
{
    /// <summary>
    /// Each test runs with the current directory switched to Dir and the log captured, so the
    /// relative script paths the runtime searches resolve inside the test's folder and logged
    /// errors can be asserted.
    /// </summary>
    public class LuaMainTests : TestHost
    {
        /// <summary>
        /// A LuaGlobal module whose hooks leave traces: Update counts calls and keeps the last dt,
        /// OnSceneLoaded keeps the scene name, and the tests read these fields back.
        /// </summary>
        const string Global = @"local G = { frames = 0 }
function G.Update(dt) G.frames = G.frames + 1; G.dt = dt end
function G.OnSceneLoaded(name) G.scene = name end
return G";
        /// <summary>
        /// The field initializer runs before the constructor changes directory, so this holds the
        /// original directory for Dispose to restore.
        /// </summary>
        readonly string cwd = Directory.GetCurrentDirectory();
        readonly StringWriter log;

        public LuaMainTests()
        {
            Directory.SetCurrentDirectory(Dir);
            log = CaptureLog();
        }

        public override void Dispose()
        {
            // Restoring the directory and clearing both variables keeps a later test from
            // launching this test's main module; clearing Answer removes the Android stub set by
            // the keyboard test.
            Directory.SetCurrentDirectory(cwd);
            Environment.SetEnvironmentVariable("BLOCKS_LUA_MAIN", null);
            Environment.SetEnvironmentVariable("BLOCKS_LUA_LAUNCH_AWAKE", null);
            AndroidJavaObject.Answer = null;
            base.Dispose();
        }

        LuaMain Start(string main)
        {
            // Both variables must be set before Example.Scene.Create, because creating the scene
            // is what brings up LuaMain.I and makes it launch the named main module.
            Environment.SetEnvironmentVariable("BLOCKS_LUA_MAIN", main);
            Environment.SetEnvironmentVariable("BLOCKS_LUA_LAUNCH_AWAKE", "true");
            Example.Scene.Create(null);
            return LuaMain.I;
        }

        [Fact]
        public void LaunchRunsMainThroughCSAndCallsTheLuaGlobalHooks()
        {
            Write("Assets/Game/LuaScripts/LuaGlobal.lua", Global);
            Write("Assets/Game/LuaScripts/main.lua", @"
local go = CS.UnityEngine.GameObject('FromLua')
local button = go:AddComponent(typeof(CS.UnityEngine.UI.Button))
button.onClick:AddListener(function() require('LuaGlobal').clicked = CS.UnityEngine.Time.frameCount end)
CS.UnityEngine.SceneManagement.SceneManager.LoadScene('Second')");
            var g = Start("main").luaGlobal;
            // The Lua listener runs synchronously inside Invoke, so it records the current frame
            // count.
            GameObject.Find("FromLua").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(Time.frameCount, g.Get<int>("clicked"));
            // After three frames Update must have run exactly three times, and LoadScene from
            // main.lua must have reached OnSceneLoaded with "Second".
            for (int i = 0; i < 3; i++) Host.Frame();
            Assert.Equal(3, g.Get<int>("frames"));
            Assert.Equal(Time.deltaTime, g.Get<float>("dt"));
            Assert.Equal("Second", g.Get<string>("scene"));
        }

        /// <summary>
        /// Case one: the missing main module is logged, yet LuaGlobal still loads and its Update
        /// runs once, so FRAMES is 1. Case two: LuaGlobal returns a number instead of a table, so
        /// no Update runs and the unset FRAMES reads as 0. In neither case does main.lua print.
        /// </summary>
        [Theory]
        [InlineData("nosuch", "return { Update = function() FRAMES = (FRAMES or 0) + 1 end }", "module 'nosuch' not found", 1)]
        [InlineData("main", "return 1", "Cannot Found LuaGlobal!", 0)]
        public void LaunchErrorsAreLogged(string main, string global, string logged, int frames)
        {
            Write("Assets/LuaScripts/LuaGlobal.lua", global);
            Write("Assets/LuaScripts/main.lua", "print('main ran')");
            var lua = Start(main);
            Host.Frame();
            Assert.Contains(logged, log.ToString());
            Assert.Equal(frames, lua.luaEnv.Global.Get<int>("FRAMES"));
            Assert.DoesNotContain("main ran", log.ToString());
        }

        [Fact]
        public void ALaunchWhoseLuaGlobalFailsKeepsNoHookOfTheOldEnvironment()
        {
            Write("Assets/LuaScripts/LuaGlobal.lua", Global);
            Write("Assets/LuaScripts/main.lua", "");
            var lua = Start("main");
            Host.Frame();
            // Relaunching with a LuaGlobal that returns a number must drop the earlier hooks: the
            // scene load and frames that follow must not reach the old environment, so no
            // "disposed" message appears in the log.
            Write("Assets/LuaScripts/LuaGlobal.lua", "return 1");
            lua.Launch();
            UnityEngine.SceneManagement.SceneManager.LoadScene("Second");
            Host.Frame();
            Host.Frame();
            Assert.Contains("Cannot Found LuaGlobal!", log.ToString());
            Assert.DoesNotContain("disposed", log.ToString());
        }

        [Fact]
        public void RequireAsksLuaLoaderThenLaterLoadersThenLuasOwnSearchers()
        {
            Write("Assets/LuaScripts/LuaGlobal.lua", "return {}");
            Write("Assets/LuaScripts/main.lua", "");
            // Every name exists in more than one place so precedence shows: ui.view is in a
            // LuaScripts folder and in the current directory, and own is in the current directory
            // and in the added loader.
            Write("Assets/A/LuaScripts/ui/view.lua", "return 'scripts'");
            Write("ui/view.lua", "return 'cwd'");
            Write("own.lua", "return 'cwd'");
            Write("cwdonly.lua", "return 'cwd'");
            var env = Start("main").luaEnv;
            // Added after launch, this loader comes after LuaMain's own loaders. It answers
            // ui.view and own and returns null for anything else, which passes the name on to
            // Lua's searchers.
            env.AddLoader((ref string path) => path == "ui.view" || path == "own" ? Encoding.UTF8.GetBytes("return 'added'") : null);
            // The results are expected as "scripts" (LuaScripts wins over the added loader),
            // "added" (the loader wins over the current directory) and "cwd" (only Lua's searchers
            // find it). pcall returns false and a message, and select(2, ...) keeps only the
            // message.
            var r = env.DoString("return require 'ui.view', require 'own', require 'cwdonly', select(2, pcall(require, 'protobuf.c'))");
            Assert.Equal(new object[] { "scripts", "added", "cwd" }, r.Take(3));
            Assert.Contains("protobuf.c is not available", (string)r[3]);
        }

        [Fact]
        public void KeyboardWrapMembersAndHeightCallbackInLua()
        {
            HostSettings.Platform = RuntimePlatform.Android;
            // The stub answers the member "height" with 1120, answers any call expecting an
            // AndroidJavaObject with a new one named after the member, and otherwise answers null.
            AndroidJavaObject.Answer = (target, member, args, type) => member == "height" ? 1120 : type == typeof(AndroidJavaObject) ? new AndroidJavaObject(member) : null;
            Write("Assets/LuaScripts/LuaGlobal.lua", "return {}");
            Write("Assets/LuaScripts/main.lua", @"
local canvas = CS.UnityEngine.GameObject('Canvas', typeof(CS.UnityEngine.RectTransform), typeof(CS.UnityEngine.Canvas), typeof(CS.UnityEngine.UI.CanvasScaler))
local go = CS.UnityEngine.GameObject('Keyboard', typeof(CS.UnityEngine.RectTransform))
go.transform:SetParent(canvas.transform, false)
local kb = go:AddComponent(typeof(CS.Blocks.UI.AdaptiveMobileKeyboard))
kb.HideInput = true
heights = {}
kb:SetKeyboardHeightChangedFunc(function(h) heights[#heights + 1] = h end)
pixels = kb:GetAndroidKeyboardHeight()
ok, err = pcall(CS.Blocks.UI.AdaptiveMobileKeyboard, 1)");
            var env = Start("main").luaEnv;
            Host.Frame();
            TouchScreenKeyboard.visible = true;
            Host.Frame();
            Host.Frame();
            TouchScreenKeyboard.visible = false;
            Host.Frame();
            Assert.True(TouchScreenKeyboard.hideInput);
            Assert.Equal(800, env.Global.Get<int>("pixels"));
            var heights = env.Global.Get<LuaTable>("heights");
            // Exactly two heights are recorded even though the keyboard stays visible for two
            // frames, so the callback fires on a change of height and not on every frame.
            Assert.Equal(new[] { 800f, 0f }, Enumerable.Range(1, heights.Length).Select(i => heights.Get<int, float>(i)));
            Assert.Contains("invalid arguments to Blocks.UI.AdaptiveMobileKeyboard constructor!", env.Global.Get<string>("err"));
        }
    }
}
