namespace CyveLia.Datafeed
{
    /// <summary>
    /// Consumer callbacks used for tracking connectivity of the
    /// underlying connection as well as status messages (errors and closes).
    /// </summary>
    /// <param name="isConnected">Connection status indicator.</param>
    /// <param name="msg">
    /// The message (error or close) associated with the call.
    /// </param>
    public delegate void ControlMessageDelegate(bool isConnected, RTMessage msg);
}
