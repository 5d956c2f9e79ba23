using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    public class FDF
    {
        /// <summary>
        /// Upper bound, in characters, of a property value read back by GetProperty. It is a
        /// mutable public static, so changing it changes the next buffer size.
        /// </summary>
        public static int MAX_PROPERTY_SIZE = 255;

        
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_get_property")]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern UInt32 FDF_get_property(IntPtr name, IntPtr dest, IntPtr def_val);
        /// <summary>
        /// Returns the value of the consumer property specified by `name`.
        /// If property is not found the specified default value is returned.
        /// Properties are custom settings such as logging.
        /// For more details cref [DatafeedPropertyArray|properties]
        /// </summary>
        /// <param name="name">Null terminated name of property</param>
        /// <param name="defaultValue">Null terminated default value. This value is returned if `name` is not found</param>
        /// <returns>`FDF` property value or the value of `defaultValue`</returns>
        public static string GetProperty(string name, string defaultValue = "")
        {
            // Null name or default value is sent to native code as an empty string.
            IntPtr nameNative = Marshal.StringToHGlobalAnsi(name ?? "");
            // Native code may write up to MAX_PROPERTY_SIZE characters plus a terminating null, so
            // MAX_PROPERTY_SIZE + 1 bytes are allocated. Raising MAX_PROPERTY_SIZE also raises
            // this buffer.
            IntPtr dest = Marshal.AllocHGlobal(MAX_PROPERTY_SIZE + 1);
            IntPtr defValNative = Marshal.StringToHGlobalAnsi(defaultValue ?? "");
            UInt32 sz = FDF_get_property(nameNative, dest, defValNative);
            // A size of zero gives back the managed defaultValue as passed, which can be null, and
            // not the empty string sent natively. Otherwise exactly sz bytes are read from dest.
            var retval = (sz == 0 || dest == IntPtr.Zero) ? defaultValue : Marshal.PtrToStringAnsi(dest, (int) sz);
            // Every HGlobal buffer is freed only after the string is copied out of dest, so the
            // copy must come first.
            Marshal.FreeHGlobal(defValNative);
            Marshal.FreeHGlobal(dest);
            Marshal.FreeHGlobal(nameNative);
            return retval;
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_property")]
        static extern void FDF_set_property(IntPtr name, IntPtr value);
        /// <summary>
        /// Sets the value of the FDF property named `name` to `value`.
        /// Properties control various aspects of the run-time good such as
        /// logging, subscription limits and pausing the update reception.
        /// For more details cref [FDFPropertyArray|properties]
        /// </summary>
        /// <param name="name">Name of property</param>
        /// <param name="value">New value</param>
        public static void SetProperty(string name, string value)
        {
            IntPtr nameNative = Marshal.StringToHGlobalAnsi(name ?? "");
            IntPtr valueNative = Marshal.StringToHGlobalAnsi(value ?? "");
            FDF_set_property(nameNative, valueNative);
            Marshal.FreeHGlobal(valueNative);
            Marshal.FreeHGlobal(nameNative);
        }
        
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_load_property")]
        static extern ErrorCode FDF_load_property(IntPtr uri, bool append);        
        /// <summary>
        /// Reads and parses the property file specified at `uri`.
        /// Overwrites all property values, unless `append` is true,
        /// in which case the the `uri` properties are appended to the
        /// current API properties.
        /// For details: cref [DatafeedPropertyLoad|property loading]
        /// </summary>
        /// <param name="uri">Name/location of the properties files</param>
        /// <param name="append">Whether or not to append to or overwrite properties</param>
        static public void LoadProperty(string uri, bool append)
        {
            IntPtr uriNative = Marshal.StringToHGlobalAnsi(uri ?? "");
            ErrorCode err = FDF_load_property(uriNative, append);
            Marshal.FreeHGlobal(uriNative);
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, 
                    nameof(LoadProperty),
                    String.Format("Failed to load property, uri: {0} append: {1}", uri, append));
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_connection_ctrl_cb")]
        static extern void FDF_set_connection_ctrl_cb(IntPtr cb, IntPtr closure, out IntPtr oldClosure);

        /// <summary>
        /// controlCb may be null. The wrapper then receives control messages and does nothing with
        /// them.
        /// </summary>
        static RTConsumer.ControlMessageDelegate_C controlWrapperCb = null;
        static ControlMessageDelegate controlCb = null;
        static void ControlMessageWrapper(bool is_connected, IntPtr msg, IntPtr closure)
        {
            RTMessage message = new RTMessage(msg);
            // Only the user callback runs under the lock. The RTMessage is built before the lock
            // is taken.
            using (new FDFLockGuard())
            {
                controlCb?.Invoke(is_connected, message);
            }
        }
        public static ControlMessageDelegate SetConnectionCtrlCb(ControlMessageDelegate cb)
        {
            using (new FDFLockGuard())
            {
                ControlMessageDelegate prevCb = controlCb;
                controlCb = cb;
                if (controlWrapperCb == null)
                {
                    // The wrapper delegate is kept in a static field so the garbage collector
                    // cannot collect it while native code still holds its function pointer. It is
                    // created and registered only once; later calls only swap controlCb.
                    controlWrapperCb = new RTConsumer.ControlMessageDelegate_C(ControlMessageWrapper);
                    IntPtr wrapperCbHandle = Marshal.GetFunctionPointerForDelegate(controlWrapperCb);
                    IntPtr oldClosure;
                    FDF_set_connection_ctrl_cb(wrapperCbHandle, IntPtr.Zero, out oldClosure);
                }
                return prevCb;
            }                        
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_get_connection_info")]
        static extern IntPtr FDF_get_connection_info(out UInt32 size);
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_connection_info_str")]
        static extern ErrorCode FDF_set_connection_info_str(IntPtr connection_string);
        public static string ConnInfo
        {
            get
            {
                UInt32 sz;
                // The returned pointer is not freed here. Only sz bytes are read, so the text is
                // not required to be null-terminated.
                IntPtr conninfo_raw = FDF_get_connection_info(out sz);
                if (sz == 0 || conninfo_raw == IntPtr.Zero)
                {
                    return "";
                }
                return Marshal.PtrToStringAnsi(conninfo_raw, (int) sz);

            }

            set
            {
                IntPtr connInfoNative = Marshal.StringToHGlobalAnsi(value ?? "");
                ErrorCode err = FDF_set_connection_info_str(connInfoNative);
                Marshal.FreeHGlobal(connInfoNative);
                // Comparing with 0 treats 0 as success, the same as ErrorCode.NoError in the other
                // setters.
                if (err != 0)
                {
                    throw new DatafeedException(err, 
                        nameof(ConnInfo) + ".set",
                        "Failed to set conn info, connInfo: [excluded]");
                }
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_connection_info_oauth")]
        static extern ErrorCode FDF_set_connection_info_oauth(IntPtr hostPort, IntPtr access_token);
        /// <summary>
        /// Sets connection info for use with OAuth 2.0
        /// </summary>
        /// <param name="hostPort">Null terminated hostname or hostname:port</param>
        /// <param name="accessToken">UUID access token for OAuth authentication</param>
        public static void SetConnInfo(string hostPort, string accessToken)
        {
            IntPtr hostPortNative = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr accessTokenNative = Marshal.StringToHGlobalAnsi(accessToken ?? "");
            ErrorCode err = FDF_set_connection_info_oauth(hostPortNative, accessTokenNative);
            // Buffers are freed before the error check, so a thrown exception does not leak them.
            Marshal.FreeHGlobal(accessTokenNative);
            Marshal.FreeHGlobal(hostPortNative);
            if(err != ErrorCode.NoError)
            {
                throw new DatafeedException(err,
                    nameof(SetConnInfo),
                    "Failed to set conn info, hostPort: " + hostPort);
            }
        }
        
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_connection_info_password")]
        static extern ErrorCode FDF_set_connection_info_password(IntPtr hostPort, IntPtr username, IntPtr password);
        /// <summary>
        /// Sets connection info for use with username and password authentication
        /// </summary>
        /// <param name="hostPort">Null terminated host or host:port pair</param>
        /// <param name="user">User login id</param>
        /// <param name="password">User password</param>
        public static void SetConnInfo(string hostPort, string user, string password)
        {
            IntPtr hostPortNative = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr userNative = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr passwordNative = Marshal.StringToHGlobalAnsi(password ?? "");
            ErrorCode err = FDF_set_connection_info_password(hostPortNative, userNative, passwordNative);
            Marshal.FreeHGlobal(passwordNative);
            Marshal.FreeHGlobal(userNative);
            Marshal.FreeHGlobal(hostPortNative);
            if(err != ErrorCode.NoError)
            {
                throw new DatafeedException(err,
                    nameof(SetConnInfo),
                    "Failed to set conn info, hostPort: " + hostPort + " user: " + user);
            }
        }
        
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_connection_info_all_args")]
        static extern ErrorCode FDF_set_connection_info_all_args(IntPtr hostPort, IntPtr username, IntPtr device_id, IntPtr key, IntPtr counter, IntPtr path, bool force_input, bool machine_account);
        /// <summary>
        /// Sets all connection info for use with username and password authentication
        /// </summary>
        /// <param name="hostPort">Null terminated host name and port, e.g. localhost:9998</param>
        /// <param name="userSerial">User id or serial number. Serial number must be prefixed with the type. Ex. iPhone</param>
        /// <param name="deviceId">Application device id. For Windows use GetOtpDeviceID for .NET, GetOtpDeviceID from libotp for C/C++</param>
        /// <param name="key">The Base32 encoded key</param>
        /// <param name="counter">The counter value</param>
        /// <param name="path">The path to a valid environmnet. Use for authenticating against a different environment</param>
        /// <param name="forceInput">Prompt for username and password if no valid cookie is found</param>
        /// <param name="machineAccount">Authenticate as a machine account</param>
        public static void SetConnInfo(string hostPort, string userSerial, string deviceId,
            string key, string counter, string path, 
            bool forceInput=false, bool machineAccount=true)
        {
            IntPtr hostPortNative = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr userSerialNative = Marshal.StringToHGlobalAnsi(userSerial ?? "");
            IntPtr deviceIDNative = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            IntPtr keyNative = Marshal.StringToHGlobalAnsi(key ?? "");
            IntPtr counterNative = Marshal.StringToHGlobalAnsi(counter ?? "");
            IntPtr pathNative = Marshal.StringToHGlobalAnsi(path ?? "");
            ErrorCode err = FDF_set_connection_info_all_args(hostPortNative, userSerialNative,
                deviceIDNative, keyNative, counterNative, pathNative, forceInput, machineAccount);
            Marshal.FreeHGlobal(pathNative);
            Marshal.FreeHGlobal(counterNative);
            Marshal.FreeHGlobal(keyNative);
            Marshal.FreeHGlobal(deviceIDNative);
            Marshal.FreeHGlobal(userSerialNative);
            Marshal.FreeHGlobal(hostPortNative);
            if(err != ErrorCode.NoError)
            {
                throw new DatafeedException(err,
                    nameof(SetConnInfo),
                    "Failed to set conn info," +
                    "hostPort: " + hostPort + " userSerial: " + userSerial + " deviceId: " + deviceId + " " +
                    String.Format("counter: {0} path: {1} forceInput: {2} machineAccount: {3}",
                        counter, path, forceInput, machineAccount));
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_otp_app_id")]
        static extern ErrorCode FDF_set_otp_app_id(IntPtr app_id);
        /// <summary>
        /// Sets the `app_id` property of an `otp_provider`.
        /// Use with two factor authentication. See `libotp` for details.
        /// </summary>
        /// <param name="appId">Application id obtained using `3FA_app_register.python`</param>
        public static void SetOtpAppId(string appId)
        {
            IntPtr appIdNative = Marshal.StringToHGlobalAnsi(appId ?? "");
            ErrorCode err = FDF_set_otp_app_id(appIdNative);
            Marshal.FreeHGlobal(appIdNative);
            if(err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, 
                    "OtpAppId",
                    "Failed to set otp app id, appId: " + appId);
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_otp_device_id")]
        static extern ErrorCode FDF_set_otp_device_id(IntPtr device_id);
        /// <summary>
        /// Sets the `device_id` property of an `otp_prvider`.
        /// Use with two factor authentication. See `libotp` for details.
        /// </summary>
        /// <param name="deviceId">Device id string, see getProgramGUID</param>
        public static void SetOtpDeviceId(string deviceId)
        {
            IntPtr deviceIdNative = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            ErrorCode err = FDF_set_otp_device_id(deviceIdNative);
            Marshal.FreeHGlobal(deviceIdNative);
            if(err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, 
                    "OtpDeviceId",
                    "Failed to set otp device id, deviceId: " + deviceId);
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_request_passcode")] static extern ErrorCode FDF_request_passcode(IntPtr user, IntPtr serial);
        /// <summary>
        /// Use with two factor authentication. See `libotp` for details.
        /// </summary>
        /// <param name="user">User ID (can be NULL if serial is phone, email, or hostname:port)</param>
        /// <param name="serial">Serial number of device. 4 forms: raw serial number of the user's device (phone,
        ///             laptop, etc.), phone SMS number of the user's device, email address,
        ///             or hostname:port of the datafeed gateway</param>
        public static void RequestPasscode(string user, string serial)
        {
            IntPtr userNative = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr serialNative = Marshal.StringToHGlobalAnsi(serial ?? "");
            ErrorCode err = FDF_request_passcode(userNative, serialNative);
            Marshal.FreeHGlobal(serialNative);
            Marshal.FreeHGlobal(userNative);
            if(err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, 
                    nameof(RequestPasscode), 
                    "Failed to request passcode, user: " + user + " serial: " + serial);
            }
        }
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_get_key_and_counter")] static extern ErrorCode FDF_get_key_and_counter(IntPtr user, IntPtr serial, IntPtr passcode, IntPtr key_counter_out);
        /// <summary>
        /// Get key/counter pair (Admin only)
        /// This function allows an admin to get the Base32 encoded key and the counter value for a device owned by a user.
        /// This is useful if the app is distributed, but the admin already knows which users will be using the app.
        /// By using this function to distribute the key and counter to a user's device, the user won't have to go through
        /// the process of requesting a passcode, and copying over the key/counter.
        /// </summary>
        /// <param name="user">User ID (can be NULL if serial is phone, email, or hostname:port)</param>
        /// <param name="serial">Serial number of device. 4 forms: raw serial number of the user's device (phone,
        ///             laptop, etc.), phone SMS number of the user's device, email address,
        ///             or hostname:port of the datafeed gateway</param>
        /// <param name="passcode">8 digit passcode</param>
        public static KeyCounter GetKeyAndCounter(string user, string serial, string passcode)
        {
            IntPtr userNative = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr serialNative = Marshal.StringToHGlobalAnsi(serial ?? "");
            IntPtr passcodeNative = Marshal.StringToHGlobalAnsi(passcode ?? "");
            // keyCounter is unused. keyCounterOut.mImpl is the buffer the native call fills, and
            // that object is returned.
            KeyCounter keyCounter = new KeyCounter();
            KeyCounter keyCounterOut = new KeyCounter();
            ErrorCode err = FDF_get_key_and_counter(userNative, serialNative, passcodeNative, keyCounterOut.mImpl);
            Marshal.FreeHGlobal(passcodeNative);
            Marshal.FreeHGlobal(serialNative);
            Marshal.FreeHGlobal(userNative);
            if(err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, 
                    nameof(GetKeyAndCounter), 
                    "Failed to get KeyCounter, user: {user} serial: {serial} passcode: {passcode}");
            }
            return keyCounterOut;
        }

        [DllImport("fdsrtc_vc141_x86_win32d")] static extern ErrorCode FDF_connect();
        ///<summary>
        /// Attempts to connect if disconnected
        ///</summary>
        /// <exception cref="DatafeedException">Exception with error code set appropriately,
        /// for example Noconn, Auth, or Host.</exception>
        public static void Connect()
        {
            // The wrapper label is set before every connect, and before the workstation variants
            // too, so native code sees it on each attempt.
            RTConsumer.GetDefault().SetWrapperLabel();
            // Only the remote connect paths print the version. The workstation paths skip it.
            RTVersion.PrintVersion();
            ErrorCode error = FDF_connect();
            if (error != ErrorCode.NoError)
            {
                throw new DatafeedException(error, nameof(Connect), "Failed to connect");
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d")] static extern ErrorCode FDF_connect_async();
        ///<summary>
        /// Attempts to connect asynchronously if disconnected
        ///</summary>
        public static void ConnectAsync()
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            RTVersion.PrintVersion();
            ErrorCode error = FDF_connect_async();
            if (error != ErrorCode.NoError)
            {
                throw new DatafeedException(error, "ConnectAsycn", "Failed to start async connection");
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d")] static extern ErrorCode FDF_workstation_connect();
        /// <summary>
        /// Attempts to connect to the local running CyveLia workstation
        /// </summary>
        /// <exception cref="DatafeedException">Exception with error code set appropriately,
        /// for example Noconn, Auth, or Host.</exception>
        public static void ConnectToWorkstation()
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            ErrorCode error = FDF_workstation_connect();
            if (error != ErrorCode.NoError)
            {
                throw new DatafeedException(error, nameof(ConnectToWorkstation), "Failed to connect to workstation");
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d")] static extern ErrorCode FDF_workstation_connect_username(IntPtr user);
        /// <summary>
        /// Attempts to connect to the local running CyveLia workstation using a username
        /// </summary>
        /// <param name="user">Fully formed windows username e.g. global\\jsmith</param>
        /// <exception cref="DatafeedException">Exception with error code set appropriately,
        /// for example Noconn, Auth, or Host.</exception>        
        public static void ConnectToWorkstation(string user)
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            IntPtr userNative = Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode error = FDF_workstation_connect_username(userNative);
            Marshal.FreeHGlobal(userNative);
            if (error != ErrorCode.NoError)
            {
                throw new DatafeedException(error, 
                    nameof(ConnectToWorkstation), 
                    "Failed to connect to workstation, user: " + user);
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d")] static extern ErrorCode FDF_workstation_connect_async();
        /// <summary>
        /// Attempts to connect to the local running CyveLia workstation asynchronously.
        /// This method is used when the workstation process (FDSAgent) is restarted or to recover
        /// a workstation connection after losing connectivity.
        /// </summary>
        public static void ConnectToWorkstationAsync()
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            ErrorCode error = FDF_workstation_connect_async();
            if (error != ErrorCode.NoError)
            {
                throw new DatafeedException(error, nameof(ConnectToWorkstationAsync), "Failed to start async workstation connection");
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d")] static extern ErrorCode FDF_workstation_connect_async_username(IntPtr user);
        /// <summary>
        /// Attempts to connect to the local running CyveLia workstation asynchronously using a username.
        /// This method is used when the workstation process (FDSAgent) is restarted or to recover
        /// a workstation connection after losing connectivity. Providing a fully formed windows username
        /// is the safest when trying to connect to the workstation.
        /// </summary>
        /// <param name="user">Fully formed windows username e.g. global\\jsmith</param>
        public static void ConnectToWorkstationAsync(string user)
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            IntPtr userNative = Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode error = FDF_workstation_connect_async_username(userNative);
            Marshal.FreeHGlobal(userNative);
            if (error != ErrorCode.NoError)
            {
                throw new DatafeedException(error, 
                    nameof(ConnectToWorkstationAsync), 
                    "Failed to connect to workstation, user: " + user);
            }
        }
        
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_disconnect")] static extern ErrorCode FDF_disconnect();

        /// <summary>
        /// Disconnects from remote or local datafeed.
        /// Disconnection after entitlements error (FDF_ERR_ENTITLE) is
        /// not required (and ignored).
        /// </summary>
        /// <returns></returns>
        public static ErrorCode Disconnect()
        {
            ErrorCode error = FDF_disconnect();
            // The managed subscription table is cleared only when the native disconnect succeeds.
            // After a failed disconnect, callbacks can still find their subscriptions.
            if (error == ErrorCode.NoError)
            {
                using (new FDFLockGuard())
                {
                    subscriptions?.Clear();
                }
            }
            return error;
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_disconnect_keep_registrations")] static extern ErrorCode FDF_disconnect_keep_registrations();
        /// <summary>
        /// Disconnects from remote or local datafeed.
        /// Disconnection after entitlements error (FDF_ERR_ENTITLE) is
        /// not required (and ignored).
        /// </summary>
        /// <returns></returns>
        public static ErrorCode Disconnect(bool keepRegistrations) {
            // When registrations are kept, the table is left intact so subscriptions go on
            // receiving messages under their existing tags after a reconnect.
            ErrorCode error = keepRegistrations ?  FDF_disconnect_keep_registrations() : FDF_disconnect();
            if (!keepRegistrations && error == ErrorCode.NoError) {
                using (new FDFLockGuard()) {
                    subscriptions?.Clear();
                }
            }  
            return error;
        }
        
        [DllImport("fdsrtc_vc141_x86_win32d")][return: MarshalAs(UnmanagedType.I1)] static extern bool FDF_is_connected();
        /// <summary>
        /// Returns true if the connection is currently active, false otherwise
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                return FDF_is_connected();
            }
        }
        
        [DllImport("fdsrtc_vc141_x86_win32d")] static extern IntPtr FDF_get_connected_host();
        /// <summary>
        /// Returns a string with the current connected `host:port`. Returns an
        /// empty string if there is no current connection
        /// </summary>
        public static string ConnectedHost
        {
            get
            {
                IntPtr hostnameRaw = FDF_get_connected_host();
                if (hostnameRaw == IntPtr.Zero)
                {
                    return "";
                }
                return Marshal.PtrToStringAnsi(hostnameRaw);
            }
        }
        
        /// <summary>
        /// Native callback for every subscription. Messages are routed by the tag FDF_request
        /// returned, and the lookup and handler call run under the global FDF lock. A message for a
        /// tag not in the table, for example one already cancelled, is logged at debug level and
        /// dropped.
        /// </summary>
        private static void OnMessageDelegateWrapper(int tag, IntPtr msg, IntPtr rec, IntPtr closure)
        {
            using (new FDFLockGuard())
            {
                // subscriptions stays null until the first Request, so a message before any
                // request is treated as untracked.
                if (subscriptions == null || !subscriptions.ContainsKey(tag))
                {
                    RTLogger.Log(LogLevel.Debug,"Message received for tag which has no associated FDF Subscription");
                    return;
                }
                RTMessage message = new RTMessage(msg);
                RTRecord record = new RTRecord(rec);
                // The Hashtable keys are boxed ints, and ContainsKey with the int tag matches them
                // by value.
                var sub = (RTSubscription) subscriptions[tag];
                sub.MessageHandler(message, record);
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_request")] static extern ErrorCode FDF_request(IntPtr req, IntPtr cb, IntPtr closure, out int tag);
        static RTConsumer.OnMessageDelegate_C msgCbWrapper = null;
        static Hashtable subscriptions = null;
        public static RTSubscription Request(RTRequest req, OnMessageDelegate callback)
        {
            if (req == null)
            {
                throw new DatafeedException(ErrorCode.Inval, 
                    nameof(Request), 
                    $"{nameof(req)} cannot be null", 
                    new ArgumentNullException(nameof(req)));
            }

            // disposed is checked before any native call so a freed request handle is never passed
            // to FDF_request.
            if (req.disposed)
            {
                throw new ObjectDisposedException(nameof(RTRequest));
            }

            // The tag is not known until FDF_request returns, so the wrapper is built first and
            // Tag is assigned afterwards.
            var wrapper = new RTSubscription(req, RTConsumer.GetDefault(), callback);
            using (new FDFLockGuard())
            {
                // The table and the shared delegate are created lazily under the lock, so two
                // concurrent first requests still get a single instance of each.
                if(subscriptions == null) {
                    subscriptions = new Hashtable();
                }
                if (msgCbWrapper == null)
                {
                    // msgCbWrapper lives in a static field so the delegate behind the function
                    // pointer passed to FDF_request stays reachable for as long as native code may
                    // call it. One wrapper serves every subscription, and tags route each message.
                    msgCbWrapper = OnMessageDelegateWrapper;
                }
            }
            IntPtr wrapperCbHandle = Marshal.GetFunctionPointerForDelegate(msgCbWrapper);
            int subId;
            ErrorCode success;
            // The native call and the table update run under one lock, so a message for subId
            // cannot be looked up before the Add below.
            using (new FDFLockGuard())
            {
                success = FDF_request(req.mImpl, wrapperCbHandle, IntPtr.Zero, out subId);
                wrapper.Tag = subId;
                // The subscription is stored when the request succeeds or is queued. NoServ and
                // NoConn mean the request will still deliver under this tag. Hashtable.Add throws
                // if subId is already present.
                if (success == ErrorCode.NoError || success == ErrorCode.NoServ || success == ErrorCode.NoConn)
                {
                    subscriptions.Add(subId, wrapper);
                }
            }
            
            // NoServ and NoConn are not treated as failures. The request stays queued natively, so
            // only a warning is logged and the subscription is returned.
            if(success == ErrorCode.NoServ)
            {
                RTLogger.Log(LogLevel.Warning, $"Unknown service, request queued, req: {req} callback: {callback}");
            }
            else if (success == ErrorCode.NoConn)
            {
                RTLogger.Log(LogLevel.Warning, $"Not connected, request queued, req: {req} callback: {callback}");
            }
            else if (success != ErrorCode.NoError)
            {
                throw new DatafeedException(success, nameof(Request), $"Failed to make request, req: {req} callback: {callback}");
            }
            return wrapper;
        }

        public static void UpdateCallback(RTSubscription sub, OnMessageDelegate callback)
        {
            if(sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, 
                    nameof(UpdateCallback), 
                    $"{nameof(sub)} cannot be null",
                    new ArgumentNullException(nameof(sub)));
            }
            sub.UpdateCallback(callback);
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_cancel")] static extern ErrorCode FDF_cancel(int tag);
        /// <summary>
        /// Cancel a `RTSubscription`
        /// </summary>
        /// <param name="sub"> `DatafeedSubscription` containing tag</param>
        /// <exception cref="DatafeedException">Exception if cancel fails</exception>
        public static void Cancel(RTSubscription sub)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, 
                    nameof(Cancel), 
                    $"{nameof(sub)} cannot be null", 
                    new ArgumentNullException(nameof(sub)));
            }

            // The tag comes from the subscription, so cancelling a subscription whose request
            // failed still passes the stored subId.
            ErrorCode error = FDF_cancel(sub.Tag);
            // The tag is removed only when the native cancel succeeds. On failure the entry stays,
            // so messages for that tag still reach the subscription.
            if (error == ErrorCode.NoError)
            {
                using (new FDFLockGuard())
                {
                    // subscriptions is only created by Request, so a sub passed here is expected
                    // to come from Request.
                    subscriptions.Remove(sub.Tag);
                }
            }

            if (error != ErrorCode.NoError)
            {
                throw new DatafeedException(error, nameof(Cancel), $"Error while canceling sub: {sub}");
            }
        }

        /// <summary>
        /// Retrieve a messages through dispatch
        /// </summary>
        /// <exception cref="DatafeedException">Exception if dispatch fails</exception>
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_dispatch")] static extern ErrorCode FDF_dispatch();
        public static void Dispatch()
        {
            ErrorCode error = FDF_dispatch();
            if (error != ErrorCode.NoError)
            {
                throw new DatafeedException(error, nameof(Dispatch), "Failed to dispatch");
            }
        }

        /// <summary>
        /// Retrieve a messages through dispatch waiting at most a number of milliseconds.
        /// </summary>
        /// <param name="millisecondsWaitTime">Maximum amount of milliseconds to wait for dispatch</param>
        /// <exception cref="DatafeedException">Exception if dispatch fails</exception>
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_dispatch_with_timeout")] static extern ErrorCode FDF_dispatch_with_timeout(int max_wait_time_ms);
        public static void Dispatch(int millisecondsWaitTime)
        {
            ErrorCode error = FDF_dispatch_with_timeout(millisecondsWaitTime);
            if (error != ErrorCode.NoError)
            {
                throw new DatafeedException(error, nameof(Dispatch), $"Failed to dispatch, millisecondsTimeout: {millisecondsWaitTime}");
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_lock")] static extern ErrorCode FDF_lock();
        /// <summary>
        /// Takes the global FDF lock on construction and releases it on Dispose, so it must be used
        /// in a using block. The constructor ignores the result of FDF_lock.
        /// </summary>
        internal class FDFLockGuard : IDisposable
        {
            public FDFLockGuard()
            {
                FDF.FDF_lock();
            }

            public void Dispose()
            {
                FDF.FDF_unlock();
            }
        }

        /// <summary>
        /// Acquire the global FDF lock. If held, no message callbacks or
        /// notify functions will be executed. FDF run-time calls can
        /// always be made from another thread. Each call to Lock should
        /// be matched by a call to Unlock, in the same thread.
        /// </summary>
        /// <exception cref="DatafeedException">Exception containing error code appropriately</exception>
        public static void Lock()
        {
            ErrorCode err = FDF_lock();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, nameof(Lock), "Failed to lock");
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_unlock")] static extern ErrorCode FDF_unlock();
        /// <summary>
        /// Release the global FDF lock acquired by `Lock`. 
        /// The same thread that acquired the lock must release it.
        /// </summary>
        public static void Unlock()
        {
            ErrorCode err = FDF_unlock();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, nameof(Unlock), "Failed to unlock");
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_get_record")] static extern ErrorCode FDF_get_record(int tag, IntPtr rec);
        /// <summary>
        /// Return a `FDF` record after an error occurs.
        /// </summary>
        /// <param name="sub">`FDF` subscription object</param>
        /// <returns>Record that caused an error</returns>
        /// <exception cref="DatafeedException">Exception</exception>
        public static RTRecord GetRecord(RTSubscription sub)
        {
            if (sub == null)
            {
                throw new DatafeedException(
                    ErrorCode.Inval, 
                    nameof(GetRecord), 
                    $"{nameof(sub)} cannot be null", 
                    new ArgumentNullException(nameof(sub)));
            }

            RTRecord record = new RTRecord();
            // A native error from FDF_get_record throws instead of returning an unfilled record.
            ErrorCode ec = FDF_get_record(sub.Tag, record.mImpl);
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, nameof(GetRecord), $"Failed to get record, sub: {sub}");
            }
            return record;
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_get_services")] static extern UInt32 FDF_get_services(IntPtr msg);
        /// <summary>
        /// Get services available.
        /// </summary>
        public static List<string> Services
        {
            get
            {
                RTMessage msg = new RTMessage();
                // The field list is read only when the native count is above zero. A count of zero
                // gives an empty list.
                UInt32 numServices = FDF_get_services(msg.mImpl);
                List<string> services = new List<string>();
                if (numServices > 0)
                {
                    foreach (RTFidField fidField in msg)
                    {
                        services.Add(fidField.Value);
                    }
                }
                return services;
            }
        }

        static RTConsumer.NotifyDelegate_C notifyCbWrapper = null;
        static RTConsumer.NotifyDelegate_C createCbWrapper = null;
        static RTConsumer.NotifyDelegate_C destroyCbWrapper = null;
        static NotifyDelegate notifyCb = null;
        static NotifyDelegate createCb = null;
        static NotifyDelegate destroyCb = null;

        static void NotifyWrapper(IntPtr closure)
        {
            notifyCb?.Invoke();
        }

        static void ThreadCreateWrapper(IntPtr closure)
        {
            createCb?.Invoke();
        }

        static void ThreadDestroyWrapper(IntPtr closure)
        {
            destroyCb?.Invoke();
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_notify_function")] static extern IntPtr FDF_set_notify_function(IntPtr fxn, IntPtr closure);
        [Obsolete("This callback has potential deadlocking issues if consumer methods are called in the callback")]
        public static NotifyDelegate NotifyFunction
        {
            get { return notifyCb; }
            set
            {
                // The delegate is swapped on every set, but the native registration happens only
                // once. Later sets take effect through NotifyWrapper reading notifyCb.
                notifyCb = value;
                if (notifyCbWrapper == null)
                {
                    notifyCbWrapper = NotifyWrapper;
                    // notifyCbWrapper is static so this function pointer stays valid after the
                    // setter returns.
                    IntPtr wrapperCbHandle = Marshal.GetFunctionPointerForDelegate(notifyCbWrapper);
                    FDF_set_notify_function(wrapperCbHandle, IntPtr.Zero);
                }
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_notify_functions")] 
        static extern IntPtr FDF_set_notify_functions(IntPtr fxn, IntPtr closure, IntPtr create_fxn, IntPtr destroy_fx, out IntPtr old_closure);
        /// <summary>
        /// Set global notify function parameters. Callbacks are to run on FDF threads.
        /// Callbacks are optional and not yet used, reserved for future use.
        /// The close parameter is passed only to the notify callbacks, not
        /// the thread create/destroy callbacks. RTConsumer closures are
        /// passed to the message callback.
        /// </summary>
        /// <param name="notifyFunction">Main function</param>
        /// <param name="threadCreateFunction">Callback to indicate when a thread is created</param>
        /// <param name="threadDestroyFunction">Callback to indicate when a thread is destroyed</param>
        /// <returns>The previous notify callback</returns>
        [Obsolete("These callbacks have potential deadlocking issues if consumer methods are called from the callbacks")]
        public static NotifyDelegate SetNotifyFunction(NotifyDelegate notifyFunction,
            NotifyDelegate threadCreateFunction, NotifyDelegate threadDestroyFunction)
        {
            // Unlike the NotifyFunction setter, this method registers all three wrappers natively
            // on every call. No FDF lock is taken around the swap of the static delegates.
            NotifyDelegate previousCb = notifyCb;
            notifyCb = notifyFunction;
            createCb = threadCreateFunction;
            destroyCb = threadDestroyFunction;

            // All three wrapper delegates are kept in static fields for the process lifetime
            // because native threads may call them at any time. Null user callbacks are skipped in
            // the wrappers.
            if (notifyCbWrapper == null)
            {
                notifyCbWrapper = NotifyWrapper;
            }
            if (createCbWrapper == null)
            {
                createCbWrapper = ThreadCreateWrapper;
            }
            if (destroyCbWrapper == null)
            {
                destroyCbWrapper = ThreadDestroyWrapper;
            }

            IntPtr notifyCbHandle = Marshal.GetFunctionPointerForDelegate(notifyCbWrapper);
            IntPtr createCbHandle = Marshal.GetFunctionPointerForDelegate(createCbWrapper);
            IntPtr destroyCbHandle = Marshal.GetFunctionPointerForDelegate(destroyCbWrapper);
            IntPtr oldClosure;
            FDF_set_notify_functions(notifyCbHandle, IntPtr.Zero, createCbHandle, destroyCbHandle, out oldClosure);
            return previousCb;
        }
        
        
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_get_notify_socket")] static extern ErrorCode FDF_get_notify_socket(IntPtr socket);

        // Makes a dummy window associated with the FDF business thread
        // for message processing.
        [DllImport("fdsrtc_vc141_x86_win32d")] static extern ErrorCode FDF_create_mswin_dispatch_window();

        [DllImport("fdsrtc_vc141_x86_win32d")] static extern ErrorCode FDF_destroy_mswin_dispatch_window();

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_enable_Level2Feature")][return: MarshalAs(UnmanagedType.I1)] static extern bool FDF_enable_Level2Feature();
        /// <summary>
        /// Create a mswin dispatch window for dispatching messages.
        /// But you can manage your own message loop and use
        /// NotifyFunction and GetNotifySocket if this function is not
        /// adequate. Creating and destroying a window can take some
        /// milliseconds. If you will do this frequently consider setting
        /// USE_MSDN to 1 (default) and creating and destroying the window
        /// manually. This avoids creating and destroying the window
        /// during each connection and disconnect to the feed.
        /// </summary>
        /// <exception cref="DatafeedException">Exception</exception>
        public static void CreateMsWinDispatchWindow()
        {
            ErrorCode err = FDF_create_mswin_dispatch_window();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "CreateMswinDispatchWindow", "Failed to create mswin dispatch window");
            }
        }

        /// <summary>
        /// This command destroys the window created with CreateMsWinDispatchWindow().
        /// </summary>
        /// <exception cref="DatafeedException">Exception</exception>
        public static void DestroyMsWinDispatchWindow()
        {
            ErrorCode err = FDF_destroy_mswin_dispatch_window();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "DestroyMswinDispatchWindow", "Failed to destroy mswin dispatch window");
            }
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_is_Level2Feature_active")]
        [return: MarshalAs(UnmanagedType.I1)] static extern bool FDF_is_Level2Feature_active();
        /// <summary>
        /// Returns state of Level 2 Feature
        /// </summary>
        public static bool Level2Enabled {
            get {
                return FDF_is_Level2Feature_active();
            }
            set {
                // The bool results of the enable and disable calls are dropped by the setter. Read
                // Level2Enabled to see the state actually reached.
                if(value) {
                    EnableLevel2Feature();
                } else {
                    DisableLevel2Feature();
                }
            }
        }

        static bool EnableLevel2Feature() {
            return FDF_enable_Level2Feature();
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_disable_Level2Feature")][return: MarshalAs(UnmanagedType.I1)] static extern bool FDF_disable_Level2Feature();
        static bool DisableLevel2Feature() {
            return FDF_disable_Level2Feature();
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_enable_OptGreeksFeature")][return: MarshalAs(UnmanagedType.I1)] static extern bool FDF_enable_OptGreeksFeature();
        /// <summary>
        /// Returns or sets the state of the options greeks feature.
        /// </summary>
        /// <returns>bool</returns>
        public static bool OptionsGreeksEnabled {
            get {
                return FDF_is_OptGreeksFeature_active();
            }
            set {
                // As with Level2Enabled, success is not reported by the setter, and the getter
                // asks the native side for the current state.
                if(value) {
                    EnableOptionsGreeksFeature();
                } else {
                    DisableOptionsGreeksFeature();
                }
            }
        }

        static bool EnableOptionsGreeksFeature() {
            return FDF_enable_OptGreeksFeature();
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_disable_OptGreeksFeature")][return: MarshalAs(UnmanagedType.I1)] static extern bool FDF_disable_OptGreeksFeature();
        static bool DisableOptionsGreeksFeature() {
            return FDF_disable_OptGreeksFeature();
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_is_OptGreeksFeature_active")]
        [return: MarshalAs(UnmanagedType.I1)] static extern bool FDF_is_OptGreeksFeature_active();
        
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_send_unchanged_fields")] static extern void FDF_set_send_unchanged_fields(bool enable);
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_get_send_unchanged_fields")]
        [return: MarshalAs(UnmanagedType.I1)] static extern bool FDF_get_send_unchanged_fields();
        /// <summary>
        /// Set send unchanged fields to consumer.
        /// </summary>
        /// <returns>bool</returns>
        public static bool SendUnchangedFields {
            get {
                return FDF_get_send_unchanged_fields();
            }
            set {
                FDF_set_send_unchanged_fields(value);
            }
        }
        
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_http_proxy")][return: MarshalAs(UnmanagedType.I1)] static extern bool FDF_set_http_proxy(IntPtr proxy_host);
        /// <summary>
        /// Sets the HTTP PROXY server. This function must be called
        /// before FDF_connect_async or FDF_connect. To turn off proxy
        /// set proxy to empty. FDF periodically checks the
        /// REAL_TIME_PROXY_HOST_PORT environment variable. If none of
        /// these functions are not called and environment variable is
        /// NOT set then the default WinInetQueryOption is used.
        /// </summary>
        /// <param name="proxyHost">eg. proxy.example.com:80</param>
        /// <returns></returns>
        public static bool SetHttpProxy(string proxyHost)
        {
            IntPtr proxyHostNative = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            // Native code gets a copy-in string that is freed right after the call. A null
            // proxyHost is sent as an empty string.
            bool ret = FDF_set_http_proxy(proxyHostNative);
            Marshal.FreeHGlobal(proxyHostNative);
            return ret;
        }

        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_http_proxy_with_password")]
        [return: MarshalAs(UnmanagedType.I1)] static extern bool FDF_set_http_proxy_with_password(IntPtr proxy_host, IntPtr proxy_user, IntPtr proxy_password);
        /// <summary>
        /// Sets the HTTP PROXY server. This function must be called
        /// before FDF_connect_async or FDF_connect. If proxy requires
        /// username/password authentication (Basic), they can be
        /// specified here. To turn off proxy set host,user and password
        /// to empty string. FDF periodically checks the
        /// REAL_TIME_PROXY_HOST_PORT environment variable. If none of
        /// these functions are not called and environment variable is
        /// NOT set then the default WinInetQueryOption is used.
        /// </summary>
        /// <param name="proxyHost">eg. proxy.example.com:80</param>
        /// <param name="proxyUser">user name</param>
        /// <param name="proxyPassword">user password</param>
        /// <returns></returns>
        public static bool SetHttpProxy(string proxyHost, string proxyUser, string proxyPassword)
        {
            IntPtr proxyHostNative = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            IntPtr proxyUserNative = Marshal.StringToHGlobalAnsi(proxyUser ?? "");
            IntPtr proxyPasswordNative = Marshal.StringToHGlobalAnsi(proxyPassword ?? "");
            // Passing empty strings for all three turns the proxy off, and null arguments become
            // empty strings here.
            bool ret = FDF_set_http_proxy_with_password(proxyHostNative, proxyUserNative, proxyPasswordNative);
            Marshal.FreeHGlobal(proxyPasswordNative);
            Marshal.FreeHGlobal(proxyUserNative);
            Marshal.FreeHGlobal(proxyHostNative);
            return ret;
        }


        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_set_high_water_mark")] static extern void FDF_set_high_water_mark(UInt32 high_water_mark);
        
        /// <summary>
        /// DEPRECATED function, use API property "property.realtime.high_water_mark"
        /// Sets how the high water mark for the message queue.
        /// Optional. If the system cannot keep up with the message
        /// generating rate while the message queue reaches this size
        /// updates will be dropped and RERROR will be thrown.
        /// </summary>
        public static uint HighWaterMark
        {
            get
            {
                return FDF_get_high_water_mark();
            }

            set
            {
                // The value is sent natively unchanged. The getter reads it back from native code,
                // so it reflects any value set through the property as well.
                FDF_set_high_water_mark(value);
            }
        }
        
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_get_high_water_mark")]
        [return: MarshalAs(UnmanagedType.U4)] static extern UInt32 FDF_get_high_water_mark();
        
        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_message_queue_size")]
        [return: MarshalAs(UnmanagedType.U4)] static extern UInt32 FDF_message_queue_size();
        /// <summary>
        /// The number of messages queued
        /// </summary>
        public static ulong MessageQueueSize
        {
            get
            {
                // The native count is widened from UInt32 to ulong, so it never exceeds
                // uint.MaxValue.
                return FDF_message_queue_size();
            }
        }


        [DllImport("fdsrtc_vc141_x86_win32d", EntryPoint = "FDF_clear_queue")] static extern void FDF_clear_queue();
        /// <summary>
        /// Clears the update queue.
        /// Can be used to start a new snapshot when the system cannot
        /// keep up with the update rate.
        /// </summary>
        public static void ClearQueue()
        {
            FDF_clear_queue();
        }
    }
}
