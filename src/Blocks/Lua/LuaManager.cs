/*
 * Gives Lua a static set of C# services: scene loading, asset entity checks, repair and loading,
 * platform queries, a native dialog, and UI views and widgets. Views and widgets are loaded by
 * name through UILoader and instantiated inactive at the origin. They are kept in two name-keyed
 * pools. A pooled view is itself shown and reused, while a pooled widget only acts as a template
 * that Caching.Get copies for each use. The static constructor hooks scene unloads so that both
 * pools are emptied, and their objects destroyed or cleaned, on every unload. Most loads also log
 * how many timestamp units the call took.
 */
using System.Collections.Generic;
using UnityEngine;
using XLua;
using Blocks.Lua;
using Blocks.Core;
using Blocks.UI;
using UnityEngine.SceneManagement;
using IO = System.IO;
using PaperPlaneTools;
namespace Blocks.Lua {

    [LuaCallCSharp (GenFlag.No)]
    public static class LuaManager {
        /// <summary>
        /// Maps a view name to its one pooled LuaScript, which OpenView shows directly.
        /// </summary>
        private static Dictionary<string, LuaScript> viewPool;
        /// <summary>
        /// Maps a widget name to an inactive template LuaScript that is never shown itself.
        /// </summary>
        private static Dictionary<string, LuaScript> widgetPool;
        /// <summary>
        /// Runs on the first use of LuaManager, so the unload cleanup is only in place from then
        /// on.
        /// </summary>
        static LuaManager () {
            viewPool = new Dictionary<string, LuaScript> ();
            widgetPool = new Dictionary<string, LuaScript> ();
            SceneManager.sceneUnloaded += OnSceneUnLoaded;
        }

        /// <summary>
        /// Any scene unload, including an additive one, empties both pools and destroys what they
        /// hold.
        /// </summary>
        private static void OnSceneUnLoaded (Scene scene) {
            CleanUp ();
        }

        /// <summary>
        /// Always returns true.
        /// </summary>
        static public bool AppleReview () {
            return true;
        }

        static public void ApplicationRestart () {
            GameManager.I.Restart ();
        }

        /// <summary>
        /// A loadMode of 0 means Single; any other value means Additive. Unity finishes LoadScene
        /// on the next frame, so the elapsed time logged here only covers the request.
        /// </summary>
        static public void LoadScene (string sceneName, int loadMode = 0) {
            if (string.IsNullOrEmpty (sceneName)) { return; }

            long costTimeStamp = GameUtils.GetTimeStamp ();

            SceneManager.LoadScene (sceneName, loadMode == 0 ? LoadSceneMode.Single : LoadSceneMode.Additive);

            long elapsed = GameUtils.GetTimeStamp () - costTimeStamp;

            Debug.Log ("Load Scene:" + sceneName + " Cost :" + elapsed);

        }

        static public void UnloadSceneAsync (string sceneName) {
            if (string.IsNullOrEmpty (sceneName)) { return; }

            long costTimeStamp = GameUtils.GetTimeStamp ();

            // The call returns at once, so the logged time covers only starting the unload. When
            // the unload finishes, it also empties both pools through OnSceneUnLoaded.
            SceneManager.UnloadSceneAsync (sceneName);

            long elapsed = GameUtils.GetTimeStamp () - costTimeStamp;

            Debug.Log ("UnLoad Scene:" + sceneName + " Cost :" + elapsed);

        }

        static public string Platform () {
            return Application.platform.ToString ();
        }

        static public void OpenSystemFile (string uriPath) {
            var uri = new System.Uri (uriPath);
            Application.OpenURL (uri.AbsoluteUri);
        }

        /// <summary>
        /// Returns the status enum as an int for Lua.
        /// </summary>
        static public int AssetEntityStatus (string entityName) {
            return (int) AssetsChecker.I.CheckAssetEntityUpdate (entityName);
        }

        /// <summary>
        /// The listener is whatever IAssetsCheckListener component the given object carries.
        /// </summary>
        static public void CheckAssetEntity (string entityName, GameObject gameObject) {
            var listener = gameObject.GetComponent<IAssetsCheckListener> ();
            AssetsChecker.I.CheckAssetEntity (entityName, listener);
        }

        static public void UnRegisterEntityCheckListener (string entityName, GameObject gameObject) {
            var listener = gameObject.GetComponent<IAssetsCheckListener> ();
            AssetsChecker.I.UnRegisterCheckListener (entityName, listener);
        }

        static public void RepairAssetsEntity (string entityName, GameObject gameObject, LuaFunction callback) {
            var listener = gameObject.GetComponent<IAssetsCheckListener> ();
            // Clears every downloaded asset, then checks the entity again with the listener.
            AssetsChecker.I.RepairAll ();
            AssetsChecker.I.CheckAssetEntity (entityName, listener);
            if (callback != null) {
                callback.Call ();
            }
        }

        static public void RepairAllAssets () {
            AssetsChecker.I.RepairAll ();
        }

        static public void RepairDisactiveAssets () {
            AssetsRepairer.RepairDisactive ();
        }
        /// <summary>
        /// The int is cast straight to Unity's ScreenOrientation enum, so Lua must pass that enum's
        /// numeric values.
        /// </summary>
        static public void SetScreenOrientation (int ori) {
            Screen.orientation = (ScreenOrientation) ori;
        }

        /// <summary>
        /// Blocks until AssetsLoader finishes, then logs the time it took.
        /// </summary>
        static public void LoadAssetEntity (string entityName, bool keep = false, bool preloadAll = false) {

            long costTimeStamp = GameUtils.GetTimeStamp ();

            AssetsLoader.I.LoadEntity (entityName, keep, preloadAll);

            long elapsed = GameUtils.GetTimeStamp () - costTimeStamp;

            Debug.Log ("Load AssetEntity :" + entityName + " Cost :" + elapsed);

        }
        /// <summary>
        /// The callback gets every (isDone, progress) report from AssetsLoader, so it must not be
        /// null. Time and frame counts are logged only once, on the report where isDone is true.
        /// </summary>
        static public void LoadAssetEntityAsync (string entityName, LuaFunction callback, bool keep = false, bool preloadAll = false) {

            long costTimeStamp = GameUtils.GetTimeStamp ();
            int frame = Time.frameCount;

            AssetsLoader.I.LoadEntityAsync (entityName, (isDone, progress) => {
                callback.Call (isDone, progress);
                if (isDone) {
                    long elapsed = GameUtils.GetTimeStamp () - costTimeStamp;
                    int frames = Time.frameCount - frame;
                    Debug.Log ("Load AssetEntity Async:" + entityName + " Cost:" + elapsed + " Use Frame:" + frames);
                }
            }, keep, preloadAll);
        }

        /// <summary>
        /// A pool hit returns the existing view. A miss with createIfNotFound false returns null.
        /// Otherwise the prefab is instantiated inactive, bound with no template through
        /// Instance(null), created, and pooled under viewName. Null is returned if UILoader finds
        /// no prefab.
        /// </summary>
        static private LuaScript FindView (string viewName, bool createIfNotFound = true) {
            LuaScript value = null;
            if (viewPool.TryGetValue (viewName, out value)) {
                return value;
            }
            if (createIfNotFound) {
                var viewPre = UILoader.Load (viewName);
                if (viewPre == null) {
                    Debug.LogWarning ("Not find view named:" + viewName);
                    return null;
                }
                var instance = GameObject.Instantiate (viewPre, Vector3.zero, Quaternion.identity) as GameObject;
                instance.name = viewName;
                instance.transform.localScale = Vector3.one;
                instance.transform.localPosition = new Vector3 (0, 0, 0);
                instance.gameObject.SetActive (false);
                value = instance.GetComponent<LuaScript> ();
                value.Instance (null);
                value.OnCreate ();
                viewPool.Add (viewName, value);
            }
            return value;
        }

        /// <summary>
        /// Unlike FindView, this never calls Instance or OnCreate, because a pooled widget only
        /// serves as a copy template for InstanceWidget.
        /// </summary>
        static private LuaScript FindWidget (string widgetName) {
            LuaScript value = null;
            if (widgetPool.TryGetValue (widgetName, out value)) {
                return value;
            }
            var widgetPre = UILoader.Load (widgetName);
            if (widgetPre == null) {
                Debug.LogWarning ("Not find widget named:" + widgetName);
                return null;
            }
            var instance = GameObject.Instantiate (widgetPre, Vector3.zero, Quaternion.identity) as GameObject;
            instance.name = widgetName;
            instance.transform.localScale = Vector3.one;
            instance.transform.localPosition = new Vector3 (0, 0, 0);
            instance.gameObject.SetActive (false);
            value = instance.GetComponent<LuaScript> ();
            widgetPool.Add (widgetName, value);
            return value;
        }

        static public LuaTable OpenView (string viewName) {
            // FindView returns null for an unknown name, and so does this call then.
            var view = FindView (viewName);
            if (view == null) { return null; }
            view.gameObject.SetActive (true);
            // Moving the view to the end of its siblings draws it above them in UI order.
            view.transform.SetAsLastSibling ();
            return view.GetScriptTable ();
        }

        /// <summary>
        /// Works on the given view without looking at or changing the pool.
        /// </summary>
        static public LuaTable OpenView (LuaScript view) {

            view.gameObject.SetActive (true);
            view.transform.SetAsLastSibling ();
            return view.GetScriptTable ();
        }

        /// <summary>
        /// With createIfNotFound true, a missing view is also shown through OpenView, not only
        /// created.
        /// </summary>
        static public LuaTable GetView (string viewName, bool createIfNotFound) {
            var view = FindView (viewName, false);
            if (view != null) {
                return view.GetScriptTable ();
            }
            if (createIfNotFound) {
                return OpenView (viewName);
            }
            return null;

        }
        /// <summary>
        /// A miss still creates and pools the template view first, through FindView.
        /// </summary>
        static public LuaTable InstanceView (string viewName) {
            var view = FindView (viewName);
            if (view == null) { return null; }
            // Shows a copy from Caching built from the pooled view, not the pooled view itself, so
            // one name can be shown many times; the copy is bound with the pooled view's table.
            var template = view.GetScriptTable ();
            view = Caching.Get (view.gameObject).GetComponent<LuaScript> ();
            view.Instance (template);
            view.OnCreate ();
            view.gameObject.SetActive (true);
            view.transform.SetAsLastSibling ();
            return view.GetScriptTable ();
        }

        /// <summary>
        /// Binds an existing object to a widget's table without using the pool. Null is returned if
        /// either object has no LuaScript.
        /// </summary>
        static public LuaTable GetWidgetByInstance (GameObject widgetObj, GameObject instanceObj) {
            var widget = widgetObj.GetComponent<LuaScript> ();
            if (widget == null) { return null; }
            var instance = instanceObj.GetComponent<LuaScript> ();
            if (instance == null) { return null; }
            instance.Instance (widget.GetScriptTable ());
            instance.OnCreate ();
            instance.gameObject.SetActive (true);
            return instance.GetScriptTable ();
        }

        /// <summary>
        /// Each call makes a new active copy; the pooled template stays inactive.
        /// </summary>
        static public LuaTable InstanceWidget (string widgetName) {
            var widget = FindWidget (widgetName);
            if (widget == null) { return null; }
            var instance = Caching.Get (widget.gameObject).GetComponent<LuaScript> ();
            instance.Instance (widget.GetScriptTable ());
            instance.OnCreate ();
            instance.gameObject.SetActive (true);
            return instance.GetScriptTable ();
        }

        /// <summary>
        /// Only pooled views are found by name; any other name just logs a warning.
        /// </summary>
        static public void DestoryView (string viewName) {
            LuaScript value = null;
            if (viewPool.TryGetValue (viewName, out value)) {
                DestoryView (value);
                return;
            }
            Debug.LogWarning ("Not found view named" + viewName);
        }

        static public void DestoryView (LuaScript view) {
            // Only the LuaScript component is destroyed; the GameObject stays, inactive, and a
            // pooled view leaves the pool, so the next open of its name creates it again.
            LuaScript pooled = null;
            // Removal happens only when the pool entry under this name is this very component, so
            // destroying another view that has the same name leaves the pooled one in place.
            if (viewPool.TryGetValue (view.name, out pooled) && pooled == view) {
                viewPool.Remove (view.name);
            }
            view.gameObject.SetActive (false);
            GameObject.Destroy (view);
        }

        /// <summary>
        /// Drops the template from the pool and hands its object to Caching.Clean, so the next
        /// InstanceWidget loads the prefab again.
        /// </summary>
        static public void CleanWidgetCache (string widgetName) {
            LuaScript value = null;
            if (widgetPool.TryGetValue (widgetName, out value)) {
                widgetPool.Remove (widgetName);
                if (value != null && value.gameObject != null) {
                    Caching.Clean (value.gameObject, true);
                }
            }
        }

        /// <summary>
        /// Entries whose object is already gone are skipped, and the pool is emptied in either
        /// case.
        /// </summary>
        static public void CleanAllView () {
            foreach (var item in viewPool) {
                if (item.Value != null && item.Value.gameObject != null) {
                    // Destroyed with the pool, so a later open does not find the old view still shown.
                    GameObject.Destroy (item.Value.gameObject);
                }
            }
            viewPool.Clear ();
        }

        /// <summary>
        /// Same as CleanWidgetCache, for every pooled widget.
        /// </summary>
        static public void CleanAllWidgetCache () {

            foreach (var item in widgetPool) {
                if (item.Value != null && item.Value.gameObject != null) {
                    Caching.Clean (item.Value.gameObject, true);
                }
            }
            widgetPool.Clear ();
        }
        /// <summary>
        /// Views first, then widgets.
        /// </summary>
        static private void CleanUp () {
            CleanAllView ();
            CleanAllWidgetCache ();
        }

        static public string GetConfigVersion () {
            return Configuartion.version;
        }

        static public void OpenApplicationSettings () {
        }

        static public void RequestReview () {

        }
        /// <summary>
        /// Both Lua callbacks are optional. Any exception while building or showing the Alert is
        /// logged and swallowed, so Lua gets no sign of the failure.
        /// </summary>
        static public void ShowNativeDialog (string title, string message, string oktxt, string cancaletxt, LuaFunction okFunc, LuaFunction cancelFunc) {
            try {
                var dlg = new Alert (title, message);
                dlg.SetPositiveButton (oktxt,
                    new System.Action (() => {
                        if (okFunc != null) {
                            okFunc.Call ();
                        }
                    })
                );
                dlg.SetNegativeButton (cancaletxt, new System.Action (() => {
                    if (cancelFunc != null) {
                        cancelFunc.Call ();
                    }
                }));
                dlg.Show ();
            } catch (System.Exception e) {
                Debug.LogError ("ShowNativeDialog Exception:" + e.Message);
            }
        }
    }
}
