using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{

    /// <summary>
    ///  FDF - Primary consumer API for CyveLia Datafeed
    /// </summary>
    public class FDF
    {

        /// <summary>
        /// Scoped holder of the native datafeed lock: the constructor takes it and Dispose releases
        /// it, so it must only be used in a using block or the lock is never released. The return
        /// codes of lock and unlock are ignored here, unlike Lock() and Unlock() below.
        /// </summary>
        internal class FDFLockGuard : IDisposable
        {
            public FDFLockGuard()
            {
                FDF_lock();
            }
            public void Dispose()
            {
                FDF_unlock();
            }
        }

        /// <summary>
        /// Buffer capacity for GetProperty, excluding the terminating null; GetProperty allocates
        /// one extra byte, so the native side gets 256 bytes when this is 255.
        /// </summary>
        public static int MAX_PROPERTY_SIZE = 255;

        // this is a local hold for the message wrapper delegate not to be be garbage collected
        private static CyveLia.Datafeed.RTConsumer.OnMessageDelegate_C msgCbWrapper;
        // This is a local holder for subscriptions
        private static Hashtable subscriptions;
        // Local holders for callbacks
        private static ControlMessageDelegate controlCb;
        /// <summary>
        /// The wrapper delegates are kept in static fields because native code holds only the raw
        /// function pointer; if the delegate were collected, the next native call into it would
        /// jump into freed memory.
        /// </summary>
        private static CyveLia.Datafeed.RTConsumer.ControlMessageDelegate_C controlWrapperCb;
        private static NotifyDelegate notifyCb;
        private static NotifyDelegate createCb;
        private static NotifyDelegate destroyCb;
        /// <summary>
        /// Each wrapper is created once and never replaced, so the function pointer handed to
        /// native code stays valid for the life of the process. Changing a callback only swaps the
        /// managed delegate the wrapper forwards to.
        /// </summary>
        private static CyveLia.Datafeed.RTConsumer.NotifyDelegate_C notifyCbWrapper;
        private static CyveLia.Datafeed.RTConsumer.NotifyDelegate_C createCbWrapper;
        private static CyveLia.Datafeed.RTConsumer.NotifyDelegate_C destroyCbWrapper;

        // C Impls
        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U8)]
        static extern ulong FDF_get_property(IntPtr name, IntPtr dest, IntPtr def_val);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern void FDF_set_property(IntPtr name, IntPtr value);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_load_property(IntPtr uri, [MarshalAs(UnmanagedType.I1)]bool append);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern void FDF_set_connection_ctrl_cb(IntPtr cb, IntPtr closure, out IntPtr old_closure);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern IntPtr FDF_get_connection_info(out UInt64 size);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_set_connection_info_str(IntPtr connection_string);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_set_connection_info_oauth(IntPtr hostPort, IntPtr access_token);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_set_connection_info_password(IntPtr hostPort, IntPtr username, IntPtr password);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_set_connection_info_all_args(IntPtr hostPort, IntPtr username, IntPtr device_id, IntPtr key, IntPtr counter, IntPtr path, [MarshalAs(UnmanagedType.I1)]bool force_input, [MarshalAs(UnmanagedType.I1)]bool machine_account);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_set_otp_app_id(IntPtr app_id);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_set_otp_device_id(IntPtr device_id);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_request_passcode(IntPtr user, IntPtr serial);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_get_key_and_counter(IntPtr user, IntPtr serial, IntPtr passcode, IntPtr key_counter_out);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_connect();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_connect_async();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_disconnect();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_disconnect_keep_registrations();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_is_connected();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern IntPtr FDF_get_connected_host();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_workstation_connect();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_workstation_connect_username(IntPtr user);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_workstation_connect_async();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_workstation_connect_async_username(IntPtr user);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_request(IntPtr req, IntPtr cb, IntPtr closure, out Int32 tag);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_cancel(Int32 tag);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_dispatch();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_dispatch_with_timeout(Int32 max_wait_time_ms);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_lock();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_unlock();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_get_record(int tag, IntPtr rec);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern UInt64 FDF_get_services(IntPtr msg);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern IntPtr FDF_set_notify_function(IntPtr fxn, IntPtr closure);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern IntPtr FDF_set_notify_functions(IntPtr fxn, IntPtr closure, IntPtr create_fxn, IntPtr destroy_fx, out IntPtr old_closure);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_get_notify_socket(IntPtr socket);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_create_mswin_dispatch_window();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern ErrorCode FDF_destroy_mswin_dispatch_window();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_enable_Level2Feature();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_disable_Level2Feature();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_is_Level2Feature_active();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_enable_OptGreeksFeature();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_disable_OptGreeksFeature();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_is_OptGreeksFeature_active();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern void FDF_set_send_unchanged_fields([MarshalAs(UnmanagedType.I1)]bool enable);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_get_send_unchanged_fields();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_set_http_proxy(IntPtr proxy_host);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_set_http_proxy_with_password(IntPtr proxy_host, IntPtr proxy_user, IntPtr proxy_password);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern void FDF_set_high_water_mark([MarshalAs(UnmanagedType.U4)]UInt32 high_water_mark);

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern UInt32 FDF_get_high_water_mark();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U8)]
        static extern UInt64 FDF_message_queue_size();

        [DllImport("fdsrtc_vc143_win64", CharSet = CharSet.Ansi)]
        static extern void FDF_clear_queue();

        /// <summary>
        ///  Gets a property value.
        /// </summary>
        /// <param name="name">The name of the property to query</param>
        /// <param name="defaultValue">If a default value was provided by set_property, use that.  Otherwise, use this in the case that defaults from the .ini files aren't found.</param>
        /// <returns></returns>
        public static string GetProperty(string name, string defaultValue = "")
        {
            IntPtr ptr_name = Marshal.StringToHGlobalAnsi(name ?? "");
            // One byte beyond MAX_PROPERTY_SIZE leaves room for the null terminator, e.g. 255
            // characters plus 1 gives a 256 byte buffer.
            IntPtr ptr_tmp = Marshal.AllocHGlobal(MAX_PROPERTY_SIZE + 1);
            IntPtr dest_def = Marshal.StringToHGlobalAnsi(defaultValue ?? "");
            // The native call fills ptr_tmp and returns the number of characters written; a return
            // of 0 means nothing was found, and the managed defaultValue is returned instead.
            ulong retLen = FDF_get_property(ptr_name, ptr_tmp, dest_def);

            String retText;
            if (retLen > 0 && ptr_tmp != IntPtr.Zero)
                retText = Marshal.PtrToStringAnsi(ptr_tmp, (int)retLen);
            else
                retText = defaultValue;

            // All three buffers are freed only after the text has been copied out of ptr_tmp;
            // freeing first would read released memory. An exception before this point would leak
            // them.
            Marshal.FreeHGlobal(dest_def);
            Marshal.FreeHGlobal(ptr_tmp);
            Marshal.FreeHGlobal(ptr_name);
            return retText;
        }

        /// <summary>
        /// Sets the value of a property, overriding any reference to a .ini file.
        /// </summary>
        /// <param name="name">Name of the property to modify</param>
        /// <param name="value">New value to set the property to.  Setting this to NULL returns the specified property back to using the values from .ini files.</param>
        public static void SetProperty(string name, string value)
        {
            IntPtr ptr_name = Marshal.StringToHGlobalAnsi(name ?? "");
            // A null value is sent as an empty string, never as a null pointer, so the native side
            // cannot tell "clear to .ini value" apart from an empty value here.
            IntPtr ptr_value = Marshal.StringToHGlobalAnsi(value ?? "");
            FDF_set_property(ptr_name, ptr_value);
            Marshal.FreeHGlobal(ptr_value);
            Marshal.FreeHGlobal(ptr_name);
        }

        /// <summary>
        /// Loads properties from the CyveLia ini property format file at the given URI.
        /// If append is true, append new properties into the datafeed property file 
        /// set. If append is false, clear these values before loading new properties. 
        /// When append is false, it's a good idea to set any properties of interest 
        /// after loading property files.
        /// </summary>
        /// <param name="uri">URI of property file to load</param>
        /// <param name="append"></param>
        /// <exception cref="DatafeedException">Thrown if an error occurs while loading properties</exception>
        public static void LoadProperty(string uri, bool append)
        {
            IntPtr ptr_uri = Marshal.StringToHGlobalAnsi(uri ?? "");
            ErrorCode ec = FDF_load_property(ptr_uri, append);
            // The URI buffer is freed before the error check so that a failure does not leak it.
            Marshal.FreeHGlobal(ptr_uri);
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "LoadProperty", $"Failed to load property, uri: {uri} append: {append}");
        }

        /// <summary>
        /// Native callback for connection status. The message is wrapped before the lock is taken,
        /// and the caller's callback runs under the datafeed lock, so it must not call back into
        /// APIs that wait on that lock from another thread.
        /// </summary>
        static void ControlMessageWrapper(bool is_connected, IntPtr msg, IntPtr closure)
        {
            RTMessage message = new RTMessage(msg);
            // acquire lock
            using (new FDFLockGuard())
            {
                // do callback
                controlCb?.Invoke(is_connected, message);
            }
            // release lock
        }

        /// <summary>
        /// Registers a callback for control messages sent from the datafeed. Control 
        /// messages indicate the status of the connection.
        /// The new callback will override and replace the previous callback if any.
        /// </summary>
        /// <param name="cb">Callback to handle every control message</param>
        /// <returns>Previous callback set</returns>
        public static ControlMessageDelegate SetConnectionCtrlCb(ControlMessageDelegate cb)
        {
            using (new FDFLockGuard())
            {
                // save previous callback
                ControlMessageDelegate prev = controlCb;
                // set callback
                controlCb = cb;
                // The native registration happens only on the first call; later calls just replace
                // controlCb, which the existing wrapper reads on each message. Passing null leaves
                // the wrapper registered but makes it a no-op.
                if(controlWrapperCb == null)
                {
                    controlWrapperCb = new CyveLia.Datafeed.RTConsumer.ControlMessageDelegate_C(ControlMessageWrapper);
                    IntPtr cb_ptr = Marshal.GetFunctionPointerForDelegate(controlWrapperCb);                    
                    // The previous native closure is discarded because this wrapper always
                    // registers with a zero closure.
                    FDF_set_connection_ctrl_cb(cb_ptr, IntPtr.Zero, out _);
                }
                return prev;
            }
        }

        /// <summary>
        ///  Get Connection Info
        /// </summary>
        /// <returns>The connection info that was passed in, including registry lookup options, if provided</returns>
        public static string ConnInfo
        {
            get
            {
                // The returned pointer is read but not freed here, so it remains owned by the
                // native library. A length of 0 or a null pointer yields an empty string.
                IntPtr ptr_cs = FDF_get_connection_info(out ulong len);
                if (len <= 0 || ptr_cs == IntPtr.Zero)
                    return "";
                // The length is narrowed to int; it is assumed to fit, since a value above
                // int.MaxValue would wrap negative.
                return Marshal.PtrToStringAnsi(ptr_cs, (int)len);
            }
            set
            {
                IntPtr ptr_cs = Marshal.StringToHGlobalAnsi(value ?? "");
                ErrorCode ec = FDF_set_connection_info_str(ptr_cs);
                Marshal.FreeHGlobal(ptr_cs);
                if(ec != ErrorCode.NoError)
                    throw new DatafeedException(ec, "ConnInfo.set", "Failed to set conn info, connInfo: [excluded]");
            }
        }

        /// <summary>
        /// Sets the datafeed connection info.
        /// </summary>
        /// <param name="hostPort">Datafeed host, port and direction (push/request)</param>
        /// <param name="accessToken">Datafeed access token</param>
        /// <exception cref="DatafeedException">Thrown when connection info fails to be set</exception>
        public static void SetConnInfo(string hostPort, string accessToken)
        {
            IntPtr ptrHostPort = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr ptrAccessToken = Marshal.StringToHGlobalAnsi(accessToken ?? "");
            ErrorCode ec = FDF_set_connection_info_oauth(ptrHostPort, ptrAccessToken);
            Marshal.FreeHGlobal(ptrAccessToken);
            Marshal.FreeHGlobal(ptrHostPort);
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "SetConnInfo", "Failed to set conn info, hostPort: " + hostPort);
        }

        /// <summary>
        /// Sets the datafeed connection info. 
        /// </summary>
        /// <param name="hostPort">Datafeed host, port and direction (push/request)</param>
        /// <param name="user">username or account name (colon seperated domain + username)</param>
        /// <param name="password">password</param>
        /// <exception cref="DatafeedException">Thrown when connection info fails to be set</exception>
        public static void SetConnInfo(string hostPort, string user, string password)
        {
            IntPtr ptrHostPort = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr ptrUser = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr ptrPassword = Marshal.StringToHGlobalAnsi(password ?? "");
            ErrorCode ec = FDF_set_connection_info_password(ptrHostPort, ptrUser, ptrPassword);
            // Buffers are released in reverse order of allocation, before any exception is thrown,
            // so no path leaks them.
            Marshal.FreeHGlobal(ptrPassword);
            Marshal.FreeHGlobal(ptrUser);
            Marshal.FreeHGlobal(ptrHostPort);
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "SetConnInfo", "Failed to set conn info, hostPort: " + hostPort + " user: " + user);
        }

        /// <summary>
        /// Sets the datafeed connection info.
        /// </summary>
        /// <param name="hostPort">Datafeed host, port and direction</param>
        /// <param name="userSerial">username or account name</param>
        /// <param name="deviceId">Application Registration Id</param>
        /// <param name="key">Encryption Key</param>
        /// <param name="counter">One Time Password (OTP) counter provided by counter API call</param>
        /// <param name="path">Path for .ini files - secure files will be written here if this is not provided</param>
        /// <param name="forceInput">Force console credential prompt</param>
        /// <param name="machineAccount">Query user information from machine</param>
        public static void SetConnInfo(string hostPort, string userSerial, string deviceId, string key, string counter, string path, bool forceInput=false, bool machineAccount=true)
        {
            IntPtr ptrHostPort = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr ptrUserSerial = Marshal.StringToHGlobalAnsi(userSerial ?? "");
            IntPtr ptrDeviceId = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            IntPtr ptrKey = Marshal.StringToHGlobalAnsi(key ?? "");
            IntPtr ptrCounter = Marshal.StringToHGlobalAnsi(counter ?? "");
            IntPtr ptrPath = Marshal.StringToHGlobalAnsi(path ?? "");
            // Null arguments become empty strings; forceInput and machineAccount are marshalled as
            // one-byte booleans to match the native signature.
            ErrorCode ec = FDF_set_connection_info_all_args(ptrHostPort, ptrUserSerial, ptrDeviceId, ptrKey, ptrCounter, ptrPath, forceInput, machineAccount);
            Marshal.FreeHGlobal(ptrPath);
            Marshal.FreeHGlobal(ptrCounter);
            Marshal.FreeHGlobal(ptrKey);
            Marshal.FreeHGlobal(ptrDeviceId);
            Marshal.FreeHGlobal(ptrUserSerial);
            Marshal.FreeHGlobal(ptrHostPort);
            // The key is deliberately left out of the exception text while the other arguments are
            // listed.
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "SetConnInfo", "Failed to set conn info," +
                    $"hostPort: {hostPort} userSerial: {userSerial} deviceId: {deviceId} " +
                    $"counter: {counter} path: {path} forceInput: {forceInput} machineAccount: {machineAccount}");
        }

        /// <summary>
        /// Sets the Otp Application Id.  Each Application Registration uses a unique ID to identify the application.
        /// </summary>
        /// <param name="appId">Application Registration Id</param>
        public static void SetOtpAppId(string appId)
        {
            IntPtr ptrAppId = Marshal.StringToHGlobalAnsi(appId ?? "");
            ErrorCode ec = FDF_set_otp_app_id(ptrAppId);
            Marshal.FreeHGlobal(ptrAppId);
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "OtpAppId", "Failed to set otp app id, appId: " + appId);
        }

        /// <summary>
        /// Sets the Otp Device Id.  Each Application Registration uses a unique ID to identify the application.
        /// </summary>
        /// <param name="deviceId">Application Registration Id</param>
        public static void SetOtpDeviceId(string deviceId)
        {
            IntPtr ptrDeviceId = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            ErrorCode ec = FDF_set_otp_device_id(ptrDeviceId);
            Marshal.FreeHGlobal(ptrDeviceId);
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "OtpDeviceId", "Failed to set otp device id, deviceId: " + deviceId);
        }

        /// <summary>
        /// Requests a passcode for a username and serial number.
        /// The passcode provided can be used as an argument to GetKeyAndCounter to retrieve a OTP key and counter
        /// </summary>
        /// <param name="user">Username or account name (colon seperated domain + username)</param>
        /// <param name="serial">Token serial number</param>
        public static void RequestPasscode(string user, string serial)
        {
            IntPtr ptrUser = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr ptrSerial = Marshal.StringToHGlobalAnsi(serial ?? "");
            ErrorCode ec = FDF_request_passcode(ptrUser, ptrSerial);
            Marshal.FreeHGlobal(ptrSerial);
            Marshal.FreeHGlobal(ptrUser);
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "RequestPasscode", "Failed to request passcode, user: " + user + " serial: " + serial);
        }

        /// <summary>
        /// Return the key and counter given a user, serial number and passcode.
        /// The key and counter are generally used as parameters to other datafeed calls
        /// such as SetConnInfo
        /// </summary>
        /// <param name="user">Username or account name (colon seperated domain + username)</param>
        /// <param name="serial">Token serial number</param>
        /// <param name="passcode">The passcode returned from the RequestPasscode api call</param>
        /// <returns></returns>
        public static KeyCounter GetKeyAndCounter(string user, string serial, string passcode)
        {
            IntPtr ptrUser = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr ptrSerial = Marshal.StringToHGlobalAnsi(serial ?? "");
            IntPtr ptrPasscode = Marshal.StringToHGlobalAnsi(passcode ?? "");
            // this is freed by KeyCounter.Free() in C#
            KeyCounter ret = new KeyCounter();
            KeyCounter keyCounterOut = new KeyCounter();
            // The native call writes the key and counter into the buffer owned by keyCounterOut,
            // which must be released through KeyCounter.Free.
            ErrorCode ec = FDF_get_key_and_counter(ptrUser, ptrSerial, ptrPasscode, keyCounterOut.mImpl);
            Marshal.FreeHGlobal(ptrPasscode);
            Marshal.FreeHGlobal(ptrSerial);
            Marshal.FreeHGlobal(ptrUser);
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "GetKeyAndCounter", "Failed to get KeyCounter, user: {user} serial: {serial} passcode: {passcode}");
            return keyCounterOut;
        }

        /// <summary>
        /// Connects to the Datafeed by reading connect info from the local properties file.
        /// Will subscribe to any pending sub requests.
        /// </summary>
        public static void Connect()
        {
            // set filter, if neccessary, for Debug Logging
            CyveLia.Datafeed.RTConsumer.GetDefault().SetWrapperLabel();

            // The version is printed on every direct connect, before the connection attempt, so it
            // appears even when connecting fails.
            RTVersion.PrintVersion();
            ErrorCode ec = FDF_connect();
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "Connect", "Failed to connect");
        }

        /// <summary>
        /// Starts a connection without waiting for it to complete; the outcome arrives later
        /// through the control message callback, so a return without exception only means the
        /// attempt was started.
        /// </summary>
        public static void ConnectAsync()
        {
            // set filter, if neccessary, for Debug Logging
            CyveLia.Datafeed.RTConsumer.GetDefault().SetWrapperLabel();

            RTVersion.PrintVersion();
            ErrorCode ec = FDF_connect_async();
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "ConnectAsycn", "Failed to start async connection");
        }

        /// <summary>
        /// Connects to the Datafeed through the local CyveLia workstation.
        /// The workstation must be running.
        /// </summary>
        /// <exception cref="DatafeedException">Thrown when the connection is unable to connect to the workstation, if its already connected, if it failed</exception>
        public static void ConnectToWorkstation()
        {
            // set filter, if neccessary, for Debug Logging
            CyveLia.Datafeed.RTConsumer.GetDefault().SetWrapperLabel();

            ErrorCode ec = FDF_workstation_connect();
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "ConnectToWorkstation", "Failed to connect to workstation");
        }

        /// <summary>
        /// Connects to the Datafeed through the local CyveLia workstation.
        /// The workstation must be running.
        /// </summary>
        /// <param name="user">Username or account name (colon seperated domain + username)</param>
        /// <exception cref="DatafeedException">Thrown when the connection is unable to connect to the workstation, if its already connected, if it failed</exception>
        public static void ConnectToWorkstation(string user)
        {
            // set filter, if neccessary, for Debug Logging
            CyveLia.Datafeed.RTConsumer.GetDefault().SetWrapperLabel();

            IntPtr ptr_user = Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode ec = FDF_workstation_connect_username(ptr_user);
            Marshal.FreeHGlobal(ptr_user);
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "ConnectToWorkstation", "Failed to connect to workstation, user: " + user);
        }

        /// <summary>
        /// Asynchronous form of ConnectToWorkstation; success here only means the attempt started.
        /// </summary>
        public static void ConnectToWorkstationAsync()
        {
            // set filter, if neccessary, for Debug Logging
            CyveLia.Datafeed.RTConsumer.GetDefault().SetWrapperLabel();

            ErrorCode ec = FDF_workstation_connect_async();
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "ConnectToWorkstationAsync", "Failed to start async workstation connection");
        }

        public static void ConnectToWorkstationAsync(string user)
        {
            // set filter, if neccessary, for Debug Logging
            CyveLia.Datafeed.RTConsumer.GetDefault().SetWrapperLabel();

            IntPtr ptr_user = Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode ec = FDF_workstation_connect_async_username(ptr_user);
            Marshal.FreeHGlobal(ptr_user);
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "ConnectToWorkstationAsync", "Failed to connect to workstation, user: " + user);
        }

        /// <summary>
        /// Disconnects from the datafeed. Will fail if it was not connected.
        /// </summary>
        public static ErrorCode Disconnect()
        {
            // Subscriptions are dropped locally only when the native disconnect succeeds, so a
            // failed disconnect keeps the tag map in step with native state.
            ErrorCode res = FDF_disconnect();
            // clear subs
            if (res == ErrorCode.NoError)
            {
                // clear subscrition hold locking
                using (new FDFLockGuard())
                {
                    subscriptions?.Clear();
                }
            }
            return res;
        }

        /// <summary>
        /// Disconnects from the datafeed. Will fail if it was not connected.
        /// </summary>
        public static ErrorCode Disconnect(bool keepRegistrations)
        {
            ErrorCode res;
            // Keeping registrations leaves the native requests in place, so the local subscription
            // map is kept as well, letting messages after a reconnect still find their handlers.
            if (keepRegistrations)
                res = FDF_disconnect_keep_registrations();
            else
                res = FDF_disconnect();
            // clear subs
            if (!keepRegistrations && res == ErrorCode.NoError)
            {
                // clear subscrition hold locking
                using (new FDFLockGuard())
                {
                    subscriptions?.Clear();
                }
            }
            return res;
        }

        /// <summary>
        /// Checks connection
        /// </summary>
        public static bool IsConnected
        {
            get { return FDF_is_connected(); }
        }

        /// <summary>
        /// Returns the connected datafeed host.  Useful when using SetConnInfo with multiple hosts
        /// </summary>
        public static string ConnectedHost
        {
            get
            {
                IntPtr host = FDF_get_connected_host();
                if (host == IntPtr.Zero)
                    return "";
                // The host string is copied up to its null terminator and the native pointer is
                // not freed here.
                return Marshal.PtrToStringAnsi(host);
            }
        }

        /// <summary>
        /// Callback wrapper
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="msg"></param>
        /// <param name="rec"></param>
        /// <param name="closure"></param>
        static void OnMessageDelegateWrapper(int tag, IntPtr msg, IntPtr rec, IntPtr closure)
        {
            // acquire lock
            using (new FDFLockGuard())
            {
                // A message can arrive for a tag that was cancelled or cleared by Disconnect; such
                // messages are logged and dropped.
                if (subscriptions == null || !subscriptions.ContainsKey(tag))
                {
                    RTLogger.Log(LogLevel.Debug, "Message received for tag which has no associated FDF Subscription");
                    return;
                }
                // Message and record objects are built only after the tag is known to be tracked.
                RTMessage message = new RTMessage(msg);
                RTRecord record = new RTRecord(rec);
                // get the subscription, do callback
                ((RTSubscription)subscriptions[tag]).MessageHandler(message, record);
            }
            // release lock
        }

        /// <summary>
        /// Makes a request to the datafeed.  If connected, it will be submited to the datafeed.  If not connected, it will be queued for later.
        /// </summary>
        /// <param name="req">Request object.  Will throw DatafeedException if it is null</param>
        /// <param name="callback">Callback function for messages.  Callbacks can be updated by UpdateCallback</param>
        /// <returns></returns>
        public static RTSubscription Request(RTRequest req, OnMessageDelegate callback)
        {
            if(req == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "Request", "req cannot be null", new ArgumentNullException(nameof(req)));
            }
            if (req.disposed)
            {
                throw new ObjectDisposedException(nameof(RTRequest));
            }
            
            // create sub
            RTSubscription subInf = new RTSubscription(req, RTConsumer.GetDefault(), callback);

            ErrorCode ec;
            //FDF_request
            using (new FDFLockGuard())
            {
                // The map and wrapper are created lazily under the lock so that two threads
                // calling Request at once do not create them twice.
                if (subscriptions == null)
                {
                    subscriptions = new Hashtable();
                }
                if (msgCbWrapper == null)
                {
                    msgCbWrapper = new CyveLia.Datafeed.RTConsumer.OnMessageDelegate_C(OnMessageDelegateWrapper);
                }
                // The native request is made under the lock, so a message for the new tag waits in
                // OnMessageDelegateWrapper until the tag has been added below.
                IntPtr callback_ptr = Marshal.GetFunctionPointerForDelegate(msgCbWrapper);
                ec = FDF_request(req.mImpl, callback_ptr, IntPtr.Zero, out int tag);
                // The tag is recorded and the subscription tracked before the error code is checked,
                // so a request that is queued still receives its messages later.
                subInf.Tag = tag;
                // add to sub tracker, unless the request failed outright
                if (ec == ErrorCode.NoError || ec == ErrorCode.NoServ || ec == ErrorCode.NoConn)
                {
                    subscriptions.Add(tag, subInf);
                }
            }

            // No service and no connection are not errors: the native side queues the request, so
            // the subscription is returned and only a warning is logged.
            if (ec == ErrorCode.NoServ)
            {
                RTLogger.Log(LogLevel.Warning, $"Unknown service, request queued, req: {req} callback: {callback}");
            }
            else if (ec == ErrorCode.NoConn)
            {
                RTLogger.Log(LogLevel.Warning, $"Not connected, request queued, req: {req} callback: {callback}");
            }
            else if (ec != ErrorCode.NoError)
            {
                // On any other error the subscription was not added to the map.
                throw new DatafeedException(ec, "Request", $"Failed to make request, req: {req} callback: {callback}");
            }
            return subInf;
        }

        /// <summary>
        /// Updates the callback of a sub.after a sub is made.
        /// </summary>
        /// <param name="sub">Subscription being updated</param>
        /// <param name="callback">Its new callback function</param>
        public static void UpdateCallback(RTSubscription sub, OnMessageDelegate callback)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "UpdateCallback", "sub cannot be null", new ArgumentNullException(nameof(sub)));
            }
            sub.UpdateCallback(callback);
        }

        /// <summary>
        /// Cancel a subscription
        /// </summary>
        /// <param name="sub"></param>
        public static void Cancel(RTSubscription sub)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "Cancel", "sub cannot be null", new ArgumentNullException(nameof(sub)));
            }
            // The local entry is removed only after a successful native cancel, so a failed cancel
            // leaves the subscription tracked and still receiving messages.
            ErrorCode ec = FDF_cancel(sub.Tag);
            if(ec == ErrorCode.NoError)
            {
                using (new FDFLockGuard())
                {
                    // subscriptions is not checked for null here; it is non-null once any Request
                    // has run.
                    subscriptions.Remove(sub.Tag);
                }
            }
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "Cancel", $"Error while canceling sub: {sub}");

        }

        /// <summary>
        /// Dispatch pending messages. Dispatch helps the client remain cognizant of the state of the RTConsumer. Makes callbacks, if any.
        /// It is recommended that clients run FDF_dispatch on a frequent cadence.
        /// </summary>
        public static void Dispatch()
        {
            ErrorCode ec = FDF_dispatch();
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "Dispatch", "Failed to dispatch");

        }

        /// <summary>
        /// Dispatch pending messages. Dispatch helps the client remain cognizant of the state of the RTConsumer. Makes callbacks, if any.
        /// If no messages are queued, it will perform a select of up to millisecondsWaitTime and return a status code that indicates this no-op event. This allows for a CPU cycle saving alternative to a busy loop of FDF_dispatch calls.
        /// </summary>
        public static void Dispatch(int millisecondsWaitTime)
        {
            ErrorCode ec = FDF_dispatch_with_timeout(millisecondsWaitTime);
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "Dispatch", $"Failed to dispatch, millisecondsTimeout: {millisecondsWaitTime}");
        }

        /// <summary>
        /// Lock
        /// Clients must not call external APIs while holding the lock. Client must not call the Datafeed API until the lock is released
        /// </summary>
        public static void Lock()
        {
            ErrorCode ec = FDF_lock();
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "Lock", "Failed to lock");
        }

        /// <summary>
        /// Unlock
        /// Clients must not call external APIs while holding the lock. Client must not call the Datafeed API until the lock is released
        /// </summary>
        public static void Unlock()
        {
            ErrorCode ec = FDF_unlock();
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "Unlock", "Failed to unlock");
        }

        /// <summary>
        /// Return the most recent record for a subscription
        /// </summary>
        /// <param name="sub"></param>
        /// <returns></returns>
        public static RTRecord GetRecord(RTSubscription sub)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "GetRecord", "sub cannot be null", new ArgumentNullException(nameof(sub)));
            }
            RTRecord ret = new RTRecord();
            // A native error, such as an unknown tag, throws instead of returning an empty record.
            ErrorCode ec = FDF_get_record(sub.Tag, ret.mImpl);
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "GetRecord", $"Failed to get record, sub: {sub}");
            }
            return ret;
        }

        /// <summary>
        /// Get Services - returns a list of service codes available.
        /// </summary>
        public static List<string> Services
        {
            get
            {
                RTMessage message = new RTMessage();
                // A returned length of 0 means no services, and an empty list is returned without
                // walking the message.
                UInt64 len = FDF_get_services(message.mImpl);
                List<string> ret = new List<string>();
                if (len != 0)
                {
                    foreach (RTFidField field in message)
                    {
                        ret.Add(field.Value);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Notify wrappers are invoked without the datafeed lock, unlike the message and control
        /// wrappers.
        /// </summary>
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


        [Obsolete("This callback has potential deadlocking issues if consumer methods are called in the callback")]
        public static NotifyDelegate NotifyFunction
        {
            get { return notifyCb;  }
            // The native function is registered only on the first set; later sets only swap
            // notifyCb. Unlike SetConnectionCtrlCb, this runs without the lock.
            set
            {
                notifyCb = value;
                if(notifyCbWrapper == null)
                {
                    notifyCbWrapper = new CyveLia.Datafeed.RTConsumer.NotifyDelegate_C(NotifyWrapper);
                    IntPtr direct_cb_ptr = Marshal.GetFunctionPointerForDelegate(notifyCbWrapper);
                    FDF_set_notify_function(direct_cb_ptr, IntPtr.Zero);
                }
            }
        }
            
        /// <summary>
        /// Register callbacks used to signify there is new message to be dispatched
        /// Any of the callbacks can be null, none of them are required to be used
        /// </summary>
        /// <param name="notifyFunction">callback when a thread needs to dispatch the FDF thread</param>
        /// <param name="threadCreateFunction">callback when threads are created</param>
        /// <param name="threadDestroyFunction">callback when the FDF thread should go away</param>
        [Obsolete("These callbacks have potential deadlocking issues if consumer methods are called from the callbacks")]
        public static NotifyDelegate SetNotifyFunction(NotifyDelegate notifyFunction, NotifyDelegate threadCreateFunction, NotifyDelegate threadDestroyFunction)
        {
            // All three wrappers are registered together on every call, so a null delegate leaves
            // a registered wrapper that does nothing when called. Only the previous notify
            // callback is returned.
            NotifyDelegate ret = notifyCb;
            notifyCb = notifyFunction;
            createCb = threadCreateFunction;
            destroyCb = threadDestroyFunction;
            if (notifyCbWrapper == null)
            {
                notifyCbWrapper = new CyveLia.Datafeed.RTConsumer.NotifyDelegate_C(NotifyWrapper);
            }
            if (createCbWrapper == null)
            {
                createCbWrapper = new CyveLia.Datafeed.RTConsumer.NotifyDelegate_C(ThreadCreateWrapper);
            }
            if (destroyCbWrapper == null)
            {
                destroyCbWrapper = new CyveLia.Datafeed.RTConsumer.NotifyDelegate_C(ThreadDestroyWrapper);
            }
            IntPtr notify_callback_ptr = Marshal.GetFunctionPointerForDelegate(notifyCbWrapper);
            IntPtr create_callback_ptr = Marshal.GetFunctionPointerForDelegate(createCbWrapper);
            IntPtr destroy_callback_ptr = Marshal.GetFunctionPointerForDelegate(destroyCbWrapper);

            // The native return value and old closure are discarded.
            FDF_set_notify_functions(notify_callback_ptr, IntPtr.Zero, create_callback_ptr, destroy_callback_ptr, out _);
            return ret;
        }

        /// <summary>
        /// Create a mswin dispatch window
        /// </summary>
        /// <exception cref="DatafeedException">Thrown when window creation fails</exception>
        public static void CreateMsWinDispatchWindow()
        {
            ErrorCode ec = FDF_create_mswin_dispatch_window();
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "CreateMswinDispatchWindow", "Failed to create mswin dispatch window");
        }

        /// <summary>
        /// Destroy a mswin dispatch window
        /// </summary>
        /// <exception cref="DatafeedException">Thrown when window destruction fails</exception>
        public static void DestroyMsWinDispatchWindow()
        {
            ErrorCode ec = FDF_destroy_mswin_dispatch_window();
            if (ec != ErrorCode.NoError)
                throw new DatafeedException(ec, "DestroyMswinDispatchWindow", "Failed to destroy mswin dispatch window");
        }

        /// <summary>
        ///  Check to see if level 2 is enabled
        /// </summary>
        public static bool Level2Enabled
        {
            get { return FDF_is_Level2Feature_active(); }
            // The success result of enable or disable is discarded, so setting this property
            // cannot report failure; read it back to confirm.
            set
            {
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
        /// Enable Level 2
        /// </summary>
        /// <returns>True if enabling was successful</returns>
        static bool EnableLevel2Feature()
        {
            return FDF_enable_Level2Feature();
        }

        /// <summary>
        /// Disable Level 2
        /// </summary>
        /// <returns>True if disabling was successful</returns>
        static bool DisableLevel2Feature()
        {
            return FDF_disable_Level2Feature();
        }

        /// <summary>
        /// Set Options Greeks
        /// </summary>
        public static bool OptionsGreeksEnabled
        {
            get { return FDF_is_OptGreeksFeature_active(); }
            // As with Level2Enabled, a failed enable or disable is silent; read the property back
            // to check.
            set
            {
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
        /// Enable Options Greeks
        /// </summary>
        /// <returns>True if enabling was successful</returns>
        static bool EnableOptionsGreeksFeature()
        {
            return FDF_enable_OptGreeksFeature();
        }

        /// <summary>
        /// Disable Options Greeks
        /// </summary>
        /// <returns>True if disabling was successful</returns>
        static bool DisableOptionsGreeksFeature()
        {
            return FDF_disable_OptGreeksFeature();
        }

        /// <summary>
        /// Send a full snapshot with each update
        /// </summary>
        public static bool SendUnchangedFields
        {
            get { return FDF_get_send_unchanged_fields(); }
            set { FDF_set_send_unchanged_fields(value); }
        }

        /// <summary>
        ///  Set the HTTP proxy hostname (with optional port), leave it null to clear.
        ///  Note these settings will be applied the next time you connect.
        /// </summary>
        /// <param name="proxyHost">hostname:port of proxy</param>
        /// <returns>true if set succesful</returns>
        public static bool SetHttpProxy(string proxyHost)
        {
            // A null proxy host is sent as an empty string, which is how the setting is cleared.
            IntPtr ptrProxy = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            bool retVal = FDF_set_http_proxy(ptrProxy);
            Marshal.FreeHGlobal(ptrProxy);
            return retVal;
        }

        /// <summary>
        ///  Set the HTTP proxy hostname with username and password. Username/Password can be null to clear
        /// </summary>
        /// <param name="proxyHost">hostname:port of proxy</param>
        /// <param name="proxyUser">proxyUser</param>
        /// <param name="proxyPassword">proxyPassword</param>
        /// <returns>true if set succesful</returns>
        public static bool SetHttpProxy(string proxyHost, string proxyUser, string proxyPassword)
        {
            // Null user or password are sent as empty strings.
            IntPtr ptrProxyHost = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            IntPtr ptrProxyUser = Marshal.StringToHGlobalAnsi(proxyUser ?? "");
            IntPtr ptrProxyPassword = Marshal.StringToHGlobalAnsi(proxyPassword ?? "");
            bool retVal = FDF_set_http_proxy_with_password(ptrProxyHost, ptrProxyUser, ptrProxyPassword);
            Marshal.FreeHGlobal(ptrProxyPassword);
            Marshal.FreeHGlobal(ptrProxyUser);
            Marshal.FreeHGlobal(ptrProxyHost);
            return retVal;
        }

        /// <summary>
        ///  Get the high water mark configured for queued messages.
        /// </summary>
        public static uint HighWaterMark
        {
            get { return FDF_get_high_water_mark(); }
            set
            {
                // The value takes effect in the native consumer; ClearQueue describes how the
                // queue is emptied once it goes past this limit.
                FDF_set_high_water_mark(value);
            }
        }

        /// <summary>
        ///  Get the number of messages queued in the consumer thread.
        /// </summary>
        public static ulong MessageQueueSize
        {
            get { return FDF_message_queue_size(); }
        }

        /// <summary>
        /// Clears the consumer thread's message queue and reports DATAFEED_ERR_CLIENT_SLOW as the cause of the header failure.
        /// 
        /// The consumer hosting the login(s) cannot process messages fast enough to avoid overflowing the high water limit, so the queued 
        /// messages are cleared and an in-band control message is generated on each login with the new failure state.
        /// </summary>
        public static void ClearQueue()
        {
            // Every queued message is discarded and each login gets an in-band control message
            // with the failure state, so control callbacks can run as a result.
            FDF_clear_queue();
        }
    }
}
