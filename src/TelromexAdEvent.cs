/*
 * Receives ad callbacks as JSON strings and passes them on as static C# events and, for failure,
 * shown, impression, dismissed, clicked, leave and rewarded, also to global Lua functions. Each
 * handler parses the string into Param, logs it, and raises its event with session, placement and
 * callback, plus code for failures. Where Lua is involved, the Lua function named after the
 * handler is called after the C# event. Network, mediation and cache-state changes instead report
 * a chance to TelromexAd and raise a parameterless event. Awake keeps one surviving instance in
 * Instance across scene loads.
 */
using System;
using UnityEngine;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class TelromexAdEvent : MonoBehaviour
{
    /// <summary>
    /// Fields absent from the JSON keep their defaults, so a missing placement arrives as null and
    /// a missing code as 0.
    /// </summary>
    [Serializable]
    public class Param {
        public string session;
        public string placement;
        public string callback;
        public int code;
        public long ts;
    }

    /// <summary>
    /// Set by the first instance to wake and cleared only when that same instance is destroyed; the
    /// InitEvent methods compare against it to detect a second copy.
    /// </summary>
    public static TelromexAdEvent Instance { get; private set; }

    /// <summary>
    /// Static, so subscribers outlive any instance; each handler raises its event only when
    /// something has subscribed.
    /// </summary>
    public static event Action<string, string, string> OnLoadEvent;
    public static event Action<string, string, string> OnLoadedEvent;
    public static event Action<string, string, string, int> OnFailedEvent;
    public static event Action<string, string, string> OnBindEvent;
    public static event Action<string, string, string> OnShownEvent;
    public static event Action<string, string, string> OnImpressionEvent;
    public static event Action<string, string, string> OnDismissedEvent;
    public static event Action<string, string, string> OnClickedEvent;
    public static event Action<string, string, string> OnLeaveEvent;
    public static event Action<string, string, string> OnRewardedEvent;
    public static event Action OnNetworkEvent;
    public static event Action OnMediationStateChangedEvent;
    public static event Action OnCacheStateChangedEvent;


    public void OnLoad(string json) {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnLoad:" + json);
        OnLoadEvent?.Invoke(param.session, param.placement, param.callback);
    }

    public void OnLoaded(string json) {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnLoaded:" + json);
        OnLoadedEvent?.Invoke(param.session, param.placement, param.callback);
    }

    public void OnFailed(string json) {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnFailed:" + json);
        // The C# event fires before the Lua call, so an exception from a subscriber stops the Lua
        // function from being called.
        OnFailedEvent?.Invoke(param.session, param.placement, param.callback, param.code);

        // Lua gets the code as a fourth argument; nothing reaches Lua until Telromex.AttachLuaEnv
        // has set an environment.
        Telromex.Telromex.CallLuaFunction("TelromexAdEventOnFailed", param.session, param.placement, param.callback, param.code);
    }

    public void OnBind(string json) {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnBind:" + json);
        OnBindEvent?.Invoke(param.session, param.placement, param.callback);
    }

    public void OnShown(string json) {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnShown:" + json);
        OnShownEvent?.Invoke(param.session, param.placement, param.callback);

        Telromex.Telromex.CallLuaFunction("TelromexAdEventOnShown", param.session, param.placement, param.callback);
    }

    public void OnImpression(string json) {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnImpression:" + json);
        OnImpressionEvent?.Invoke(param.session, param.placement, param.callback);

        Telromex.Telromex.CallLuaFunction("TelromexAdEventOnImpression", param.session, param.placement, param.callback);
    }

    public void OnDismissed(string json) {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnDismissed:" + json);
        OnDismissedEvent?.Invoke(param.session, param.placement, param.callback);

        Telromex.Telromex.CallLuaFunction("TelromexAdEventOnDismissed", param.session, param.placement, param.callback);
    }

    public void OnClicked(string json) {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnClicked:" + json);
        OnClickedEvent?.Invoke(param.session, param.placement, param.callback);

        Telromex.Telromex.CallLuaFunction("TelromexAdEventOnClicked", param.session, param.placement, param.callback);
    }

    public void OnLeave(string json)
    {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnLeave:" + json);
        OnLeaveEvent?.Invoke(param.session, param.placement, param.callback);

        Telromex.Telromex.CallLuaFunction("TelromexAdEventOnLeave", param.session, param.placement, param.callback);
    }

    public void OnRewarded(string json) {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnRewarded:" + json);
        OnRewardedEvent?.Invoke(param.session, param.placement, param.callback);

        Telromex.Telromex.CallLuaFunction("TelromexAdEventOnRewarded", param.session, param.placement, param.callback);
    }

    public void OnNetwork(string json) {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnNetwork:" + json);
        // The ad side hears of the change, with no placement, before C# subscribers do.
        TelromexAd.PostChance("network");
        OnNetworkEvent?.Invoke();
    }

    public void OnMediationStateChanged(string json) {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnMediationStateChanged:" + json);
        TelromexAd.PostChance("mediation_state");
        OnMediationStateChangedEvent?.Invoke();
    }

    public void OnCacheStateChanged(string json) {
        Param param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexAdEvent OnCacheStateChanged:" + json);
        TelromexAd.PostChance("cache_state");
        OnCacheStateChangedEvent?.Invoke();
    }

    private void Awake()
    {
        // The first instance claims Instance and survives scene changes; a later one removes only
        // this component, leaving its GameObject in place.
        if (Instance == null){
            Instance = this;
            DontDestroyOnLoad(gameObject);
            Debug.Log("TelromexAdEvent.Awake:"+this);
        }
        else{
            Destroy(this);
        }
    }

    // Destory this instance when app is destroyed
    private void OnDestroy(){
        // The check keeps a destroyed duplicate from clearing the live instance.
        if (Instance == this){
            Instance = null;
        }
    }
}
