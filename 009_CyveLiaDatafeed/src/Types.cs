using System;
using System.Collections.Concurrent;

namespace CyveLia.Datafeed
{
    /**
     * Parameterless notification callback.
     */
    public delegate void NotifyDelegate();
    /**
     * Callback that handles connection status (connect/disconnect) messages.
     * @see RTConsumer#open(const Config& o)
     */
    public delegate void ControlMessageDelegate(bool isConnected, RTMessage msg);
    /**
     * Callback that handles data messages.
     * @see RTSubscription#RTSubscription(RTRequest& req, RTConsumer& consumer, OnMessageDelegate cb)
     * @see RTConsumer#subscribe(RTRequest req, OnMessageDelegate cb)
     */
    public delegate void OnMessageDelegate(RTSubscription sub, RTMessage msg, RTRecord rec);
    
#pragma warning disable 1591
    /// <summary>
    /// Start and End bracket the error codes, which count down by one from Unknown (-51) to Access
    /// (-64). NoError alone is zero.
    /// </summary>
    public enum ErrorCode
    {
        NoError = 0,
        Start   = -50,
        Unknown = -51,
        NoServ  = -52,
        NotFound = -53,
        Rename = -54,
        TimedOut = -55,
        Exists = -56,
        Limit = -57,
        Protocol  = -58,
        Inval = -59,
        Resource = -60,
        NoConn = -61,
        Version = -62,
        Shutdown = -63,
        Access = -64,
        End =-65
    };

    /// <summary>
    /// Values rise from All = 0 to None = 6 in declaration order, so reordering the members changes
    /// their numbers.
    /// </summary>
    public enum LogLevel
    {
        All = 0,
        Debug,
        Info,
        Warning,
        Error,
        Panic,
        None
    };
#pragma warning restore 1591
}
