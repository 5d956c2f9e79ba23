using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// This class stores the version information for the C# wrapper.
    /// Consumers can use this to check which version of the wrapper they are using.
    /// </summary>
    class RTVersion
    {
        private const String FDSRT_MAJOR_VERSION = "5";
        private const String FDSRT_MINOR_VERSION = "9";
        private const String FDSRT_REVISION = "0";
        private const String FDSRT_BUILD_NUMBER = "0";
        private const String FDSRT_DEBUG_STRING = "";
        private const String FIRE_MSC_VERSION = "vc143";
        private const String FIRE_PROCESSOR_ARCHITECTURE = "";
        private const String FIRE_ADDRESS_WIDTH = "win64";
        private const String FIRE_DEBUG_FLAG = "";

        /// <summary>
        /// The library name must be a compile-time constant because DllImport arguments must be
        /// constants. Here it resolves to "fdsrtc_vc143_win64".
        /// </summary>
        internal const String FDSRTC_LIB_NAME = "fdsrtc_" + FIRE_MSC_VERSION + "_" + FIRE_ADDRESS_WIDTH;

        private static string EDFRuntimePlatform
        {
            get
            {
                // This only affects the version label. It does not change which library is loaded.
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
                return "EDF " + EDFRuntimePlatform + " .Net Standard (Wrapper) " + FDSRT_MAJOR_VERSION + "." + FDSRT_MINOR_VERSION + "." + FDSRT_REVISION + "." + FDSRT_BUILD_NUMBER;
            }
        }

        /// <summary>
        /// Prints information about the versioning data of the
        /// currently running wrapper.
        /// </summary>
        internal static void PrintVersion()
        {
            RTLogger.Log(LogLevel.Info, ".Net version: " + EDFVersionLabel);
        }
    }
}
