// Stand-in for BestHTTP (an HTTP and WebSocket plug-in for Unity), v1 API: the WebSocket client,
// on System.Net.WebSockets.ClientWebSocket, with its events delivered on the main thread as the
// plug-in does. Not the maker's code; written from the calls src/ makes.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BestHTTP.WebSocket
{
    public delegate void OnWebSocketOpenDelegate(WebSocket webSocket);
    public delegate void OnWebSocketMessageDelegate(WebSocket webSocket, string message);
    public delegate void OnWebSocketErrorDelegate(WebSocket webSocket, Exception ex);
    public delegate void OnWebSocketClosedDelegate(WebSocket webSocket, UInt16 code, string message);

    public class WebSocket
    {
        readonly Uri uri;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);

        public OnWebSocketOpenDelegate OnOpen;
        /// <summary>Text frames; binary frames are not delivered.</summary>
        public OnWebSocketMessageDelegate OnMessage;
        public OnWebSocketErrorDelegate OnError;
        public OnWebSocketClosedDelegate OnClosed;

        /// <summary>The upgrade request; its Response is set when the server refused the upgrade.</summary>
        public HTTPRequest InternalRequest { get; }
        public bool IsOpen => socket.State == WebSocketState.Open;

        public WebSocket(Uri uri)
        {
            this.uri = uri;
            InternalRequest = new HTTPRequest(uri, null);
            socket.Options.Proxy = null;
            socket.Options.CollectHttpResponseDetails = true;
        }

        /// <summary>Connects in the background; OnOpen, then OnMessage per text frame, then OnClosed or OnError follow in frames.</summary>
        public void Open()
        {
            Task.Run(Run);
        }

        async Task Run()
        {
            try
            {
                await socket.ConnectAsync(uri, CancellationToken.None);
                Host.Post(() => OnOpen?.Invoke(this));
                var buffer = new byte[8192];
                var message = new MemoryStream();
                while (true)
                {
                    var r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        if (socket.State == WebSocketState.CloseReceived)
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        ushort code = (ushort)(r.CloseStatus ?? WebSocketCloseStatus.Empty);
                        string reason = r.CloseStatusDescription;
                        Host.Post(() => OnClosed?.Invoke(this, code, reason));
                        return;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    if (r.MessageType == WebSocketMessageType.Text)
                    {
                        string text = Encoding.UTF8.GetString(message.ToArray());
                        Host.Post(() => OnMessage?.Invoke(this, text));
                    }
                    message.SetLength(0);
                }
            }
            catch (Exception e)
            {
                if (socket.HttpStatusCode != 0 && socket.State != WebSocketState.Open)
                    InternalRequest.Response = new HTTPResponse((int)socket.HttpStatusCode, socket.HttpStatusCode.ToString(), null);
                Host.Post(() => OnError?.Invoke(this, e));
            }
        }

        /// <summary>Sends one binary frame, after the frames sent before it; ignored unless open.</summary>
        public async void Send(byte[] data)
        {
            await sending.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsOpen) await socket.SendAsync(new ArraySegment<byte>(data ?? new byte[0]), WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e) { Host.Post(() => OnError?.Invoke(this, e)); }
            finally { sending.Release(); }
        }

        /// <summary>Starts the closing handshake; OnClosed follows when the server answers.</summary>
        public async void Close()
        {
            try
            {
                if (IsOpen) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception) { }
        }
    }
}
