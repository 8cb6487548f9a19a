/*
 * Wraps static methods of a native Android analytics class, named by TelromexPlugin.msa(), for
 * session and user data, native timing, recorders and event logging. Event methods turn their
 * optional parameter dictionaries into JSON through DictionaryToJson, which sends null instead of
 * an empty object. User info is fetched from the native side once and cached for GetChannel. As in
 * TelromexAd, the static constructor binds the class and creates a TelromexAnalyticsEvent
 * receiver, and the empty Init only forces that to happen.
 */
using LitJson;
using System.Collections.Generic;
using UnityEngine;
using System;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class TelromexAnalytics
{
    /// <summary>
    /// Measures elapsed time on the native clock: the start reading is taken when the object is
    /// built, and Current subtracts it from a fresh reading, e.g. start 1000 and a later 1500 give
    /// 500.
    /// </summary>
    public class NanoClock
    {
        private readonly long start = TelromexAnalytics.NanoTime();
        public long Current()
        {
            return TelromexAnalytics.NanoTime() - start;
        }
    }

    private static readonly AndroidJavaClass TelromexAnalyticsClass;
    /// <summary>
    /// Parsed user info, filled on the first GetChannel call and reused after that; if parsing
    /// yields null it stays null and is fetched again on the next call.
    /// </summary>
    private static Dictionary<string, object> sUserInfo;

    static TelromexAnalytics() 
    {
        TelromexAnalyticsClass = new AndroidJavaClass(TelromexPlugin.msa());

        InitEvent();
    }

    public static void Init() 
    {
    }

    public static string GetSessionId()
    {
        return TelromexAnalyticsClass.CallStatic<string>(TelromexPlugin.msagsi());
    }

    public static string GetUserInfo()
    {
        return TelromexAnalyticsClass.CallStatic<string>(TelromexPlugin.msagui());
    }

    public static string GetChannel() {
        // getUserInfo 保证不为空 保证返回结果一定是key:value
        if (sUserInfo == null) {
            sUserInfo = JsonMapper.ToObject<Dictionary<string, object>>(GetUserInfo());
        }
        object channel = null;
        // A missing channel key and a null value both give null; otherwise the value's ToString is
        // returned, e.g. {"channel":"abc"} gives "abc".
        if (sUserInfo == null || !sUserInfo.TryGetValue("channel", out channel)) {
            return null;
        }
        if (channel == null) {
            return null;
        }
        return channel.ToString();
    }

    public static string GetGoogleAdId()
    {
        return TelromexAnalyticsClass.CallStatic<string>(TelromexPlugin.msaggaid());
    }

    public static string GetUmengPushDeviceToken()
    {
        return TelromexAnalyticsClass.CallStatic<string>(TelromexPlugin.msagupdt());
    }

    public static string GetBuglyAppId()
    {
        return TelromexAnalyticsClass.CallStatic<string>(TelromexPlugin.msagbai());
    }

    public static bool GetBuglyDebugMode()
    {
        return TelromexAnalyticsClass.CallStatic<bool>(TelromexPlugin.msagbdm());
    }

    public static int GetVideoCheckFrameRate()
    {
        return TelromexAnalyticsClass.CallStatic<int>(TelromexPlugin.msagvcfr());
    }

    public static AndroidJavaObject CreateRecorder(int screenWidth, int screenHeight)
    {
        return TelromexAnalyticsClass.CallStatic<AndroidJavaObject>(TelromexPlugin.msacr(), screenWidth, screenHeight);
    }

    public static long NanoTime() {
        return TelromexAnalyticsClass.CallStatic<long>(TelromexPlugin.msant());
    }

    public static void OnEvent(string action, Dictionary<string, object> ps)
    {
        TelromexAnalyticsClass.CallStatic(TelromexPlugin.msaoe(), action, DictionaryToJson(ps));
    }

    public static void OnEvent(string action)
    {
        // The cast picks the dictionary overload; a bare null would be ambiguous with the string
        // label overload.
        OnEvent(action, (Dictionary<string, object>)null);
    }

    public static void OnEvent(string action, string label)
    {
        // A null label leaves ps empty, which DictionaryToJson turns into null, so the native side
        // sees the same as OnEvent(action).
        Dictionary<string, object> ps = new Dictionary<string, object>();
        if (label != null) {
            ps.Add("label", label);
        }
        TelromexAnalytics.OnEvent(action, ps);
    }

    public static void OnEvent(string action, string label, long? count)
    {
        Dictionary<string, object> ps = new Dictionary<string, object>();
        if (label != null)
        {
            ps.Add("label", label);
        }
        if (count != null)
        {
            // count is added boxed, so e.g. ("win", null, 3) sends {"count":3}.
            ps.Add("count", count);
        }
        TelromexAnalytics.OnEvent(action, ps);
    }

    public static void OnGamePlayStartLevel(string level, Dictionary<string, object> extra)
    {
        TelromexAnalyticsClass.CallStatic(TelromexPlugin.msaogpsl(), level, DictionaryToJson(extra));
    }

    public static void OnGamePlayStartLevel(string level)
    {
        // A null extra reaches the native side as a null JSON string.
        TelromexAnalytics.OnGamePlayStartLevel(level, null);
    }

    public static void OnGamePlayFinishLevel(string level, Dictionary<string, object> extra)
    {
        TelromexAnalyticsClass.CallStatic(TelromexPlugin.msaogpfl(), level, DictionaryToJson(extra));
    }

    public static void OnGamePlayFinishLevel(string level)
    {
        TelromexAnalytics.OnGamePlayFinishLevel(level, null);
    }

    public static void OnGamePlayFailLevel(string level, Dictionary<string, object> extra)
    {
        TelromexAnalyticsClass.CallStatic(TelromexPlugin.msaogpfal(), level, DictionaryToJson(extra));
    }

    public static void OnGamePlayFailLevel(string level)
    {
        TelromexAnalytics.OnGamePlayFailLevel(level, null);
    }

    public static void OnGameItemPay(string productId,int count, double paid)
    {
        TelromexAnalyticsClass.CallStatic(TelromexPlugin.msaogip(), productId, count, paid);
    }

    public static void OnGameItemConsume(string itemName, int itemNumber)
    {
        TelromexAnalyticsClass.CallStatic(TelromexPlugin.msaogic(), itemName, itemNumber);
    }

    public static void OnGameItemGain(string itemName, int itemNumber, string itemGainReason)
    {
        TelromexAnalyticsClass.CallStatic(TelromexPlugin.msaogig(), itemName, itemNumber, itemGainReason);
    }

    public static void checkDailyRetention()
    {
    }

    private static String DictionaryToJson(Dictionary<string, object> ps)
    {
        String ext = null;
        // Both null and empty give null, e.g. an empty dictionary returns null while one holding
        // label "x" returns {"label":"x"}.
        if (ps != null && ps.Count > 0)
        {
            ext = JsonMapper.ToJson(ps);
        }
        return ext;
    }

    /// <summary>
    /// Same setup as TelromexAd.InitEvent, applied to TelromexAnalyticsEvent.
    /// </summary>
    protected static void InitEvent()
    {
        Debug.Log("TelromexAnaltyics.InitEvent");
        var type = typeof(TelromexAnalyticsEvent);
        var obj = new GameObject("TelromexAnalytics", type);
        var compObj = obj.GetComponent<TelromexAnalyticsEvent>();
        Debug.Log("TelromexAnaltyics.InitEvent:" + compObj);
        if (TelromexAnalyticsEvent.Instance != compObj)
        {
            Debug.LogWarning("It looks like you have the " + type.Name + " on a GameObject in your scene. " +
                "Please remove the script from your scene.");
        }
    }
    
}
