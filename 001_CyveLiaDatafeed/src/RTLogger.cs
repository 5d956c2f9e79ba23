using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO;

namespace CyveLia.Datafeed
{

    ///        
	/// @brief A static class for centralized logging of errors and events from all components.
	/// 
	/// This will allow setting up a single destination for log files. By default RTLogger is set to throw away all
	/// output. To see a log file, set the level to Error, Warning, Verbose or Info and then instantiate
	/// RTLogger.
	/// 
	/// Either C#  exceptions or RTLogger automatically write errors to a log file depending on the options
	/// chosen for the component.  Common settings are : 
	///   -# Show all errors.  Set the RTLogger to Error  level.   Throw a C# exception for all errors  by setting the
	///   RTFeed.DatafeedErrorStrategy to  DatafeedErrorStrategy.Exception       
	///   -# Show only fatal Errors.       C# excptions showing all errors AND the fatal errors written  to the log file   
	///   Set the RTLogger to Error level. Set the RTFeed.DatafeedErrorStrategy to  DatafeedErrorStrategy.ExceptionAndLog
	///   
	///   -# Only write the fatal Errors to the log file.
	///   Set the RTLogger to Error level. Set the RTFeed.DatafeedErrorStrategy to  DatafeedErrorStrategy.Log
	///   
	///   -# No errors in  C# exceptions or in the log file.
	///   Set the RTLogger  to RTLogger.LogLevel.None level

    public class RTLogger
    {
        #region PInvokes

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_log_level", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern LogLevel FDF_log_level(LogLevel new_level);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_log_set_max", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 FDF_log_set_max(UInt32 new_max_limit);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_log_open", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern ErrorCode FDF_log_open(IntPtr file, Boolean append);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_log_close", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FDF_log_close();

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "rt_log_p_c", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern void rt_log_p_c(LogLevel severity, IntPtr msg, UInt32 size, IntPtr filename, Int32 line);
        #endregion
        //internals
        private static readonly object sLock = new object();
        /// <summary>
        /// Holds only what was set through Level. Log and the Trace properties filter against this
        /// value before any native call.
        /// </summary>
        private static LogLevel level = LogLevel.All;

        #region Static methods

        /// 
        /// @brief Get or set level for logger.
        /// 
        /// This is a static property. It sets the log level for the entire program. LogLevel can be all, info, warning,
        /// error or none. Messages below the set level are not logged.
        public static LogLevel Level
        {
            get
            {
                lock (sLock)
                {
                    return level;
                }
            }
            set
            {
                lock (sLock)
                {
                    // The native level is set first and the cached copy second, both under sLock,
                    // so a concurrent Log sees either the old pair or the new one.
                    FDF_log_level(value);
                    level = value;
                }
            }
        }
        /// 
        /// @brief Set max file size that shouldn't be exceeded. Once the file is being rewritten whole again. This
        /// interface is not thread safe
        /// 
        /// @param  max_limit   Limit in bytes (but may be as well in KBs and MBs). Use 10485760 to limit it to 10 MB
        public static UInt32 MaxFileSize
        {
            // Passed to the native logger without taking sLock; the value the native call returns
            // is discarded.
            set { FDF_log_set_max(value); }
        }
        /// 
        /// @brief Open a file, where the FDF logger will write to
        /// 
        /// @param  filepath  Full path of the file, including name and extension
        /// @param  append    When true, file logger appends to the end of the log file. When false, the file is
        /// truncated and write to it from the beginning
        /// 
        /// @return status  OK if file has been successfully opened (append is discarded in such case) FILE_IO_ERROR
        /// when file couldn't be opened for writing
        public static ErrorCode OpenFile(string filepath, Boolean append = false)
        {
            IntPtr filePtr = Marshal.StringToHGlobalAnsi(filepath ?? "");
            // The path buffer must outlive the native open. It is freed only after the call and
            // the version print.
            var err = FDF_log_open(filePtr, append);
            if (err == ErrorCode.NoError)
            {
                // Runs only when the native open returned NoError.
                RTVersion.PrintVersion();
            }
            Marshal.FreeHGlobal(filePtr);
            return err;
        }
        /// 
        /// @brief Flush and close previously opened file. 
        /// @warning This should be called at the end of the program to allow proper flushing of final operations.
        public static void CloseFile()
        {
            FDF_log_close();
        }
        /// 
        /// @brief Log an error, warning or other event with the provided details
        /// 
        /// @param	severity     	Importance of the event we log about, can be debug, info, warning or error
        /// @param	message      	Textual word or sentence describing the event. This doesn't have to contain the
        /// information about where it happened if filename and line params are filled
        /// @param	file name   name of the file   
        /// @param	line number         line number
        public static void Log(LogLevel severity, string message, [CallerFilePath] string filename = "Unknown", [CallerLineNumber] int line = 0)
        {
            //route none to Panic.
            if (severity == LogLevel.None)
            {
                // This keeps the native call from ever receiving None as a message severity.
                severity = LogLevel.Panic;
            }
            lock (sLock)
            {
                // Messages whose severity value is below the current level are dropped before any
                // string is marshaled.
                if (severity < level)
                {
                    return;
                }
                string msg = message ?? "";
                // Every message is sent ending in a newline, so a message without one still ends
                // its own line. The length passed below counts that newline: "Connected" goes out
                // as "Connected\n" with length 10.
                if (!msg.EndsWith("\n"))
                {
                    msg += "\n";
                }
                IntPtr msgPtr = Marshal.StringToHGlobalAnsi(msg);
                string fnameStr;
                try
                {
                    // Only the file-name part of the caller path is logged, so "C:\src\Feed.cs"
                    // becomes "Feed.cs". If GetFileName throws ArgumentException on a path it
                    // rejects, the full string is used instead.
                    fnameStr = Path.GetFileName(filename ?? "");
                }
                catch (ArgumentException)
                {
                    fnameStr = filename;
                }
                IntPtr fnamePtr = Marshal.StringToHGlobalAnsi(fnameStr);
                // sLock is held across the native write, so messages from different threads are
                // handed over one at a time. Both buffers are freed only after the call returns.
                rt_log_p_c(severity, msgPtr, (UInt32)msg.Length, fnamePtr, line);
                Marshal.FreeHGlobal(fnamePtr);
                Marshal.FreeHGlobal(msgPtr);
            }
        }
        /// 
        /// @brief Check whether the logger is allowed to print LogLevel.Error messages
        public static bool TraceError
        {
            get
            {
                lock (sLock)
                {
                    // The Trace flags use the same comparison as Log: a severity passes when the
                    // current level is at or below it.
                    return (level <= LogLevel.Error);
                }
            }
        }
        /// 
        /// @brief Check whether the logger is allowed to print LogLevel.Information messages
        public static bool TraceInfo
        {
            get
            {
                lock (sLock)
                {
                    return (level <= LogLevel.Information);
                }
            }
        }

        /// 
        /// @brief Check whether the logger is allowed to print LogLevel.Debug messages
        public static bool TraceVerbose
        {
            get
            {
                lock (sLock)
                {
                    return (level <= LogLevel.Debug);
                }
            }
        }
        /// 
        /// @brief Check whether the logger is allowed to print LogLevel.Warning messages
        public static bool TraceWarning
        {
            get
            {
                lock (sLock)
                {
                    return (level <= LogLevel.Warning);
                }
            }
        }
        #endregion
    }	//RTLogger
}	//namespace CyveLia.Datafeed
