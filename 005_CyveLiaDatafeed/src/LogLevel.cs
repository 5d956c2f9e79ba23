namespace CyveLia.Datafeed
{
    /// <summary>
    /// Logging levels used for logging.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Log debug, info, warn, error, panic (associated integer value is 0). Same as rt_Debug.
        /// </summary>
        All,

        /// <summary>
        /// Log debug messages (1).
        /// </summary>
        Debug,

        /// <summary>
        /// Log info messages (2).
        /// </summary>
        Info,

        /// <summary>
        /// Log warning messages (3).
        /// </summary>
        Warning,

        /// <summary>
        /// Log error messages (4).
        /// </summary>
        Error,

        /// <summary>
        /// Log panic messages (5).
        /// </summary>
        Panic,

        /// <summary>
        /// Log nothing (6).
        /// </summary>
        None
    }
}
