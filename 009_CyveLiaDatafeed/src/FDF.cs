using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed {
    /// <summary>
    /// The entrypoint of the Datafeed API. Allows connecting to the Datafeed and creating streaming requests 
    /// through its methods
    /// 
    /// Most of the methods in this class will throw DatafeedException if they encounter an error
    /// </summary>
    public class FDF {
        public static int MAX_PROPERTY_SIZE = 255;

        /// <summary>
        /// Takes the native FDF lock on construction and releases it on Dispose, for use in using
        /// blocks; every lock is paired with an unlock even when the body throws.
        /// </summary>
        internal class FDFLockGuard : IDisposable {
            public FDFLockGuard() {
                FDF_lock();
            }

            public void Dispose() {
                FDF_unlock();
            }
        }

        // Subscriptions created. Used for routing message callbacks
        private static Hashtable subscriptions;

        // Private C interface message callback
        private static RTConsumer.OnMessageDelegate_C msgCbWrapper;

        // Private C interface control message callback
        private static RTConsumer.ControlMessageDelegate_C controlWrapperCb;


        private static ControlMessageDelegate controlCb;

        // Private C interface wrapper callbacks (notify and thread lifecycle)
        private static RTConsumer.NotifyDelegate_C notifyCbWrapper;
        private static RTConsumer.NotifyDelegate_C createCbWrapper;
        private static RTConsumer.NotifyDelegate_C destroyCbWrapper;

        private static NotifyDelegate notifyCb;
        private static NotifyDelegate createCb;
        private static NotifyDelegate destroyCb;

        #region P/Invokes
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_get_property")]
        [return: MarshalAs(UnmanagedType.U8)]
        static extern ulong FDF_get_property(IntPtr name, IntPtr dest, IntPtr def_val);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_property")]
        static extern void FDF_set_property(IntPtr name, IntPtr value);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_load_property")]
        static extern ErrorCode FDF_load_property(IntPtr uri, bool append);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_connection_ctrl_cb")]
        static extern void FDF_set_connection_ctrl_cb(IntPtr cb, IntPtr closure, out IntPtr old_closure);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_get_connection_info")]
        static extern IntPtr FDF_get_connection_info(out ulong size);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_connection_info_str")]
        static extern ErrorCode FDF_set_connection_info_str(IntPtr connection_string);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_connection_info_oauth")]
        static extern ErrorCode FDF_set_connection_info_oauth(IntPtr hostPort, IntPtr access_token);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_connection_info_password")]
        static extern ErrorCode FDF_set_connection_info_password(IntPtr hostPort, IntPtr username, IntPtr password);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_connection_info_all_args")]
        static extern ErrorCode FDF_set_connection_info_all_args(IntPtr hostPort, IntPtr username, IntPtr device_id, IntPtr key, IntPtr counter, IntPtr path, bool force_input, bool machine_account);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_otp_app_id")]
        static extern ErrorCode FDF_set_otp_app_id(IntPtr app_id);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_otp_device_id")]
        static extern ErrorCode FDF_set_otp_device_id(IntPtr device_id);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_request_passcode")]
        static extern ErrorCode FDF_request_passcode(IntPtr user, IntPtr serial);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_get_key_and_counter")]
        static extern ErrorCode FDF_get_key_and_counter(IntPtr user, IntPtr serial, IntPtr passcode, IntPtr key_counter_out);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_connect")]
        static extern ErrorCode FDF_connect();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_connect_async")]
        static extern ErrorCode FDF_connect_async();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_disconnect")]
        static extern ErrorCode FDF_disconnect();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_disconnect_keep_registrations")]
        static extern ErrorCode FDF_disconnect_keep_registrations();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_is_connected")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_is_connected();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_get_connected_host")]
        static extern IntPtr FDF_get_connected_host();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_workstation_connect")]
        static extern ErrorCode FDF_workstation_connect();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_workstation_connect_username")]
        static extern ErrorCode FDF_workstation_connect_username(IntPtr user);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_workstation_connect_async")]
        static extern ErrorCode FDF_workstation_connect_async();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_workstation_connect_async_username")]
        static extern ErrorCode FDF_workstation_connect_async_username(IntPtr user);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_request")]
        static extern ErrorCode FDF_request(IntPtr req, IntPtr cb, IntPtr closure, out int tag);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_cancel")]
        static extern ErrorCode FDF_cancel(int tag);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_dispatch")]
        static extern ErrorCode FDF_dispatch();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_dispatch_with_timeout")]
        static extern ErrorCode FDF_dispatch_with_timeout(int max_wait_time_ms);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_lock")]
        static extern ErrorCode FDF_lock();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_unlock")]
        static extern ErrorCode FDF_unlock();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_get_record")]
        static extern ErrorCode FDF_get_record(int tag, IntPtr rec);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_get_services")]
        static extern ulong FDF_get_services(IntPtr msg);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_notify_function")]
        static extern IntPtr FDF_set_notify_function(IntPtr fxn, IntPtr closure);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_notify_functions")]
        static extern IntPtr FDF_set_notify_functions(IntPtr fxn, IntPtr closure, IntPtr create_fxn, IntPtr destroy_fx, out IntPtr old_closure);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_get_notify_socket")]
        static extern ErrorCode FDF_get_notify_socket(IntPtr socket);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_create_mswin_dispatch_window")]
        static extern ErrorCode FDF_create_mswin_dispatch_window();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_destroy_mswin_dispatch_window")]
        static extern ErrorCode FDF_destroy_mswin_dispatch_window();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_enable_Level2Feature")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_enable_Level2Feature();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_disable_Level2Feature")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_disable_Level2Feature();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_is_Level2Feature_active")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_is_Level2Feature_active();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_enable_OptGreeksFeature")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_enable_OptGreeksFeature();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_disable_OptGreeksFeature")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_disable_OptGreeksFeature();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_is_OptGreeksFeature_active")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_is_OptGreeksFeature_active();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_send_unchanged_fields")]
        static extern void FDF_set_send_unchanged_fields(bool enable);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_get_send_unchanged_fields")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_get_send_unchanged_fields();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_http_proxy")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_set_http_proxy(IntPtr proxy_host);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_http_proxy_with_password")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_set_http_proxy_with_password(IntPtr proxy_host,IntPtr proxy_user,IntPtr proxy_password);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_set_high_water_mark")]
        static extern void FDF_set_high_water_mark(uint high_water_mark);
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_get_high_water_mark")]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint FDF_get_high_water_mark();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_message_queue_size")]
        [return: MarshalAs(UnmanagedType.U8)]
        static extern ulong FDF_message_queue_size();
        [DllImport("fdsrtc_vc143_win64d", EntryPoint = "FDF_clear_queue")]
        static extern void FDF_clear_queue();

        #endregion P/Invokes

        #region Properties
        /// <summary>
        /// Gets the property with the specified key. If key is not found or value stored is not a string type, defaultValue is returned
        /// </summary>
        /// <param name="name">The name of the property to get</param>
        /// <param name="defaultValue">[Optional] The value to return if the property is not found.</param>
        public static string GetProperty(string name, string defaultValue="") {
            // A null name or default is sent as an empty string, so native code never receives a
            // null pointer.
            var bytes = Marshal.StringToHGlobalAnsi(name ?? "");
            // Buffer for the native copy of the value: MAX_PROPERTY_SIZE bytes plus one for the
            // terminator, 256 bytes with the default of 255.
            var dest_t = Marshal.AllocHGlobal((MAX_PROPERTY_SIZE + 1));
            var def_val_t = Marshal.StringToHGlobalAnsi(defaultValue ?? "");
            var size = FDF_get_property(bytes, dest_t, def_val_t);
            // The returned size is used as the string length, so a size of 0 falls back to
            // defaultValue. For example a size of 5 reads exactly 5 ANSI characters from dest_t.
            var val = size <= 0 || dest_t == IntPtr.Zero ? defaultValue : Marshal.PtrToStringAnsi(dest_t, (int)size);
            // All three buffers are freed after the value has been copied into a managed string,
            // because PtrToStringAnsi reads dest_t.
            Marshal.FreeHGlobal(def_val_t);
            Marshal.FreeHGlobal(dest_t);
            Marshal.FreeHGlobal(bytes);
            return val;
        }

        /// <summary>
        /// Sets the property with the specified key and value.
        /// </summary>
        /// <param name="name">The name of the property to set.</param>
        /// <param name="value">The value to set the property to.</param>
        public static void SetProperty(string name, string value) {
            var bytes = Marshal.StringToHGlobalAnsi(name ?? "");
            var valueBytes = Marshal.StringToHGlobalAnsi(value ?? "");
            FDF_set_property(bytes, valueBytes);
            Marshal.FreeHGlobal(valueBytes);
            Marshal.FreeHGlobal(bytes);
        }

        /// <summary>
        /// Loads the Datafeed properties from a file or URI
        /// </summary>
        /// <param name="uri">File location of key/value property pairs</param>
        /// <param name="append">Append or overwrite value if already stored</param>
        public static void LoadProperty(string uri, bool append) {
            var bytes = Marshal.StringToHGlobalAnsi(uri ?? "");
            var err = FDF_load_property(bytes, append);
            Marshal.FreeHGlobal(bytes);
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "LoadProperty", $"Failed to load property, uri: {uri} append: {append}");
            }
        }

        /// <summary>
        /// Routes control messages from the Datafeed to the delegate set with SetConnectionCtrlCb
        /// </summary>
        /// <param name="is_connected">Whether the Datafeed is connected</param>
        /// <param name="msg">The control message</param>
        /// <param name="closure">Closure data.</param>
        private static void ControlMessageWrapper(bool is_connected, IntPtr msg, IntPtr closure) {
            var wrappedMsg = new RTMessage(msg);
            // controlCb is read under the native lock so SetConnectionCtrlCb, which swaps it under
            // the same lock, cannot change it during the call.
            using (new FDFLockGuard()) {
                controlCb?.Invoke(is_connected, wrappedMsg);
            }
        }

        /// <summary>
        /// Sets a delegate to be subscribed on receiving control messages
        /// </summary>
        /// <param name="cb"></param>
        public static ControlMessageDelegate SetConnectionCtrlCb(ControlMessageDelegate cb) {
            // Returns the previous delegate, which may be null, so a caller can chain or restore
            // it.
            using (new FDFLockGuard()) {
                var ret = controlCb;
                controlCb = cb;
                if (controlWrapperCb == null) {
                    controlWrapperCb = ControlMessageWrapper;
                    // controlWrapperCb stays referenced in a static field for the life of the
                    // process, which keeps the pointer handed to native code valid. Registration
                    // happens only once; later calls just swap controlCb, so the native side never
                    // sees a second pointer.
                    IntPtr cb_pFunc = Marshal.GetFunctionPointerForDelegate(controlWrapperCb);
                    IntPtr oldClosure;
                    FDF_set_connection_ctrl_cb(cb_pFunc, IntPtr.Zero, out oldClosure);
                }
                return ret;
            }
        }

        /// <summary>
        /// Gets/Sets the datafeed connection string. 
        /// </summary>
        public static string ConnInfo {
            get {
                // The length comes back through size; a zero length or null pointer returns an
                // empty string rather than throwing.
                var cPtr = FDF_get_connection_info(out var size);
                if (size <= 0 || cPtr == IntPtr.Zero)
                    return "";
                // The string is copied using the reported size, so it does not depend on a
                // terminator.
                return Marshal.PtrToStringAnsi(cPtr, (int)size);
            }
            set {
                // A null value is passed as an empty connection string.
                var bytes = Marshal.StringToHGlobalAnsi(value ?? "");
                var err = FDF_set_connection_info_str(bytes);
                Marshal.FreeHGlobal(bytes);
                if (err != ErrorCode.NoError) {
                    throw new DatafeedException(err, "ConnInfo.set", "Failed to set conn info, connInfo: [excluded]");
                }
            }
        }

        #endregion Properties

        #region Connection/Authentication

        /// <summary>
        /// Sets args for OAuth2 authentication. If libcurl is NOT present on the system, the user will be prompted to enter the token on the command line.
        /// </summary>
        /// <param name="hostPort">Datafeed location</param>
        /// <param name="accessToken">Users access_token for the Datafeed account</param>
        /// <exception cref="DatafeedException"/>
        public static void SetConnInfo(string hostPort, string accessToken) {
            var bytes = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            var token = Marshal.StringToHGlobalAnsi(accessToken ?? "");
            // The native call copies what it needs before the buffers are freed below; the
            // exception is thrown only after the free, so no buffer leaks on failure.
            var err = FDF_set_connection_info_oauth(bytes, token);
            Marshal.FreeHGlobal(token);
            Marshal.FreeHGlobal(bytes);
            if(err != ErrorCode.NoError) {
                throw new DatafeedException(err, "SetConnInfo", $"Failed to set conn info, hostPort: " + hostPort);
            }
        }

        /// <summary>
        /// Sets args to use for credential based authentication. If libcurl is NOT present on the system, the user will be prompted to enter password on the command line
        /// </summary>
        /// <param name="hostPort">Datafeed location</param>
        /// <param name="user">User/username for the Datafeed account</param>
        /// <param name="password">Users access_token for the Datafeed account</param>
        /// <exception cref="DatafeedException"/>
        public static void SetConnInfo(string hostPort, string user, string password) {
            var bytes = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            var userBytes = Marshal.StringToHGlobalAnsi(user ?? "");
            var password_b = Marshal.StringToHGlobalAnsi(password ?? "");
            var err = FDF_set_connection_info_password(bytes, userBytes, password_b);
            Marshal.FreeHGlobal(password_b);
            Marshal.FreeHGlobal(userBytes);
            Marshal.FreeHGlobal(bytes);
            if(err != ErrorCode.NoError) {
                throw new DatafeedException(err, "SetConnInfo", $"Failed to set conn info, hostPort: " + hostPort + " user: " + user);
            }
        }
        /// <summary>
        /// Sets args to use for two factor based authentication.
        /// </summary>
        /// <param name="hostPort">Datafeed location</param>
        /// <param name="userSerial">User/username for the Datafeed account</param>
        /// <param name="deviceId">Generated Id for the device</param>
        /// <param name="key">Key provided to the user</param>
        /// <param name="counter">Stored counter for OTP authentication</param>
        /// <param name="path">Directory to store KeyCounter at</param>
        /// <param name="forceInput">Do not read from fstore/adaptiveCard. Force user to enter passcode.</param>
        /// <param name="machineAccount">Account is machineAccount and adaptiveCard is unavailable.</param>
        /// <exception cref="DatafeedException"/>
        public static void SetConnInfo(string hostPort, string userSerial, string deviceId, string key, string counter, string path, bool forceInput = false, bool machineAccount = true) {
            var bytes = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            var userSerialBytes = Marshal.StringToHGlobalAnsi(userSerial ?? "");
            var deviceId_b = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            var key_b = Marshal.StringToHGlobalAnsi(key ?? "");
            var counter_b = Marshal.StringToHGlobalAnsi(counter ?? "");
            var path_b = Marshal.StringToHGlobalAnsi(path ?? "");
            // Native memory is released in reverse order of allocation before any exception, so a
            // failure never leaks the unmanaged strings.
            var err = FDF_set_connection_info_all_args(bytes, userSerialBytes, deviceId_b, key_b, counter_b, path_b, forceInput, machineAccount);
            Marshal.FreeHGlobal(path_b);
            Marshal.FreeHGlobal(counter_b);
            Marshal.FreeHGlobal(key_b);
            Marshal.FreeHGlobal(deviceId_b);
            Marshal.FreeHGlobal(userSerialBytes);
            Marshal.FreeHGlobal(bytes);
            if(err != ErrorCode.NoError) {
                throw new DatafeedException(err, "SetConnInfo", $"Failed to set conn info,hostPort: " + hostPort + " userSerial: " + userSerial + 
                    " deviceId: " + deviceId + $" counter: {counter} path: {path} forceInput: {forceInput} machineAccount: {machineAccount}");
            }
        }

        /// <summary>
        /// Sets the application name for two factor based requests.
        /// </summary>
        /// <param name="appId">Unique for the Application that is using the datafeed. No spaces</param>
        /// <exception cref="DatafeedException"/>
        public static void SetOtpAppId(string appId) {
            var bytes = Marshal.StringToHGlobalAnsi(appId ?? "");
            var err = FDF_set_otp_app_id(bytes);
            Marshal.FreeHGlobal(bytes);
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "OtpAppId", "Failed to set otp app id, appId: " + appId);
            }
        }

        /// <summary>
        /// Sets the device id for two factor based requests.
        /// </summary>
        /// <param name="deviceId">OTP device Id name</param>
        /// <exception cref="DatafeedException"/>
        public static void SetOtpDeviceId(string deviceId) {
            var bytes = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            var err = FDF_set_otp_device_id(bytes);
            Marshal.FreeHGlobal(bytes);
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "OtpDeviceId", "Failed to set otp device id, deviceId: " + deviceId);
            }
        }
        /// <summary>
        /// Sends a request to user for a passcode. This is required to generate a KeyCounter for two factor based authentication
        /// </summary>
        /// <param name="user">Username for the Datafeed account</param>
        /// <param name="serial">Serial number assigned to the device. OTP client sends the request. May not have access to Datafeed.</param>
        /// <exception cref="DatafeedException"/>
        public static void RequestPasscode(string user, string serial) {
            var userBytes = Marshal.StringToHGlobalAnsi(user ?? "");
            var serialBytes = Marshal.StringToHGlobalAnsi(serial ?? "");
            var err = FDF_request_passcode(userBytes, serialBytes);
            Marshal.FreeHGlobal(serialBytes);
            Marshal.FreeHGlobal(userBytes);
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "RequestPasscode", "Failed to request passcode, user: " + user + " serial: " + serial);
            }
        }

        /// <summary>
        /// Creates a new KeyCounter obj based on the users provided passcode and account information
        /// </summary>
        /// <remarks>The passed in KeyCounter holds the auth token to be used subsequently when calling FDF_connect().</remarks>
        /// <param name="user">Username for the Datafeed account</param>
        /// <param name="serial">Serial number assigned to the device. OTP client sends the request. May not have access to Datafeed.</param>
        /// <param name="passcode">Passcode the user received on the device.</param>
        /// <remarks>User receives passcode on device after RequestPasscode() is used to request one.</remarks>
        /// <exception cref="DatafeedException"/>
        public static KeyCounter GetKeyAndCounter(string user, string serial, string passcode) {
            var userBytes = Marshal.StringToHGlobalAnsi(user ?? "");
            var serialBytes = Marshal.StringToHGlobalAnsi(serial ?? "");
            var passcodeBytes = Marshal.StringToHGlobalAnsi(passcode ?? "");
            var keyCounter = new KeyCounter();
            // keyCounter.mImpl is filled in by native code. On failure the exception is thrown and
            // the partly filled KeyCounter is dropped.
            var err = FDF_get_key_and_counter(userBytes, serialBytes, passcodeBytes, keyCounter.mImpl);
            Marshal.FreeHGlobal(passcodeBytes);
            Marshal.FreeHGlobal(serialBytes);
            Marshal.FreeHGlobal(userBytes);
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "GetKeyAndCounter", $"Failed to get KeyCounter, user: {user} serial: {serial}");
            }
            return keyCounter;
        }

        /// <summary>
        /// Connects to the Datafeed, connInfo can be set by setting ConnInfo property. Otherwise will search property for config
        /// or use default settings (ie localhost:9998)
        /// </summary>
        /// <exception cref="DatafeedException"/>
        public static void Connect() {
            // The wrapper label is set and the version printed before connecting, so both are in
            // place before the first connection attempt.
            RTConsumer.GetDefault().SetWrapperLabel();
            RTVersion.PrintVersion();

            var err = FDF_connect();
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "Connect", "Failed to connect");
            }
        }

        /// <summary>
        /// Connects to the Datafeed asynchronously
        /// </summary>
        /// <remarks>Use FDF_is_connected() to check for setup completion.</remarks>
        /// <exception cref="DatafeedException"/>
        public static void ConnectAsync() {
            RTConsumer.GetDefault().SetWrapperLabel();
            RTVersion.PrintVersion();

            var err = FDF_connect_async();
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "ConnectAsycn", "Failed to start async connection");
            }
        }

        /// <summary>
        /// Allows admin access to FluidAnalytics connection. User and product cred must correspond to a service account
        /// </summary>
        /// <exception cref="DatafeedException"/>
        public static void ConnectToWorkstation() {
            RTConsumer.GetDefault().SetWrapperLabel();
            var err = FDF_workstation_connect();
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "ConnectToWorkstation", "Failed to connect to workstation");
            }
        }

        /// <summary>
        /// Connects to the Datafeed and authenticates as the specified user. user and product cred must correspond to a service account
        /// Can be used to impersonate users.
        /// </summary>
        /// <param name="user">The username to connect as.</param>
        /// <exception cref="DatafeedException"/>
        public static void ConnectToWorkstation(string user) {
            RTConsumer.GetDefault().SetWrapperLabel();
            var bytes = Marshal.StringToHGlobalAnsi(user ?? "");
            var err = FDF_workstation_connect_username(bytes);
            Marshal.FreeHGlobal(bytes);
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "ConnectToWorkstation", "Failed to connect to workstation, user: " + user);
            }
        }

        /// <summary>
        /// Adds a request to the datafeed to connect to Datafeed Manager asynchronously. Must Dispatch() or DispatchWithTimeout to complete connection.
        /// </summary>
        /// <remarks>Use FDF_is_connected() to check for setup completion.</remarks>
        /// <exception cref="DatafeedException"/>
        public static void ConnectToWorkstationAsync() {
            RTConsumer.GetDefault().SetWrapperLabel();
            var err = FDF_workstation_connect_async();
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "ConnectToWorkstationAsync", "Failed to start async workstation connection");
            }
        }

        /// <summary>
        /// Adds a request to the datafeed to connect to Workstation as a different user asynchronously. Must Dispatch() or DispatchWithTimeout to complete connection.
        /// </summary>
        /// <param name="user">The username to connect as.</param>
        /// <remarks>Use FDF_is_connected() to check for setup completion.</remarks>
        /// <exception cref="DatafeedException"/>
        public static void ConnectToWorkstationAsync(string user) {
            RTConsumer.GetDefault().SetWrapperLabel();
            var bytes = Marshal.StringToHGlobalAnsi(user ?? "");
            var err = FDF_workstation_connect_async_username(bytes);
            Marshal.FreeHGlobal(bytes);
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "ConnectToWorkstationAsync", "Failed to connect to workstation, user: " + user);
            }
        }

        /// <summary>
        /// Disconnects from the Datafeed. All requests are removed.
        /// </summary>
        /// <returns>The error code reported by the Datafeed</returns>
        public static ErrorCode Disconnect() {
            // The managed table is cleared only when the native disconnect succeeds, so a failed
            // disconnect leaves tags and subscriptions matching.
            var err = FDF_disconnect();
            if(err == ErrorCode.NoError) {
                // The lock keeps message callbacks from reading the table while it is cleared.
                // subscriptions is null until the first Request.
                using (new FDFLockGuard()) {
                    subscriptions?.Clear();
                }
            }
            return err;
        }

        /// <summary>
        /// Disconnects from the Datafeed.
        /// </summary>
        /// <param name="keepRegistrations">Whether to clear requests or send them after reconnect (use ReRegister)</param>
        /// <returns>The error code reported by the Datafeed</returns>
        public static ErrorCode Disconnect(bool keepRegistrations) {
            // When keepRegistrations is true, entries stay in the table so messages after
            // reconnecting are still routed to the same RTSubscription.
            var err = keepRegistrations ? FDF_disconnect_keep_registrations() : FDF_disconnect();
            if (!keepRegistrations && err == ErrorCode.NoError) {
                using (new FDFLockGuard()) {
                    subscriptions?.Clear();
                }
            }
            return err;
        }
        /// <summary>
        /// Gets whether FDF is reported as connected. Use to check if the connection is still established.
        /// </summary>
        public static bool IsConnected {
            get {
                return FDF_is_connected();
            }
        }
        /// <summary>
        /// Gets the connected Datafeed Host. Only guaranteed valid after successful call to Connect()
        /// </summary>
        public static string ConnectedHost {
            get {
                var cPtr = FDF_get_connected_host();
                if (cPtr == IntPtr.Zero)
                    return "";
                return Marshal.PtrToStringAnsi(cPtr);
            }
        }
        #endregion Authentication
        #region Requests

        /// <summary>
        /// Delegate to be triggered when a message arrives on the specified request
        /// </summary>
        /// <param name="msg">The message containing info about the request.</param>
        /// <param name="rec">The data of the request.</param>
        /// <param name="closure">Closure data.</param>
        private static void OnMessageDelegateWrapper(int tag, IntPtr msg, IntPtr rec, IntPtr closure) {

            // The native lock is held while the subscription table is read and the user handler
            // runs, so Cancel or Disconnect cannot remove the entry in the middle of a callback. A
            // handler that calls back into FDF runs under this same lock.
            using (new FDFLockGuard()) {
                // If we are disposed or tag is stale (maybe just been removed somewhere)
                if (subscriptions == null || !subscriptions.ContainsKey(tag)) { 
                    RTLogger.Log(LogLevel.Debug, "Message received for tag which has no associated FDF Subscription");
                    return;
                }
                var msgWrapped = new RTMessage(msg);
                var wrappedRec = new RTRecord(rec);
                ((RTSubscription)subscriptions[tag]).MessageHandler(msgWrapped, wrappedRec);
            }
        }

        /// <summary>
        /// Executes a snapshot or streaming request for the requesting entities
        /// </summary>
        /// <param name="req">An object of RTRequest denoting the type of request.</param>
        /// <param name="callback">The callback method that will be called on every response to the request.</param>
        /// <exception cref="DatafeedException">
        /// Throws a DatafeedException if there is any error encountered while making the request </exception>
        public static RTSubscription Request(RTRequest req, OnMessageDelegate callback) {
            if (req == null) {
                throw new DatafeedException(ErrorCode.Inval, "Request", "req cannot be null", new ArgumentNullException(nameof(req)));
            }
            // A disposed request is rejected before a subscription is built or anything is passed
            // to native code.
            if (req.disposed) {
                throw new ObjectDisposedException("RTRequest");
            }
            var sub = new RTSubscription(req, RTConsumer.GetDefault(), callback);

            // Both the lazy table and the wrapper delegate are created under the native lock
            // because callbacks on other threads read them under the same lock.
            using (new FDFLockGuard()) {
                if(subscriptions == null) {
                    subscriptions = new Hashtable();
                }
                if (msgCbWrapper == null) {
                    msgCbWrapper = OnMessageDelegateWrapper;
                }
            }

            // The delegate is kept in a static field so the garbage collector never reclaims it
            // while native code still holds this function pointer; a local delegate would leave
            // the native library calling freed memory.
            IntPtr cb_pFunc = Marshal.GetFunctionPointerForDelegate(msgCbWrapper);
            ErrorCode err;

            // The request is made and the entry added under one lock, so a message for this tag
            // waits in OnMessageDelegateWrapper until the entry is there. The entry is added only
            // when the request succeeded or was queued.
            using (new FDFLockGuard()) {
                err = FDF_request(req.mImpl, cb_pFunc, IntPtr.Zero, out var tag);
                sub.Tag = tag;
                // Hashtable.Add throws ArgumentException on a duplicate key, so a tag already
                // present in the table stops the request here.
                if (err == ErrorCode.NoError || err == ErrorCode.NoServ || err == ErrorCode.NoConn) {
                    subscriptions.Add(tag, sub);
                }
            }

            // NoServ and NoConn still return a subscription: the request stays queued on the
            // native side and delivers messages once the service or connection appears.
            if (err == ErrorCode.NoServ) {  // Not really an error, simply notify
                RTLogger.Log(LogLevel.Warning, $"Unknown service, request queued, req: {req} callback: {callback}");
            } else if (err == ErrorCode.NoConn) { // Not really an error, simply notify
                RTLogger.Log(LogLevel.Warning, $"Not connected, request queued, req: {req} callback: {callback}");
            } else if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "Request", $"Failed to make request, req: {req} callback: {callback}");
            }
            return sub;
        }

        /// <summary>
        /// Updates the callback function for the specified pending request
        /// </summary>
        /// <param name="sub">The RTSubscription object that wraps the request.</param>
        /// <param name="callback">The new function to be set as the callback function.</param>
        /// <exception cref="DatafeedException">
        /// Throws a DatafeedException if there is any error encountered while updating the callback </exception>
        public static void UpdateCallback(RTSubscription sub, OnMessageDelegate callback) {
            if (sub == null) {
                throw new DatafeedException(ErrorCode.Inval, "UpdateCallback", "sub cannot be null", new ArgumentNullException(nameof(sub)));
            }
            sub.UpdateCallback(callback);
        }

        /// <summary>
        /// Cancels the request to the FDS.
        /// This sends a terminate signal for the handles mentioned in the handles container.
        /// </summary>
        /// <param name="sub">The subscription object to cancel.</param>
        /// <exception cref="DatafeedException">
        /// Throws a DatafeedException if there is any error encountered while canceling </exception> 
        public static void Cancel(RTSubscription sub) {
            if (sub == null) {
                throw new DatafeedException(ErrorCode.Inval, "Cancel", "sub cannot be null", new ArgumentNullException(nameof(sub)));
            }
            // Cancel is sent with whatever tag the subscription holds; the entry is removed only
            // after native cancel succeeds.
            var err = FDF_cancel(sub.Tag);
            if (err == ErrorCode.NoError) {
                using (new FDFLockGuard()) {
                    // This throws NullReferenceException if no Request has created the table yet;
                    // Remove on a missing key is a no-op.
                    subscriptions.Remove(sub.Tag); // We don't care if it doesn't exist
                }
            }
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "Cancel", $"Error while canceling sub: {sub}");
            }
        }

        #endregion Requests
        #region Dispatch
        /// <summary>
        /// Processes incoming messages and triggers corresponding callbacks. Will block until the queue is empty.
        /// </summary>
        /// <exception cref="DatafeedException">Throws DatafeedException on error</exception>
        public static void Dispatch() {
            var err = FDF_dispatch();
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "Dispatch", "Failed to dispatch");
            }
        }
        /// <summary>
        /// Processes incoming messages and triggers corresponding callbacks. Will only block for a short period of time
        /// </summary>
        /// <exception cref="DatafeedException">Throws DatafeedException on error</exception>
        public static void Dispatch(int millisecondsWaitTime) {
            var err = FDF_dispatch_with_timeout(millisecondsWaitTime);
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "Dispatch", $"Failed to dispatch, millisecondsTimeout: {millisecondsWaitTime}");
            }
        }
        /// <summary>
        /// Locks this instance. Ensures no FDS messages will be processed and no callbacks will be fired.
        /// </summary>
        public static void Lock() {
            // Lock and Unlock must be paired; the internal FDFLockGuard uses the same native lock,
            // so callbacks block while a caller holds it.
            var err = FDF_lock();
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "Lock", "Failed to lock");
            }
        }

        /// <summary>
        /// Unlocks Datafeeds mutex.
        /// </summary>
        public static void Unlock() {
            var err = FDF_unlock();
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "Unlock", "Failed to unlock");
            }
        }
        #endregion Dispatch

        /// <summary>
        /// Gets the current record of a subscription.
        /// </summary>
        /// <param name="sub">The subscription to get the record for. (Requires that a message was recieved with the same RTSubscription)</param>
        /// <exception cref="DatafeedException">Thrown if sub is null or no longer valid</exception>
        /// <returns>The current state of the record of the subscription</returns>
        public static RTRecord GetRecord(RTSubscription sub) {
            if(sub == null) {
                throw new DatafeedException(ErrorCode.Inval, "GetRecord", "sub cannot be null", new ArgumentNullException(nameof(sub)));
            }
            var rec = new RTRecord();
            var err = FDF_get_record(sub.Tag, rec.mImpl);
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "GetRecord", $"Failed to get record, sub: {sub}");
            }
            return rec;
        }
        /// <summary>
        /// Gets a list of the services that are active in the current datafeed application
        /// </summary>
        public static List<string> Services {
            get {
                var msg = new RTMessage();
                // A zero return means no services were filled in, and an empty list is returned.
                var ptr = FDF_get_services(msg.mImpl);
                var ret = new List<string>();
                // No error
                if(ptr != 0) {
                    foreach (RTFidField field in msg) {
                        ret.Add(field.Value);
                    }
                }
                return ret;
            }
        }
        #region Notify functions

        /// <summary>
        /// Overrides the default wrapper of FDF_set_notify_function{s}.
        /// Callback is called when incoming data is received after an active FDF_request.
        /// </summary>
        /// <param name="closure">User specified closure to be passed</param>
        private static void NotifyWrapper(IntPtr closure) {
            // Runs on whatever thread native code notifies from, outside the FDF lock; notifyCb
            // may be null, in which case the call does nothing.
            notifyCb?.Invoke();
        }

        /// <summary>
        /// Overrides the default wrapper of FDF_set_notify_function{s}.
        /// Callback is called when a new thread is created by the Datafeed
        /// </summary>
        /// <param name="closure">User specified closure to be passed</param>
        private static void ThreadCreateWrapper(IntPtr closure) {
            createCb?.Invoke();
        }

        /// <summary>
        /// Overrides the default wrapper of FDF_set_notify_function{s}.
        /// Callback is called when a thread is destroyed by the Datafeed
        /// </summary>
        /// <param name="closure">User specified closure to be passed</param>
        private static void ThreadDestroyWrapper(IntPtr closure) {
            destroyCb?.Invoke();
        }

        /// <summary>
        /// A callback function that is triggered when incoming asynchronous data is received.
        /// This callback is useful when integrating with external event loops or platform specific message queues (eg window message loop).  It allows the developer to trigger dispatch operations without repeatedly polling
        /// The NotifyFunction can trigger FDF dispatch, therefore it is important to ensure that there are no unsafe actions taken in the NotifyFunction
        /// </summary>
        [Obsolete("This callback has potential deadlocking issues if consumer methods are called in the callback")]
        public static NotifyDelegate NotifyFunction{
            get {
                return notifyCb;
            }
            set {
                notifyCb = value;
                if (notifyCbWrapper == null) {
                    notifyCbWrapper = NotifyWrapper;
                    IntPtr c_notify_pFunc = Marshal.GetFunctionPointerForDelegate(notifyCbWrapper);
                    // Registered only on the first assignment; changing NotifyFunction afterwards
                    // only replaces notifyCb, which NotifyWrapper reads on each call.
                    // notifyCbWrapper must stay in the static field so the pointer stays valid.
                    FDF_set_notify_function(c_notify_pFunc, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Sets up the Datafeed to call these functions on certain events.
        /// </summary>
        /// <param name="notifyFunction">Callback is called when incoming data arrives.</param>
        /// <param name="threadCreateFunction">Callback is called when new thread is started by Datafeed</param>
        /// <param name="threadDestroyFunction">Callback is called when a thread is destroyed by Datafeed</param>
        /// <returns>The current notifyFunction. NOTE: the notifyFunction returned may not be the same as the callback associated with the returned thread functions</returns>
        /// <remarks>Any function argument can be NULL.</remarks>
        [Obsolete("These callbacks have potential deadlocking issues if consumer methods are called from the callbacks")]
        public static NotifyDelegate SetNotifyFunction(NotifyDelegate notifyFunction, NotifyDelegate threadCreateFunction,
            NotifyDelegate threadDestroyFunction) {
            NotifyDelegate retNotify = notifyCb;
            notifyCb = notifyFunction;
            createCb = threadCreateFunction;
            destroyCb = threadDestroyFunction;
            if (notifyCbWrapper == null) {
                notifyCbWrapper = NotifyWrapper;
            }
            if(createCbWrapper == null) {
                createCbWrapper = ThreadCreateWrapper;
            }
            if(destroyCbWrapper == null) {
                destroyCbWrapper = ThreadDestroyWrapper;
            }

            IntPtr notifyPtr = Marshal.GetFunctionPointerForDelegate(notifyCbWrapper);
            IntPtr createPtr = Marshal.GetFunctionPointerForDelegate(createCbWrapper);
            IntPtr destroyPtr = Marshal.GetFunctionPointerForDelegate(destroyCbWrapper);
            // All three wrappers are re-registered on every call, and each delegate is held in a
            // static field so the function pointers outlive this method. Passing IntPtr.Zero as
            // closure means the wrappers ignore the closure argument.
            FDF_set_notify_functions(notifyPtr, IntPtr.Zero, createPtr, destroyPtr, out _);

            return retNotify;
        }
        #endregion Notify functions

        /// <summary>
        /// Create dispatch window. Only for windows apps. This creates a hidden window, which is the target of
        /// window message dispatches signaled through the notify function.
        /// </summary>
        /// <remarks>Used the same thread as FDF functions.</remarks>
        public static void CreateMsWinDispatchWindow() {
            var err = FDF_create_mswin_dispatch_window();
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "CreateMswinDispatchWindow", "Failed to create mswin dispatch window");

            }
        }
        /// <summary>
        /// Destroys the Win32 dispatch window, previously created with FDF_create_mswin_dispatch_window().
        /// </summary>
        /// <exception cref="DatafeedException">Error encountered during Destruction</exception>
        public static void DestroyMsWinDispatchWindow() {
            var err = FDF_destroy_mswin_dispatch_window();
            if (err != ErrorCode.NoError) {
                throw new DatafeedException(err, "DestroyMswinDispatchWindow", "Failed to destroy mswin dispatch window");
            }
        }

        /// <summary>
        /// Whether Level 2 and Level 3/4 access is enabled
        /// </summary>
        public static bool Level2Enabled {
            get {
                return FDF_is_Level2Feature_active();
            }
            set {
                if (value) {
                    // The bool result of enabling or disabling is dropped; read Level2Enabled back
                    // to see the effective state.
                    EnableLevel2Feature();
                }
                else {
                    DisableLevel2Feature();
                }
            }
        }

        static bool EnableLevel2Feature() {
            return FDF_enable_Level2Feature();
        }

        static bool DisableLevel2Feature() {
            return FDF_disable_Level2Feature();
        }

        /// <summary>
        /// Whether Greeks access is enabled
        /// </summary>
        public static bool OptionsGreeksEnabled {
            get {
                return FDF_is_OptGreeksFeature_active();
            }
            set {
                if (value) {
                    // The result is dropped here as well; OptionsGreeksEnabled reads the live
                    // native state.
                    EnableOptionsGreeksFeature();
                }
                else {
                    DisableOptionsGreeksFeature();
                }
            }
        }

        static bool EnableOptionsGreeksFeature() {
            return FDF_enable_OptGreeksFeature();
        }

        static bool DisableOptionsGreeksFeature() {
            return FDF_disable_OptGreeksFeature();
        }

        /// <summary>
        /// Whether to send unchanged fields. OnMessageCb will be called even if no fields changed.
        /// </summary>
        public static bool SendUnchangedFields {
            get {
                return FDF_get_send_unchanged_fields();
            }
            set {
                FDF_set_send_unchanged_fields(value);
            }
        }

        /// <summary>
        /// Sets the http proxy server to use when connecting to Datafeed.
        /// Only works if libcurl is present
        /// </summary>
        /// <param name="proxyHost">The full name of the proxy server. http or https should be
        /// appended like "http://proxy.example:port"</param>
        public static bool SetHttpProxy(string proxyHost) {
            var bytes = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            // Returns the native result instead of throwing, so callers must check the bool.
            var ret = FDF_set_http_proxy(bytes);
            Marshal.FreeHGlobal(bytes);
            return ret;
        }

        /// <summary>
        /// Sets the http proxy server to use when connecting to Datafeed.
        /// Only works if libcurl is present
        /// </summary>
        /// <param name="proxyHost">The full name of the proxy server. http or https should be
        /// appended like "http://proxy.example:port"</param>
        /// <param name="proxyUser">The proxy user name for authentication</param>
        /// <param name="proxyPassword">The proxy password for authentication</param>
        public static bool SetHttpProxy(string proxyHost, string proxyUser, string proxyPassword) {
            var bytes = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            var userBytes = Marshal.StringToHGlobalAnsi(proxyUser ?? "");
            var password_b = Marshal.StringToHGlobalAnsi(proxyPassword ?? "");
            // The unmanaged strings are freed right after the call in both proxy overloads,
            // whatever the result.
            var ret = FDF_set_http_proxy_with_password(bytes, userBytes, password_b);
            Marshal.FreeHGlobal(password_b);
            Marshal.FreeHGlobal(userBytes);
            Marshal.FreeHGlobal(bytes);
            return ret;
        }

        /// <summary>
        /// Gets/Sets the high water mark
        /// </summary>
        /// <returns>The high water mark</returns>
        public static uint HighWaterMark {
            get {
                return FDF_get_high_water_mark();
            }
            set {
                FDF_set_high_water_mark(value);
            }
        }

        /// <summary>
        /// Gets the size of the message queue
        /// </summary>
        /// <returns>The current size of the message queue</returns>
        public static ulong MessageQueueSize {
            get {
                return FDF_message_queue_size();
            }
        }

        /// <summary>
        /// Removes all queued messages.
        /// </summary>
        public static void ClearQueue() {
            FDF_clear_queue();
        }
    }
}
