using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// This is the request object that is required for creating subscriptions in the realtime library. Its not intended
    /// to be used directly by the user. When users create subscriptions the subscription object will create a request 
    /// object internally. The request object will transform a user package into a json snapshot request that consumer
    /// uses to create a snapshot request.
    /// </summary>
    public class RTRequest : IDisposable
    {
        /// <summary>
        /// Tracks whether the request is disposed
        /// </summary>
        internal Boolean disposed = false;

        /// <summary>
        /// This holds the pointer to the memory used for the request, allocated in unmamged memory
        /// </summary>
        internal IntPtr mImpl = IntPtr.Zero;

        /// <summary>
        /// This function calls out to the dynamic library to construct a new no arg request object
        /// </summary>
        /// <returns>Pointer to the memory the Request has allocated</returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_default_new")]
        private static extern IntPtr RT_Request_default_new();

        /// <summary>
        /// This function calls out to the dynamic library to construct a copy of another request
        /// </summary>
        /// <param name="other">Pointer to a Request objects implementation</param>
        /// <returns>pointer to the memory the Request has allocated</returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_new_copy")]
        private static extern IntPtr RT_Request_new_copy(IntPtr other);

        /// <summary>
        /// this function calls out to the dynamic library to construct a request with unmanaged memory
        /// </summary>
        /// <param name="service">PTR to service name</param>
        /// <param name="key">Ptr to key name</param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_new")]
        private static extern IntPtr RT_Request_new(IntPtr service, IntPtr key);

        /// <summary>
        /// This calls out to the unmanaged dll and creates a request with unmanaged memory and more diverse arguments
        /// </summary>
        /// <param name="service">the service of the request</param>
        /// <param name="key">The key for the request to be, in this case a json snapshot request</param>
        /// <param name="snapshot_only">Whether this request will have a snapshot. A request with updates is set to true</param>
        /// <param name="symbol_type">What type of symbols can be used with this request</param>
        /// <param name="options">Options for the request. Probably not needed by python users</param>
        /// <param name="auth_token">The auth token for this request.</param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_new_args")]
        private static extern IntPtr RT_Request_new_args(IntPtr service, IntPtr key, Boolean snapshot_only, SymbolType symbol_type, IntPtr options, IntPtr auth_token);

        /// <summary>
        /// Called when disposing a request to delete its memory in unmanaged code
        /// </summary>
        /// <param name="r">poniter to request memory</param>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_delete")]
        private static extern void RT_Request_delete(IntPtr r);

        /// <summary>
        /// Sets the service of the request. Used by subscriptions when setting service
        /// </summary>
        /// <param name="r">ptr to request</param>
        /// <param name="service">ptr to service name</param>
        /// <returns>True for success, false otherewise</returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_service")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_set_service(IntPtr r, IntPtr service);

        /// <summary>
        /// Sets the key of the request. Not used by the python wrapper
        /// </summary>
        /// <param name="r"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_key")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_set_key(IntPtr r, IntPtr key);

        /// <summary>
        /// Sets the options for the request. Usually a json string. Not used by the wrapper
        /// </summary>
        /// <param name="r"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_options")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_set_options(IntPtr r, IntPtr options);

        /// <summary>
        /// Sets the auth token for the request. Not used by the wrapper
        /// </summary>
        /// <param name="r"></param>
        /// <param name="auth"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_auth")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_set_auth(IntPtr r, IntPtr auth);

        /// <summary>
        /// Sets if the request is a snapshot. Not used by the wrapper. The request is always used as a snapshot
        /// </summary>
        /// <param name="r"></param>
        /// <param name="snapshot_only"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_snapshot")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_set_snapshot(IntPtr r, Boolean snapshot_only);

        /// <summary>
        /// Sets the RequestType of the request. Not used by wrapper
        /// </summary>
        /// <param name="r"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_type")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_set_type(IntPtr r, RequestType type);

        /// <summary>
        /// Sets the symbol of the request after the request is created.
        /// </summary>
        /// <remarks>
        /// This is not used by the wrapper
        /// </remarks>
        /// <param name="r"></param>
        /// <param name="type"></param>
        /// <returns>True on success, false on failure</returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_symbol_type")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_set_symbol_type(IntPtr r, SymbolType type);

        /// <summary>
        /// Gets the service of the request
        /// </summary>
        /// <param name="r"></param>
        /// <param name="service"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_service")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_get_service(IntPtr r, out IntPtr service, out Int32 len);

        /// <summary>
        /// gets the key of the request
        /// </summary>
        /// <param name="r"></param>
        /// <param name="key"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_key")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_get_key(IntPtr r, out IntPtr key, out Int32 len);

        /// <summary>
        /// Gets the options of the request
        /// </summary>
        /// <param name="r"></param>
        /// <param name="options"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_options")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_get_options(IntPtr r, out IntPtr options, out Int32 len);

        /// <summary>
        /// Gets the auth token of the request
        /// </summary>
        /// <param name="r"></param>
        /// <param name="auth"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_auth")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_get_auth(IntPtr r, out IntPtr auth, out Int32 len);

        /// <summary>
        /// gets the is snapshot bool for this request.
        /// </summary>
        /// <remarks>
        /// this is not used by the python wrapper.
        /// </remarks>
        /// <param name="r"></param>
        /// <param name="is_snapshot"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_is_snapshot")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_is_snapshot(IntPtr r, out Boolean is_snapshot);

        /// <summary>
        /// Gets the request type of this request
        /// </summary>
        /// <remarks>
        /// This is not used by the wrapper. The wrapper uses SNAPSHOT always
        /// </remarks>
        /// <param name="r"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_type")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_get_type(IntPtr r, out RequestType type);

        /// <summary>
        /// Gets the symbol type for this request.
        /// </summary>
        /// <remarks>
        /// Thsi is not used by the python wrapper. The python wrapper always sets this to a string
        /// </remarks>
        /// <param name="r"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_symbol_type")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_get_symbol_type(IntPtr r, out SymbolType type);

        /// <summary>
        /// Gets whether this request is an extended request
        /// </summary>
        /// <param name="r"></param>
        /// <param name="is_extended"></param>
        /// <returns></returns>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_is_extended_req")]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern Boolean RT_Request_is_extended_req(IntPtr r, out Boolean is_extended);

        /// <summary>
        /// prints the request members into output string contetns
        /// </summary>
        /// <param name="r"></param>
        /// <param name="contents"></param>
        /// <param name="val_len"></param>
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_to_string")]
        private static extern void RT_Request_to_string(IntPtr r, out IntPtr contents, out Int32 val_len);

        /// <summary>
        /// This is the default no arg constructor for request. This does not create a request with any values
        /// </summary>
        /// <exception cref="DatafeedException"></exception>
        public RTRequest()
        {
            // Creates a native request with no service or key. Every later member works through
            // mImpl, so a zero handle becomes an exception here rather than surfacing in a later
            // call.
            mImpl = RT_Request_default_new();
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(
                           ErrorCode.Unknown,
                           "RTRequest()",
                           $"Failed to create new noarg RTRequest"
                           );
            }

            // disposed is only cleared once the native request exists; the finalizer deletes mImpl
            // whenever this flag is still false.
            disposed = false;
        }

        /// <summary>
        /// Copy constructor. A null, disposed or empty source does not throw; it logs a warning and
        /// yields an empty request, the same as the no-arg constructor.
        /// </summary>
        public RTRequest(RTRequest other)
        {
            // A disposed source still holds its old mImpl value, so the disposed flag has to be
            // checked as well as the pointer before copying from it.
            if (other == null || other.disposed || other.mImpl == IntPtr.Zero)
            {
                // Backup plan create no arg request instead of copying other
                RTLogger.Log(LogLevel.Warning, "RTRequest copy constructor called with invalid message, using noarg constructor instead", "C:\\Perforce\\mainline\\Shared\\Datafeed.NET_wrapper\\CyveLia.Datafeed\\RTRequest.cs", 38);
                mImpl = RT_Request_default_new();
            }
            else
            {
                // The copy gets its own native allocation, so each RTRequest deletes only its own
                // mImpl on disposal.
                mImpl = RT_Request_new_copy(other.mImpl);
            }

            // Reached by both branches, so a failure of either the fallback or the copy throws.
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(
                           ErrorCode.Unknown,
                           "RTRequest copy",
                           $"Failed to create new RTRequest copy, other: {other}"
                           );
            }

            disposed = false;
        }

        /// <summary>
        /// This constructor will transform the consumers input into the correct request. 
        /// 
        /// </summary>
        /// <param name="svcName">The selected service for the subscription</param>
        /// <param name="key">The key for the request. This will be a server request in json form</param>
        /// <exception cref="DatafeedException"></exception>
        public RTRequest(String svcName, String key)
        {
            // Null arguments are sent as empty ANSI strings, so the native constructor never
            // receives a zero pointer for the service or key.
            IntPtr svcNameMem = Marshal.StringToHGlobalAnsi(svcName ?? "");
            IntPtr keyMem = Marshal.StringToHGlobalAnsi(key ?? "");
            // Two-argument form: snapshot, symbol type, options and auth token keep whatever the
            // native constructor gives them.
            mImpl = RT_Request_new(svcNameMem, keyMem);
            Marshal.FreeHGlobal(svcNameMem);
            Marshal.FreeHGlobal(keyMem);
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(
                           ErrorCode.Unknown,
                           "RTRequest(\"\",\"\")",
                           "Failed to create new RTRequest. Args: \"" + svcName + "\", \"" + key + "\""
                           );
            }

            disposed = false;
        }

        /// <summary>
        /// This constructor will transform the consumers input into the correct request. 
        /// </summary>
        /// <param name="svcName">The selected service for the subscription</param>
        /// <param name="key">The key for the request. This will be a server request in json form</param>
        /// <param name="snapshotOnly">Whether or not this request is a snapshot request only. Snapshot requests close the request after the snapsthot is processed</param>
        /// <exception cref="DatafeedException"></exception>
        public RTRequest(String svcName, String key, Boolean snapshotOnly)
        {
            IntPtr svcNameMem = Marshal.StringToHGlobalAnsi(svcName ?? "");
            IntPtr keyMem = Marshal.StringToHGlobalAnsi(key ?? "");
            // Built with the same two-argument native call; the snapshot flag is applied
            // afterwards through the setter.
            mImpl = RT_Request_new(svcNameMem, keyMem);
            Marshal.FreeHGlobal(svcNameMem);
            Marshal.FreeHGlobal(keyMem);
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(
                           ErrorCode.Unknown,
                           "RTRequest(\"\", \"\", bool)",
                           $"Failed to create new RTRequest. Args: \"{svcName}\", \"{key}\", {snapshotOnly}"
                           );
            }

            // disposed is cleared before the snapshot call, so if that call fails and the
            // constructor throws, the finalizer still deletes the native request.
            disposed = false;
            if (!RT_Request_set_snapshot(mImpl, snapshotOnly))
            {
                throw new DatafeedException(
                           ErrorCode.Unknown,
                           "RTRequest(\"\", \"\", bool)",
                           "The wrapper encountered an error"
                           );
            }
        }

        /// <summary>
        /// this is the full constructor. It takes 6 args, service name, the key of the request, if the request is a snapshot, the symbol type, the options and the auth token. 
        /// The python wrapper does not use this function.
        /// </summary>
        /// <param name="service">The service where the market data can be found</param>
        /// <param name="key">the actual subscription string/snapshot</param>
        /// <param name="snapshotOnly">Whether the subscription closes after the snapshot is received</param>
        /// <param name="type">The type of symbol for the request. Python wrapper uses string always</param>
        /// <param name="options">Options for the request</param>
        /// <param name="authToken">The auth token for the request</param>
        public RTRequest(String service, String key, Boolean snapshotOnly, SymbolType type, String options, String authToken)
        {
            // Every string is marshaled as ANSI, with null mapped to an empty string, so the
            // native call always receives four valid pointers.
            IntPtr svcNameMem = Marshal.StringToHGlobalAnsi(service ?? "");
            IntPtr keyMem = Marshal.StringToHGlobalAnsi(key ?? "");
            IntPtr optionsMem = Marshal.StringToHGlobalAnsi(options ?? "");
            IntPtr authMem = Marshal.StringToHGlobalAnsi(authToken ?? "");
            // All six values go in one native call, so unlike the three-argument constructor no
            // setter can fail after the allocation.
            mImpl = RT_Request_new_args(svcNameMem, keyMem, snapshotOnly, type, optionsMem, authMem);
            Marshal.FreeHGlobal(svcNameMem);
            Marshal.FreeHGlobal(keyMem);
            Marshal.FreeHGlobal(optionsMem);
            Marshal.FreeHGlobal(authMem);
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(
                           ErrorCode.Unknown,
                           "RTRequest(all args)",
                           $"Failed to create new RTRequest. Args: \"{service}\", \"{key}\", {snapshotOnly}, {type}, \"{options}\", \"{authToken}\""
                           );
            }

            disposed = false;
        }

        /// <summary>
        /// Deletes the native request at most once; later calls do nothing. The finalizer is
        /// suppressed because nothing is left for it to release.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both the Dispose path and the finalizer path release the native request, since it is the
        /// only resource this object holds.
        /// </summary>
        private void Dispose(Boolean disposing)
        {
            // This flag makes repeated Dispose calls, and a finalizer after Dispose, do nothing.
            // mImpl itself is not reset, so the flag is the only guard against a second delete.
            if (!disposed)
            {
                // Zero means no native request was ever created, so there is nothing to delete.
                if (mImpl != IntPtr.Zero)
                {
                    RT_Request_delete(mImpl);
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Backstop for requests that were never disposed: releases the native memory when the
        /// object is collected.
        /// </summary>
        ~RTRequest()
        {
            if (!disposed)
            {
                Dispose(false);
            }
        }

        /// <summary>
        /// Getter and setter for the service of the request
        /// </summary>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="DatafeedException"></exception>
        public String ServiceName
        {
            get
            {
                // Every member checks disposed first because mImpl still holds the deleted pointer
                // after Dispose, and using it would reach freed native memory.
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                IntPtr contents;
                Int32 val_len;
                // The native getter returns a pointer and a byte length rather than a terminated
                // string. A false return means the read itself failed and is raised as an error.
                if (!RT_Request_get_service(mImpl, out contents, out val_len))
                {
                    throw new DatafeedException(
                               ErrorCode.Unknown,
                               "ServiceName.get",
                               "The wrapper encountered an error"
                               );
                }

                // A zero or negative length, or a null pointer, is read as an empty value, so this
                // getter never returns null.
                if (val_len <= 0 || contents == IntPtr.Zero)
                {
                    return "";
                }

                // Exactly val_len bytes are copied; a length of 4 copies four bytes even if the
                // buffer continues past them.
                return Marshal.PtrToStringAnsi(contents, val_len);
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                // A null value is stored as an empty string.
                IntPtr tmp = Marshal.StringToHGlobalAnsi(value ?? "");

                // The buffer is freed right after the call returns, whether it succeeded or threw,
                // so the native setter may only read it during the call.
                try
                {
                    if (!RT_Request_set_service(mImpl, tmp))
                    {
                        throw new DatafeedException(
                                   ErrorCode.Unknown,
                                   "ServiceName.set",
                                   $"The wrapper encountered an error, value: {value}"
                                   );
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(tmp);
                }
            }
        }

        /// <summary>
        /// Getter and setrs for the Key of the request which will be a json request in string form
        /// </summary>
        public String Key
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                IntPtr contents;
                Int32 val_len;
                // Read the same way as ServiceName: pointer plus length, with an empty string for
                // a zero length or null pointer.
                if (!RT_Request_get_key(mImpl, out contents, out val_len))
                {
                    throw new DatafeedException(
                               ErrorCode.Unknown,
                               "Key.get",
                               "The wrapper encountered an error"
                               );
                }

                if (val_len <= 0 || contents == IntPtr.Zero)
                {
                    return "";
                }

                return Marshal.PtrToStringAnsi(contents, val_len);
            }
            // An RTSubscription copies the key when it is created, so changing it here afterwards
            // does not change that subscription's Key.
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                // As with ServiceName, the ANSI copy of value lives only for the duration of the
                // native call.
                IntPtr tmp = Marshal.StringToHGlobalAnsi(value ?? "");

                try
                {
                    if (!RT_Request_set_key(mImpl, tmp))
                    {
                        throw new DatafeedException(
                                   ErrorCode.Unknown,
                                   "Key.set",
                                   $"The wrapper encountered an error, value: {value}"
                                   );
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(tmp);
                }
            }
        }

        /// <summary>
        /// Getter and setter for the requests options. Not used by the python wrapper
        /// </summary>
        public String Options
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                IntPtr contents;
                Int32 val_len;
                // Same pointer-plus-length read as ServiceName; an unset value comes back as an
                // empty string.
                if (!RT_Request_get_options(mImpl, out contents, out val_len))
                {
                    throw new DatafeedException(
                               ErrorCode.Unknown,
                               "Options.get",
                               "The wrapper encountered an error"
                               );
                }

                if (val_len <= 0 || contents == IntPtr.Zero)
                {
                    return "";
                }

                return Marshal.PtrToStringAnsi(contents, val_len);
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                // The ANSI copy is freed in the finally block, so it must not be kept by the
                // native side after the call.
                IntPtr tmp = Marshal.StringToHGlobalAnsi(value ?? "");

                try
                {
                    if (!RT_Request_set_options(mImpl, tmp))
                    {
                        throw new DatafeedException(
                                   ErrorCode.Unknown,
                                   "Options.set",
                                   $"The wrapper encountered an error, value: {value}"
                                   );
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(tmp);
                }
            }
        }

        /// <summary>
        /// Getter and setter or the requests auth token. Not used by the python wrapper
        /// </summary>
        public String AuthenticationToken
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                IntPtr contents;
                Int32 val_len;
                // Same pointer-plus-length read as ServiceName; an unset token comes back as an
                // empty string.
                if (!RT_Request_get_auth(mImpl, out contents, out val_len))
                {
                    throw new DatafeedException(
                               ErrorCode.Unknown,
                               "AuthenticationToken.get",
                               "The wrapper encountered an error"
                               );
                }

                if (val_len <= 0 || contents == IntPtr.Zero)
                {
                    return "";
                }

                return Marshal.PtrToStringAnsi(contents, val_len);
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                // A null token is stored as an empty string; the ANSI copy is freed right after
                // the call.
                IntPtr tmp = Marshal.StringToHGlobalAnsi(value ?? "");

                try
                {
                    if (!RT_Request_set_auth(mImpl, tmp))
                    {
                        throw new DatafeedException(
                                   ErrorCode.Unknown,
                                   "AuthenticationToken.set",
                                   "The wrapper encountered an error, value: {value}"
                                   );
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(tmp);
                }
            }
        }

        /// <summary>
        /// Getter and setter for whether the request is a snapshot. Not used by the python wrapper
        /// </summary>
        public Boolean IsSnapshot
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                Boolean ret;
                // The out value is only returned when the call reports success; on failure an
                // exception is thrown instead.
                if (!RT_Request_is_snapshot(mImpl, out ret))
                {
                    throw new DatafeedException(
                               ErrorCode.Unknown,
                               "IsSnapshot.get",
                               "The wrapper encountered an error"
                               );
                }

                return ret;
            }
            // A subscription copies IsSnapshot when it is built, so changing it here afterwards
            // does not affect that subscription.
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                if (!RT_Request_set_snapshot(mImpl, value))
                {
                    throw new DatafeedException(
                               ErrorCode.Unknown,
                               "IsSnapshot.set",
                               $"The wrapper encountered an error, value: {value}"
                               );
                }
            }
        }

        /// <summary>
        /// Getter and setter for the request type of this request. Not used by the python wrapper
        /// </summary>
        public RequestType RequestType
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                RequestType ret;
                // The out value is only returned when the native call reports success.
                if (!RT_Request_get_type(mImpl, out ret))
                {
                    throw new DatafeedException(
                               ErrorCode.Unknown,
                               "RequestType.get",
                               "The wrapper encountered an error"
                               );
                }

                return ret;
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                if (!RT_Request_set_type(mImpl, value))
                {
                    throw new DatafeedException(
                               ErrorCode.Unknown,
                               "RequestType.set",
                               $"The wrapper encountered an error, value: {value}"
                               );
                }
            }
        }

        /// <summary>
        /// Getter and setter for the symbol type for the request. Not used by the python wrapper
        /// </summary>
        public SymbolType SymbolType
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                SymbolType ret;
                if (!RT_Request_get_symbol_type(mImpl, out ret))
                {
                    throw new DatafeedException(
                               ErrorCode.Unknown,
                               "SymbolType.get",
                               "The wrapper encountered an error"
                               );
                }

                return ret;
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                // The enum value is passed straight to the native setter; a rejected value shows
                // up as a false return and an exception.
                if (!RT_Request_set_symbol_type(mImpl, value))
                {
                    throw new DatafeedException(
                               ErrorCode.Unknown,
                               "SymbolType.set",
                               $"The wrapper encountered an error, value: {value}"
                               );
                }
            }
        }

        /// <summary>
        /// Getter for whether or not the request is an extended request
        /// </summary>
        public Boolean IsExtendedRequest
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRequest");
                }

                Boolean ret;
                if (!RT_Request_is_extended_req(mImpl, out ret))
                {
                    throw new DatafeedException(
                               ErrorCode.Unknown,
                               "ISExtendedRequest.get",
                               "The wrapper encountered an error"
                               );
                }

                return ret;
            }
        }

        /// <summary>
        /// The override of toString for the request object. It will return the members of the request in string form
        /// useful for debugging
        /// </summary>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <returns>The request formatted as a string</returns>
        public override String ToString()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTRequest");
            }

            IntPtr contents;
            Int32 val_len;
            // This native call reports no success flag, so a failure shows only as a null pointer
            // or zero length, which yields an empty string.
            RT_Request_to_string(mImpl, out contents, out val_len);
            String ret = "";
            if (contents != IntPtr.Zero && val_len > 0)
            {
                ret = Marshal.PtrToStringAnsi(contents, val_len);
            }

            // The native string is released right after it is copied, and this runs whether or not
            // anything was copied.
            RTMessage.RT_Message_delete_string(contents);

            return ret;

        }
    }
}
