namespace Blocks.Net
{
    /// <summary>
    /// Result of a request; Lua receives it as its int value.
    /// </summary>
    public enum NetError
    {
        OK = 0,
        /// <summary>No answer came within the request's time-out.</summary>
        TimeOut = 1,
        /// <summary>The request was sent on a network that is not connected.</summary>
        Disconnect = 2,
    }
}
