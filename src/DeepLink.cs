using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using XLua;

public class DeepLink {
    public static string GetDeepLinkUrl() {
        return null;
    }

    /// <summary>
    /// Returns 0 for any link that does not end in a single "code=&lt;number&gt;" query. For
    /// example, ".../join?code=123" gives 123, and a path ending in "room" gives 0.
    /// </summary>
    public static uint GetInviteCode(string url = null) {
        if (url == null) {
            url = GetDeepLinkUrl();
        }
        if (url == null) {
            return 0;
        }

        string[] arr1 = url.Split('?');
        if (arr1.Length == 0) {
            return 0;
        }

        string[] arr2 = url.Split('/');
        if (arr2.Length == 0) {
            return 0;
        }
        if (arr2[arr2.Length - 1] == "room") {
            return 0;
        }

        string[] arr4 = arr1[arr1.Length - 1].Split('=');
        if (arr4.Length != 2) {
            return 0;
        }
        if (arr4[0] != "code") {
            return 0;
        }
        string strId = arr4[1];

        uint id = 0;
        // A failed parse leaves id at 0, which is the same as "no code".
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
