/*
 * Starts the SDK managers and lets native callbacks reach Lua: AttachLuaEnv stores one shared
 * LuaEnv, and CallLuaFunction later uses it to find and call a global Lua function by name.
 */
using UnityEngine;
using XLua;

namespace Telromex
{
// The class initializes all Telromex SDK objects
[LuaCallCSharp(GenFlag.No)]
public class Telromex :MonoBehaviour
{
    private static LuaEnv luaEnv = null;
    void Awake()
    {
        Init();
    }

    public static void Init()
    {
        Debug.Log("Telromex.Init unityVerson:" + Application.unityVersion + " version:" + Application.version);

        // For TelromexAnalytics and TelromexAd the Init bodies are empty, so the call only makes
        // their static constructors run now rather than on first use.
        TelromexAnalytics.Init();
        TelromexAd.Init();
        TelromexNotification.Init();
        TelromexConfig.Init();
        TelromexPay.Init();
    }

    public static void AttachLuaEnv(LuaEnv env) 
    {
        Debug.Log("AttachLuaEnv: env:"+ (env != null ? env.ToString() : "null"));

        luaEnv = env;
    }

    public static void CallLuaFunction(string funcName, params object[] args)
    {
        // With no environment attached the call is dropped silently, and the global is looked up
        // again on every call.
        if (luaEnv != null)
        {
            LuaFunction func = luaEnv.Global.Get<LuaFunction>(funcName);

            Debug.Log("CallLuaFunction:" + funcName + " func:" + (func != null ? func.ToString() : "null"));

            if (func != null) 
            {
                func.Call(args);
            }
        }
    }
}
}
