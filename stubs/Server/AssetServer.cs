// Stand-in for the game backend's file server (asset server and ping server): a plain HTTP server
// that serves one folder on loopback, with byte ranges (single and multipart/byteranges) and the
// If-Match / If-Unmodified-Since / If-Range conditions the client sends. Not the real backend.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Serves files under one root folder over HTTP on 127.0.0.1. When Port is 0, Start asks the
    /// system for a free port and retries up to five times if binding fails. A background thread
    /// accepts requests and passes each to the thread pool. Handle records the request in Requests
    /// under a lock, counts it, reads and discards any body, and calls Serve. Serve answers 405 for
    /// methods other than GET, HEAD and POST, and 404 for a missing file. It checks If-Match or
    /// If-Unmodified-Since (412 on failure) and If-Range, except on POST, which also ignores Range.
    /// It then sends the whole file (200), one range (206), several ranges as multipart (206), or
    /// 416 when no range fits. Stop closes the listener and waits up to two seconds for the accept
    /// thread.
    /// </summary>
    public class AssetServer : IDisposable
    {
        private readonly string root;
        private HttpListener listener;
        private Thread loop;
        private int requestCount;

        public int Port { get; private set; }
        public string Url => "http://127.0.0.1:" + Port + "/";
        public int RequestCount => requestCount;
        /// <summary>"METHOD /path?query" plus " Range: ..." when sent; lock it (or use a copy) to read while serving.</summary>
        public List<string> Requests { get; } = new List<string>();

        public AssetServer(string root, int port = 0)
        {
            this.root = Path.GetFullPath(root);
            Port = port;
        }

        public void Start()
        {
            if (listener != null) return;
            for (int attempt = 0; ; attempt++)
            {
                int port = Port;
                if (port == 0)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    port = ((IPEndPoint) probe.LocalEndpoint).Port;
                    probe.Stop();
                }
                var l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + port + "/");
                try { l.Start(); }
                catch (HttpListenerException) when (Port == 0 && attempt < 5) { l.Close(); continue; }
                listener = l;
                Port = port;
                break;
            }
            var current = listener;
            loop = new Thread(() => Run(current)) { IsBackground = true, Name = "AssetServer" };
            loop.Start();
        }

        public void Stop()
        {
            var l = listener;
            listener = null;
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch (Exception) { }
            loop?.Join(2000);
            loop = null;
        }

        public void Dispose() => Stop();

        private void Run(HttpListener l)
        {
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch (Exception) { break; } // stopped
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                string range = req.Headers["Range"];
                lock (Requests) Requests.Add(req.HttpMethod + " " + req.RawUrl + (range != null ? " Range: " + range : ""));
                Interlocked.Increment(ref requestCount);
                if (req.HasEntityBody) req.InputStream.CopyTo(Stream.Null);
                Serve(req, res, range);
            }
            catch (Exception)
            {
                try { res.Abort(); } catch (Exception) { }
                return;
            }
            try { res.Close(); } catch (Exception) { }
        }

        private void Serve(HttpListenerRequest req, HttpListenerResponse res, string range)
        {
            string method = req.HttpMethod;
            string file = Resolve(req.Url.AbsolutePath);
            if ((method != "GET" && method != "HEAD" && method != "POST") || file == null)
            {
                res.StatusCode = method == "GET" || method == "HEAD" || method == "POST" ? 404 : 405;
                return;
            }
            var info = new FileInfo(file);
            long total = info.Length;
            DateTime modified = info.LastWriteTimeUtc;
            modified = modified.AddTicks(-(modified.Ticks % TimeSpan.TicksPerSecond));
            string etag = "\"" + total.ToString("x") + "-" + info.LastWriteTimeUtc.Ticks.ToString("x") + "\"";
            string lastModified = modified.ToString("R", CultureInfo.InvariantCulture);
            res.Headers["ETag"] = etag;
            res.Headers["Last-Modified"] = lastModified;
            res.Headers["Accept-Ranges"] = "bytes";
            bool body = method != "HEAD";
            if (method == "POST") range = null;
            else
            {
                string ifMatch = req.Headers["If-Match"], ifUnmod = req.Headers["If-Unmodified-Since"];
                if (ifMatch != null ? !MatchesEtag(ifMatch, etag)
                    : ifUnmod != null && TryDate(ifUnmod, out var since) && modified > since)
                {
                    res.StatusCode = 412;
                    return;
                }
                string ifRange = req.Headers["If-Range"];
                if (range != null && ifRange != null)
                {
                    ifRange = ifRange.Trim();
                    bool same = ifRange.StartsWith("\"") || ifRange.StartsWith("W/")
                        ? ifRange == etag
                        : TryDate(ifRange, out var d) && d == modified;
                    if (!same) range = null;
                }
            }
            var parts = range == null ? null : ParseRanges(range, total);
            if (parts != null && parts.Count == 0)
            {
                res.StatusCode = 416;
                res.Headers["Content-Range"] = "bytes */" + total;
                return;
            }
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (parts == null || parts.Count == 1)
                {
                    long s = parts == null ? 0 : parts[0][0], e = parts == null ? total - 1 : parts[0][1];
                    res.StatusCode = parts == null ? 200 : 206;
                    if (parts != null) res.Headers["Content-Range"] = "bytes " + s + "-" + e + "/" + total;
                    res.ContentType = "application/octet-stream";
                    res.ContentLength64 = e - s + 1;
                    if (body) Copy(fs, res.OutputStream, s, e - s + 1);
                    return;
                }
                string boundary = Guid.NewGuid().ToString("N");
                var ms = new MemoryStream();
                foreach (var p in parts)
                {
                    var head = Encoding.ASCII.GetBytes("--" + boundary + "\r\nContent-Type: application/octet-stream\r\nContent-Range: bytes "
                        + p[0] + "-" + p[1] + "/" + total + "\r\n\r\n");
                    ms.Write(head, 0, head.Length);
                    Copy(fs, ms, p[0], p[1] - p[0] + 1);
                    ms.Write(Encoding.ASCII.GetBytes("\r\n"), 0, 2);
                }
                var end = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
                ms.Write(end, 0, end.Length);
                res.StatusCode = 206;
                res.ContentType = "multipart/byteranges; boundary=" + boundary;
                res.ContentLength64 = ms.Length;
                if (body) { ms.Position = 0; ms.CopyTo(res.OutputStream); }
            }
        }

        /// <summary>The file under root for a URL path, or null (outside root, missing, a directory).</summary>
        private string Resolve(string urlPath)
        {
            string rel = Uri.UnescapeDataString(urlPath).TrimStart('/');
            if (rel.Length == 0) return null;
            string full = Path.GetFullPath(Path.Combine(root, rel));
            if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return null;
            return File.Exists(full) ? full : null;
        }

        /// <summary>Satisfiable [start, end] pairs (inclusive); null when the header is malformed (serve whole file).</summary>
        private static List<long[]> ParseRanges(string header, long total)
        {
            header = header.Trim();
            if (!header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return null;
            var list = new List<long[]>();
            foreach (var raw in header.Substring(6).Split(','))
            {
                string spec = raw.Trim();
                int dash = spec.IndexOf('-');
                if (dash < 0) return null;
                string a = spec.Substring(0, dash).Trim(), b = spec.Substring(dash + 1).Trim();
                long s, e;
                if (a.Length == 0)
                {
                    if (!long.TryParse(b, out var n) || n < 0) return null;
                    if (n == 0 || total == 0) continue;
                    s = Math.Max(0, total - n); e = total - 1;
                }
                else
                {
                    if (!long.TryParse(a, out s) || s < 0) return null;
                    if (b.Length == 0) e = total - 1;
                    else if (!long.TryParse(b, out e) || e < s) return null;
                    if (s >= total) continue;
                    e = Math.Min(e, total - 1);
                }
                list.Add(new[] { s, e });
            }
            return list;
        }

        private static bool MatchesEtag(string header, string etag)
        {
            foreach (var t in header.Split(','))
            {
                string v = t.Trim();
                if (v == "*" || v == etag || v == "W/" + etag) return true;
            }
            return false;
        }

        private static bool TryDate(string s, out DateTime d) =>
            DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d);

        private static void Copy(Stream from, Stream to, long start, long count)
        {
            from.Position = start;
            var buf = new byte[81920];
            while (count > 0)
            {
                int n = from.Read(buf, 0, (int) Math.Min(buf.Length, count));
                if (n <= 0) break;
                to.Write(buf, 0, n);
                count -= n;
            }
        }
    }
}
