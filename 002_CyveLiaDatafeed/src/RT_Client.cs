using CyveLia.Datafeed;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ConstrainedExecution;



namespace CyveLia.Datafeed
{
    ///<summary>
    /// This delegate prototype is used for real-time control message handling.
    /// Will be called whenever a control message is received
    /// 
    /// @param isConnected Whether the client is currently connected.
    /// @param msg The RTMessage object (containing the control message) passed back to the client
    /// </summary>
    ///
    public delegate void ControlMessageDelegate(bool isConnected, RTMessage msg);
    /// <summary> This delegate prototype is used to "wait" on a blocking call (non futures) to complete
    /// </summary>
    public delegate void NotifyDelegate();
    /// <summary>
    /// This delegate prototype is used for real-time message handling.
    /// All the messaging is handled from your delegate
    /// </summary>
    /// <param name="sub">The subscription that is responsible for generating this message</param>
    /// <param name="msg">The RTMessage object (containing the control message) passed back to the client</param>
    /// <param name="rec">If the message contains result data, then this is used</param>
    public delegate void OnMessageDelegate(RTSubscription sub, RTMessage msg, RTRecord rec);

    /// <summary> Used to identify the request type when making a query</summary>
    public enum RequestType
    {
        /// <summary> Issues a new subscription. If a subscription already exists for all or part of the provided `symbols` and `fields`, then only the non-overlapping symbols and/or fields will be subscribed to. </summary>
        Watch = 1,
        /// <summary> Issues a snapshot request. The next available results for the provided `symbols` and `fields` will be retrieved. </summary>
        Snap = 2,
        /// <summary> Cancels an existing subscription or a snapshot request in progress. Can be used to cancel individual `symbols`, individual `fields` or all. </summary>
        Cancel = 3,
        /// <summary> Performs a login. </summary>
        Login = 4,
        /// <summary> Performs a logout. </summary>
        Logout = 5
    };
    /// <summary> Used to identify what symbol type is being used. </summary>
    public enum SymbolType
    {
        /// <summary> Unknown symbol </summary>
        Unknown,
        /// <summary> Native symbol specification </summary>
        Native,
        /// <summary> CUSIP Symbol specification </summary>
        CUSIP,
        /// <summary> ISIN Symbol specification </summary>
        ISIN,
        /// <summary> SEDOL Symbol specification </summary>
        SEDOL
    };
}
