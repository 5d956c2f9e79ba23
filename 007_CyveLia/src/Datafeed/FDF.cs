/*
 * Wraps a native data feed library in one static class that covers properties, connection setup,
 * requests, dispatch and feature flags. Most public methods copy their string arguments into
 * unmanaged ANSI buffers, call the matching P/Invoke entry point, free the buffers and turn any
 * result other than NoError into a DatafeedException. Native callbacks for messages, connection
 * control and notification go through static wrapper methods, and the delegates for them are
 * stored in static fields so the function pointers handed to native code stay valid. Incoming
 * messages are routed by tag through a shared Hashtable of subscriptions under FDFLockGuard.
 * Request adds to that table, Cancel removes from it and Disconnect clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Every member is static, so all callers in the process share one set of registered callbacks
    /// and one subscription table.
    /// </summary>
    public class FDF
    {
        /// <summary>
        /// Each DllImport below resolves against this library name, and the runtime adds the
        /// platform suffix when it probes for the file.
        /// </summary>
        private const string DATA_FEED_LIB = "fdsrtc_vc141_x86_win32";

        /// <summary>
        /// Dictionary between tag number and subscription
        /// </summary>
        private static Hashtable subscriptions;
        /// <summary>
        /// Stored in a static field so the garbage collector does not reclaim it while native code
        /// still holds its function pointer. It is created once, under the lock, by the first
        /// Request and then reused for every later request.
        /// </summary>
        private static RTConsumer.OnMessageDelegate_C msgCbWrapper;
        /// <summary>
        /// GetProperty allocates MAX_PROPERTY_SIZE + 1 bytes for the native result, which is 256
        /// bytes at the default. The field is public and not readonly, so a new value changes the
        /// buffer size for later calls.
        /// </summary>
        public static int     MAX_PROPERTY_SIZE = 255;

        #region DLLENtryPoints { General }
        /// <summary>
        /// The unsigned return value is the number of characters the native side reports for the
        /// property. GetProperty uses it both as a success test and as the length to read.
        /// </summary>
        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern uint FDF_get_property(IntPtr name, IntPtr dest,
            IntPtr /*(const char *)*/ def_val);

        /// <summary>
        /// Reads back exactly `size` bytes from the destination buffer rather than scanning for a
        /// terminator. For example, a result of 3 gives the first three characters of the buffer. A
        /// size of 0 returns the managed defaultValue as passed. That value can be null, even
        /// though native code was given "".
        /// </summary>
        public static string GetProperty(string name, string defaultValue = "")
        {
            var nativeName = Marshal.StringToHGlobalAnsi(name ?? "");
            // The buffer is not zeroed, so only the first `size` bytes written by native code are
            // ever read from it.
            var nativeDest = Marshal.AllocHGlobal(MAX_PROPERTY_SIZE + 1);
            var nativeDefault = Marshal.StringToHGlobalAnsi(defaultValue ?? "");
            var size = FDF_get_property(nativeName, nativeDest, nativeDefault);
            var value = (size > 0 && nativeDest != IntPtr.Zero)
                ? Marshal.PtrToStringAnsi(nativeDest, (int)size)
                : defaultValue;
            // PtrToStringAnsi has already produced a managed copy of the value, so all three
            // unmanaged buffers can be released before returning.
            Marshal.FreeHGlobal(nativeDefault);
            Marshal.FreeHGlobal(nativeDest);
            Marshal.FreeHGlobal(nativeName);
            return value;
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern void FDF_set_property(IntPtr /*(const char *)*/ name,
            IntPtr /*(const char *)*/ value);

        /// <summary>
        /// Null arguments are sent as empty strings. The native call returns nothing, so this
        /// method has no failure path to report.
        /// </summary>
        public static void SetProperty(string name, string value)
        {
            var nativeName = Marshal.StringToHGlobalAnsi(name ?? "");
            var nativeValue = Marshal.StringToHGlobalAnsi(value ?? "");
            FDF_set_property(nativeName, nativeValue);
            Marshal.FreeHGlobal(nativeValue);
            Marshal.FreeHGlobal(nativeName);
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_load_property(IntPtr /*(const char *)*/ uri, bool append);

        /// <summary>
        /// The append flag is passed straight to native code. Its result is checked only after the
        /// URI copy is freed, so the buffer is released before any throw.
        /// </summary>
        public static void LoadProperty(string uri, bool append)
        {
            var nativeUri = Marshal.StringToHGlobalAnsi(uri ?? "");
            var ret = FDF_load_property(nativeUri, append);
            Marshal.FreeHGlobal(nativeUri);
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "LoadProperty",
                    $"Failed to load property, uri: {uri} append: {append}");
            }
        }
        #endregion

        #region DLLEntryPoints { Connection State Callback }
        /// <summary>
        /// The old closure reported through old_closure is discarded by the only caller, which
        /// passes IntPtr.Zero as the new closure.
        /// </summary>
        [DllImport(DATA_FEED_LIB)]
        private static extern void FDF_set_connection_ctrl_cb(IntPtr cb, IntPtr closure,
            out IntPtr old_closure
            );

        /// <summary>
        /// Keeps the control wrapper delegate reachable for as long as native code may call it. It
        /// is assigned only inside SetConnectionCtrlCb under the lock, so native registration
        /// happens at most once.
        /// </summary>
        private static RTConsumer.ControlMessageDelegate_C controlWrapperCb;
        /// <summary>
        /// Native code calls this on connection state changes. The RTMessage is built before the
        /// lock is taken, and the user callback is read and invoked inside the lock, so it sees
        /// whatever SetConnectionCtrlCb last stored. If no callback is set, nothing is invoked.
        /// </summary>
        private static void ControlMessageWrapper(bool is_connected, IntPtr /*(RTMessage *)*/ 
            msg, IntPtr closure)
        {
            var message = new RTMessage(msg);
            using (new FDFLockGuard())
            {
                controlCb?.Invoke(is_connected, message);
            }
        }
        
        private static ControlMessageDelegate controlCb;
        /// <summary>
        /// Swaps the managed callback under the lock and returns the previous one, which is null on
        /// the first call. Only the first call registers ControlMessageWrapper with native code.
        /// Later calls just replace controlCb, because the wrapper reads that field each time it
        /// runs. Passing null leaves the wrapper registered but turns it into a no-op.
        /// </summary>
        public static ControlMessageDelegate SetConnectionCtrlCb(ControlMessageDelegate cb)
        {
            using (new FDFLockGuard())
            {
                var oldCb = controlCb;
                controlCb = cb;
                if (controlWrapperCb == null)
                {
                    controlWrapperCb = ControlMessageWrapper;
                    IntPtr controlWrapperPtr = Marshal.GetFunctionPointerForDelegate(controlWrapperCb);
                    FDF_set_connection_ctrl_cb(controlWrapperPtr, IntPtr.Zero, out _);
                }

                return oldCb;
            }
        }
        #endregion

        #region DLLEntryPoints { Connection Management }
        [DllImport(DATA_FEED_LIB)]
        private static extern IntPtr FDF_get_connection_info(out uint size);
        /// <summary>
        /// The getter returns "" when native code reports a zero length or a null pointer.
        /// Otherwise it copies exactly `size` characters from memory owned by native code, which
        /// this class does not free.
        /// </summary>
        public static string ConnInfo
        {
            get
            {
                var cInfoPtr = FDF_get_connection_info(out uint size);
                // Because size is unsigned, the `<= 0` test is true only for 0.
                if (size <= 0 || cInfoPtr == IntPtr.Zero)
                {
                    return "";
                }
                else
                {
                    return Marshal.PtrToStringAnsi(cInfoPtr, (int)size);
                }
            }
            // Sends the whole connection string through FDF_set_connection_info_str. The exception
            // text leaves the value out and shows a placeholder instead.
            set
            {
                var nativeConnString = Marshal.StringToHGlobalAnsi(value ?? "");
                var ret = FDF_set_connection_info_str(nativeConnString);
                Marshal.FreeHGlobal(nativeConnString);
                if (ret != ErrorCode.NoError)
                {
                    throw new DatafeedException(ret, "ConnInfo.set",
                        "Failed to set conn info, connInfo: [excluded]");
                }
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_set_connection_info_str(IntPtr /*(const char *)*/ connection_string);

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_set_connection_info_oauth(IntPtr /*(const char *)*/ hostPort,
            IntPtr /*(const char *)*/ access_token);

        /// <summary>
        /// Token-based form. The failure message includes hostPort but not the access token.
        /// </summary>
        public static void SetConnInfo(string hostPort, string accessToken)
        {
            var hostPortPtr = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            var accessTokenPtr = Marshal.StringToHGlobalAnsi(accessToken ?? "");
            var ret = FDF_set_connection_info_oauth(hostPortPtr, accessTokenPtr);
            Marshal.FreeHGlobal(accessTokenPtr);
            Marshal.FreeHGlobal(hostPortPtr);
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "SetConnInfo",
                    $"Failed to set conn info, hostPort: {hostPort}");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_set_connection_info_password(IntPtr /*(const char *)*/ hostPort,
            IntPtr /*(const char *)*/ username, IntPtr /*(const char *)*/ password);

        /// <summary>
        /// Username and password form. The failure message includes hostPort and user but never the
        /// password.
        /// </summary>
        public static void SetConnInfo(string hostPort, string user, string password)
        {
            var nativeHostPort = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            var nativeUser = Marshal.StringToHGlobalAnsi(user ?? "");
            var nativePassword = Marshal.StringToHGlobalAnsi(password ?? "");
            var ret = FDF_set_connection_info_password(nativeHostPort, nativeUser, nativePassword);
            Marshal.FreeHGlobal(nativePassword);
            Marshal.FreeHGlobal(nativeUser);
            Marshal.FreeHGlobal(nativeHostPort);
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "SetConnInfo",
                    $"Failed to set conn info, hostPort: {hostPort} user: {user}");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_set_connection_info_all_args(
            IntPtr /*(const char *)*/ hostPort,
            IntPtr /*(const char *)*/ username,
            IntPtr /*(const char *)*/ device_id,
            IntPtr /*(const char *)*/ key,
            IntPtr /*(const char *)*/ counter,
            IntPtr /*(const char *)*/ path,
            bool force_input,
            bool machine_account);

        /// <summary>
        /// Full-argument form with forceInput defaulting to false and machineAccount to true. The
        /// failure message lists every argument except key.
        /// </summary>
        public static void SetConnInfo(string hostPort, string userSerial, string deviceId, string key, string counter, string path, bool forceInput = false, bool machineAccount = true)
        {
            var nativeHostPort = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            var nativeUserSerial = Marshal.StringToHGlobalAnsi(userSerial ?? "");
            var nativeDeviceId = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            var nativeKey = Marshal.StringToHGlobalAnsi(key ?? "");
            var nativeCounter = Marshal.StringToHGlobalAnsi(counter ?? "");
            var nativePath = Marshal.StringToHGlobalAnsi(path ?? "");
            // The two bool arguments use default P/Invoke bool marshaling, which is a 4-byte Win32
            // BOOL. The boolean returns elsewhere in this class are declared as one byte.
            var ret = FDF_set_connection_info_all_args(nativeHostPort, nativeUserSerial, nativeDeviceId, nativeKey, nativeCounter, nativePath, forceInput, machineAccount);
            // Buffers are freed in reverse order of allocation before the error check, so they are
            // released on both success and failure.
            Marshal.FreeHGlobal(nativePath);
            Marshal.FreeHGlobal(nativeCounter);
            Marshal.FreeHGlobal(nativeKey);
            Marshal.FreeHGlobal(nativeDeviceId);
            Marshal.FreeHGlobal(nativeUserSerial);
            Marshal.FreeHGlobal(nativeHostPort);
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "SetConnInfo",
                    $"Failed to set conn info," +
                    $"hostPort: {hostPort} userSerial: {userSerial} deviceId: {deviceId} " +
                    $"counter: {counter} path: {path} forceInput: {forceInput} machineAccount: {machineAccount}");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_set_otp_app_id(IntPtr /*(const char *)*/ app_id);

        /// <summary>
        /// Sets an OTP application id. A null id is sent as "", and a native error throws with the
        /// id in the message.
        /// </summary>
        public static void SetOtpAppId(string appId)
        {
            var nativeAppId = Marshal.StringToHGlobalAnsi(appId ?? "");
            var ret = FDF_set_otp_app_id(nativeAppId);
            Marshal.FreeHGlobal(nativeAppId);
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "OtpAppId",
                    $"Failed to set otp app id, appId: {appId}");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_set_otp_device_id(IntPtr /*(const char *)*/ device_id);
        /// <summary>
        /// Same pattern as SetOtpAppId, applied to the OTP device id.
        /// </summary>
        public static void SetOtpDeviceId(string deviceId)
        {
            var nativeDeviceId = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            var ret = FDF_set_otp_device_id(nativeDeviceId);
            Marshal.FreeHGlobal(nativeDeviceId);
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "OtpDeviceId",
                    $"Failed to set otp device id, deviceId: {deviceId}");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_request_passcode(IntPtr /*(const char *)*/user, IntPtr /*(const char *)*/serial);

        /// <summary>
        /// Sends user and serial to native code. Only the error code is returned, so a passcode
        /// never comes back through this method.
        /// </summary>
        public static void RequestPasscode(string user, string serial)
        {
            var nativeUser = Marshal.StringToHGlobalAnsi(user ?? "");
            var nativeSerial = Marshal.StringToHGlobalAnsi(serial ?? "");
            var ret = FDF_request_passcode(nativeUser, nativeSerial);
            Marshal.FreeHGlobal(nativeSerial);
            Marshal.FreeHGlobal(nativeUser);
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "RequestPasscode",
                    $"Failed to request passcode, user: {user} serial: {serial}");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_get_key_and_counter(IntPtr /*(const char *)*/ user, IntPtr /*(const char *)*/ serial,
            IntPtr /*(const char *)*/ passcode, IntPtr /*(FDF_KeyCounter *)*/ key_counter_out);

        /// <summary>
        /// Passes the mImpl pointer of a new KeyCounter to native code, which fills it in. On
        /// NoError that same object is returned. On any error the method throws.
        /// </summary>
        public static KeyCounter GetKeyAndCounter(string user, string serial, string passcode)
        {
            var nativeUser = Marshal.StringToHGlobalAnsi(user ?? "");
            var nativeSerial = Marshal.StringToHGlobalAnsi(serial ?? "");
            var nativePasscode = Marshal.StringToHGlobalAnsi(passcode ?? "");
            var keyCounter = new KeyCounter();
            var nativeKeyCounter = new KeyCounter();
            var ret = FDF_get_key_and_counter(nativeUser, nativeSerial,
                nativePasscode, nativeKeyCounter.mImpl);
            Marshal.FreeHGlobal(nativePasscode);
            Marshal.FreeHGlobal(nativeSerial);
            Marshal.FreeHGlobal(nativeUser);
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "GetKeyAndCounter", "Failed to get KeyCounter, user: {user} serial: {serial} passcode: {passcode}");
            }

            return nativeKeyCounter;
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_connect();
        /// <summary>
        /// Labels the default consumer and prints the library version before calling FDF_connect.
        /// Any result other than NoError throws.
        /// </summary>
        public static void Connect()
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            RTVersion.PrintVersion();
            var ret = FDF_connect();
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "Connect", "Failed to connect");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_connect_async();

        /// <summary>
        /// Same preparation as Connect. An error here means only that starting the asynchronous
        /// connection failed.
        /// </summary>
        public static void ConnectAsync()
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            RTVersion.PrintVersion();
            var ret = FDF_connect_async();
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "ConnectAsycn", "Failed to start async connection");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_workstation_connect();
        /// <summary>
        /// Labels the default consumer but, unlike Connect and ConnectAsync, does not print the
        /// version.
        /// </summary>
        public static void ConnectToWorkstation()
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            var ret = FDF_workstation_connect();
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "ConnectToWorkstation", "Failed to connect to workstation");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_workstation_connect_username(IntPtr /*(const char *)*/ user);
        /// <summary>
        /// Workstation connection as a named user. A null user is sent as "".
        /// </summary>
        public static void ConnectToWorkstation(string user)
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            var nativeUser = Marshal.StringToHGlobalAnsi(user ?? "");
            var ret = FDF_workstation_connect_username(nativeUser);
            Marshal.FreeHGlobal(nativeUser);
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "ConnectToWorkstation", "Failed to connect to workstation, user: " + user);
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_workstation_connect_async();
        /// <summary>
        /// Asynchronous workstation connect. The call does the same preparation as
        /// ConnectToWorkstation.
        /// </summary>
        public static void ConnectToWorkstationAsync()
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            var ret = FDF_workstation_connect_async();
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "ConnectToWorkstationAsync", "Failed to start async workstation connection");
            }
        }
        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_workstation_connect_async_username(IntPtr /*(const char *)*/ user);
        /// <summary>
        /// Asynchronous workstation connect for a named user. The user copy is freed before the
        /// error check.
        /// </summary>
        public static void ConnectToWorkstationAsync(string user)
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            var nativeUser = Marshal.StringToHGlobalAnsi(user ?? "");
            var ret = FDF_workstation_connect_async_username(nativeUser);
            Marshal.FreeHGlobal(nativeUser);
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "ConnectToWorkstationAsync", "Failed to connect to workstation, user: " + user);
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_disconnect();

        /// <summary>
        /// Tells the underlying FDC3 API to disconnect from the server
        /// and clears subscriptions on success.
        /// </summary>
        public static ErrorCode Disconnect()
        {
            // The managed table is cleared only when the native disconnect succeeds, so after an
            // error, tags still route to their subscriptions. The null-conditional is needed
            // because the table is created lazily by the first Request.
            var ret = FDF_disconnect();
            if (ret == ErrorCode.NoError)
            {
                using (new FDFLockGuard())
                {
                    subscriptions?.Clear();
                }
            }

            return ret;
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_disconnect_keep_registrations();
        /// <summary>
        /// Tells the underlying FDC3 API to disconnect from the server
        /// and clears subscriptions on success.
        /// 
        /// Correct behavior with respect to the <paramref name="keepRegistrations"/> parameter depends on Datafeed_net_core version 5.7+.
        /// </summary>
        /// <param name="keepRegistrations">
        /// If <c>TRUE</c>, subscriptions (request registrations) are NOT cleared on Disconnect.
        /// This can be useful for subscription-replay logic.  (<i>Datafeed_net_core &gt;= 5.7</i>)
        /// </param>
        public static ErrorCode Disconnect(bool keepRegistrations)
        {
            // With keepRegistrations true, neither the native registrations nor the managed table
            // are cleared, so existing tags keep routing messages after a reconnect.
            var ret = keepRegistrations ? FDF_disconnect_keep_registrations() : FDF_disconnect();
            if (!keepRegistrations && ret == ErrorCode.NoError)
            {
                using (new FDFLockGuard())
                {
                    subscriptions?.Clear();
                }
            }

            return ret;
        }

        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_is_connected();
        /// <summary>
        /// Reads the native flag on every access, with no caching.
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                return FDF_is_connected();
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern IntPtr FDF_get_connected_host();
        /// <summary>
        /// Reads a null-terminated string, unlike ConnInfo, which uses an explicit length. It
        /// returns "" when native code reports no host.
        /// </summary>
        public static string ConnectedHost
        {
            get
            {
                var hostPtr = FDF_get_connected_host();
                if (hostPtr == IntPtr.Zero)
                {
                    return "";
                }
                else
                {
                    return Marshal.PtrToStringAnsi(hostPtr);
                }
            }
        }
        #endregion

        #region DLLEntryPoints { Requests }
        /// <summary>
        /// Native code calls this for every message on every request. The closure is always
        /// IntPtr.Zero here, so the subscription is found by tag. Messages for tags not in the
        /// table, such as after Cancel or a clearing Disconnect, are logged at Debug level and
        /// dropped.
        /// </summary>
        private static void OnMessageDelegateWrapper(int tag, IntPtr msg, IntPtr rec, IntPtr closure)
        {
            using (new FDFLockGuard())
            {
                if (subscriptions == null || !subscriptions.ContainsKey(tag))
                {
                    RTLogger.Log(LogLevel.Debug, "Message received for tag which has no " +
                                                 "associated FDF Subscription");
                    return;
                }

                // The managed wrappers are created only after the tag is found, so dropped
                // messages allocate nothing.
                var managedMsg = new RTMessage(msg);
                var record = new RTRecord(rec);
                // The user handler runs while the lock is still held, so any other code that takes
                // FDFLockGuard waits until the handler returns.
                var sub = (RTSubscription) subscriptions[tag];
                //Invoke callback for this message
                sub.MessageHandler(managedMsg, record);
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_request(IntPtr req, IntPtr cb, IntPtr closure, out int tag);

        /// <summary>
        /// Checks req, builds a subscription bound to the default consumer and sets up the shared
        /// table and wrapper delegate on first use. It then registers the request with native code.
        /// NoServ and NoConn count as queued, so the subscription is stored, a warning is logged
        /// and it is returned. For example, NoConn with tag 7 stores key 7, logs "Not connected"
        /// and returns the subscription.
        /// </summary>
        public static RTSubscription Request(RTRequest req, OnMessageDelegate callback)
        {
            if (req == null)
            {
                // A null req is reported as a DatafeedException with code Inval that wraps an
                // ArgumentNullException, rather than as a bare ArgumentNullException.
                throw new DatafeedException(ErrorCode.Inval, "Request",
                    "req cannot be null", new ArgumentNullException(nameof(req)));
            }

            if (req.disposed)
            {
                throw new ObjectDisposedException(nameof(RTRequest));
            }

            var sub = new RTSubscription(req, RTConsumer.GetDefault(), callback);
            
            using (new FDFLockGuard())
            {
                // Both fields are set up lazily under the lock, so concurrent first calls create
                // the table and the wrapper only once.
                if (subscriptions == null)
                {
                    subscriptions = new Hashtable();
                }

                if (msgCbWrapper == null)
                {
                    msgCbWrapper = OnMessageDelegateWrapper;
                }
            }

            // The lock is held across the native call, so a message for the new tag waits in
            // OnMessageDelegateWrapper until the tag is added below.
            IntPtr cbPtr = Marshal.GetFunctionPointerForDelegate(msgCbWrapper);

            int tag;
            ErrorCode ret;
            using (new FDFLockGuard())
            {
                // The closure is IntPtr.Zero. OnMessageDelegateWrapper finds the subscription
                // through the tag returned in `tag`.
                ret = FDF_request(req.mImpl, cbPtr, IntPtr.Zero, out tag);
                // The tag is set on the subscription whatever FDF_request returns, but it is only
                // added to the table when the request succeeded or was queued.
                sub.Tag = tag;

                if (ret == ErrorCode.NoError || ret == ErrorCode.NoServ || ret == ErrorCode.NoConn)
                {
                    // Hashtable.Add throws ArgumentException if the tag is already a key.
                    subscriptions.Add(tag, sub);
                }
            }

            // Logging and throwing happen after the lock has been released.
            if (ret == ErrorCode.NoServ)
            {
                RTLogger.Log(LogLevel.Warning, $"Unknown service, request queued, req: {req} callback: {callback}");
                
            }
            else if (ret == ErrorCode.NoConn)
            {
                RTLogger.Log(LogLevel.Warning, $"Not connected, request queued, req: {req} callback: {callback}");
                
            }
            else if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "Request", $"Failed to make request, req: {req} callback: {callback}");
            }

            return sub;
        }

        /// <summary>
        /// Throws for a null subscription in the same wrapped form as Request. Otherwise it hands
        /// the new callback to the subscription itself, without touching the table or native code.
        /// </summary>
        public static void UpdateCallback(RTSubscription sub, OnMessageDelegate callback)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "UpdateCallback", "sub cannot be null",
                    new ArgumentNullException(nameof(sub)));
            }
            sub.UpdateCallback(callback);
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_cancel(int tag);
        /// <summary>
        /// Cancels the subscription's tag in native code and removes its table entry only on
        /// success. On failure the entry stays, so messages for that tag are still delivered, and
        /// the native error is thrown.
        /// </summary>
        public static void Cancel(RTSubscription sub)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "Cancel",
                    "sub cannot be null", new ArgumentNullException(nameof(sub)));
            }
            var ret = FDF_cancel(sub.Tag);
            if (ret == ErrorCode.NoError)
            {
                using (new FDFLockGuard())
                {
                    subscriptions.Remove(sub.Tag);
                }
            }

            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "Cancel", $"Error while canceling sub: {sub}");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_dispatch();
        /// <summary>
        /// Calls native dispatch once and throws on any result other than NoError.
        /// </summary>
        public static void Dispatch()
        {
            var ret = FDF_dispatch();
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "Dispatch", "Failed to dispatch");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_dispatch_with_timeout(Int32 max_wait_time_ms);

        /// <summary>
        /// The wait time is passed to native code unchanged as a signed 32-bit count of
        /// milliseconds.
        /// </summary>
        public static void Dispatch(Int32 millisecondsWaitTime)
        {
            var ret = FDF_dispatch_with_timeout(millisecondsWaitTime);
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "Dispatch", 
                    $"Failed to dispatch, millisecondsTimeout: {millisecondsWaitTime}");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_lock();
        /// <summary>
        /// Takes the same native lock as FDFLockGuard. A caller must pair it with Unlock, and a
        /// native error throws.
        /// </summary>
        public static void Lock()
        {
            var ret = FDF_lock();
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "Lock", "Failed to lock");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_unlock();
        /// <summary>
        /// Releases the native lock taken by Lock. An error result throws.
        /// </summary>
        public static void Unlock()
        {
            var ret = FDF_unlock();
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "Unlock", "Failed to unlock");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_get_record(Int32 tag, IntPtr rec);

        /// <summary>
        /// A native error, such as a tag with no record, throws rather than returning the freshly
        /// allocated, unfilled record.
        /// </summary>
        public static RTRecord GetRecord(RTSubscription sub)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "GetRecord",
                    "sub cannot be null", new ArgumentNullException(nameof(sub)));
            }
            var managedRecord = new RTRecord();
            ErrorCode ret = FDF_get_record(sub.Tag, managedRecord.mImpl);
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "GetRecord", $"Failed to get record, sub: {sub}");
            }
            return managedRecord;
        }
        #endregion


        #region DLLEntryPoints { Entitlements }

        [DllImport(DATA_FEED_LIB)]
        private static extern UInt32 FDF_get_services(IntPtr msg);
        /// <summary>
        /// Each read builds a fresh list. Native code fills an empty RTMessage and returns a count.
        /// When the count is nonzero, the Value of each field in the message becomes one list
        /// entry, and a count of 0 gives an empty list.
        /// </summary>
        public static List<string> Services
        {
            get
            {
                var requestService = new RTMessage();
                UInt32 size = FDF_get_services(requestService.mImpl);

                var svcList = new List<string>();
                if (size != 0)
                {
                    //Loop through all services and add item to list
                    foreach (RTFidField field in requestService)
                    {
                        svcList.Add(field.Value);
                    }
                }
                return svcList;
            }
        }
        #endregion

        #region DLLEntryPoints { Notify }

        /// <summary>
        /// These three static fields keep the notification wrapper delegates reachable while native
        /// code holds their pointers.
        /// </summary>
        private static RTConsumer.NotifyDelegate_C notifyCbWrapper;
        /// <summary>
        /// Invokes the current notifyCb without taking the lock, unlike the control and message
        /// wrappers. The closure is ignored.
        /// </summary>
        private static void NotifyWrapper(IntPtr closure)
        {
            notifyCb?.Invoke();
        }

        private static RTConsumer.NotifyDelegate_C createCbWrapper;
        /// <summary>
        /// Forwards a native thread-creation notification to createCb, if one is set.
        /// </summary>
        private static void ThreadCreateWrapper(IntPtr closure)
        {
           createCb?.Invoke();
        }
       
        private static RTConsumer.NotifyDelegate_C destroyCbWrapper;
        /// <summary>
        /// Forwards a native thread-destruction notification to destroyCb, if one is set.
        /// </summary>
        private static void ThreadDestroyWrapper(IntPtr closure)
        {
            destroyCb?.Invoke();
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern IntPtr FDF_set_notify_function(IntPtr fxn, IntPtr closure);
        
        private static NotifyDelegate notifyCb;
        [Obsolete("This callback has potential deadlocking issues if consumer methods are called in the callback")]
        public static NotifyDelegate NotifyFunction
        {
            get { return notifyCb; }
            // The first assignment registers NotifyWrapper through FDF_set_notify_function. Later
            // assignments only replace notifyCb, which the wrapper reads on each call. The pointer
            // returned by the native setter is ignored.
            set
            {
                notifyCb = value;
                if (notifyCbWrapper == null)
                {
                    notifyCbWrapper = NotifyWrapper;
                    IntPtr cbPtr = Marshal.GetFunctionPointerForDelegate(notifyCbWrapper);
                    FDF_set_notify_function(cbPtr, IntPtr.Zero);
                }
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern IntPtr FDF_set_notify_functions(IntPtr fxn, IntPtr closure,
            IntPtr create_fxn, IntPtr destroy_fx,
            out IntPtr old_closure);

        private static NotifyDelegate createCb;
        private static NotifyDelegate destroyCb;
        /// <summary>
        /// Replaces all three callbacks and returns the previous notify callback. Unlike
        /// NotifyFunction, it registers all three wrapper pointers with native code on every call.
        /// A null thread callback leaves its wrapper registered but turns it into a no-op.
        /// </summary>
        [Obsolete("These callbacks have potential deadlocking issues if consumer methods are called " +
                  "from the callbacks")]
        public static NotifyDelegate SetNotifyFunction(NotifyDelegate notifyFunction,
            NotifyDelegate threadCreateFunction, NotifyDelegate threadDestroyFunction)
        {
            var oldCb = notifyCb;
            notifyCb = notifyFunction;
            createCb = threadCreateFunction;
            destroyCb = threadDestroyFunction;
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

            IntPtr nCbPtr = Marshal.GetFunctionPointerForDelegate(notifyCbWrapper);
            IntPtr cCbPtr = Marshal.GetFunctionPointerForDelegate(createCbWrapper);
            IntPtr dCbPtr = Marshal.GetFunctionPointerForDelegate(destroyCbWrapper);

            FDF_set_notify_functions(nCbPtr, IntPtr.Zero, cCbPtr, dCbPtr, out _);
            return oldCb;
        }
        #endregion


        #region DLLEntryPoints { Miscellaneous }
        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_get_notify_socket(IntPtr socket);

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_create_mswin_dispatch_window();
        /// <summary>
        /// Calls the native routine that creates a Windows dispatch window and throws on any error
        /// result.
        /// </summary>
        public static void CreateMsWinDispatchWindow()
        {
            var ret = FDF_create_mswin_dispatch_window();
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "CreateMswinDispatchWindow",
                    "Failed to create mswin dispatch window");
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern ErrorCode FDF_destroy_mswin_dispatch_window();
        /// <summary>
        /// Counterpart of CreateMsWinDispatchWindow, with the same throw-on-error rule.
        /// </summary>
        public static void DestroyMsWinDispatchWindow()
        {
            var ret = FDF_destroy_mswin_dispatch_window();
            if (ret != ErrorCode.NoError)
            {
                throw new DatafeedException(ret, "DestroyMswinDispatchWindow",
                    "Failed to destroy mswin dispatch window");
            }
        }

        /// <summary>
        /// Internal connection state flag indicating if Level2Features are active for this connection
        /// Setting it has no effect if the setting endpoint fails to set the flag (missing entitlements,
        /// bad connection state, etc.)
        /// </summary>
        public static bool Level2Enabled
        {
            // Asks native code on every read, so it reports whether the feature actually took
            // effect, not what was last assigned.
            get
            {
                return FDF_is_Level2Feature_active();
            }

            // The boolean result of the enable or disable call is discarded, so reading the getter
            // is the only way to confirm the change.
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

        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_enable_Level2Feature();

        /// <summary>
        /// Attempt to set the Connection state to use level 2 provider features (for this connection only)
        /// <para>
        /// The internal flag is only set to <c>TRUE</c> if the underlying services do
        /// send Level2 Messages (entitlements exist and we are connected to a proper host)
        /// </para>
        /// </summary>
        private static bool EnableLevel2Feature()
        {
            // Passes the native boolean result straight through. Level2Enabled's setter ignores
            // it.
            return FDF_enable_Level2Feature();
        }

        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_disable_Level2Feature();

        /// <summary>
        /// Attempt to set the Connection state to use level 1 (datafeed) features (for this connection only)
        /// </summary>
        private static bool DisableLevel2Feature()
        {
            // Same pass-through as EnableLevel2Feature, for the disable call.
            return FDF_disable_Level2Feature();
        }

        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_is_Level2Feature_active();

        /// <summary>
        /// Internal connection state flag indicating if Options Features are active for this connection
        /// Setting it has no effect if the setting endpoint fails to set the flag (missing entitlements,
        /// bad connection state, etc.)
        /// </summary>
        public static bool OptionsGreeksEnabled
        {
            get
            {
                // Like Level2Enabled, this reads the live native flag on each access.
                return FDF_is_OptGreeksFeature_active();
            }
            // As with Level2Enabled, the enable or disable result is discarded here.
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

        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_enable_OptGreeksFeature();

        /// <summary>
        /// Attempt to set the Connection state to use Level2 Options provider features (for this connection only)
        /// <para>
        /// The internal flag is only set to <c>TRUE</c> if the underlying services do
        /// send Level2 Messages with Options Greeks (entitlements exist and we are connected to a proper host)
        /// </para>
        /// </summary>
        private static bool EnableOptionsGreeksFeature()
        {
            // Passes the native result through unchanged. OptionsGreeksEnabled's setter ignores
            // it.
            return FDF_enable_OptGreeksFeature();
        }

        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_disable_OptGreeksFeature();

        /// <summary>
        /// Attempt to stop the Connection state from using Options Greeks Level2 provider features (for this connection only)
        /// </summary>
        private static bool DisableOptionsGreeksFeature()
        {
            // Pass-through for the native disable call. Its result is likewise ignored by the
            // property setter.
            return FDF_disable_OptGreeksFeature();
        }

        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_is_OptGreeksFeature_active();

        [DllImport(DATA_FEED_LIB)]
        private static extern void FDF_set_send_unchanged_fields(bool enable);

        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_get_send_unchanged_fields();

        /// <summary>
        /// The setter sends the flag with default 4-byte bool marshaling. The getter reads back a
        /// one-byte bool.
        /// </summary>
        public static bool SendUnchangedFields
        {
            get { return FDF_get_send_unchanged_fields(); }
            set { FDF_set_send_unchanged_fields(value); }
        }

        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_set_http_proxy(IntPtr /*(const char *)*/ proxy_host);
        /// <summary>
        /// Returns the native boolean instead of throwing, so callers must check the result. A null
        /// host is sent as "".
        /// </summary>
        public static bool SetHttpProxy(string proxyHost)
        {
            var proxyHostPtr = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            var val = FDF_set_http_proxy(proxyHostPtr);
            Marshal.FreeHGlobal(proxyHostPtr);
            return val;
        }

        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_set_http_proxy_with_password(IntPtr /*(const char *)*/ proxy_host,
            IntPtr /*(const char *)*/ proxy_user, IntPtr /*(const char *)*/ proxy_password);
        /// <summary>
        /// Same as the single-argument overload, with a username and password. All three copies are
        /// freed before the result is returned.
        /// </summary>
        public static bool SetHttpProxy(string proxyHost, string proxyUser, string proxyPassword)
        {
            var proxyHostPtr = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            var proxyUserPtr = Marshal.StringToHGlobalAnsi(proxyUser ?? "");
            var proxyPasswordPtr = Marshal.StringToHGlobalAnsi(proxyPassword ?? "");
            var val = FDF_set_http_proxy_with_password(proxyHostPtr, proxyUserPtr, proxyPasswordPtr);
            Marshal.FreeHGlobal(proxyPasswordPtr);
            Marshal.FreeHGlobal(proxyUserPtr);
            Marshal.FreeHGlobal(proxyHostPtr);
            return val;
        }

        /// <summary>
        /// set the maximum message queue size
        /// The value is used to determine whether to put up back pressure
        /// during processing.
        /// </summary>
        [DllImport(DATA_FEED_LIB)]
        private static extern void FDF_set_high_water_mark(UInt32 high_water_mark);
        /// <summary>
        /// Both accessors go straight to native code. No managed copy of the value is kept.
        /// </summary>
        public static UInt32 HighWaterMark
        {
            get
            {
                return FDF_get_high_water_mark();
            }
            set
            {
                FDF_set_high_water_mark(value);
            }
        }

        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern UInt32 FDF_get_high_water_mark();

        /// <summary>
        /// count the number of queued messages
        /// Return the number of messages which have been received from
        /// the server but have not yet been dispatched to a callback.
        /// </summary>
        [DllImport(DATA_FEED_LIB)]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern UInt32 FDF_message_queue_size();
        /// <summary>
        /// The native count is an unsigned 32-bit value widened to UInt64, so it never exceeds
        /// 4294967295.
        /// </summary>
        public static UInt64 MessageQueueSize
        {
            get
            {
                return FDF_message_queue_size();
            }
        }

        [DllImport(DATA_FEED_LIB)]
        private static extern void FDF_clear_queue();
        /// <summary>
        /// Calls the native clear with no result to check, and no managed state is touched.
        /// </summary>
        public static void ClearQueue()
        {
            FDF_clear_queue();
        }

        /// <summary>
        /// Takes the native lock in its constructor and releases it in Dispose, so `using` blocks
        /// release the lock even when their body throws. It ignores the return codes of FDF_lock
        /// and FDF_unlock, whereas the public Lock and Unlock throw on them.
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
        #endregion
    }
}
