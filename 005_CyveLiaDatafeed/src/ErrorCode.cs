namespace CyveLia.Datafeed
{
    /// <summary>
    /// Return the code from RTMessage.Code for CyveLia generated error messages.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Return a message code for no error returned
        /// </summary>
        NoError = 0, 

        /// <summary>
        /// Start marker of the error code range, not an actual error message
        /// </summary>
        Start = -50,

        /// <summary>
        /// Unknown error
        /// </summary>
        Unknown = -51,

        /// <summary>
        /// No requested service
        /// </summary>
        NoServ = -52, 

        /// <summary>
        /// Key Not Found
        /// </summary>
        NotFound = -53, 

        ///<summary>
        /// 	Key was renamed
        /// </summary>
        Rename = -54,

        /// <summary>
        /// Response timed out
        /// </summary>
        TimedOut = -55, 

        /// <summary>
        /// Key already exists
        /// </summary>
        Exists = -56, 

        /// <summary>
        /// Limits exceeded 
        /// </summary>
        Limit = -57, 

        /// <summary>
        /// FDS Protocol error 
        /// </summary>
        Protocol = -58, 

        /// <summary>
        /// Invalid request 
        /// </summary>
        Inval = -59, 

        ///<summary>
        /// 	Resource is busy
        /// </summary>
        Resource = -60,

        /// <summary>
        /// No FDS connection available
        /// </summary>
        NoConn = -61,

        /// <summary>
        /// wrong SDK version available
        /// </summary>
        Version = -62,

        /// <summary>
        /// Service terminated (shutdown)
        /// </summary>
        Shutdown = -63,

        /// <summary>
        /// No permission to get pricing data 
        /// </summary>
        Access = -64, 

        /// <summary>
        /// End marker, current or max error code, not an actual error message
        /// </summary>
        End = -65
    }
}
