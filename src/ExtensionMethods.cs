/*
 * Makes a web request operation awaitable by wrapping it in UnityWebRequestAwaiter.
 */
using UnityEngine.Networking;

public static class ExtensionMethods {
    public static UnityWebRequestAwaiter GetAwaiter(this UnityWebRequestAsyncOperation asyncOp) {
        return new UnityWebRequestAwaiter(asyncOp);
    }
}
