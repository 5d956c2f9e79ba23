using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace CyveLia.Datafeed
{
    /// <summary>
    /// .NET wrapper for the <c>RT_Message</c> C++ class. The called can
    /// use instances of this class to initialize and read real-time
    /// messages from SmartStream Real-time services.
    /// </summary>
    public class RTMessage : IDisposable, IEnumerable<RTFidField> {
        internal bool disposed;
        internal bool disposable;
        internal IntPtr mImpl;
        private static volatile uint s_created = 0;
        private static volatile uint s_deleted = 0;
        private volatile uint m_ID;

        /////////////////////////////////////
        // DLL Entry points for RT_Message //
        /////////////////////////////////////

        [DllImport("fdsrtc_vc143_win64d")]
        private static extern IntPtr RT_Message_new();

        [DllImport("fdsrtc_vc143_win64d")]
        private static extern IntPtr RT_Message_new_copy(IntPtr other);

        [DllImport("fdsrtc_vc143_win64d")]
        private static extern void RT_Message_delete(IntPtr m);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_aggregatable(IntPtr m, bool is_aggregatable);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_aggregated(IntPtr m, bool is_aggregated);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_response_flag(IntPtr m, bool is_initial_response);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_complete(IntPtr m, bool is_complete);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_close(IntPtr m, bool is_closed);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_key(IntPtr m, IntPtr key_val);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_permissions(IntPtr m, IntPtr perm);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_stale(IntPtr m, bool is_stale, IntPtr rsn);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_error(IntPtr m, ErrorCode err, IntPtr error_desc);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_key(IntPtr m, out IntPtr key);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_permissions(IntPtr m, out IntPtr perms);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_stale_reason(IntPtr m, out IntPtr rsn);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_error_description(IntPtr m, out IntPtr descr);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_error(IntPtr m, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_response(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_update(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_stale(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_error(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_closed(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_aggregatable(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_aggregated(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_permissioned(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_is_complete(IntPtr m, out bool value);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_str(IntPtr m, int fid, IntPtr value, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_field(IntPtr m, int fid, IntPtr fld, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_set_fid_field(IntPtr m, IntPtr fld, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_append_str(IntPtr m, int fid, IntPtr value, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_append_field(IntPtr m, int fid, IntPtr fld, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_append_fid_field(IntPtr m, IntPtr fld, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get(IntPtr m, int fid, out IntPtr val, out int val_len);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_msg_time(IntPtr m, [MarshalAs(UnmanagedType.U8)] out ulong count);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_fld(IntPtr m, int fid, IntPtr fld);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_by_idx(IntPtr m, int idx, out int fid, out IntPtr value, out int value_size);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_get_fld_by_idx(IntPtr m, int idx, IntPtr fidfld);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_count(IntPtr m, out int count);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_exists(IntPtr m, int fid, out bool exists);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_empty(IntPtr m, out bool empty);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_erase(IntPtr m, int fid);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_clear(IntPtr m);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_reset(IntPtr m);

        [DllImport("fdsrtc_vc143_win64d")]
        private static extern void RT_Message_to_string(IntPtr m, out IntPtr str, out int val_len_out);

        [DllImport("fdsrtc_vc143_win64d")]
        internal static extern void RT_Message_delete_string(IntPtr str);

        [DllImport("fdsrtc_vc143_win64d")]
        private static extern IntPtr RT_Message_field_iterator_new();

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_begin(IntPtr m, IntPtr it);

        [DllImport("fdsrtc_vc143_win64d")]
        private static extern void RT_Message_field_iterator_delete(IntPtr it);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_field_iterator_next(IntPtr it);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_field_iterator_get_field(IntPtr it, IntPtr fidfield);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Message_field_iterator_is_end(IntPtr it, IntPtr msg, out bool is_end);

        /// <summary>
        /// Creates a new RTMessage. See also <see cref="RTMessage(RTMessage)"/>.
        /// </summary>
        /// <exception cref="DatafeedException">If the message could not be created.</exception>
        public RTMessage() {
            mImpl = RT_Message_new();
            if (mImpl == IntPtr.Zero) {
                throw new DatafeedException(ErrorCode.Unknown, $"RTMessage", $"Failed to create new noarg RTMessage");
            }
            disposed = false;
            disposable = true;
            // s_created and s_deleted are incremented with ++ and not with Interlocked, so on
            // messages built or freed on several threads the counts are approximate.
            m_ID = ++s_created;
        }

        /// <summary>
        /// Creates a copy of an existing RTMessage thus allowing the called
        /// code to store the message (for iteration later) or to discard it
        /// (and allow the underlying message to handle), or to make it avaialble to other threads.
        /// </summary>
        /// <param name="msg">The message to copy.</param>
        /// <exception cref="DatafeedException">If the target message is disposed, the message self-destructed, or there was an internal error.</exception>
        public RTMessage(RTMessage msg) {
            // A null, disposed or empty source does not throw. It logs a warning and yields a new
            // empty message, so callers get a valid blank message instead of an exception.
            if ((msg == null) || (msg.disposed) || (msg.mImpl == IntPtr.Zero)) {
                RTLogger.Log(LogLevel.Warning, $"RTMessage copy constructor called with invalid message, using noarg constructor instead");
                mImpl = RT_Message_new();
            } else {
                // The native copy is independent of the source, so the source may be disposed or
                // reused while this copy is kept or passed to another thread.
                mImpl = RT_Message_new_copy(msg.mImpl);
            }
            if (mImpl == IntPtr.Zero) {
                // This throw is reached only when the native call returned no message; msg in the
                // text is formatted with its ToString, which throws if msg is disposed.
                throw new DatafeedException(ErrorCode.Unknown, $"RTMessage copy", $"Failed to create new RTMessage copy, msg: {msg}");
            }
            disposed = false;
            disposable = true;
            m_ID = ++s_created;
        }

        /// <summary>
        /// Wraps a native message that this class did not create. disposable stays false, so
        /// Dispose and the finalizer never delete it and whoever supplied the pointer keeps
        /// ownership. To keep the message past that owner's lifetime, copy it with
        /// RTMessage(RTMessage).
        /// </summary>
        internal RTMessage(IntPtr impl) {
            mImpl = impl;
            disposed = false;
            disposable = false;
            m_ID = ++s_created;
        }

        /// <summary>
        /// Required for the <c> IDisposable </c> interface.
        /// </summary>
        public void Dispose() {
            // A borrowed wrapper ignores Dispose entirely: disposed stays false and the native
            // pointer stays in use, so calls after Dispose still reach the native message.
            if (!disposable) {
                return;
            }
            // SuppressFinalize follows the delete, because once the native message is freed the
            // finalizer has nothing left to release.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A concrete implemention of dispose, public semantics.
        /// </summary>
        protected void Dispose(bool disposing) {
            // The disposed guard makes repeated Dispose calls harmless, and s_deleted counts each
            // message only once.
            if (!disposed) {
                // A zero pointer is skipped but still counted as deleted, keeping s_created and
                // s_deleted paired for every owned instance.
                if (mImpl != IntPtr.Zero) {
                    RT_Message_delete(mImpl);
                }
                disposed = true;
                s_deleted++;
            }
        }

        /// <summary>
        /// Destructor.  Required if object allocated unmanaged resources.
        /// </summary>
        ~RTMessage() {
            // The finalizer deletes only owned messages, the same as Dispose, so it never frees a
            // native message lent through the IntPtr constructor.
            if (disposable && !disposed) {
                Dispose(disposing: false);
            }
        }

        /// <summary>
        /// Identifies whether this message can be aggregated. I.e., this expresses the
        /// called code's ability to process aggregated messages.
        /// </summary>
        public bool IsAggregatable {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_is_aggregatable(mImpl, out var result)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsAggregatable)}.get", $"The wrapper encountered an error");
                }
                return result;
            }
            set {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_set_aggregatable(mImpl, value)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsAggregatable)}.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Identifies whether this message is aggregated.
        /// </summary>
        public bool IsAggregated {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_is_aggregated(mImpl, out var result)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsAggregated)}.get", $"The wrapper encountered an error");
                }
                return result;
            }
            set {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_set_aggregated(mImpl, value)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsAggregated)}.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Identifies whether this message is a response or an update message.
        /// </summary>
        public bool IsResponse {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_is_response(mImpl, out var result)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsResponse)}.get", $"The wrapper encountered an error");
                }
                return result;
            }
            set {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_set_response_flag(mImpl, value)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsResponse)}.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Identifies whether the message is complete, or an initial snapshot
        /// which will contain more data.
        /// </summary>
        public bool IsComplete {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_is_complete(mImpl, out var result)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsComplete)}.get", $"The wrapper encountered an error");
                }
                return result;
            }
            set {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_set_complete(mImpl, value)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsComplete)}.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Identifies whether this message is an update message.
        /// </summary>
        public bool IsUpdate {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_is_update(mImpl, out var result)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsUpdate)}.get", $"The wrapper encountered an error");
                }
                return result;
            }
        }

        /// <summary>
        /// Identifies whether the message is an indication of a closed item.
        /// </summary>
        public bool IsClosed {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_is_closed(mImpl, out var result)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsClosed)}.get", $"The wrapper encountered an error");
                }
                return result;
            }
            set {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_set_close(mImpl, value)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsClosed)}.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Gets/sets the item key associated with this message. When reading messages from a service,
        /// this identifies the item to which the message applies. When creating a message to be
        /// sent to a service, this identifies the target item for that message.
        /// </summary>
        public String Key {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_get_key(mImpl, out var key_val)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Key)}.get", $"The wrapper encountered an error");
                }
                if (IntPtr.Zero == key_val) {
                    return "";
                }
                // Keys are read as ANSI text up to the first zero byte; a zero pointer gives an
                // empty string, so an unset key and an empty key look the same.
                return Marshal.PtrToStringAnsi(key_val);
            }
            set {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                // A null string is sent as empty, so setting null and setting empty are the same
                // to the native side.
                IntPtr value_ = Marshal.StringToHGlobalAnsi(value ?? "");
                try {
                    if (!RT_Message_set_key(mImpl, value_)) {
                        throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Key)}.set", $"The wrapper encountered an error, value: {value}");
                    }
                }
                finally {
                    // The ANSI copy is freed after the native call returns, even on failure; the
                    // native side must copy the text rather than keep the pointer.
                    Marshal.FreeHGlobal(value_);
                }
            }
        }

        /// <summary>
        /// Gets/sets the optional permissioning data for the messsage.
        /// Applications signal which further entitlements they require (if any) in response
        /// messages. Similarly, when sending out “on behalf of” requests through the Smartstream,
        /// they may set this property themselves to ensure application-specific permissions checking.
        /// </summary>
        public String Permissions {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_get_permissions(mImpl, out var perms)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Permissions)}.get", $"The wrapper encountered an error");
                }
                if (IntPtr.Zero == perms) {
                    return "";
                }
                return Marshal.PtrToStringAnsi(perms);
            }
            set {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                IntPtr value_ = Marshal.StringToHGlobalAnsi(value ?? "");
                try {
                    if (!RT_Message_set_permissions(mImpl, value_)) {
                        throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Permissions)}.set", $"The wrapper encountered an error, value: {value}");
                    }
                }
                finally {
                    Marshal.FreeHGlobal(value_);
                }
            }
        }

        /// <summary>
        /// Identifies whether this message has permissioning data
        /// set.
        /// </summary>
        public bool IsPermissioned {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_is_permissioned(mImpl, out var result)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsPermissioned)}.get", $"The wrapper encountered an error");
                }
                return result;
            }
        }

        /// <summary>
        /// Sets whether this message is stale along with the reason
        /// if the message is stale. If the <paramref name="isStale"/> is false, the
        /// reason is ignored.
        /// </summary>
        /// <param name="isStale"></param>
        /// <param name="reason"></param>
        public void SetStale(bool isStale, String reason) {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            // The reason is marshalled even when isStale is false; null becomes empty.
            IntPtr reason_ = Marshal.StringToHGlobalAnsi(reason ?? "");
            try {
                if (!RT_Message_set_stale(mImpl, isStale, reason_)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(SetStale)}", $"The wrapper encountered an error, isStale: {isStale} reason: {reason}");
                }
            }
            finally {
                Marshal.FreeHGlobal(reason_);
            }
        }

        /// <summary>
        /// Whether the messages has been marked as stale.
        /// </summary>
        public bool IsStale {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_is_stale(mImpl, out var result)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsStale)}.get", $"The wrapper encountered an error");
                }
                return result;
            }
        }
        
        /// <summary>
        /// The explanation of staleness, valid when <see cref="IsStale"/> is true. Empty otherwise.
        /// </summary>
        public String StaleReason {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_get_stale_reason(mImpl, out var staleReason)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(StaleReason)}.get", $"The wrapper encountered an error");
                }
                if (IntPtr.Zero == staleReason) {
                    return "";
                }
                return Marshal.PtrToStringAnsi(staleReason);
            }
        }

        /// <summary>
        /// Sets the message to be an error, and sets both <c> error </c> code and description.
        /// </summary>
        /// <param name="err"> The error code to use for the message being an error. </param>
        /// <param name="description"> The description of @p err to be used with <see cref="ErrorDescription"/> property. </param>
        public void SetError(ErrorCode err, String description) {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            // SetError also marks the message as an error, so IsError and Error both reflect err
            // after this call.
            IntPtr description_ = Marshal.StringToHGlobalAnsi(description ?? "");
            try {
                if (!RT_Message_set_error(mImpl, err, description_)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(SetError)}", $"The wrapper encountered an error, err: {err} description: {description}");
                }
            }
            finally {
                Marshal.FreeHGlobal(description_);
            }
        }

        /// <summary>
        /// Gets whether this is an error message or not.
        /// </summary>
        /// <returns></returns>
        public bool IsError {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_is_error(mImpl, out var error)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsError)}.get", $"The wrapper encountered an error");
                }
                return error;
            }
        }

        /// <summary>
        /// Gets the error code for this message. Issuers should set this code to one of
        /// the appropriate values in <see cref="ErrorCode"/> reflecting the cause of the failure to respond to a request.
        /// By setting an error code, Handlers will determine that a message is an error message,
        /// and will treat it appropriately.
        /// </summary>
        public ErrorCode Error {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_get_error(mImpl, out var err)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Error)}.get", $"The wrapper encountered an error");
                }
                return err;
            }
        }

        /// <summary>
        /// Gets a description of an error for an error message.
        /// </summary>
        public string ErrorDescription {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_get_error_description(mImpl, out var desc)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(ErrorDescription)}.get", $"The wrapper encountered an error");
                }
                if (IntPtr.Zero == desc) {
                    return "";
                }
                return Marshal.PtrToStringAnsi(desc);
            }
        }

        /// <summary>
        /// Sets a string value to the provided field. This will replace the existing field in the message.
        /// If the field does not exist, it will be implicitly added to the message.
        /// </summary>
        /// <param name="id"> The ID of the field to set. </param>
        /// <param name="value"> The string value to use. This is UTF8-encoded to a byte value internally.
        /// If the field is a float, integer, or datetime type field, the value
        /// will be parsed into the proper type or undefined behavior will occur.
        /// </param>
        /// <exception cref="DatafeedException"> If the message is disposed or the field could not be
        /// added to the message. </exception>
        public void SetString(RTFieldId id, String value) {
            SetString((int)id, value);
        }


        /// <summary>
        /// Sets a string value to the provided field. This will replace the existing field in the message.
        /// If the field does not exist, it will be implicitly added to the message.
        /// </summary>
        /// <param name="fid"> The ID of the field to set. </param>
        /// <param name="value"> The string value to use. This is UTF8-encoded to a byte value internally.
        /// If the field is a float, integer, or datetime type field, the value
        /// will be parsed into the proper type or undefined behavior will occur.
        /// </param>
        /// <exception cref="DatafeedException"> If the message is disposed or the field could not be
        /// added to the message. </exception>
        public void SetString(int fid, String value) {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            // The text is marshalled as ANSI, not UTF-8, so characters outside the system code
            // page are replaced before the native call.
            IntPtr value_ = Marshal.StringToHGlobalAnsi(value ?? "");
            try {
                // Two separate failures are checked: false means the native call itself failed and
                // is reported as Unknown, while a non-None err is a field-level error and is
                // reported with its own code.
                if (!RT_Message_set_str(mImpl, fid, value_, out var err)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(SetString)}", $"The wrapper encountered an error, fid: {fid} value: {value}");
                }
                // err is only read after the call reports success, since on failure it may not
                // have been written.
                if (err != ErrorCode.None) {
                    throw new DatafeedException(err, $"{nameof(SetString)}", $"Failed to set string, fid: {fid} value: {value}");
                }
            }
            finally {
                Marshal.FreeHGlobal(value_);
            }
        }


        /// <summary>
        /// Sets the field to be included in the message. This will replace the existing field
        /// identified in the fidfield if it exists, or will be added if it does not exist.
        /// </summary>
        /// <param name="fidfld"></param>
        /// <exception cref="DatafeedException"> If the message is disposed, @p fidfld is disposed, or @p fidfld is not populated </exception>
        /// <exception cref="System.ArgumentNullException"> If @p fidfld is null. </exception>
        public void SetFidField(RTFidField fidfld) {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            if (fidfld == null) {
                // The null case is thrown as a DatafeedException with code Inval, with the
                // ArgumentNullException only as its inner exception, so catch blocks for
                // ArgumentNullException will not see it.
                throw new DatafeedException(ErrorCode.Inval, $"{nameof(SetFidField)}", $"fidfld cannot be null", new ArgumentNullException(nameof(fidfld)));
            }
            if (fidfld.disposed) {
                throw new ObjectDisposedException($"{nameof(RTFidField)}");
            }
            // The field's native handle is passed directly; the field remains owned by the caller
            // and may be disposed after the call.
            if (!RT_Message_set_fid_field(mImpl, fidfld.mImpl, out var err)) {
                throw new DatafeedException(ErrorCode.Unknown, $"{nameof(SetFidField)}", $"The wrapper encountered an error, fidfld: {fidfld}");
            }
            if (err != ErrorCode.None) {
                throw new DatafeedException(err, $"{nameof(SetFidField)}", $"Failed to set fidfield, fidfld: {fidfld}");
            }
        }

        /// <summary>
        /// Appends a string value to the message. The underpinning implementation of a repeating
        /// value in Elektron messages is to have several fields with the same fid in the message.
        /// </summary>
        /// <param name="id"> The id of the field to append this as a value of. </param>
        /// <param name="value"> The value to be appended. This is UTF8-encoded to a byte value internally.
        /// If the field is a float, integer, or datetime type field, the value
        /// will be parsed into the proper type or undefined behavior will occur. </param>
        /// <exception cref="DatafeedException"> If the value could not be appended due to either an internal error, or
        /// if the message is disposed. </exception>
        public void AppendString(RTFieldId id, String value) {
            AppendString((int)id, value);
        }


        /// <summary>
        /// Appends a string value to the message. The underpinning implementation of a repeating
        /// value in Elektron messages is to have several fields with the same fid in the message.
        /// </summary>
        /// <param name="fid"> The id of the field to append this as a value of. </param>
        /// <param name="value"> The value to be appended. This is UTF8-encoded to a byte value internally.
        /// If the field is a float, integer, or datetime type field, the value
        /// will be parsed into the proper type or undefined behavior will occur. </param>
        /// <exception cref="DatafeedException"> If the value could not be appended due to either an internal error, or
        /// if the message is disposed. </exception>
        public void AppendString(int fid, String value) {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            IntPtr value_ = Marshal.StringToHGlobalAnsi(value ?? "");
            try {
                // Append adds another field with the same fid and keeps the earlier ones, while
                // SetString replaces the existing value.
                if (!RT_Message_append_str(mImpl, fid, value_, out var err)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(AppendString)}", $"The wrapper encountered an error, fid: {fid} value: {value}");
                }
                if (err != ErrorCode.None) {
                    throw new DatafeedException(err, $"{nameof(AppendString)}", $"Failed to append string, fid: {fid} value: {value}");
                }
            }
            finally {
                Marshal.FreeHGlobal(value_);
            }
        }

        /// <summary>
        /// Appends a preinitialized field to the message.
        /// </summary>
        /// <param name="fidfld"></param>
        /// <exception cref="DatafeedException"> If the message is disposed, @p fidfld is disposed, or @p fidfld is not populated </exception>
        /// <exception cref="System.ArgumentNullException"> If @p fidfld is null. </exception>
        public void AppendFidField(RTFidField fidfld) {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            if (fidfld == null) {
                throw new DatafeedException(ErrorCode.Inval, $"{nameof(AppendFidField)}", $"fidfld cannot be null", new ArgumentNullException(nameof(fidfld)));
            }
            if (fidfld.disposed) {
                throw new ObjectDisposedException($"{nameof(RTFidField)}");
            }
            // Appending the same RTFidField twice adds two fields with that fid.
            if (!RT_Message_append_fid_field(mImpl, fidfld.mImpl, out var err)) {
                throw new DatafeedException(ErrorCode.Unknown, $"{nameof(AppendFidField)}", $"The wrapper encountered an error, fidfld: {fidfld}");
            }
            if (err != ErrorCode.None) {
                throw new DatafeedException(err, $"{nameof(AppendFidField)}", $"Failed to append fidfield, fidfld: {fidfld}");
            }
        }

        /// <summary>
        /// Gets the value of a field in the message identified by the given field ID. This will
        /// return the string value of any type of supported field, regardless of whether
        /// it's a string type or not.
        /// </summary>
        /// <param name="id"> The field identifier. This ranges from 0-65,535 (2^16 - 1). </param>
        /// <returns> The string value of the field with the given ID. If the field does not
        /// exist, an empty string is returned. </returns>
        /// <exception cref="DatafeedException"> If the message is disposed or there was an internal
        /// error. </exception>
        public String Get(RTFieldId id) {
            return Get((int)id);
        }


        /// <summary>
        /// Gets the value of a field in the message identified by the given field ID. This will
        /// return the string value of any type of supported field, regardless of whether
        /// it's a string type or not.
        /// </summary>
        /// <param name="fieldId"> The field identifier. This ranges from 0-65,535 (2^16 - 1). </param>
        /// <returns> The string value of the field with the given ID. If the field does not
        /// exist, an empty string is returned. </returns>
        /// <exception cref="DatafeedException"> If the message is disposed or there was an internal
        /// error. </exception>
        public String Get(int fieldId) {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            if (!RT_Message_get(mImpl, fieldId, out var val, out var val_len)) {
                throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Get)}", $"The wrapper encountered an error, fieldId: {fieldId}");
            }
            // A missing field and an empty value both return an empty string here, so use
            // ContainsField to tell them apart.
            if ((val_len <= 0) || (IntPtr.Zero == val)) {
                return "";
            }
            // Reading by the native length rather than up to a terminator keeps values exact when
            // the buffer is not null-terminated or contains embedded zeros.
            return Marshal.PtrToStringAnsi(val, val_len);
        }

        /// <summary>
        /// Convenience function that allows us to get a Nullable value from <see cref="RTFieldId"/>. If the <see cref="RTField"/> is null, this will return null.
        /// </summary>
        /// <typeparam name="VAL_T"></typeparam>
        /// <param name="fldId"></param>
        /// <returns> Returns null if the <see cref="RTField"/> is null, or a <c>Nullable&lt;VAL_T&gt;</c> otherwise.
        /// <c>VAL_T</c> can be one of the valid types that a <see cref="RTField"/> supports.
        /// <seealso cref="RTField.Get"/>
        /// </returns>
        public VAL_T? Get<VAL_T>(RTFieldId fldId) where VAL_T : struct {
            // this[] never returns null, so the null path of ?. is not taken here; the nullable
            // result depends on RTField.Get.
            return this[fldId]?.Get<VAL_T>();
        }

        /// <summary>
        /// Gets the field in the message identified by the given field ID.
        /// </summary>
        /// <param name="id"> The field identifier. This ranges from 0-65,535 (2^16 - 1). </param>
        /// <returns> The field with the given ID. </returns>
        /// <exception cref="DatafeedException"> If the message is disposed or there was an internal
        /// error. </exception>
        public RTFidField this[RTFieldId id] {
            get {
                return this[(int)id];
            }
        }

        /// <summary>
        /// Gets the field in the message identified by the given field ID.
        /// </summary>
        /// <param name="fieldId"> The field identifier. This ranges from 0-65,535 (2^16 - 1). </param>
        /// <returns> The field with the given ID. </returns>
        /// <exception cref="DatafeedException"> If the message is disposed or there was an internal
        /// error. </exception>
        public RTFidField this[int fieldId] {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                // A new field object is built and the native call fills it in place, so the
                // returned RTFidField owns its own storage. A missing field still yields a
                // non-null RTFidField, not null.
                var msgVal = new RTField();
                if (!RT_Message_get_fld(mImpl, fieldId, msgVal.mImpl)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"this[int]", $"The wrapper encountered an error, fieldId: {fieldId}");
                }
                return new RTFidField(fieldId, msgVal);
            }
        }

        /// <summary>
        /// Gets a field rather than a copy of the field. This removes the need to do two API hand-offs
        /// (through a copy), if you only want to get the value of the field. You can use the <see cref="RTField.Get"/> to get the field value.
        /// </summary>
        /// <param name="id"> The field identifier. This ranges from 0-65,535 (2^16 - 1). </param>
        /// <returns></returns>
        public RTFidField GetField(RTFieldId id) {
            return GetField((int)id);
        }


        /// <summary>
        /// Gets a field rather than a copy of the field. This removes the need to do two API hand-offs
        /// (through a copy), if you only want to get the value of the field. You can use the <see cref="RTField.Get"/> to get the field value.
        /// </summary>
        /// <param name="fieldId"> The field identifier. This ranges from 0-65,535 (2^16 - 1). </param>
        /// <returns></returns>
        public RTFidField GetField(int fieldId) {
            return this[fieldId];
        }

        /// <summary>
        /// Gets the value and FID of a field at a specified index in the message. The ordering is
        /// consistent between message instances. The return is the field value which is the string representation
        /// of whatever representation the data is in within ADS. fidOut gets filled with the field
        /// ID of the field retrieved. If there's an issue, the exception thrown will be a <see cref="DatafeedException"/>.
        /// </summary>
        /// <param name="index"> The index in the ordering of the message. 0 gets the first item in the message. </param>
        /// <param name="fid"> The field ID of the resulting value returned.  </param>
        /// <returns></returns>
        /// <exception cref="DatafeedException"> If the message is disposed or there was an internal
        /// error. </exception>
        public String GetByIndex(int index, out int fid) {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            if (!RT_Message_get_by_idx(mImpl, index, out fid, out var val, out var val_len)) {
                throw new DatafeedException(ErrorCode.Unknown, $"{nameof(GetByIndex)}", $"The wrapper encountered an error, index: {index}");
            }
            // An index outside the message is left to the native call; when it returns true with
            // no data, the result is empty and fid holds whatever the native side wrote.
            if (IntPtr.Zero == val || val_len <= 0) {
                return "";
            }
            return Marshal.PtrToStringAnsi(val, val_len);
        }

        /// <summary>
        /// Gets the field at a specified index in the message. The ordering is
        /// consistent between message instances. If there's an issue, the exception thrown will be a <see cref="DatafeedException"/>.
        /// </summary>
        /// <param name="index"> The index in the ordering of the message. 0 gets the first item in the message. </param>
        /// <returns></returns>
        /// <exception cref="DatafeedException"> If the message is disposed or there was an internal
        /// error. </exception>
        public RTFidField GetByIndex(int index) {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            // As with the indexer, the result is filled in place and the caller owns it and should
            // dispose it.
            var retVal = new RTFidField();
            if (!RT_Message_get_fld_by_idx(mImpl, index, retVal.mImpl)) {
                throw new DatafeedException(ErrorCode.Unknown, $"{nameof(GetByIndex)}", $"The wrapper encountered an error, index: {index}");
            }
            return retVal;
        }

        /// <summary>
        /// Gets the number of fields in this message.
        /// </summary>
        /// <returns></returns>
        public int Count {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_count(mImpl, out var count)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Count)}.get", $"The wrapper encountered an error");
                }
                return count;
            }
        }

        /// <summary>
        /// Checks if a field by the given ID exists in the message.
        /// </summary>
        /// <param name="id"> The field identifier. This ranges from 0-65,535 (2^16 - 1). </param>
        /// <returns> Returns true if the field exists in the message with the given ID, false otherwise.
        /// Generally speaking, the assumption can be made that a field exists, but in some cases
        /// the field may be removed or a list might not be populated. </returns>
        public bool ContainsField(RTFieldId id) {
            return ContainsField((int) id);
        }


        /// <summary>
        /// Checks if a field by the given ID exists in the message.
        /// </summary>
        /// <param name="fieldId"> The field identifier. This ranges from 0-65,535 (2^16 - 1). </param>
        /// <returns> Returns true if the field exists in the message with the given ID, false otherwise.
        /// Generally speaking, the assumption can be made that a field exists, but in some cases
        /// the field may be removed or a list might not be populated. </returns>
        public bool ContainsField(int fieldId) {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            if (!RT_Message_exists(mImpl, fieldId, out var fieldExists)) {
                throw new DatafeedException(ErrorCode.Unknown, $"{nameof(ContainsField)}", $"The wrapper encountered an error, fieldId: {fieldId}");
            }
            return fieldExists;
        }

        /// <summary>
        /// Confirms if the message has a value. Exact opposite of
        /// <see cref="IsEmpty"/>.
        /// </summary>
        public bool HasValue {
            get {
                // HasValue reads IsEmpty, so it throws in the same cases IsEmpty does.
                return !IsEmpty;
            }
        }

        /// <summary>
        /// Determines whether the message is empty. This occurs when the message has been
        /// cleared via the <see cref="Clear"/> API.
        /// </summary>
        /// <returns> True if the message is empty (no fields), false otherwise. </returns>
        public bool IsEmpty {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_empty(mImpl, out var empty)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(IsEmpty)}.get", $"The wrapper encountered an error");
                }
                return empty;
            }
        }

        /// <summary>
        /// Erases an existing field with the given ID.
        /// </summary>
        /// <param name="id"> The field identifier. Ranges from 0-65,535 (2^16 - 1). </param>
        /// <exception cref="DatafeedException"> If the message is disposed or there was an internal
        /// error. </exception>
        public void Erase(RTFieldId id) {
            Erase((int)id);
        }


        /// <summary>
        /// Erases an existing field with the given ID.
        /// </summary>
        /// <param name="fieldId"> The field identifier. Ranges from 0-65,535 (2^16 - 1). </param>
        /// <exception cref="DatafeedException"> If the message is disposed or there was an internal
        /// error. </exception>
        public void Erase(int fieldId) {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            if (!RT_Message_erase(mImpl, fieldId)) {
                throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Erase)}", $"The wrapper encountered an error, fieldId: {fieldId}");
            }
        }

        /// <summary>
        /// Clears all fields from the message.
        /// </summary>
        /// <exception cref="DatafeedException"> If the message is disposed or there was an internal
        /// error. </exception>
        public void Clear() {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            // Clear keeps the native message allocated, so the same instance can be filled again.
            if (!RT_Message_clear(mImpl)) {
                throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Clear)}", $"The wrapper encountered an error");
            }
        }

        /// <summary>
        /// Resets all meta fields and clears all fields of the message.
        /// </summary>
        /// <exception cref="DatafeedException"> If the message is disposed or there was an internal
        /// error. </exception>
        public void Reset() {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            // Reset clears the metadata as well as the fields, while Clear removes only the fields
            // and keeps the key, flags and error state.
            if (!RT_Message_reset(mImpl)) {
                throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Reset)}", $"The wrapper encountered an error");
            }
        }

        /// <summary>
        /// Gets the time at which this message was created. This will be populated on the message
        /// by libRT, the sender of the message has no impact on this value.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="DatafeedException"> If the message is disposed or there was an internal
        /// error. </exception>
        public DateTime MsgTime {
            get {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_get_msg_time(mImpl, out var time)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(MsgTime)}", $"The wrapper encountered an error");
                }
                // The native time is read as a Windows file time: 100-nanosecond ticks since
                // 1601-01-01 UTC. FromFileTime converts to local time and .DateTime drops the
                // offset, so the result is local wall-clock time with Kind Unspecified. For
                // example, 132539328000000000 is 2021-01-01 00:00 UTC, and in a UTC+1 zone the
                // result is 01:00.
                var retVal = DateTimeOffset.FromFileTime((long)time).DateTime;
                return retVal;
            }
        }

        /// <summary>
        /// Enumerator class that enables iteration through the fields in the RTMessage.
        /// </summary>
        public class Enumerator : IDisposable, IEnumerator<RTFidField> {
            private IntPtr it;
            private RTMessage msg;
            private bool beforeFirstElement;
            private bool disposed;
            private bool pastEnd;

            private RTFidField current;

            internal Enumerator(RTMessage msg) {
                if (msg.disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                // The native iterator exists before begin is called and is only bound to the
                // message by begin.
                it = RT_Message_field_iterator_new();
                if (!RT_Message_begin(msg.mImpl, it)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Enumerator)}()", $"The wrapper encountered an error");
                }
                // msg is held so that is_end can compare the iterator against this message's end;
                // the enumerator does not own the message and never disposes it.
                this.msg = msg;
                if (!RT_Message_field_iterator_is_end(it, msg.mImpl, out var isEnd)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Enumerator)}()", $"The wrapper encountered an error");
                }
                // An empty message puts the enumerator straight into the past-end state, so
                // MoveNext returns false at once and Current throws the past-end message, not the
                // before-first one.
                if (isEnd) {
                    beforeFirstElement = false;
                    pastEnd = true;
                } else {
                    beforeFirstElement = true;
                    pastEnd = false;
                }
                disposed = false;
            }

            /// <summary>
            /// Disposes of the iterator (use the IDisposable pattern for this).
            /// </summary>
            public void Dispose() {
                Dispose(disposing: true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The field in current is disposed only when a native iterator exists, and before that
            /// iterator is deleted.
            /// </summary>
            private void Dispose(bool disposing) {
                if (!disposed) {
                    if (it != IntPtr.Zero) {
                        if (current != null) {
                            current.Dispose();
                        }
                        RT_Message_field_iterator_delete(it);
                        it = IntPtr.Zero;
                    }
                    disposed = true;
                }
            }

            /// <summary>
            /// The Destructor.
            /// </summary>
            ~Enumerator() {
                // The finalizer runs the same release path as Dispose, so an enumerator dropped
                // inside an unfinished foreach still frees its native iterator.
                if (!disposed) {
                    Dispose(disposing: false);
                }
            }

            /// <summary>
            /// Property for required implementation for IEnumerator. This is the same
            /// type as <see cref="Current"/>, but is explicitly implemented.
            /// </summary>
            object System.Collections.IEnumerator.Current => Current;

            /// <summary>
            /// Gets the currently enumerated message field.
            /// </summary>
            public RTFidField Current {
                get {

                    if (disposed) {
                        throw new ObjectDisposedException($"{nameof(RTMessage)}.{nameof(Enumerator)}");
                    }
                    if (beforeFirstElement) {
                        throw new InvalidOperationException(@"Enumerator positioned before first element - use MoveNext() first");
                    }
                    if (pastEnd) {
                        throw new InvalidOperationException(@"Enumerator positioned past last element - use Reset() first");
                    }
                    // Fills the one RTFidField held by this enumerator from the native iterator on
                    // every read, so the same instance comes back each time with its contents
                    // overwritten. A caller that keeps it across MoveNext sees it disposed or
                    // changed; copy it with the RTMessage copy semantics or read its value first.
                    if (!RT_Message_field_iterator_get_field(it, current.mImpl)) {
                        throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Current)}.get", $"The wrapper encountered an error");
                    }
                    return current;
                }
            }

            /// <summary>
            /// Used with a brief <c> while </c> loop to iterate the message.
            /// </summary>
            public bool MoveNext() {
                if (disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}.{nameof(Enumerator)}");
                }
                // The constructor and Reset leave the native iterator on the first field, so the
                // first MoveNext only checks for the end instead of advancing.
                if (beforeFirstElement) {
                    beforeFirstElement = false;
                    if (!RT_Message_field_iterator_is_end(it, msg.mImpl, out var end)) {
                        throw new DatafeedException(ErrorCode.Unknown, $"{nameof(MoveNext)}", $"The wrapper encountered an error");
                    }
                    if (end) {
                        pastEnd = true;
                        return false;
                    }
                    // The first field is reached without calling next, because begin already put
                    // the native iterator on it; calling next here would skip the first field.
                    current = new RTFidField();
                    return true;
                }
                if (pastEnd) {
                    return false;
                }
                if (!RT_Message_field_iterator_next(it)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(MoveNext)}", $"The wrapper encountered an error");
                }
                if (!RT_Message_field_iterator_is_end(it, msg.mImpl, out var isEnd)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(MoveNext)}", $"The wrapper encountered an error");
                }
                // The previous field is disposed only after both native calls succeed, so a throw
                // from next or is_end leaves current alive and still owned by this enumerator,
                // where Dispose will release it.
                current?.Dispose();

                if (isEnd) {
                    pastEnd = true;
                    return false;
                }
                current = new RTFidField();
                return true;
            }

            /// <summary>
            /// Resets the enumerator back to the first field in the message.
            /// </summary>
            public void Reset() {
                // Reset releases the old native iterator and the current field, then builds a
                // fresh iterator from begin, so enumeration restarts at the first field with the
                // same before-first rules as a new enumerator.
                if (it != IntPtr.Zero) {
                    RT_Message_field_iterator_delete(it);
                }
                if (current != null) {
                    current.Dispose();
                }
                // The disposed check on the message comes after the new iterator is created, so
                // that check can throw while it holds a fresh native iterator.
                it = RT_Message_field_iterator_new();
                if (msg.disposed) {
                    throw new ObjectDisposedException($"{nameof(RTMessage)}");
                }
                if (!RT_Message_begin(msg.mImpl, it)) {
                    throw new DatafeedException(ErrorCode.Unknown, $"{nameof(Reset)}", $"The wrapper encountered an error");
                }
                beforeFirstElement = true;
                // Reset clears the disposed flag, so calling it after Dispose makes the enumerator
                // usable again with a new iterator.
                if (disposed) {
                    GC.ReRegisterForFinalize(this);
                }
                disposed = false;
                pastEnd = false;
            }
        }

        /* IEnumerable<RTFidField> */
        /// <summary>
        /// Gets an enumerator for this message, required by the generics when being a <see cref="IEnumerable{RTFidField}"/>.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<RTFidField> GetEnumerator() {
            // Each call returns a new enumerator with its own native iterator; foreach disposes
            // it, but manual users must call Dispose.
            return new Enumerator(this);
        }

        /* For the IEnumerable<RTFidField> */
        /// <summary>
        /// Prefer the <see cref="GetEnumerator"/> call, it returns the generic <see cref="RTFidField"/> enumerator.
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator() {
            return new Enumerator(this);
        }

        /// <summary>
        /// Gets a string representation of the message.
        /// </summary>
        /// <returns> The string value of all fields in this message separated by TABs.  </returns>
        public override string ToString() {
            if (disposed) {
                throw new ObjectDisposedException($"{nameof(RTMessage)}");
            }
            // The native side allocates the text and reports its length; the length bounds the
            // read, so no terminator is needed.
            RT_Message_to_string(mImpl, out var str, out var val_len_out);
            String str_ = "";
            if (str != IntPtr.Zero && val_len_out > 0) {
                str_ = Marshal.PtrToStringAnsi(str, val_len_out);
            }
            // The native buffer is freed even when the length is zero. It is freed only after the
            // managed copy is made, since PtrToStringAnsi reads from it.
            RT_Message_delete_string(str);
            return str_;
        }
    }
}
