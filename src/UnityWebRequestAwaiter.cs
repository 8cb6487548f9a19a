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
    /// The continuation is only set in OnCompleted; an operation already done when awaited has
    /// none, as await then goes on at once.
    /// </summary>
    private void OnRequestCompleted(UnityEngine.AsyncOperation obj) {
        continuation?.Invoke();
    }
}
