/*
 * Wraps a native real-time message object, held as an opaque pointer, in a managed class whose
 * members each check the disposed flag, make one exported call and turn a false return into a
 * DatafeedException. Strings cross the boundary as ANSI text. Setters copy managed text into
 * unmanaged buffers that are freed right after the call. Getters copy native text into managed
 * strings. Field access hands out RTField and RTFidField wrappers filled by the native side, and
 * the nested Enumerator walks the fields with a native iterator, reusing one RTFidField per step.
 * Ownership of the native message is fixed at construction: the public constructors own and delete
 * it, while the internal one only borrows it.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Implements IEnumerable&lt;RTFidField&gt; so a foreach over a message yields its fields
    /// through the nested Enumerator; each managed instance holds one native message pointer for
    /// its whole life.
    /// </summary>
    public class RTMessage : IDisposable, IEnumerable<RTFidField> 
    {
        /// <summary>
        /// Set once an owned native message has been deleted; nearly every member checks it first
        /// and throws ObjectDisposedException, and Enumerator reads it directly to refuse a
        /// disposed message.
        /// </summary>
        internal bool disposed;
        /// <summary>
        /// True only when this wrapper allocated the native message itself; false for the borrowed
        /// pointer of the internal constructor, which makes Dispose and the finalizer leave the
        /// native object untouched.
        /// </summary>
        internal bool disposable;
        /// <summary>
        /// Opaque native handle passed as the first argument of every message call; the nested
        /// Enumerator reads it directly for the iterator functions.
        /// </summary>
        internal IntPtr mImpl;
        /// <summary>
        /// Allocates an empty native message; a zero result means allocation failed, which both
        /// public constructors turn into a DatafeedException.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        private static extern IntPtr RT_Message_new();

        /// <summary>
        /// Creates a separate native message copied from another handle, so the copy is deleted
        /// independently of its source.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        private static extern IntPtr RT_Message_new_copy(IntPtr other);

        /// <summary>
        /// Releases a native message; it is reached only through Dispose(bool), and only for
        /// handles this wrapper allocated.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        private static extern void RT_Message_delete(IntPtr m);

        /// <summary>
        /// From here on most exports report success as a one-byte bool, marshalled with I1, and
        /// deliver values through out parameters or caller-supplied native handles.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_aggregatable(IntPtr m, bool is_aggregatable);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_aggregated(IntPtr m, bool is_aggregated);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_response_flag(IntPtr m, bool is_initial_response);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_complete(IntPtr m, bool is_complete);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_close(IntPtr m, bool is_closed);

        /// <summary>
        /// Takes a pointer to a null-terminated ANSI buffer owned by the managed side; Key.set
        /// frees that buffer as soon as this call returns.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_key(IntPtr m, IntPtr key_val);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_permissions(IntPtr m, IntPtr perm);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_stale(IntPtr m, bool is_stale, IntPtr rsn);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_error(IntPtr m, ErrorCode err, IntPtr error_desc);

        /// <summary>
        /// Returns a pointer to native text that the wrapper copies but never frees, unlike the
        /// string produced by RT_Message_to_string.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_key(IntPtr m, out IntPtr key);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_permissions(IntPtr m, out IntPtr perms);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_stale_reason(IntPtr m, out IntPtr rsn);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_error_description(IntPtr m, out IntPtr descr);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_error(IntPtr m, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_response(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_update(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_stale(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_error(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_closed(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_aggregatable(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_aggregated(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_permissioned(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_complete(IntPtr m, out bool value);

        /// <summary>
        /// Two results come back: the bool return signals a failure in the call itself, while err
        /// carries the library's verdict on this fid and value; SetString checks both.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_str(IntPtr m, int fid, IntPtr value, out ErrorCode err);
        
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_field(IntPtr m, int fid, IntPtr fld, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_fid_field(IntPtr m, IntPtr fld, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_append_str(IntPtr m, int fid, IntPtr value, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_append_field(IntPtr m, int fid, IntPtr fld, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_append_fid_field(IntPtr m, IntPtr fld, out ErrorCode err);

        /// <summary>
        /// Returns a pointer plus an explicit byte length, so the value is read by length rather
        /// than up to a null terminator.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get(IntPtr m, int fid, out IntPtr val, out int val_len);

        /// <summary>
        /// The count arrives as an unsigned 64-bit integer and MsgTime later reads it as a Windows
        /// file time.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_msg_time(IntPtr m, [MarshalAs(UnmanagedType.U8)] out ulong count);

        /// <summary>
        /// Fills an existing native field object supplied by the caller instead of allocating one,
        /// so the managed side owns the result.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_fld(IntPtr m, int fid, IntPtr fld);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_by_idx(IntPtr m, int idx, out int fid, out IntPtr value, out int value_size);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_fld_by_idx(IntPtr m, int idx, IntPtr fidfld);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_count(IntPtr m, out int count);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_exists(IntPtr m, int fid, out bool exists);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_empty(IntPtr m, out bool empty);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_erase(IntPtr m, int fid);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_clear(IntPtr m);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_reset(IntPtr m);

        /// <summary>
        /// Produces a native string made for this call, which must be handed back to
        /// RT_Message_delete_string once it has been copied.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        private static extern void RT_Message_to_string(IntPtr m, out IntPtr str, out int val_len_out);

        /// <summary>
        /// Internal rather than private, so code elsewhere in the assembly can release strings
        /// returned this way.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        internal static extern void RT_Message_delete_string(IntPtr str);

        /// <summary>
        /// The iterator functions below follow a begin, next and is_end protocol; the iterator
        /// lives apart from the message and must be freed with RT_Message_field_iterator_delete.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        private static extern IntPtr RT_Message_field_iterator_new();
        
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_begin(IntPtr m, IntPtr it);

        [DllImport("fdsrtc_vc143_win32")]
        private static extern void RT_Message_field_iterator_delete(IntPtr it);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_field_iterator_next(IntPtr it);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_field_iterator_get_field(IntPtr it, IntPtr fidfield);

        /// <summary>
        /// Takes the message as well as the iterator, because reaching the end is judged against
        /// that particular message.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_field_iterator_is_end(IntPtr it, IntPtr msg, out bool is_end);

        /// <summary>
        /// Creates and owns a fresh empty native message; a zero handle throws before the flags are
        /// set, so no half-built wrapper exists.
        /// </summary>
        public RTMessage()
        {
            this.mImpl = RT_Message_new();
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTMessage", "Failed to create new noarg RTMessage");
            }
            disposed = false;
            disposable = true;
        }
        
        /// <summary>
        /// Builds an owned native copy of another message. A null, disposed or handle-less source
        /// does not throw: it logs a warning and yields an empty message instead.
        /// </summary>
        public RTMessage(RTMessage msg)
        {
            if (msg == null || msg.disposed || msg.mImpl == IntPtr.Zero)
            {
                RTLogger.Log(LogLevel.Warning,"RTMessage copy constructor called with invalid message, using noarg constructor instead");
                this.mImpl = RT_Message_new();
            }
            else 
            {
                this.mImpl = RT_Message_new_copy(msg.mImpl);
            }
             // Checked after both branches, so a failed fallback allocation throws just like a
             // failed copy.
             if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTMessage copy", $"Failed to create new RTMessage copy, msg: {msg}");
            }
            disposed = false;
            disposable = true;
       }

        /// <summary>
        /// Wraps a native message owned elsewhere. With disposable false, Dispose returns at once
        /// and the finalizer skips deletion, so this wrapper never frees memory it did not
        /// allocate; whoever owns the handle must keep it alive while the wrapper is used.
        /// </summary>
        internal RTMessage(IntPtr impl)
        {
            this.mImpl = impl;
            disposed = false;
            disposable = false;
        }

        /// <summary>
        /// For a borrowed handle this returns without setting disposed, so the wrapper stays
        /// usable. For an owned one it deletes the native message and suppresses the finalizer,
        /// which would otherwise try the deletion again.
        /// </summary>
        public void Dispose()
        {
            if (!disposable) return;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless. The disposing argument is not
        /// consulted, since the only resource is the native handle, released the same way on the
        /// explicit and the finalizer path.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (mImpl != IntPtr.Zero)
                {
                    RT_Message_delete(mImpl);
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Frees an owned native message when Dispose was never called; borrowed handles are
        /// skipped by the disposable check.
        /// </summary>
        ~RTMessage()
        {
            if (disposable && !disposed)
            {
                Dispose(false);
            }
        }
    
        /// <summary>
        /// Each flag property follows one pattern: disposed check, one native call, the value
        /// through the out parameter, and a DatafeedException with ErrorCode.Unknown when the call
        /// returns false.
        /// </summary>
        public bool IsAggregatable
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                bool readvalue;
                if (!RT_Message_is_aggregatable(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsAggregatable.get", "The wrapper encountered an error");
                }
                return readvalue;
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

        public bool IsAggregated
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                bool readvalue;
                if (!RT_Message_is_aggregated(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsAggregated.get", "The wrapper encountered an error");
                }
                return readvalue;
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
        /// Reads through RT_Message_is_response but writes through RT_Message_set_response_flag,
        /// whose native parameter is named as marking an initial response.
        /// </summary>
        public bool IsResponse
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                bool readvalue;
                if (!RT_Message_is_response(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsResponse.get", "The wrapper encountered an error");
                }
                return readvalue;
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

        public bool IsComplete
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                bool readvalue;
                if (!RT_Message_is_complete(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsComplete.get", "The wrapper encountered an error");
                }
                return readvalue;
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
        /// Read-only: the native function list has no setter for this flag.
        /// </summary>
        public bool IsUpdate
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                bool readvalue;
                if (!RT_Message_is_update(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsUpdate.get", "The wrapper encountered an error");
                }
                return readvalue;
            }
        }

        /// <summary>
        /// Written through RT_Message_set_close and read through RT_Message_is_closed.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                bool readvalue;
                if (!RT_Message_is_closed(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsClosed.get", "The wrapper encountered an error");
                }
                return readvalue;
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
        /// An unset key comes back as a zero pointer and is reported as an empty string, so callers
        /// cannot tell an unset key from an empty one.
        /// </summary>
        public string Key
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                IntPtr readvalue;
                if (!RT_Message_get_key(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Key.get", "The wrapper encountered an error");
                }
                if (readvalue == IntPtr.Zero)
                {
                    return "";
                }
                else
                    return Marshal.PtrToStringAnsi(readvalue);
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                // StringToHGlobalAnsi copies the text into unmanaged memory in the system ANSI
                // code page, so characters outside that page may not survive; null is sent as an
                // empty string.
                IntPtr write_value = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    if (!RT_Message_set_key(mImpl, write_value))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "Key.set", "The wrapper encountered an error, value: " + value);
                    }
                }
                finally
                {
                    // Runs even when the native call fails and the exception is thrown, so the
                    // buffer is released on every path; the native side therefore must not keep
                    // this pointer after the call.
                    Marshal.FreeHGlobal(write_value);
                }
            }
        }

        /// <summary>
        /// Same string handling as Key: a zero pointer reads as empty, and the written buffer is
        /// freed after the call.
        /// </summary>
        public string Permissions
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                IntPtr readvalue;
                if (!RT_Message_get_permissions(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Permissions.get", "The wrapper encountered an error");
                }
                if (readvalue == IntPtr.Zero)
                {
                    return "";
                }
                else
                    return Marshal.PtrToStringAnsi(readvalue);
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                IntPtr write_value = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    if (!RT_Message_set_permissions(mImpl, write_value))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "Permissions.set", "The wrapper encountered an error, value: " + value);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(write_value);
                }
            }
        }

        /// <summary>
        /// Read-only; the value comes entirely from the native message and is not derived here from
        /// the Permissions text.
        /// </summary>
        public bool IsPermissioned
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                bool readvalue;
                if (!RT_Message_is_permissioned(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsPermissioned.get", "The wrapper encountered an error");
                }
                return readvalue;
            }
        }

        /// <summary>
        /// Sets the stale flag and its reason in one native call, which is why IsStale has no
        /// setter; a null reason is sent as an empty string.
        /// </summary>
        public void SetStale(bool isStale, string reason)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }
            IntPtr write_reason = Marshal.StringToHGlobalAnsi(reason ?? "");
            try
            {
                if (!RT_Message_set_stale(mImpl, isStale, write_reason))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetStale", $"The wrapper encountered an error, isStale: {isStale} reason: {reason}");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(write_reason);
            }
        }

        public bool IsStale
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                bool readvalue;
                if (!RT_Message_is_stale(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsStale.get", "The wrapper encountered an error");
                }
                return readvalue;
            }
        }

        /// <summary>
        /// A zero pointer is reported as an empty string, the same as Key and Permissions.
        /// </summary>
        public string StaleReason
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                IntPtr readvalue;
                if (!RT_Message_get_stale_reason(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "StaleReason.get", "The wrapper encountered an error");
                }
                if (readvalue == IntPtr.Zero)
                {
                    return "";
                }
                else
                    return Marshal.PtrToStringAnsi(readvalue);
            }
        }

        /// <summary>
        /// Stores an error code and its description together; IsError, Error and ErrorDescription
        /// read them back one at a time.
        /// </summary>
        public void SetError(ErrorCode err, string description)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }
            IntPtr write_descr = Marshal.StringToHGlobalAnsi(description ?? "");
            try
            {
                if (!RT_Message_set_error(mImpl, err, write_descr))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetError", $"The wrapper encountered an error, err: {err} description: {description}");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(write_descr);
            }
        }

        public bool IsError
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                bool readvalue;
                if (!RT_Message_is_error(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsError.get", "The wrapper encountered an error");
                }
                return readvalue;
            }
        }

        /// <summary>
        /// The code comes straight from the native out parameter, without a check that it is a
        /// defined ErrorCode member.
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
                    throw new DatafeedException(ErrorCode.Unknown, "Error.get", "The wrapper encountered an error");
                }
                return err;
            }
        }

        public string ErrorDescription
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                IntPtr readvalue;
                if (!RT_Message_get_error_description(mImpl, out readvalue))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ErrorDescription.get", "The wrapper encountered an error");
                }
                if (readvalue == IntPtr.Zero)
                {
                    return "";
                }
                else
                    return Marshal.PtrToStringAnsi(readvalue);
            }
        }

        /// <summary>
        /// Field ids are plain integers on the native side; each RTFieldId overload passes the
        /// enum's numeric value unchanged.
        /// </summary>
        public void SetString(RTFieldId id, string value)
        {
            SetString((int)id, value);
        }


        /// <summary>
        /// Two failures are told apart: a false return is reported as ErrorCode.Unknown, while a
        /// non-NoError err means the library rejected this fid or value and is thrown with that
        /// code.
        /// </summary>
        public void SetString(int fid, string value)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }
            IntPtr write_value = Marshal.StringToHGlobalAnsi(value ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Message_set_str(mImpl, fid,  write_value, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetString", $"The wrapper encountered an error, fid: {fid} value: {value}");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(write_value);
            }
            // Tested after the finally block, so the unmanaged copy is already freed before the
            // exception for a rejected value is raised.
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetString", $"Failed to set string, fid: {fid} value: {value}");
            }
        }

        /// <summary>
        /// Passes the RTFidField's own native handle, which carries its field id, so no fid
        /// argument is needed. A null argument is wrapped as ErrorCode.Inval with an
        /// ArgumentNullException inside, rather than thrown bare.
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
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetFidField", $"Failed to set fidfield, fidfld: {fidfld}");
            }
        }

        public void AppendString(RTFieldId id, string value)
        {
            AppendString((int)id, value);
        }
        /// <summary>
        /// Same checks, buffer handling and two-level error reporting as SetString, but through
        /// RT_Message_append_str.
        /// </summary>
        public void AppendString(int fid, string value)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }
            IntPtr write_value = Marshal.StringToHGlobalAnsi(value ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Message_append_str(mImpl, fid, write_value, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "AppendString", $"The wrapper encountered an error, fid: {fid} value: {value}");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(write_value);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "AppendString", $"Failed to append string, fid: {fid} value: {value}");
            }
        }

        /// <summary>
        /// Same argument checks and two-level error reporting as SetFidField, but through
        /// RT_Message_append_fid_field.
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
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "AppendFidField", $"Failed to append fidfield, fidfld: {fidfld}");
            }
        }

        public string Get(RTFieldId id)
        {
            return Get((int)id);
        }
        /// <summary>
        /// Reads exactly valueLen bytes, so the result does not depend on a null terminator and may
        /// contain embedded nulls. A length of 0 or less, or a zero pointer, gives an empty string;
        /// for example, valueLen 3 over the bytes of "abc" yields "abc" even with no terminator
        /// after them.
        /// </summary>
        public string Get(int fieldId)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }
            IntPtr stringvalue;
            int valueLen;
            if (!RT_Message_get(mImpl, fieldId, out stringvalue, out valueLen))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Get", $"The wrapper encountered an error, fieldId: {fieldId}");
            }
            if (valueLen <= 0 || stringvalue == IntPtr.Zero)
            {
                return "";
            }
            else 
                return Marshal.PtrToStringAnsi (stringvalue, valueLen);
        }

        /// <summary>
        /// Goes through the int indexer, so each call allocates a new RTField and RTFidField. The
        /// typed conversion is done by RTFidField.Get&lt;VAL_T&gt;, and the null-conditional yields
        /// null when the indexer result is null.
        /// </summary>
        public VAL_T? Get<VAL_T>( RTFieldId fldId)
            where VAL_T : struct     
        {
            return this[fldId]?.Get<VAL_T>();
        }

        public RTFidField this[RTFieldId id]
        {
            get
            {
                return this[(int)id];
            }
        }

        /// <summary>
        /// Allocates a fresh RTField, lets the native side fill its handle and wraps it with the
        /// requested id. Each access returns a new object, so two reads of the same id never return
        /// the same instance.
        /// </summary>
        public RTFidField this[int fieldId]
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                RTField field = new RTField();
                if (!RT_Message_get_fld(mImpl, fieldId, field.mImpl))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "this[int]", $"The wrapper encountered an error, fieldId: {fieldId}");
                }

                return new RTFidField(fieldId, field);
            }
        }

        public RTFidField GetField(RTFieldId id)
        {
            return GetField((int)id);
        }
        /// <summary>
        /// Plain alias for the int indexer, with the same allocation on every call.
        /// </summary>
        public RTFidField GetField(int fieldId)
        {
            return this[fieldId];
        }

        /// <summary>
        /// Addresses a field by position instead of by id and reports the id found there through
        /// fid; the string follows the same length rules as Get(int).
        /// </summary>
        public string GetByIndex(int index, out int fid)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }
            IntPtr stringvalue;
            int valueLen;
            if (!RT_Message_get_by_idx(mImpl, index, out fid, out stringvalue, out valueLen))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetByIndex", $"The wrapper encountered an error, index: {index}");
            }
            if (valueLen <= 0 || stringvalue == IntPtr.Zero)
            {
                return "";
            }
            else 
                return Marshal.PtrToStringAnsi (stringvalue, valueLen);
        }

        /// <summary>
        /// Returns a new RTFidField filled by the native side; its id comes from the native field
        /// rather than from an argument, and the caller holds the only reference.
        /// </summary>
        public RTFidField GetByIndex(int index)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }
            RTFidField fld = new RTFidField();
            if (!RT_Message_get_fld_by_idx(mImpl, index, fld.mImpl))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetByIndex", $"The wrapper encountered an error, index: {index}");
            }
            return fld;
        }

        /// <summary>
        /// Number of fields reported by the native message, read fresh on each access.
        /// </summary>
        public int Count
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                int count;
                if (!RT_Message_count(mImpl, out count))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Count.get", "The wrapper encountered an error");
                }
                return count;
            }
        }

        public bool ContainsField(RTFieldId id)
        {
            return ContainsField((int)id);
        }
        /// <summary>
        /// Lets a caller test for a field before reading it through Get or the indexer.
        /// </summary>
        public bool ContainsField(int fieldId)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }
            bool exists;
            if (!RT_Message_exists(mImpl, fieldId, out exists))
            {
                throw new DatafeedException(ErrorCode.Unknown, "ContainsField", $"The wrapper encountered an error, fieldId: {fieldId}");
            }
            return exists;
        }

        /// <summary>
        /// Negation of IsEmpty, so it shares that property's disposed check and exceptions.
        /// </summary>
        public bool HasValue => !IsEmpty;

        public bool IsEmpty
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                bool empty;
                if (!RT_Message_empty(mImpl, out empty))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsEmpty.get", "The wrapper encountered an error");
                }
                return empty;
            }
        }

        public void Erase(RTFieldId id)
        {
            Erase((int)id);
        }

        /// <summary>
        /// A false native return becomes an exception carrying the requested fieldId.
        /// </summary>
        public void Erase(int fieldId)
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

        /// <summary>
        /// Clear and Reset call separate native functions; no managed state here needs resetting,
        /// so both act only on the native message.
        /// </summary>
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
        /// Reads the native count as a Windows file time, in 100-nanosecond ticks since the
        /// file-time epoch in UTC. FromFileTime converts to local time and .DateTime drops the
        /// offset, giving local clock time with Unspecified kind; a count of 10,000,000 lies one
        /// second after the epoch. A count above long.MaxValue turns negative in the cast, and
        /// FromFileTime rejects it with ArgumentOutOfRangeException.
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

                return DateTimeOffset.FromFileTime((long)count).DateTime;
            }
        }

        /// <summary>
        /// Each call creates an independent Enumerator with its own native iterator, which the
        /// caller, usually foreach, disposes to free that iterator promptly.
        /// </summary>
        public IEnumerator<RTFidField> GetEnumerator()
        {
            return new RTMessage.Enumerator(this);
        }

        /// <summary>
        /// Non-generic form for IEnumerable; it builds the same kind of Enumerator.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return new RTMessage.Enumerator(this);
        }

        /// <summary>
        /// Copies the native text by its explicit length, so a zero pointer or a non-positive
        /// length gives an empty string.
        /// </summary>
        public override string ToString()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }
            IntPtr strPtr;
            int str_len;
            RT_Message_to_string(mImpl, out strPtr, out str_len);
            string ret = "";
            if(strPtr != IntPtr.Zero && str_len > 0){
                ret = Marshal.PtrToStringAnsi(strPtr, str_len);
            }
            // Called after the copy and regardless of length, because the native side allocated
            // this string for the call and PtrToStringAnsi has finished reading it.
            RT_Message_delete_string(strPtr);
            return ret;

        }

        // helper class
        public class Enumerator : IDisposable, IEnumerator<RTFidField>
        {
            /// <summary>
            /// Native iterator handle, set to zero after Dispose; Reset replaces it with a new one
            /// positioned at the start.
            /// </summary>
            private IntPtr it;
            /// <summary>
            /// Holding the message keeps its wrapper reachable, so an owned native message cannot
            /// be finalized while an iteration over it is under way.
            /// </summary>
            private RTMessage msg;
            /// <summary>
            /// Together with pastEnd this gives three states: before the first element (MoveNext
            /// must not advance the native iterator yet), on an element, and past the end.
            /// </summary>
            private bool beforeFirstElement;
            private bool disposed;
            private bool pastEnd;
            /// <summary>
            /// The single RTFidField handed out for the current position. Current refills it in
            /// place and MoveNext disposes it before moving, so a reference kept from an earlier
            /// step refers to a disposed object; copy what you need before moving on.
            /// </summary>
            private RTFidField current;

            /// <summary>
            /// Positions a new native iterator at the first field and checks at once whether the
            /// message is empty. If it is, pastEnd starts true, so the first MoveNext finds
            /// beforeFirstElement false and pastEnd true and returns false without touching the
            /// iterator.
            /// </summary>
            internal Enumerator(RTMessage msg)
            {
                if (msg.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                it = RT_Message_field_iterator_new();
                if (!RT_Message_begin(msg.mImpl, it))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Enumerator()", "The wrapper encountered an error");
                }
                this.msg = msg;
                bool atEnd;
                if (!RT_Message_field_iterator_is_end(it, msg.mImpl, out atEnd))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Enumerator()", "The wrapper encountered an error");
                }
                if (atEnd)
                {
                    beforeFirstElement = false;
                    pastEnd = true;
                }
                else
                {
                    beforeFirstElement = true;
                    pastEnd = false;
                }
                disposed = false;
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        
            /// <summary>
            /// Disposes current before deleting the iterator; the message itself is left alone,
            /// since the enumerator does not own it.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (it != IntPtr.Zero)
                    {
                        if (current != null)
                        {
                            current.Dispose();
                        }
                        RT_Message_field_iterator_delete(it);
                        it = IntPtr.Zero;
                    }
                    disposed = true;
                }
            }

            /// <summary>
            /// Releases the iterator and the current field if the enumerator is dropped without
            /// Dispose.
            /// </summary>
            ~Enumerator()
            {
                if (!disposed)
                {
                    Dispose(false);
                }
            }

            /// <summary>
            /// Each read copies the field under the iterator into the same current object and
            /// returns it, so repeated reads without MoveNext return one instance with refreshed
            /// contents.
            /// </summary>
            public RTFidField Current
            {
                get
                {
                    if (disposed)
                    {
                        throw new ObjectDisposedException("RTMessage.Enumerator");
                    }
                    if (beforeFirstElement)
                    {
                        // this allows us to attempt to mimic the STL iterator protocol
                        throw new InvalidOperationException("Enumerator positioned before first element - use MoveNext() first");
                    }
                    if (pastEnd)
                    {
                        // if they ask for a current element when we say we are off the end, throw an exception
                        throw new InvalidOperationException("Enumerator positioned past last element - use Reset() first");
                    }
                    if (!RT_Message_field_iterator_get_field(it, current.mImpl))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "Current.get", "The wrapper encountered an error"); 
                    }
                    return current;
                }
            }

            /// <summary>
            /// Non-generic view required by IEnumerator; it runs the same checks and returns the
            /// same shared instance.
            /// </summary>
            object IEnumerator.Current
            {
                get { return Current; }
            }

            /// <summary>
            /// Trace for a two-field message: the first call sees beforeFirstElement, checks is_end
            /// without advancing, because begin already points at field one, and returns true. The
            /// second call advances to field two and returns true. The third advances, sees the
            /// end, sets pastEnd and returns false, and later calls return false at once.
            /// </summary>
            public bool MoveNext()
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTMessage.Enumerator");
                }
                if (beforeFirstElement)
                {
                    beforeFirstElement = false;
                    bool atEnd;
                    if (!RT_Message_field_iterator_is_end(it, msg.mImpl, out atEnd))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error"); 
                    }
                    if (atEnd)
                    {
                        pastEnd = true;
                        return false;
                    }
                    else
                    {
                        // A fresh object for the first element; its contents are filled only when
                        // Current is read.
                        current = new RTFidField();
                        return true;
                    }
                }
                else
                {
                    if (pastEnd)
                    {
                        // already past end
                        return false;
                    }
                    else 
                    {
                        // The iterator advances before the end test, so is_end is judged for the
                        // new position.
                        if (!RT_Message_field_iterator_next(it))
                        {
                            throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error"); 
                        }
                        bool atEnd;
                        if (!RT_Message_field_iterator_is_end(it, msg.mImpl, out atEnd))
                        {
                            throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error"); 
                        }
                        // The previous element's object is disposed whether or not the end was
                        // reached, so it must not be used after MoveNext returns.
                        if (current != null)
                        {
                            current.Dispose();
                        }
                        if (atEnd)
                        {
                            pastEnd = true;
                            return false;
                        }
                        else 
                        {
                            current = new RTFidField();
                            return true;
                        }
                    }
                }   
            }

            /// <summary>
            /// Starts over with a new native iterator rather than rewinding the old one.
            /// beforeFirstElement is set even for an empty message, so the first MoveNext
            /// afterwards runs the is_end check and returns false.
            /// </summary>
            public void Reset()
            {
                if (it != IntPtr.Zero)
                {
                    RT_Message_field_iterator_delete(it);
                }
                if (current != null)
                {
                    current.Dispose();
                }
                it = RT_Message_field_iterator_new();
                if (msg.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                if (!RT_Message_begin(msg.mImpl, it))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Reset", "The wrapper encountered an error"); 
                }
                beforeFirstElement = true;
                // Reset clears disposed, which makes an enumerator usable again after Dispose
                // because it now holds a live iterator, again released by the finalizer.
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
