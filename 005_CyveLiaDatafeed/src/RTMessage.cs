/*
 * Wraps a message object that lives in a native library and exposes its flags, key, permissions,
 * stale and error state, and its numbered fields as managed properties and methods. Nearly every
 * public member follows one pattern: refuse to run after disposal, call the matching native export
 * with the handle in mImpl, turn a false return into a DatafeedException, and hand the out value
 * back. Strings cross the boundary as ANSI. Outgoing strings are copied into temporary unmanaged
 * buffers that are freed right after the call, and incoming ones are read from native pointers.
 * The nested Enumerator drives a native field iterator so a message can be walked with foreach,
 * handing out one RTFidField per position that is disposed when the walk moves on.
 */
namespace CyveLia.Datafeed
{
    using System;
    using System.Runtime.InteropServices;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Holds a native message handle, either created and owned through the public constructors or
    /// borrowed through the internal one, and forwards every operation to the native library; it is
    /// enumerable over its fields as RTFidField values.
    /// </summary>
    public class RTMessage : IDisposable, IEnumerable<RTFidField>
    {
        /// <summary>
        /// Name of the native library that every DllImport in this class binds to; if it cannot be
        /// loaded, the first call into it throws DllNotFoundException.
        /// </summary>
        private const string LIB_FDSRTC = "fdsrtc_vc143_win64";

        /// <summary>
        /// Set once the native object has been released; members check it first and throw
        /// ObjectDisposedException, so a deleted handle is not passed back to the library.
        /// </summary>
        internal bool disposed;
        /// <summary>
        /// True only for messages made by the public constructors; the handle-wrapping constructor
        /// leaves it false so that Dispose and the finalizer never delete a native object this
        /// instance did not create.
        /// </summary>
        internal bool disposable;
        /// <summary>
        /// Opaque pointer to the native message, passed as the first argument to each RT_Message_
        /// export; the nested Enumerator reads it directly, and being internal it is visible to the
        /// rest of the assembly.
        /// </summary>
        internal IntPtr mImpl;

        /// <summary>
        /// Allocates an empty native message; a zero return means allocation failed, which the
        /// constructors turn into an exception.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RT_Message_new();
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RT_Message_new_copy(IntPtr other);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        private static extern void RT_Message_delete(IntPtr m);

        /// <summary>
        /// MarshalAs I1 makes the runtime read the return value as a one-byte bool; the default
        /// bool marshaling would read four bytes. Each export declared this way reports success
        /// through this flag rather than by raising an error.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_aggregatable(IntPtr m, bool is_aggregatable);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_aggregated(IntPtr m, bool is_aggregated);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_response_flag(IntPtr m, bool is_initial_response);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_complete(IntPtr m, bool is_complete);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_close(IntPtr m, bool is_closed);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_key(IntPtr m, IntPtr key_val);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_permissions(IntPtr m, IntPtr perm);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_stale(IntPtr m, bool is_stale, IntPtr rsn);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_error(IntPtr m, ErrorCode err, IntPtr error_desc);

        /// <summary>
        /// String getters return a native char pointer in the out parameter; the properties below
        /// map a zero pointer to an empty string and otherwise read up to the first zero byte.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_key(IntPtr m, out IntPtr key);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_permissions(IntPtr m, out IntPtr perms);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_stale_reason(IntPtr m, out IntPtr rsn);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_error_description(IntPtr m, out IntPtr descr);
        /// <summary>
        /// Returns the error code through the out parameter, while the function result only says
        /// whether the query itself worked.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_error(IntPtr m, out ErrorCode err);

        /// <summary>
        /// Flag queries return success as the function result and the flag itself in the out
        /// parameter, so a false result means the query failed, not that the flag is false.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_response(IntPtr m, out bool value);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_update(IntPtr m, out bool value);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_stale(IntPtr m, out bool value);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_error(IntPtr m, out bool value);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_closed(IntPtr m, out bool value);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_aggregatable(IntPtr m, out bool value);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_aggregated(IntPtr m, out bool value);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_permissioned(IntPtr m, out bool value);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_complete(IntPtr m, out bool value);

        /// <summary>
        /// Field mutators report at two levels: the return value says whether the wrapper call
        /// worked, and err carries the library's own verdict on the field operation; the public
        /// methods check both and throw on either.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_str(IntPtr m, Int32 fid, IntPtr value, out ErrorCode err);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_field(IntPtr m, Int32 fid, IntPtr fld, out ErrorCode err);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_fid_field(IntPtr m, IntPtr fld, out ErrorCode err);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_append_str(IntPtr m, Int32 fid, IntPtr value, out ErrorCode err);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_append_field(IntPtr m, Int32 fid, IntPtr fld, out ErrorCode err);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_append_fid_field(IntPtr m, IntPtr fld, out ErrorCode err);
        /// <summary>
        /// Returns a pointer and a byte length for a field's value; the length lets Get copy
        /// exactly that many bytes instead of relying on a terminator.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get(IntPtr m, Int32 fid, out IntPtr val, out Int32 val_len);
        /// <summary>
        /// The message time comes back as an unsigned 64-bit count, which MsgTime interprets as a
        /// Windows file time.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_msg_time(IntPtr m, [MarshalAs(UnmanagedType.U8)] out UInt64 count);
        /// <summary>
        /// Writes into a native field object the caller has already created, passed through fld,
        /// rather than returning a new pointer; this is why the indexer builds an RTField before
        /// the call.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_fld(IntPtr m, Int32 fid, IntPtr fld);
        /// <summary>
        /// Positional access: idx selects a field by position, and the export reports that field's
        /// id along with its value bytes and length.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_by_idx(IntPtr m, Int32 idx, out Int32 fid, out IntPtr value, out Int32 value_size);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_fld_by_idx(IntPtr m, Int32 idx, IntPtr fidfld);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_count(IntPtr m, out int count);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_exists(IntPtr m, Int32 fid, out bool exists);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_empty(IntPtr m, out bool empty);
        /// <summary>
        /// Removal and reset exports take only the handle and report success; what each leaves in
        /// the message is decided by the library.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_erase(IntPtr m, Int32 fid);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_clear(IntPtr m);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_reset(IntPtr m);

        /// <summary>
        /// Allocates a text rendering inside the library, which the caller must hand back through
        /// RT_Message_delete_string, as ToString does; it has no success flag, so a zero pointer or
        /// length is the only sign of failure.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        private static extern void RT_Message_to_string(IntPtr m, out IntPtr str, out int val_len_out);
        /// <summary>
        /// Internal, so it can be called from elsewhere in the assembly as well as from ToString.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        internal static extern void RT_Message_delete_string(IntPtr str);

        /// <summary>
        /// Iterator exports used only by the nested Enumerator: create an iterator, position it on
        /// a message's first field with RT_Message_begin, step it with next, copy the current field
        /// out, and test for the end.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RT_Message_field_iterator_new();
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_begin(IntPtr m, IntPtr it);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        private static extern void RT_Message_field_iterator_delete(IntPtr it);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_field_iterator_next(IntPtr it);
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_field_iterator_get_field(IntPtr it, IntPtr fidfield);
        /// <summary>
        /// The end test takes both iterator and message because the end position belongs to the
        /// message being walked.
        /// </summary>
        [DllImport(LIB_FDSRTC, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_field_iterator_is_end(IntPtr it, IntPtr msg, out bool is_end);

        /// <summary>
        /// Creates and owns a fresh, empty native message; it is released by Dispose or, failing
        /// that, by the finalizer.
        /// </summary>
        public RTMessage()
        {
            this.mImpl = RT_Message_new();

            // Every later member would pass a zero handle to the library, so construction fails
            // here instead of producing an unusable object.
            if (this.mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTMessage", "Failed to create new noarg RTMessage");
            }

            this.disposed = false;
            this.disposable = true;
        }

        /// <summary>
        /// Produces an owned copy of another message. A null, disposed or zero-handle source does
        /// not throw: a warning is logged and the result is an empty new message.
        /// </summary>
        public RTMessage(RTMessage msg)
        {
            if (msg == null || msg.disposed || msg.mImpl == IntPtr.Zero)
            {
                RTLogger.Log(LogLevel.Warning, "RTMessage copy constructor called with invalid message, using noarg constructor instead");
                this.mImpl = RT_Message_new();
            }
            else
            {
                // The source keeps its handle and the copy gets a separate one, so disposing
                // either wrapper deletes only its own native object.
                this.mImpl = RT_Message_new_copy(msg.mImpl);
            }

            if (this.mImpl == IntPtr.Zero)
            {
                // Reached when either allocation path returned zero; formatting msg into the text
                // calls its ToString, which itself goes into the library.
                throw new DatafeedException(ErrorCode.Unknown, "RTMessage copy", String.Format("Failed to create new RTMessage copy, msg: {0}", msg));
            }

            this.disposed = false;
            this.disposable = true;
        }

        /// <summary>
        /// Wraps a handle created elsewhere without taking ownership: disposable stays false so
        /// this wrapper never deletes it, and the handle must stay valid for as long as the wrapper
        /// is used.
        /// </summary>
        internal RTMessage(IntPtr impl)
        {
            this.mImpl = impl;
            this.disposed = false;
            this.disposable = false;
        }

        /// <summary>
        /// For a borrowed handle this returns at once and leaves disposed false, so the wrapper
        /// stays usable after Dispose and the native object is left to its owner.
        /// </summary>
        public void Dispose()
        {
            if (this.disposable == false)
                return;

            this.Dispose(true);
            // Finalization is suppressed only after the native object is gone, so the finalizer
            // cannot run a second delete.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted: explicit disposal and finalization release the
        /// native object the same way, since there are no managed resources to drop. The disposed
        /// check makes a repeat call do nothing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (this.mImpl != IntPtr.Zero)
                {
                    RT_Message_delete(this.mImpl);
                }

                // Set even when the handle was zero, so a message whose allocation failed is still
                // treated as disposed afterwards.
                this.disposed = true;
            }
        }

        ~RTMessage()
        {
            // Only owned, not yet disposed messages are released here; a borrowed handle is never
            // deleted by the finalizer.
            if (this.disposable == true && this.disposed == false)
                this.Dispose(false);
        }

        /// <summary>
        /// No managed copy of the flag is kept; each get or set is a fresh native call on the
        /// handle.
        /// </summary>
        public bool IsAggregatable
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                bool ret;

                // A false return is a failure of the call itself and becomes ErrorCode.Unknown;
                // ret is used only after success.
                if (!RTMessage.RT_Message_is_aggregatable(this.mImpl, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsAggregatable.get", "The wrapper encountered an error");
                }

                return ret;
            }

            set
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                // The setter's only check is the success flag; there is no read-back to confirm
                // the stored value.
                if (!RTMessage.RT_Message_set_aggregatable(this.mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsAggregatable.set", String.Format("The wrapper encountered an error, value: {0}", value));
                }
            }
        }

        /// <summary>
        /// Same get/set pattern as IsAggregatable, using the aggregated exports.
        /// </summary>
        public bool IsAggregated
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                bool ret;

                if (!RTMessage.RT_Message_is_aggregated(this.mImpl, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsAggregated.get", "The wrapper encountered an error");
                }

                return ret;
            }

            set
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                if (!RTMessage.RT_Message_set_aggregated(this.mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsAggregated.set", String.Format("The wrapper encountered an error, value: {0}", value));
                }
            }
        }

        /// <summary>
        /// The getter reads RT_Message_is_response while the setter goes through
        /// RT_Message_set_response_flag, so the two directions use different exports.
        /// </summary>
        public bool IsResponse
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                bool ret;

                if (!RTMessage.RT_Message_is_response(this.mImpl, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsResponse.get", "The wrapper encountered an error");
                }

                return ret;
            }

            set
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                if (!RTMessage.RT_Message_set_response_flag(this.mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsResponse.set", String.Format("The wrapper encountered an error, value: {0}", value));
                }
            }
        }

        /// <summary>
        /// Same get/set pattern, backed by the complete exports.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                bool ret;

                if (!RTMessage.RT_Message_is_complete(this.mImpl, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsComplete.get", "The wrapper encountered an error");
                }

                return ret;
            }

            set
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                if (!RTMessage.RT_Message_set_complete(this.mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsComplete.set", String.Format("The wrapper encountered an error, value: {0}", value));
                }
            }
        }

        /// <summary>
        /// Read-only: no update setter export is declared here, so this flag cannot be changed
        /// through this class.
        /// </summary>
        public bool IsUpdate
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                bool ret;

                if (!RTMessage.RT_Message_is_update(this.mImpl, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsUpdate.get", "The wrapper encountered an error");
                }

                return ret;
            }
        }

        /// <summary>
        /// The setter goes through RT_Message_set_close while the getter uses RT_Message_is_closed.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                bool ret;

                if (!RTMessage.RT_Message_is_closed(this.mImpl, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsClosed.get", "The wrapper encountered an error");
                }

                return ret;
            }

            set
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                if (!RTMessage.RT_Message_set_close(this.mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsClosed.set", String.Format("The wrapper encountered an error, value: {0}", value));
                }
            }
        }

        /// <summary>
        /// Read as an ANSI string from a native pointer; a zero pointer gives "", so an unset key
        /// and an empty key look the same to callers.
        /// </summary>
        public string Key
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                IntPtr str;
                if (!RTMessage.RT_Message_get_key(this.mImpl, out str))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Key.get", "The wrapper encountered an error");
                }

                if (str == IntPtr.Zero)
                {
                    return "";
                }

                return Marshal.PtrToStringAnsi(str);
            }

            set
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                // A null value is sent as "", so setting null and setting an empty key have the
                // same effect. The buffer is an unmanaged ANSI copy of the string.
                IntPtr managedAnsi = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    // Because the buffer is freed as soon as this call returns, the library has
                    // the pointer only for the duration of the call.
                    if (!RT_Message_set_key(this.mImpl, managedAnsi))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "Key.set", "The wrapper encountered an error, value: " + value);
                    }
                }
                finally
                {
                    // Freed in finally so the buffer is released even when the failure path
                    // throws.
                    Marshal.FreeHGlobal(managedAnsi);
                }
            }
        }

        /// <summary>
        /// Same string handling as Key: zero pointer becomes "", null on set becomes "", and the
        /// buffer lives only for the call.
        /// </summary>
        public string Permissions
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                IntPtr str;
                if (!RTMessage.RT_Message_get_permissions(this.mImpl, out str))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Permissions.get", "The wrapper encountered an error");
                }

                if (str == IntPtr.Zero)
                {
                    return "";
                }

                return Marshal.PtrToStringAnsi(str);
            }

            set
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                IntPtr managedAnsi = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    if (!RT_Message_set_permissions(this.mImpl, managedAnsi))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "Permissions.set", "The wrapper encountered an error, value: " + value);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(managedAnsi);
                }
            }
        }

        /// <summary>
        /// Read-only flag; how it relates to the Permissions string is decided by the library.
        /// </summary>
        public bool IsPermissioned
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                bool ret;

                if (!RTMessage.RT_Message_is_permissioned(this.mImpl, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsPermissioned.get", "The wrapper encountered an error");
                }

                return ret;
            }
        }

        /// <summary>
        /// Sets the flag and its reason in one native call; a null reason is sent as an empty
        /// string.
        /// </summary>
        public void SetStale(bool isStale, string reason)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }

            IntPtr managedAnsi = Marshal.StringToHGlobalAnsi(reason ?? "");
            try
            {
                if (!RTMessage.RT_Message_set_stale(this.mImpl, isStale, managedAnsi))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetStale", String.Format("The wrapper encountered an error, isStale: {0} reason: {1}", isStale, reason));
                }
            }
            finally
            {
                // Released in finally so a failed call does not leak the buffer.
                Marshal.FreeHGlobal(managedAnsi);
            }
        }

        /// <summary>
        /// Read-only here; the only way to change staleness through this class is SetStale.
        /// </summary>
        public bool IsStale
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                bool ret;

                if (!RTMessage.RT_Message_is_stale(this.mImpl, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsStale.get", "The wrapper encountered an error");
                }

                return ret;
            }
        }

        /// <summary>
        /// Returns "" when the library reports no reason pointer.
        /// </summary>
        public string StaleReason
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                IntPtr str;
                if (!RTMessage.RT_Message_get_stale_reason(this.mImpl, out str))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "StaleReason.get", "The wrapper encountered an error");
                }

                if (str == IntPtr.Zero)
                {
                    return "";
                }

                return Marshal.PtrToStringAnsi(str);
            }
        }

        /// <summary>
        /// Records an error code and its description on the message in a single call; a null
        /// description is sent as "".
        /// </summary>
        public void SetError(ErrorCode err, string description)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }

            IntPtr managedAnsi = Marshal.StringToHGlobalAnsi(description ?? "");
            try
            {
                if (!RTMessage.RT_Message_set_error(this.mImpl, err, managedAnsi))
                {
                    // The thrown exception always carries ErrorCode.Unknown, not err, because it
                    // reports a failed call rather than the code being stored.
                    throw new DatafeedException(ErrorCode.Unknown, "SetError", String.Format("The wrapper encountered an error, err: {0} description: {1}", err, description));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(managedAnsi);
            }
        }

        /// <summary>
        /// Read-only; the error state is written only through SetError.
        /// </summary>
        public bool IsError
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                bool ret;

                if (!RTMessage.RT_Message_is_error(this.mImpl, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsError.get", "The wrapper encountered an error");
                }

                return ret;
            }
        }

        /// <summary>
        /// The out value is returned as given by the library; no check is made that it is a defined
        /// ErrorCode member.
        /// </summary>
        public ErrorCode Error
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                ErrorCode ret;

                if (!RTMessage.RT_Message_get_error(this.mImpl, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Error.get", "The wrapper encountered an error");
                }

                return ret;
            }
        }

        /// <summary>
        /// A zero pointer gives "", so a missing description and an empty one look the same.
        /// </summary>
        public string ErrorDescription
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                IntPtr str;
                if (!RTMessage.RT_Message_get_error_description(this.mImpl, out str))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ErrorDescription.get", "The wrapper encountered an error");
                }

                if (str == IntPtr.Zero)
                {
                    return "";
                }

                return Marshal.PtrToStringAnsi(str);
            }
        }

        public void SetString(RTFieldId id, string value)
        {
            // Casting to int makes the enum's underlying value the field id sent to the library.
            this.SetString((int)id, value);
        }

        /// <summary>
        /// Stores a text value under a numeric field id. For example, with value null the library
        /// receives ""; a false return throws Unknown, and a true return with err set to another
        /// code throws with that code.
        /// </summary>
        public void SetString(int fid, string value)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }

            IntPtr managedAnsi = Marshal.StringToHGlobalAnsi(value ?? "");
            // Declared outside the try so the library's verdict can be checked after the buffer
            // has been freed in finally.
            ErrorCode err; 
            try
            {
                if (!RTMessage.RT_Message_set_str(this.mImpl, fid, managedAnsi, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetString", String.Format("The wrapper encountered an error, fid: {0} value: {1}", fid, value));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(managedAnsi);
            }

            // Checked only after a successful call; this is the library's own rejection of the
            // field operation, reported with its specific code.
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetString", String.Format("Failed to set string, fid: {0} value: {1}", fid, value));
            }
        }

        /// <summary>
        /// Writes a field that already carries its own id, so no fid argument is passed; the
        /// field's native handle is read during the call.
        /// </summary>
        public void SetFidField(RTFidField fidfld)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }

            if (fidfld == null)
            {
                // A null field is reported as a DatafeedException with ErrorCode.Inval wrapping an
                // ArgumentNullException, so callers catching ArgumentNullException directly will
                // not see it.
                throw new DatafeedException(ErrorCode.Inval, "SetFidField", "fidfld cannot be null", new ArgumentNullException("fidfld"));
            }

            if (fidfld.disposed)
            {
                // A disposed field would hand a released handle to the library, so it is rejected
                // before the call.
                throw new ObjectDisposedException("RTFidField");
            }

            ErrorCode err;
            if (!RTMessage.RT_Message_set_fid_field(this.mImpl, fidfld.mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "SetFidField", String.Format("The wrapper encountered an error, fidfld: {0}", fidfld));
            }

            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetFidField", String.Format("Failed to set fidfield, fidfld: {0}", fidfld));
            }
        }

        public void AppendString(RTFieldId id, string value)
        {
            // Casting to int makes the enum's underlying value the field id.
            this.AppendString((int)id, value);
        }

        /// <summary>
        /// Same two-level error flow as SetString, with the append export in place of the set
        /// export.
        /// </summary>
        public void AppendString(int fid, string value)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }

            IntPtr managedAnsi = Marshal.StringToHGlobalAnsi(value ?? "");
            ErrorCode err;
            try
            {
                if (!RTMessage.RT_Message_append_str(this.mImpl, fid, managedAnsi, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "AppendString", String.Format("The wrapper encountered an error, fid: {0} value: {1}", fid, value));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(managedAnsi);
            }

            // As in SetString, the library's code is checked only after the unmanaged buffer is
            // released.
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "AppendString", String.Format("Failed to append string, fid: {0} value: {1}", fid, value));
            }
        }

        /// <summary>
        /// Same checks and error flow as SetFidField, using the append export.
        /// </summary>
        public void AppendFidField(RTFidField fidfld)
        {
            if (this.disposed)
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
            if (!RTMessage.RT_Message_append_fid_field(this.mImpl, fidfld.mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "AppendFidField", String.Format("The wrapper encountered an error, fidfld: {0}", fidfld));
            }

            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "AppendFidField", String.Format("Failed to append fidfield, fidfld: {0}", fidfld));
            }
        }

        /// <summary>
        /// Gets the first string matching the given field ID from this message.
        /// </summary>
        /// <param name="id">The ID of the field to get.</param>
        /// <returns>The string value stored in the field converted to ASCII, or an empty string if there is none.</returns>
        /// <exception cref="DatafeedException">Thrown if the wrapper encounters an error.</exception>
        public string Get(RTFieldId id)
        {
            return this.Get((int)id);
        }

        /// <summary>
        /// Copies exactly value_len bytes from the returned pointer, so a value of length 5 becomes
        /// a five-character string even if it contains zero bytes. A zero or negative length, or a
        /// zero pointer, gives "".
        /// </summary>
        public string Get(int fieldId)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }

            IntPtr ret;
            Int32 value_len;
            if (!RTMessage.RT_Message_get(this.mImpl, fieldId, out ret, out value_len))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Get", String.Format("The wrapper encountered an error, fieldId: {0}", fieldId));
            }

            if (value_len <= 0 || ret == IntPtr.Zero)
            {
                return "";
            }

            return Marshal.PtrToStringAnsi(ret, value_len);
        }

        public VAL_T? Get<VAL_T>(RTFieldId fldId) where VAL_T : struct
        {
            var fld = this[fldId];
            // The typed conversion is done by RTFidField.Get on a field read through the indexer.
            return fld?.Get<VAL_T>();
        }

        public RTFidField this[RTFieldId id]
        {
            get
            {
                // Casting to int makes the enum's underlying value the field id.
                return this[(int)id];
            }
        }

        /// <summary>
        /// Each read builds new wrappers, so two reads of the same fid return distinct RTFidField
        /// objects.
        /// </summary>
        public RTFidField this[int fieldId]
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                // The field is created before the call because the export writes into an existing
                // native field rather than returning one.
                RTField fld = new RTField();
                if (!RTMessage.RT_Message_get_fld(this.mImpl, fieldId, fld.mImpl))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "this[int]", String.Format("The wrapper encountered an error, fieldId: {0}", fieldId));
                }

                // The id paired with the value is the fieldId requested, not one reported back by
                // the library.
                return new RTFidField(fieldId, fld);
            }
        }

        public RTFidField GetField(RTFieldId id)
        {
            return this.GetField((int)id);
        }

        public RTFidField GetField(int fieldId)
        {
            // An alias for the int indexer.
            return this[fieldId];
        }

        /// <summary>
        /// Positional read: the library fills fid with the id of the field at index alongside its
        /// value bytes; fid is assigned by the call even when the value comes back empty.
        /// </summary>
        public string GetByIndex(int index, out int fid)
        {
            if (this.disposed) {
                throw new ObjectDisposedException("RTMessage");
            }

            IntPtr ret;
            Int32 value_len;
            if (!RTMessage.RT_Message_get_by_idx(this.mImpl, index, out fid, out ret, out value_len))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetByIndex", String.Format("The wrapper encountered an error, index: {0}", index));
            }

            // Same rule as Get: a zero pointer or non-positive length gives "".
            if (ret == IntPtr.Zero || value_len <= 0)
            {
                return "";
            }

            return Marshal.PtrToStringAnsi(ret, value_len);
        }

        /// <summary>
        /// Unlike the indexer, the RTFidField is created empty and the library fills both its id
        /// and its value through the handle.
        /// </summary>
        public RTFidField GetByIndex(int index)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }

            RTFidField ret = new RTFidField();
            if (!RTMessage.RT_Message_get_fld_by_idx(this.mImpl, index, ret.mImpl))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetByIndex", String.Format("The wrapper encountered an error, index: {0}", index));
            }

            return ret;
        }

        /// <summary>
        /// Fetched from the library on each read rather than cached, so it reflects any earlier
        /// Erase, Clear or append.
        /// </summary>
        public Int32 Count
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                Int32 ret;
                if (!RTMessage.RT_Message_count(this.mImpl, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Count.get", "The wrapper encountered an error");
                }

                return ret;
            }
        }

        public bool ContainsField(RTFieldId id)
        {
            return this.ContainsField((int)id);
        }

        /// <summary>
        /// The answer is the library's out value; a false function result means the lookup failed
        /// and throws rather than returning false.
        /// </summary>
        public bool ContainsField(int fieldId)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }

            bool ret;
            if (!RTMessage.RT_Message_exists(this.mImpl, fieldId, out ret))
            {
                throw new DatafeedException(ErrorCode.Unknown, "ContainsField", String.Format("The wrapper encountered an error, fieldId: {0}", fieldId));
            }

            return ret;
        }

        /// <summary>
        /// Defined as the inverse of IsEmpty, so it throws whatever IsEmpty throws.
        /// </summary>
        public bool HasValue
        {
            get
            {
                return !this.IsEmpty;
            }
        }

        /// <summary>
        /// Asked of the library directly rather than computed from Count.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                bool ret;
                if (!RTMessage.RT_Message_empty(this.mImpl, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsEmpty.get", "The wrapper encountered an error");
                }

                return ret;
            }
        }

        public void Erase(RTFieldId id)
        {
            // Casting to int makes the enum's underlying value the field id.
            this.Erase((int)id);
        }

        /// <summary>
        /// Only a failed call throws; whether erasing a fid that is absent counts as failure is up
        /// to the library's return value.
        /// </summary>
        public void Erase(int fieldId)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }

            if (!RTMessage.RT_Message_erase(this.mImpl, fieldId))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Erase", String.Format("The wrapper encountered an error, fieldId: {0}", fieldId));
            }
        }

        /// <summary>
        /// Acts on the native message through RT_Message_clear; the effect on flags versus fields
        /// is decided by the library.
        /// </summary>
        public void Clear()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }

            if (!RTMessage.RT_Message_clear(this.mImpl))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Clear", "The wrapper encountered an error");
            }
        }

        /// <summary>
        /// Acts on the native message itself, unlike Enumerator.Reset, which only rewinds an
        /// iterator.
        /// </summary>
        public void Reset()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }

            if (!RTMessage.RT_Message_reset(this.mImpl))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Reset", "The wrapper encountered an error");
            }
        }

        /// <summary>
        /// Interprets the native count as a Windows file time in 100-nanosecond ticks; for example,
        /// 864,000,000,000 is exactly one day past the file time origin.
        /// </summary>
        public DateTime MsgTime
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                UInt64 msgTime;
                if (!RTMessage.RT_Message_get_msg_time(this.mImpl, out msgTime))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "MsgTime", "The wrapper encountered an error");
                }

                // FromFileTime converts the value to the local time zone, and .DateTime drops the
                // offset, leaving local clock time with Kind Unspecified. A count above
                // Int64.MaxValue turns negative in the cast, and FromFileTime then throws
                // ArgumentOutOfRangeException.
                return DateTimeOffset.FromFileTime((long)msgTime).DateTime;
            }
        }

        /// <summary>
        /// Gets an iterator which points to the first element of this RTMessage instance.
        /// This iterator will enumerate all fields in this RTMessage instance.
        /// </summary>
        /// <returns>An iterator which traverses the fields in this RTMessage instance.</returns>
        public IEnumerator<RTFidField> GetEnumerator()
        {
            // Each call creates a new native iterator, so enumerations are independent; foreach
            // disposes the enumerator when the loop ends, which releases that iterator.
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic path returns the same enumerator type, so it has the same lifetime
            // rules.
            return new Enumerator(this);
        }

        /// <summary>
        /// Copies the library's text rendering into a managed string; an empty or missing rendering
        /// gives "".
        /// </summary>
        public override string ToString()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("RTMessage");
            }

            IntPtr s;
            Int32 value_len;
            // No success flag is returned, so the pointer and length are the only signals checked.
            RT_Message_to_string(mImpl, out s, out value_len);

            string ret = "";

            if (s != IntPtr.Zero && value_len > 0)
            {
                // Exactly value_len bytes are copied, so the text does not depend on a terminator.
                ret = Marshal.PtrToStringAnsi(s, value_len);
            }

            // The native buffer is released only after the managed copy has been made, because the
            // pointer cannot be read once it is handed back.
            RT_Message_delete_string(s);

            return ret;
        }


        /// <summary>
        /// An efficient implementation of IEnumerator meant for iterating over the fields of an RTMessage.
        /// </summary>
        public class Enumerator : IEnumerator<RTFidField>, IDisposable, IEnumerator
        {
            /// <summary>
            /// The managed handle of the underlying unmanaged field iterator object.
            /// </summary>
            private IntPtr it = IntPtr.Zero;

            /// <summary>
            /// The RTMessage instance upon which we are iterating.
            /// </summary>
            private RTMessage msg = null;

            /// <summary>
            /// A flag dictating whether the iterator is positioned before the first element.
            /// </summary>
            private bool beforeFirstElement = false;

            /// <summary>
            /// The flag which indicates whether this object has been disposed.
            /// </summary>
            private bool disposed = false;

            /// <summary>
            /// A flag dictating whether the iterator is byeond the end of the owner message.
            /// This flag helps us track the end of iteration.
            /// </summary>
            private bool pastEnd = false;

            /// <summary>
            /// The field instance which is populated with the element at the current position.
            /// </summary>
            private RTFidField current = null;

            /// <summary>
            /// Construct a new Enumerator instance which will iterate over the provided message.
            /// </summary>
            /// <param name="msg">The message over which this iterator will enumerate.</param>
            /// <exception cref="DatafeedException">
            ///     Thrown for unknown internal SDK errors, if the underlying 
            ///     unmanaged iterator cannot be constructed, or if the iterator does 
            ///     not start in the right position.
            /// </exception>
            /// <exception cref="ObjectDisposedException">
            ///     Thrown if the message instance has already been disposed.
            /// </exception>
            internal Enumerator(RTMessage msg)
            {
                // Checked before the native iterator is allocated, so a disposed message never
                // gets one.
                if (msg.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }

                // get an unmanaged field iterator
                this.it = RT_Message_field_iterator_new();

                // move it to the beginning of the message
                if (!RT_Message_begin(msg.mImpl, it))
                {
                    // A failed positioning stops construction, so no enumerator exists whose
                    // iterator is not at the message's start.
                    throw new DatafeedException(ErrorCode.Unknown, "Enumerator()", "The wrapper encountered an error");
                }

                // Only a reference is kept: MoveNext and Reset reuse it for end checks and for
                // restarting, and the enumerator never disposes the message.
                this.msg = msg;

                // determine if this message contains fields or is empty
                bool end;
                // The end test compares against this message's end, which is how an empty message
                // is detected before any MoveNext.
                if (!RT_Message_field_iterator_is_end(it, msg.mImpl, out end))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Enumerator()", "The wrapper encountered an error");
                }

                // decide the state of this iterator...
                if (end)
                {
                    // message is empty
                    beforeFirstElement = false;
                    pastEnd = true;
                }
                else
                {
                    // message has fields, but we are before the first one
                    beforeFirstElement = true;
                    // With fields present, the iterator already sits on the first one, so the
                    // first MoveNext must not advance it.
                    pastEnd = false;
                }

                // The enumerator starts live in both states; the state flags, not disposed, say
                // whether Current is readable.
                this.disposed = false;
            }

            /// <summary>
            /// Performs application-defined tasks associated with freeing, releasing, 
            /// or resetting unmanaged resources.
            /// </summary>
            public void Dispose()
            {
                // Called by foreach when the loop finishes or exits early.
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Disposes this enumerator instances's managed and unmanaged resources.
            /// </summary>
            /// <param name="disposing">Whether or not this is an explicit call to Dispose()</param>
            private void Dispose(bool disposing)
            {
                // A repeat call does nothing because disposed is already set.
                if (!this.disposed)
                {
                    // dispose unmanaged resources
                    if (it != IntPtr.Zero)
                    {
                        // The field handed out by Current is disposed here too, so a reference a
                        // caller kept from the loop is unusable after the enumerator is disposed.
                        if (this.current != null)
                        {
                            this.current.Dispose();
                        }

                        RT_Message_field_iterator_delete(it);
                        // Zeroed so a later Reset or Dispose sees that no iterator is held.
                        it = IntPtr.Zero;
                    }

                    // Set even when no iterator was held, so the finalizer will skip this object.
                    this.disposed = true;
                }
            }

            /// <summary>
            /// Destructor which helps garbage collect the unmanaged object if the client fails to dispose of it.
            /// </summary>
            ~Enumerator()
            {
                if (this.disposed == false)
                {
                    // Releases the native iterator when the enumerator was never disposed, for
                    // example when MoveNext was called by hand without a using block.
                    this.Dispose(false);
                }
            }

            /// <summary>
            /// Gets the element in the collection at the current position of the iterator.
            /// </summary>
            /// <exception cref="ObjectDisposedException">
            ///     The iterator has been disposed.
            /// </exception>
            /// <exception cref="DatafeedException">
            ///     If the underlying unmanaged iterator cannot provide the current field.
            /// </exception>
            /// <exception cref="InvalidOperationException">
            ///     The iterator is positioned before the first element 
            ///     or past the last element of its collection.
            /// </exception>
            /// <returns>The element in the collection at the current position of the iterator.</returns>
            public RTFidField Current
            {
                get
                {
                    if (this.disposed)
                    {
                        // Reading after Dispose is refused because the iterator handle has been
                        // released.
                        throw new ObjectDisposedException("RTMessage.Enumerator");
                    }

                    if (this.beforeFirstElement)
                    {
                        // Thrown until the first MoveNext, and again after Reset until the next
                        // MoveNext.
                        throw new System.InvalidOperationException("Enumerator positioned before first element - use MoveNext() first");
                    }

                    if (this.pastEnd)
                    {
                        // Stays thrown after MoveNext has returned false, until Reset.
                        throw new System.InvalidOperationException("Enumerator positioned past last element - use Reset() first");
                    }

                    // populate the internals of the RTFidField instance with the current field
                    if (!RT_Message_field_iterator_get_field(it, this.current.mImpl))
                    {
                        // The same current object is refilled from the iterator on each read, so
                        // two reads at one position return the same instance with the same
                        // contents.
                        throw new DatafeedException(ErrorCode.Unknown, "Current.get", "The wrapper encountered an error");
                    }

                    // The returned object belongs to the enumerator: it is disposed on the next
                    // MoveNext, on Reset and on Dispose, so copy values out before advancing.
                    return this.current;
                }
            }

            /// <summary>
            /// Gets the current element in the collection.
            /// </summary>
            /// <exception cref="ObjectDisposedException">
            ///     The iterator has been disposed.
            /// </exception>
            /// <exception cref="DatafeedException">
            ///     If the underlying unmanaged iterator cannot provide the current field.
            /// </exception>
            /// <exception cref="InvalidOperationException">
            ///     The iterator is positioned before the first element 
            ///     or past the last element of its collection.
            /// </exception>
            object IEnumerator.Current
            {
                get
                {
                    // Returns the same RTFidField reference as the typed Current, with the same
                    // state checks.
                    return this.Current;
                }
            }

            /// <summary>
            /// Advances the enumerator to the next element of the collection.
            /// </summary>
            /// <returns>True if the enumerator was successfully advanced to the next element; false if the enumerator has passed the end of the collection.</returns>
            /// <exception cref="ObjectDisposedException">
            ///     The iterator has been disposed.
            /// </exception>
            /// <exception cref="DatafeedException">
            ///     If the underlying unmanaged iterator cannot be advanced successfully or compared to the end sentinel successfully.
            /// </exception>
            public bool MoveNext()
            {
                if (this.disposed)
                {
                    // Refused after Dispose because the iterator handle is gone.
                    throw new ObjectDisposedException("RTMessage.Enumerator");
                }

                // Trace for a two-field message: the first call stays on field one and returns
                // true; the second advances to field two and returns true; the third advances to
                // the end and returns false; every later call returns false.
                if (this.beforeFirstElement)
                {
                    // Cleared whatever the outcome, so a later call takes either the past-end
                    // branch or the advancing branch.
                    this.beforeFirstElement = false;

                    // don't advance the iterator initially
                    bool end;
                    // Checked again here because Reset sets beforeFirstElement without testing for
                    // an empty message; this is where an empty message is caught after Reset.
                    if (!RT_Message_field_iterator_is_end(it, this.msg.mImpl, out end))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error");
                    }

                    if (end)
                    {
                        // the iterator is already at the end sentinel
                        this.pastEnd = true;
                        // Nothing is allocated for an empty message, so current stays as it was.
                        return false;
                    }
                    else
                    {
                        // the iterator begins at a valid element
                        this.current = new RTFidField();

                        // The field wrapper is created only here, so Current has an object to fill
                        // only after a true MoveNext.
                        return true;
                    }
                }
                else if (this.pastEnd)
                {
                    // Past-end is sticky: only Reset clears it.
                    return false;
                }
                else
                {
                    // advance the iterator
                    if (!RT_Message_field_iterator_next(it))
                    {
                        // A failed step throws without changing the state flags or current.
                        throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error");
                    }

                    // check if the iterator has moved past the last element
                    bool end;
                    // Tested after each step so that the step past the last field is reported as
                    // false rather than exposing the end position through Current.
                    if (!RT_Message_field_iterator_is_end(it, this.msg.mImpl, out end))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error");
                    }

                    // dispose of the current field instance before checking
                    // whether we are at the end of the iteration
                    if (this.current != null)
                    {
                        // The old instance is disposed whether or not another field follows, so a
                        // field obtained at one position cannot be used after advancing.
                        this.current.Dispose();
                    }

                    if (end)
                    {
                        // by advancing, we have passed the end of the elements
                        this.pastEnd = true;
                        // After this, Current throws InvalidOperationException until Reset.
                        return false;
                    }
                    else
                    {
                        // there is another element in iteration
                        this.current = new RTFidField();

                        // A fresh wrapper replaces the disposed one; Current fills it from the
                        // iterator on each read.
                        return true;
                    }
                }
            }

            /// <summary>
            /// Sets the enumerator to its initial position, which is before the first element 
            /// in the collection.
            /// </summary>
            /// <exception cref="DatafeedException">If the unmanaged RTMessage instance could not move the iterator to the first element.</exception>
            /// <remarks>
            /// This method does nothing to the collection that the iterator belongs to. It only
            /// moves the iterator back to the beginning of the message.
            /// </remarks>
            public void Reset()
            {
                // destroy any potentially unmanaged members
                if (it != IntPtr.Zero)
                {
                    // The old iterator is deleted before a new one is created, so rewinding never
                    // holds two native iterators.
                    RT_Message_field_iterator_delete(it);
                }
                if (current != null)
                {
                    // The field handed out at the old position is disposed, so references to it
                    // from before the rewind become unusable.
                    this.current.Dispose();
                }

                // reset/reinitialize the enumerator

                it = RT_Message_field_iterator_new();

                if (msg.disposed)
                {
                    throw new ObjectDisposedException("RTMessage");
                }
                // Positions the new iterator on the message's first field, the same way the
                // constructor does.
                if (!RT_Message_begin(msg.mImpl, it))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Reset", "The wrapper encountered an error");
                }

                // Set even for an empty message; the next MoveNext detects the end and returns
                // false.
                this.beforeFirstElement = true;
                if (this.disposed)
                {
                    // Dispose suppressed finalization, so a disposed enumerator being revived by
                    // Reset needs its finalizer registered again to release the new iterator.
                    GC.ReRegisterForFinalize(this);
                }
                this.disposed = false;
                // Cleared so a rewound enumerator that had run off the end can be walked again.
                this.pastEnd = false;
            }
        }
    }
}
