namespace Blocks.Net
{
    /// <summary>
    /// A server inside the client that a NetSimulator sends its messages to; it answers through
    /// the handler it is given.
    /// </summary>
    public interface ISimulatorServer
    {
        void OnReceiveRequest(uint opcode, byte[] data);
        void SetResponseHandler(NetResponseHandler handler);
    }
}
