/*
 * Wraps a native logging library. It sets the log level and the maximum file size, opens and
 * closes a log file, and forwards messages tagged with the caller's file and line. A managed copy
 * of the level, guarded by sLock, filters messages before they reach native code and backs the
 * Trace flags. Log turns each string into an unmanaged ANSI buffer and frees it after the native
 * call.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    public class RTLogger
    {
        #region P/Invoke Methods

        [DllImport("fdsrtc_vc143_win64d")]
        extern static LogLevel FDF_log_level(LogLevel new_level);

        [DllImport("fdsrtc_vc143_win64d")]
        extern static ulong FDF_log_set_max(ulong new_max_limit);

        [DllImport("fdsrtc_vc143_win64d")]
        extern static ErrorCode FDF_log_open(IntPtr file, bool append);

        [DllImport("fdsrtc_vc143_win64d")]
        extern static void FDF_log_close();

        [DllImport("fdsrtc_vc143_win64d")]
        extern static void rt_log_p_c
        (
            LogLevel severity,
            IntPtr msg, ulong size, IntPtr filename, int /* size_t */ line
        );

        #endregion

        private static readonly object sLock = new object();
        /// <summary>
        /// Managed copy of the native threshold. Log and the Trace flags read it without a native
        /// call, and it changes only in Level's setter.
        /// </summary>
        private static LogLevel level = LogLevel.All;

        /// <summary>
        /// Get/Set the level below which messages will not be logged
        /// </summary>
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
                    // The native level is set before the copy. If this call throws, the managed
                    // copy keeps its old value.
                    FDF_log_level(value);
                    level = value;
                }
            }
        }

        /// <summary>
        /// Set the maximum byte size of a log file before new ones are opened via 
        /// incrementing a size counter.
        /// </summary>
        public static ulong MaxFileSize
        {
            // Write-only, with no managed copy kept. The native call's return value is discarded.
            set { FDF_log_set_max(value); }
        }

        /// <summary>
        /// Log messages to the given <paramref name="filepath"/>
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="append">whether to overwrite or append</param>
        public static ErrorCode OpenFile(string filepath, bool append = false)
        {
            IntPtr fn = Marshal.StringToHGlobalAnsi(filepath ?? "");
            // A null path is passed as an empty string.
            ErrorCode ec = FDF_log_open(fn, append);

            // PrintVersion runs only when the open succeeds. A failed open writes nothing extra
            // and just returns its error code.
            if (ec == ErrorCode.NoError)
            {
                // first bit of information written as version # so we can debug remote logs when we aren't there
                RTVersion.PrintVersion();
            }

            Marshal.FreeHGlobal(fn);

            return ec;
        }

        /// <summary>
        /// Close the log file and stop logging messages to it.  
        /// </summary>
        public static void CloseFile()
        {
            FDF_log_close();
        }

        public static void Log(LogLevel severity, string message,
            [CallerFilePath] string filename = "Unknown",
            [CallerLineNumber] int line = 0)
        {
            // A message logged at None is remapped to Panic, so it is filtered and written as a
            // Panic message.
            if (severity == LogLevel.None)
            {
                severity = LogLevel.Panic;
            }

            lock (sLock)
            {
                // Messages below the current level are dropped here, before any allocation or
                // native call.
                if (severity < level)
                {
                    return;
                }

                // A null message becomes a lone newline, and "ready" is sent as "ready\n", so
                // every message ends its own line.
                string msg = message ?? "";
                if (!msg.EndsWith("\n"))
                {
                    msg += "\n";
                }

                /* strip path from source code filename */
                IntPtr message_c = Marshal.StringToHGlobalAnsi(msg);
                string trimmed = null;
                // Strips directories from the caller path, so "C:\src\Feed.cs" becomes "Feed.cs".
                // If GetFileName rejects the path with ArgumentException, the full path is used
                // instead.
                try
                {
                    trimmed = Path.GetFileName(filename ?? "");
                }
                catch (ArgumentException)
                {
                    trimmed = filename;
                }
                IntPtr filename_c = Marshal.StringToHGlobalAnsi(trimmed);

                // Called inside the lock, so messages from different threads reach the native
                // logger one at a time.
                rt_log_p_c(severity, message_c, (ulong)msg.Length, filename_c, line);

                Marshal.FreeHGlobal(filename_c);
                Marshal.FreeHGlobal(message_c);
            }
        }

        public static bool TraceError
        {
            get
            {
                lock (sLock)
                {
                    // True exactly when a Log call at Error would pass the level check above.
                    // Callers can test it before building a costly message.
                    return LogLevel.Error >= level;
                }
            }
        }

        public static bool TraceInfo
        {
            get
            {
                lock (sLock)
                {
                    return LogLevel.Info >= level;
                }
            }
        }

        public static bool TraceVerbose
        {
            get
            {
                lock (sLock)
                {
                    return LogLevel.Verbose >= level;
                }
            }
        }

        public static bool TraceWarning
        {
            get
            {
                lock (sLock)
                {
                    return LogLevel.Warning >= level;
                }
            }
        }
    }
}
