using UnityEngine;
using System;

public class AndroidTools : MonoBehaviour {
    private static AndroidTools m_Instance;
    public static AndroidTools I {
        get {
            if (m_Instance == null) {
                // AddComponent runs Awake, so DontDestroyOnLoad applies before Init passes this
                // object's name to Java as the reply target.
                m_Instance = new GameObject("AndroidTools").AddComponent<AndroidTools>();
                m_Instance.Init();
            }
            return m_Instance;
        }
    }
    private const string FileProviderAuthority   = "FileProvider";

    AndroidJavaClass unityPlayer;
    AndroidJavaObject currentActivity;
    AndroidJavaClass tools;
    Action<InstallResult> installRet;

    void Awake() {
        DontDestroyOnLoad(this);
    }

    void Init() {
        if (Application.platform != RuntimePlatform.Android) {
            return;
        }

        unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");

        currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");

        tools = new AndroidJavaClass("com.utility.nativetools.Main");
        tools.CallStatic("Init", gameObject.name, "OnReceive");
    }

    public enum InstallResult {
        OK = -1,
        Cancel = 0,
        FirstUser = 1,
        Failed = 2,
    }

    public void InstallApk(string path, Action<InstallResult> callback) {
        if (Application.platform != RuntimePlatform.Android) {
            callback(InstallResult.Failed);
            return;
        }
        if (!tools.CallStatic<bool>("InstallApk", currentActivity, path, Application.identifier + ".FileProvider")) {
            callback(InstallResult.Failed);
            return;
        }
        // Only the latest callback is kept, so a second install started before the first replies
        // takes over the result.
        installRet = callback;
    }

    public void ShowShortToast(string content) {
        if (Application.platform != RuntimePlatform.Android) {
            return;
        }
        tools.CallStatic("Toast", currentActivity, content, 1);
    }

    public void ShowLongToast(string content) {
        if (Application.platform != RuntimePlatform.Android) {
            return;
        }
        tools.CallStatic("Toast", currentActivity, content, 0);
    }

    void OnReceive(string msg) {
        if (string.IsNullOrEmpty(msg)) {
            return;
        }
        Debug.Log("Android Tools Receive :" + msg);
        // Pairs with no colon or with more than one colon are skipped.
        foreach (var item in msg.Split(';')) {
            var kv = item.Split(':');
            if (kv.Length == 2) {
                ProcessResult(kv[0], kv[1]);
            }
        }
    }

    void ProcessResult(string key, string value) {
        if(key == "InstallRet") {
            int intValue = -2;
            // For example "InstallRet:-1" gives OK and "InstallRet:2" gives Failed; a value that
            // does not parse calls nothing.
            if (int.TryParse(value, out intValue)) {
                if (installRet != null) {
                    installRet((InstallResult)intValue);
                }
            }
        }
    }
}
