/*
 * Hands the current Unity activity and the given object and method names to assistActivity on the
 * app's own Java AndroidBug5497Workaround class.
 */
using UnityEngine;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class AndroidBug5497Workaround {
    public static void Fix(string unityObject, string unityMethod) {
        var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject activity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
        AndroidJavaClass workaround = new AndroidJavaClass(Application.identifier + ".AndroidBug5497Workaround");
        workaround.CallStatic("assistActivity", activity, unityObject, unityMethod);
    }
}
