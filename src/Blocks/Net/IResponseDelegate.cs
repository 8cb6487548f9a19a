namespace Blocks.Net
{
    /// <summary>
    /// Receives each message a session reads.
    /// </summary>
    public interface IResponseDelegate
    {
        void OnResponse(uint opcode, NetError netError, byte[] bytes);
    }
}
