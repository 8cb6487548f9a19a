using System;
using System.Runtime.CompilerServices;
using UnityEngine.Networking;

/// <summary>
/// Lets a UnityWebRequestAsyncOperation be awaited. GetResult returns nothing, so callers read the
/// outcome from the request itself.
/// </summary>
public class UnityWebRequestAwaiter : INotifyCompletion {
    private UnityWebRequestAsyncOperation asyncOp;
    private Action continuation;

    public UnityWebRequestAwaiter(UnityWebRequestAsyncOperation asyncOp) {
        this.asyncOp = asyncOp;
        asyncOp.completed += OnRequestCompleted;
    }

    public bool IsCompleted {
        get {
            return asyncOp.isDone;
        }
    }

    public void GetResult() {

    }

    public void OnCompleted(Action continuation) {
        this.continuation = continuation;
    }

    /// <summary>
    /// This relies on OnCompleted having been called before the operation finishes. The
    /// continuation is only set there.
    /// </summary>
    private void OnRequestCompleted(UnityEngine.AsyncOperation obj) {
        continuation();
    }
}
