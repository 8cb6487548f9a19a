namespace Blocks.Net
{
    /// <summary>
    /// A network over a real connection (TcpSession or WsSession).
    /// </summary>
    public class NetWork : NetWorkBase
    {
        public bool Avaliable()
        {
            return session != null && session.IsConnect();
        }
    }
}
