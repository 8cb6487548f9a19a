// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest over one shared HttpClient, for
// http(s)://, file:// and plain file paths (a missing file answers "HTTP/1.1 404 Not Found"), with WWWForm
// and the download handlers. The body is read on a worker task; a DownloadHandlerScript's overrides
// (ReceiveContentLength, ReceiveData, CompleteContent) run on the main thread during frames, as in Unity,
// and the request is done after CompleteContent has run. DownloadHandlerBuffer fills on the worker, so a
// request with it finishes even while the main thread waits. Not Unity's code; written from the calls src/ makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override float progress => webRequest.downloadProgress;
        internal void Done() => Complete();
    }

    public class UnityWebRequest : IDisposable
    {
        const int ChunkSize = 16384, MaxPendingChunks = 64;
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None, UseCookies = false, UseProxy = false,
            AllowAutoRedirect = true, MaxAutomaticRedirections = 32,
        }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        readonly object gate = new object();
        readonly SemaphoreSlim pending = new SemaphoreSlim(MaxPendingChunks);
        CancellationTokenSource cts;
        UnityWebRequestAsyncOperation operation;
        byte[] body;
        volatile bool done;
        bool aborted;
        string networkError, reason;
        long received;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler) : this(url, method) { this.downloadHandler = downloadHandler; }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        /// <summary>Seconds before the request is given up (0: never).</summary>
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public bool isDone => done;
        public bool isHttpError => responseCode >= 400;
        public bool isNetworkError => done && networkError != null;
        public string error => networkError ?? (isHttpError ? "HTTP/1.1 " + responseCode + " " + reason : null);
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);
        public float downloadProgress => done ? 1f : downloadHandler != null ? downloadHandler.Progress() : 0f;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer());
        public static UnityWebRequest Post(string uri, string postData) =>
            Post(uri, Encoding.UTF8.GetBytes(WebUtility.UrlEncode(postData ?? "")), "application/x-www-form-urlencoded");
        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields) =>
            Post(uri, Encoding.UTF8.GetBytes(string.Join("&", formFields.Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value)))),
                "application/x-www-form-urlencoded");
        public static UnityWebRequest Post(string uri, WWWForm form)
        {
            var r = Post(uri, form.data, null);
            foreach (var h in form.headers) r.SetRequestHeader(h.Key, h.Value);
            return r;
        }
        static UnityWebRequest Post(string uri, byte[] data, string contentType)
        {
            var r = new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer()) { body = data };
            if (contentType != null) r.SetRequestHeader("Content-Type", contentType);
            return r;
        }

        /// <summary>Sent unchanged (no validation of the value).</summary>
        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            // A null value is silently skipped, so any earlier value for that name stays in place;
            // Unity throws an ArgumentException for a null value.
            if (value != null) requestHeaders[name] = value;
        }
        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => responseHeaders != null && responseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => responseHeaders == null ? null : new Dictionary<string, string>(responseHeaders);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin request");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            cts = new CancellationTokenSource();
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = cts.Token;
            Task.Run(() => Run(token));
            return operation;
        }
        public AsyncOperation Send() => SendWebRequest();

        /// <summary>Stops the request: it is done at once, with isNetworkError and "Request aborted".</summary>
        public void Abort()
        {
            if (operation == null || done) return;
            lock (gate) aborted = true;
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            Finish("Request aborted", false);
        }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
        }

        async Task Run(CancellationToken token)
        {
            string failure;
            bool sending = true;
            try
            {
                if (FilePath(url, out var path))
                {
                    if (!File.Exists(path))
                    {
                        Headers(404, "Not Found", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), 0);
                        Finish(null, true);
                        return;
                    }
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    Headers(200, "OK", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        { ["Content-Length"] = fs.Length.ToString(), ["Content-Type"] = "application/octet-stream" }, fs.Length);
                    sending = false;
                    await Pump(fs, token);
                }
                else
                {
                    using var msg = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url);
                    if (body != null) msg.Content = new ByteArrayContent(body);
                    foreach (var h in requestHeaders)
                        if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                            (msg.Content ??= new ByteArrayContent(Array.Empty<byte>())).Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using var resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, token);
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in resp.Headers.NonValidated) headers[h.Key] = h.Value.ToString();
                    foreach (var h in resp.Content.Headers.NonValidated) headers[h.Key] = h.Value.ToString();
                    Headers((int)resp.StatusCode, resp.ReasonPhrase, headers, resp.Content.Headers.ContentLength);
                    sending = false;
                    using var stream = await resp.Content.ReadAsStreamAsync(token);
                    await Pump(stream, token);
                }
                Finish(null, true);
                return;
            }
            catch (Exception e)
            {
                if (token.IsCancellationRequested) { if (aborted) return; failure = "Request timeout"; }
                else if (e is HttpRequestException he && sending)
                    failure = he.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host" : "Cannot connect to destination host";
                else if (e is IOException || e is HttpRequestException) failure = sending ? "Cannot connect to destination host" : "Receiving data failed";
                else failure = e is UriFormatException || e is ArgumentException || e is InvalidOperationException || e is NotSupportedException
                    ? "Malformed URL" : e.Message;
            }
            Finish(failure, false);
        }

        static bool FilePath(string url, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(url)) return false;
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                path = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.LocalPath : url.Substring(5);
                return true;
            }
            if (url.Contains("://")) return false;
            path = url;
            int q = url.IndexOf('?');
            if (q >= 0 && !File.Exists(url)) path = url.Substring(0, q);
            return true;
        }

        void Headers(int code, string reasonPhrase, Dictionary<string, string> headers, long? length)
        {
            responseHeaders = headers;
            reason = reasonPhrase;
            responseCode = code;
            var h = downloadHandler;
            if (h == null || length == null) return;
            h.expected = length.Value;
            Deliver(h, () => h.ReceiveContentLengthInternal((int)Math.Min(length.Value, int.MaxValue)));
        }

        async Task Pump(Stream stream, CancellationToken token)
        {
            while (true)
            {
                var buf = new byte[ChunkSize];
                int n = await stream.ReadAsync(buf, 0, buf.Length, token);
                if (n <= 0) return;
                if (n < buf.Length) Array.Resize(ref buf, n);
                var h = downloadHandler;
                if (h == null) { Interlocked.Add(ref received, n); continue; }
                if (h.OnMainThread) await pending.WaitAsync(token);
                Deliver(h, () =>
                {
                    Interlocked.Add(ref received, n);
                    h.got += n;
                    bool ok;
                    try { ok = h.ReceiveDataInternal(buf, n); }
                    catch (Exception e) { Debug.LogException(e); ok = false; }
                    if (!ok) Abort();
                }, h.OnMainThread);
            }
        }

        /// <summary>Runs a handler call: on the main thread in the next frame for a script handler, else here.</summary>
        void Deliver(DownloadHandler h, Action call, bool release = false)
        {
            if (!h.OnMainThread) { if (!done) call(); return; }
            Host.Post(() => { if (release) pending.Release(); if (!done) call(); });
        }

        void Finish(string failure, bool bodyComplete)
        {
            var h = downloadHandler;
            Action end = () =>
            {
                lock (gate)
                {
                    if (done) return;
                    if (failure != null) networkError = failure;
                    else if (bodyComplete && h != null)
                    {
                        try { h.CompleteContentInternal(); }
                        catch (Exception e) { Debug.LogException(e); }
                    }
                    if (h != null) h.isDone = true;
                    done = true;
                }
                operation.Done();
            };
            if (h != null && h.OnMainThread && failure == null) Host.Post(end); else end();
        }
    }

    /// <summary>Form fields sent as application/x-www-form-urlencoded.</summary>
    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());
        public Dictionary<string, string> headers => new Dictionary<string, string> { ["Content-Type"] = "application/x-www-form-urlencoded" };
        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields.Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value))));
    }

    public abstract class DownloadHandler : IDisposable
    {
        internal long expected, got;
        internal virtual bool OnMainThread => false;
        public bool isDone { get; internal set; }
        public byte[] data => GetData();
        public string text => GetText();
        public virtual void Dispose() { }

        protected virtual byte[] GetData() => null;
        /// <summary>
        /// Text is always decoded as UTF-8. Unity decodes with the charset named in the response's
        /// Content-Type when there is one.
        /// </summary>
        protected virtual string GetText() { var d = GetData(); return d == null ? null : Encoding.UTF8.GetString(d); }
        protected virtual float GetProgress() => expected > 0 ? Math.Min(1f, (float)got / expected) : 0f;
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void ReceiveContentLength(int contentLength) { }
        protected virtual void CompleteContent() { }

        internal float Progress() => GetProgress();
        internal virtual bool ReceiveDataInternal(byte[] data, int dataLength) => ReceiveData(data, dataLength);
        internal void ReceiveContentLengthInternal(int length) => ReceiveContentLength(length);
        internal void CompleteContentInternal() => CompleteContent();
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();
        protected override byte[] GetData() { lock (buffer) return buffer.ToArray(); }
        protected override bool ReceiveData(byte[] data, int dataLength) { lock (buffer) buffer.Write(data, 0, dataLength); return true; }
    }

    /// <summary>Its overrides are called on the main thread during frames.</summary>
    public class DownloadHandlerScript : DownloadHandler
    {
        readonly byte[] preallocated;
        public DownloadHandlerScript() { }
        public DownloadHandlerScript(byte[] preallocatedBuffer) { preallocated = preallocatedBuffer; }
        internal override bool OnMainThread => true;

        // With a preallocated buffer, the data comes in that buffer, at most its length at a time.
        internal override bool ReceiveDataInternal(byte[] data, int dataLength)
        {
            if (preallocated == null || preallocated.Length == 0) return ReceiveData(data, dataLength);
            for (int at = 0; at < dataLength; at += preallocated.Length)
            {
                int n = Math.Min(preallocated.Length, dataLength - at);
                Buffer.BlockCopy(data, at, preallocated, 0, n);
                if (!ReceiveData(preallocated, n)) return false;
            }
            return true;
        }
    }
}
