/*
 * Pulls a numeric invite code out of a deep-link URL ending in "?code=N", returning 0 whenever the
 * URL does not fit.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using XLua;

public class DeepLink {
    public static string GetDeepLinkUrl() {
        return null;
    }

    public static uint GetInviteCode(string url = null) {
        // GetDeepLinkUrl gives null, so calling this with no URL returns 0.
        if (url == null) {
            url = GetDeepLinkUrl();
        }
        if (url == null) {
            return 0;
        }

        string[] queryParts = url.Split('?');
        if (queryParts.Length == 0) {
            return 0;
        }

        string[] pathParts = url.Split('/');
        if (pathParts.Length == 0) {
            return 0;
        }
        if (pathParts[pathParts.Length - 1] == "room") {
            return 0;
        }

        // Only the text after the last '?' is read and must be exactly one key=value pair:
        // "?code=1234" gives 1234, while "?code=1&x=2" splits into three pieces and gives 0.
        string[] keyValue = queryParts[queryParts.Length - 1].Split('=');
        if (keyValue.Length != 2) {
            return 0;
        }
        if (keyValue[0] != "code") {
            return 0;
        }
        string strId = keyValue[1];

        uint id = 0;
        uint.TryParse(strId, out id);
        return id;
    }

    static string PtrToStringUtf8(IntPtr ptr) {
        if (ptr == IntPtr.Zero)
            return "";

        int len = 0;
        while (Marshal.ReadByte(ptr, len) != 0) {
            len++;
        }
        if (len == 0)
            return "";
        byte[] array = new byte[len];
        Marshal.Copy(ptr, array, 0, len);
        return Encoding.UTF8.GetString(array);
    }
}
