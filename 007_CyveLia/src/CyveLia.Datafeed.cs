/*
 * Declares the int-backed enums used across the datafeed code: control states and commands, error
 * codes, and log levels.
 */
namespace CyveLia
{
    namespace Datafeed
    {
        public enum ControlType : int
        {
            /// <summary>
            /// UNKNOWN is zero, so a default ControlType reads as UNKNOWN.
            /// </summary>
            UNKNOWN = 0,

            DISCONNECTED = 1,

            CONNECTED = 2,

            SERVICE_ENABLE = 3,

            SERVICE_DISCONNECT = 4,

            SERVICE_DISABLE = 5,

            TERMINATE = 6,

            AGGREGATION_ENABLE = 7,

            AGGREGATION_DISABLE = 8,
        }

        public enum ErrorCode : int
        {
            NoError = 0,

            /// <summary>
            /// Every failure code is negative and together they fill -51 to -64; NoError alone is
            /// zero.
            /// </summary>
            Unknown = -51,

            NoServ = -52,

            NotFound = -53,

            Rename = -54,

            Exists = -56,

            Limit = -57,

            Protocol = -58,

            Inval = -59,

            Resource = -60,

            NoConn = -61,

            Version = -62,

            Shutdown = -63,

            Access = -64,

            /// <summary>
            /// -55 is declared here, out of numeric order, so declaration order does not match
            /// value order.
            /// </summary>
            TimedOut = -55,
        }

        public enum LogLevel : int
        {
            All = 0,

            Debug = 1,

            Info = 2,

            Warning = 3,

            Error = 4,

            /// <summary>
            /// No member has the value 5, so casting 5 gives an unnamed LogLevel.
            /// </summary>
            None = 6,
        }
    }
}
