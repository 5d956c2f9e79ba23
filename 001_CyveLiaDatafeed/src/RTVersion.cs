/*
 * Builds the native library name and a version label from fixed string constants. FDSRTC_LIB_NAME
 * is the library name that every DllImport in RTRequest refers to. EDFVersionLabel combines the
 * detected operating system with the version numbers, and PrintVersion logs it at Info level.
 */
namespace CyveLia.Datafeed
{
    class RTVersion
    {
        private const string FDSRT_MAJOR_VERSION = "5";
        private const string FDSRT_MINOR_VERSION = "9";
        private const string FDSRT_REVISION = "0";
        private const string FDSRT_BUILD_NUMBER = "0";
        private const string FDSRT_DEBUG_STRING = "Debug ";

        private const string FIRE_MSC_VERSION = "vc143";
        private const string FIRE_PROCESSOR_ARCHITECTURE = "";
        private const string FIRE_ADDRESS_WIDTH = "win32";
        private const string FIRE_DEBUG_FLAG = "d";
        /// <summary>
        /// Must be a constant because DllImport needs a compile-time value; it concatenates to
        /// fdsrtc_vc143_win32d.
        /// </summary>
        internal const string FDSRTC_LIB_NAME = "fdsrtc_" + FIRE_MSC_VERSION + "_" + FIRE_ADDRESS_WIDTH + FIRE_DEBUG_FLAG;

        /// <summary>
        /// Checked at run time: Windows gives Win32, Linux gives Linux32, and any other platform
        /// gives x86.
        /// </summary>
        static private string EDFRuntimePlatform {
            get {
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    return "Win32";
                } else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    return "Linux32";
                }
                else
                {
                    return "x86";
                }
            }
        }
        /// <summary>
        /// Rebuilt on every read; on Windows it yields EDF Win32 Debug .Net Standard (Wrapper)
        /// 5.9.0.0.
        /// </summary>
        internal static string EDFVersionLabel => "EDF " + RTVersion.EDFRuntimePlatform + " Debug .Net Standard (Wrapper) "
                            + FDSRT_MAJOR_VERSION + "."
                            + FDSRT_MINOR_VERSION + "."
                            + FDSRT_REVISION + "."
                            + FDSRT_BUILD_NUMBER;

        static internal void PrintVersion()
        {
            RTLogger.Log(LogLevel.Info, ".Net version: " + EDFVersionLabel);
        }
    }
}
