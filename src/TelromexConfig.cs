/*
 * A static wrapper over a Java config class. Its static constructor loads the class and creates
 * the TelromexConfigEvent receiver, and Start and Get pass a module id to Java and return Java's
 * string.
 */
using UnityEngine;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class TelromexConfig
{
    private static readonly AndroidJavaClass TelromexConfigClass;

    static TelromexConfig()
    {
        TelromexConfigClass = new AndroidJavaClass(TelromexPlugin.AndroidTelromexConfigClass());
        InitEvent();
    }

    /// <summary>
    /// Empty on purpose: calling it runs the static constructor.
    /// </summary>
    public static void Init()
    {
    }

    public static string Start(string moduleId)
    {
        return TelromexConfigClass.CallStatic<string>(TelromexPlugin.ConfigStartMethod(), moduleId);
    }

    public static string Get(string moduleId)
    {
        return TelromexConfigClass.CallStatic<string>(TelromexPlugin.ConfigGetMethod(), moduleId);
    }

    protected static void InitEvent()
    {
        Debug.Log("TelromexConfig.InitEvent");
        var type = typeof(TelromexConfigEvent);
        var instance = new GameObject("TelromexConfig", type).GetComponent<TelromexConfigEvent>();
        Debug.Log("TelromexConfig.InitEvent:" + instance);
        // Awake runs while the component is added, so a mismatch means an earlier receiver already
        // existed and the new one removed itself.
        if (TelromexConfigEvent.Instance != instance)
        {
            Debug.LogWarning("It looks like you have the " + type.Name + " on a GameObject in your scene. Please remove the script from your scene.");
        }
    }
}
