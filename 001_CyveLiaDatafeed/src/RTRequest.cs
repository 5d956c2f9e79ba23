/*
 * Wraps a native request object whose handle is kept in mImpl and reached only through the
 * P/Invoke entry points declared below. Each constructor allocates the native object, copying any
 * string arguments into unmanaged ANSI buffers that are freed as soon as the creating call
 * returns. If the handle comes back zero, the constructor throws DatafeedException with
 * ErrorCode.Unknown. Every property and ToString first rejects a disposed instance, then calls a
 * native getter or setter whose bool result signals success, and turns false into
 * DatafeedException. Dispose and the finalizer share one path that deletes the handle at most
 * once.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Implements IDisposable so the native object can be released deterministically; otherwise the
    /// finalizer releases it.
    /// </summary>
    public class RTRequest : IDisposable
    {
        /// <summary>
        /// Set once the native handle has been released. Every public member checks it first and
        /// throws ObjectDisposedException. It is internal, so it can be read across the assembly.
        /// </summary>
        internal bool disposed;
        /// <summary>
        /// Native handle returned by one of the RT_Request_*_new functions and passed as the first
        /// argument to every other entry point. Each constructor throws when it is zero, so a
        /// constructed, undisposed instance always holds a nonzero handle.
        /// </summary>
        internal IntPtr mImpl;

        /// <summary>
        /// Allocates a native request with default contents; used by the no-argument constructor
        /// and as the copy constructor's fallback.
        /// </summary>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_default_new")]
        private static extern IntPtr RT_Request_default_new();

        /// <summary>
        /// Returns a separate handle built from another request's native object; the copy stores it
        /// and later deletes it independently of the source.
        /// </summary>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_new_copy")]
        private static extern IntPtr RT_Request_new_copy(IntPtr other);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_new")]
        private static extern IntPtr RT_Request_new(IntPtr service, IntPtr key);

        /// <summary>
        /// Creates the request with service, key, snapshot flag, symbol type, options and auth
        /// token in a single call; RequestType is not among the arguments.
        /// </summary>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_new_args")]
        private static extern IntPtr RT_Request_new_args(IntPtr service, IntPtr key, bool snapshot_only, SymbolType symbol_type, IntPtr options, IntPtr auth_token);

        /// <summary>
        /// Releases the native object. It is called only from Dispose(bool), which never passes a
        /// zero handle.
        /// </summary>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_delete")]
        private static extern void RT_Request_delete(IntPtr r);

        /// <summary>
        /// The setters and getters below return a one-byte native bool, hence MarshalAs I1. False
        /// means the native call failed, and the calling property turns it into DatafeedException.
        /// </summary>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_service")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_service(IntPtr r, IntPtr service);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_key")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_key(IntPtr r, IntPtr key);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_options")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_options(IntPtr r, IntPtr options);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_auth")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_auth(IntPtr r, IntPtr auth);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_snapshot")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_snapshot(IntPtr r, bool snapshot_only);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_type")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_type(IntPtr r, RequestType type);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_symbol_type")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_symbol_type(IntPtr r, SymbolType type);

        /// <summary>
        /// Text getters report a pointer plus a byte length rather than a terminated string. The
        /// property copies exactly len bytes and does not release the pointer.
        /// </summary>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_service")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_get_service(IntPtr r, out IntPtr service, out int len);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_key")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_get_key(IntPtr r, out IntPtr key, out int len);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_options")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_get_options(IntPtr r, out IntPtr options, out int len);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_auth")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_get_auth(IntPtr r, out IntPtr auth, out int len);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_is_snapshot")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_is_snapshot(IntPtr r, out bool is_snapshot);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_type")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_get_type(IntPtr r, out RequestType type);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_symbol_type")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_get_symbol_type(IntPtr r, out SymbolType type);

        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_is_extended_req")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_is_extended_req(IntPtr r, out bool is_extended);

        /// <summary>
        /// Unlike the getters, this call returns no status. ToString passes the returned buffer to
        /// RTMessage.RT_Message_delete_string after copying it.
        /// </summary>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_to_string")]
        private static extern void RT_Request_to_string(IntPtr r, out IntPtr contents, out int val_len);

        /// <summary>
        /// Default construction; the request is usable immediately and its fields can be filled in
        /// through the properties.
        /// </summary>
        public RTRequest()
        {
            this.mImpl = RT_Request_default_new();
            if (this.mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRequest()", "Failed to create new noarg RTRequest");
            }
            this.disposed = false;
        }

        /// <summary>
        /// Copies another request. If other is null, already disposed, or holds a zero handle, a
        /// warning is logged and a default request is created instead of failing, so new
        /// RTRequest(null) yields a default request rather than an exception.
        /// </summary>
        public RTRequest(RTRequest other)
        {
            if (!(other != null && !other.disposed) || other.mImpl == IntPtr.Zero)
            {
                RTLogger.Log(LogLevel.Warning, "RTRequest copy constructor called with invalid message, using noarg constructor instead");
                this.mImpl = RT_Request_default_new();
            }
            else
            {
                this.mImpl = RT_Request_new_copy(other.mImpl);
            }
            // Checked after either branch, so a zero handle from the copy or from the fallback
            // both end in the exception.
            if (this.mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRequest copy", $"Failed to create new RTRequest copy, other: {other}");
            }
            this.disposed = false;
        }

        /// <summary>
        /// Null service or key is sent as an empty string. The unmanaged copies exist only for the
        /// duration of RT_Request_new and are freed before the handle is checked, so neither buffer
        /// is left allocated when the constructor throws.
        /// </summary>
        public RTRequest(string svcName, string key)
        {
            IntPtr service = Marshal.StringToHGlobalAnsi(svcName ?? "");
            IntPtr keyPtr = Marshal.StringToHGlobalAnsi(key ?? "");
            this.mImpl = RT_Request_new(service, keyPtr);
            Marshal.FreeHGlobal(service);
            Marshal.FreeHGlobal(keyPtr);
            if (this.mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRequest(\"\",\"\")", "Failed to create new RTRequest. Args: \"" + svcName + "\", \"" + key + "\"");
            }
            this.disposed = false;
        }

        /// <summary>
        /// Same as the two-string constructor, then sets the snapshot flag in a second native call,
        /// because RT_Request_new takes no flag.
        /// </summary>
        public RTRequest(string svcName, string key, bool snapshotOnly)
        {
            IntPtr service = Marshal.StringToHGlobalAnsi(svcName ?? "");
            IntPtr keyPtr = Marshal.StringToHGlobalAnsi(key ?? "");
            this.mImpl = RT_Request_new(service, keyPtr);
            Marshal.FreeHGlobal(service);
            Marshal.FreeHGlobal(keyPtr);
            if (this.mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRequest(\"\", \"\", bool)", $"Failed to create new RTRequest. Args: \"{svcName}\", \"{key}\", {snapshotOnly}");
            }
            this.disposed = false;
            // If this fails, the exception leaves mImpl allocated with disposed false, so the
            // finalizer's call to Dispose(false) still deletes it.
            if (!RT_Request_set_snapshot(this.mImpl, snapshotOnly))
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRequest(\"\", \"\", bool)", "The wrapper encountered an error");
            }
        }

        /// <summary>
        /// Null strings become empty strings. All four unmanaged copies are freed before the handle
        /// is checked, whether creation succeeded or not.
        /// </summary>
        public RTRequest(string service, string key, bool snapshotOnly, SymbolType type, string options, string authToken)
        {
            IntPtr servicePtr = Marshal.StringToHGlobalAnsi(service ?? "");
            IntPtr keyPtr = Marshal.StringToHGlobalAnsi(key ?? "");
            IntPtr optionsPtr = Marshal.StringToHGlobalAnsi(options ?? "");
            IntPtr auth = Marshal.StringToHGlobalAnsi(authToken ?? "");
            this.mImpl = RT_Request_new_args(servicePtr, keyPtr, snapshotOnly, type, optionsPtr, auth);
            Marshal.FreeHGlobal(servicePtr);
            Marshal.FreeHGlobal(keyPtr);
            Marshal.FreeHGlobal(optionsPtr);
            Marshal.FreeHGlobal(auth);
            if (this.mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRequest(all args)", $"Failed to create new RTRequest. Args: \"{service}\", \"{key}\", {snapshotOnly}, {type}, \"{options}\", \"{authToken}\"");
            }
            this.disposed = false;
        }

        /// <summary>
        /// Releases the native object, then suppresses the finalizer, since nothing is left for it
        /// to release.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Shared release path. The disposing flag is not consulted, so Dispose() and the finalizer
        /// do the same work. Setting disposed turns any later call into a no-op, so
        /// RT_Request_delete runs at most once per instance.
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
        /// Runs only for instances never passed to Dispose(), because Dispose() suppresses
        /// finalization; the disposed check skips the release if it has already happened.
        /// </summary>
        ~RTRequest()
        {
            if (!disposed)
            {
                Dispose(false);
            }
        }

        /// <summary>
        /// Reads and writes go straight to the native object on each access; nothing is cached in
        /// managed code.
        /// </summary>
        public string ServiceName
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                if (!RT_Request_get_service(this.mImpl, out IntPtr service, out int len))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ServiceName.get", "The wrapper encountered an error");
                }
                // An empty or absent native value reads as an empty string, never null.
                if (len <= 0 || service == IntPtr.Zero)
                {
                    return "";
                }
                // Copies exactly len bytes, so the native text need not be terminated; for
                // example, len 3 over a buffer holding ABCDEF yields ABC.
                return Marshal.PtrToStringAnsi(service, len);
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                // A null value is stored as an empty string. The unmanaged copy is freed in
                // finally, whether the native setter succeeds or throws.
                IntPtr service = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    if (!RT_Request_set_service(this.mImpl, service))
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
        /// Follows the same pattern as ServiceName: empty native text reads as an empty string, and
        /// null writes as empty.
        /// </summary>
        public string Key
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                if (!RT_Request_get_key(this.mImpl, out IntPtr key, out int len))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Key.get", "The wrapper encountered an error");
                }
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
                    if (!RT_Request_set_key(this.mImpl, key))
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
        /// Same get and set pattern as ServiceName; the full constructor can also supply this value
        /// at creation.
        /// </summary>
        public string Options
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                if (!RT_Request_get_options(this.mImpl, out IntPtr options, out int len))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Options.get", "The wrapper encountered an error");
                }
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
                    if (!RT_Request_set_options(this.mImpl, options))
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
        /// Same get and set pattern as the other text properties; the full constructor can also
        /// supply it.
        /// </summary>
        public string AuthenticationToken
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                if (!RT_Request_get_auth(this.mImpl, out IntPtr auth, out int len))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "AuthenticationToken.get", "The wrapper encountered an error");
                }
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
                    if (!RT_Request_set_auth(this.mImpl, auth))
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
        /// The snapshot flag lives only in the native object; the three-argument and full
        /// constructors set it, and otherwise it keeps whatever the native creation assigned.
        /// </summary>
        public bool IsSnapshot
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                if (!RT_Request_is_snapshot(mImpl, out bool ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsSnapshot.get", "The wrapper encountered an error");
                }
                return ret;
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                if (!RT_Request_set_snapshot(this.mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsSnapshot.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// No constructor takes a RequestType, so this setter is the only way to change it from
        /// managed code.
        /// </summary>
        public RequestType RequestType
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                if (!RT_Request_get_type(mImpl, out RequestType type))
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
                if (!RT_Request_set_type(this.mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "RequestType.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Can be set here after creation or passed to the full constructor.
        /// </summary>
        public SymbolType SymbolType
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                if (!RT_Request_get_symbol_type(mImpl, out SymbolType type))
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
                if (!RT_Request_set_symbol_type(this.mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SymbolType.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Read-only, since no native setter is declared for it.
        /// </summary>
        public bool IsExtendedRequest
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }
                if (!RT_Request_is_extended_req(mImpl, out bool ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ISExtendedRequest.get", "The wrapper encountered an error");
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns the native object's text rendering, copied into a managed string.
        /// </summary>
        public override string ToString()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTRequest");
            }
            IntPtr contents;
            int contentsLen;
            RT_Request_to_string(this.mImpl, out contents, out contentsLen);
            // Starts empty, so a zero pointer or a non-positive length yields "" instead of
            // reading memory.
            string ret = "";
            if (contents != IntPtr.Zero && contentsLen > 0)
            {
                ret = Marshal.PtrToStringAnsi(contents, contentsLen);
            }
            // Called even when contents is zero or the length was not positive, after the managed
            // copy has been taken.
            RTMessage.RT_Message_delete_string(contents);
            return ret;
        }
    }
}
