/*
 * Runs a TCP session with length-prefixed frames: a 2-byte total length that counts the 6-byte
 * header, then a 4-byte opcode, then the payload. Dial connects in the background and reports
 * through the returned NetConnectAsync. Sends build a frame and write it under a lock. Reads
 * happen only when the caller calls Flush, which delivers at most one frame, or one piece of a
 * frame, to the response delegate. A frame that has not fully arrived is kept in remain across
 * Flush calls. SetResponseDelegate must be called before data is flushed.
 */
using UnityEngine;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Blocks.Net
{
    public class TcpSession : ISession
    {
        /// <summary>
        /// Partly received frame body: pointer counts the bytes already read into bytes, and left
        /// is what is still missing.
        /// </summary>
        private class Pack
        {
            public int length;
            public uint opcode;
            public int left => length - pointer;
            public int pointer;
            public byte[] bytes;

            public Pack(uint p_opcode, int p_length)
            {
                length = p_length;
                opcode = p_opcode;
                pointer = 0;
                bytes = new byte[p_length];
            }
        }

        const int PACK_HEAD_SIZE = 6;
        const int PACK_LEN_SIZE = 2;
        const int PACK_OP_SIZE = 4;
        /// <summary>
        /// Send and receive timeouts in milliseconds.
        /// </summary>
        const int TIMEOUT = 3000;
        const int RECEIVEBUFFERSIZE = 65535;
        const int SENDBUFFERSIZE = 65535;

        TcpClient client;
        NetworkStream stream;
        Pack remain;
        IResponseDelegate responseDelegate;
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public NetConnectAsync Dial(string ipAddress, int port, string args)
        {
            NetConnectAsync connectAsync = new NetConnectAsync(3f);
            this.dial(connectAsync, ipAddress, port, args);
            return connectAsync;
        }

        private async void dial(NetConnectAsync connectAsync, string ipAddress, int port, string args)
        {
            try
            {
                string address = "";
                AddressFamily addressFamily = AddressFamily.InterNetwork;
                // Resolves the address and the address family used to build the TcpClient; a
                // non-empty resolved address replaces the given one.
                NetWorkSupport.getIPType(ipAddress, port.ToString(), out address, out addressFamily);
                if (!string.IsNullOrEmpty(address))
                {
                    ipAddress = address;
                }
                client = new TcpClient(addressFamily);
                client.SendTimeout = TIMEOUT;
                client.ReceiveTimeout = TIMEOUT;
                client.ReceiveBufferSize = RECEIVEBUFFERSIZE;

                UnityEngine.Debug.LogFormat("Try to connect server {0} : {1}", ipAddress, port);
                await client.ConnectAsync(ipAddress, port);
                // If connectAsync has already finished by the time the connect completes, the
                // connection is closed and SetDone is not called again.
                if(connectAsync.IsDone())
                {
                    client.Close();
                    return;
                }
                if (client.Connected)
                {
                    UnityEngine.Debug.LogFormat("Connect to server success!");
                    stream = client.GetStream();
                }
                else
                {
                    UnityEngine.Debug.LogFormat("Connect to server failed!");
                }
                connectAsync.SetDone(client.Connected);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogErrorFormat("Dila Server {0} Error:{1}", ipAddress, e.Message);
                connectAsync.SetDone(false);
            }
        }

        public void SendMessage(uint opcode, byte[] bytes)
        {
            sendMessage(opcode, bytes);
        }

        /// <summary>
        /// Fire-and-forget write; with several quick calls, each write waits for the one before it.
        /// </summary>
        private async void sendMessage(uint opcode, byte[] bytes)
        {
            if (client == null) { return; }
            if (stream == null) { return; }
            if (!stream.CanWrite)
            {
                Close();
                Debug.LogError("Cant write to stream,close client");
                return;
            }
            using (var ms = new MemoryStream())
            {
                // The length field counts header plus payload, so a 10-byte payload gives 16. The
                // ushort cast keeps only the low 16 bits, so payloads above 65529 bytes give a
                // wrapped length.
                var pLen = BitConverter.GetBytes((ushort)(PACK_HEAD_SIZE + (bytes == null ? 0 : bytes.Length)));
                ms.Write(pLen, 0, PACK_LEN_SIZE);
                var pOp = BitConverter.GetBytes(opcode);
                ms.Write(pOp, 0, PACK_OP_SIZE);
                if (bytes != null)
                {
                    ms.Write(bytes, 0, bytes.Length);
                }
                // The frame is fully built before the lock is taken, so only the write itself is
                // serialized, and frames from overlapping calls do not interleave on the stream.
                var chunk = ms.ToArray();
                await sendLock.WaitAsync();
                try
                {
                    await stream.WriteAsync(chunk, 0, chunk.Length);
                }
                catch (Exception e)
                {
                    Debug.LogError("There is someting wrong with network stream:" + e.Message);
                    // A failed write closes the connection, and this frame is dropped.
                    client.Close();
                }
                finally
                {
                    sendLock.Release();
                }
            }
        }

        public void SetResponseDelegate(IResponseDelegate res)
        {
            responseDelegate = res;
        }

        /// <summary>
        /// Each call handles at most one frame or one piece of a frame, so the caller must keep
        /// calling it to keep up with incoming data.
        /// </summary>
        public void Flush()
        {
            ReadOnePack();
        }

        private void ReadOnePack()
        {
            if (client == null) { return; }
            if (stream == null) { return; }
            if (!client.Connected) { return; }
            if (!stream.CanRead) { return; }
            var remain_client = client.Available;
            // A new pack waits for its whole 6-byte header; a partial pack takes any bytes waiting.
            if (remain_client < (remain != null ? 1 : PACK_HEAD_SIZE)) { return; }
            if (remain != null)
            {
                var length = Mathf.Min(remain.left, remain_client);
                // Read may return fewer bytes than asked, so the pointer advances by the count
                // actually read, and the next Flush continues from there.
                remain.pointer += stream.Read(remain.bytes, remain.pointer, length);
                if (remain.left <= 0)
                {
                    responseDelegate.OnResponse(remain.opcode, NetError.OK, remain.bytes);
                    remain = null;
                }
                return;
            }
            var head_buffer = new byte[PACK_HEAD_SIZE];
            remain_client -= stream.Read(head_buffer, 0, PACK_HEAD_SIZE);
            // Header fields are read in BitConverter's machine byte order, matching how
            // sendMessage writes them.
            var pack_len = BitConverter.ToUInt16(head_buffer, 0);
            var op = BitConverter.ToUInt32(head_buffer, PACK_LEN_SIZE);
            // From here pack_len is the body size, so a length field of 16 gives 10 body bytes.
            pack_len -= PACK_HEAD_SIZE;
            // A header-only frame is delivered at once with an empty body.
            if (pack_len == 0)
            {
                responseDelegate.OnResponse(op, NetError.OK, new byte[0]);
                return;
            }
            // When the body is not all waiting, the available bytes start a partial frame that
            // later Flush calls complete.
            if (remain_client < pack_len)
            {
                remain = new Pack(op, pack_len);
                remain.pointer += stream.Read(remain.bytes, remain.pointer, remain_client);
            }
            else
            {
                var bytes = new byte[pack_len];
                stream.Read(bytes, 0, bytes.Length);
                responseDelegate.OnResponse(op, NetError.OK, bytes);
            }
        }

        private void ReadAllPack()
        {
        }

        public bool IsConnect()
        {
            if (client == null) { UnityEngine.Debug.LogError("TcpSession Client is null"); return false; }
            if (stream == null) { UnityEngine.Debug.LogError("TcpSession Stream is null"); return false; }
            if (!client.Connected) { UnityEngine.Debug.LogError("TcpSession is not connected"); return false; }
            try
            {
                // Poll reporting readable while no bytes are available is the socket sign that the
                // peer has closed the connection.
                bool isavaiable = !(client.Client.Poll(1, SelectMode.SelectRead) && client.Client.Available == 0);
                if(!isavaiable)
                {
                    UnityEngine.Debug.LogError("TcpSession is not avaiable");
                }
                return isavaiable;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Close()
        {
            if (client == null) { return; }
            if (stream == null) { client.Close(); return; }
            stream.Flush();
            stream.Close();
            client.Close();
        }

        /// <summary>
        /// Reads and drops every byte waiting in the socket, and any partial frame, without closing
        /// the connection.
        /// </summary>
        public void Dispose()
        {
            if (stream == null) { return; }
            if (!stream.CanRead) { return; }
            byte[] buf = new byte[4096];
            while (client.Available > 0)
            {
                stream.Read(buf, 0, buf.Length);
            }
            remain = null;
            stream.Flush();
        }

        /// <summary>
        /// Number of received bytes waiting in the socket, or 0 when there is no readable stream.
        /// </summary>
        public int GetBufferSize()
        {
            if (stream == null || !stream.CanRead) { return 0; }
            return client.Available;
        }
    }
}
