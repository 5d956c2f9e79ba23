using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// An RTRequest object is used when making datafeed requests. Create an
    /// RTRequest, then pass that as an argument to the consumer methods
    /// <see cref="RTConsumer.Send(RTRequest)"/> or <see cref="RTConsumer.SendAsync(RTRequest)"/>.
    /// </summary>
    public class RTRequest : IDisposable
    {
        internal bool disposed;

        internal IntPtr mImpl;

        /// <summary>
        /// Every native entry point binds to the library named by RTVersion.FDSRTC_LIB_NAME, which
        /// is fixed at compile time. The name does not depend on the platform detected at run time.
        /// </summary>
        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        private static extern IntPtr RT_Request_default_new();

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        private static extern IntPtr RT_Request_new_copy(IntPtr other);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        private static extern IntPtr RT_Request_new(IntPtr service, IntPtr key);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        private static extern IntPtr RT_Request_new_args(
            IntPtr service, IntPtr key, bool snapshot_only, SymbolType symbol_type,
            IntPtr options, IntPtr auth_token
        );

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        private static extern void RT_Request_delete(IntPtr r);


        // <summary>
        // Utility functions using RT_Request_t pointer.
        // </summary>

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_service(IntPtr r, IntPtr service);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_key(IntPtr r, IntPtr key);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_options(IntPtr r, IntPtr options);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_auth(IntPtr r, IntPtr auth);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_snapshot(IntPtr r, bool snapshot_only);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_type(IntPtr r, RequestType type);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_symbol_type(IntPtr r, SymbolType type);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_get_service(IntPtr r, out IntPtr service, out int len);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_get_key(IntPtr r, out IntPtr key, out int len);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_get_options(IntPtr r, out IntPtr options, out int len);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_get_auth(IntPtr r, out IntPtr auth, out int len);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_is_snapshot(IntPtr r, out bool is_snapshot);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_get_type(IntPtr r, out RequestType type);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_get_symbol_type(IntPtr r, out SymbolType type);

        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_is_extended_req(IntPtr r, out bool is_extended);

        /// <summary>
        /// Unlike the getters, this call reports no success flag. ToString must release the
        /// returned buffer itself.
        /// </summary>
        [DllImport(RTVersion.FDSRTC_LIB_NAME)]
        private static extern void RT_Request_to_string(IntPtr r, out IntPtr contents, out int val_len);

        /// <summary>
        /// Default constructor, creates a new request.
        /// May throw a <see cref="DatafeedException"/> with
        /// <see cref="ErrorCode"/> equal to <see cref="ErrorCode.Unknown"/> if
        /// the wrapper encounters an error while attempting to create the new
        /// <see cref="RTRequest"/>.
        /// </summary>
        public RTRequest()
        {
            // A null handle is the only failure signal from the native constructor, so it is
            // checked before the object is treated as live.
            mImpl = RT_Request_default_new();
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRequest()", "Failed to create new noarg RTRequest");
            }
            disposed = false;
        }

        /// <summary>
        /// Copy constructor, creates a new request. If other is null, disposed or
        /// invalid, this copy constructor will use the noarg constructor and record a warning in the log.
        /// May throw a <see cref="DatafeedException"/> with
        /// <see cref="ErrorCode"/> equal to <see cref="ErrorCode.Unknown"/> if
        /// the wrapper encounters an error while attempting
        /// to create the new <see cref="RTRequest"/>.
        /// </summary>
        /// <param name="other">The request to copy.</param>
        public RTRequest(RTRequest other)
        {
            // A null, disposed or zero-handle source would hand the native copy an invalid
            // pointer. In that case an empty request is built instead and a warning is logged.
            if (other == null || other.disposed || other.mImpl == IntPtr.Zero)
            {
                // invalid input, call no-arg constructor and warn via log
                RTLogger.Log(LogLevel.Warning,
                    $"RTRequest copy constructor called with invalid message, using noarg constructor instead");
                mImpl = RT_Request_default_new();
            }
            else
            {
                mImpl = RT_Request_new_copy(other.mImpl);
            }
            // This check covers both branches, so a failed default creation also throws here.
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRequest copy", $"Failed to create new RTRequest copy, other: {other}");
            }
            disposed = false;
        }

        /// <summary>
        /// Constructs a new request.
        /// May throw a <see cref="DatafeedException"/> with
        /// <see cref="ErrorCode"/> equal to <see cref="ErrorCode.Unknown"/> if
        /// the wrapper encounters an error while attempting
        /// to create the new <see cref="RTRequest"/>.
        /// </summary>
        /// <param name="svcName">The service name of the request.</param>
        /// <param name="key">The key of the request.</param>
        public RTRequest(string svcName, string key)
        {
            // StringToHGlobalAnsi returns IntPtr.Zero for null, so null arguments are replaced by
            // "" and the native side always receives a real string. The buffers are unmanaged
            // copies and must be freed by hand.
            IntPtr service = Marshal.StringToHGlobalAnsi(svcName ?? "");
            IntPtr skey = Marshal.StringToHGlobalAnsi(key ?? "");
            // The finally block frees both buffers even if the native call throws. The native
            // request must not keep these pointers, because they are released right after
            // creation.
            try
            {
                mImpl = RT_Request_new(service, skey);
            }
            finally
            {
                Marshal.FreeHGlobal(service);
                Marshal.FreeHGlobal(skey);
            }
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRequest(\"\",\"\")", "Failed to create new RTRequest. Args: \"" + svcName + "\", \"" + key + "\"");
            }
            disposed = false;
        }

        /// <summary>
        /// Constructs a new request.
        /// May throw a <see cref="DatafeedException"/> with
        /// <see cref="ErrorCode"/> equal to <see cref="ErrorCode.Unknown"/> if
        /// the wrapper encounters an error while attempting
        /// to create the new <see cref="RTRequest"/>.
        /// </summary>
        /// <param name="svcName">The service name of the request.</param>
        /// <param name="key">The key of the request.</param>
        /// <param name="snapshotOnly">
        ///   The initial snapshot/streaming flag for the request.
        /// </param>
        public RTRequest(string svcName, string key, bool snapshotOnly)
        {
            // RT_Request_new takes only service and key, so the snapshot flag is applied in a
            // second native call after the handle exists.
            IntPtr service = Marshal.StringToHGlobalAnsi(svcName ?? "");
            IntPtr skey = Marshal.StringToHGlobalAnsi(key ?? "");
            try
            {
                mImpl = RT_Request_new(service, skey);
            }
            finally
            {
                Marshal.FreeHGlobal(service);
                Marshal.FreeHGlobal(skey);
            }
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRequest(\"\", \"\", bool)",
                    $"Failed to create new RTRequest. Args: \"{svcName}\", \"{key}\", {snapshotOnly}");
            }
            // If setting the snapshot flag fails, the constructor throws with mImpl already
            // allocated. Because disposed is false, the finalizer still releases that handle.
            disposed = false;
            if (!RT_Request_set_snapshot(mImpl, snapshotOnly))
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRequest(\"\", \"\", bool)",
                    "The wrapper encountered an error");
            }
        }

        /// <summary>
        /// Constructs a new request.
        /// May throw a <see cref="DatafeedException"/> with
        /// <see cref="ErrorCode"/> equal to <see cref="ErrorCode.Unknown"/> if
        /// the wrapper encounters an error while attempting
        /// to create the new <see cref="RTRequest"/>.
        /// </summary>
        /// <param name="service">The service name of the request.</param>
        /// <param name="key">The key of the request.</param>
        /// <param name="snapshotOnly">
        ///   The initial snapshot/streaming flag for the request.
        /// </param>
        /// <param name="type">The initial request type for the request.</param>
        /// <param name="options">The initial options for the request.</param>
        /// <param name="authToken">The initial authentication token for the request.</param>
        public RTRequest(string service, string key, bool snapshotOnly, SymbolType type,
                string options, string authToken)
        {
            // All four strings are marshalled before the call and freed together in finally. A
            // null options or auth token therefore arrives as an empty string.
            IntPtr srv = Marshal.StringToHGlobalAnsi(service ?? "");
            IntPtr skey = Marshal.StringToHGlobalAnsi(key ?? "");
            IntPtr opt = Marshal.StringToHGlobalAnsi(options ?? "");
            IntPtr auth = Marshal.StringToHGlobalAnsi(authToken ?? "");
            try
            {
                mImpl = RT_Request_new_args(srv, skey, snapshotOnly, type, opt, auth);
            }
            finally
            {
                Marshal.FreeHGlobal(srv);
                Marshal.FreeHGlobal(skey);
                Marshal.FreeHGlobal(opt);
                Marshal.FreeHGlobal(auth);
            }
            if (mImpl == IntPtr.Zero)
            {
                // The auth token is shown as "***" so the credential does not appear in exception
                // text or logs. The other arguments are shown as given.
                throw new DatafeedException(ErrorCode.Unknown, "RTRequest(all args)",
                    $"Failed to create new RTRequest. Args: \"{service}\", \"{key}\", {snapshotOnly}, {type}, \"{options}\", \"***\"");
            }
            disposed = false;
        }

        /// <summary>
        /// IDisposable implementation; releases the <see cref="RTRequest"/>
        /// instance. A method which accepts any type of <see cref="RTRequest"/>
        /// will always call <see cref="Dispose()"/> after using the request
        /// instance for a more deterministic cleanup by skipping the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The native handle is already released at this point, so the finalizer has nothing
            // left to do and is skipped.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only native memory is released, so the same steps are correct from Dispose and from the
        /// finalizer. The disposed flag makes a second call a no-op, which prevents a double
        /// RT_Request_delete.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (mImpl != IntPtr.Zero)
                {
                    RT_Request_delete(mImpl);
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Destructor (finalizer).
        /// </summary>
        ~RTRequest()
        {
            // This runs only when Dispose was never called. It releases the handle on the
            // finalizer thread.
            if (!disposed)
            {
                Dispose(false);
            }
        }

        /// <summary>
        /// Gets and sets the service name of this request.
        /// </summary>
        public String ServiceName
        {
            get
            {
                // Every member checks disposed first, because mImpl still holds the freed address
                // after disposal and must not be passed back to the library.
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                IntPtr service;
                int len;
                if (!RT_Request_get_service(mImpl, out service, out len))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ServiceName.get", "The wrapper encountered an error");
                }
                // A zero length or null pointer yields "" rather than null, so callers never see a
                // null service name.
                if (len <= 0 || service == IntPtr.Zero)
                {
                    return "";
                }
                // The copy uses the reported length instead of scanning for a terminator. The
                // native buffer is read but not released here.
                return Marshal.PtrToStringAnsi(service, len);
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                // The unmanaged copy is freed in finally whether the native setter succeeds, fails
                // or throws.
                IntPtr service = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    if (!RT_Request_set_service(mImpl, service))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "ServiceName.set", "The wrapper encountered an error, value: " + value);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(service);
                }
            }
        }

        /// <summary>
        /// Gets and sets the key of this request.
        /// </summary>
        public String Key
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                IntPtr key;
                int len;
                if (!RT_Request_get_key(mImpl, out key, out len))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Key.get", "The wrapper encountered an error");
                }
                // The empty-result rule is the same as for ServiceName: a missing key reads as "".
                if (len <= 0 || key == IntPtr.Zero)
                {
                    return "";
                }
                return Marshal.PtrToStringAnsi(key, len);
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                IntPtr key = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    if (!RT_Request_set_key(mImpl, key))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "Key.set", "The wrapper encountered an error, value: " + value);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(key);
                }
            }
        }

        /// <summary>
        /// Gets and sets the options field of this request.
        /// </summary>
        public String Options
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                IntPtr options;
                int len;
                if (!RT_Request_get_options(mImpl, out options, out len))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Options.get", "The wrapper encountered an error");
                }
                // A missing options value reads as "", never null.
                if (len <= 0 || options == IntPtr.Zero)
                {
                    return "";
                }
                return Marshal.PtrToStringAnsi(options, len);
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                IntPtr options = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    if (!RT_Request_set_options(mImpl, options))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "Options.set", "The wrapper encountered an error, value: " + value);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(options);
                }
            }
        }

        /// <summary>
        /// Gets and sets the auth token field of this request.
        /// </summary>
        public String AuthenticationToken
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                IntPtr auth;
                int len;
                if (!RT_Request_get_auth(mImpl, out auth, out len))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "AuthenticationToken.get", "The wrapper encountered an error");
                }
                // A missing token reads as "", never null.
                if (len <= 0 || auth == IntPtr.Zero)
                {
                    return "";
                }
                return Marshal.PtrToStringAnsi(auth, len);
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                IntPtr auth = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    if (!RT_Request_set_auth(mImpl, auth))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "AuthenticationToken.set", "The wrapper encountered an error, value: {value}");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(auth);
                }
            }
        }

        /// <summary>
        /// Gets and sets the snapshot flag for this request.
        /// </summary>
        public Boolean IsSnapshot
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                bool snapshot;
                // The snapshot flag is returned only when the native call reports success.
                // Otherwise it throws instead of returning a default.
                if (!RT_Request_is_snapshot(mImpl, out snapshot))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsSnapshot.get", "The wrapper encountered an error");
                }
                return snapshot;
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                if (!RT_Request_set_snapshot(mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsSnapshot.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Gets and sets the current request type for the request.
        /// </summary>
        public RequestType RequestType
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                RequestType type;
                // The type is marshalled straight into the RequestType enum with no range check.
                if (!RT_Request_get_type(mImpl, out type))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "RequestType.get", "The wrapper encountered an error");
                }
                return type;
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                if (!RT_Request_set_type(mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "RequestType.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Gets and sets the current symbol type the request is set to.
        /// </summary>
        public SymbolType SymbolType
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                SymbolType type;
                if (!RT_Request_get_symbol_type(mImpl, out type))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SymbolType.get", "The wrapper encountered an error");
                }
                return type;
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                if (!RT_Request_set_symbol_type(mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SymbolType.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Gets the extended request field indicating if this request uses a non-default symbol type.
        /// </summary>
        public Boolean IsExtendedRequest
        {
            // This property is read-only. The value is derived on the native side from the other
            // fields.
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                bool isExtended;
                if (!RT_Request_is_extended_req(mImpl, out isExtended))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ISExtendedRequest.get", "The wrapper encountered an error");
                }
                return isExtended;
            }
        }

        /// <summary>
        /// Formats all the individual fields of this request into a human
        /// readable string representation.
        /// </summary>
        /// <returns>Returns the formatted string.</returns>
        public override String ToString()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTRequest");
            }

            IntPtr contents;
            int length;
            // The contents and length come back together. The managed copy must be taken before
            // the buffer is handed back below.
            RT_Request_to_string(mImpl, out contents, out length);
            // copy string into c#
            string retval = "";
            if (contents != IntPtr.Zero && length > 0)
            {
                retval = Marshal.PtrToStringAnsi(contents, length);
            }
            // The native buffer is returned to the library on every path, including when nothing
            // was copied.
            RTMessage.RT_Message_delete_string(contents);
            return retval;
        }
    }
}
