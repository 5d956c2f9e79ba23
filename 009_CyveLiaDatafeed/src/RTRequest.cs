using System;
using System.Runtime.InteropServices;

/**
 * @brief Wrapper for the Datafeed API.
 */
namespace CyveLia.Datafeed
{
    /**
    * Representation of a Data Feed request, which can be used to open one subscription.
    *
    * ~~~c#
    *  RTRequest request = new RTRequest("svcName", "key");
    *  request.subscribe(consumer);
    * ~~~
    *
    * @see RTConsumer.subscribe(RTRequest&)
    */
    public class RTRequest : IDisposable
    {
        /**
        * lifetime flag
        */
        internal bool disposed = false;

        /**
        * pointer to C++ implementation
        */
        internal IntPtr mImpl;

        /**
        * Convenience constructor that creates a request setting default parameters
        * for request type, symbol type and snapshot only flag ([true]).
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see RTRequest(string svcName, string key, bool snapshot_only)
        * @see RTRequest(string service, string key, bool snapshot_only,
        *        SymbolType type, string options, string auth_token)
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_default_new")]
        private static extern IntPtr
        RT_Request_default_new();

        /**
        * Copy constructor that creates a copy of an existing request.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see RTRequest()
        * @see RTRequest(string svcName, string key, bool snapshot_only)
        * @see RTRequest(string service, string key, bool snapshot_only,
        *        SymbolType type, string options, string auth_token)
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_new_copy")]
        private static extern IntPtr
        RT_Request_new_copy(IntPtr other);

        /**
        * Convenience constructor that allows to create a request setting the default
        * parameters for request and symbol type.
        * For snapshot only flag, it sets default value to [true].
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see RTRequest()
        * @see RTRequest(string svcName, string key, bool snapshot_only)
        * @see RTRequest(string service, string key, bool snapshot_only,
        *        SymbolType type, string options, string auth_token)
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_new")]
        private static extern IntPtr
        RT_Request_new(IntPtr service, IntPtr key);

        /**
        * Convenience constructor that allows to create a request
        * with customized parameters for request snapshot only flag
        * and default values for request and symbol type.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see RTRequest()
        * @see RTRequest(string service, string key, bool snapshot_only,
        *        SymbolType type, string options, string auth_token)
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_new_args")]
        private static extern IntPtr
        RT_Request_new_args(
            IntPtr service, IntPtr key,
            bool snapshot_only,
            SymbolType symbol_type, IntPtr options, IntPtr auth_token
        );

        /**
        * Destructor that destroys an instance internally freeing memory
        * explicitly allocated in the constructor.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_delete")]
        private static extern void
        RT_Request_delete(IntPtr r);

        /**
        * Setter for a service name in a request.
        * Calling this method resets a request.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #Service
        * @see #Key
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_service")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_set_service(IntPtr r, IntPtr service);

        /**
        * Setter for a key in a request.
        * Calling this method resets a request.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #Service
        * @see #Key
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_key")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_set_key(IntPtr r, IntPtr key);

        /**
        * Setter for an options string in a request.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #Options
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_options")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_options(IntPtr r, IntPtr options);

        /**
        * Setter for an authentication token string in a request.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #AuthenticationToken
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_auth")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_set_auth(IntPtr r, IntPtr auth);

        /**
        * Setter for snapshot only flag in a request.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #IsSnapshot
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_snapshot")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_set_snapshot(IntPtr r, bool snapshot_only);

        /**
        * Setter for a request type.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #Type
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_type")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Request_set_type(IntPtr r, RequestType type);

        /**
        * Setter for a symbol type..
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #SymbolType
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_set_symbol_type")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_set_symbol_type(IntPtr r, SymbolType type);

        /**
        * Getter for the service name in a request.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #SetService=value(const char*)
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_service")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_get_service(IntPtr r, out IntPtr service, out int len);

        /**
        * Getter for the key in a request.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #set_key(const char*)
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_key")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_get_key(IntPtr r, out IntPtr key, out int len);

        /**
        * Getter for the options string in a request.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #set_options=value(const char*)
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_options")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_get_options(IntPtr r, out IntPtr options, out int len);

        /**
        * Getter for the authentication token string in a request.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #set_auth=value(const char*)
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_auth")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_get_auth(IntPtr r, out IntPtr auth, out int len);

        /**
        * Getter for the snapshot only flag in a request.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see set_snapshot(bool snapshot_only)
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_is_snapshot")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_is_snapshot(IntPtr r, out bool /* dfBool */ is_snapshot);

        /**
        * Getter for a request type.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #set_type(RequestType type)
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_type")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_get_type(IntPtr r, out RequestType type);

        /**
        * Getter for a symbol type.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        * @see #set_symbol_type(SymbolType type)
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_get_symbol_type")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_get_symbol_type(IntPtr r, out SymbolType type);

        /**
        * Getter for request being extended: the option property and the authentication token
        * are set and non-empty.
        *
        * @exception ExceptionDatafeed if wrapper encounters an error
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_is_extended_req")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool /* dfStatus */
        RT_Request_is_extended_req(IntPtr r, out bool /* dfBool */ is_extended);

        /**
        * Provides a textual representation of a request instance.
        * The returned string must be freed using ::RT_Message_delete_string
        */
        [DllImport(RTVersion.FDSRTC_LIB_NAME, EntryPoint = "RT_Request_to_string")]
        private static extern void
        RT_Request_to_string(IntPtr r, out IntPtr contents, out int val_len);

        /**
        * Create a default request
        * @see #RTSubscription(const RTRequest& req, RTConsumer& consumer,
        *      OnMessageDelegate cb)
        */
        public RTRequest()
        {
            // The native library returns a null pointer when it cannot create a request, so every
            // constructor checks mImpl against IntPtr.Zero before the object can be used.
            this.mImpl = RT_Request_default_new();
            if (mImpl == IntPtr.Zero)
            {
                // If this throws, the finalizer can still run on the partly built object. mImpl is
                // then IntPtr.Zero, so Dispose(false) skips RT_Request_delete.
                throw new DatafeedException(ErrorCode.Unknown,
                    "RTRequest()",
                    "Failed to create new noarg RTRequest");
            }
            // This is set only after mImpl is known to be non-null. The property guards test
            // disposed alone, never mImpl.
            this.disposed = false;
        }

        /**
        * Create a copy of an existing request; a default request is created
        * when the other request is null or disposed.
        * @see #RTSubscription(const RTRequest& req, RTConsumer& consumer,
        *      OnMessageDelegate cb)
        * @param other request to copy
        */
        public RTRequest(RTRequest other)
        {
            // A disposed request keeps its old, non-zero mImpl after RT_Request_delete, so the
            // disposed check is what stops a deleted native object from being passed to
            // RT_Request_new_copy.
            if (other != null && !other.disposed && other.mImpl != IntPtr.Zero)
            {
                this.mImpl = RT_Request_new_copy(other.mImpl);
            }
            else
            {
                // A null, disposed or empty source falls back to a default request instead of
                // throwing.
                RTLogger.Log(LogLevel.Warning, "RTRequest copy constructor called with invalid message, using noarg constructor instead");
                this.mImpl = RT_Request_default_new();
            }

            // One check covers both branches, because a failed copy and a failed default
            // allocation both leave mImpl at IntPtr.Zero.
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown,
                    "RTRequest copy",
                    $"Failed to create new RTRequest copy, other: {other}");
            }
            this.disposed = false;
        }

        /**
        * Convenience constructor that allows to create a request setting the default
        * parameters for snapshot only flag (when not specified) and symbol type.
        *
        * \@xrefitem fall "" "" @throws {ExceptionDatafeed} If the wrapper encounters an error.
        * \@see RTRequest()
        * \@see RTRequest(string svcName, string key, bool snapshot_only)
        * \@see RTRequest(string service, string key, bool snapshot_only,
        *SymbolType type, string options, string auth_token)
        */
        public RTRequest(string svcName, string key)
        {
            // Null arguments become empty strings, so the native side always receives a pointer to
            // a null-terminated string in the system ANSI code page.
            IntPtr u_svcName = Marshal.StringToHGlobalAnsi(svcName ?? "");
            IntPtr u_symbol = Marshal.StringToHGlobalAnsi(key ?? "");
            // Only the service and key come from the caller. The snapshot flag, request type and
            // symbol type keep the library defaults.
            this.mImpl = RT_Request_new(u_svcName, u_symbol);
            if (mImpl == IntPtr.Zero)
            {
                // The message echoes the caller's arguments as passed, so a null argument shows as
                // nothing between the quotes.
                throw new DatafeedException(ErrorCode.Unknown,
                    "RTRequest(\"\",\"\")",
                    "Failed to create new RTRequest. Args: \"" + svcName + "\", \"" + key + "\"");
            }
            this.disposed = false;
        }

        /**
        * Convenience constructor that allows to create a request
        * setting the default parameters for symbol type.
        *
        * \@xrefitem fall "" "" @throws {ExceptionDatafeed} If the wrapper encounters an error.
        * \@see RTRequest()
        * \@see RTRequest(string svcName, string key)
        * \@see RTRequest(string service, string key, bool snapshot_only,
        *      SymbolType type, string options, string auth_token)
        */
        public RTRequest(string svcName, string key, bool snapshotOnly)
        {
            // The strings are converted the same way as in the two-argument constructor.
            IntPtr u_svcName = Marshal.StringToHGlobalAnsi(svcName ?? "");
            IntPtr u_symbol = Marshal.StringToHGlobalAnsi(key ?? "");
            this.mImpl = RT_Request_new(u_svcName, u_symbol);
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown,
                    "RTRequest(\"\", \"\", bool)",
                    $"Failed to create new RTRequest. Args: \"{svcName}\", \"{key}\", {snapshotOnly}");
            }
            // The object is marked live before the snapshot call. If that call fails and the
            // constructor throws, mImpl is already set and the finalizer deletes it through
            // Dispose(false).
            this.disposed = false;
            // The flag is applied after creation because RT_Request_new takes no snapshot
            // argument.
            if (!RT_Request_set_snapshot(mImpl, snapshotOnly))
            {
                throw new DatafeedException(ErrorCode.Unknown,
                    "RTRequest(\"\", \"\", bool)",
                    "The wrapper encountered an error");
            }
        }

        /**
        * Main constructor that allows to customize all request parameters.
        *
        * \@xrefitem fall "" "" @throws {ExceptionDatafeed} If the wrapper encounters an error.
        */
        public RTRequest(
            string service, string key, bool snapshotOnly,
            SymbolType type, string options, string authToken)
        {
            // All four strings default to empty when null. The native getter documents a request
            // as extended only when options and token are both non-empty, so null for either one
            // yields a plain request.
            IntPtr u_service = Marshal.StringToHGlobalAnsi(service ?? "");
            IntPtr u_key = Marshal.StringToHGlobalAnsi(key ?? "");
            IntPtr u_option = Marshal.StringToHGlobalAnsi(options ?? "");
            IntPtr u_authToken = Marshal.StringToHGlobalAnsi(authToken ?? "");
            // This is the only constructor that sets the symbol type. The request type is not a
            // parameter here and keeps the library default.
            mImpl = RT_Request_new_args(u_service, u_key, snapshotOnly, type, u_option, u_authToken);
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown,
                    "RTRequest(all args)",
                    $"Failed to create new RTRequest. Args: \"{service}\", \"{key}\", {snapshotOnly}, {type}, \"{options}\", \"{authToken}\"");
            }
            this.disposed = false;
        }

        /**
        * Destructor function destroys the instance internally,
        * freeing the memory explicitly allocated in the constructors.
        * \@exception {ExceptionDatafeed} If the wrapper encounters an error.
        *
        * The method Dispose() is required by IDisposable.
        */
        public void Dispose()
        {
            // Once the native request is deleted, the finalizer has nothing left to do, so
            // finalization is suppressed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Implementation of Dispose pattern.
        void Dispose(bool disposing)
        {
            // Repeat calls return here, so a second Dispose does not delete the native request
            // again.
            if (disposed)
                return;

            // mImpl is not cleared after deletion. disposed, not the pointer, marks the handle as
            // released, which is why every member tests disposed first.
            if (mImpl != IntPtr.Zero)
            {
                // The disposing flag is not consulted, so the native request is released the same
                // way from Dispose and from the finalizer.
                RT_Request_delete(mImpl);
            }
            disposed = true;
        }

        /**
        * Finalizer releasing the native request when Dispose() was not called.
        */
        ~RTRequest()
        {
            if (!disposed)
            {
                Dispose(false);
            }

            return;
        }

        /// <summary>
        /// Getter and setter for the service in a request that consists of [service type]|[service name],
        /// where service type is one of "cyvelia", "nyse", "nasdaq" or "eikon" and service name is an optional name
        /// of a .rupd file.
        /// </summary>
        /// \@exception {ExceptionDatafeed} If the wrapper encounters an error.
        /// \@see RTRequest(const_string service, const_string symbol,
        /// Dfbool snapshot_only)
        public string ServiceName
        {
            get
            {
                // Every accessor starts with this guard, since a released request still holds its
                // old pointer.
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                IntPtr u_svcName;
                int len;
                // Unlike ToString, the pointer returned here is never passed to
                // RT_Message_delete_string. The characters are copied out using the reported
                // length.
                if (!RT_Request_get_service(mImpl, out u_svcName, out len))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "ServiceName.get",
                        "The wrapper encountered an error");
                }
                // A non-positive length and a null pointer both read as "", so an unset service
                // and an empty one look the same to callers.
                if (len <= 0 || u_svcName == IntPtr.Zero) return "";
                // The copy is bounded by len, so the native text need not end in a null byte.
                return Marshal.PtrToStringAnsi(u_svcName, len);
            }
            set
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                // Null is sent as an empty string, matching the constructors.
                IntPtr u_value = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    // The native setter is documented to reset the request. Set ServiceName and
                    // Key before Options, AuthenticationToken and the flags.
                    if (!RT_Request_set_service(mImpl, u_value))
                    {
                        throw new DatafeedException(ErrorCode.Unknown,
                            "ServiceName.set",
                            "The wrapper encountered an error, value: " + value);
                    }
                }
                finally
                {
                    // The buffer is freed whether or not the native call succeeds, so the native
                    // side cannot rely on the pointer after the call returns.
                    Marshal.FreeHGlobal(u_value);
                }
            }
        }

        /// <summary>
        /// Getter and setter for a key in a request,
        /// which uniquely identifies an instrument or a symbol of interest.
        /// </summary>
        /// \@exception {ExceptionDatafeed} If the wrapper encounters an error.
        ///
        /// \@see RTRequest(const_string service, const_string symbol,
        /// Dfbool snapshot_only)
        public string Key
        {
            get
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                IntPtr u_key;
                int len;
                if (!RT_Request_get_key(mImpl, out u_key, out len))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "Key.get",
                        "The wrapper encountered an error");
                }
                // This follows the same empty-result rule as ServiceName.
                if (len <= 0 || u_key == IntPtr.Zero) return "";
                return Marshal.PtrToStringAnsi(u_key, len);
            }
            set
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                IntPtr u_value = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    // This carries the same documented reset as setting the service, so assign Key
                    // before the other settings.
                    if (!RT_Request_set_key(mImpl, u_value))
                    {
                        throw new DatafeedException(ErrorCode.Unknown,
                            "Key.set",
                            "The wrapper encountered an error, value: " + value);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(u_value);
                }
            }
        }

        /// <summary>
        /// Getter and setter for an options string in a request.
        /// </summary>
        /// \@exception {ExceptionDatafeed} If the wrapper encounters an error.
        ///
        /// \@see RTRequest(const_string service, const_string symbol,
        /// Dfbool snapshot_only)
        public string Options
        {
            get
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                IntPtr u_opt;
                int len;
                if (!RT_Request_get_options(mImpl, out u_opt, out len))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "Options.get",
                        "The wrapper encountered an error");
                }
                // A missing options string reads as "", not null.
                if (len <= 0 || u_opt == IntPtr.Zero) return "";
                return Marshal.PtrToStringAnsi(u_opt, len);
            }
            set
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                IntPtr u_value = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    // Unlike service and key, this setter is not documented as resetting the
                    // request.
                    if (!RT_Request_set_options(mImpl, u_value))
                    {
                        throw new DatafeedException(ErrorCode.Unknown,
                            "Options.set",
                            "The wrapper encountered an error, value: " + value);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(u_value);
                }
            }
        }

        /// <summary>
        /// Getter and setter for an authentication token string in a request.
        /// </summary>
        /// \@exception {ExceptionDatafeed} If the wrapper encounters an error.
        ///
        /// \@see RTRequest(const_string service, const_string symbol,
        /// Dfbool snapshot_only)
        public string AuthenticationToken
        {
            get
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                IntPtr u_auth;
                int len;
                if (!RT_Request_get_auth(mImpl, out u_auth, out len))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "AuthenticationToken.get",
                    "The wrapper encountered an error");
                }
                // A missing token reads as "", not null.
                if (len <= 0 || u_auth == IntPtr.Zero) return "";
                return Marshal.PtrToStringAnsi(u_auth, len);
            }
            set
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                IntPtr u_value = Marshal.StringToHGlobalAnsi(value ?? "");
                try
                {
                    // Like Options, this setter is not documented as resetting the request.
                    if (!RT_Request_set_auth(mImpl, u_value))
                    {
                        throw new DatafeedException(ErrorCode.Unknown,
                            "AuthenticationToken.set",
                            "The wrapper encountered an error, value: {value}");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(u_value);
                }
            }
        }

        /// <summary>
        /// Getter and setter for the snapshot only flag [true] in a request,
        ///       which specifies whether to open a streaming or a single shot request.
        /// </summary>
        /// \@exception {ExceptionDatafeed} If the wrapper encounters an error.
        ///
        /// \@see RTRequest(const_string service, const_string symbol,
        /// Dfbool snapshot_only)
        public bool IsSnapshot
        {
            get
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                bool ss;
                // The flag comes back through the out parameter. The return value only reports
                // whether the native call worked.
                if (!RT_Request_is_snapshot(mImpl, out ss))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "IsSnapshot.get",
                        "The wrapper encountered an error");
                }
                return ss;
            }
            set
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                if (!RT_Request_set_snapshot(mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "IsSnapshot.set",
                        $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Getter and setter for a request type.
        /// </summary>
        /// \@exception {ExceptionDatafeed} If the wrapper encounters an error.
        ///
        /// \@see RTRequest(const_string service, const_string symbol,
        /// Dfbool snapshot_only, enum dfRequestType type, const_string options,
        /// const_string auth_token)
        public RequestType RequestType
        {
            get
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                RequestType type;
                // The returned bool is call status; the type itself arrives through the out
                // parameter.
                if (!RT_Request_get_type(mImpl, out type))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "RequestType.get",
                        "The wrapper encountered an error");
                }
                return type;
            }
            set
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                // No constructor takes a request type, so this setter is the only way to move off
                // the library default.
                if (!RT_Request_set_type(mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "RequestType.set",
                        $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Getter and setter for a symbol type of a request.
        /// </summary>
        /// \@exception {ExceptionDatafeed} If the wrapper encounters an error.
        ///
        /// \@see RTRequest(string service, string key, bool snapshot_only,
        /// SymbolType type, string options, string auth_token)
        public SymbolType SymbolType
        {
            get
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                SymbolType type;
                if (!RT_Request_get_symbol_type(mImpl, out type))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "SymbolType.get",
                        "The wrapper encountered an error");
                }
                return type;
            }
            set
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                // The symbol type can be set here or through the six-argument constructor.
                if (!RT_Request_set_symbol_type(mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "SymbolType.set",
                        $"The wrapper encountered an error, value: {value}");
                }
            }
        }

        /// <summary>
        /// Getter checking if a request is an extended request
        /// i.e. it has the option property and authentication token set.
        /// </summary>
        /// \@exception {ExceptionDatafeed} If the wrapper encounters an error.
        /// \@return {bool} `true`, if the request is extended
        public bool IsExtendedRequest
        {
            get
            {
                if (disposed) { throw new ObjectDisposedException("RTRequest"); }
                bool extended;
                // The native request computes this from its own options and token, which must both
                // be non-empty.
                if (!RT_Request_is_extended_req(mImpl, out extended))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "ISExtendedRequest.get",
                        "The wrapper encountered an error");
                }
                return extended;
            }
        }

        /// <summary>
        /// Provides a textual representation of a request instance.
        /// </summary>
        public override string ToString()
        {
            // Unlike most ToString overrides, this one throws once the request is disposed.
            // Interpolating or logging a disposed request therefore throws.
            if (disposed) { throw new ObjectDisposedException("RTRequest"); }
            IntPtr cstr;
            int val_len;
            // This call reports no status; a null pointer or zero length is handled below.
            RT_Request_to_string(mImpl, out cstr, out val_len);
            string s = "";
            // A null pointer or non-positive length yields "".
            if (cstr != IntPtr.Zero && val_len > 0)
            {
                s = Marshal.PtrToStringAnsi(cstr, val_len);
            }

            // The documented contract requires RT_Message_delete_string for this result. It is
            // called after the copy, and also when cstr is IntPtr.Zero.
            RTMessage.RT_Message_delete_string(cstr);
            return s;
        }
    }
}
