using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
namespace CyveLia.Datafeed
{
    /// <summary>
    /// This class is the managed owner of one native consumer handle, mImpl. Public members check
    /// disposed first; several forward to FDF when this is the default consumer. Subscriptions are
    /// keyed by native tag and reached from one shared message callback.
    /// </summary>
    public class RTConsumer : IDisposable
    {
        /// <summary>
        /// This guards only the lazy creation of mDefaultConsumer.
        /// </summary>
        private static readonly object defaultConsumerLock = new object();

        #region P/Invoke Calls
        /// <summary>
        /// Every bool-returning import reports false for a failure inside the native wrapper layer
        /// itself; callers turn that into ErrorCode.Unknown. A library-level failure instead comes
        /// back through the out ErrorCode, so both must be checked and in that order.
        /// </summary>
        [DllImport("fdsrtc_vc143_win64")]
        private static extern IntPtr RT_Consumer_default_new();
        [DllImport("fdsrtc_vc143_win64")]
        private static extern IntPtr RT_Consumer_new(IntPtr config_path);
        [DllImport("fdsrtc_vc143_win64")]
        private static extern IntPtr RT_Consumer_get_default();
        [DllImport("fdsrtc_vc143_win64")]
        private static extern void RT_Consumer_delete(IntPtr c);
        /// <summary>
        /// The native functions return a one-byte bool. Without UnmanagedType.I1 the marshaler
        /// would read a four-byte Win32 BOOL and could take stray upper bytes as true. Every import
        /// below that carries this attribute relies on it.
        /// </summary>
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_connection_ctrl_cb(IntPtr c, IntPtr cb, IntPtr closure, out IntPtr old_closure);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_connection_info(IntPtr c, out ulong dest_sz, out IntPtr value);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_connection_info_str(IntPtr c, IntPtr connection_string, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_connection_info_oauth(IntPtr c, IntPtr host_port, IntPtr access_token, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_connection_info_password(IntPtr c, IntPtr host_port, IntPtr user, IntPtr password, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_connection_info_all_args(IntPtr c, IntPtr host_str, IntPtr user, IntPtr deviceId, IntPtr key, IntPtr counter, IntPtr path, bool force_input, bool machine_account, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_otp_app_id(IntPtr c, IntPtr app_id, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_otp_device_id(IntPtr c, IntPtr device_id, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_request_passcode(IntPtr c, IntPtr user, IntPtr serial, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_key_and_counter(IntPtr c, IntPtr user, IntPtr serial, IntPtr passcode, IntPtr key_counter_out, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_connect(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_connect_async(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_connect_version(IntPtr c, bool async_connect, IntPtr version, IntPtr platform, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_workstation_connect(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_workstation_connect_async(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_workstation_connect_username(IntPtr c, IntPtr user, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_workstation_connect_async_username(IntPtr c, IntPtr user, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_disconnect(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_disconnect_keep_registration(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_is_connected(IntPtr c, out bool connected);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_connected_host(IntPtr c, out IntPtr host);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_notify_function(IntPtr c, IntPtr notify_fxn, IntPtr closure, out IntPtr old_fxn);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_notify_functions(IntPtr c, IntPtr notify_fxn, IntPtr closure, IntPtr thread_create_fxn, IntPtr thread_destroy_fxn, out IntPtr old_closure, out IntPtr old_fxn);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_notify_socket(IntPtr c, IntPtr notify_socket, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_create_mswin_dispatch_window(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_destroy_mswin_dispatch_window(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_dispatch(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_dispatch_with_timeout(IntPtr c, int max_wait_time_ms, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_request(IntPtr c, IntPtr req, IntPtr msg_cb, IntPtr closure, out int tag, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_update_cb(IntPtr c, int tag, IntPtr msg_cb, IntPtr closure, out IntPtr old_closure, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_cancel(IntPtr c, int tag, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_lock(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_unlock(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_record(IntPtr c, int tag, IntPtr rec_out, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_services(IntPtr c, IntPtr msg, out ulong size);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_message_queue_size(IntPtr c, out ulong size);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_avg_msg_age_in_queue(IntPtr c, out double age);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_msg_count(IntPtr c, out ulong size);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_cb_warn_time_threshold(IntPtr c, out ulong threshold);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_cb_warn_time_threshold(IntPtr c, ulong size);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_avg_cb_time(IntPtr c, out double time);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_cb_count(IntPtr c, out ulong size);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_bytes_read_count(IntPtr c, out ulong size);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_send_unchanged_fields(IntPtr c, out bool enabled);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_send_unchanged_fields(IntPtr c, bool enable);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_http_proxy(IntPtr c, IntPtr proxy_host, out bool was_set);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_http_proxy_with_password(IntPtr c, IntPtr proxy_host, IntPtr proxy_user, IntPtr proxy_password, out bool was_set);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_high_water_mark(IntPtr c, uint high_water_mark);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_high_water_mark(IntPtr c, out uint high_water_mark);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_clear_queue(IntPtr c);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_enable_Level2Feature(IntPtr c, out bool success);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_disable_Level2Feature(IntPtr c, out bool success);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_is_Level2Feature_enabled(IntPtr c, out bool is_active);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_enable_OptGreeksFeature(IntPtr c, out bool success);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_disable_OptGreeksFeature(IntPtr c, out bool success);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_is_OptGreeksFeature_enabled(IntPtr c, out bool is_active);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_next_tag(IntPtr c, int tag_after, IntPtr ignore, out int next);
        [DllImport("fdsrtc_vc143_win64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_fdsrt_wrapper_label(IntPtr c, IntPtr wrapper_label);

        #endregion


        /// <summary>
        /// Cdecl must match the calling convention the native library uses for its callbacks; a
        /// mismatch corrupts the stack when the callback returns.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ControlMessageDelegate_C(
            bool is_connected,
            IntPtr msg,
            IntPtr closure);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void NotifyDelegate_C(IntPtr closure);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnMessageDelegate_C(
            int tag,
            IntPtr msg,
            IntPtr rec,
            IntPtr closure);

        /// <summary>
        /// One message trampoline is shared by every subscription of this consumer. It is created
        /// lazily in Request and kept in a field for the same lifetime reason as the callback
        /// fields. Native code is always given a zero closure, so routing a message to the right
        /// subscription depends only on the tag.
        /// </summary>
        private OnMessageDelegate_C onMsg = null;

        internal IntPtr mImpl;
        internal bool disposed;
        internal bool defaultConsumer;
        internal static RTConsumer mDefaultConsumer;
        /// <summary>
        /// This maps a native tag, boxed as an int, to its RTSubscription. Every access is made
        /// under ConsumerLockGuard. It stays null for the default consumer.
        /// </summary>
        private Hashtable subscriptions;

        private ControlMessageDelegate controlCb;

        private NotifyDelegate mNotifyDelegate;
        private NotifyDelegate mThreadCreateNotifyDelegate;
        private NotifyDelegate mThreadDestroyNotifyDelegate;

        /// <summary>
        /// These four delegate fields stay alive for the life of the consumer because native code
        /// holds only the raw function pointers taken from GetFunctionPointerForDelegate. If a
        /// delegate were collected, the next native callback would jump into freed code. Keep them
        /// as fields, never as locals in SetupCallbacks.
        /// </summary>
        private ControlMessageDelegate_C controlCbWrapper;
        private NotifyDelegate_C notifyCb;
        private NotifyDelegate_C threadCreateCb;
        private NotifyDelegate_C threadDestroyCb;
        public RTConsumer()
        {
            mImpl = RT_Consumer_default_new();
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTConsumer", "Failed to create new noarg RTConsumer");
            }
            disposed = false;
            defaultConsumer = false;
            subscriptions = new Hashtable();
            // Callbacks are registered right after the handle exists and before any connect call,
            // so the first control message already has a managed target.
            SetupCallbacks();

            // Every constructor stamps the native consumer with RTVersion.EDFVersionLabel; a
            // native failure throws DatafeedException.
            SetWrapperLabel();
        }

        /// <summary>
        /// Creates a new consumer using the specified configuration file (config_path). 
        /// This isn't necessarily the global consumer (if the global consumer already exists). 
        /// Note that the constructor won't really connect to the host specified in the config file... 
        /// it just inherits all the various settings so they don't need to be explicitly set by the user.
        /// </summary>
        /// <param name="configPath"></param>
        public RTConsumer(string configPath)
        {
            // Null is sent as an empty string because StringToHGlobalAnsi returns a null pointer
            // for null input. The same pattern is used for every string passed to native code in
            // this class.
            IntPtr c = Marshal.StringToHGlobalAnsi(configPath ?? "");
            mImpl = RT_Consumer_new(c);
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTConsumer", "Failed to create new RTConsumer. Args: \""+configPath+"\"");
            }
            disposed = false;
            defaultConsumer = false;
            subscriptions = new Hashtable();
            SetupCallbacks();

            SetWrapperLabel();
        }
        /// <summary>
        /// This constructor is used only by GetDefault. Unlike the public constructors, it neither
        /// creates the subscription table nor registers callbacks. Request, Cancel, Disconnect and
        /// SetConnectionCtrlCb forward to FDF when defaultConsumer is set, so they never reach the
        /// null table or the unset callbacks.
        /// </summary>
        private RTConsumer(IntPtr mImpl) //This constructor is for the default consumer
        {
            this.mImpl = mImpl;
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTConsumer", "Failed to create new default RTConsumer");
            }
            disposed = false;
            defaultConsumer = true;

            SetWrapperLabel();
        }

        internal void SetWrapperLabel()
        {
            // The label buffer is freed in finally, both on success and when the native call
            // fails.
            IntPtr c = Marshal.StringToHGlobalAnsi(RTVersion.EDFVersionLabel);
            try
            {
                if (!RT_Consumer_set_fdsrt_wrapper_label(mImpl, c))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetWrapperLabel", "Wrapper exception while setting wrapper label");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(c);
            }
        }

        /// <summary>
        /// Get the default Consumer.
        /// The default consumer will be created if it doesn't exist yet.
        /// </summary>
        public static RTConsumer GetDefault()
        {
            // The lock makes check-then-create atomic. Concurrent first callers get the same
            // instance, not two wrappers around one native default handle.
            lock (defaultConsumerLock)
            {
                if (mDefaultConsumer == null)
                {
                    mDefaultConsumer = new RTConsumer(RT_Consumer_get_default());
                }
                return mDefaultConsumer;
            }
        }


        public void Dispose()
        {
            // Repeated Dispose calls are no-ops because the disposed flag is set after the first
            // delete.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private void Dispose(bool disposing)
        {
            // The default consumer's handle is never deleted here. It comes from
            // RT_Consumer_get_default and is shared through the static mDefaultConsumer, which
            // GetDefault keeps handing out. For that instance disposed stays false, so its members
            // keep working.
            if (!disposed && !defaultConsumer)
            {
                if (mImpl != IntPtr.Zero)
                {
                    RT_Consumer_delete(mImpl);
                }
                disposed = true;
            }
        }
        /// <summary>
        /// The finalizer releases the native handle only when Dispose was never called on a
        /// non-default consumer. Dispose also suppresses finalization, so the handle cannot be
        /// deleted twice.
        /// </summary>
        ~RTConsumer()
        {
            if (!disposed && !defaultConsumer)
            {
                Dispose(false);
            }
        }


        /// <summary>
        /// This is the native entry point for connection events. After Dispose it returns before
        /// wrapping the message, so no user callback runs on a torn-down wrapper.
        /// </summary>
        private void ControlMessageWrapper(bool is_connected, IntPtr msg, IntPtr closure)
        {
            if (disposed)
            {
                return;
            }
            RTMessage m = new RTMessage(msg);
            // The user callback runs under the consumer lock, the same lock SetConnectionCtrlCb
            // holds while swapping. It therefore sees either the old or the new delegate.
            using (new ConsumerLockGuard(this))
            {
                controlCb?.Invoke(is_connected, m);
            }
        }


        /// <summary>
        /// Set a function to be called when the consumer connects or disconnects.
        /// Also called when a connection event is updated, i.e. automatically connecting over authenticated session
        /// for internet connections and connecting over machine account for local host connections.
        /// The control message is described in detail in Chapter 4 (Connections) of the Commons Document.
        /// Returns the previously set function.
        /// </summary>
        /// <param name="cb"></param>
        /// <returns></returns>
        public ControlMessageDelegate SetConnectionCtrlCb(ControlMessageDelegate cb)
        {
            // The default consumer keeps its control callback in FDF, not in controlCb. The call
            // is forwarded before the disposed check, which also never applies to the default
            // consumer.
            if (defaultConsumer)
            {
                return FDF.SetConnectionCtrlCb(cb);
            }
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            using (new ConsumerLockGuard(this))
            {
                var previous = controlCb;
                controlCb = cb;
                return previous;
            }
        }

        /// <summary>
        /// Get the connection info in the consumer.
        /// This is a string meaning the arguments used to make a connection, 
        /// in the same format as supplied to RT_Consumer_new().
        /// This method is not normally necessary because the object already contains all
        /// the necessary information if it was instantiated from the appropriate FDS config file. 
        /// There are scenarios in which the user will want to set
        /// up the connection info prior to calling the constructor, 
        /// in which case that information is available by calling this function after the constructor is invoked.
        /// </summary>
        public string ConnInfo
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                ulong dest_sz;
                IntPtr val;

                if (!RT_Consumer_get_connection_info(mImpl, out dest_sz, out val))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ConnInfo.get", "Wrapper exception");
                }

                // dest_sz is unsigned, so this is a zero check. An empty or missing value reads as
                // "" rather than null.
                if (dest_sz <= 0 || val == IntPtr.Zero)
                {
                    return "";
                }
                // This reads exactly dest_sz bytes instead of scanning for a terminator. The cast
                // to int assumes the length fits in int range.
                return Marshal.PtrToStringAnsi(val, (int)dest_sz)!;
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                // A null value sets an empty connection string instead of passing a null pointer.
                IntPtr val = Marshal.StringToHGlobalAnsi(value ?? "");
                ErrorCode err;
                try
                {
                    if (!RT_Consumer_set_connection_info_str(mImpl, val, out err))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "SetConnInfo", "Wrapper exception for SetConnInfo: value: [excluded]");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(val);
                }

                // err is checked only after finally has freed the buffer, so the buffer is
                // released on every path, including both throw paths.
                if (err != ErrorCode.NoError)
                {
                    throw new DatafeedException(err, "ConnInfo.set", "Failed to set conn info: [excluded]");
                }

            }
        }

        /// <summary>
        /// Sets the host and authentication token.
        /// </summary>
        /// <param name="hostPort">The host port in host:port format</param>
        /// <param name="accessToken">An oauth2 access token</param>
        public void SetConnInfo(string hostPort, string accessToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr mHostPort = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr mAccessToken = Marshal.StringToHGlobalAnsi(accessToken ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Consumer_set_connection_info_oauth(mImpl, mHostPort, mAccessToken, out err))
                {
                    // Secrets (access token, password, key, passcode) appear as [excluded] in
                    // every message in this class, while user, serial, device id, counter and path
                    // are included. Keep that split when adding fields, since the message goes
                    // wherever the exception goes.
                    throw new DatafeedException(ErrorCode.Unknown, "SetConnInfo", "Wrapper exception for SetConnInfo: hostPort: " + hostPort + " accessToken: [excluded]");
                }
            }
            finally
            {
                // Every buffer is freed in finally whether or not the native call succeeded.
                // Release order does not matter, only that each allocation is freed once.
                Marshal.FreeHGlobal(mAccessToken);
                Marshal.FreeHGlobal(mHostPort);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetConnInfo", "Failed to set conn info: hostPort: " + hostPort + " accessToken [excluded]");
            }
        }

        /// <summary>
        /// Sets the host and user:password authentication
        /// Uses user:password to regenerate access token. Stores resulting token if successful.
        /// Uses stored token with no pw until failure to connect occurs due to auth error.
        /// </summary>
        /// <param name="hostPort"></param>
        /// <param name="userSerial"></param>
        /// <param name="password"></param>
        public void SetConnInfo(string hostPort, string userSerial, string password)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr mHostPort = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr mUserSerial = Marshal.StringToHGlobalAnsi(userSerial ?? "");
            IntPtr mPassword = Marshal.StringToHGlobalAnsi(password ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Consumer_set_connection_info_password(mImpl, mHostPort, mUserSerial, mPassword, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetConnInfo", "Wrapper exception for SetConnInfo: hostPort: " + hostPort + " userSerial: " + userSerial + " password: [excluded]");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mPassword);
                Marshal.FreeHGlobal(mUserSerial);
                Marshal.FreeHGlobal(mHostPort);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetConnInfo", "Failed to set conn info: hostPort: " + hostPort + " userSerial: " +  userSerial);
            }
        }

        /// <summary>
        /// Provides a mechanism to reset the client HTTP authentication info for renewing the access token manually.
        /// If deviceId is specified, device token has been generated and should be used instead of key pair.
        /// </summary>
        /// <param name="hostPort">host:port (port is optional..defaults to 443)</param>
        /// <param name="userSerial">User name</param>
        /// <param name="deviceId">Device identifier</param>
        /// <param name="key">Key for hashing</param>
        /// <param name="counter">Counter hashing key</param>
        /// <param name="path">Emits path for search and retrieval of user config</param>
        /// <param name="forceInput">Used for desktop clients to force input from user before using cached token</param>
        /// <param name="machineAccount">If set to false, machine account is not used. This parameter should always be left to default (true)</param>
        public void SetConnInfo(string hostPort, string userSerial, string deviceId, string key, string counter, string path, bool forceInput = false, bool machineAccount = true)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr mHostPort = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr mUserSerial = Marshal.StringToHGlobalAnsi(userSerial ?? "");
            IntPtr mDeviceId = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            IntPtr mKey = Marshal.StringToHGlobalAnsi(key ?? "");
            IntPtr mCounter = Marshal.StringToHGlobalAnsi(counter ?? "");
            IntPtr mPath = Marshal.StringToHGlobalAnsi(path ?? "");
            ErrorCode err;
            try
            {
                // forceInput and machineAccount are passed straight through; machineAccount
                // defaults to true in the signature.
                if (!RT_Consumer_set_connection_info_all_args(mImpl, mHostPort, mUserSerial, mDeviceId, mKey, mCounter, mPath, forceInput, machineAccount, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetConnInfo", "Wrapper exception for SetConnInfo: hostPort: " + hostPort + " userSerial: " + userSerial + " deviceId: " + deviceId + " "+
                        String.Format("key: [excluded] counter: {0} path: {1} forceInput: {2} machineAccount: {3}", 
                        counter, path, forceInput, machineAccount));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mHostPort);
                Marshal.FreeHGlobal(mUserSerial);
                Marshal.FreeHGlobal(mDeviceId);
                Marshal.FreeHGlobal(mKey);
                Marshal.FreeHGlobal(mCounter);
                Marshal.FreeHGlobal(mPath);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetConnInfo", "Failed to set conn info: hostPort: hostPort: " + hostPort + " userSerial: " + userSerial + " deviceId: " + deviceId + " " +
                        String.Format("key: [excluded] counter: {0} path: {1} forceInput: {2} machineAccount: {3}",
                        counter, path, forceInput, machineAccount));
            }
        }

        /// <summary>
        /// Generates connection info string in the format: user:pwd@host:port
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="pwd"></param>
        /// <param name="hostPort"></param>
        /// <returns>The generated connection info string</returns>
        public static string MakeConnInfo(string userName, string pwd, string hostPort)
        {
            // -1 means no port is appended, so hostPort is used exactly as given; for example
            // ("u", "p", "h:443") gives "u:p@h:443".
            return MakeConnInfo(userName, pwd, hostPort, -1);
        }
        /// <summary>
        /// Generates connection info string in the format: user:pwd@host:port
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="pwd"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <returns>The generated connection info string</returns>
        public static string MakeConnInfo(string userName, string pwd, string host, int port)
        {
            // Without a user name there is nothing to build, so the result is "" even when
            // password, host or port are set.
            if (String.IsNullOrEmpty(userName))
            {
                return "";
            }
            // Every part after the user name is optional. For example, ("u", "p", "h", 80) gives
            // "u:p@h:80"; ("u", null, "h", -1) gives "u@h"; and ("u", "p", null, 80) gives
            // "u:p:80".
            StringBuilder builder = new StringBuilder(userName);
            if (!String.IsNullOrEmpty(pwd))
            {
                builder.Append(":" + pwd);
            }
            if (!String.IsNullOrEmpty(host))
            {
                builder.Append("@" + host);
            }
            // Zero and every positive port are appended. Only negative values leave the port off.
            if (port > -1)
            {
                builder.Append(String.Format(":{0}", port));
            }
            return builder.ToString();
        }


        /// <summary>
        /// Set the otp app_id for the client.
        /// app_id is "streaming_api" for web, 
        /// "rtfeed_api" for datafeed api.
        /// </summary>
        /// <param name="appId"></param>
        public void SetOtpAppId(string appId)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr mAppId = Marshal.StringToHGlobalAnsi(appId ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Consumer_set_otp_app_id(mImpl, mAppId, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetOtpAppId", "The wrapper encountered an error, appId: " + appId);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mAppId);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetOtpAppId", "Failed to set Otp App Id: appId: " + appId);
            }
        }

        /// <summary>
        /// Set the system unique device id for the client. 
        /// For uniqueness, prefix the id with the client's unique domain ID.
        /// Domain ID is "Desk-" for desktop and, 
        /// "Mob-" for mobile. 
        /// </summary>
        /// <param name="deviceId"></param>
        public void SetOtpDeviceId(string deviceId)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr mDeviceId = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Consumer_set_otp_device_id(mImpl, mDeviceId, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetOtpDeviceId", "The wrapper encountered an error, deviceId: "+deviceId);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mDeviceId);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetOtpDeviceId", "Failed to set Otp Device Id, deviceId: " + deviceId);
            }
        }

        /// <summary>
        /// Once app_id and device_id are set, use this method to request an OTP meaning to request a passcode
        /// to generate a device token. Applicable for machine accounts and passwordless logins.
        /// </summary>
        /// <param name="user">FDS username</param>
        /// <param name="serial">The serial number of the machine account</param>
        public void RequestPasscode(string user, string serial)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr mUser = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr mSerial = Marshal.StringToHGlobalAnsi(serial ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Consumer_request_passcode(mImpl, mUser, mSerial, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "RequestPasscode", "The wrapper encountered an error, user: " + user + " serial: " + serial);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mSerial);
                Marshal.FreeHGlobal(mUser);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "RequestPasscode", "Failed to request passcode, user: " + user + " serial: " + serial);
            }
        }

        /// <summary>
        /// Once passcode is requested, client can use this method to generate a device token
        /// using the serial number and passcode.
        /// </summary>
        /// <param name="user">FDS username</param>
        /// <param name="serial">The serial number of the machine account</param>
        /// <param name="passcode">Passcode received on email, sms, or from something like a fob</param>
        /// <returns>The key and counter for the device token </returns>
        public KeyCounter GetKeyAndCounter(string user, string serial, string passcode)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr mUser = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr mSerial = Marshal.StringToHGlobalAnsi(serial ?? "");
            IntPtr mPasscode = Marshal.StringToHGlobalAnsi(passcode ?? "");
            ErrorCode err;
            // The native call writes into this KeyCounter's handle in place, so the object is
            // created first and returned as it is once err is NoError.
            KeyCounter key_counter = new KeyCounter();
            try
            {
                if (!RT_Consumer_get_key_and_counter(mImpl, mUser, mSerial, mPasscode, key_counter.mImpl, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "GetKeyAndCounter", "The wrapper encountered an error, user: " + user + " serial: " + serial + " passcode: [excluded]");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mSerial);
                Marshal.FreeHGlobal(mUser);
                Marshal.FreeHGlobal(mPasscode);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "GetKeyAndCounter", $"Failed to get KeyCounter, user: {user} serial: {serial} passcode: [excluded]");
            }
            return key_counter;
        }

        /// <summary>
        /// Opens the connection(s). This will be a blocking function call if async is
        /// set to false, a non-blocking function call otherwise. The actual connection status
        /// is obtained from the control message which is supplied by the notify callback. If
        /// async is false, the notify callback is guaranteed to be called by the time this
        /// method returns, which means you can initialize a flag and check &amp; update that
        /// flag in the callback to know if the connection attempt succeeded.
        /// </summary>
        public void Connect()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            // The version is printed on every connect attempt, before the native call, even when
            // the attempt then fails.
            RTVersion.PrintVersion();
            ErrorCode err;
            if (!RT_Consumer_connect(mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Connect", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Connect", "Failed to connect");
            }
        }

        ///Opens the connection(s). This will be a blocking function call if async is
        ///set to false, a non-blocking function call otherwise. The actual connection status
        ///is obtained from the control message which is supplied by the notify callback. If
        ///async is false, the notify callback is guaranteed to be called by the time this
        ///method returns, which means you can initialize a flag and check &amp; update that
        ///flag in the callback to know if the connection attempt succeeded.
        public void ConnectAsync()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            RTVersion.PrintVersion();
            ErrorCode err;
            if (!RT_Consumer_connect_async(mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "ConnectAsync", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "ConnectAsycn", "Failed to start async connection");
            }
        }

        /// <summary>
        ///Opens the connection(s). This will be a blocking function call if async is
        ///set to false, a non-blocking function call otherwise. The actual connection status
        ///is obtained from the control message which is supplied by the notify callback. If
        ///async is false, the notify callback is guaranteed to be called by the time this
        ///method returns, which means you can initialize a flag and check &amp; update that
        ///flag in the callback to know if the connection attempt succeeded.
        /// </summary>
        /// <param name="async">Whether or not the function should block until the connection has been established.
        /// Note that even if async is false, the connect message may not have reached you yet when the function is
        /// returned, but it will be by the time the first dispatch call happens</param>
        /// <param name="version">Used for packaging of C# wrapper with C++ wrapper version</param>
        /// <param name="platform">Platform C# wrapper is being made on</param>
        public void Connect(bool async, string version, string platform)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            RTVersion.PrintVersion();
            IntPtr mVersion = Marshal.StringToHGlobalAnsi(version ?? "");
            IntPtr mPlatform = Marshal.StringToHGlobalAnsi(platform ?? "");
            ErrorCode err;
            try
            {
                // async selects blocking or non-blocking connect in one native call; version and
                // platform are sent as given, with null sent as an empty string.
                if (!RT_Consumer_connect_version(mImpl, async, mVersion, mPlatform, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Connect", $"The wrapper encountered an error, async: {async} version: {version} platform: {platform}");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mPlatform);
                Marshal.FreeHGlobal(mVersion);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Connect", $"Failed to connect, async: {async} version: {version} platform: {platform}");
            }
        }

        ///Same as above, but uses the local Analytics workstation system as the host to which to connect.
        public void ConnectToWorkstation()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            ErrorCode err;
            if (!RT_Consumer_workstation_connect(mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "ConnectToWorkstation", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "ConnectToWorkstation", "Failed to connect to workstation");
            }
        }
        /// <summary>
        /// Connect to a workstation for a particular user. 
        /// Same as the other workstation_connect call, but allows a user name to be specified. 
        /// This is intended only for non-interactive applications on Windows NT. 
        /// On Windows 95 and Windows 98, this function is bit-compatible with workstation_connect(void) above.
        /// </summary>
        /// <param name="user"></param>
        public void ConnectToWorkstation(string user)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr mUser = Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Consumer_workstation_connect_username(mImpl, mUser, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ConnectToWorkstation", "The wrapper encountered an error, user: " + user);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mUser);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "ConnectToWorkstation", "Failed to connect to workstation, user: " + user);
            }
        }

        ///Same as above, but uses the local Analytics workstation system as the host to which to connect.
        public void ConnectToWorkstationAsync()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            ErrorCode err;
            if (!RT_Consumer_workstation_connect_async(mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "ConnectToWorkstationAsync", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "ConnectToWorkstationAsync", "Failed to start async connection to workstation");
            }
        }
        /// <summary>
        /// Connect to a workstation for a particular user. 
        /// Same as the other workstation_connect call, but allows a user name to be specified. 
        /// This is intended only for non-interactive applications on Windows NT. 
        /// On Windows 95 and Windows 98, this function is bit-compatible with workstation_connect(void) above.
        /// </summary>
        /// <param name="user"></param>
        public void ConnectToWorkstationAsync(string user)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr mUser = Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Consumer_workstation_connect_async_username(mImpl, mUser, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ConnectToWorkstationAsync", "The wrapper encountered an error, user: " + user);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mUser);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "ConnectToWorkstationAsync", "Failed to connect to workstation, user: " + user);
            }
        }

        /// <summary>
        /// Closes the connection(s) to the host(s) and clears all pending subscriptions,
        /// both sent and not sent. The value of the err argument is always RT_EC_SUCCESS for this method
        /// (it has a dual function as a state check... if you call this method when you're not connected, 
        /// you get an RT_EC_INVAL_STATE error).
        /// </summary>
        /// <returns></returns>
        public ErrorCode Disconnect()
        {
            // Subscriptions made through the default consumer live in FDF, so FDF performs the
            // disconnect and its own cleanup.
            if (defaultConsumer)
            {
                return FDF.Disconnect();
            }
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            ErrorCode err;
            if (!RT_Consumer_disconnect(mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Disconnect", "The wrapper encountered an error");
            }
            // The managed table is cleared only on NoError, mirroring the native side discarding
            // every subscription. On an error such as a disconnect while not connected, the tags
            // stay routable.
            if (err == ErrorCode.NoError)
            {
                using (new ConsumerLockGuard(this))
                {
                    subscriptions?.Clear();
                }
            }
            return err;
        }

        /// <summary>
        /// Closes the connection(s) to the host(s) in preparation to switch connections.
        /// If keep_registrations is false, this is identical to consumer_disconnect.
        /// If keep_registrations is true, everything else is identical to consumer_disconnect().
        /// However, this function does not discard subscriptions/pending subscriptions.
        /// The value of the err argument is always RT_EC_SUCCESS for this method
        /// (it has a dual function as a state check, i.e., if you call this method when you're not connected,
        /// you get an RT_EC_INVAL_STATE error).
        /// </summary>
        /// <param name="keepRegistrations"></param>
        /// <returns></returns>
        public ErrorCode Disconnect(bool keepRegistrations)
        {
            // A false keepRegistrations is a plain disconnect, so it goes through Disconnect(),
            // which also handles the default consumer and clears the managed table.
            if (!keepRegistrations)
            {
                return Disconnect();
            }
            if (defaultConsumer)
            {
                return FDF.Disconnect(keepRegistrations);
            }
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            ErrorCode err;
            // Native keeps the registrations, so tags stay valid and the managed table is left as
            // it is. Messages arriving after a reconnect reach the same RTSubscription objects.
            if (!RT_Consumer_disconnect_keep_registration(mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Disconnect", $"The wrapper encountered an error, keepRegistrations: {keepRegistrations}");
            }
            if (!keepRegistrations && err == ErrorCode.NoError)
            {
                using (new ConsumerLockGuard(this))
                {
                    subscriptions?.Clear();
                }
            }
            return err;
        }
        


        /// <summary>
        /// Check to see if the consumer is connected
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                bool connected;
                if (!RT_Consumer_is_connected(mImpl, out connected))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsConnected.Get", "The wrapper encountered an error");
                }
                return connected;
            }
        }
        /// <summary>
        /// Get the hostname/port where the consumer is connected to.
        /// Whether or not the host is connected can be checked by checking consumer_is_connected.
        /// If the consumer is not connected the string will be empty
        /// </summary>
        public string ConnectedHost
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                IntPtr host;
                if (!RT_Consumer_get_connected_host(mImpl, out host))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ConnectedToHost.get", "The wrapper encountered an error");
                }
                // A null host pointer means not connected and is returned as "".
                if (host == IntPtr.Zero)
                {
                    return "";
                }
                return Marshal.PtrToStringAnsi(host)!;
            }
        }

        /// <summary>
        /// Set a callback function that is invoked whenever there is data ready to read for one of the host connections.
        /// This is for applications using their own select() loop, yet want to retain the convenience provided by this API.
        /// There is a danger of CPU spinning unless there is some blocking mechanism (e.g., sleep) introduced before
        /// returning to the application's select() loop. Return the previous function. Setting this function to NULL
        /// (or not setting it at all) indicates that the API will retain control of the select() loop (the default).
        /// </summary>
        /// <remarks>This function is mutually exclusive with calling create_mswin_dispatch_window.
        /// Calling create_mswin_dispatch_window will cause the consumer to use an internal select loop.
        /// In the interest of preserving idle power in mobile application's, this function should be used instead
        /// of create_mswin_dispatch_window on mobile platforms.
        ///
        /// This callback has potential deadlocking issues if consumer methods are called in the callback, 
        /// and it has been removed from RTConsumer. Use an external socket loop with get_notify_socket() and dispatch().
        /// This particular method is still available on the default consumer.</remarks>
        [Obsolete("This callback has potential deadlocking issues if consumer methods are called in the callback")]
        public NotifyDelegate NotifyFunction
        {
            get
            {
                if (defaultConsumer)
                {
                    return FDF.NotifyFunction;
                }
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                // Native code always points at NotifyWrapper, which SetupCallbacks registered
                // once. This property only chooses which managed delegate that wrapper forwards
                // to, and null makes the wrapper do nothing.
                return mNotifyDelegate;
            }
            set
            {
                if (defaultConsumer)
                {
                    FDF.NotifyFunction = value;
                }
                else
                {
                    if (disposed)
                    {
                        throw new ObjectDisposedException("RTConsumer");
                    }
                    mNotifyDelegate = value;
                }
            }
        }

        ///Same as above (notify_fxn), except allows you to specify functions to be called
        ///when threads are created/destroyed. This is for situations where communication with this consumer (from
        ///the perspective of the user's external select() loop) is in a separate thread. A good example is Microsoft
        ///Windows, when a select() statement is being used on a separate thread from dispatch(), in which case
        ///when you destroy the consumer, the notify thread should be destroyed too since there's no point in keeping it around.
        ///The Unix/Linux platform can be used to test this because it is a multi-threaded version of the API
        ///under which these functions can be used. Windows should behave the same as Unix when this functionality is used.
        /// 
        /// This callback has potential deadlocking issues if consumer methods are called from the callbacks, 
        /// and it has been removed from RTConsumer. Use an external socket loop with get_notify_socket() and dispatch().
        /// This particular method is still available on the default consumer.
        [Obsolete("These callbacks have potential deadlocking issues if consumer methods are called from the callbacks")]
        public NotifyDelegate SetNotifyFunction(NotifyDelegate notifyFunction, NotifyDelegate threadCreateFunction, NotifyDelegate threadDestroyFunction)
        {
            if (defaultConsumer)
            {
                return FDF.SetNotifyFunction(notifyFunction, threadCreateFunction, threadDestroyFunction);
            }
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            // Only the previous notify delegate is returned. The previous thread-create and
            // thread-destroy delegates are replaced without being handed back.
            var previous = mNotifyDelegate;
            mNotifyDelegate = notifyFunction;
            mThreadCreateNotifyDelegate = threadCreateFunction;
            mThreadDestroyNotifyDelegate = threadDestroyFunction;
            return previous;
        }

        bool SetupCallbacks()
        {
            // Closures are passed as zero because each trampoline is an instance method already
            // bound to this consumer. The returned value is true only if both native registrations
            // succeeded.
            controlCbWrapper = new ControlMessageDelegate_C(ControlMessageWrapper);
            IntPtr wrapper_fxn = Marshal.GetFunctionPointerForDelegate(controlCbWrapper);
            bool success = RT_Consumer_set_connection_ctrl_cb(mImpl, wrapper_fxn, IntPtr.Zero, out IntPtr old_closure);
            notifyCb = new NotifyDelegate_C(NotifyWrapper);
            IntPtr notify_wrapper = Marshal.GetFunctionPointerForDelegate(notifyCb);
            threadCreateCb = new NotifyDelegate_C(ThreadCreateNotifyWrapper);
            IntPtr thread_create_wrapper = Marshal.GetFunctionPointerForDelegate(threadCreateCb);
            threadDestroyCb = new NotifyDelegate_C(ThreadDestroyNotifyWrapper);
            IntPtr thread_destroy_wrapper = Marshal.GetFunctionPointerForDelegate(threadDestroyCb);
            // old_closure from the first registration is reused as the out target here. Neither
            // previous closure nor the previous function is read.
            success &= RT_Consumer_set_notify_functions(mImpl, notify_wrapper, IntPtr.Zero, thread_create_wrapper, thread_destroy_wrapper, out old_closure, out IntPtr old_fxn);
            return success;
        }
        private void NotifyWrapper(IntPtr closure)
        {
            // This is read at the moment native calls in, so a delegate swapped in by
            // NotifyFunction takes effect on the next notification.
            mNotifyDelegate?.Invoke();
        }
        private void ThreadCreateNotifyWrapper(IntPtr closure)
        {
            mThreadCreateNotifyDelegate?.Invoke();
        }
        private void ThreadDestroyNotifyWrapper(IntPtr closure)
        {
            mThreadDestroyNotifyDelegate?.Invoke();
        }

        /// <summary>
        /// Create a hidden window that pumps messages form the library.
        /// This will meter the performance and likely need support in an api, not ready yet.
        /// </summary>
        public void CreateMswinDispatchWindow()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            // The dispatch window and the notify-function approach exclude each other, per the
            // remarks on NotifyFunction.
            if (!RT_Consumer_create_mswin_dispatch_window(mImpl, out ErrorCode err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "CreateMswinDispatchWindow", "The wrapper encountered an error");
            }

            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "CreateMswinDispatchWindow", "Failed to create mswin dispatch window");
            }
        }
        /// <summary>
        /// Reverses the effect of consumer_create_mswin_dispatch_window()
        /// This will meter the performance and likely need support in an api, not ready yet.
        /// </summary>
        public void DestroyMswinDispatchWindow()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            if (!RT_Consumer_destroy_mswin_dispatch_window(mImpl, out ErrorCode err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "DestroyMswinDispatchWindow", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "DestroyMswinDispatchWindow", "Failed to destroy mswin dispatch window");
            }
        }


        /// <summary>
        /// Grab messages out of the network layer and call callback for any enqueued messages.
        /// Typically invoked by application's select() loop.
        /// This will block until one or more messages are available.
        /// </summary>
        public void Dispatch()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            // Message callbacks, and so OnMessageWrapper and every subscription handler, are
            // invoked from within this call.
            if (!RT_Consumer_dispatch(mImpl, out ErrorCode err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Dispatch", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Dispatch", "Failed to dispatch");
            }
        }
        /// <summary>
        /// Grab messages out of the network layer and call callback for any enqueued messages.
        /// Typically invoked by application's select() loop.
        /// This will block until one or more messages are available or until millisecondsTimeout elapses.
        /// </summary>
        /// <param name="millisecondsTimeout">Amount of time to wait in milliseconds before giving up</param>
        public void Dispatch(int millisecondsTimeout)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            // The timeout is passed through unchanged. Library errors, including any raised at the
            // timeout, are thrown with the timeout in the message.
            if (!RT_Consumer_dispatch_with_timeout(mImpl, millisecondsTimeout, out ErrorCode err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Dispatch", $"The wrapper encountered an error, millisecondsTimout: {millisecondsTimeout}");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Dispatch", $"Failed to dispatch, millisecondsTimeout: {millisecondsTimeout}");
            }
        }


        /// <summary>
        /// This delegate signifies the OnMessageWrapper that gets called by the C library for each batch of messages
        /// It checks for a valid connection to map the message to the correct subscription, then calls the Message Handler
        /// in RTSubscription. 
        /// </summary>
        private void OnMessageWrapper(int tag, IntPtr msg, IntPtr rec, IntPtr closure) //closure required by delegate type
        {
            // This runs from native dispatch for each message batch. The lookup and the handler
            // call both happen under the consumer lock, so Cancel or Disconnect cannot remove the
            // entry partway through a call.
            using (new ConsumerLockGuard(this))
            {
                // Tags with no table entry are logged at debug level and dropped. This covers
                // updates still queued for a subscription that Cancel or Disconnect has removed.
                // It also covers a tag the native request has issued before Request has stored it.
                if(!subscriptions.ContainsKey(tag))
                {
                    RTLogger.Log(LogLevel.Debug, $"Message received for tag {tag} which has no associated subscription. Tag count: {subscriptions.Keys.Count}\n");
                    return;
                }
                RTMessage message = new RTMessage(msg);
                RTRecord rec_batch = new RTRecord(rec);
                RTSubscription sub = (RTSubscription)subscriptions[tag];
                sub.MessageHandler(message, rec_batch);
            }
        }

        /// <summary>
        /// Submits a request (REQ) or snapshot request (SNAP). Both use RTRequest.
        /// The preferred method for requesting a snapshot is with the snap( RTRequest ) method
        /// (see below), which simply defers to this overload of the request method after setting 
        /// the RTRequest's type flag to RT_REQ_SNAP
        /// </summary>
        /// <param name="req">The request which stores the message to be sent to the server</param>
        /// <param name="callback">The function which is called when a message matching this request is received</param>
        /// <returns>An RTSubscription object along with a token, which allows messages to be received</returns>
        public RTSubscription Request(RTRequest req, OnMessageDelegate callback)
        {
            if (defaultConsumer)
            {
                return FDF.Request(req, callback);
            }
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            if (req == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "Request", "req cannot be null", new ArgumentNullException("req"));
            }
            if (req.disposed)
            {
                throw new ObjectDisposedException("RTRequest");
            }

            // The subscription object is built before the native call so it is ready when the tag
            // comes back. Its Tag is meaningful only after the call returns.
            RTSubscription sub = new RTSubscription(req, this, callback);
            using (new ConsumerLockGuard(this))
            {
                // The delegate is created under the lock so concurrent first calls to Request
                // share one delegate.
                if (onMsg == null)
                {
                    onMsg = new OnMessageDelegate_C(OnMessageWrapper);
                }
            }
            IntPtr wrapper_fxn = Marshal.GetFunctionPointerForDelegate(onMsg);
            ErrorCode err;
            // The native call and the Add run under one lock, so a message for the new tag waits
            // until it can be routed.
            using (new ConsumerLockGuard(this))
            {
                bool success = RT_Consumer_request(mImpl, req.mImpl, wrapper_fxn, IntPtr.Zero, out int tag, out err);
                if (!success)
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Request", $"The wrapper encountered an error, req: {req} callback: {callback}");
                }
                sub.Tag = tag;
                if (err == ErrorCode.NoError || err == ErrorCode.NoServ || err == ErrorCode.NoConn)
                {
                    subscriptions.Add(tag, sub);
                }
            }
            // NoServ and NoConn do not throw. The library has queued the request, so the
            // subscription is kept in the table and returned, with a warning logged. Any other
            // code except NoError throws.
            switch (err)
            {
                case ErrorCode.NoServ:
                    RTLogger.Log(LogLevel.Warning, $"Unknown service, request queued, req: {req} callback: {callback}");
                    break;
                case ErrorCode.NoConn:
                    RTLogger.Log(LogLevel.Warning, $"Not connected, request queued, req: {req} callback: {callback}");
                    break;
                default:
                    if (err != ErrorCode.NoError )
                    {
                        throw new DatafeedException(err, "Request", $"Failed to make request, req: {req} callback: {callback}");
                    }
                    break;
            }
            return sub;
        }

        /// <summary>
        /// Reset the callback for an existing subscription and return a pointer to the prev callback.
        /// The subscription from a request cannot itself be associated with a new message callback. 
        /// So this method creates a subscription that shares the same internal subscription tag as the supplied subscription, 
        /// but the message callback and its closure as as specified in this call, and the callback in the original RTSubscription is not changed.
        /// If the client-side filters are in place for the specified subscription, they will, of course, be active for the new subscription.
        /// Additionally, any user data attached to the original RTSubscription will be copied to the new one.
        /// </summary>
        /// <param name="sub">The subscription from which we want to redirect messages to a new callback</param>
        /// <param name="callback">The new callback</param>
        public void UpdateCallback(RTSubscription sub, OnMessageDelegate callback)
        {
            // There is no disposed check here. The work is delegated to the subscription itself,
            // so this works the same for the default consumer.
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "UpdateCallback", "sub cannot be null", new ArgumentNullException("sub"));
            }
            sub.UpdateCallback(callback);
        }
        /// <summary>
        /// Cancels a subscription specified by the tag argument. An unsubscribe message pertaining to the 
        /// subscription will go out if the subscription has already been sent. Any queued updates for this subscription will be discarded. 
        /// If keep_rec is set to true, the record will not be cleared; in this manner, the most recent update for the canceled subscription 
        /// will be available even if canceled.  
        /// Note that if you're using a callback, canceled subscriptions may still receive updates if in the middle of dispatch loop;
        /// for this reason, you'll probably want to set the user closure to NULL before you call this function.
        /// </summary>
        /// <param name="sub">The subscription to be canceled</param>
        public void Cancel(RTSubscription sub)
        {
            if (defaultConsumer)
            {
                FDF.Cancel(sub);
                return;
            }
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "Cancel", "sub cannot be null", new ArgumentNullException("sub"));
            }
            // Tags are issued per native consumer, so the same number can name an unrelated
            // subscription on another consumer. Canceling it on this handle would stop the wrong
            // stream, so the ownership check comes before the native call.
            if(!ReferenceEquals(sub.consumer, this))
            {
                throw new DatafeedException(ErrorCode.Inval, "Cancel", "Unable to cancel sub which belongs to a different consumer. Make sure Cancel is being called on the consumer that created the subscription");
            }
            if (!RT_Consumer_cancel(mImpl, sub.Tag, out ErrorCode err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Cancel", $"The wrapper encountered an error, sub: {sub}");
            }
            // The table entry is removed and IsSubscribed cleared only when native cancel reports
            // success. On any other code the subscription stays routable and the code is thrown
            // below.
            if (err == ErrorCode.NoError)
            {
                sub.IsSubscribed = false;
                using (new ConsumerLockGuard(this))
                {
                    subscriptions.Remove(sub.Tag);
                }
                
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Cancel", $"Error while canceling subscription: {sub}");
            }
        }

        /// <summary>
        /// Acquires a lock, thereby temporarily halting network activity (if data is coming in) and stopping callbacks. 
        /// This function might typically be called from a different thread than dispatch( ) when updating Winforms.
        /// </summary>
        public void Lock()
        {
            // This is the same native lock ConsumerLockGuard takes around table updates. While a
            // caller holds it, Request, Cancel and Disconnect on other threads wait at their
            // bookkeeping step.
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            if (!RT_Consumer_lock(mImpl, out ErrorCode err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Lock", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Lock", "Failed to lock");
            }
        }

        /// <summary>
        /// Undoes the effect of the lock( ) method. Calls to lock( ) and unlock( ) must be matched.
        /// This function might typically be called from a different thread than dispatch( ) when updating Winforms.
        /// </summary>
        public void Unlock()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            if (!RT_Consumer_unlock(mImpl, out ErrorCode err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Unlock", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Unlock", "Failed to unlock");
            }
        }
        /// <summary>
        /// Acquires a lock to safely get the record of the subscription.
        /// Use when retreiving record using the polling model without a callback.
        /// </summary>
        /// <returns>A reference to the most recent record of the subscription</returns>
        public RTRecord GetRecord(RTSubscription sub)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "GetRecord", "sub cannot be null", new ArgumentNullException("sub"));
            }

            // The native call fills the handle of this RTRecord in place, so the object must exist
            // before the call. NotFound means no update has arrived yet for the tag and is
            // reported with the subscription key.
            RTRecord rec = new RTRecord();
            if (!RT_Consumer_get_record(mImpl, sub.Tag, rec.mImpl, out ErrorCode err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetRecord", $"The wrapper encountered an error, sub: {sub}");
            }
            if (err == ErrorCode.NotFound)
            {
                rec = new RTRecord();
                throw new DatafeedException(ErrorCode.NotFound, "GetRecord", $"The Record for {sub.Key} has not arrived. sub: {sub}");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "GetRecord", "Failed to fetch record");
            }
            return rec;

        }

        /// <summary>
        /// Gets all the services. They are returned as tokens in the message. Hence, 
        /// a msg arg of type RTMessage should be supplied to retrieve the services.
        /// </summary>
        public List<string> Services
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                RTMessage msg = new RTMessage();
                var services = new List<string>();
                try
                {
                    // size is the number of service tokens in msg. They are read by index only
                    // when the message handle is non-null, and each value is taken as a managed
                    // string before msg is disposed in finally.
                    if (!RT_Consumer_get_services(mImpl, msg.mImpl, out ulong size))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "Services.get", "The wrapper encountered an error");
                    }
                    if (msg.mImpl != IntPtr.Zero)
                    {
                        for (ulong i = 0; i < size; ++i)
                        {
                            // The cast to int limits the index to int range. The null-forgiving
                            // operator only silences the compiler; a null Value would be added to
                            // the list as null.
                            services.Add(msg.GetByIndex((int)i).Value!);
                        }
                    }
                }
                finally
                {
                    msg.Dispose();
                }
                return services;
            }
        }
        /// <summary>
        /// Returns the number of messages currently in the message queue. 
        /// One message might actually contain many records; there's no way to get just the instantaneous count of records;
        /// However, RT_Consumer_msg_count() will return the count of records since the consumer was opened.
        /// </summary>
        public ulong MessageQueueSize
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_message_queue_size(mImpl, out ulong size))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "MessageQueueSize.get", "The wrapper encountered an error");
                }
                return size;
            }
        }
        /// <summary>
        /// Returns the approximate average age of all messages that are currently in the message queue. 
        /// The age of a message is defined as the difference between the time the message was received (from the TCP)
        /// and the time the message is sent to the client callback.
        /// </summary>
        public double AverageMessageAge
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_avg_msg_age_in_queue(mImpl, out double age))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "AverageMessageAge.get", "The wrapper encountered an error");
                }
                return age;
            }
        }
        /// <summary>
        /// Returns the total number of messages (not records) that have been dispatched to the client since the consumer was opened.
        /// </summary>
        public ulong MessagesDispatched
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_msg_count(mImpl, out ulong size))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "MessagesDispatched.get", "The wrapper encountered an error");
                }
                return size;
            }
        }
        /// <summary>
        /// Returns the number of milliseconds the consumer will allow the client callback to take 
        /// before printing a warning message indicating that it has taken too long to execute.
        /// </summary>
        public ulong CallbackWarnTimeThreshold
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_get_cb_warn_time_threshold(mImpl, out ulong threshold))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "UserHandlerTimeThreshold.get", "The wrapper encountered an error");
                }
                return threshold;
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_set_cb_warn_time_threshold(mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "UserHandlerTimeThreshold.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }
        /// <summary>
        /// Returns the approximate average amount of time (in milliseconds) that the client callback 
        /// has taken since the consumer was opened.
        /// </summary>
        public double AverageUserHandlerTime
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_avg_cb_time(mImpl, out double time))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "AverageUserHandlerTime.get", "The wrapper encountered an error");
                }
                return time;
            }
        }
        /// <summary>
        /// Returns the total number of times the consumer's client callback has been executed.
        /// </summary>
        public ulong UserHandlerCallCount
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_cb_count(mImpl, out ulong size))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "UserHandlerCallCount.get", "The wrapper encountered an error");
                }
                return size;
            }
        }
        /// <summary>
        /// Returns the total number of bytes (including HTTP headers) that have been read by the consumer.
        /// </summary>
        public ulong BytesReadCount
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_get_bytes_read_count(mImpl, out ulong size))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "BytesReadCount.get", "The wrapper encountered an error");
                }
                return size;
            }
        }

        /// <summary>
        /// Determines whether or not the fields in the reply that are the same as the previous reply.
        /// The default value is for fields to be sent normally (though technically not part of the spec).
        /// If this value is set to true, fields that haven't changed will not be sent.
        /// This value is not global across the consumer. Because it is set as a control field in the request,
        /// it is valid for different subscriptions for the same consumer to have different values for this control field.
        /// If the feature is turned on for one subscription and not the other, the controls fields will differ.
        /// </summary>
        public bool SendUnchangedFields
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_get_send_unchanged_fields(mImpl, out bool enabled))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SendUnchangedFields.get", "The wrapper encountered an error");
                }
                return enabled;
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_set_send_unchanged_fields(mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SendUnchangedField.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }
        /// <summary>
        /// Sets the http proxy that the C++ wrapper should use for its communications.
        /// </summary>
        /// <param name="proxyHost"></param>
        /// <returns></returns>
        public bool SetHttpProxy(string proxyHost)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            // A proxy the library does not accept returns false without an exception; only a
            // wrapper-layer failure throws.
            IntPtr mProxyHost = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            bool was_set;
            try
            {
                if (!RT_Consumer_set_http_proxy(mImpl, mProxyHost, out was_set))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetHttpProxy", "The wrapper encountered an error, proxy_host: " + proxyHost);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mProxyHost);
            }
            return was_set;
        }
        /// <summary>
        /// Overload that takes an http user and http password (not for libfds internal use) that the C++ wrapper library
        /// uses to connect to the http proxy.
        /// </summary>
        /// <param name="proxyHost"></param>
        /// <param name="proxyUser"></param>
        /// <param name="proxyPassword"></param>
        /// <returns></returns>
        public bool SetHttpProxy(string proxyHost, string proxyUser, string proxyPassword)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr mProxyHost = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            IntPtr mProxyUser = Marshal.StringToHGlobalAnsi(proxyUser ?? "");
            IntPtr mProxyPassword = Marshal.StringToHGlobalAnsi(proxyPassword ?? "");
            bool was_set;
            try
            {
                if (!RT_Consumer_set_http_proxy_with_password(mImpl, mProxyHost, mProxyUser, mProxyPassword, out was_set))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetHttpProxy", "The wrapper encountered an error, proxy_host: " + proxyHost + ", proxy_user: " + proxyUser);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mProxyPassword);
                Marshal.FreeHGlobal(mProxyUser);
                Marshal.FreeHGlobal(mProxyHost);
            }
            return was_set;
        }

        /// <summary>
        /// Initialize (or reinitialize) the consumer's high-water mark. If the consumer queue gets up to
        /// the high water mark threshold (the default value 10000), the consumer will shut down. However,
        /// if you're running time-intensive callbacks in your application, this setting can be increased. If high_water_mark is 0,
        /// then infinite queuing will be allowed (if sufficient RAM is available....)
        /// </summary>
        public uint HighWaterMark
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_get_high_water_mark(mImpl, out uint high_water_mark))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "HighWaterMark.get", "The wrapper encountered an error");
                }
                return high_water_mark;
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                // The value is passed unchanged to the native library, so 0 selects unbounded
                // queuing as the summary describes.
                if (!RT_Consumer_set_high_water_mark(mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "HighWaterMark.set", $"The wrapper encountered an error, value: {value}");
                }
            }
        }
        /// <summary>
        /// Simply clears the queue. The one thing of interest is that you probably don't want to use this in
        /// conjunction with record persistence by requests (i.e. you probably don't want to call
        /// consumer_cancel after consumer_clear_queue if you've made some requests that allow record
        /// persistence via a zero keep_rec arg to consumer_cancel).
        /// This method also clears any record cached by the C library since the consumer was initialized.  
        /// To continue any subscriptions, you must resubmit them if they remain valid for your purposes.
        /// </summary>
        public void ClearQueue()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            // Only the native queue and its cached records are cleared. The managed subscription
            // table is untouched, so existing subscriptions stay routable if their updates resume.
            if (!RT_Consumer_clear_queue(mImpl))
            {
                throw new DatafeedException(ErrorCode.Unknown, "ClearQueue", "The wrapper encountered an error");
            }
        }

        /// <summary>
        /// Get the state of Level2 Market Data. 
        /// </summary>
        public bool Level2Enabled
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_is_Level2Feature_enabled(mImpl, out bool is_active))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Level2Enabled.get", "The wrapper encountered an error");
                }
                return is_active;
            }
            set
            {
                // The setters discard the bool from the enable and disable calls. Whether the
                // server actually registered the feature must be read back through the getter.
                if (value)
                {
                    EnableLevel2Feature();
                }
                else
                {
                    DisableLevel2Feature();
                }
            }
        }

        /// <summary>
        /// Enable server-side registration of this consumer for Level2 Market Data feature.
        /// Level 2 feature provides enhanced details on exchanges and prices in real-time for actively traded securities. 
        /// To enable this level 2 feature, please contact your Sales Representative or a Datafeed Specialist.
        /// </summary>
        /// <returns>True if the server registered, false if the server didn't register</returns>
        private bool EnableLevel2Feature()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            if (!RT_Consumer_enable_Level2Feature(mImpl, out bool success))
            {
                throw new DatafeedException(ErrorCode.Unknown, "EnableLevel2Feature", "The wrapper encountered an error");
            }
            return success;
        }
        /// <summary>
        /// Disable server-side registration of this consumer for Level2 Market Data feature.
        /// </summary>
        /// <returns></returns>
        private bool DisableLevel2Feature()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            if (!RT_Consumer_disable_Level2Feature(mImpl, out bool success))
            {
                throw new DatafeedException(ErrorCode.Unknown, "DisableLevel2Feature", "The wrapper encountered an error");
            }
            return success;
        }
        /// <summary>
        /// Get the state of the  OptionsGreeks switch
        /// </summary>
        public bool OptionsGreeksEnabled
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                if (!RT_Consumer_is_OptGreeksFeature_enabled(mImpl, out bool is_active))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "OptionsGreeksEnabled.get", "The wrapper encountered an error");
                }
                return is_active;
            }
            set
            {
                // This matches Level2Enabled: the setter switches the feature through the private
                // methods and discards their result.
                if (value)
                {
                    EnableOptionsGreeksFeature();
                }
                else
                {
                    DisableOptionsGreeksFeature();
                }
            }
        }
        /// <summary>
        /// Enables the “OG” control message feature. It will enable the server-side registration 
        /// of this client for the OptionsGreeks switch.
        ///  When enabled, this consumer (client) will get streams of options symbols that are subscribed to. 
        ///  Will also get extra fields on the message (i.e: IVOL, GDELTA)
        /// </summary>
        /// <returns>true, if the server successfully registers this client for "OG" control message, else false.</returns> 
        private bool EnableOptionsGreeksFeature()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            if (!RT_Consumer_enable_OptGreeksFeature(mImpl, out bool success))
            {
                throw new DatafeedException(ErrorCode.Unknown, "EnableOptionsGreeksFeature", "The wrapper encountered an error");
            }
            return success;
        }
        /// <summary>
        /// Disables the “OG” control message feature. It will enable the server-side registration
        /// of this client for the OptionsGreeks switch.
        /// </summary>
        /// <returns>true, if the server successfully registers this client for "OG" control message, else false.</returns> 
        private bool DisableOptionsGreeksFeature()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            if (!RT_Consumer_disable_OptGreeksFeature(mImpl, out bool success))
            {
                throw new DatafeedException(ErrorCode.Unknown, "DisableOptionsGreeksFeature", "The wrapper encountered an error");
            }
            return success;
        }

        /// <summary>
        /// This reads ConnInfo, so ToString throws ObjectDisposedException after Dispose and
        /// DatafeedException on a native failure.
        /// </summary>
        public override string ToString()
        {
            return ConnInfo;
        }


        /// <summary>
        /// Very simple RAII for locking/unlocking
        /// </summary>
        internal class ConsumerLockGuard : IDisposable
        {
            private RTConsumer consumer;
            public ConsumerLockGuard(RTConsumer consumer)
            {
                this.consumer = consumer;
                // This takes the same native consumer lock that Lock and Unlock use. The managed
                // subscription table and the control callback are therefore guarded by a lock
                // shared with the native side. The error code is discarded, so always use the
                // guard in a using block; that way every lock is matched by an unlock, even when
                // the body throws.
                RT_Consumer_lock(consumer.mImpl, out _);
            }

            public void Dispose()
            {
                RT_Consumer_unlock(consumer.mImpl, out _);
            } 
        }
    }
}
