using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    ///<summary>
    /// <para>The FDF class encapsulates the CyveLia Datafeed RT library API. Its methods are called without instantiation of an object. The methods control the connection, registration, and returning of data through CyveLia's RT Libary.</para>
    /// <para>User may find that many methods documented below have an equivalent prototype with addition of the "async" suffix. For these, the FDS RT Library makes corresponding versions of the methods that return immediately without blocking. It fires off a separate thread that does the grunt work of the method and on completion calls FDF_notify() which you should set before calling the async version of methods (see SetNotifyFunction() below).</para>
    /// <para>The FDF client application can determine when the operation has completed by polling FDF_dispatch_async or register a FDF_notify function via the SetNotifyFunction() method, which is called when the operation has completed. <strong>You need to take care, however, in the FDF_notify function that you don't make any attempt to access the database (other FDF api or recordcache) directly; instead, schedule some other method to be run when you return from the FDF_notify function.</strong> For instance in Win32 you could have your FDF_notify function post a private message to a hidden window and have that window act on the update the first opportunity, which would be after the FDF_notify function has returned.</para>
    /// <para><strong>Also don't do FDF_connect or FDF_disconnect calls in the FDF_notify function or the straightforward use of the sockets themselves.</strong></para>
    ///</summary>
    public class FDF
    {
        ///<summary>
        /// <para>Helper method for setting a property</para>
        /// <para><strong>NOTE:</strong> In most cases ConnInfo property can be used to set credentials, so this is not necessary.</para>
        ///</summary>
        ///<param name="name">
        /// <para>Name of property to set.</para>
        ///</param>
        ///<param name="value">
        /// <para>Property value.</para>
        ///</param>
        public static void SetProperty(string name, string value)
        {
            // Null arguments become empty strings, so the library never receives a null pointer.
            IntPtr nameUtf8Ptr = Marshal.StringToHGlobalAnsi(name ?? "");
            IntPtr valueUtf8Ptr = Marshal.StringToHGlobalAnsi(value ?? "");

            FDF_set_property(nameUtf8Ptr, valueUtf8Ptr);

            // The strings are freed only after the native call has returned, because the library
            // reads them during the call.
            Marshal.FreeHGlobal(valueUtf8Ptr);
            Marshal.FreeHGlobal(nameUtf8Ptr);
        }

        ///<summary>
        /// <para>High level function for loading in client properties via a Uri</para>
        ///</summary>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception thrown if an error was encountered while setting the property</exception>
        ///<param name="uri">
        /// <para>Uri to location of property file, ex. "file://./FDF_props.cfg".</para>
        ///</param>
        ///<param name="append">true if the file should be appended to current properties, false otherwise</param>
        public static void LoadProperty(string uri, bool append)
        {
            IntPtr uriUtf8Ptr = Marshal.StringToHGlobalAnsi(uri ?? "");
            ErrorCode ec = FDF_load_property(uriUtf8Ptr, append);
            // The pointer is freed before the status is checked, so a thrown exception does not
            // leak it.
            Marshal.FreeHGlobal(uriUtf8Ptr);

            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "LoadProperty", $"Failed to load property, uri: {uri} append: {append}");
            }
        }

        /// <summary>
        /// Maps each native request tag to its RTSubscription. It is created lazily by the first
        /// Request. It is read or changed only while an FDFLockGuard holds the library lock,
        /// because the dispatch thread reads it in OnMessageDelegateWrapper while other threads add
        /// and remove entries.
        /// </summary>
        private static Hashtable subscriptions;
        /// <summary>
        /// The library holds only a raw function pointer to this delegate, and the garbage
        /// collector does not track that pointer. Keeping the delegate in a static field keeps it
        /// alive for as long as the library may call it. One instance serves every request, because
        /// OnMessageDelegateWrapper finds the target subscription by tag.
        /// </summary>
        private static RTConsumer.OnMessageDelegate_C msgCbWrapper; // hold on to a single dispatcher to save resources
        private static ControlMessageDelegate controlCb; // the managed callback that will be invoked by the dispatcher
        /// <summary>
        /// This wrapper is registered with the library once and never replaced, so the function
        /// pointer the library holds stays valid. SetConnectionCtrlCb swaps only controlCb, and
        /// this wrapper reads controlCb on every call.
        /// </summary>
        private static RTConsumer.ControlMessageDelegate_C controlWrapperCb; // callback wrapper passed to unmanaged code
        private static NotifyDelegate notifyCb;
        private static NotifyDelegate createCb;
        private static NotifyDelegate destroyCb;
        /// <summary>
        /// These three wrappers are the delegates whose function pointers the library holds. The
        /// static fields keep them reachable. Once created they are never replaced, so every
        /// registration hands over the same pointers.
        /// </summary>
        private static RTConsumer.NotifyDelegate_C notifyCbWrapper;
        private static RTConsumer.NotifyDelegate_C createCbWrapper;
        private static RTConsumer.NotifyDelegate_C destroyCbWrapper;

        // Datafeed methods

        ///<summary>
        /// <para>Gets a property by string key. The CSUserProperty class defines all current supported strings.</para>
        /// <para><strong>NOTE:</strong> In most cases ConnInfo property can be used to set credentials, so this is not necessary.</para>
        ///</summary>
        ///<param name="name">
        /// <para>Name of property to get.</para>
        ///</param>
        ///<param name="defaultValue">
        /// <para>If the property is not set a copy of this value is returned</para>
        ///</param>
        ///<seealso cref="CSUserProperty"/>
        public static string GetProperty(string name, string defaultValue = "")
        {
            // A null name or default is sent as an empty string, so the library always receives a
            // valid pointer.
            IntPtr nameUtf8Ptr = Marshal.StringToHGlobalAnsi(name ?? "");
            // The buffer is one byte larger than MAX_PROPERTY_SIZE. With the value 255 it is 256
            // bytes: room for 255 characters plus a terminating null.
            IntPtr bufPtr = Marshal.AllocHGlobal(MAX_PROPERTY_SIZE + 1);
            IntPtr defaultValueUtf8Ptr = Marshal.StringToHGlobalAnsi(defaultValue ?? "");

            // The return value is the number of characters the library wrote into bufPtr.
            ulong length = FDF_get_property(nameUtf8Ptr, bufPtr, defaultValueUtf8Ptr);
            String retval;

            // length is unsigned, so this test matches only zero. In that case the caller's own
            // defaultValue instance is returned, not a string read back from native memory.
            if (length <= 0 || bufPtr == IntPtr.Zero)
            {
                retval = defaultValue;
            }
            else
            {
                // The string is read with the explicit length rather than by scanning for a
                // terminator. For example, a reported length of 5 yields exactly 5 characters.
                retval = Marshal.PtrToStringAnsi(bufPtr, (int)length);
            }

            // The buffers are freed in the reverse order of allocation, and only after retval has
            // been copied into a managed string, so nothing returned refers to unmanaged memory.
            Marshal.FreeHGlobal(defaultValueUtf8Ptr);
            Marshal.FreeHGlobal(bufPtr);
            Marshal.FreeHGlobal(nameUtf8Ptr);
            return retval;
        }

        ///<summary>
        /// <para>Set a callback which you can use to track connect/disconnects to the router.</para>
        ///</summary>
        ///<param name="cb">
        /// <para>Callback to set. Set cb to null to remove the callback.</para>
        ///</param>
        ///<returns>
        /// <para>Returns the previously registered callback.</para>
        ///</returns>
        ///<seealso cref="SetConnInfo(String, String, String)"/>
        public static ControlMessageDelegate SetConnectionCtrlCb(ControlMessageDelegate cb)
        {
            // The swap and the first native registration both happen under the library lock.
            // ControlMessageWrapper reads controlCb under the same lock, so it never sees a
            // half-updated state, and the wrapper is registered at most once even when two threads
            // call this together.
            using (FDFLockGuard l = new FDFLockGuard())
            {
                ControlMessageDelegate ret = FDF.controlCb;
                FDF.controlCb = cb;

                // If there is no dispatcher, create one and keep it alive for the unmanaged code.
                if (FDF.controlWrapperCb == null)
                {
                    FDF.controlWrapperCb = new RTConsumer.ControlMessageDelegate_C(FDF.ControlMessageWrapper);
                    IntPtr controlWrapperPtr = Marshal.GetFunctionPointerForDelegate(FDF.controlWrapperCb);

                    IntPtr dummy_ret;
                    // IntPtr.Zero is always passed as the closure, so the previous closure the
                    // library returns carries nothing this class uses and is discarded.
                    FDF.FDF_set_connection_ctrl_cb(controlWrapperPtr, IntPtr.Zero, out dummy_ret);
                }

                // The previous managed delegate is returned, which is null on the first call.
                // Passing null does not unregister the native wrapper; later notifications are
                // simply ignored.
                return ret;
            }
        }

        /// <summary>
        /// Called by the library on connect and disconnect events. The managed callback runs while
        /// the library lock is held, so it is serialized with subscription bookkeeping and with
        /// message dispatch.
        /// </summary>
        private static void ControlMessageWrapper(bool is_connected, IntPtr msg, IntPtr closure)
        {
            // The message is wrapped before the lock is taken; only the callback invocation is
            // serialized.
            RTMessage m = new RTMessage(msg);
            using(new FDFLockGuard())
            {
                // When no callback is set, the notification is ignored here rather than raising
                // NullReferenceException on a library thread.
                FDF.controlCb?.Invoke(is_connected, m);
            }
        }

        ///<summary>
        /// <para>The connection information for the RT Router which consists of host and port and optionally an OTP for a workstation.</para>
        ///</summary>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception thrown if an error was encountered while setting the connection info</exception>
        ///<remarks>
        ///<para>Alternatives include setting the connection info via the CSUserProperty class CSUserProperty.g_propertyConnectionStr; and the method SetConnInfo. This additionally can be specifed via System.EnvironmentVariable passed to the application CSUserProperty.g_systemConnectionStr.</para> 
        ///</remarks>
        public static string ConnInfo
        {
            get
            {
                UInt64 len;
                // The returned pointer is not freed here. Its contents are copied at once using
                // the reported length. A zero length or a null pointer gives an empty string.
                IntPtr connInfo = FDF_get_connection_info(out len);
                return len > 0 && connInfo != IntPtr.Zero ? Marshal.PtrToStringAnsi(connInfo, (int)len) : "";
            }
            set
            {
                IntPtr connStrUtf8Ptr = Marshal.StringToHGlobalAnsi(value ?? "");
                ErrorCode ec = FDF_set_connection_info_str(connStrUtf8Ptr);
                // The pointer is freed before the status check, so a failed set does not leak the
                // native copy.
                Marshal.FreeHGlobal(connStrUtf8Ptr);

                if (ec != ErrorCode.NoError)
                {
                    throw new DatafeedException(ec, "ConnInfo.set", "Failed to set conn info, connInfo: [excluded]");
                }
            }
        }

        ///<summary>
        ///<para>Sets the parameters for connection to the router and ultimately affects the way that the FDF_connect call works. These values take the place of the more verbose property mechanism, but can be set in addition to this mechanism.</para>
        ///<para>FormatHost is either the host address or the host address followed by ':' and a port. Host is necessary but the port is optional. Several host/port combinations may be given separated by commas.</para>
        ///<para>If this method is used to set hostPort then the Host Port property need not be explicitly set (see the HostPort CSUserProperty below). The HostPort CSUserProperty should however be set if you wish to configure port or load balancing, or use any of the properties discussed below. <em>By default the CyveLia import library will use port 2022, and round-robin load balancing across all host addresses configured.</em></para>
        ///<para><strong>When using OAuth method the library will expect key and counter to be stored in the file system.</strong></para>
        ///</summary>
        public static void SetConnInfo(string hostPort, string accessToken)
        {
            IntPtr hostPortUtf8Ptr = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr accessTokenUtf8Ptr = Marshal.StringToHGlobalAnsi(accessToken ?? "");
            // Both buffers are freed before the status check, so the exception path does not leak
            // them.
            ErrorCode ec = FDF_set_connection_info_oauth(hostPortUtf8Ptr, accessTokenUtf8Ptr);
            Marshal.FreeHGlobal(accessTokenUtf8Ptr);
            Marshal.FreeHGlobal(hostPortUtf8Ptr);
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "SetConnInfo", $"Failed to set conn info, hostPort: {hostPort}");
            }
        }

        ///<summary>
        /// <para>Optional username and password that can be suffixed onto the Host and Port names. This provides for specific authentication, and is used internally for compatibility.</para>
        ///<para><strong>When using username/password method the library will expect key and counter to be stored in the file system.</strong></para>
        ///</summary>
        public static void SetConnInfo(string hostPort, string user, string password)
        {
            IntPtr hostPortUtf8Ptr = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr userUtf8Ptr = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr passwordUtf8Ptr = Marshal.StringToHGlobalAnsi(password ?? "");
            // Null user, password or host are passed as empty strings. All three buffers are freed
            // before any exception is thrown.
            ErrorCode ec = FDF_set_connection_info_password(hostPortUtf8Ptr, userUtf8Ptr, passwordUtf8Ptr);
            Marshal.FreeHGlobal(passwordUtf8Ptr);
            Marshal.FreeHGlobal(userUtf8Ptr);
            Marshal.FreeHGlobal(hostPortUtf8Ptr);

            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "SetConnInfo", $"Failed to set conn info, hostPort: {hostPort} user: {user}");
            }
        }

        ///<summary>
        /// <para>Import library will use OTP (One Time Password/Passcode) method by default when using a User/Serial combination suffixed to the host address. In this case serial must be supplied, but user can be empty. If user is empty the BRS userid will be used.</para>
        /// <para>Two-factor authentication tokens created through the BRS (i.e. tokens starting with their 9-digit BRS ID followed by a dash '-') contain an xor-ed serial number. This format is now being phased out for new tokens, so new tokens have a simpler decimal serial number. To use this serial number with the Datafeed RT API two steps are required.</para>
        /// <para>Firstly the passcode must be "unmasked" which you can do when sending a request for a passcode using the RequestPasscode method.</para>
        /// <para>Secondly with the serial number reported in the e-mail you need to publish it locally using the editconn command to create a file (essentially it puts the serial and key values in the spot indicated by CSUserProperty.g_propertyOKeyCounterDir).</para>
        /// <para>For SecurID tokens you need an initial hex Key and a counter to go along with your passcode. The version of the Key to use can be obtained using the GetKeyAndCounter method.</para>
        /// <para>If the counter field is empty SecurID initial counter 0 will be used.</para>
        /// <para>When wishing to use machine account authentication (default method), device_id, key and counter fields are expected to be passed in plain text directly to the library. If force_input is true (default false) the library will not check the input was correct and use it directly, which in most cases will result in a failure to connect; this implies that sometimes (i.e. where the wrong key has been input) the library might reject the input and attempt to obtain the key via another method depending on the booleans and paths set, useful if you think the input is wrong but wish to see what happens. If machine_account is false (default true) the library will not use machine account details for constructing the path (if path is empty) to look for OKeyCounter (in user domain) and instead use the path passed in explicitly; this implies that if path is empty and machine_account is false the library will use just the user name for the path.</para>
        ///</summary>
        public static void SetConnInfo(string hostPort,
                                       string userSerial,
                                       string deviceId,
                                       string key,
                                       string counter,
                                       string path,
                                       bool forceInput = false,
                                       bool machineAccount = true)
        {
            IntPtr hostPortUtf8Ptr = Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr userSerialUtf8Ptr = Marshal.StringToHGlobalAnsi(userSerial ?? "");
            IntPtr deviceIdUtf8Ptr = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            IntPtr keyUtf8Ptr = Marshal.StringToHGlobalAnsi(key ?? "");
            IntPtr counterUtf8Ptr = Marshal.StringToHGlobalAnsi(counter ?? "");
            IntPtr pathUtf8Ptr = Marshal.StringToHGlobalAnsi(path ?? "");
            // Every null string argument is passed as an empty string, and the two flags are
            // passed through unchanged. All six buffers are freed before any exception is thrown.
            ErrorCode ec = FDF_set_connection_info_all_args(hostPortUtf8Ptr,
                                                             userSerialUtf8Ptr,
                                                             deviceIdUtf8Ptr,
                                                             keyUtf8Ptr,
                                                             counterUtf8Ptr,
                                                             pathUtf8Ptr,
                                                             forceInput,
                                                             machineAccount);
            Marshal.FreeHGlobal(pathUtf8Ptr);
            Marshal.FreeHGlobal(counterUtf8Ptr);
            Marshal.FreeHGlobal(keyUtf8Ptr);
            Marshal.FreeHGlobal(deviceIdUtf8Ptr);
            Marshal.FreeHGlobal(userSerialUtf8Ptr);
            Marshal.FreeHGlobal(hostPortUtf8Ptr);
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "SetConnInfo",
                                            $"Failed to set conn info,hostPort: {hostPort} userSerial: {userSerial} deviceId: {deviceId} " +
                                            $"path: {path} forceInput: {forceInput} machineAccount: {machineAccount}");
            }
        }

        ///<summary>
        ///<para>Tell the library what app_id you wish to request the passcode using</para>
        ///</summary>
        ///<param name="appId">
        /// <para>Application ID</para>
        ///</param>
        public static void SetOtpAppId(string appId)
        {
            IntPtr appIdUtf8Ptr = Marshal.StringToHGlobalAnsi(appId ?? "");
            ErrorCode ec = FDF_set_otp_app_id(appIdUtf8Ptr);
            Marshal.FreeHGlobal(appIdUtf8Ptr);

            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "OtpAppId", $"Failed to set otp app id, appId: {appId}");
            }
        }

        ///<summary>
        ///<para>Tell the library what Datafeed Vendor provided device ID to request passcode with</para>
        ///</summary>
        ///<param name="deviceId">
        /// <para>Device ID to request passcode with</para>
        ///</param>
        public static void SetOtpDeviceId(string deviceId)
        {
            IntPtr deviceIdUtf8Ptr = Marshal.StringToHGlobalAnsi(deviceId ?? "");
            ErrorCode ec = FDF_set_otp_device_id(deviceIdUtf8Ptr);
            Marshal.FreeHGlobal(deviceIdUtf8Ptr);

            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "OtpDeviceId", $"Failed to set otp device id, deviceId: {deviceId}");
            }
        }

        ///<summary>
        ///<para>Request the passcode</para>
        ///</summary>
        ///<param name="user">
        /// <para>Username</para>
        ///</param>
        ///<param name="serial">
        /// <para>Serial</para>
        ///</param>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Thrown if there was an error with the passcode request</exception>
        public static void RequestPasscode(string user, string serial)
        {
            IntPtr userUtf8Ptr = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr serialUtf8Ptr = Marshal.StringToHGlobalAnsi(serial ?? "");
            ErrorCode ec = FDF_request_passcode(userUtf8Ptr, serialUtf8Ptr);
            Marshal.FreeHGlobal(serialUtf8Ptr);
            Marshal.FreeHGlobal(userUtf8Ptr);
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "RequestPasscode", $"Failed to request passcode, user: {user} serial: {serial}");
            }
        }

        ///<summary>
        ///<para>Retrieve the key and counter for the given user, serial and passcode.</para>
        ///</summary>
        ///<param name="user">
        /// <para>Username</para>
        ///</param>
        ///<param name="serial">
        /// <para>Serial</para>
        ///</param>
        ///<param name="passcode">
        /// <para>Passcode retrieved from cube</para>
        ///</param>
        ///<returns>
        /// <para>Returns the KeyCounter class containing the (key, counter) used for the unmask hash.</para>
        ///</returns>
        public static KeyCounter GetKeyAndCounter(string user, string serial, string passcode)
        {
            IntPtr userUtf8Ptr = Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr serialUtf8Ptr = Marshal.StringToHGlobalAnsi(serial ?? "");
            IntPtr passcodeUtf8Ptr = Marshal.StringToHGlobalAnsi(passcode ?? "");
            KeyCounter outCounter = new KeyCounter();
            KeyCounter outKC = new KeyCounter();
            // The library writes the key and counter into the native storage behind outKC.mImpl.
            // outKC is returned only when the call reports NoError.
            ErrorCode ec = FDF_get_key_and_counter(userUtf8Ptr, serialUtf8Ptr, passcodeUtf8Ptr, outKC.mImpl);

            Marshal.FreeHGlobal(passcodeUtf8Ptr);
            Marshal.FreeHGlobal(serialUtf8Ptr);
            Marshal.FreeHGlobal(userUtf8Ptr);

            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "GetKeyAndCounter", "Failed to get KeyCounter, user: {user} serial: {serial} passcode: {passcode}");
            }
            return outKC;
        }

        ///<summary>
        ///<para>Connect to the router using whatever information has already been configured via the ConnInfo property but throw an exception on failure.</para>
        ///</summary>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception when connection fails.</exception>
        public static void Connect()
        {
            // Every connect path calls SetWrapperLabel on the default consumer before the native
            // connect. Only Connect and ConnectAsync also print the version.
            RTConsumer.GetDefault().SetWrapperLabel();
            RTVersion.PrintVersion();
            ErrorCode ec = FDF_connect();
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "Connect", "Failed to connect");
            }
        }

        ///<summary>
        ///<para>Connect to the router as normal anonymous RT applications, which connect via non-workstation ports.</para>
        ///<para>The call does not block and you should register a $Quicksilver::RTNotifyDelegate$ via $RTNotifyDelegate$ or $RTConsumer.SetNotifyDelegate$ prior to this call.</para>
        ///<para>You can check the status of this connection by using $IsConnected$ and registering a notify function with $NotifyFunction$.</para>
        ///</summary>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception if asynchronous connection fails to start</exception>
        public static void ConnectAsync()
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            RTVersion.PrintVersion();
            // A NoError status here only means the asynchronous attempt was started. IsConnected
            // reflects the connection state afterwards.
            ErrorCode ec = FDF_connect_async();
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "ConnectAsycn", "Failed to start async connection");
            }
        }

        ///<summary>
        ///<para>Connect to the router as a workstation application. This is a synchronous call and returns once the workstation has been bound. Before using this call the $Quicksilver::CSUserProperty$.$g_propertyDESKTOP_ID$ needs to be set with the desktop ID unless Quicksilver has been started by the workstation. Has the same failure modes as $Connect$.</para>
        ///</summary>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception when workstation connection fails.</exception>
        public static void ConnectToWorkstation()
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            ErrorCode ec = FDF_workstation_connect();
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "ConnectToWorkstation", "Failed to connect to workstation");
            }
        }

        ///<summary>
        /// <para>Connect to the router as a workstation application with a specific domain user. This is a synchronous call and returns once the workstation has been bound. The user must have logged into the desktop (if not FDF_workstation_connect will return NoWorkstation). Has the same failure modes as ConnectToWorkstation().</para>
        ///</summary>
        ///<param name="user">
        /// <para>Specific domain user for the workstation we wish to bind to.</para>
        ///</param>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception when workstation connection fails.</exception>
        public static void ConnectToWorkstation(string user)
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            IntPtr userUtf8Ptr = Marshal.StringToHGlobalAnsi(user ?? "");
            // A null user is sent as an empty string, and the buffer is freed before any exception
            // is thrown.
            ErrorCode ec = FDF_workstation_connect_username(userUtf8Ptr);
            Marshal.FreeHGlobal(userUtf8Ptr);
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "ConnectToWorkstation", $"Failed to connect to workstation, user: {user}");
            }
        }

        ///<summary>
        ///<para>Asynchronously connect to the router as a workstation application. This means that this call returns immediately and then sets about locating the router and then binding the workstation. Before using this call the $Quicksilver::CSUserProperty$.$g_propertyDESKTOP_ID$ needs to be set with the desktop ID. This call is useful in applications that have trouble guaranteeing that a suitable workstation exists. By using the notify function mechanism and checking the status of IsConnected more control can be applied to the connection success, while not having to block the application if no suitable workstation hasn't been registered yet.</para>
        ///<para>This work is executed by a thread which fires when the call returns so it is safe to check the status of the activity using $FDF.IsConnected$ or $FDF.ConnectedHost$. It will raise the $Quicksilver::NOSERV$ FDF error if no suitable router is found. Other return values include smartbind which could also be logged.</para>
        ///<para>You will get notified of messages from the activity by using $RTNotifyDelegate$ method in $Quicksilver::RTConsumer$ so you will know when the connection attempt is ongoing.</para>
        ///</summary>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception if asynchronous workstation connection fails to start.</exception>
        public static void ConnectToWorkstationAsync()
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            ErrorCode ec = FDF_workstation_connect_async();
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "ConnectToWorkstationAsync", "Failed to start async workstation connection");
            }
        }

        ///<summary>
        /// <para>Asynchronously connect to the router as a workstation application with a specific domain user. This means that this call returns immediately and then sets about locating the router and then binding the workstation. The user must be logged into the desktop (if not you will get $Quicksilver::NOWORKSTATION$ returned from FDF_workstation_connect()). This call is useful in applications that have trouble guaranteeing that a suitable workstation exists. By using the notify function mechanism and checking the status of FDF_is_connected() more control can be applied to the connection success, while not having to block the application if no suitable router has been registered yet.</para>
        ///<para>This work is executed by a thread which fires when the call returns so it is safe to check the status of the activity using $IsConnected$ and $ConnectedHost$. It will raise the $Quicksilver::NOSERV$ FDF error if no suitable router is found. Other return values include smartbind which could also be logged.</para>
        ///<para>You will get notified of messages from the activity by using $NotifyFunction$ method in $Quicksilver::RTConsumer$ or one of the convenience methods that use the $RTNotifyDelegate$ so you will know when the connection attempt is ongoing.</para>
        ///</summary>
        public static void ConnectToWorkstationAsync(string user)
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            IntPtr userUtf8Ptr = Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode ec = FDF_workstation_connect_async_username(userUtf8Ptr);
            Marshal.FreeHGlobal(userUtf8Ptr);
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "ConnectToWorkstationAsync", $"Failed to connect to workstation, user: {user}");
            }
        }

        ///<summary>
        ///<para>Disconnect from a router, and unregister all requests registered on this connection. Delete all $Quicksilver::RTSubscription$ handles associated with this connection, as they are no longer valid for the new session.</para>
        ///</summary>
        /// <returns>
        /// <para>Any FDF errors which may occur, or FDF_NOERR if disconnected successfully .</para>
        ///</returns>
        public static ErrorCode Disconnect()
        {
            ErrorCode ec = FDF_disconnect();
            // The map is cleared only after the library reports success. On failure the
            // subscriptions stay mapped and keep receiving whatever the library still dispatches.
            if(ec == ErrorCode.NoError)
            {
                using (FDFLockGuard l = new FDFLockGuard())
                {
                    // The null-conditional covers a disconnect that happens before any Request has
                    // created the map.
                    FDF.subscriptions?.Clear();
                }
            }
            return ec;
        }

        ///<summary>
        ///<para>Disconnect from a router and, if <em>keepRegistrations</em> is false, unregister all requests registered on that connection. If <em>keepRegistrations</em> is true, any RTSubscription instances remain valid and can be used to accumulate changes while the session is disconnected. Any changes that have accumulated when a session is reconnected will be sent, just as if the session had never been disconnected.</para>
        ///<para>IMPORTANT: CyveLia does not support this method and will be deprecating it in the next release.</para>
        ///</summary>
        ///<param name="keepRegistrations">
        /// <para>Keeps all subscription objects from a disconnected session in their connected state, including when subsequently reconnected.</para>
        ///</param>
        /// <returns>
        /// <para>Any FDF errors which may occur, or FDF_NOERR if disconnected successfully.</para>
        ///</returns>
        public static ErrorCode Disconnect(bool keepRegistrations)
        {
            // With keepRegistrations set, the map is left untouched. Existing RTSubscription
            // objects keep their tags and are routed again once the session reconnects.
            ErrorCode ec = keepRegistrations ? FDF_disconnect_keep_registrations() : FDF_disconnect();
            if (!keepRegistrations && ec == ErrorCode.NoError)
            {
                using (FDFLockGuard l = new FDFLockGuard())
                {
                    FDF.subscriptions?.Clear();
                }
            }
            return ec;
        }

        ///<summary>
        ///<para>Return TRUE is currently connected to a router.</para>
        ///</summary>
        public static Boolean IsConnected
        {
            get { return FDF_is_connected(); }
        }

        ///<summary>
        ///<para>Return name of host if connected to any router. Empty string if not connected.</para>
        ///</summary>
        public static string ConnectedHost
        {
            get
            {
                // The host string is not freed here. It is read up to its first null character,
                // and a null pointer gives an empty string.
                IntPtr connectedHostUtf8Ptr = FDF_get_connected_host();
                return connectedHostUtf8Ptr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(connectedHostUtf8Ptr);
            }
        }

        ///<summary>
        /// <para>Wrapper around the actual callback delegate called from the unmanaged code so the correct object/callback can be called from the callback.</para>
        ///</summary>
        ///<param name="tag">
        /// <para>Tag/ID of subscription request</para>
        ///</param>
        ///<param name="msg">
        /// <para>Message data</para>
        ///</param>
        ///<param name="rec">
        /// <para>Record resulting from message.</para>
        ///</param>
        ///<param name="closure">
        /// <para>Not used currently.</para>
        ///</param>
        private static void OnMessageDelegateWrapper(int tag, IntPtr msg, IntPtr rec, IntPtr closure) 
        {
            // Runs on whichever thread is calling Dispatch. The lock covers both the lookup and
            // the handler call. Cancel and Disconnect take the same lock, so they cannot remove a
            // subscription while its handler is running. The handler itself runs with the library
            // lock held.
            using (FDFLockGuard l = new FDFLockGuard())
            {
                // A tag that is absent from the map is logged and dropped instead of dispatched.
                // This happens after Cancel has removed the tag, after a Disconnect has cleared
                // the map, or before any Request has created the map.
                if (FDF.subscriptions == null || !FDF.subscriptions.ContainsKey(tag))
                {
                    RTLogger.Log(LogLevel.Debug, $"Message received for tag which has no associated FDF Subscription");
                    return;
                }

                // The message and record wrappers are built only for tags that are still mapped,
                // so dropped messages cost just the lookup.
                RTMessage m = new RTMessage(msg);
                RTRecord r = new RTRecord(rec);
                ((RTSubscription)FDF.subscriptions[tag]).MessageHandler(m, r);
            }
        }

        ///<summary>
        /// <para>Make a new request.</para>
        ///<para>Sets up request on a given connection. Multiple requests can be created, and it is okay to have the same service bound to more than 1 field set.</para>
        ///</summary>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception when the request fails.</exception>
        /// <remarks>
        /// <para>You can change the active callback without re-registering the request by calling $UpdateCallback$.</para>
        /// </remarks>
        public static RTSubscription Request(RTRequest req, OnMessageDelegate callback)
        {
            // The request is validated before any native work, so a null or disposed request
            // allocates nothing and registers nothing.
            if (req == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "Request", "req cannot be null", 
                                            new ArgumentNullException("req"));
            }
            if (req.disposed) 
            {
                throw new ObjectDisposedException("RTRequest");
            }

            // The subscription is built before its tag is known. Tag is assigned once FDF_request
            // has written it.
            RTSubscription sub = new RTSubscription(req, RTConsumer.GetDefault(), callback);
            using (FDFLockGuard l = new FDFLockGuard())
            {
                // Lazy creation happens under the lock, so two first calls on different threads
                // cannot each create a map or a wrapper delegate and overwrite the other's.
                if (FDF.subscriptions == null)
                {
                    FDF.subscriptions = new Hashtable();
                }
                if (FDF.msgCbWrapper == null)
                {
                    // Created once and reused by every later request, so all requests share one
                    // function pointer and the delegate stays rooted through the static field.
                    FDF.msgCbWrapper = new RTConsumer.OnMessageDelegate_C(FDF.OnMessageDelegateWrapper);
                }
            }
            

            // This is read outside the lock. msgCbWrapper is never reset once set, so the pointer
            // taken here is stable.
            IntPtr msgCbWrapperPtr = Marshal.GetFunctionPointerForDelegate(FDF.msgCbWrapper);

            ErrorCode status;
            int tag;

            // The request is made under the lock, so a message for the new tag waits in the
            // wrapper until the subscription has been mapped.
            using (FDFLockGuard l = new FDFLockGuard())
            {
                // the closure will be declared on the RTSubscription class so pass IntPtr.Zero here
                status = FDF_request(req.mImpl, msgCbWrapperPtr, IntPtr.Zero, out tag);

                // The tag written by the library is the key that links native messages back to this
                // subscription.
                sub.Tag = tag;

                // Hashtable.Add throws ArgumentException if the tag is already mapped, so every
                // native tag must be unique among the subscriptions still in the map. A request
                // that failed outright is not mapped.
                if (status == ErrorCode.NoError || status == ErrorCode.NoServ || status == ErrorCode.NoConn)
                {
                    FDF.subscriptions.Add(tag, sub);
                }
            }

            // Some error codes would still return a subscription, so maintain that behavior
            if (status == ErrorCode.NoServ)
            {
                // NoServ and NoConn both return a subscription that stays mapped and only log a
                // warning; every other non-success status throws.
                RTLogger.Log(LogLevel.Warning, $"Unknown service, request queued, req: {req} callback: {callback}");
            }
            else if (status == ErrorCode.NoConn)
            {
                RTLogger.Log(LogLevel.Warning, $"Not connected, request queued, req: {req} callback: {callback}");
            }
            else if (status != ErrorCode.NoError)
            {
                throw new DatafeedException(status, "Request", $"Failed to make request, req: {req} callback: {callback}");
            }

            return sub;
        }

        ///<summary>
        /// <para>Change the callback used for an active subscription or passthrough request.</para>
        ///<para>As usual the $OnMessageDelegate$ signature identifies this callback.</para>
        ///</summary>
        public static void UpdateCallback(RTSubscription sub, OnMessageDelegate callback)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "UpdateCallback", "sub cannot be null", 
                                            new ArgumentNullException("sub"));
            }
            sub.UpdateCallback(callback);
        }


        ///<summary>
        ///<para>Cancel the request.</para>
        ///</summary>
        public static void Cancel(RTSubscription sub)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "Cancel", "sub cannot be null", 
                                            new ArgumentNullException("sub"));
            }

            ErrorCode ec = FDF_cancel(sub.Tag);
            // The map entry is removed only when the library accepts the cancel. After a failed
            // cancel, messages for this tag are still routed to sub. Hashtable.Remove ignores an
            // absent key, so a tag that a Disconnect has already cleared is not an error here.
            if (ec == ErrorCode.NoError)
            {
                using (FDFLockGuard l = new FDFLockGuard())
                {
                    FDF.subscriptions.Remove(sub.Tag);
                }
            }

            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "Cancel", $"Error while canceling sub: {sub}");
            }
        }

        ///<summary>
        ///<para>Dispatch pending messages for all FDF connections.</para>
        ///</summary>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception thrown when there is an error while dispatching</exception>
        ///<remarks>
        ///<para><strong>Dispatch</strong> is the main event loop for the library. You are strongly encouraged to avoid dispatch calls from the main thread of your application because the library will block waiting for incoming messages, and also because some RT routers may close an idle connection, thus requiring you to re-instigate the connection.</para>
        ///<para> You should call dispatch on a thread which can block and always allow it to run, since dispatch and its related functions instigate all activity in the library. To do this create a thread which loops calling the $Dispatch$ function, and to shutdown this loop simply have the function return when a flag is set. Signalling this loop to return is best done asynchronously, so make use of the $SetNotifyFunction$.</para>
        ///</remarks>
        public static void Dispatch()
        {
            // Any status other than NoError throws, so a loop that keeps calling Dispatch must
            // catch DatafeedException if it is to keep running.
            ErrorCode ec = FDF_dispatch();
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "Dispatch", "Failed to dispatch");
            }
        }

        ///<summary>
        ///<para>Dispatch or wait for a message. This is comparable to the $Dispatch$ function except that it sleeps until the <strong>millisecondsWaitTime</strong> has expired, waiting for I/O events for all FDF connections. It will return early if a message has occurred for any active FDF connections.</para>
        ///</summary>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception thrown when there is an error while dispatching</exception>
        public static void Dispatch(Int32 millisecondsWaitTime)
        {
            // The wait time is passed through unchanged, in milliseconds.
            ErrorCode ec = FDF_dispatch_with_timeout(millisecondsWaitTime);
            if (ec != ErrorCode.NoError) 
            {
                throw new DatafeedException(ec, "Dispatch", $"Failed to dispatch, millisecondsTimeout: {millisecondsWaitTime}");
            }
        }

        ///<summary>
        ///<para>Lock access to the data that are manipulated in the dispatch call. This is useful if you wish to avoid data corruption. Obviously calling dispatch after you have locked can quickly result in a deadlock. This call is recursive, meaning if you have called FDF_lock, call another function that calls FDF_lock, there is no blocking.</para>
        ///</summary>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception thrown when there is an error while locking</exception>
        public static void Lock()
        {
            // Every successful Lock must be balanced by an Unlock on the same path. FDFLockGuard
            // does this pairing through a using block.
            ErrorCode ec = FDF_lock();
            if( ec != ErrorCode.NoError) 
            {
                throw new DatafeedException(ec, "Lock", "Failed to lock");
            }
        }

        ///<summary>
        ///<para>Unlock access to the data being manipulated in the dispatch call.</para>
        ///</summary>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception thrown when there is an error while unlocking.</exception>
        public static void Unlock()
        {
            ErrorCode ec = FDF_unlock();
            if(ec != ErrorCode.NoError) 
            {
                throw new DatafeedException(ec, "Unlock", "Failed to unlock");
            }
        }

        ///<summary>
        ///<para>Retrieve an RTRecord of data for the given subscription.</para>
        ///</summary>
        ///<exception cref="CyveLia.Datafeed.DatafeedException">Datafeed exception thrown when sub is null or no longer valid</exception>
        public static RTRecord GetRecord(RTSubscription sub)
        {
            if (sub == null) 
            {
                throw new DatafeedException(ErrorCode.Inval, "GetRecord", "sub cannot be null", 
                                            new ArgumentNullException("sub"));
            }

            // The library fills the native record behind r.mImpl with the data for sub's tag.
            RTRecord r = new RTRecord();
            ErrorCode ec = FDF_get_record(sub.Tag, r.mImpl);
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "GetRecord", $"Failed to get record, sub: {sub}");
            }
            return r;
            
        }

        ///<summary>
        ///<para>Returns the names of all services in the router currently the library is connected to, or empty list if not connected.</para>
        ///</summary>
        public static List<string> Services
        {
            get
            {
                RTMessage message = new RTMessage();
                // The return value is the length of the service list. Zero leaves the returned
                // list empty without iterating the message.
                ulong length = FDF_get_services(message.mImpl);
                List<string> services = new List<string>();
            
                if (length != 0)
                {
                    // The only field on this message should a list of servicenames. When retrieving them from the include lib it will
                    // only reset the sub_iterator of the first field, which is this services field; which gets iterated with the below foreach
                    foreach (RTFidField field in message)
                    {
                        // One entry is added per field, in the message's iteration order.
                        services.Add(field.Value);
                    }
                }
                return services;
            }
        }

        ///<summary>
        /// <para>Wrapper called from the unmanaged code which invokes the managed notify callback.</para>
        ///</summary>
        /// <param name="closure">
        /// <para>Not used but present for potential future use</para>
        ///</param>
        private static void NotifyWrapper(IntPtr closure)
        {
            // Invoked on a library thread without the managed lock. The field is read at call
            // time, so a new value assigned from another thread applies from the next
            // notification.
            notifyCb?.Invoke();
        }

        ///<summary>
        /// <para>Wrapper called from the unmanaged code which invokes the managed callback createCb.</para>
        ///</summary>
        private static void ThreadCreateWrapper(IntPtr closure)
        {
            // A no-op when null was passed as threadCreateFunction.
            createCb?.Invoke();
        }

        ///<summary>
        /// <para>Wrapper called from the unmanaged code which invokes the managed callback destroyCb.</para>
        ///</summary>
        private static void ThreadDestroyWrapper(IntPtr closure)
        {
            // A no-op when null was passed as threadDestroyFunction.
            destroyCb?.Invoke();
        }

        ///<summary>
        ///<para>Gets or sets a notify function for asynchronous work which informs the application when work is available to be dispatched.</para>
        ///<para>NOTE: this delegate can easily result in deadlocking issues</para>
        ///</summary>
        ///<value>
        /// <para>Set to null if notification is not needed.</para>
        ///</value>
        [Obsolete("This callback has potential deadlocking issues if consumer methods are called in the callback")]
        public static NotifyDelegate NotifyFunction
        {
            get
            {
                return FDF.notifyCb;
            }
            set
            {
                FDF.notifyCb = value;

                // Native registration happens only on the first assignment. Later assignments,
                // including null, only replace notifyCb, which NotifyWrapper reads on every call.
                if (FDF.notifyCbWrapper == null)
                {
                    FDF.notifyCbWrapper = new RTConsumer.NotifyDelegate_C(FDF.NotifyWrapper);
                    IntPtr notifyWrapperPtr = Marshal.GetFunctionPointerForDelegate(FDF.notifyCbWrapper);
                    FDF_set_notify_function(notifyWrapperPtr, IntPtr.Zero);
                }
            }
        }

        ///<summary>
        /// <para>Sets the notify functions of the API. This returns the previously set notify function.</para>
        /// <para>Set a notify function for asynchronous work which informs the application when work is available to be dispatched.</para>
        ///<para>NOTE: this delegate can easily result in deadlocking issues</para>
        ///</summary>
        /// <param name="notifyFunction">
        /// <para>New notify function.</para>
        ///</param>
        /// <param name="threadCreateFunction">
        /// <para>This has never been used in the API and will be deprecated in the next release.</para>
        ///</param>
        /// <param name="threadDestroyFunction">
        /// <para>This has never been used in the API and will be deprecated in the next release</para>
        ///</param>
        [Obsolete("These callbacks have potential deadlocking issues if consumer methods are called from the callbacks")]
        public static NotifyDelegate SetNotifyFunction(NotifyDelegate notifyFunction, NotifyDelegate threadCreateFunction, NotifyDelegate threadDestroyFunction)
        {
            NotifyDelegate old_callback = FDF.notifyCb;
            FDF.notifyCb = notifyFunction;
            FDF.createCb = threadCreateFunction;
            FDF.destroyCb = threadDestroyFunction;

            // Each wrapper is created once and then reused, so repeated calls give the library the
            // same function pointers and the delegates stay rooted.
            if (FDF.notifyCbWrapper == null)
            {
                FDF.notifyCbWrapper = new RTConsumer.NotifyDelegate_C(FDF.NotifyWrapper);
            }
            if (FDF.createCbWrapper == null)
            {
                FDF.createCbWrapper = new RTConsumer.NotifyDelegate_C(FDF.ThreadCreateWrapper);
            }
            if (FDF.destroyCbWrapper == null)
            {
                FDF.destroyCbWrapper = new RTConsumer.NotifyDelegate_C(FDF.ThreadDestroyWrapper);
            }

            IntPtr notifyWrapperPtr = Marshal.GetFunctionPointerForDelegate(FDF.notifyCbWrapper);
            IntPtr createWrapperPtr = Marshal.GetFunctionPointerForDelegate(FDF.createCbWrapper);
            IntPtr destroyWrapperPtr = Marshal.GetFunctionPointerForDelegate(FDF.destroyCbWrapper);

            IntPtr dummy_ret;
            // All three native functions are registered again on every call. The previous native
            // closure returned by the library is discarded, because this class always passes
            // IntPtr.Zero.
            FDF.FDF_set_notify_functions(notifyWrapperPtr, IntPtr.Zero, createWrapperPtr, destroyWrapperPtr, out dummy_ret);

            // The previous managed notify delegate is returned, which is null if none was set
            // before.
            return old_callback;
        }

        ///<summary>
        ///<para>Adds an MSWin dispatch window to the FDF dispatch loop.</para>
        ///</summary>
        public static void CreateMsWinDispatchWindow()
        {
            ErrorCode ec = FDF_create_mswin_dispatch_window();
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "CreateMswinDispatchWindow", "Failed to create mswin dispatch window");
            }
        }

        ///<summary>
        ///<para>Removes the MSWin dispatch window from the FDF dispatch loop.</para>
        ///</summary>
        public static void DestroyMsWinDispatchWindow()
        {
            ErrorCode ec = FDF_destroy_mswin_dispatch_window();
            if (ec != ErrorCode.NoError)
            {
                throw new DatafeedException(ec, "DestroyMswinDispatchWindow", "Failed to destroy mswin dispatch window");
            }
        }

        ///<summary>
        /// <para>Returns true if Level2 Feature is active.</para>
        ///<para>The client must enable the level 2 feature to get level two prices.</para>
        ///</summary>
        public static Boolean Level2Enabled { 
            get
            {
                // The getter queries the library on every read, so it reflects the library's state
                // rather than the last value assigned.
                return FDF_is_Level2Feature_active();
            } 
            set
            {
                // Each assignment calls the library; no value is cached on the managed side.
                if (value)
                    EnableLevel2Feature();
                else
                    DisableLevel2Feature();
            }
        }

        private static Boolean EnableLevel2Feature()
        {
            return FDF_enable_Level2Feature();
        }

        private static Boolean DisableLevel2Feature()
        {
            return FDF_disable_Level2Feature();
        }

        ///<summary>
        /// <para>Returns true if OptionsGreeks Feature is active.</para>
        ///<para>The client must enable the options greeks feature to get options greeks prices.</para>
        ///</summary>
        public static Boolean OptionsGreeksEnabled
        {
            get
            {
                return FDF_is_OptGreeksFeature_active();
            }
            set
            {
                // Each assignment calls the library; no value is cached on the managed side.
                if (value)
                    EnableOptionsGreeksFeature();
                else
                    DisableOptionsGreeksFeature();
            }
        }

        private static Boolean EnableOptionsGreeksFeature()
        {
            return FDF_enable_OptGreeksFeature();
        }

        private static Boolean DisableOptionsGreeksFeature()
        {
            return FDF_disable_OptGreeksFeature();
        }

        ///<summary>
        ///<para>Sets/gets whether or not we send all updates or updates INTERSECT the request field list. Default is to only send updates that intersect the request.</para>
        ///</summary>
        /// <value>
        /// <para>Set to <strong>TRUE</strong> to enable sending unchanged fields along with whatever fields <strong>have</strong> changed. Set to <strong>FALSE</strong> to disable, and have only changed fields sent.</para>
        ///</value>
        public static Boolean SendUnchangedFields
        {
            set
            {
                // The value is stored only by the library; the getter reads it back from there.
                FDF_set_send_unchanged_fields(value);
            }
            get
            {
                return FDF_get_send_unchanged_fields();
            }
        }

        ///<summary>
        /// <para>Sets a HTTP_PROXY host.</para>
        ///<para>This sets the host, and $SetHttpProxy(String,String,String)$ sets the proxy username and password too.</para>
        ///</summary>
        ///<param name="proxyHost">
        /// <para>Proxy host address</para>
        ///</param>
        ///<returns>
        /// <para>False on failure true on success.</para>
        ///</returns>
        public static bool SetHttpProxy(string proxyHost)
        {
            IntPtr proxyHostUtf8Ptr = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            // Failure is reported through the return value, and no exception is thrown.
            Boolean ret = FDF_set_http_proxy(proxyHostUtf8Ptr);
            Marshal.FreeHGlobal(proxyHostUtf8Ptr);
            return ret;
        }

        ///<summary>
        /// <para>Sets a HTTP PROXY</para>
        ///</summary>
        ///<param name="proxyHost">
        /// <para>Proxy host address</para>
        ///</param>
        ///<param name="proxyUser">
        /// <para>Proxy host user name</para>
        ///</param>
        ///<param name="proxyPassword">
        /// <para>Proxy host password</para>
        ///</param>
        ///<returns>
        /// <para>False on failure true on success.</para>
        ///</returns>
        public static bool SetHttpProxy(string proxyHost, string proxyUser, string proxyPassword)
        {
            IntPtr proxyHostUtf8Ptr = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            IntPtr proxyUserUtf8Ptr = Marshal.StringToHGlobalAnsi(proxyUser ?? "");
            IntPtr proxyPasswordUtf8Ptr = Marshal.StringToHGlobalAnsi(proxyPassword ?? "");
            // The buffers are freed in the reverse order of allocation, after the call has
            // returned.
            Boolean ret = FDF_set_http_proxy_with_password(proxyHostUtf8Ptr, proxyUserUtf8Ptr, proxyPasswordUtf8Ptr);

            Marshal.FreeHGlobal(proxyPasswordUtf8Ptr);
            Marshal.FreeHGlobal(proxyUserUtf8Ptr);
            Marshal.FreeHGlobal(proxyHostUtf8Ptr);

            return ret;
        }

        ///<summary>
        /// <para>Sets/Gets the high water mark of the API.</para>
        ///</summary>
        public static uint HighWaterMark
        {
            // The value is held only by the library; the getter reads it back from there.
            set { FDF_set_high_water_mark(value); }
            get { return FDF_get_high_water_mark(); }
        }

        ///<summary>
        /// <para>Returns the message queue size. This allows the client to display the number of messages that are queued for dispatch during asynchronous work.</para>
        ///</summary>
        public static ulong MessageQueueSize
        {
            get { return FDF_message_queue_size(); }
        }

        ///<summary>
        /// <para>Clears out the current message queue by removing all entries that were possibly queued for dispatch during async work.</para>
        ///</summary>
        public static void ClearQueue()
        {
            // Queued entries are discarded without being dispatched.
            FDF_clear_queue();
        }

        ///<summary>
        /// <para>Helper class to make FDFLock and FDFUnlock calls guaranteed with no missed exits by making an IDisposable variable in a using block</para>
        ///</summary>
        internal class FDFLockGuard : IDisposable
        {
            /// <summary>
            /// Use this only in a using statement. The constructor takes the library lock and
            /// Dispose releases it, so an exception inside the block still unlocks. Each
            /// construction must be matched by exactly one Dispose.
            /// </summary>
            public FDFLockGuard()
            {
                FDF.FDF_lock();
            }

            public void Dispose()
            {
                FDF.FDF_unlock();
            }
        }

        // P/Invoke declarations

        public static int MAX_PROPERTY_SIZE = 255;
        /// <summary>
        /// Every entry point binds to the same native library by name. The U8 return carries the
        /// number of characters written into dest.
        /// </summary>
        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_get_property")]
        [return: MarshalAs(UnmanagedType.U8)]
        private static extern UInt64 FDF_get_property(IntPtr name, IntPtr dest, IntPtr def_val);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_property")]
        private static extern void FDF_set_property(IntPtr name, IntPtr value);

        /// <summary>
        /// Boolean parameters without MarshalAs use the default four-byte BOOL marshaling. Every
        /// Boolean return in this file is instead marshaled as one byte (I1).
        /// </summary>
        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_load_property")]
        private static extern ErrorCode FDF_load_property(IntPtr uri, Boolean append);

        /// <summary>
        /// old_closure receives the closure that was registered before this call.
        /// </summary>
        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_connection_ctrl_cb")]
        private static extern void FDF_set_connection_ctrl_cb(IntPtr cb, IntPtr closure, out IntPtr old_closure);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_get_connection_info")]
        private static extern IntPtr FDF_get_connection_info(out UInt64 size);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_connection_info_str")]
        private static extern ErrorCode FDF_set_connection_info_str(IntPtr connection_string);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_connection_info_oauth")]
        private static extern ErrorCode FDF_set_connection_info_oauth(IntPtr hostPort, IntPtr access_token);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_connection_info_password")]
        private static extern ErrorCode FDF_set_connection_info_password(IntPtr hostPort, IntPtr username, IntPtr password);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_connection_info_all_args")]
        private static extern ErrorCode FDF_set_connection_info_all_args(IntPtr hostPort, IntPtr username, IntPtr device_id, IntPtr key, IntPtr counter, IntPtr path, Boolean force_input, Boolean machine_account);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_otp_app_id")]
        private static extern ErrorCode FDF_set_otp_app_id(IntPtr app_id);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_otp_device_id")]
        private static extern ErrorCode FDF_set_otp_device_id(IntPtr device_id);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_request_passcode")]
        private static extern ErrorCode FDF_request_passcode(IntPtr user, IntPtr serial);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_get_key_and_counter")]
        private static extern ErrorCode FDF_get_key_and_counter(IntPtr user, IntPtr serial, IntPtr passcode, IntPtr key_counter_out);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_connect")]
        private static extern ErrorCode FDF_connect();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_connect_async")]
        private static extern ErrorCode FDF_connect_async();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_disconnect")]
        private static extern ErrorCode FDF_disconnect();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_disconnect_keep_registrations")]
        private static extern ErrorCode FDF_disconnect_keep_registrations();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_is_connected")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern Boolean FDF_is_connected();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_get_connected_host")]
        private static extern IntPtr FDF_get_connected_host();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_workstation_connect")]
        private static extern ErrorCode FDF_workstation_connect();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_workstation_connect_username")]
        private static extern ErrorCode FDF_workstation_connect_username(IntPtr user);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_workstation_connect_async")]
        private static extern ErrorCode FDF_workstation_connect_async();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_workstation_connect_async_username")]
        private static extern ErrorCode FDF_workstation_connect_async_username(IntPtr user);

        /// <summary>
        /// The library writes tag, and it becomes the key in the subscriptions map.
        /// </summary>
        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_request")]
        private static extern ErrorCode FDF_request(IntPtr req, IntPtr cb, IntPtr closure, out int tag);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_cancel")]
        private static extern ErrorCode FDF_cancel(int tag);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_dispatch")]
        private static extern ErrorCode FDF_dispatch();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_dispatch_with_timeout")]
        private static extern ErrorCode FDF_dispatch_with_timeout(Int32 max_wait_time_ms);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_lock")]
        private static extern ErrorCode FDF_lock();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_unlock")]
        private static extern ErrorCode FDF_unlock();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_get_record")]
        private static extern ErrorCode FDF_get_record(Int32 tag, IntPtr rec);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_get_services")]
        private static extern UInt64 FDF_get_services(IntPtr msg);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_notify_function")]
        private static extern IntPtr FDF_set_notify_function(IntPtr fxn, IntPtr closure);

        /// <summary>
        /// old_closure receives the closure that was registered before this call.
        /// </summary>
        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_notify_functions")]
        private static extern IntPtr FDF_set_notify_functions(IntPtr fxn, IntPtr closure, IntPtr create_fxn, IntPtr destroy_fx, out IntPtr old_closure);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_get_notify_socket")]
        private static extern ErrorCode FDF_get_notify_socket(IntPtr socket);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_create_mswin_dispatch_window")]
        private static extern ErrorCode FDF_create_mswin_dispatch_window();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_destroy_mswin_dispatch_window")]
        private static extern ErrorCode FDF_destroy_mswin_dispatch_window();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_enable_Level2Feature")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern Boolean FDF_enable_Level2Feature();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_disable_Level2Feature")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern Boolean FDF_disable_Level2Feature();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_is_Level2Feature_active")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern Boolean FDF_is_Level2Feature_active();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_enable_OptGreeksFeature")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern Boolean FDF_enable_OptGreeksFeature();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_disable_OptGreeksFeature")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern Boolean FDF_disable_OptGreeksFeature();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_is_OptGreeksFeature_active")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern Boolean FDF_is_OptGreeksFeature_active();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_send_unchanged_fields")]
        private static extern void FDF_set_send_unchanged_fields(Boolean enable);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_get_send_unchanged_fields")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern Boolean FDF_get_send_unchanged_fields();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_http_proxy")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern Boolean FDF_set_http_proxy(IntPtr proxy_host);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_http_proxy_with_password")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern Boolean FDF_set_http_proxy_with_password(IntPtr proxy_host, IntPtr proxy_user, IntPtr proxy_password);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_set_high_water_mark")]
        private static extern void FDF_set_high_water_mark(UInt32 high_water_mark);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_get_high_water_mark")]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern UInt32 FDF_get_high_water_mark();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_message_queue_size")]
        [return: MarshalAs(UnmanagedType.U8)]
        private static extern UInt64 FDF_message_queue_size();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "FDF_clear_queue")]
        private static extern void FDF_clear_queue();
    }
}
