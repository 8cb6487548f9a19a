/*
 * Declares the callback for a network reply, which receives the reply's opcode, a NetError and the
 * raw reply bytes.
 */
namespace Blocks.Net
{
    public delegate void NetResponseHandler(uint opcode, NetError netError, byte[] bytes);
}
