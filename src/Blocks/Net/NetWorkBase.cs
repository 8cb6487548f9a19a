using System;
using System.Collections;
using UnityEngine;

namespace Blocks.Net
{
    /// <summary>
    /// A network as a scene object: owns one session of its method, flushes it every frame and
    /// hands what it reads to the handler NetWrapper.Load sets.
    /// </summary>
    public abstract class NetWorkBase : MonoBehaviour, IResponseDelegate
    {
        public string sessionTag;
        public NetWorkMethod method;

        protected ISession session;
        internal NetResponseHandler responseHandler;

        /// <summary>
        /// Closes any earlier session and starts a new one; onDone runs once it has connected or
        /// given up (the session's NetConnectAsync timed out).
        /// </summary>
        public virtual void Dial(string ip, int port, string args, Action onDone)
        {
            Close();
            session = method == NetWorkMethod.WebSocket ? (ISession)new WsSession() : new TcpSession();
            session.SetResponseDelegate(this);
            StartCoroutine(WaitConnect(session, session.Dial(ip, port, args), onDone));
        }

        private IEnumerator WaitConnect(ISession s, NetConnectAsync connectAsync, Action onDone)
        {
            // A TcpSession sets its connectAsync done once connected, so only the WebSocket session is asked.
            while (!connectAsync.IsDone() && (s is TcpSession || !s.IsConnect()))
            {
                yield return null;
            }
            if (onDone != null)
            {
                onDone();
            }
        }

        public virtual void SendMessage(uint opcode, byte[] bytes)
        {
            if (session != null)
            {
                session.SendMessage(opcode, bytes);
            }
        }

        public void OnResponse(uint opcode, NetError netError, byte[] bytes)
        {
            if (responseHandler != null)
            {
                responseHandler(opcode, netError, bytes);
            }
        }

        public virtual void Close()
        {
            if (session != null)
            {
                session.Close();
            }
        }

        public virtual void Dispose()
        {
            if (session != null)
            {
                session.Dispose();
            }
        }

        public void Destroy()
        {
            Destroy(gameObject);
        }

        public virtual int GetBufferSize()
        {
            return session == null ? 0 : session.GetBufferSize();
        }

        /// <summary>
        /// A destroyed network drops its connection.
        /// </summary>
        protected virtual void OnDestroy()
        {
            Close();
        }

        protected virtual void Update()
        {
            if (session != null)
            {
                session.Flush();
            }
            NetWrapper.Update(this);
        }
    }
}
