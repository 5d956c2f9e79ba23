using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
  /// <summary>
  /// A class that handles logging through the Real-Time native
  /// library.
  /// </summary>
  public class RTLogger
  {
    private static readonly Object sLock = new Object();

    private static LogLevel level = LogLevel.All;

    /// <summary>
    /// Current log level. Messages are logged from log level or higher
    /// severity.
    /// </summary>
    public static LogLevel Level
    {
      get
      {
        lock (sLock) {
          return level;
        }
      }
      set
      {
        lock (sLock) {
          // The native level is set first, so if that call throws, the managed filter keeps its
          // old value. The level it returns is ignored.
          FDF_log_level(value);
          level = value;
        }
      }
    }

    /// <summary>
    /// Maximum log file size at which scheme will be resetted.
    /// </summary>
    /// <value>Maximum file size.</value>
    public static UInt32 MaxFileSize
    {
      set
      {
        // The previous limit returned by native code is ignored, and no lock is taken.
        FDF_log_set_max(value);
      }
    }

    /// <summary>
    /// Sets the logging file to <c>filepath</c>
    /// </summary>
    /// <returns>Any error that occurs while attempting to open the file path for writing.</returns>
    /// <param name="filepath">Path to file.</param>
    /// <param name="append">Should we append to the file if it exists?</param>
    public static ErrorCode OpenFile(String filepath, Boolean append = false)
    {
      IntPtr pfile = Marshal.StringToHGlobalAnsi(filepath ?? "");
      var err = FDF_log_open(pfile, append);
      if (err == ErrorCode.NoError) {
        // The version line is written only into a log that opened successfully.
        RTVersion.PrintVersion();
      }
      // Freed only after both the native open and the version print have finished.
      Marshal.FreeHGlobal(pfile);
      return err;
    }

    /// <summary>
    /// Closes the current open log file.
    /// </summary>
    public static void CloseFile()
    {
      FDF_log_close();
    }

    /// <summary>
    /// Log a message through the ALVATEC RT code. The message is dropped
    /// if its severity is lower than the current log level.
    /// </summary>
    /// <param name="severity">Level at which to log the message.</param>
    /// <param name="message">The message to log.</param>
    /// <param name="filename">The source file from which the log is printed.</param>
    /// <param name="line">The number of the line from which log is printed.</param>
    public static void Log(LogLevel severity,
                           String message,
                           [CallerFilePath]String filename = "Unknown",
                           [CallerLineNumber] Int32 line = 0)
    {
      // if the severity level is None, convert to Panic to guarantee
      // the message has a severity and will print rather than not
      // print because None has the lowest value in the enum.
      if (severity == LogLevel.None) {
        severity = LogLevel.Panic;
      }

      // Level changes and messages share sLock, so each message is filtered and written against
      // one consistent level.
      lock (sLock) {
        // Larger LogLevel values are more severe. Anything below the current level is dropped
        // before any memory is allocated.
        if (severity < level) { return; } // Filter as necessary
        String spcMsg = message ?? String.Empty;
        // The native writer always receives a newline-terminated message. The size passed is the
        // character count including that newline.
        if (!spcMsg.EndsWith("\n")) {
          spcMsg += "\n";
        }
        IntPtr pstr = Marshal.StringToHGlobalAnsi(spcMsg);
        String spcFilename;
        try {
          // Only the file name, not the caller's full path, goes to the log. On runtimes where
          // Path.GetFileName throws ArgumentException for invalid characters, the raw value is
          // used instead.
          spcFilename = Path.GetFileName(filename ?? "");
        } catch (ArgumentException) {
          spcFilename = filename;
        }
        IntPtr pfile = Marshal.StringToHGlobalAnsi(spcFilename);
        rt_log_p_c(severity, pstr, (UInt32)spcMsg.Length, pfile, line);
        Marshal.FreeHGlobal(pfile);
        Marshal.FreeHGlobal(pstr);
      }
    }

    /// <summary>
    /// Should we trace at the Error level based on what the log level is
    /// set to?
    /// </summary>
    /// <value><c>true</c> if trace error; otherwise, <c>false</c>.</value>
    public static Boolean TraceError
    {
      get
      {
        lock (sLock) {
          // Mirrors the filter in Log: a message at Error would be written exactly when this is
          // true.
          return (level <= LogLevel.Error);
        }
      }
    }

    /// <summary>
    /// Should we trace at the Info level based on what the log level is
    /// set to?
    /// </summary>
    /// <value><c>true</c> if trace info; otherwise, <c>false</c>.</value>
    public static Boolean TraceInfo
    {
      get
      {
        lock (sLock) {
          return (level <= LogLevel.Info);
        }
      }
    }

    /// <summary>
    /// Should we trace at the Verbose level based on what the log level
    /// is set to?
    /// </summary>
    /// <value><c>true</c> if trace verbose; otherwise, <c>false</c>.</value>
    public static Boolean TraceVerbose
    {
      get
      {
        lock (sLock) {
          return (level <= LogLevel.Debug);
        }
      }
    }

    /// <summary>
    /// Should we trace at the Warning level based on what the log level
    /// is set to?
    /// </summary>
    /// <value><c>true</c> if trace warning; otherwise, <c>false</c>.</value>
    public static Boolean TraceWarning
    {
      get
      {
        lock (sLock) {
          return (level <= LogLevel.Warning);
        }
      }
    }

    #region Native Code

    [DllImport("fdsrtc_vc143_win32")]
    private static extern LogLevel FDF_log_level(LogLevel new_level);

    [DllImport("fdsrtc_vc143_win32")]
    private static extern UInt32 FDF_log_set_max(UInt32 new_max_limit);

    [DllImport("fdsrtc_vc143_win32")]
    private static extern ErrorCode FDF_log_open([In] IntPtr file, Boolean append);

    [DllImport("fdsrtc_vc143_win32")]
    private static extern void FDF_log_close();

    [DllImport("fdsrtc_vc143_win32")]
    private static extern void rt_log_p_c(LogLevel severity,
                                          [In] IntPtr msg,
                                          UInt32 size,
                                          [In] IntPtr filename,
                                          Int32 line);

    #endregion
  }
}
