// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes are names. LoadScene finishes in the
// next frame, as Unity's does: a Single load destroys the objects not kept by DontDestroyOnLoad, then
// sceneLoaded is raised. Scene contents are not built (no engine scenes here). Not Unity's code.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
        public bool IsValid() => name != null;
        public bool isLoaded => name != null && SceneManager.IsLoaded(name);
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        /// <summary>
        /// Starts with one loaded scene named "Main"; in Unity the first scene comes from the build
        /// settings.
        /// </summary>
        static readonly System.Collections.Generic.List<string> loaded = new System.Collections.Generic.List<string> { "Main" };
        internal static string activeSceneName = "Main";
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        internal static bool IsLoaded(string name) => loaded.Contains(name);
        internal static void Reset() { loaded.Clear(); loaded.Add("Main"); activeSceneName = "Main"; }
        public static Scene GetActiveScene() => new Scene(activeSceneName);
        public static int sceneCount => loaded.Count;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new SceneOperation();
            Host.Post(() =>
            {
                if (mode == LoadSceneMode.Single)
                {
                    foreach (var go in GameObject.live.ToArray())
                        if (go.transform.parent == null && !go.keepOnLoad) go.DestroyNow();
                    foreach (var old in loaded.ToArray()) { loaded.Remove(old); sceneUnloaded?.Invoke(new Scene(old)); }
                    activeSceneName = sceneName;
                }
                loaded.Add(sceneName);
                op.Done();
                sceneLoaded?.Invoke(new Scene(sceneName), mode);
            });
            return op;
        }

        /// <summary>
        /// Always returns an operation, even for a scene that is not loaded or is the last one
        /// left, and the active name then falls back to "Main". Unity refuses both and gives no
        /// operation.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var op = new SceneOperation();
            Host.Post(() =>
            {
                foreach (var go in GameObject.live.ToArray())
                    if (go.transform.parent == null && !go.keepOnLoad && go.sceneName == sceneName) go.DestroyNow();
                if (loaded.Remove(sceneName)) sceneUnloaded?.Invoke(new Scene(sceneName));
                if (activeSceneName == sceneName) activeSceneName = loaded.FirstOrDefault() ?? "Main";
                op.Done();
            });
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadSceneAsync(scene.name);

        sealed class SceneOperation : AsyncOperation { public void Done() => Complete(); }
    }
}
