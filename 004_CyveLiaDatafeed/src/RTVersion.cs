/*
 * Holds the native library name and the version label logged at startup, along with the
 * request-type and symbol-type enums and two notification delegate types.
 */
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    class RTVersion
    {
        // "5.9.0.0" 
        const string FDSRT_MAJOR_VERSION = "5";
        const string FDSRT_MINOR_VERSION = "9";
        const string FDSRT_REVISION = "0";
        const string FDSRT_BUILD_NUMBER = "0";
        const string FDSRT_DEBUG_STRING = "Debug ";

        const string FIRE_MSC_VERSION = "vc141";
        const string FIRE_PROCESSOR_ARCHITECTURE = "x86_";
        const string FIRE_ADDRESS_WIDTH = "win64";
        const string FIRE_DEBUG_FLAG = "d";

        /// <summary>
        /// Concatenates to the same library name that RTFieldMap's DllImport attributes write out
        /// literally.
        /// </summary>
        internal const string FDSRTC_LIB_NAME = "fdsrtc_" + FIRE_MSC_VERSION + "_"
            + FIRE_PROCESSOR_ARCHITECTURE + FIRE_ADDRESS_WIDTH + FIRE_DEBUG_FLAG;

        static string EDFRuntimePlatform
        {
            get
            {
                // Windows gives Win64 and Linux gives Linux64; any other OS falls back to x64.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return "Win64";
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    return "Linux64";
                }
                else
                {
                    return "x64";
                }
            }
        }

        internal static string EDFVersionLabel
        {
            get
            {
                // The platform word comes from EDFRuntimePlatform and the numbers are the four
                // version constants joined with dots.
                return $"EDF {EDFRuntimePlatform} Debug .Net Standard (Wrapper) " +
                    $"{FDSRT_MAJOR_VERSION}.{FDSRT_MINOR_VERSION}.{FDSRT_REVISION}.{FDSRT_BUILD_NUMBER}";
            }
        }

        internal static void PrintVersion()
        {
            RTLogger.Log(LogLevel.Info, ".Net version: " + EDFVersionLabel);
        }
    }

    public enum RequestType
    {
        /// <summary>
        /// The values after Watch count up from 1, so Snap is 2, Cancel 3, Login 4 and Logout 5.
        /// </summary>
        Watch = 1,
        Snap,
        Cancel,
        Login, // internal use
        Logout // internal use
    };

    public enum SymbolType
    {
        Unknown = 0,
        Native,
        CUSIP,
        ISIN,
        SEDOL
    };

    public delegate void NotifyDelegate();
    public delegate void ControlMessageDelegate(bool isConnected, RTMessage msg);
}
