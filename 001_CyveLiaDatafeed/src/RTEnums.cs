using System;

namespace CyveLia.Datafeed
{

/**
* \enum ErrorCode.
*/
public enum ErrorCode
{
    NoError = 0,
    /// <summary>
    /// Every failure code lies between -50 and -65, with Start and End as the outermost values.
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
};

    /**
* \enum LogLevel.
*/
public enum LogLevel
{
    All = 0,
    /// <summary>
    /// Values count up from All = 0, so Debug is 1 and None is 6.
    /// </summary>
    Debug, Info, Warning, Error, Panic, None
};

/**
* Delegates to process notifications.
*/
public delegate void OnMessageDelegate(RTSubscription sub, RTMessage msg, RTRecord rec);

/**
* Delegates to process control messages.
*/
public delegate void ControlMessageDelegate(bool isConnected, RTMessage msg);

/**
* Delegates to process diagnostics messages.
*/

public delegate void NotifyDelegate();

}
