namespace Blocks.Net
{
    /// <summary>
    /// A connection to a game server: frames go out with SendMessage, and whatever has arrived is
    /// handed to the response delegate on Flush, which the owner calls once per frame.
    /// </summary>
    public interface ISession
    {
        NetConnectAsync Dial(string ipAddress, int port, string args);
        void SendMessage(uint opcode, byte[] bytes);
        void SetResponseDelegate(IResponseDelegate res);
        void Flush();
        bool IsConnect();
        void Close();
        void Dispose();
        int GetBufferSize();
    }
}
