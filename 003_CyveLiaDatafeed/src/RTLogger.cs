using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;

namespace CyveLia.Datafeed
{
   /// <summary>
   /// .NET wrapper for fire logger.
   /// @see fire::logging::RT_Logger
   /// </summary>
   /// 
   public sealed partial class RTLogger
   {
      private const int StdErrFileNo = 2;
      private const int SeekEnd = 2;

      private static FileStream sink_ = null;
      private static unsafe void* dupHandle_ = (void*)-1;
      private static Int32 savedErrFd_ = -1;
      private static Int32 logFileFd_ = -1;

      #region Static functions
      public static LogLevel Level
      {
         get
         {
            // Reads the current level by swapping it out and back in.
            fire.LogLevel level = fire.logging.RT_Logger.set_level(0);
            fire.logging.RT_Logger.set_level(level);
            return (LogLevel)level;
         }
         set
         {
            // Reapplies the logger defaults before setting the level, so earlier custom settings
            // do not survive.
            fire.logging.RT_Logger.set_defaults(true, true);
            fire.logging.RT_Logger.set_level((fire.LogLevel)value);
            if (value == LogLevel.Debug || value == 0)
            {
               uint def = 0xFFFFFFFF;
               // Enables every debug category except the bit with value 2.
               def = def & 0xFFFFFFFD; // Disable Memory debug
               fire.logging.RT_Logger.set_debug_enabled((fire.DebugCategory)def);
            }
         }
      }

      /// <summary>
      /// Sets a sink output file that was opened by a user. Users can pass another stream if desired.
      /// </summary>
      /// <param name="stream">Stream to change the default sink</param>
      public static void SetSink(FileStream stream)
      {
         if (stream == null)
            throw new ArgumentException("Null sink stream", "stream");
         if (!stream.CanWrite)
            throw new ArgumentException("Can't write to sink stream", "stream");
         if (!stream.CanSeek)
            throw new ArgumentException("Can't seek the sink stream", "stream");

         // Flushing first puts buffered managed writes in the file before the native side starts
         // appending to it.
         RTLogger.FlushStream(stream);

         // Redirection must succeed before sink_ is recorded, so a failure leaves the previous
         // sink value in place.
         SetStdErr(stream);
         RTLogger.sink_ = stream;
      }

      /// <summary>
      /// Restores output redirected with SetSink().
      /// </summary>
      public unsafe static void RestoreOutput()
      {
         // Restores only when a redirection is active. Otherwise RestoreStdErr would throw.
         if (dupHandle_ != (void*)-1)
            RestoreStdErr();

         sink_ = null;
      }

      /// <summary>
      /// Opens a log file where all the log messages will be written.
      /// Overwrites the file if it exists.
      /// </summary>
      public static void OpenFile(string filepath)
      {
         OpenFile(filepath, false);
      }

      /// <summary>
      /// Closes file used to store log messages.
      /// </summary>
      public unsafe static void CloseFile()
      {
         fire.logging.RT_Logger.close_file();
      }

      public static TraceLevel TraceLevel
      {
         get
         {
            return traceSwitch_.Level;
         }
         set 
         {
            traceSwitch_.Level = value;
         }
      }
      public static Boolean TraceError
      {
         get
         {
            return traceSwitch_.TraceError;
         }
      }
      public static Boolean TraceInfo
      {
         get
         {
            return traceSwitch_.TraceInfo;
         }
      }
      public static Boolean TraceVerbose
      {
         get
         {
            return traceSwitch_.TraceVerbose;
         }
      }
      public static Boolean TraceWarning
      {
         get
         {
            return traceSwitch_.TraceWarning;
         }
      }
      #endregion

      #region internal funcs
      /// <summary>
      /// Sets stder's file position to the end of the log file.
      /// Does nothing if stderr isn't redirected to the sink.
      /// </summary>
      /// <remarks>
      /// This makes sure the logger and the user code use the same physical
      /// file position.
      /// </remarks>
      unsafe internal static void SetLogPositionFromSink()
      {
         if (dupHandle_ == (void*)-1 || sink_ == null)
            return;

         // NOTE: could be possible that FileStream has its own buffer, which hasn't been flushed by a user... 
         IOException ex = null;
         try
         {
            // Managed buffers are flushed before the native stderr stream seeks to the end, so
            // both writers append after the same last byte.
            FlushStream(sink_);
            fire.logging.RT_Logger.fseek(fire.logging.RT_Logger.__acrt_iob_func((uint)StdErrFileNo), 0, SeekEnd);
         }
         catch (IOException e)
         {
            ex = e;
            if(RTLogger.TraceVerbose)
            {
               DateTime now = DateTime.Now;
               Console.Error.WriteLine("[{1}] IO Exception:\n{0}", ex, now.ToString(DateTimeFormat));
            }
         }
      }

      /// <summary>
      /// Sets sink's file point to the end of the log file.
      /// Does nothing if stderr isn't redirected to the sink.
      /// This is the opposite operation to SetLogPositionFromSink().
      /// </summary>
      unsafe internal static void SetSinkPositionFromLog()
      {
         if (dupHandle_ == (void*)-1 || sink_ == null)
            return;

         // Native output is flushed first so the managed stream's end position includes it.
         fire.logging.RT_Logger.fflush(fire.logging.RT_Logger.__acrt_iob_func((uint)StdErrFileNo)); // Flush logger before switch the position
         // NOTE: can't flush internal buffer of the FileStream.
         IOException ex = null;
         try
         {
            if (sink_.CanSeek)
               sink_.Seek(0L, SeekOrigin.End);
         }
         catch (IOException e)
         {
            ex = e;
            if (RTLogger.TraceVerbose)
            {
               DateTime now = DateTime.Now;
               Console.Error.WriteLine("[{1}] IO Exception:\n{0}", ex, now.ToString(DateTimeFormat));
            }
         }
      }

      /// <summary>
      /// The date-time format used in log messages.
      /// </summary>
      internal static string DateTimeFormat
      {
         get
         {
            return "MM/dd HH:mm:ss.fff";
         }
      }
#endregion

      RTLogger(){}

      private static void FlushStream(FileStream stream)
      {
         stream.Flush();
      }

      unsafe static void SetStdErr(FileStream stream)
      {
         Microsoft.Win32.SafeHandles.SafeFileHandle sh = null;
         // An earlier redirection is undone first so its handle and descriptors are released
         // before new ones are made.
         if (dupHandle_ != (void*)-1)
            RestoreStdErr();

         // EH-4845 - Use FileStream.SafeFileHandle to get the handle.
         //           The stream must be flushed for the new handle to see its data.
         sh = stream.SafeFileHandle;
         if (sh.IsClosed || sh.IsInvalid)
            throw new ArgumentException("Sink stream is closed/invalid", "stream");

         dupHandle_ = (void*)-1;
         bool success = false;
         try
         {
            // The add-ref keeps the handle from closing while the raw value is used. It is
            // released in finally only if it succeeded.
            sh.DangerousAddRef(ref success);
            IntPtr ptr;
            ptr = sh.DangerousGetHandle();
            // FILE_GENERIC_READ | FILE_GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE
            dupHandle_ = (void*)fire.Kernel32Wrapper.ReOpenFile((Int32)(ptr.ToInt64()),
                                                                (uint)0x0012019F,
                                                                (uint)3,
                                                                (uint)0);
            if (dupHandle_ == (void*)-1)
            {
               uint errCode = fire.Kernel32Wrapper.GetLastError();
               throw new Win32Exception((int)errCode, "Fail to reopen sink file handle of " + stream.Name);
            }
         }
         finally
         {
            if (success)
               sh.DangerousRelease();
         }

         System.Diagnostics.Debug.Assert(logFileFd_ == -1);
         // The descriptor takes ownership of the reopened handle.
         logFileFd_ = fire.logging.RT_Logger._open_osfhandle(dupHandle_, 0x4001 /* _O_TEXT | _O_WRONLY */);
         if (logFileFd_ == -1)
            throw new System.Exception("Fail to open handle, err: " + fire.logging.RT_Logger.GetErrno());

         // The original stderr is saved so RestoreStdErr can put it back.
         savedErrFd_ = fire.logging.RT_Logger._dup(StdErrFileNo);
         if (savedErrFd_ == -1)
            throw new System.Exception("Fail dup(STDERR_FILENO), err: " + fire.logging.RT_Logger.GetErrno());

         // Pending output for the old stderr is flushed before the descriptor is swapped, so it is
         // not written to the log file.
         fire.logging.RT_Logger.fflush(fire.logging.RT_Logger.__acrt_iob_func((uint)StdErrFileNo));

         int dup2res = fire.logging.RT_Logger._dup2(logFileFd_, StdErrFileNo);
         if (dup2res == -1)
            throw new System.Exception("Fail to duplicate log file descriptor to stderr, err: " + fire.logging.RT_Logger.GetErrno());
         fire.logging.RT_Logger.set_line_buffered_info(true);
      }
      [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
      unsafe static void RestoreStdErr()
      {
         if (dupHandle_ == (void*)-1)
            throw new InvalidOperationException("stderr wasn't redirected");
         bool handleOwnedByFd = logFileFd_ != -1;

         if(savedErrFd_ != -1)
         {
            // Buffered native output is flushed into the log file before stderr is switched back.
            fire.logging.RT_Logger.fflush(fire.logging.RT_Logger.__acrt_iob_func((uint)StdErrFileNo));
            // close the temp log file descriptor
            // Note that dup2() will close STDERR_FILENO beforehand.
            System.Diagnostics.Debug.Assert(logFileFd_ != -1);
            if (logFileFd_ != -1)
            {
               fire.logging.RT_Logger._close(logFileFd_);
               logFileFd_ = -1;
            }
            // restore the original destination
            fire.logging.RT_Logger._dup2(savedErrFd_, StdErrFileNo);
            savedErrFd_ = -1;

            fire.logging.RT_Logger.set_line_buffered_info(true);
         }
         try
         {
            // The handle is closed here only when no descriptor took ownership of it. Any failure
            // here is ignored. The state is always reset.
            if (!handleOwnedByFd)
               fire.Kernel32Wrapper.CloseHandle(RTLogger.dupHandle_);
         }
         catch { }
         finally
         { 
            dupHandle_ = (void*)-1; 
         }
      }
      /// <summary>
      /// Starts at Info level, and an application config switch with this name can change it.
      /// </summary>
      static TraceSwitch traceSwitch_ = new TraceSwitch("CyveLia.Datafeed.TraceSwitch", "CyveLia Datafeed.NET trace switch", TraceLevel.Info.ToString());
   }
}
