/*
 * Builds the native library name from fixed build constants, and a version label that names the
 * operating system the runtime reports; PrintVersion logs that label at Info level.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace CyveLia.Datafeed {
	internal class RTVersion
	{
		private const string FDSRT_MAJOR_VERSION = "5";
		private const string FDSRT_MINOR_VERSION = "9";
		private const string FDSRT_REVISION = "0";
		private const string FDSRT_BUILD_NUMBER = "0";
		private const string FDSRT_DEBUG_STRING = "Debug ";
		private const string FIRE_MSC_VERSION = "vc141";
		private const string FIRE_PROCESSOR_ARCHITECTURE = "x86_";
		private const string FIRE_ADDRESS_WIDTH = "win32";
		private const string FIRE_DEBUG_FLAG = "d";
		/// <summary>
		/// Yields "fdsrtc_vc141_x86_win32d", the same name written literally in RTFieldMap's
		/// DllImport attributes; the processor constant carries its own trailing underscore.
		/// </summary>
		internal const string FDSRTC_LIB_NAME = "fdsrtc" + "_" + FIRE_MSC_VERSION + "_" + FIRE_PROCESSOR_ARCHITECTURE + FIRE_ADDRESS_WIDTH + FIRE_DEBUG_FLAG;

		private static string EDFRuntimePlatform
		{
			get
			{
				// Windows is tested before Linux; any other platform falls back to "x86".
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
					return "Win32";
				else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
					return "Linux32";
				else
					return "x86";
			}
		}

		internal static string EDFVersionLabel
		{
			get
			{
				return ("EDF " + EDFRuntimePlatform + " " + FDSRT_DEBUG_STRING + ".Net Standard (Wrapper) 5.9.0.0");
			}
		}

		/// <summary>
		/// Print current C++ version
		/// </summary>
		internal static void PrintVersion()
		{
			// we can't get the c++ version using PInvoke, so just use the C#
			// version instead of calling into C++
			RTLogger.Log(LogLevel.Info, ".Net version: " + EDFVersionLabel);
		}
	}
}
