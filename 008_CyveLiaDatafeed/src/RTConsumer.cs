using System;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// The RTConsumer provides the mechanism for making real-time subscriptions to stream_name.
    /// </summary>
    public class RTConsumer : IDisposable
    {
        #region interop
        /// <summary>
        /// Every entry point binds to this one native library. The library is loaded on the first
        /// call into any of them, so if it is missing, a DllNotFoundException surfaces from that
        /// first call, usually inside a constructor.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        private static extern IntPtr RT_Consumer_default_new();
        [DllImport("fdsrtc_vc143_win32")]
        private static extern IntPtr RT_Consumer_new(IntPtr config_path);
        [DllImport("fdsrtc_vc143_win32")]
        private static extern IntPtr RT_Consumer_get_default();
        [DllImport("fdsrtc_vc143_win32")]
        private static extern void RT_Consumer_delete(IntPtr c);
        /// <summary>
        /// I1 marshals the native return value as a one-byte bool. Without it the value would be
        /// read as a four-byte Win32 BOOL, which need not match what the native function returns.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_connection_ctrl_cb(IntPtr c, IntPtr cb, IntPtr closure, out IntPtr old_closure);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_connection_info(IntPtr c, out UInt32 dest_sz, out IntPtr value);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_connection_info_str(IntPtr c, IntPtr connection_string, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_connection_info_oauth(IntPtr c, IntPtr host_port, IntPtr access_token, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_connection_info_password(IntPtr c, IntPtr host_port, IntPtr user, IntPtr password, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_connection_info_all_args(IntPtr c, IntPtr host_str, IntPtr user, IntPtr deviceId, IntPtr key, IntPtr counter, IntPtr path, bool force_input, bool machine_account, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_otp_app_id(IntPtr c, IntPtr app_id, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_otp_device_id(IntPtr c, IntPtr device_id, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_request_passcode(IntPtr c, IntPtr user, IntPtr serial, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_key_and_counter(IntPtr c, IntPtr user, IntPtr serial, IntPtr passcode, IntPtr key_counter_out, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_connect(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_connect_async(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_connect_version(IntPtr c, bool async_connect, IntPtr version, IntPtr platform, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_workstation_connect(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_workstation_connect_async(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_workstation_connect_username(IntPtr c, IntPtr user, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_workstation_connect_async_username(IntPtr c, IntPtr user, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_disconnect(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_disconnect_keep_registration(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_is_connected(IntPtr c, out bool connected);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_connected_host(IntPtr c, out IntPtr host);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_notify_function(IntPtr c, IntPtr notify_fxn, IntPtr closure, out IntPtr old_fxn);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_notify_functions(IntPtr c, IntPtr notify_fxn, IntPtr closure, IntPtr thread_create_fxn, IntPtr thread_destroy_fxn, out IntPtr old_closure, out IntPtr old_fxn);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_notify_socket(IntPtr c, IntPtr notify_socket, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_create_mswin_dispatch_window(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_destroy_mswin_dispatch_window(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_dispatch(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_dispatch_with_timeout(IntPtr c, int max_wait_time_ms, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_request(IntPtr c, IntPtr req, IntPtr msg_cb, IntPtr closure, out int tag, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_update_cb(IntPtr c, int tag, IntPtr msg_cb, IntPtr closure, out IntPtr old_closure, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_cancel(IntPtr c, int tag, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_lock(IntPtr c, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_unlock(IntPtr c, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_record(IntPtr c, int tag, IntPtr rec_out, out ErrorCode err);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_services(IntPtr c, IntPtr msg, out UInt32 size);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_message_queue_size(IntPtr c, out UInt32 size);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_avg_msg_age_in_queue(IntPtr c, out double age);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_msg_count(IntPtr c, out UInt64 size);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_cb_warn_time_threshold(IntPtr c, out UInt32 threshold);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_cb_warn_time_threshold(IntPtr c, UInt32 size);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_avg_cb_time(IntPtr c, out double time);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_cb_count(IntPtr c, out UInt64 size);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_bytes_read_count(IntPtr c, out UInt64 size);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_send_unchanged_fields(IntPtr c, out bool enabled);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_send_unchanged_fields(IntPtr c, bool enable);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_http_proxy(IntPtr c, IntPtr proxy_host, out bool was_set);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_http_proxy_with_password(IntPtr c, IntPtr proxy_host, IntPtr proxy_user, IntPtr proxy_password, out bool was_set);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_high_water_mark(IntPtr c, UInt32 high_water_mark);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_high_water_mark(IntPtr c, out UInt32 high_water_mark);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_clear_queue(IntPtr c);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_enable_Level2Feature(IntPtr c, out bool success);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_disable_Level2Feature(IntPtr c, out bool success);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_is_Level2Feature_enabled(IntPtr c, out bool is_active);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_enable_OptGreeksFeature(IntPtr c, out bool success);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_disable_OptGreeksFeature(IntPtr c, out bool success);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_is_OptGreeksFeature_enabled(IntPtr c, out bool is_active);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_get_next_tag(IntPtr c, int tag_after, IntPtr ignore, out int next);
        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Consumer_set_fdsrt_wrapper_label(IntPtr c, IntPtr wrapper_label);
        #endregion

        /// <summary>
        /// This is the native consumer handle. Every constructor throws when it is zero, so a
        /// constructed instance always holds a non-zero handle.
        /// </summary>
        internal IntPtr mImpl;
        /// <summary>
        /// disposed only ever becomes true for a non-default consumer. All public members except
        /// the ones that forward to FDF check it first.
        /// </summary>
        internal bool disposed;
        internal bool defaultConsumer;
        private static readonly object defaultConsumerLock = new object();
        internal static RTConsumer mDefaultConsumer = null;
        // <tag, subscription>
        private Hashtable subscriptions;
        /// <summary>
        /// The user-facing delegates are kept apart from the marshalled wrappers. They can be
        /// swapped at any time without registering anything new with the native side, because the
        /// wrappers read these fields on every call.
        /// </summary>
        private ControlMessageDelegate controlCb;
        private NotifyDelegate mNotifyDelegate;
        private NotifyDelegate mThreadCreateNotifyDelegate;
        private NotifyDelegate mThreadDestroyNotifyDelegate;
        /// <summary>
        /// These four fields keep the marshalled delegates alive for as long as the consumer
        /// exists. The native side holds only raw pointers from
        /// Marshal.GetFunctionPointerForDelegate, and such a pointer does not keep its delegate
        /// alive. If one of these were made a local, the garbage collector could reclaim the
        /// delegate, and the next native callback would jump into freed code.
        /// </summary>
        private ControlMessageDelegate_C controlCbWrapper;
        private NotifyDelegate_C notifyCb;
        private NotifyDelegate_C threadCreateCb;
        private NotifyDelegate_C threadDestroyCb;

        /// <summary>
        /// Holds the native consumer lock for the lifetime of a using block: it locks in the
        /// constructor and unlocks in Dispose. Unlock happens only through Dispose, so the guard
        /// must always sit in a using block, or the lock stays held. Every managed change to the
        /// subscriptions table and to controlCb goes through this guard, and the message and
        /// control callbacks run user code while it is held.
        /// </summary>
        internal class ConsumerLockGuard : IDisposable
        {
            private RTConsumer consumer;
            public ConsumerLockGuard(RTConsumer consumer)
            {
                this.consumer = consumer;
                ErrorCode err;
                RTConsumer.RT_Consumer_lock(consumer.mImpl, out err);
                // ignore return value
            }
            public void Dispose()
            {
                ErrorCode err;
                RTConsumer.RT_Consumer_unlock(consumer.mImpl, out err);
                // ignore return value
            }
        }

        /// <summary>
        /// Create a RTConsumer object.
        /// </summary>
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
            SetupCallbacks();
            SetWrapperLabel();
        }

        
        /// <summary>
        /// Create a RTConsumer object with config option.
        /// </summary>
        /// <param name="configPath">Path to config file or folder containing the config file</param>
        public RTConsumer(string configPath)
        {
            // A null path reaches native code as an empty string, never as a null pointer.
            IntPtr c = Marshal.StringToHGlobalAnsi(configPath ?? "");

            mImpl = RT_Consumer_new(c);
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTConsumer", "Failed to create new RTConsumer. Args: \"" + configPath + "\"");
            }
            disposed = false;
            defaultConsumer = false;
            subscriptions = new Hashtable();
            SetupCallbacks();
            SetWrapperLabel();
        }


        // this is a special contructor needed for creating the default consumer
        // from the way the virtual methods are implemented this should never be called from any other class
        private RTConsumer (IntPtr mImpl)
        {
            // The default consumer skips both the subscriptions table and SetupCallbacks. To make
            // up for this, SetConnectionCtrlCb, Disconnect, NotifyFunction, SetNotifyFunction,
            // Request and Cancel forward to FDF whenever defaultConsumer is set. A zero handle
            // throws before defaultConsumer is set.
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
            // This runs in every constructor, the default one included. If setting the label
            // fails, the exception is thrown after the label buffer has been freed.
            IntPtr label = Marshal.StringToHGlobalAnsi(RTVersion.EDFVersionLabel);
            try
            {
                if (!RT_Consumer_set_fdsrt_wrapper_label(mImpl, label))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetWrapperLabel", "Wrapper exception while setting wrapper label");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(label);
            }
        }

        /// <summary>
        /// Get a reference to the RTConsumer that is currently sending messages. If there
        /// is not currently a RTConsumer that is sending messages a new one will be created.
        /// This function should only be needed in special cases.
        /// </summary>
        /// <returns>The default RTConsumer</returns>
        public static RTConsumer GetDefault() // static
        {
            lock (defaultConsumerLock)
            {
                if (mDefaultConsumer == null)
                {
                    // Creation happens under a static lock, so concurrent first callers all share
                    // one wrapper. If the native default handle is zero, the private constructor
                    // throws and mDefaultConsumer stays null, so the next call tries again.
                    mDefaultConsumer = new RTConsumer(RT_Consumer_get_default());
                }
                return mDefaultConsumer;
            }
        }

        /// <summary>
        /// The dispose mehod for RTConsumer object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private void Dispose(bool disposing)
        {
            // The default consumer is never deleted and never marked disposed. Dispose on it does
            // nothing, and its members keep working afterwards. For any other consumer the native
            // handle is deleted at most once, and the disposed flag guards this.
            if (!disposed && !defaultConsumer)
            {
                // The finalizer also runs for an instance whose constructor threw because the
                // native handle was zero. That instance reaches this point with mImpl still zero,
                // so the delete is skipped.
                if (mImpl != IntPtr.Zero)
                {
                    RT_Consumer_delete(mImpl);
                }
                disposed = true;
            }
        }
        /// <summary>
        /// Finalizer for RTConsumer object
        /// </summary>
        ~RTConsumer()
        {
            // This runs only if Dispose was never called, because Dispose(true) suppresses
            // finalization. In that case the native consumer is deleted on the finalizer thread.
            if (!disposed && !defaultConsumer)
            {
                Dispose(false);
            }
        }
        
        
        
        private void ControlMessageWrapper (bool is_connected, IntPtr msg, IntPtr closure)
        {
            // A control message that arrives after Dispose returns here, before the lock guard
            // touches the deleted native handle.
            if (disposed) { return; }
            // The message is wrapped outside the lock, and only the user callback runs under it.
            // SetConnectionCtrlCb takes the same lock, so a callback sees either the old delegate
            // or the new one, never a swap halfway through.
            RTMessage m = new RTMessage(msg);
            using (new ConsumerLockGuard(this))
            {
                controlCb?.Invoke(is_connected, m);
            }
        }

        /// <summary>
        /// Set the control callback
        /// </summary>
        /// <param name="cb">function to be run on receiving a control message.</param>
        /// <returns>previously set callback</returns>
        public ControlMessageDelegate SetConnectionCtrlCb(ControlMessageDelegate cb)
        {
            if (defaultConsumer)
            {
                return FDF.SetConnectionCtrlCb(cb);
            }
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            // A null cb is allowed. Control messages are then still received but reach no user
            // code.
            using (new ConsumerLockGuard(this))
            {
                var old = controlCb;
                controlCb = cb;
                return old;
            }
        }


        /// <summary>
        /// Returns the connection string used to connect last
        /// or the connection (host:port@user@password) string.
        /// 
        /// NOTE: Properties "ConnectionInfo" was removed in Datafeed.NET 6.0.0
        /// </summary>
        public string ConnInfo
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                UInt32 sz;
                IntPtr value;
                if (!RT_Consumer_get_connection_info(mImpl, out sz, out value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ConnInfo.get", "Wrapper exception");
                }

                // sz is unsigned, so this is only a zero test. A zero size or a zero pointer gives
                // "" rather than null.
                if (sz <= 0 || value == IntPtr.Zero)
                {
                    return "";
                }
                // With an explicit length, exactly sz bytes are read, so the result does not
                // depend on a terminating NUL.
                string ret = Marshal.PtrToStringAnsi(value, (int)sz);

                return ret;
            }

            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                // Marshal.StringToHGlobalAnsi returns IntPtr.Zero for null, and the ?? "" keeps
                // that zero pointer out of native code. Every string argument in this class
                // follows the same rule, so a null argument reaches native code as an empty
                // string.
                IntPtr c_value = Marshal.StringToHGlobalAnsi(value ?? "");
                ErrorCode err;
                try
                {
                    // This two-level failure check is used throughout the class. A false return
                    // means the native wrapper call itself failed, and it is reported as
                    // ErrorCode.Unknown. A true return with err set carries the library's own
                    // error code. err is checked only after the finally block has freed the
                    // buffer.
                    if (!RT_Consumer_set_connection_info_str(mImpl, c_value, out err))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "SetConnInfo", "Wrapper exception for SetConnInfo: value: [excluded]");
                    }
                } finally
                {
                    Marshal.FreeHGlobal(c_value);
                }
                if (err != ErrorCode.NoError)
                {
                    throw new DatafeedException(err, "ConnInfo.set", "Failed to set conn info: value: [excluded]");
                }
            }
        }
        /// <summary>
        /// Store the OAuth connection information.
        /// 
        /// This method will set the hostport and accessToken connection
        /// information.
        /// </summary>
        /// <param name="hostPort">host name and port (host:port) to connect to</param>
        /// <param name="accessToken">access token to use to authenticate the connection</param>
        /// <exception cref="DatafeedException" />
        public void SetConnInfo(string hostPort, string accessToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr c_host_port = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr c_access_token = Marshal.StringToHGlobalAnsi(accessToken ?? "");

            ErrorCode err;
            try
            {
                if (!RT_Consumer_set_connection_info_oauth(mImpl, c_host_port, c_access_token, out err))
                {
                    // Credentials are shown as [excluded] in every message. When editing these
                    // messages, keep access tokens, passwords, keys and passcodes out of exception
                    // text.
                    throw new DatafeedException(ErrorCode.Unknown, "SetConnInfo", "Wrapper exception for SetConnInfo: hostPort: " + hostPort + " accessToken: [excluded]");
                }
            } finally
            {
                Marshal.FreeHGlobal(c_access_token);
                Marshal.FreeHGlobal(c_host_port);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetConnInfo", "Failed to set conn info: hostPort: " + hostPort + " accessToken [excluded]");
            }
        }

        /// <summary>
        /// Store the password connection information.
        /// 
        /// This method sets the hostPort, userSerial and password connection
        /// information. Note that password is deprecated and will be
        /// removed in DF 7.0.0.
        /// </summary>
        /// <param name="hostPort">host name and port (host:port) to connect to</param>
        /// <param name="userSerial">SSO user serial number to use to attempt connection</param>
        /// <param name="password">password to use to authenticate the SSO user</param>
        /// <exception cref="DatafeedException" />
        public void SetConnInfo(string hostPort, string userSerial, string password)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr c_host_port = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr c_user_serial = Marshal.StringToHGlobalAnsi(userSerial ?? "");
            IntPtr c_password = Marshal.StringToHGlobalAnsi(password ?? "");
            ErrorCode err;
            try
            {
            if (!RT_Consumer_set_connection_info_password(mImpl, c_host_port, c_user_serial, c_password, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "SetConnInfo", "Wrapper exception for SetConnInfo: hostPort: " + hostPort + " userSerial: " + userSerial + " password: [excluded]");
            }
            } finally
            {
                Marshal.FreeHGlobal(c_password);
                Marshal.FreeHGlobal(c_user_serial);
                Marshal.FreeHGlobal(c_host_port);
            }
            if (err != ErrorCode.NoError)
            {
                // Unlike the wrapper-failure message above, this one leaves out the password field
                // entirely.
                throw new DatafeedException(err, "SetConnInfo", "Failed to set conn info: hostPort: " + hostPort + " userSerial: " + userSerial);
            }
        }

        /// <summary>
        /// Store the full One-Time-Password connection information.
        ///
        /// This method will set the hostPort, userSerial, key, counter, and otpAppId
        /// connection information.
        /// </summary>
        /// <param name="hostPort">host name and port (host:port) to connect to</param>
        /// <param name="userSerial">SSO user serial number to use to attempt connection</param>
        /// <param name="deviceId">OTP right generated Device ID</param>
        /// <param name="key">OTP key to use to authenticate the OTP connection</param>
        /// <param name="counter">looked up uses the provided key (must be NUL terminated)</param>
        /// <param name="path">the path for working token file</param>
        /// <param name="forceInput">force EDF to input an OTP user key and counter</param>
        /// <param name="machineAccount">0 is managed user. 1 is machine account user</param>
        /// <exception cref="DatafeedException" />
        public void SetConnInfo(string hostPort, string userSerial, string deviceId, string key, string counter, string path, bool forceInput = false, bool machineAccount = true)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr c_host_port = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr c_user_serial = Marshal.StringToHGlobalAnsi(userSerial ?? "");
            IntPtr c_deviceId = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            IntPtr c_key = Marshal.StringToHGlobalAnsi(key ?? "");
            IntPtr c_counter = Marshal.StringToHGlobalAnsi(counter ?? "");
            IntPtr c_path = Marshal.StringToHGlobalAnsi(path ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Consumer_set_connection_info_all_args(mImpl, c_host_port, c_user_serial, c_deviceId, c_key, c_counter, c_path, forceInput, machineAccount, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetConnInfo", "Wrapper exception for SetConnInfo: hostPort: " + hostPort + " userSerial: " + userSerial + " deviceId: " + deviceId + " " +
                        String.Format("key: [excluded] counter: {0} path: {1} forceInput: {2} machineAccount: {3}", counter, path, forceInput, machineAccount));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(c_host_port);
                Marshal.FreeHGlobal(c_user_serial);
                Marshal.FreeHGlobal(c_deviceId);
                Marshal.FreeHGlobal(c_key);
                Marshal.FreeHGlobal(c_counter);
                Marshal.FreeHGlobal(c_path);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetConnInfo", "Failed to set conn info: hostPort: hostPort: " + hostPort + " userSerial: " + userSerial + " deviceId: " + deviceId + " " +
                    String.Format("key: [excluded] counter: {0} path: {1} forceInput: {2} machineAccount: {3}", counter, path, forceInput, machineAccount));
            }
        }

        /// <summary>
        /// Generate a connection string (in the format: "[username][:pwd][@host][:port]") from the given information.
        /// </summary>
        /// <param name="userName">Username used for connection</param>
        /// <param name="pwd">Password used for connection</param>
        /// <param name="hostPort">Host and port used for connection, in the format (host[:port])</param>
        /// <returns>Generated connection string from the given information(in the format: [username][:pwd][@host][:port])</returns>
        public static string MakeConnInfo(string userName, string pwd, string hostPort)
        {
            // -1 turns off the port part, so hostPort is appended unchanged after '@'. For
            // example, ("user", "pw", "host:9000") gives "user:pw@host:9000".
            return MakeConnInfo(userName, pwd, hostPort, -1);
        }

        /// <summary>
        /// Generate a connection string (in the format: "username[:pwd][@host][:port]") from the given information.
        /// </summary>
        /// <param name="userName">Username used for connection</param>
        /// <param name="pwd">Password used for connection</param>
        /// <param name="host">Hostname used for connection</param>
        /// <param name="port">Host port number used for connection</param>
        /// <returns>Generated connection string from the given information(in the format: [username][:pwd][@host][:port])</returns>
        public static string MakeConnInfo(string userName, string pwd, string host, int port)
        {
            // Without a user name there is no connection string at all, even when a password and
            // host are given. For example, ("", "pw", "host", 80) gives "".
            if (string.IsNullOrEmpty(userName))
            {
                return "";
            }

            var str = new StringBuilder(userName);
            if (!string.IsNullOrEmpty(pwd))
            {
                str.Append(":" + pwd);
            }
            if (!string.IsNullOrEmpty(host))
            {
                str.Append("@" + host);
            }
            // Any port from 0 upward is appended, with or without a host. For example, ("user",
            // null, "host", 8080) gives "user@host:8080", and ("user", null, null, 8080) gives
            // "user:8080".
            if (port > -1)
            {
                str.Append(string.Format(":{0}", port));
            }
            return str.ToString();
        }

        /// <summary>
        /// Set the OTP app_id. This is needed to perform OTP authentication
        /// </summary>
        /// <param name="appId">App_id to use in OTP communication</param>
        /// <exception cref="DatafeedException" />
        public void SetOtpAppId(string appId)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr c_app_id = Marshal.StringToHGlobalAnsi(appId ?? "");
            ErrorCode err;

            try
            {
                if (!RT_Consumer_set_otp_app_id(mImpl, c_app_id, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetOtpAppId", "The wrapper encountered an error, appId: " + appId);
                }
            } finally
            {
                Marshal.FreeHGlobal(c_app_id);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetOtpAppId", "Failed to set Otp App Id: appId: " + appId);
            }
        }

        /// <summary>
        /// Set the OTP device_id. This is needed to perform OTP authentication
        /// </summary>
        /// <param name="deviceId">Object Token Value</param>
        /// <exception cref="DatafeedException" />
        public void SetOtpDeviceId(string deviceId)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr c_device_id = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            ErrorCode err;

            try
            {
                if (!RT_Consumer_set_otp_device_id(mImpl, c_device_id, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetOtpDeviceId", "The wrapper encountered an error, deviceId: " + deviceId);
                }
            } finally
            {
                Marshal.FreeHGlobal(c_device_id);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "SetOtpDeviceId", "Failed to set Otp Device Id, deviceId: " + deviceId);
            }
        }

        /// <summary>
        /// Request that EDF request a passcode to be sent to the user
        /// </summary>
        /// <param name="user">The user for which to request the passcode</param>
        /// <param name="serial">The serial which is associated with the user</param>
        /// <exception cref="DatafeedException" />
        public void RequestPasscode(string user, string serial)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr c_user = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr c_serial = Marshal.StringToHGlobalAnsi(serial ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Consumer_request_passcode(mImpl, c_user, c_serial, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "RequestPasscode", "The wrapper encountered an error, user: " + user + " serial: " + serial);
                }

            }
            finally
            {
                Marshal.FreeHGlobal(c_serial);
                Marshal.FreeHGlobal(c_user);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "RequestPasscode", "Failed to request passcode, user: " + user + " serial: " + serial);
            }
        }

        /// <summary>
        /// Get the KeyCounter from the information given. EDF will first established
        /// a temporary (unauthenticated) connection in order to retrieve the KeyCounter.
        /// This temporary connection will be closed when the function returns.
        /// </summary>
        /// <param name="user">User to retrieve KeyCounter")</param>
        /// <param name="serial">Serial to retrieve KeyCounter")</param>
        /// <param name="passcode">Passcode previously sent to serial to retrieve KeyCounter")</param>
        /// <returns>KeyCounter retrieved from the given information</returns>
        /// <exception cref="DatafeedException" />
        public KeyCounter GetKeyAndCounter(string user, string serial, string passcode)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr c_user = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr c_serial = Marshal.StringToHGlobalAnsi(serial ?? "");
            IntPtr c_passcode = Marshal.StringToHGlobalAnsi(passcode ?? "");
            ErrorCode err;
            KeyCounter key_count = new KeyCounter();
            try
            {
                // The native call fills the KeyCounter's own handle in place. The object is
                // returned only when err is NoError.
                if (!RT_Consumer_get_key_and_counter(mImpl, c_user, c_serial, c_passcode, key_count.mImpl, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "GetKeyAndCounter", "The wrapper encountered an error, user: " + user + " serial: " + serial + " passcode: [excluded]");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(c_user);
                Marshal.FreeHGlobal(c_serial);
                Marshal.FreeHGlobal(c_passcode);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "GetKeyAndCounter", "Failed to get KeyCounter, user: " + user + " serial: " + serial + " passcode: [excluded]");
            }
            return key_count;
        }


        /// <summary>
        /// Establish connection to the Datafeed server as specified by the
        /// stream_name configuration.
        /// </summary>
        /// <exception cref="DatafeedException" />
        public void Connect()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            // The version is printed on every connect attempt, before the native call, so it
            // appears even when the connect fails.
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
        /// <summary>
        /// Perform the same operation as RTConsumer::Connect, but perform the required actions as a background process.
        /// Calls to the consumer methods may return EDF_NOCONN until the connection is established.
        /// RTConsumer::Lock can be called to wait for the connection and getting EDF_NOCONN is an indication
        ///  that the connection is still established.
        /// </summary>
        /// <exception cref="DatafeedException" />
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
        /// Establish connection to the Datafeed server as specified by the
        /// stream_name configuration.
        /// </summary>
        /// <param name="async">If true, perform the same operation as RTConsumer::Connect, but perform the required actions as a background process.
        ///Calls to the consumer methods may return EDF_NOCONN until the connection is established.
        ///RTConsumer::Lock can be called to wait for the connection and getting EDF_NOCONN is an indication
        /// that the connection is still established. </param>
        /// <param name="version">The application version to use. If null, use the version number supplied by the underlying EDF otherwise the string supplied is used as the version.</param>
        /// <param name="platform">The application platform to use. If null, use the platform supplied by the underlying EDF otherwise the string supplied is used as the platform.</param>
        /// <exception cref="DatafeedException" />
        public void Connect(bool async, string version, string platform)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            RTVersion.PrintVersion();
            // A null version or platform reaches native code as an empty string, not as a null
            // pointer.
            System.IntPtr c_version = Marshal.StringToHGlobalAnsi(version ?? "");
            System.IntPtr c_platform = Marshal.StringToHGlobalAnsi(platform ?? "");
            ErrorCode err;
            try
            {
            if (!RT_Consumer_connect_version(mImpl, async, c_version, c_platform, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Connect", String.Format("The wrapper encountered an error, async: {0} version: {1} platform: {2}", async, version, platform));
            }
            } finally
            {
                Marshal.FreeHGlobal(c_platform);
                Marshal.FreeHGlobal(c_version);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Connect", String.Format("Failed to connect, async: {0} version: {1} platform: {2}", async, version, platform));
            }
        }


        /// <summary>
        /// Establish connection to the Datafeed server as specified through
        /// the cyvelia stream_name (.efg) config file. Will use EDF.cfg located
        /// in the same install folder as the currently executing module
        /// </summary>
        /// <exception cref="DatafeedException" />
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
        /// Establish connection to the Datafeed server as specified through
        /// the cyvelia stream_name (.efg) config file and specify a specific login
        /// credentials to use for the workstation connection. the log will be in the web-app.log.
        /// </summary>
        /// <param name="user">user to use for workstation connection</param>
        /// <exception cref="DatafeedException" />
        public void ConnectToWorkstation(string user)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr c_user = Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Consumer_workstation_connect_username(mImpl, c_user, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ConnectToWorkstation", "The wrapper encountered an error, user: " + user);
                }

            }
            finally
            {
                Marshal.FreeHGlobal(c_user);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "ConnectToWorkstation", "Failed to connect to workstation, user: " + user);
            }
        }


        /// <summary>
        /// Perform the same operation as RTConsumer::ConnectToWorkstation, but the initial workstation
        /// connection will be performed via a background thread. Calls may return EDF_NOCONN until the
        /// connection is established.
        /// </summary>
        /// <exception cref="DatafeedException" />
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
        /// Perform the same operation as RTConsumer::ConnectToWorkstation, but the initial workstation
        /// connection will be performed via a background thread. Calls may return EDF_NOCONN until the
        /// connection is established. Specify a specific login
        /// credentials to use for the workstation connection. the log will be in the web-app.log.
        /// </summary>
        /// <param name="user">user to use for workstation connection</param>
        /// <exception cref="DatafeedException" />
        public void ConnectToWorkstationAsync(string user)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr c_user = Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode err;
            try
            {
                if (!RT_Consumer_workstation_connect_async_username(mImpl, c_user, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "ConnectToWorkstationAsync", "The wrapper encountered an error, user: " + user);
                }

            }
            finally
            {
                Marshal.FreeHGlobal(c_user);
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "ConnectToWorkstationAsync", "Failed to connect to workstation, user: " + user);
            }
        }

        /// <summary>
        /// Disconnect all The Datafeed connections. Note that all active subscriptions will
        /// be canceled.
        /// 
        /// NOTE: This function may return service_down if one or more subscriptions
        /// could not be canceled. This is a change from prior versions where only
        /// noerror was returned. The application may wish to call edf::create() to
        /// create a new consumer and reestablish all subscriptions after the disconnect.
        /// </summary>
        /// <returns>WARNING ErroCode.ServiceDown: if one or more active request could not be canceled. If this
        ///  value is returned the hanging requests will remain queued until RTConsumer::destroy()
        ///  is called.</returns>
        /// <exception cref="DatafeedException" />
        public ErrorCode Disconnect()
        {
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
            // The managed table is cleared only on NoError. On ServiceDown the entries stay, so
            // late updates for requests that could not be canceled still reach their handlers.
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
        /// Disconnect all The Datafeed connections. Note that all active subscriptions will
        /// be canceled.
        /// 
        /// NOTE: This function may return service_down if one or more subscriptions
        /// could not be canceled. This is a change from prior versions where only
        /// noerror was returned. The application may wish to call edf::create() to
        /// create a new consumer and reestablish all subscriptions after the disconnect.
        /// </summary>
        /// <param name="keepRegistrations">(if true) keep all outstanding registration
        ///           requests so that a new RTConsumer::Connect() will reestablish the
        ///           registration after the connection has been established. Default False</param>
        /// <returns>WARNING ErroCode.ServiceDown: if one or more active request could not be canceled. If this
        ///  value is returned the hanging requests will remain queued until RTConsumer::destroy()
        ///  is called.</returns>
        /// <exception cref="DatafeedException" />
        public ErrorCode Disconnect(bool keepRegistrations)
        {
            // When false, this takes the plain Disconnect path, which clears the table on success.
            // Past this point keepRegistrations is always true, so the table is left intact and
            // kept registrations still route to their subscriptions after a reconnect.
            if (!keepRegistrations)
            {
                return Disconnect();
            }
            // Because of the early return above, the default consumer reaches FDF here only with
            // keepRegistrations set to true.
            if (defaultConsumer)
            {
                return FDF.Disconnect(keepRegistrations);
            }
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            ErrorCode err;
            if (!RT_Consumer_disconnect_keep_registration(mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Disconnect", String.Format("The wrapper encountered an error, keepRegistrations: {0}", keepRegistrations));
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
        /// Test to see if there is an established connection to The Datafeed.
        /// </summary>
        /// <returns>True if connected, otherwise False</returns>
        /// <exception cref="DatafeedException"/>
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
                // A failed native call throws rather than reporting false, so a false result
                // always means the native side answered "not connected".
                return connected;
            }
        }
        /// <summary>
        /// Get the connected host
        /// </summary>
        /// <returns>The host that EDF is currently connected to</returns>
        /// <exception cref="DatafeedException"/>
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
                // A zero pointer gives an empty string. Otherwise the text is read up to its first
                // NUL.
                if (host == IntPtr.Zero)
                {
                    return "";
                }
                string ret = Marshal.PtrToStringAnsi(host);
                return ret;
            }
        }

        /// <summary>
        /// The object level notify callback
        /// 
        /// NOTE: This callback is not the same as a RTRequest's notify callback.
        /// This callback will be invoked any time a message is received by the
        /// Datafeed library.
        /// </summary>
        [Obsolete("This callback has potential deadlocking issues if consumer methods are called in the callback")]
        public NotifyDelegate NotifyFunction
        {
            get
            {
                if(defaultConsumer)
                {
                    return FDF.NotifyFunction;
                }
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                return mNotifyDelegate;
            }
            set
            {
                if(defaultConsumer)
                {
                    FDF.NotifyFunction = value;
                } else
                {
                    if (disposed)
                    {
                        throw new ObjectDisposedException("RTConsumer");
                    }
                    // Only the managed delegate changes; the native side keeps calling
                    // NotifyWrapper. A null value silences notifications.
                    mNotifyDelegate = value;
                }

            }
        }

        /// <summary>
        /// Set the notify, thread create and thread destroy callbacks.
        /// </summary>
        /// <returns>previously set notify callback</returns>
        [Obsolete("These callbacks have potential deadlocking issues if consumer methods are called from the callbacks")]
        public NotifyDelegate SetNotifyFunction (NotifyDelegate notifyFunction, NotifyDelegate threadCreateFunction, NotifyDelegate threadDestroyFunction)
        {
            if (defaultConsumer)
            {
                return FDF.SetNotifyFunction(notifyFunction, threadCreateFunction, threadDestroyFunction);
            }
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            var old = mNotifyDelegate;
            mNotifyDelegate = notifyFunction;
            mThreadCreateNotifyDelegate = threadCreateFunction;
            mThreadDestroyNotifyDelegate = threadDestroyFunction;

            // Only the previous notify delegate is returned. The previous thread-create and
            // thread-destroy delegates are replaced without being handed back.
            return old;

        }

        /// <summary>
        /// Create a mswin dispatch message window.
        /// 
        /// NOTE: If using a mswin dispatch window to dispatch messages this function must be called to create the
        /// dispatch window. This function must be called in the same thread that will be calling the Dispatch function.
        /// </summary>
        /// <exception cref="DatafeedException" />
        public void CreateMswinDispatchWindow()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            ErrorCode err;
            if (!RT_Consumer_create_mswin_dispatch_window(mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "CreateMswinDispatchWindow", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "CreateMswinDispatchWindow", "Failed to create mswin dispatch window");
            }
        }
        /// <summary>
        /// Destroy a mswin dispatch message window.
        /// 
        /// NOTE: This function must be called to destroy a mswin dispatch window before a consumer created in a different
        /// thread can create a new mswin dispatch window. This function must be called in the same thread that the dispatch
        /// window was created in.
        /// </summary>
        /// <exception cref="DatafeedException" />
        public void DestroyMswinDispatchWindow()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            ErrorCode err;
            if (!RT_Consumer_destroy_mswin_dispatch_window(mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "DestroyMswinDispatchWindow", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "DestroyMswinDispatchWindow", "Failed to destroy mswin dispatch window");
            }
        }
        /// <summary>
        /// Dispatch all pending messages.
        /// 
        /// Dispatch all messages that have been queued for this consumer. This function blocks until all queued
        /// data has been processed.
        /// </summary>
        /// <exception cref="DatafeedException" />
        public void Dispatch()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            ErrorCode err;
            if (!RT_Consumer_dispatch(mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Dispatch", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Dispatch", "Failed to dispatch");
            }
        }

        /// <summary>
        /// Dispatch any pending messages for a given length of time.
        /// </summary>
        /// <param name="millisecondsTimeout">Number of milliseconds to wait for message dispatching</param>
        /// <exception cref="DatafeedException" />
        public void Dispatch(int millisecondsTimeout)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            ErrorCode err;
            // The timeout is passed through unchanged. Any range rule for it belongs to the native
            // side.
            if (!RT_Consumer_dispatch_with_timeout(mImpl, millisecondsTimeout, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Dispatch", String.Format("The wrapper encountered an error, millisecondsTimout: {0}", millisecondsTimeout));
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Dispatch", String.Format("Failed to dispatch, millisecondsTimeout: {0}", millisecondsTimeout));
            }
        }

        /// <summary>
        /// This is the native message callback for every subscription of this consumer. It takes
        /// the same lock that Request, Cancel and Disconnect hold while they add, remove or clear
        /// table entries, so those steps are serialized with message delivery.
        /// </summary>
        private void OnMessageWrapper(int tag, IntPtr msg, IntPtr rec, IntPtr closure)
        {
            using (new ConsumerLockGuard(this))
            {
                // A tag with no entry is logged at debug level and its message is dropped. This
                // happens when the subscription was already removed by a successful Cancel or
                // cleared by Disconnect but updates for it were still queued. The message and
                // record are wrapped only after the tag is found.
                if (!subscriptions.ContainsKey(tag))
                {
                    RTLogger.Log(LogLevel.Debug, string.Format("Message received for tag {0} which has no associated subscription. Tag count: {1}\n", tag, subscriptions.Keys.Count));
                    return;
                }
                RTMessage m = new RTMessage(msg);
                RTRecord r = new RTRecord(rec);
                ((RTSubscription)subscriptions[tag]).MessageHandler(m, r);
            }
        }

        /// <summary>
        /// Make a request for information from The Datafeed.
        /// </summary>
        /// <param name="req">object for request to be made</param>
        /// <param name="callback">function to be called with each update for this subscription</param>
        /// <returns>The subscription object, the reference should be retained to allow Unsubscribing etc. later.\
        /// Reference <see cref="RTSubscription"/> for functions.</returns>
        /// <exception cref="DatafeedException" />
        public RTSubscription Request(RTRequest req, OnMessageDelegate callback)
        {
            // For the default consumer the whole call goes to FDF. This instance has no
            // subscriptions table and never registered OnMessageWrapper.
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
                // This is thrown as a DatafeedException with Inval that wraps an
                // ArgumentNullException, so callers that catch only DatafeedException still see
                // it.
                throw new DatafeedException(ErrorCode.Inval, "Request", "req cannot be null", new ArgumentNullException("req"));
            }
            if (req.disposed)
            {
                throw new ObjectDisposedException("RTRequest");
            }

            RTSubscription tmp = new RTSubscription(req, this, callback);

            // onMsg is created at most once, under the lock. Every later request reuses the same
            // delegate, so there is only one function pointer to keep alive.
            using (new ConsumerLockGuard(this))
            {
                if (onMsg == null)
                {
                    onMsg = OnMessageWrapper;
                }
            }
            IntPtr cb = Marshal.GetFunctionPointerForDelegate(onMsg);
            int tag;
            ErrorCode err;
            // The native request is made under the lock, so a message for the new tag waits in
            // OnMessageWrapper until the entry has been added.
            using (new ConsumerLockGuard(this))
            {
                // The closure is always IntPtr.Zero. The shared onMsg wrapper tells subscriptions
                // apart only by the tag that the native side reports.
                if (!RT_Consumer_request(mImpl, req.mImpl, cb, IntPtr.Zero, out tag, out err))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Request", String.Format("The wrapper encountered an error, req: {0} callback: {1}", req, callback));
                }
                // The tag is set before the entry becomes visible in the table, so OnMessageWrapper
                // never sees a subscription without its tag.
                tmp.Tag = tag;
                // The entry is added when err is NoError, NoServ or NoConn. In the last two cases
                // the native side has queued the request, and updates that arrive later for this
                // tag must find their subscription here. A request that failed outright is not
                // added. Hashtable.Add throws if the tag is already a key.
                if (err == ErrorCode.NoError || err == ErrorCode.NoServ || err == ErrorCode.NoConn)
                {
                    subscriptions.Add(tag, tmp);
                }
            }
            // NoServ and NoConn are only logged as warnings, and the caller still receives a
            // subscription object it can cancel later. Any other non-zero code throws.
            if (err == ErrorCode.NoServ)
            {
                RTLogger.Log(LogLevel.Warning, String.Format("Unknown service, request queued, req: {0} callback: {1}", req, callback));
            }
            else if (err == ErrorCode.NoConn)
            {
                RTLogger.Log(LogLevel.Warning, String.Format("Not connected, request queued, req: {0} callback: {1}", req, callback));
            }
            else if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Request", String.Format("Failed to make request, req: {0} callback: {1}", req, callback));
            }

            return tmp;
        }
        /// <summary>
        /// Update the callback function for a current request.
        /// 
        /// This function may be called any time after the request was created.
        /// </summary>
        /// <param name="sub">request to update</param>
        /// <param name="callback">callback function to replace original callback</param>
        /// <exception cref="DatafeedException" />
        public void UpdateCallback (RTSubscription sub, OnMessageDelegate callback)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "UpdateCallback", "sub cannot be null", new ArgumentNullException("sub"));
            }
            // This overload checks only for null. Everything else happens in
            // RTSubscription.UpdateCallback.
            sub.UpdateCallback(callback);
        }

        /// <summary>
        /// Cancel a request.
        /// Note that any updates queued are also canceled.
        /// Once a subscription has been canceled updates should no longer be
        /// received for this request.
        /// </summary>
        /// <param name="sub">request to cancel</param>
        /// <exception cref="DatafeedException" />
        public void Cancel (RTSubscription sub)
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
            // Tags come from this consumer's native handle and key this consumer's table. A
            // subscription created by another consumer is therefore refused before its tag reaches
            // native code.
            if (sub.consumer != this)
            {
                throw new DatafeedException(ErrorCode.Inval, "Cancel", "Unable to cancel sub which belongs to a different consumer. Make sure Cancel is being called on the consumer that created the subscription");
            }
            ErrorCode err;
            if (!RT_Consumer_cancel(mImpl, sub.Tag, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Cancel", String.Format("The wrapper encountered an error, sub: {0}", sub));
            }
            // Only a successful cancel marks the subscription as unsubscribed and drops its entry.
            // On failure both stay as they were, and the error is thrown below. Any updates still
            // queued for a removed tag are dropped by OnMessageWrapper.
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
                throw new DatafeedException(err, "Cancel", String.Format("Error while canceling subscription: {0}", sub));
            }
        }

        /// <summary>
        /// Lock a consumer.
        /// 
        /// Lock the consumer so that no other access will be made to the consumer.
        /// This is useful if a set of updates need to be retrieved and processed
        /// as a group without other requests or messages being processed.
        /// 
        /// NOTE: If this function is used Unlock must also be called for every call
        /// in order to allow the consumer to continue processing requests.
        /// </summary>
        /// <exception cref="DatafeedException" />
        public void Lock()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            ErrorCode err;
            // This is the same native lock that ConsumerLockGuard takes around callbacks and table
            // updates. The wrapper's own guarded steps contend with a caller holding it, so every
            // Lock needs its matching Unlock.
            if (!RT_Consumer_lock(mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Lock", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Lock", "Failed to lock");
            }
        }
        /// <summary>
        /// Unlock a consumer.
        /// 
        /// This call un-locks the consumer. This call must be called once for every call to Lock
        /// in order to allow other callers to perform access to the consumer.
        /// </summary>
        /// <exception cref="DatafeedException" />
        public void Unlock()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            ErrorCode err;
            if (!RT_Consumer_unlock(mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Unlock", "The wrapper encountered an error");
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Unlock", "Failed to unlock");
            }
        }

        /// <summary>
        /// Obtain the last record update for a request.
        /// </summary>
        /// <param name="sub">subscription to fetch update from. The subscription is
        /// obtained from the C# RTRequest::RTSubscribe function.</param>
        /// <returns>RTRecord. The object level Get* methods can then be used to
        /// obtain the updates for this call.</returns>
        /// <exception cref="DatafeedException" />
        public RTRecord GetRecord (RTSubscription sub)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "GetRecord", "sub cannot be null", new ArgumentNullException("sub"));
            }
            RTRecord rec = new RTRecord();
            ErrorCode err;
            // The native side writes into rec's handle in place.
            if (!RT_Consumer_get_record(mImpl, sub.Tag, rec.mImpl, out err))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetRecord", String.Format("The wrapper encountered an error, sub: {0}", sub));
            }
            // NotFound means the first update for this subscription has not arrived yet. It is
            // reported with the subscription key so the caller can tell which request is still
            // waiting.
            if (err == ErrorCode.NotFound)
            {
                rec = new RTRecord();
                throw new DatafeedException(ErrorCode.NotFound, "GetRecord", String.Format("The Record for {0} has not arrived. sub: {1}", sub.Key, sub));
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "GetRecord", "Failed to fetch record");
            }

            return rec;
        }

        /// <summary>
        /// Get the list of fields available for the messages.
        /// 
        /// The services are the field names used to identify data from one
        /// update to the next. It is likely these service names can also be
        /// used as views for database access.
        /// </summary>
        /// <returns>list of string fields</returns>
        /// <exception cref="DatafeedException" />
        public List<string> Services
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                // The native call fills this empty message. Size is the number of entries it
                // holds.
                RTMessage msg = new RTMessage();
                List<string> ret = new List<string>();
                try
                {
                    UInt32 Size;
                    if (!RT_Consumer_get_services(mImpl, msg.mImpl, out Size))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "Services.get", "The wrapper encountered an error");
                    }
                // Size is used only when the message handle is non-zero. Each index from 0 to Size
                // - 1 becomes one string, and the message is disposed in finally after its values
                // have been read.
                if (msg.mImpl != IntPtr.Zero)
                {
                    for (UInt32 i = 0; i < Size; ++i)
                    {
                        ret.Add(msg.GetByIndex((int)i).Value);
                    }
                }
                }
                finally
                {
                    msg.Dispose();
                }

                return ret;
            }
        }

        /// <summary>
        /// The size of the message queue.
        /// </summary>
        /// <exception cref="DatafeedException" />
        public ulong MessageQueueSize
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                UInt32 Size;
                if (!RT_Consumer_message_queue_size(mImpl, out Size))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "MessageQueueSize.get", "The wrapper encountered an error");
                }

                // The native count is 32-bit and widens to ulong here, so the value never exceeds
                // uint.MaxValue.
                return Size;
            }
        }
        /// <summary>
        /// Get the average message age in the queue.
        /// </summary>
        /// <exception cref="DatafeedException"/>
        public double AverageMessageAge
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                double Size;
                if (!RT_Consumer_avg_msg_age_in_queue(mImpl, out Size))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "AverageMessageAge.get", "The wrapper encountered an error");
                }
                return Size;
            }
        }
        /// <summary>
        /// Get the number of messages dispatched
        /// </summary>
        /// <exception cref="DatafeedException"/>
        public ulong MessagesDispatched
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                UInt64 Size;
                if (!RT_Consumer_msg_count(mImpl, out Size))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "MessagesDispatched.get", "The wrapper encountered an error");
                }
                return Size;
            }
        }

        /// <summary>
        /// Get the time (in seconds) threshold for which callbacks that exceed this threshold
        /// will invoke warning handler.
        /// </summary>
        public uint CallbackWarnTimeThreshold
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                UInt32 threshold;
                if (!RT_Consumer_get_cb_warn_time_threshold(mImpl, out threshold))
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
                    throw new DatafeedException(ErrorCode.Unknown, "UserHandlerTimeThreshold.set", String.Format("The wrapper encountered an error, value: {0}", value));
                }
            }
        }
        /// <summary>
        /// Get the average user handler time.
        /// </summary>
        public double AverageUserHandlerTime
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                double time;
                if (!RT_Consumer_avg_cb_time(mImpl, out time))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "AverageUserHandlerTime.get", "The wrapper encountered an error");
                }

                return time;
            }
        }
        /// <summary>
        /// Get the user handler call count.
        /// </summary>
        public ulong UserHandlerCallCount
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                UInt64 size;
                if (!RT_Consumer_cb_count(mImpl, out size))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "UserHandlerCallCount.get", "The wrapper encountered an error");
                }

                return size;
            }
        }

        /// <summary>
        /// Returns the number of bytes read from the server.
        /// </summary>
        /// <exception cref="DatafeedException" />
        public ulong BytesReadCount
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                UInt64 size;
                if (!RT_Consumer_get_bytes_read_count(mImpl, out size))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "BytesReadCount.get", "The wrapper encountered an error");
                }

                return size;
            }
        }

        /// <summary>
        /// Gets or sets whether or not unchanged field values should be
        /// received with updates <see cref="DatafeedException"/>
        /// </summary>
        public bool SendUnchangedFields
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                bool enabled;
                if (!RT_Consumer_get_send_unchanged_fields(mImpl, out enabled))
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
                    throw new DatafeedException(ErrorCode.Unknown, "SendUnchangedField.set", "The wrapper encountered an error, value: "+ value);
                }
            }
        }
        /// <summary>
        /// This function sets the HTTP proxy to be used for future EDF connections.
        /// </summary>
        /// <param name="proxyHost">proxy url or server name to use to attempt the connection</param>
        /// <returns>True if the value has been successfully set, otherwise False</returns>
        public bool SetHttpProxy (string proxyHost)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr c_proxy = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            bool ret;
            try
            {
            // Only a failed native call throws. A false was_set from the native side is returned
            // to the caller as is.
            if (!RT_Consumer_set_http_proxy(mImpl, c_proxy, out ret))
            {
                throw new DatafeedException(ErrorCode.Unknown, "SetHttpProxy", "The wrapper encountered an error, proxy_host: " + proxyHost);
            }
            } finally
            {
                Marshal.FreeHGlobal(c_proxy);
            }

            return ret;
        }
        /// <summary>
        /// This function sets the HTTP proxy to be used for future EDF connections types that
        /// require a proxy username and password to connect.
        /// </summary>
        /// <param name="proxyHost">proxy url or server name to use to attempt the connection e.g. http://proxyAddress:port</param>
        /// <param name="proxyUser">proxy url or server name requires username and password</param>
        /// <param name="proxyPassword">proxy url or server name requires username and password</param>
        /// <returns>True if the value has been successfully set, otherwise False</returns>
        public bool SetHttpProxy(string proxyHost, string proxyUser, string proxyPassword)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            IntPtr c_host = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            IntPtr c_user = Marshal.StringToHGlobalAnsi(proxyUser ?? "");
            IntPtr c_password = Marshal.StringToHGlobalAnsi(proxyPassword ?? "");
            bool ret;
            try
            {
                if (!RT_Consumer_set_http_proxy_with_password(mImpl, c_host, c_user, c_password, out ret))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "SetHttpProxy", "The wrapper encountered an error, proxy_host: " + proxyHost + ", proxy_user: " + proxyUser);
                }

            }
            finally
            {
                Marshal.FreeHGlobal(c_password);
                Marshal.FreeHGlobal(c_user);
                Marshal.FreeHGlobal(c_host);
            }

            return ret;
        }
        /// <summary>
        /// Set the high_water_mark values.
        /// 
        /// The high_water_mark controls the high water mark value for the EDF.
        /// </summary>
        public uint HighWaterMark
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                UInt32 high_water_mark;
                if (!RT_Consumer_get_high_water_mark(mImpl, out high_water_mark))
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
                if (!RT_Consumer_set_high_water_mark(mImpl, value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "HighWaterMark.set", String.Format("The wrapper encountered an error, value: {0}", value));
                }
            }
        }

        /// <summary>
        /// Clear the queue. Any pending updates will be lost.
        /// </summary>
        /// <exception cref="DatafeedException" />
        public void ClearQueue()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            if (!RT_Consumer_clear_queue(mImpl))
            {
                throw new DatafeedException(ErrorCode.Unknown, "ClearQueue", "The wrapper encountered an error");
            }
        }

        /// <summary>
        /// Gets or sets whether or not Datafeed.NET is directed to retrieve Level2 data.<br/>
        /// True means Datafeed.NET is already receiving Level2 data or has enabled the feature.<br/>
        /// False it is not receiving Level2 data and is either unable to or has chosen not to request it.
        /// </summary>
        public bool Level2Enabled
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                bool is_active;
                if (!RT_Consumer_is_Level2Feature_enabled(mImpl, out is_active))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Level2Enabled.get", "The wrapper encountered an error");
                }
                return is_active;
            }
            set
            {
                // The setter drops the success flag returned by the native call. Read
                // Level2Enabled back to learn whether the feature is active. The disposed check
                // happens inside the private helpers.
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
        private bool EnableLevel2Feature()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            bool success;
            if (!RT_Consumer_enable_Level2Feature(mImpl, out success))
            {
                throw new DatafeedException(ErrorCode.Unknown, "EnableLevel2Feature", "The wrapper encountered an error");
            }
            return success;
        }
        private bool DisableLevel2Feature()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            bool success;
            if (!RT_Consumer_disable_Level2Feature(mImpl, out success))
            {
                throw new DatafeedException(ErrorCode.Unknown, "DisableLevel2Feature", "The wrapper encountered an error");
            }
            return success;
        }

        /// <summary>
        /// Gets or sets whether or not you are entitled to CW Option Greeks<br/>
        /// True means you are already receiving Option Greeks data or have enabled the entitlement.<br/>
        /// False it is not receiving Option Greeks data and is either unable to or has chosen not to request it.
        /// </summary>
        public bool OptionsGreeksEnabled
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTConsumer");
                }
                bool is_active;
                if (!RT_Consumer_is_OptGreeksFeature_enabled(mImpl, out is_active))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "OptionsGreeksEnabled.get", "The wrapper encountered an error");
                }
                return is_active;
            }
            set
            {
                // As with Level2Enabled, the success flag is dropped. Read OptionsGreeksEnabled
                // back to learn whether the change took effect.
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
        private bool EnableOptionsGreeksFeature()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            bool success;
            if (!RT_Consumer_enable_OptGreeksFeature(mImpl, out success))
            {
                throw new DatafeedException(ErrorCode.Unknown, "EnableOptionsGreeksFeature", "The wrapper encountered an error");
            }
            return success;
        }
        private bool DisableOptionsGreeksFeature()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTConsumer");
            }
            bool success;
            if (!RT_Consumer_disable_OptGreeksFeature(mImpl, out success))
            {
                throw new DatafeedException(ErrorCode.Unknown, "DisableOptionsGreeksFeature", "The wrapper encountered an error");
            }
            return success;
        }

        /// <returns>The connection information of this consumer</returns>
        public override string ToString()
        {
            // Because this reads ConnInfo, ToString throws ObjectDisposedException after Dispose
            // and throws DatafeedException if the native query fails.
            return ConnInfo;
        }

        #region SetupCallbacks
        /// <summary>
        /// Registers the control, notify, thread-create and thread-destroy wrappers with the native
        /// consumer. Each closure is IntPtr.Zero because the wrappers are instance delegates that
        /// already carry this. The previous closure and function pointers reported by the native
        /// side are discarded.
        /// </summary>
        private bool SetupCallbacks()
        {
            controlCbWrapper = ControlMessageWrapper;
            IntPtr controlCbPointer = Marshal.GetFunctionPointerForDelegate(controlCbWrapper);

            //set callback functions
            bool success;
            IntPtr notifyPointer, threadCreatePointer, threadDestroyPointer, oldClosurePointer;
            //control callback
            success = RT_Consumer_set_connection_ctrl_cb(mImpl, controlCbPointer, IntPtr.Zero, out oldClosurePointer);

            //notify callback

            notifyCb = NotifyWrapper;
            notifyPointer = Marshal.GetFunctionPointerForDelegate(notifyCb);

            threadCreateCb = ThreadCreateNotifyWrapper;
            threadCreatePointer = Marshal.GetFunctionPointerForDelegate(threadCreateCb);

            threadDestroyCb = ThreadDestroyNotifyWrapper;
            threadDestroyPointer = Marshal.GetFunctionPointerForDelegate(threadDestroyCb);

            IntPtr oldFxnPointer;
            // With &=, a false result from the control registration survives, so the method
            // returns true only when both registrations succeeded.
            success &= RT_Consumer_set_notify_functions(mImpl, notifyPointer, IntPtr.Zero, threadCreatePointer, threadDestroyPointer, out oldClosurePointer, out oldFxnPointer);

            return success;


        }

        /// <summary>
        /// Cdecl must match the way the native library invokes its callbacks. A calling-convention
        /// mismatch unbalances the stack on 32-bit x86, which corrupts the stack there.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ControlMessageDelegate_C(bool is_connected, IntPtr msg, IntPtr closure);
        /// <summary>
        /// The field is read on every call, so NotifyFunction and SetNotifyFunction take effect
        /// without re-registering with the native side. Unlike the message and control wrappers,
        /// this one does not take the consumer lock.
        /// </summary>
        private void NotifyWrapper (IntPtr closure)
        {
            mNotifyDelegate?.Invoke();

        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void NotifyDelegate_C(IntPtr closure);
        private void ThreadCreateNotifyWrapper (IntPtr closure)
        {
            mThreadCreateNotifyDelegate?.Invoke();
        }

        private void ThreadDestroyNotifyWrapper (IntPtr closure)
        {
            mThreadDestroyNotifyDelegate?.Invoke();
        }
        #endregion

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnMessageDelegate_C(int tag, IntPtr msg, IntPtr rec, IntPtr closure);

        /// <summary>
        /// One delegate serves every subscription of this consumer. It is created on the first
        /// Request and then stays referenced here, so the function pointer handed to the native
        /// side stays valid. Updates are routed to the right subscription by tag inside
        /// OnMessageWrapper, not through the closure argument.
        /// </summary>
        private OnMessageDelegate_C onMsg = null;
    };
}
