/*
 * Hosts the game's single xLua environment and ties Unity's lifecycle to it. Launch builds a fresh
 * LuaEnv with a custom loader and the protobuf.c builtin, and requires the LuaGlobal module. It
 * then caches that module's hook functions and finally requires the main file. Update, scene load
 * and unload, pause and focus each forward to their cached hook when it exists. The public helpers
 * all run on luaEnv, so Launch must have run before any of them is called.
 */
using System;
using UnityEngine;
using XLua;
using XLua.LuaDLL;
/// <summary>
/// 游戏的Lua入口。
/// </summary>
namespace Blocks.Lua {
    /// <summary>
    /// Runs Awake and Update after components left at the default order of 0, so those set up
    /// first.
    /// </summary>
    [DefaultExecutionOrder (100)]
    public class LuaMain : MonoBehaviour {
        /// <summary>
        /// Set in Awake; if a second LuaMain wakes, it replaces the first here.
        /// </summary>
        public static LuaMain I;
        /// <summary>
        /// When false, nothing starts in Awake and some other code must call Launch.
        /// </summary>
        public bool launchAwake = false;
        public string mainFileName;

        public LuaEnv luaEnv;
        [NonSerialized]
        public LuaTable luaGlobal;
        [NonSerialized]
        public LuaFunction luaGlobalUpdate;
        [NonSerialized]
        public LuaFunction luaGlobalSceneLoaded;
        [NonSerialized]
        public LuaFunction luaGlobalSceneUnloaded;
        [NonSerialized]
        public LuaFunction luaUnRequireFunc;
        [NonSerialized]
        public LuaFunction luaGlobalApplicationPause;
        [NonSerialized]
        public LuaFunction luaGlobalApplicationFoucus;
        private void Awake () {
            I = this;
            // Keeps this object through Single scene loads, so the environment and the scene hooks
            // survive.
            DontDestroyOnLoad (this);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += SceneUnLoad;
            if (launchAwake) {
                Launch ();
            }
        }
        /// <summary>
        /// An empty or null mainName reuses the stored mainFileName. Example: Launch("Main") and
        /// then Launch() both require 'Main', the second time in a new environment.
        /// </summary>
        public void Launch (string mainName = null) {
            if (!string.IsNullOrEmpty (mainName)) {
                mainFileName = mainName;
            }
            // Functions cached from the old environment belong to it, so they are dropped with it
            // and fetched again below from the new LuaGlobal table.
            if (luaEnv != null) {
                luaEnv.Dispose ();
                luaGlobalUpdate = luaGlobalSceneLoaded = luaGlobalSceneUnloaded = luaUnRequireFunc = luaGlobalApplicationPause = luaGlobalApplicationFoucus = null;
            }
            luaEnv = new LuaEnv ();
            luaEnv.AddLoader (new LuaLoader ());
            luaEnv.AddBuildin ("protobuf.c", XLua.LuaDLL.Lua.LoadProtobufC);
            // The hooks are read from LuaGlobal before the main file runs, so they must exist once
            // LuaGlobal loads; a later reassignment in Lua is not seen here.
            luaGlobal = RequireTable ("LuaGlobal");
            if (luaGlobal == null) {
                Debug.LogError ("Cannot Found LuaGlobal!");
                // Leaves the environment alive with no hooks, so Update does nothing.
                return;
            }
            luaGlobalUpdate = luaGlobal.Get<LuaFunction> ("Update");
            luaGlobalSceneLoaded = luaGlobal.Get<LuaFunction> ("OnSceneLoaded");
            luaGlobalSceneUnloaded = luaGlobal.Get<LuaFunction> ("OnSceneUnloaded");
            luaUnRequireFunc = luaGlobal.Get<LuaFunction> ("UnRequire");
            luaGlobalApplicationPause = luaGlobal.Get<LuaFunction> ("OnApplicationPause");
            luaGlobalApplicationFoucus = luaGlobal.Get<LuaFunction> ("OnApplicationFocus");

            // The name is placed inside a single-quoted Lua string, so it must not contain a
            // single quote.
            luaEnv.DoString (string.Format ("require '{0}'", mainFileName));

            Telromex.Telromex.AttachLuaEnv (luaEnv);
        }

        void Update () {
            if (luaEnv == null || luaGlobalUpdate == null) {
                return;
            }
            // Lets xLua run its per-frame upkeep before the Lua Update gets the frame's delta
            // time.
            luaEnv.Tick ();
            luaGlobalUpdate.Call (Time.deltaTime);
        }
        private void OnDestroy () {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= SceneUnLoad;
            if (luaEnv == null) {
                return;
            }
            luaEnv.Dispose ();
        }
        /// <summary>
        /// LuaUIManager is told of every loaded scene, even when Lua has no OnSceneLoaded hook.
        /// </summary>
        private void SceneLoaded (UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode) {
            Lua.LuaUIManager.SceneLoaded (scene);
            if (luaGlobalSceneLoaded != null) {
                luaGlobalSceneLoaded.Call (scene.name);
            }
        }
        private void SceneUnLoad (UnityEngine.SceneManagement.Scene scene) {
            if (luaGlobalSceneUnloaded != null) {
                luaGlobalSceneUnloaded.Call (scene.name);
            }
        }
        /// <summary>
        /// Gives null when the require yields no value, more than one value, or a value that is not
        /// a table. For example, a module that returns true gives null.
        /// </summary>
        public LuaTable RequireTable (string req) {
            var results = luaEnv.DoString ($"return require '{req}'");
            if (results == null) { return null; }
            if (results.Length != 1) { return null; }
            return results[0] as LuaTable;
        }
        /// <summary>
        /// The metatable's __index is set to the metatable itself, so a key missing from the new
        /// table is looked up on the metatable. Note that this changes the metatable passed in.
        /// </summary>
        public LuaTable NewTable (LuaTable metatable = null) {
            var luatable = luaEnv.NewTable ();
            if (metatable != null) {
                luatable.SetMetaTable (metatable);
                metatable.Set ("__index", metatable);
            }
            return luatable;
        }
        public void Require (string req) {
            luaEnv.DoString ($"require '{req}'");
        }
        /// <summary>
        /// Same single-table rule as RequireTable; any other result of the chunk comes back as
        /// null.
        /// </summary>
        public LuaTable DoString (string content) {
            var results = luaEnv.DoString (content);
            if (results == null) { return null; }
            if (results.Length != 1) { return null; }
            return results[0] as LuaTable;
        }

        /// <summary>
        /// Does nothing when LuaGlobal has no UnRequire function.
        /// </summary>
        public void UnRequire (string moduleName) {
            if (luaUnRequireFunc != null) {
                luaUnRequireFunc.Call (moduleName);
            }
        }
        private void OnApplicationPause (bool pause) {
            if (luaGlobalApplicationPause != null) {
                luaGlobalApplicationPause.Call (pause);
            }
        }
        private void OnApplicationFocus (bool focus) {
            if (luaGlobalApplicationFoucus != null) {
                luaGlobalApplicationFoucus.Call (focus);
            }
        }
    }

}
