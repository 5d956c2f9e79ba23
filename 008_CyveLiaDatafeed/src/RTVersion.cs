using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// The RTVersion class. Holds the NetStandard realtime library version info
    /// </summary>
    internal class RTVersion
    {
        /// <summary>
        /// Major version as string number version
        /// </summary>
        private const String FDSRT_MAJOR_VERSION = "5";

        /// <summary>
        /// Minor version as string number
        /// </summary>
        private const String FDSRT_MINOR_VERSION = "9";

        /// <summary>
        /// Revision number. Used for quick library fixes. Always '0' for fsdrt
        /// </summary>
        private const String FDSRT_REVISION = "0";

        /// <summary>
        /// Unique build number for identifying the source 
        /// </summary>
        private const String FDSRT_BUILD_NUMBER = "0";

        /// <summary>
        /// Indentifier to tell if the library is a release build or not. Not currently set for .NET
        /// </summary>
        private const String FDSRT_DEBUG_STRING = "";

        /// <summary>
        /// Visual Studio version used to compile the library
        /// </summary>
        private const String FIRE_MSC_VERSION = "vc143";

        /// <summary>
        /// x64 or x86 used to indicate if processor is 64bit or 32 bit
        /// </summary>
        private const String FIRE_PROCESSOR_ARCHITECTURE = "";

        /// <summary>
        /// x86 = 32bit, x64 = 64bit
        /// </summary>
        private const String FIRE_ADDRESS_WIDTH = "win32";

        /// <summary>
        /// Release or debug builds
        /// </summary>
        private const String FIRE_DEBUG_FLAG = "";

        /// <summary>
        /// Required for searching for the fdsrtc library in the runtime folder
        /// </summary>
        internal const String FDSRTC_LIB_NAME = "fdsrtc_vc143_win32";

        /// <summary>
        /// Name of the platform the library is running on
        /// </summary>
        private static String EDFRuntimePlatform
        {
            get
            {
                // Anything other than Windows or Linux, such as macOS, is labelled "x86".
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return "Win32";
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    return "Linux32";
                }
                else
                {
                    return "x86";
                }
            }
        }

        // Functions to format the version info

        /// <summary>
        /// Puts all the version info into the correct format to be used
        /// </summary>
        /// <returns></returns>
        internal static String EDFVersionLabel
        {
            get
            {
                return "EDF " + EDFRuntimePlatform + " .Net Standard (Wrapper) " + FDSRT_MAJOR_VERSION + "." + FDSRT_MINOR_VERSION + "." + FDSRT_REVISION + "." + FDSRT_BUILD_NUMBER;
            }
        }

        /// <summary>
        /// Logs the version info in the logger with info level
        /// </summary>
        internal static void PrintVersion()
        {
            // Logs the same text as EDFVersionLabel, prefixed with ".Net version: ".
            RTLogger.Log(LogLevel.Info, ".Net version: " + EDFVersionLabel, "C:\\Perforce\\mainline\\Shared\\Datafeed.NET_wrapper\\CyveLia.Datafeed\\RTVersion.cs", 50);
        }
    }
}
