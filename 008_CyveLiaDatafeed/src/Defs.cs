/*
 * Declares the error codes, logging levels and callback signatures shared across the datafeed
 * wrapper; the message callback receives the subscription that a message belongs to, together with
 * the message and its record.
 */
using System;

namespace CyveLia.Datafeed
{
    #region Enums
    /// <summary>
    /// Error codes reported by the realtime library.
    /// </summary>
    public enum ErrorCode
    {
        NoError = 0,
        /// <summary>
        /// Failure codes are negative and run from Start at -50 down to End at -65, with NoError
        /// alone at zero.
        /// </summary>
        Start = -50,
        Unknown = -51,
        NoServ = -52,
        NotFound = -53,
        Rename = -54,
        TimedOut = -55,
        Exists = -56,
        Limit = -57,
        Protocol = -58,
        Inval = -59,
        Resource = -60,
        NoConn = -61,
        Version = -62,
        Shutdown = -63,
        Access = -64,
        End = -65
    }

    /// <summary>
    /// Enum for logging levels
    /// </summary>
    public enum LogLevel
    {
        All,
        Debug,
        Info,
        Warning,
        Error,
        Panic,
        None
    }
    #endregion

    #region delegates
    public delegate void NotifyDelegate();
    public delegate void OnMessageDelegate(RTSubscription sub, RTMessage msg, RTRecord rec);
    public delegate void ControlMessageDelegate(Boolean isConnected, RTMessage msg);
    #endregion
}
