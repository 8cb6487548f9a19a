using System;
using System.Collections.Generic;
using UnityEngine;

namespace Blocks.Net
{
    /// <summary>
    /// Requests and answers over the networks: an answer goes to the oldest pending request of its
    /// network whose resCode is the answer's opcode; anything else goes to the message handlers of
    /// its opcode, or else to the registered response handler.
    /// </summary>
    public static class NetWrapper
    {
        public class NetRequest
        {
            public uint opCode;
            public uint resCode;
            public byte[] data;
            public Action<NetError, byte[]> resWithError;
            /// <summary>Seconds; 0 or less means RequestTimeOut.</summary>
            public float timeOut;
            /// <summary>Seconds; 0 or less means RequestWarningTime.</summary>
            public float warningTime;
            /// <summary>When set, the request is dropped while one with the same opCode is pending on that network.</summary>
            public bool forbidRepeat;
        }

        private class Pending
        {
            public NetWorkBase net;
            public NetRequest request;
            public float sentAt;
            public bool warned;
        }

        public static float RequestTimeOut = 10f;
        public static float RequestWarningTime = 3f;

        private static readonly List<Pending> pendings = new List<Pending>();
        internal static readonly Dictionary<uint, NetResponseHandler> messageHandlers = new Dictionary<uint, NetResponseHandler>();
        private static Func<uint, NetError, byte[], bool> responseHandler;
        private static Action<bool> warningHandler;
        private static Action<NetError, uint, byte[]> globalErrorHandler;
        private static bool warning;

        /// <summary>
        /// Forgets every pending request and handler, then registers the [MessageHandle] methods.
        /// </summary>
        public static void Init()
        {
            pendings.Clear();
            messageHandlers.Clear();
            responseHandler = null;
            warningHandler = null;
            globalErrorHandler = null;
            warning = false;
            Reflection.Inject();
        }

        /// <summary>
        /// The handler returns true when it has handled the message.
        /// </summary>
        public static void RegisterResponseHandler(Func<uint, NetError, byte[], bool> handler)
        {
            responseHandler = handler;
        }

        /// <summary>
        /// Called with true when a request has waited past its warning time, and with false once
        /// no such request is pending any more.
        /// </summary>
        public static void RegisterWarningHandler(Action<bool> handler)
        {
            warningHandler = handler;
        }

        /// <summary>
        /// Called with (error, opCode, data) of every request that fails.
        /// </summary>
        public static void SetGlobalNetErorrHandler(Action<NetError, uint, byte[]> handler)
        {
            globalErrorHandler = handler;
        }

        /// <summary>
        /// Routes the network's messages here.
        /// </summary>
        public static void Load(NetWorkBase net)
        {
            net.responseHandler = (opcode, netError, bytes) => OnResponse(net, opcode, netError, bytes);
        }

        public static void SendMessage(NetWorkBase net, uint opcode, byte[] message)
        {
            net.SendMessage(opcode, message);
        }

        public static void SendRequest(NetWorkBase net, uint opcode, byte[] message, Action<NetError, byte[]> callback, uint rescode)
        {
            NetRequest req = new NetRequest();
            req.opCode = opcode;
            req.resCode = rescode;
            req.data = message;
            req.resWithError = callback;
            SendRequest(net, req);
        }

        public static void SendRequest(NetWorkBase net, NetRequest req)
        {
            if (req.forbidRepeat && pendings.Exists(p => p.net == net && p.request.opCode == req.opCode))
            {
                Debug.LogWarningFormat("Request {0} is already waiting for its answer", req.opCode);
                return;
            }
            NetWork netWork = net as NetWork;
            if (netWork != null && !netWork.Avaliable())
            {
                Fail(req, NetError.Disconnect);
                return;
            }
            // Pending before it is sent: a simulated server may answer within SendMessage.
            pendings.Add(new Pending { net = net, request = req, sentAt = Time.realtimeSinceStartup });
            net.SendMessage(req.opCode, req.data);
        }

        private static void OnResponse(NetWorkBase net, uint opcode, NetError netError, byte[] bytes)
        {
            Pending pending = pendings.Find(p => p.net == net && p.request.resCode == opcode);
            if (pending != null)
            {
                pendings.Remove(pending);
                if (pending.request.resWithError != null)
                {
                    pending.request.resWithError(netError, bytes);
                }
                return;
            }
            NetResponseHandler handler;
            if (messageHandlers.TryGetValue(opcode, out handler))
            {
                handler(opcode, netError, bytes);
            }
            else if (responseHandler == null || !responseHandler(opcode, netError, bytes))
            {
                Debug.LogWarningFormat("No handler for message {0}", opcode);
            }
        }

        /// <summary>
        /// Called by each network every frame: fails its requests that passed their time-out and
        /// raises or clears the warning.
        /// </summary>
        internal static void Update(NetWorkBase net)
        {
            float now = Time.realtimeSinceStartup;
            foreach (Pending p in pendings.ToArray())
            {
                if (p.net != net) { continue; }
                float elapsed = now - p.sentAt;
                if (elapsed >= (p.request.timeOut > 0 ? p.request.timeOut : RequestTimeOut))
                {
                    pendings.Remove(p);
                    Fail(p.request, NetError.TimeOut);
                }
                else if (elapsed >= (p.request.warningTime > 0 ? p.request.warningTime : RequestWarningTime))
                {
                    p.warned = true;
                }
            }
            bool slow = pendings.Exists(p => p.warned);
            if (slow != warning)
            {
                warning = slow;
                if (warningHandler != null)
                {
                    warningHandler(slow);
                }
            }
        }

        private static void Fail(NetRequest req, NetError netError)
        {
            Debug.LogWarningFormat("Request {0} failed: {1}", req.opCode, netError);
            if (req.resWithError != null)
            {
                req.resWithError(netError, null);
            }
            if (globalErrorHandler != null)
            {
                globalErrorHandler(netError, req.opCode, req.data);
            }
        }
    }
}
