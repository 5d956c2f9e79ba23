/*
 * Wraps a native message object behind a managed class that exposes its flags, key, permissions,
 * stale and error state, and its fields addressed by integer field id. Each member first checks
 * that the wrapper isn't disposed and then makes one native call. A false return from that call
 * becomes a DatafeedException with ErrorCode.Unknown, and a non-Success code reported through an
 * out parameter is thrown with that code. Strings go out as ANSI copies in unmanaged memory that
 * are freed in a finally block, and come back from native pointers, with a null pointer read as an
 * empty string. The nested Enumerator walks the fields with a native iterator that is created,
 * started against the message's handle, stepped, and deleted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace CyveLia.Datafeed
{
  /// <summary>
  /// Every public member uses the same guard-then-call pattern, so adding a member means repeating
  /// the disposed check and turning a false native return into an exception. Enumeration yields
  /// RTFidField wrappers backed by a native iterator; the enumerator keeps a reference to this
  /// message and passes its handle on every step.
  /// </summary>
  public class RTMessage : IDisposable, IEnumerable<RTFidField>
  {
    /// <summary>
    /// Set to true only by Dispose(bool). A non-owning wrapper never reaches that method, so it
    /// never reports itself as disposed. The field is internal because the Enumerator reads it
    /// directly.
    /// </summary>
    internal bool disposed;
    /// <summary>
    /// True for wrappers built by the public constructors, which created their native object and
    /// must delete it. False for the internal handle constructor, which wraps an object it does not
    /// own.
    /// </summary>
    internal bool disposable;
    /// <summary>
    /// Native handle passed to every extern call. The public constructors throw rather than keep a
    /// zero handle, but the internal constructor stores whatever handle it is given without
    /// checking it.
    /// </summary>
    internal IntPtr mImpl;

    /// <summary>
    /// Each extern binds the native function of the same name from the library in the attribute.
    /// RT_Message_new returns zero on failure, which the constructors check for.
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d")]
    private static extern IntPtr RT_Message_new();
    [DllImport("fdsrtc_vc143_win32d")]
    private static extern IntPtr RT_Message_new_copy(IntPtr other);
    [DllImport("fdsrtc_vc143_win32d")]
    private static extern void RT_Message_delete(IntPtr m);
    /// <summary>
    /// Native bools come back as one byte (UnmanagedType.I1); without the attribute the default
    /// four-byte BOOL return marshalling would be used. In these calls a true return means the call
    /// itself succeeded, separate from any value or error code handed back through out parameters.
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_set_aggregatable(IntPtr m, bool is_aggregatable);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_set_aggregated(IntPtr m, bool is_aggregated);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_set_response_flag(IntPtr m, bool is_initial_response);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_set_complete(IntPtr m, bool is_complete);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_set_close(IntPtr m, bool is_closed);
    /// <summary>
    /// Key and permissions are passed as pointers to ANSI buffers that the caller allocates, and
    /// the wrapper frees each buffer as soon as the call returns.
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_set_key(IntPtr m, IntPtr key_val);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_set_permissions(IntPtr m, IntPtr perm);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_set_stale(IntPtr m, bool is_stale, IntPtr rsn);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_set_error(IntPtr m, ErrorCode err, IntPtr error_desc);
    /// <summary>
    /// The getters return a pointer to a native string through an out parameter. The wrapper only
    /// reads that pointer and never frees it.
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_get_key(IntPtr m, out IntPtr key);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_get_permissions(IntPtr m, out IntPtr perms);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_get_stale_reason(IntPtr m, out IntPtr rsn);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_get_error_description(IntPtr m, out IntPtr descr);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_get_error(IntPtr m, out ErrorCode err);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_is_response(IntPtr m, out bool value);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_is_update(IntPtr m, out bool value);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_is_stale(IntPtr m, out bool value);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_is_error(IntPtr m, out bool value);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_is_closed(IntPtr m, out bool value);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_is_aggregatable(IntPtr m, out bool value);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_is_aggregated(IntPtr m, out bool value);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_is_permissioned(IntPtr m, out bool value);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_is_complete(IntPtr m, out bool value);
    /// <summary>
    /// The set and append calls report two separate failure levels: a false return for a
    /// wrapper-level failure, and an out ErrorCode for the operation's own result.
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_set_str(IntPtr m, int fid, IntPtr value, out ErrorCode err);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_set_field(IntPtr m, int fid, IntPtr fld, out ErrorCode err);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_set_fid_field(IntPtr m, IntPtr fld, out ErrorCode err);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_append_str(IntPtr m, int fid, IntPtr value, out ErrorCode err);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_append_field(IntPtr m, int fid, IntPtr fld, out ErrorCode err);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_append_fid_field(IntPtr m, IntPtr fld, out ErrorCode err);
    /// <summary>
    /// Returns a pointer and a length, and the length bounds the managed read, so the text does not
    /// have to end in a terminator.
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_get(IntPtr m, int fid, out IntPtr val, out Int32 val_len);
    /// <summary>
    /// The value is an unsigned 64-bit count that MsgTime interprets as a Windows file time.
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_get_msg_time(IntPtr m, [MarshalAs(UnmanagedType.U8)] out UInt64 count);
    /// <summary>
    /// Fills a field object whose handle the caller supplies, instead of returning a new one.
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_get_fld(IntPtr m, int fid, IntPtr fld);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_get_by_idx(IntPtr m, int idx, out int fid, out IntPtr value, out int value_size);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_get_fld_by_idx(IntPtr m, int idx, IntPtr fidfld);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_count(IntPtr m, out int count);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_exists(IntPtr m, int fid, out bool exists);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_empty(IntPtr m, out bool empty);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_erase(IntPtr m, int fid);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_clear(IntPtr m);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_reset(IntPtr m);
    /// <summary>
    /// Allocates a native string that ToString releases with RT_Message_delete_string. That release
    /// function is internal so other code in the assembly can call it.
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d")]
    private static extern void RT_Message_to_string(IntPtr m, out IntPtr str, out int val_len_out);
    [DllImport("fdsrtc_vc143_win32d")]
    internal static extern void RT_Message_delete_string(IntPtr str);
    /// <summary>
    /// Iterator lifecycle: new allocates, begin positions the iterator on a message, next advances
    /// it, is_end compares it against the message, get_field fills a caller-supplied field handle,
    /// and delete frees it.
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d")]
    private static extern IntPtr RT_Message_field_iterator_new();
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_begin(IntPtr m, IntPtr it);
    [DllImport("fdsrtc_vc143_win32d")]
    private static extern void RT_Message_field_iterator_delete(IntPtr it);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_field_iterator_next(IntPtr it);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_field_iterator_get_field(IntPtr it, IntPtr fidfield);
    [DllImport("fdsrtc_vc143_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool RT_Message_field_iterator_is_end(IntPtr it, IntPtr msg, out bool is_end);

    /// <summary>
    /// Counters shared by all instances. s_created grows on each construction and s_deleted on each
    /// first native deletion. Every wrapper, owning or not, takes the next creation number as m_ID,
    /// so the third wrapper created gets m_ID 3.
    /// </summary>
    private static volatile uint s_created = 0;
    private static volatile uint s_deleted = 0;
    private volatile uint m_ID;
    /// <summary>
    /// Creates an empty native message that this wrapper owns. A zero handle throws, so a
    /// constructed owning wrapper always holds a non-zero handle.
    /// </summary>
    public RTMessage()
    {
      this.mImpl = RT_Message_new();

      if (this.mImpl == IntPtr.Zero)
      {
        throw new DatafeedException(ErrorCode.Unknown, "RTMessage", "Failed to create new noarg RTMessage");
      }

      this.disposed = false;
      this.disposable = true;

      this.m_ID = ++s_created;
    }
    /// <summary>
    /// Copy constructor. An invalid source, meaning null, disposed or holding a zero handle, does
    /// not throw; it logs a warning and falls back to an empty new message. In both cases the
    /// resulting wrapper is owning, so it deletes the handle it received when disposed or
    /// finalized.
    /// </summary>
    public RTMessage(RTMessage msg)
    {
      // Log if the msg is null, disposed or has no underlying impl (is expected that we might in some extenuating circumstances get a disposed message here)
      if ((msg == null) || msg.disposed || msg.mImpl == IntPtr.Zero)
      {
        RTLogger.Log(LogLevel.Warning, $"RTMessage copy constructor called with invalid message, using noarg constructor instead");
        this.mImpl = RT_Message_new();
      }
      else
      {
        this.mImpl = RT_Message_new_copy(msg.mImpl);
      }

      if (this.mImpl == IntPtr.Zero)
      {
        // Building this message interpolates msg, which calls msg.ToString().
        throw new DatafeedException(ErrorCode.Unknown, "RTMessage copy", $"Failed to create new RTMessage copy, msg: {msg}");
      }

      this.disposed = false;
      this.disposable = true;

      this.m_ID = ++s_created;
    }
    /// <summary>
    /// Wraps a handle owned elsewhere. Because disposable is false, neither Dispose nor the
    /// finalizer ever deletes it, and the handle is stored without a zero check.
    /// </summary>
    internal RTMessage(IntPtr impl)
    {
      this.mImpl = impl;

      this.disposed = false;
      this.disposable = false;

      this.m_ID = ++s_created;
    }
    /// <summary>
    /// Non-owning wrappers return early without setting disposed, so they remain usable for as long
    /// as their handle is valid. After an owning wrapper deletes its object, SuppressFinalize stops
    /// the finalizer from running Dispose(false) again.
    /// </summary>
    public void Dispose()
    {
      // If it's not disposable (e.g. owned and initialized by SDK)
      // then we should not try to destroy the underlying memory
      if (!this.disposable)
      {
        return;
      }

      Dispose(true);
      GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Idempotent: the disposed flag ensures the native delete and the s_deleted count happen once.
    /// A zero handle skips the delete but is still marked disposed and counted. The disposing
    /// argument does not change what happens.
    /// </summary>
    protected void Dispose(Boolean disposing)
    {
      if (!disposed)
      {
        if (mImpl != IntPtr.Zero)
        {
          RT_Message_delete(mImpl);
        }

        disposed = true;
        s_deleted += 1;
      }
    }
    /// <summary>
    /// Runs cleanup only for owning wrappers that were not disposed explicitly, so handles wrapped
    /// by the internal constructor are never deleted here.
    /// </summary>
    ~RTMessage()
    {
      if (this.disposable && !this.disposed)
      {
        Dispose(false);
      }
    }

    /// <summary>
    /// Every flag property follows the same pattern: throw ObjectDisposedException after disposal,
    /// call the native getter or setter, and throw DatafeedException(Unknown) if that call returns
    /// false. The getter returns the value from the out parameter.
    /// </summary>
    public Boolean IsAggregatable
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        Boolean res;
        if (!RT_Message_is_aggregatable(mImpl, out res))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsAggregatable.get", "The wrapper encountered an error");
        }

        return res;
      }
      set
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        if (!RT_Message_set_aggregatable(mImpl, value))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsAggregatable.set", $"The wrapper encountered an error, value: {value}");
        }
      }
    }
    public Boolean IsAggregated
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        Boolean res;
        if (!RT_Message_is_aggregated(mImpl, out res))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsAggregated.get", "The wrapper encountered an error");
        }

        return res;
      }
      set
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        if (!RT_Message_set_aggregated(mImpl, value))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsAggregated.set", $"The wrapper encountered an error, value: {value}");
        }
      }
    }
    /// <summary>
    /// The setter goes through RT_Message_set_response_flag, whose native parameter is named
    /// is_initial_response.
    /// </summary>
    public Boolean IsResponse
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        Boolean res;
        if (!RT_Message_is_response(mImpl, out res))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsResponse.get", "The wrapper encountered an error");
        }

        return res;
      }
      set
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        if (!RT_Message_set_response_flag(mImpl, value))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsResponse.set", $"The wrapper encountered an error, value: {value}");
        }
      }
    }
    public Boolean IsComplete
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        Boolean res;
        if (!RT_Message_is_complete(mImpl, out res))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsComplete.get", "The wrapper encountered an error");
        }

        return res;
      }
      set
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        if (!RT_Message_set_complete(mImpl, value))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsComplete.set", $"The wrapper encountered an error, value: {value}");
        }
      }
    }
    /// <summary>
    /// Read-only, because no native setter for the update flag is bound.
    /// </summary>
    public Boolean IsUpdate
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        Boolean res;
        if (!RT_Message_is_update(mImpl, out res))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsUpdate.get", "The wrapper encountered an error");
        }

        return res;
      }
    }
    public Boolean IsClosed
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        Boolean res;
        if (!RT_Message_is_closed(mImpl, out res))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsClosed.get", "The wrapper encountered an error");
        }

        return res;
      }
      set
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        if (!RT_Message_set_close(mImpl, value))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsClosed.set", $"The wrapper encountered an error, value: {value}");
        }
      }
    }
    /// <summary>
    /// A null native pointer is read as "". On set, null is sent as "", so setting null and setting
    /// "" both produce the same native call.
    /// </summary>
    public String Key
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        IntPtr res;
        if (!RT_Message_get_key(mImpl, out res))
        {
          throw new DatafeedException(ErrorCode.Unknown, "Key.get", "The wrapper encountered an error");
        }

        if (res == IntPtr.Zero)
        {
          return "";
        }

        return Marshal.PtrToStringAnsi(res);
      }
      set
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        // StringToHGlobalAnsi converts using the system ANSI code page, the same encoding the
        // getter reads back with PtrToStringAnsi.
        IntPtr my_value = Marshal.StringToHGlobalAnsi(value ?? "");

        // The finally block frees the unmanaged copy even when a failed call throws, so no path
        // leaks the buffer.
        try
        {
          if (!RT_Message_set_key(mImpl, my_value))
          {
            throw new DatafeedException(ErrorCode.Unknown, "Key.set", $"The wrapper encountered an error, value: {value}");
          }
        }
        finally
        {
          Marshal.FreeHGlobal(my_value);
        }
      }
    }
    public String Permissions
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        IntPtr res;
        if (!RT_Message_get_permissions(mImpl, out res))
        {
          throw new DatafeedException(ErrorCode.Unknown, "Permissions.get", "The wrapper encountered an error");
        }

        if (res == IntPtr.Zero)
        {
          return "";
        }

        return Marshal.PtrToStringAnsi(res);
      }
      set
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        IntPtr my_value = Marshal.StringToHGlobalAnsi(value ?? "");

        try
        {
          if (!RT_Message_set_permissions(mImpl, my_value))
          {
            throw new DatafeedException(ErrorCode.Unknown, "Permissions.set", $"The wrapper encountered an error, value: {value}");
          }
        }
        finally
        {
          Marshal.FreeHGlobal(my_value);
        }
      }
    }
    /// <summary>
    /// Read-only flag reported by the native side; the wrapper never sets it directly.
    /// </summary>
    public Boolean IsPermissioned
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        Boolean res;
        if (!RT_Message_is_permissioned(mImpl, out res))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsPermissioned.get", "The wrapper encountered an error");
        }

        return res;
      }
    }
    /// <summary>
    /// Sets the stale flag and its reason in one native call. A null reason is sent as "", and the
    /// reason can be read back through StaleReason.
    /// </summary>
    public void SetStale(Boolean isStale, String reason)
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      IntPtr my_reason = Marshal.StringToHGlobalAnsi(reason ?? "");

      try
      {
        if (!RT_Message_set_stale(mImpl, isStale, my_reason))
        {
          throw new DatafeedException(ErrorCode.Unknown, "SetStale", $"The wrapper encountered an error, isStale: {isStale} reason: {reason}");
        }
      }
      finally
      {
        Marshal.FreeHGlobal(my_reason);
      }
    }
    /// <summary>
    /// Reflects whatever the last SetStale call or the native side set.
    /// </summary>
    public Boolean IsStale
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        Boolean res;
        if (!RT_Message_is_stale(mImpl, out res))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsStale.get", "The wrapper encountered an error");
        }

        return res;
      }
    }
    /// <summary>
    /// Returns "" when the native side reports no reason pointer.
    /// </summary>
    public String StaleReason
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        IntPtr res;
        if (!RT_Message_get_stale_reason(mImpl, out res))
        {
          throw new DatafeedException(ErrorCode.Unknown, "StaleReason.get", "The wrapper encountered an error");
        }

        if (res == IntPtr.Zero)
        {
          return "";
        }

        return Marshal.PtrToStringAnsi(res);
      }
    }
    /// <summary>
    /// Stores an error code and description on the message, to be read back through IsError, Error
    /// and ErrorDescription. The err argument is data stored on the message, not the code of any
    /// exception thrown here.
    /// </summary>
    public void SetError(ErrorCode err, String description)
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      IntPtr my_description = Marshal.StringToHGlobalAnsi(description ?? "");

      try
      {
        if (!RT_Message_set_error(mImpl, err, my_description))
        {
          throw new DatafeedException(ErrorCode.Unknown, "SetError", $"The wrapper encountered an error, err: {err} description: {description}");
        }
      }
      finally
      {
        Marshal.FreeHGlobal(my_description);
      }
    }
    /// <summary>
    /// Reports the stored error state, which is separate from whether the native call itself
    /// succeeded.
    /// </summary>
    public Boolean IsError
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        Boolean is_error;
        if (!RT_Message_is_error(mImpl, out is_error))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsError.get", $"The wrapper encountered an error");
        }

        return is_error;
      }
    }
    /// <summary>
    /// Returns the stored ErrorCode through an out parameter that is marshalled directly as the
    /// enum.
    /// </summary>
    public ErrorCode Error
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        ErrorCode err;
        if (!RT_Message_get_error(mImpl, out err))
        {
          throw new DatafeedException(ErrorCode.Unknown, "Error.get", $"The wrapper encountered an error");
        }

        return err;
      }
    }
    /// <summary>
    /// Returns "" when no description pointer comes back.
    /// </summary>
    public String ErrorDescription
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        IntPtr res;
        if (!RT_Message_get_error_description(mImpl, out res))
        {
          throw new DatafeedException(ErrorCode.Unknown, "ErrorDescription.get", "The wrapper encountered an error");
        }

        if (res == IntPtr.Zero)
        {
          return "";
        }

        return Marshal.PtrToStringAnsi(res);
      }
    }
    /// <summary>
    /// Each RTFieldId overload casts the id to Int32 and delegates, so both overloads share one
    /// implementation and one set of checks.
    /// </summary>
    public void SetString(RTFieldId id, String value)
    {
      this.SetString((Int32)id, value);
    }
    /// <summary>
    /// Two-stage error handling. A false return throws Unknown inside the try. The out err is
    /// checked only after the finally block, so the buffer is freed before a code-specific
    /// exception is thrown. err is always assigned when that check runs, because reaching it means
    /// the native call returned.
    /// </summary>
    public void SetString(Int32 fid, String value)
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      IntPtr my_value = Marshal.StringToHGlobalAnsi(value ?? "");
      ErrorCode err;

      try
      {
        if (!RT_Message_set_str(mImpl, fid, my_value, out err))
        {
          throw new DatafeedException(ErrorCode.Unknown, "SetString", $"The wrapper encountered an error, fid: {fid} value: {value}");
        }
      }
      finally
      {
        Marshal.FreeHGlobal(my_value);
      }

      if (err != ErrorCode.Success)
      {
        throw new DatafeedException(err, "SetString", $"Failed to set string, fid: {fid} value: {value}");
      }
    }
    /// <summary>
    /// The field id comes from fidfld itself, not from a parameter. A null argument throws
    /// DatafeedException(Inval) wrapping an ArgumentNullException, and a disposed field throws
    /// ObjectDisposedException naming RTFidField.
    /// </summary>
    public void SetFidField(RTFidField fidfld)
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      if (fidfld == null)
      {
        throw new DatafeedException(ErrorCode.Inval, "SetFidField", "fidfld cannot be null", new ArgumentNullException("fidfld"));
      }
      if (fidfld.disposed)
      {
        throw new ObjectDisposedException("RTFidField");
      }

      ErrorCode err;
      if (!RT_Message_set_fid_field(mImpl, fidfld.mImpl, out err))
      {
        throw new DatafeedException(ErrorCode.Unknown, "SetFidField", $"The wrapper encountered an error, fidfld: {fidfld}");
      }

      if (err != ErrorCode.Success)
      {
        throw new DatafeedException(err, "SetFidField", $"Failed to set fidfield, fidfld: {fidfld}");
      }
    }
    public void AppendString(RTFieldId id, String value)
    {
      this.AppendString((Int32)id, value);
    }
    /// <summary>
    /// Same flow as SetString(Int32, String), but it calls the native append function, so any
    /// difference between append and set is decided on the native side.
    /// </summary>
    public void AppendString(Int32 fid, String value)
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      IntPtr my_value = Marshal.StringToHGlobalAnsi(value ?? "");
      ErrorCode err;

      try
      {
        if (!RT_Message_append_str(mImpl, fid, my_value, out err))
        {
          throw new DatafeedException(ErrorCode.Unknown, "AppendString", $"The wrapper encountered an error, fid: {fid} value: {value}");
        }
      }
      finally
      {
        Marshal.FreeHGlobal(my_value);
      }

      if (err != ErrorCode.Success)
      {
        throw new DatafeedException(err, "AppendString", $"Failed to append string, fid: {fid} value: {value}");
      }
    }
    /// <summary>
    /// Same argument checks and two-stage error handling as SetFidField, calling the native append
    /// function instead.
    /// </summary>
    public void AppendFidField(RTFidField fidfld)
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      if (fidfld == null)
      {
        throw new DatafeedException(ErrorCode.Inval, "AppendFidField", "fidfld cannot be null", new ArgumentNullException("fidfld"));
      }
      if (fidfld.disposed)
      {
        throw new ObjectDisposedException("RTFidField");
      }

      ErrorCode err;
      if (!RT_Message_append_fid_field(mImpl, fidfld.mImpl, out err))
      {
        throw new DatafeedException(ErrorCode.Unknown, "AppendFidField", $"The wrapper encountered an error, fidfld: {fidfld}");
      }

      if (err != ErrorCode.Success)
      {
        throw new DatafeedException(err, "AppendFidField", $"Failed to append fidfield, fidfld: {fidfld}");
      }
    }
    public String Get(RTFieldId id)
    {
      return this.Get((Int32)id);
    }
    /// <summary>
    /// Reads exactly val_len ANSI characters; for example, val_len 4 reads four characters. A
    /// non-positive length or a null pointer returns "", so a missing field and an empty value look
    /// the same. ContainsField tells them apart.
    /// </summary>
    public String Get(Int32 fieldId)
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      IntPtr val;
      Int32 val_len;
      if (!RT_Message_get(mImpl, fieldId, out val, out val_len))
      {
        throw new DatafeedException(ErrorCode.Unknown, "Get", $"The wrapper encountered an error, fieldId: {fieldId}");
      }

      if (val_len <= 0 || val == IntPtr.Zero)
      {
        return "";
      }

      return Marshal.PtrToStringAnsi(val, val_len);
    }
    /// <summary>
    /// Reads the field through the indexer and returns whatever that field's Get&lt;VAL_T&gt;
    /// yields. VAL_T is limited to value types so the result can be nullable.
    /// </summary>
    public VAL_T? Get<VAL_T>(RTFieldId fldId) where VAL_T : struct
    {
      return this[fldId]?.Get<VAL_T>();
    }
    public RTFidField this[RTFieldId id]
    {
      get
      {
        return this[(Int32)id];
      }
    }
    /// <summary>
    /// Each access creates a new RTField, lets the native side fill its handle, and wraps it
    /// together with fieldId in a new RTFidField. The message keeps no reference to the returned
    /// wrapper, so repeated reads give separate objects and disposing them is left to the caller.
    /// </summary>
    public RTFidField this[Int32 fieldId]
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        var fld = new RTField();

        if (!RT_Message_get_fld(mImpl, fieldId, fld.mImpl))
        {
          throw new DatafeedException(ErrorCode.Unknown, "this[int]", $"The wrapper encountered an error, fieldId: {fieldId}");
        }

        return new RTFidField(fieldId, fld);
      }
    }
    public RTFidField GetField(RTFieldId id)
    {
      return this.GetField((Int32)id);
    }
    /// <summary>
    /// Alias for the Int32 indexer, with the same allocation and error behaviour.
    /// </summary>
    public RTFidField GetField(Int32 fieldId)
    {
      return this[fieldId];
    }
    /// <summary>
    /// Positional read. The native side sets fid to the id of the field at index, and an index it
    /// rejects becomes DatafeedException(Unknown). The returned value uses the same length-bounded
    /// read and empty-string rule as Get.
    /// </summary>
    public String GetByIndex(Int32 index, out Int32 fid)
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      IntPtr val;
      Int32 val_len;
      if (!RT_Message_get_by_idx(mImpl, index, out fid, out val, out val_len))
      {
        throw new DatafeedException(ErrorCode.Unknown, "GetByIndex", $"The wrapper encountered an error, index: {index}");
      }

      if (val_len <= 0 || val == IntPtr.Zero)
      {
        return "";
      }

      return Marshal.PtrToStringAnsi(val, val_len);
    }
    /// <summary>
    /// Unlike the indexer, the field id here comes from the native fill of the new RTFidField's
    /// handle rather than from an argument. The caller receives the only reference to it.
    /// </summary>
    public RTFidField GetByIndex(Int32 index)
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      var fld = new RTFidField();
      if (!RT_Message_get_fld_by_idx(mImpl, index, fld.mImpl))
      {
        throw new DatafeedException(ErrorCode.Unknown, "GetByIndex", $"The wrapper encountered an error, index: {index}");
      }

      return fld;
    }
    /// <summary>
    /// Number of fields as reported by the native side. It can be used to bound GetByIndex calls.
    /// </summary>
    public Int32 Count
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        Int32 count;
        if (!RT_Message_count(mImpl, out count))
        {
          throw new DatafeedException(ErrorCode.Unknown, "Count.get", "The wrapper encountered an error");
        }

        return count;
      }
    }
    public Boolean ContainsField(RTFieldId id)
    {
      return this.ContainsField((Int32)id);
    }
    /// <summary>
    /// Lets callers tell a missing field apart from one whose Get returns "".
    /// </summary>
    public Boolean ContainsField(Int32 fieldId)
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      Boolean exists;
      if (!RT_Message_exists(mImpl, fieldId, out exists))
      {
        throw new DatafeedException(ErrorCode.Unknown, "ContainsField", $"The wrapper encountered an error, fieldId: {fieldId}");
      }

      return exists;
    }
    /// <summary>
    /// The negation of IsEmpty, so it carries the same disposed check and the same exceptions.
    /// </summary>
    public Boolean HasValue
    {
      get
      {
        return !this.IsEmpty;
      }
    }
    public Boolean IsEmpty
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        Boolean empty;
        if (!RT_Message_empty(mImpl, out empty))
        {
          throw new DatafeedException(ErrorCode.Unknown, "IsEmpty.get", "The wrapper encountered an error");
        }

        return empty;
      }
    }
    public void Erase(RTFieldId id)
    {
      this.Erase((Int32)id);
    }
    /// <summary>
    /// Each of Erase, Clear and Reset forwards to its own native function and only converts a false
    /// return into an exception; what each one removes is decided natively.
    /// </summary>
    public void Erase(Int32 fieldId)
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      if (!RT_Message_erase(mImpl, fieldId))
      {
        throw new DatafeedException(ErrorCode.Unknown, "Erase", $"The wrapper encountered an error, fieldId: {fieldId}");
      }
    }
    public void Clear()
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      if (!RT_Message_clear(mImpl))
      {
        throw new DatafeedException(ErrorCode.Unknown, "Clear", "The wrapper encountered an error");
      }
    }
    public void Reset()
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      if (!RT_Message_reset(mImpl))
      {
        throw new DatafeedException(ErrorCode.Unknown, "Reset", "The wrapper encountered an error");
      }
    }
    /// <summary>
    /// The count is treated as a Windows file time, meaning 100-nanosecond intervals since the
    /// file-time epoch; for example, 10,000,000 is one second past that epoch. FromFileTime
    /// converts it to local time, and .DateTime drops the offset. A count above long.MaxValue turns
    /// negative after the cast, and FromFileTime throws ArgumentOutOfRangeException for negative
    /// input.
    /// </summary>
    public DateTime MsgTime
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        ulong count;
        if (!RT_Message_get_msg_time(mImpl, out count))
        {
          throw new DatafeedException(ErrorCode.Unknown, "MsgTime", "The wrapper encountered an error");
        }

        // Obviously this is messing with time-zones presumably, but this conversion was done
        // in the C# application prior to the SDK, so we preserve it here presumably
        return DateTimeOffset.FromFileTime((long)count).DateTime;
      }
    }
    /// <summary>
    /// Each call creates a new enumerator holding its own native iterator. foreach disposes it at
    /// the end, and otherwise the caller must.
    /// </summary>
    public IEnumerator<RTFidField> GetEnumerator()
    {
      return new Enumerator(this);
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
      return new Enumerator(this);
    }

    /// <summary>
    /// The native side allocates the text, and the wrapper copies val_len characters before
    /// releasing it with RT_Message_delete_string. The release runs even when nothing was copied. A
    /// disposed message throws here, which also affects string interpolation of the message.
    /// </summary>
    public override String ToString()
    {
      if (disposed)
      {
        throw new ObjectDisposedException("RTMessage");
      }

      IntPtr val;
      Int32 val_len;

      RT_Message_to_string(mImpl, out val, out val_len);

      String str = "";
      if (val != IntPtr.Zero && val_len > 0)
      {
        str = Marshal.PtrToStringAnsi(val, val_len);
      }

      RT_Message_delete_string(val);

      return str;
    }
    /// <summary>
    /// A state machine over two flags: beforeFirstElement is true until the first MoveNext, and
    /// pastEnd is true once the iterator reaches the message's end. At most one of them is true at
    /// a time.
    /// </summary>
    public class Enumerator : IDisposable, IEnumerator<RTFidField>
    {
      /// <summary>
      /// Native iterator handle. It is zeroed after deletion so a repeated Dispose does not free it
      /// twice.
      /// </summary>
      private IntPtr it;
      private RTMessage msg;
      private Boolean beforeFirstElement;
      private Boolean disposed;
      private Boolean pastEnd;
      /// <summary>
      /// The single wrapper handed out by Current. MoveNext disposes it and replaces it at every
      /// step.
      /// </summary>
      private RTFidField current;

      /// <summary>
      /// Creates the iterator and begins it on the message's handle, then checks for the end
      /// straight away. An empty message starts with pastEnd set, so the first MoveNext returns
      /// false without touching the iterator.
      /// </summary>
      internal Enumerator(RTMessage msg)
      {
        if (msg.disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        this.it = RTMessage.RT_Message_field_iterator_new();

        if (!RTMessage.RT_Message_begin(msg.mImpl, this.it))
        {
          throw new DatafeedException(ErrorCode.Unknown, "Enumerator()", "The wrapper encountered an error");
        }

        this.msg = msg;

        Boolean is_msg_end;
        if (!RTMessage.RT_Message_field_iterator_is_end(this.it, msg.mImpl, out is_msg_end))
        {
          throw new DatafeedException(ErrorCode.Unknown, "Enumerator()", "The wrapper encountered an error");
        }

        // Example: a message with no fields gives beforeFirstElement false and pastEnd true, and
        // MoveNext then returns false.
        if (is_msg_end)
        {
          this.beforeFirstElement = false;
          this.pastEnd = true;
        }
        else
        {
          this.beforeFirstElement = true;
          this.pastEnd = false;
        }

        this.disposed = false;
      }
      /// <summary>
      /// Disposes the current field before deleting the iterator, then suppresses finalization
      /// because nothing remains to free.
      /// </summary>
      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
      /// <summary>
      /// The current field is released only when an iterator is still held. After the first call
      /// the handle is zero, so later calls do nothing.
      /// </summary>
      private void Dispose(Boolean disposing)
      {
        if (!disposed)
        {
          if (it != IntPtr.Zero)
          {
            if (this.current != null)
            {
              this.current.Dispose();
            }
            RTMessage.RT_Message_field_iterator_delete(it);
            it = IntPtr.Zero;
          }

          this.disposed = true;
        }
      }
      /// <summary>
      /// Frees the native iterator when the enumerator was never disposed, for example when it was
      /// abandoned without foreach.
      /// </summary>
      ~Enumerator()
      {
        if (!this.disposed)
        {
          this.Dispose(false);
        }
      }


      /// <summary>
      /// Each read refills the same current wrapper from the iterator's position and returns that
      /// same object. MoveNext disposes it, so a caller that needs a field after advancing must
      /// copy its data first.
      /// </summary>
      public RTFidField Current
      {
        get
        {
          if (this.disposed)
          {
            throw new ObjectDisposedException("RTMessage.Enumerator");
          }

          if (beforeFirstElement)
          {
            throw new InvalidOperationException("Enumerator positioned before first element - use MoveNext() first");
          }

          if (pastEnd)
          {
            throw new InvalidOperationException("Enumerator positioned past last element - use Reset() first");
          }

          if (!RTMessage.RT_Message_field_iterator_get_field(it, current.mImpl))
          {
            throw new DatafeedException(ErrorCode.Unknown, "Current.get", "The wrapper encountered an error");
          }

          return current;
        }
      }
      /// <summary>
      /// The non-generic Current returns the same object as the typed Current, with the same
      /// checks.
      /// </summary>
      Object IEnumerator.Current
      {
        get
        {
          return this.Current;
        }
      }
      /// <summary>
      /// The first call does not advance the native iterator, because begin already placed it on
      /// the first field. Trace for two fields: call 1 returns true on field 0, call 2 advances and
      /// returns true on field 1, call 3 advances, hits the end, sets pastEnd and returns false,
      /// and call 4 returns false at once.
      /// </summary>
      public Boolean MoveNext()
      {
        if (this.disposed)
        {
          throw new ObjectDisposedException("RTMessage.Enumerator");
        }

        if (beforeFirstElement)
        {
          beforeFirstElement = false;

          Boolean is_msg_end;
          if (!RTMessage.RT_Message_field_iterator_is_end(it, msg.mImpl, out is_msg_end))
          {
            throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error");
          }
          else if (is_msg_end)
          {
            pastEnd = true;

            return false;
          }

          this.current = new RTFidField();

          return true;
        }
        else if (this.pastEnd)
        {
          return false;
        }

        if (!RTMessage.RT_Message_field_iterator_next(it))
        {
          throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error");
        }

        Boolean is_end;
        if (!RTMessage.RT_Message_field_iterator_is_end(it, msg.mImpl, out is_end))
        {
          throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error");
        }

        // The previous field is disposed before the end check decides the outcome, so whatever
        // Current returned earlier is invalid once MoveNext returns.
        if (current != null)
        {
          this.current.Dispose();
        }

        if (is_end)
        {
          this.pastEnd = true;

          return false;
        }

        this.current = new RTFidField();
        return true;
      }
      /// <summary>
      /// Starts over by deleting the old iterator and current field, then creating and beginning a
      /// fresh iterator on the same message. pastEnd is cleared, and an empty message is then
      /// reported as ended by the next MoveNext.
      /// </summary>
      public void Reset()
      {
        if (it != IntPtr.Zero)
        {
          RTMessage.RT_Message_field_iterator_delete(it);
        }

        if (this.current != null)
        {
          this.current.Dispose();
        }

        it = RTMessage.RT_Message_field_iterator_new();

        if (msg.disposed)
        {
          throw new ObjectDisposedException("RTMessage");
        }

        if (!RTMessage.RT_Message_begin(msg.mImpl, it))
        {
          throw new DatafeedException(ErrorCode.Unknown, "Reset", "The wrapper encountered an error");
        }

        beforeFirstElement = true;
        // If the enumerator had been disposed, Dispose suppressed its finalizer. Re-registering it
        // lets the new iterator still be freed by finalization, and clearing disposed makes the
        // enumerator usable again.
        if (disposed)
        {
          GC.ReRegisterForFinalize(this);
        }
        disposed = false;
        pastEnd = false;
      }
    }
  }
}
