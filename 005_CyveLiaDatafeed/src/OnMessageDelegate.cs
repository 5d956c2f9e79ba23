namespace CyveLia.Datafeed
{
    /// <summary>
    /// User defined message handler callback to be registered with subscriptions.
    /// </summary>
    /// <param name="sub">Subscription to receive messages.</param>
    /// <param name="msg">Message to be processed.</param>
    /// <param name="rec">Message record contained in msg.</param>
    public delegate void OnMessageDelegate(RTSubscription sub, RTMessage msg, RTRecord rec);
}
