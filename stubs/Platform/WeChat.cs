// Stand-in for the WeChat SDK's Unity bridge (the global class WeChat: sign-in, authorization, share,
// pay). The service is not rebuilt here: WeChat is not installed, sign-in and pay fail, and each callback
// hears so on the next frame (as the SDK's replies come through the message loop): login and authz get
// (false, null), pay gets false, share gets error code -1. Not the maker's code; written from the calls
// src/ makes.
using System;
using UnityEngine;

public class WeChat
{
    /// <summary>Share answer when WeChat is not there (a failed request).</summary>
    const int ShareFailed = -1;

    public static WeChat I { get; } = new WeChat();

    /// <summary>The share callback, given the share's error code (0 would be success).</summary>
    public Action<int> OnShareResponse;

    WeChat() { }

    static void Later(Action action) => Host.Post(action);

    public void Login(Action<bool, string> callback) => Later(() => callback?.Invoke(false, null));
    public void Authz(Action<bool, string> callback) => Later(() => callback?.Invoke(false, null));
    public void Clear() { }

    public void Pay(string partnerid, string prepayid, string package, string nonceStr, string timestamp, string sign,
        Action<bool> callback) => Later(() => callback?.Invoke(false));

    void Share() { var answer = OnShareResponse; Later(() => answer?.Invoke(ShareFailed)); }
    public void ShareWebSession(string url, string title, string desc) => Share();
    public void ShareImageSession(string imagePath, string title, string desc) => Share();
    public void ShareWebTimeline(string url, string title, string desc) => Share();
    public void ShareImageTimeLine(string imagePath, string title, string desc) => Share();

    public bool IsWeChatInstalled() => false;
    public bool OpenWeChat() => false;
}
