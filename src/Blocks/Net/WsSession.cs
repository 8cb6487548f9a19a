/*
 * Wraps a BestHTTP WebSocket behind the same session interface as the TCP session. Every incoming
 * text message is queued with the fixed OP_CODE and an OK status. Flush hands at most one queued
 * message per call to the response delegate as UTF-8 bytes. Outgoing bytes go out as they are,
 * with no opcode or header. Dial builds the URL and opens the socket right away.
 */
using System;
using BestHTTP.WebSocket;
using UnityEngine;

namespace Blocks.Net
{
    public class WsSession : ISession
    {
        /// <summary>
        /// Opcode given to every received message, since text messages carry none of their own.
        /// </summary>
        const int OP_CODE = 10000000;
        const int TIMEOUT = 3000;

        private WebSocket client;
        IResponseDelegate responseDelegate;
        private string url = "ws://192.168.0.137:8036/socket.io/";
        System.Collections.Generic.Queue<Pack> packBuffer = new System.Collections.Generic.Queue<Pack>();

        private void InitClient()
        {
            client = new WebSocket(new Uri(url));
            client.OnOpen += OnOpen;
            client.OnMessage += OnMessageReceived;
            client.OnError += OnError;
            client.OnClosed += OnClosed;
            client.Open();
        }

        /// <summary>
        /// Detaches every handler before dropping the socket, so callbacks from the closed socket
        /// no longer reach this session.
        /// </summary>
        private void ResetClient()
        {
            client.OnOpen = null;
            client.OnMessage = null;
            client.OnError = null;
            client.OnClosed = null;
            client = null;
        }

        private void OnOpen(WebSocket ws)
        {
        }

        private void OnMessageReceived(WebSocket ws, string message)
        {
            var newPack = new Pack();
            newPack.opcode = OP_CODE;
            newPack.netError = NetError.OK;
            newPack.data = message;
            packBuffer.Enqueue(newPack);
        }

        private void OnClosed(WebSocket ws, UInt16 code, string message)
        {
        }

        private void OnDestroy()
        {
            // Close the websocket if it's not closed already.
            if (client != null && client.IsOpen)
            {
                client.Close();
                ResetClient();
            }
        }

        private void OnError(WebSocket ws, Exception ex)
        {
            string errorMsg = string.Empty;
            // The server's status code and message are added only when an HTTP response exists,
            // and they are shown only when ex is null.
            if (ws.InternalRequest.Response != null)
            {
                errorMsg = string.Format("Status Code from Server: {0} and Message: {1}",
                                            ws.InternalRequest.Response.StatusCode,
                                                ws.InternalRequest.Response.Message);
            }

            Debug.LogFormat("An error occured: {0}\n",
                (ex != null ?
                    ex.Message :
                    "Unknown Error " + errorMsg));
        }

        private byte[] getBytes(string message)
        {
            return System.Text.Encoding.UTF8.GetBytes(message);
        }

        public NetConnectAsync Dial(string ipAddress, int port, string args)
        {
            url = string.Format("{0}:{1}{2}", ipAddress, port, args);
            NetConnectAsync connectAsync = new NetConnectAsync(3f);
            try
            {
                InitClient();
                UnityEngine.Debug.LogFormat("Try to connect server {0} ", url);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogErrorFormat("Dila Server {0} Error:{1}", url, e.Message);
            }
            return connectAsync;
        }

        public void SendMessage(uint opcode, byte[] bytes)
        {
            // The opcode is not sent; only the bytes are.
            if (client == null) { return; }
            client.Send(bytes);
        }

        public void SetResponseDelegate(IResponseDelegate res)
        {
            responseDelegate = res;
        }

        public void Flush()
        {
            // Messages stay queued while no delegate is set, and they are delivered once one is.
            if (packBuffer.Count <= 0) { return; }
            if (responseDelegate == null) { return; }
            var pack = packBuffer.Dequeue();
            responseDelegate.OnResponse(pack.opcode, pack.netError, getBytes(pack.data));
        }

        public bool IsConnect()
        {
            if (client == null) { UnityEngine.Debug.LogError("Websocket Client is null"); return false; }
            return client.IsOpen;
        }

        /// <summary>
        /// Closes the socket but keeps the reference, so IsConnect reads its IsOpen state
        /// afterwards.
        /// </summary>
        public void Close()
        {
            if (client == null) { return; }
            client.Close();
        }

        /// <summary>
        /// Drops queued messages without closing the socket.
        /// </summary>
        public void Dispose()
        {
            packBuffer.Clear();
        }

        /// <summary>
        /// Always 0; queued messages are not counted here.
        /// </summary>
        public int GetBufferSize()
        {
            return 0;
        }

        private class Pack
        {
            public uint opcode;
            public NetError netError;
            public string data;

            public Pack() { }
            public Pack(uint _opcode, NetError _netError, string _data)
            {
                opcode = _opcode;
                netError = _netError;
                data = _data;
            }
        }
    }
}
