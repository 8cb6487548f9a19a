namespace Blocks.Net
{
    /// <summary>
    /// The session kind of a network; Lua passes it as its int value.
    /// </summary>
    public enum NetWorkMethod
    {
        TCP = 0,
        WebSocket = 1,
    }
}
