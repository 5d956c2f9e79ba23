using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /**
    * Versioning information for the Datafeed API .Net implementation
    *
    */
    internal class RTVersion
    {
        private const string FDSRT_MAJOR_VERSION = "5";
        private const string FDSRT_MINOR_VERSION = "9";
        private const string FDSRT_REVISION = "0";
        private const string FDSRT_BUILD_NUMBER = "0";
#if DEBUG
        private const string FDSRT_DEBUG_STRING = "Debug ";
#else
        private const string FDSRT_DEBUG_STRING = "";
#endif

        private const string FIRE_MSC_VERSION = "vc143";
        private const string FIRE_PROCESSOR_ARCHITECTURE = "";
        private const string FIRE_ADDRESS_WIDTH = "win64";
#if DEBUG
        private const string FIRE_DEBUG_FLAG = "d";
#else
        private const string FIRE_DEBUG_FLAG = "";
#endif
        internal const string FDSRTC_LIB_NAME = "fdsrtc_" + FIRE_MSC_VERSION + "_" +
                                                FIRE_ADDRESS_WIDTH + FIRE_DEBUG_FLAG;

        private static string EDFRuntimePlatform
        {
            get
            {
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
        
        internal static string EDFVersionLabel {
            get
            {
                return $"EDF {EDFRuntimePlatform} {FDSRT_DEBUG_STRING}.Net Standard (Wrapper) 5.9.0.0";
            }
            
        }
 
        internal static void PrintVersion()
        {
            RTLogger.Log(LogLevel.Info, $".Net version: {EDFVersionLabel}");
        }
    }   // END class RTVersion
}
