// Stand-in for BestHTTP (an HTTP and WebSocket plug-in for Unity), v1 API: an HTTP GET request
// (HTTPRequest) and its response, on HttpClient, with the callback delivered on the main thread as
// the plug-in does. Not the maker's code; written from the calls src/ makes.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace BestHTTP
{
    public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

    public class HTTPRequest
    {
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false });
        readonly Uri uri;
        readonly OnRequestFinishedDelegate callback;

        /// <summary>Null until an answer came; stays null when the request failed (no connection...).</summary>
        public HTTPResponse Response { get; internal set; }

        public HTTPRequest(Uri uri, OnRequestFinishedDelegate callback)
        {
            this.uri = uri;
            this.callback = callback;
        }

        /// <summary>Sends the GET; the callback runs on the main thread in a later frame.</summary>
        public HTTPRequest Send()
        {
            Task.Run(async () =>
            {
                try
                {
                    using (var r = await client.GetAsync(uri))
                        Response = new HTTPResponse((int)r.StatusCode, r.ReasonPhrase, await r.Content.ReadAsByteArrayAsync());
                }
                catch (Exception e) { Debug.LogWarning("HTTPRequest " + uri + " failed: " + e.Message); }
                Host.Post(() => callback?.Invoke(this, Response));
            });
            return this;
        }
    }

    public class HTTPResponse
    {
        public HTTPResponse(int statusCode, string message, byte[] data)
        {
            StatusCode = statusCode;
            Message = message;
            Data = data;
        }

        public int StatusCode { get; }
        public string Message { get; }
        public byte[] Data { get; }
        public string DataAsText => Data == null ? null : Encoding.UTF8.GetString(Data);
    }
}
