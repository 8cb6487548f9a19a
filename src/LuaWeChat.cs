/*
 * Lets Lua drive login, authorization, payment and sharing through WeChat.I, turning each result
 * into a call of the Lua function it was given. When WeChat.I is null, Login, Authz and Pay report
 * failure to their function at once, Share reports -1 if it has one, and the query methods return
 * false.
 */
using UnityEngine;
using XLua;

[LuaCallCSharp(XLua.GenFlag.No)]
public class LuaWeChat {

	public static void Login(XLua.LuaFunction func) {
		if (WeChat.I == null) {
			UnityEngine.Debug.LogWarning("WeChat is NULL!");
			func.Call(false, null);
			return;
		}

		WeChat.I.Login((succ, code) => {
			if (func != null) func.Call(succ, code);
		});
	}

	public static void Authz(XLua.LuaFunction func) {
		if (WeChat.I == null) {
			UnityEngine.Debug.LogWarning("WeChat is NULL!");
			func.Call(false, null);
			return;
		}

		WeChat.I.Authz((succ, back) => {
			if (func != null) func.Call(succ, back);
		});
	}

	public static void Logout() {
		// Does nothing when WeChat.I is null.
		WeChat.I?.Clear();
	}

	public static void Pay(string partnerid, string prepayid, string package, string nonceStr,
		string timestamp, string sign, XLua.LuaFunction func) {
		if (WeChat.I == null) {
			UnityEngine.Debug.LogWarning("WeChat is NULL!");
			func.Call(false);
			return;
		}
		// Pay's Lua function gets one boolean, unlike Login and Authz, which also get a second
		// value.
		WeChat.I.Pay(partnerid, prepayid, package, nonceStr, timestamp, sign, (suc) => {
			if (func != null) func.Call(suc);
		});
	}

	/// <summary>
	/// 微信分享
	/// </summary>
	/// <param name="method"> 0:好友，1：朋友圈 </param>
	/// <param name="msg"> 0:链接, 1:图片 </param>
	/// <param name="url"> url路径/图片名称 </param>
	/// <param name="title"> 标题 </param>
	/// <param name="desc"> 描述 </param>
	/// <param name="func"> 微信分享回调方法 </param>
	public static void Share(int method, int msg, string url, string title, string desc, XLua.LuaFunction func)
    {
        if (WeChat.I == null)
        {
            Debug.LogWarning("WeChat is Null");
            if (func != null) func.Call(-1);
            return;
        }

        if (func != null)
        {
            // A nil func leaves any OnShareResponse set by an earlier call in place.
            WeChat.I.OnShareResponse = (errCode) => {
                func.Call(errCode);
            };
        }
        // Any method other than 0 goes to the timeline and any msg other than 0 shares an image:
        // method 1 with msg 1 calls ShareImageTimeLine.
        if (method == 0)
        {
            if (msg == 0)
            {
                WeChat.I.ShareWebSession(url, title, desc);
            }
            else
            {
                WeChat.I.ShareImageSession(url, title, desc);
            }
        }
        else
        {
            if (msg == 0)
            {
                WeChat.I.ShareWebTimeline(url, title, desc);
            }
            else
            {
                WeChat.I.ShareImageTimeLine(url, title, desc);
            }
        }
    }

	/// <summary>
	/// 是否已安装微信
	/// </summary>
	public static bool IsWeChatInstalled() {
		return WeChat.I?.IsWeChatInstalled() ?? false;
	}

	public static bool OpenWeChat()
    {
		return WeChat.I?.OpenWeChat() ?? false;
	}
}
