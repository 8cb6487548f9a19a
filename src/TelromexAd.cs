/*
 * Wraps static methods of a native Android class, named by TelromexPlugin.msaa(), for ad cache
 * checks, showing, banners and chance reporting. Each call goes straight to CallStatic under a
 * method name taken from another TelromexPlugin accessor. The convenience overloads first pack
 * their optional fields into a LitJson object string. The static constructor binds the Java class
 * and creates the event receiver before any member runs, so the empty Init only triggers that
 * early.
 */
using LitJson;
using UnityEngine;
using System;
using System.Collections.Generic;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class TelromexAd
{
    /// <summary>
    /// Bound once by the static constructor; every call below goes through it.
    /// </summary>
    private static readonly AndroidJavaClass TelromexAdClass;

    static TelromexAd() 
    {
        TelromexAdClass = new AndroidJavaClass(TelromexPlugin.msaa());

        InitEvent();
    }

    public static void Init() 
    {
    }

    public static int CacheCount(string placementId)
    {
        return TelromexAdClass.CallStatic<int>(TelromexPlugin.msaacc(), placementId);
    }

    public static bool Cached(string placementId)
    {
        // True only when the native count is above zero, e.g. 2 gives true and 0 gives false.
        return 0 < CacheCount(placementId);
    }

    public static int CacheCountAsync(string placementId, long interval)
    {
        return TelromexAdClass.CallStatic<int>(TelromexPlugin.msaacca(), placementId, interval);
    }

    public static bool CachedAsync(string placementId, long interval)
    {
        return 0 < CacheCountAsync(placementId, interval);
    }

    public static int CacheCountOfShowPriority(string placementId, int showPriority)
    {
        return TelromexAdClass.CallStatic<int>(TelromexPlugin.msaaccosp(), placementId, showPriority);
    }

    public static int CacheCountOfShowPriority(string placementId)
    {
        return TelromexAdClass.CallStatic<int>(TelromexPlugin.msaaccosps(), placementId);
    }

    public static string DebugInfo(string placementId)
    {
        return TelromexAdClass.CallStatic<string>(TelromexPlugin.msaadi(), placementId);
    }

 

    public static string Show(string placementId, string args, long? delay, long? timeout, string callback)
    {
        // delay and timeout are nullable, and a null is handed on as it is when the caller gives
        // none.
        return TelromexAdClass.CallStatic<string>(TelromexPlugin.msaas(), placementId, args, delay, timeout, callback);
    }

    [System.Obsolete]
    public static string Show(string placementId, string callback)
    {
        return Show(placementId, null, null, null, callback);
    }

    public static string Show(string placementId, string showPlacementId, string callback)
    {
        Dictionary<string, System.Object> args = new Dictionary<string, System.Object>();
        // A null showPlacementId leaves the dictionary empty, so argsJson becomes "{}" rather than
        // null.
        if (showPlacementId != null)
        {
            args.Add("show_placement_id", showPlacementId);
        }

        string argsJson = JsonMapper.ToJson(args);
        return Show(placementId, argsJson, null, null, callback);
    }

    public static string GetExtra()
    {
        return TelromexAdClass.CallStatic<string>(TelromexPlugin.msaage());
    }

    public static void PostChance(string chance, string placementId) 
    {
        TelromexAdClass.CallStatic(TelromexPlugin.msaapc(), chance, placementId);
    }

    public static void PostChance(string chance) 
    {
        // Sends null as the placement, the form TelromexAdEvent uses for network and state
        // changes.
        PostChance(chance, null);
    }

    [System.Obsolete]
    public static string ShowBanner(string placementId, string args)
    {
        return TelromexAdClass.CallStatic<string>(TelromexPlugin.msaasb(), placementId, args);
    }

    public static string ShowBanner(string placementId, string showPlacementId, string style)
    {
        Dictionary<string, System.Object> args = new Dictionary<string, System.Object>();
        if (showPlacementId != null)
        {
            args.Add("show_placement_id", showPlacementId);
        }
        if (style != null)
        {
            args.Add("style", style);
        }

        string argsJson = JsonMapper.ToJson(args);
        return ShowBanner(placementId, argsJson);
    }

    [System.Obsolete]
    public static string ShowBannerAt(string placementId, string args, int x, int y, int w, int h)
    {
        return TelromexAdClass.CallStatic<string>(TelromexPlugin.msaasba(), placementId, args, x,y,w,h);
    }

    public static string ShowBannerAt(string placementId, string showPlacementId, string style, int x, int y, int w, int h)
    {
        Dictionary<string, System.Object> args = new Dictionary<string, System.Object>();
        if (showPlacementId != null)
        {
            args.Add("show_placement_id", showPlacementId);
        }
        if (style != null)
        {
            args.Add("style", style);
        }

        string argsJson = JsonMapper.ToJson(args);
        return ShowBannerAt(placementId, argsJson,x,y,w,h);
    }

    public static void HideBanner()
    {
        TelromexAdClass.CallStatic(TelromexPlugin.msaahb());
    }

    protected static void InitEvent()
    {
        Debug.Log("TelromexAd.InitEvent");
        var type = typeof(TelromexAdEvent);
        // Building the GameObject with the component type adds TelromexAdEvent at once, so its
        // Awake has already set or declined Instance before the check below.
        var obj = new GameObject("TelromexAd", type);
        var compObj = obj.GetComponent<TelromexAdEvent>();
        Debug.Log("TelromexAd.InitEvent:"+ compObj);
        // A differing Instance means an earlier TelromexAdEvent won; the new one removed itself in
        // Awake.
        if (TelromexAdEvent.Instance != compObj)
        {
            Debug.LogWarning("It looks like you have the " + type.Name + " on a GameObject in your scene. " +
                "Please remove the script from your scene.");
        }
    }
}
