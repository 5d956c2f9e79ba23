/*
 * Exposes the native datafeed library as static .NET calls. Each wrapper copies its string
 * arguments into ANSI buffers from Marshal.StringToHGlobalAnsi, passes them to a DllImport entry
 * point and frees them; most wrappers then turn any ErrorCode other than NoError into a
 * DatafeedException. Subscriptions live in a process-wide Hashtable from native tag to
 * RTSubscription: Request adds entries, Cancel and Disconnect remove them, and the native message
 * callback OnMessageDelegateWrapper looks each tag up and forwards to that subscription's
 * MessageHandler. Every access to that table happens inside FDFLockGuard, which holds the native
 * lock taken by FDF_lock. Managed callbacks reach the native side through wrapper delegates kept
 * in static fields, because a pointer from GetFunctionPointerForDelegate stays callable only while
 * its delegate is still referenced.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// All members are static, so the subscription table and the registered callbacks are shared by
    /// the whole process rather than held per instance.
    /// </summary>
    public class FDF
    {
        /// <summary>
        /// Sets the size of the buffer GetProperty passes to the native call, minus one: with 255,
        /// AllocHGlobal reserves 256 bytes. The field is public and not readonly, so a change
        /// affects every later GetProperty call.
        /// </summary>
        public static int MAX_PROPERTY_SIZE = 255;
        /// <summary>
        /// Maps the int tag written by FDF_request to its RTSubscription. It stays null until the
        /// first Request creates it, so Disconnect and OnMessageDelegateWrapper check for null
        /// before using it.
        /// </summary>
        static private Hashtable subscriptions = null;

        /// <summary>
        /// Acts as a scope guard for the native lock: the constructor takes it and Dispose releases
        /// it, so a using block releases the lock even when its body throws. Unlike Lock and
        /// Unlock, it calls the extern functions directly and raises no DatafeedException, whatever
        /// they return.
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
    
        #region RTApi_H

        /// <summary>
        /// GetProperty treats the returned value as the number of characters written to dest and
        /// reads exactly that many; zero means no value.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_get_property")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
        static extern private uint FDF_get_property(IntPtr name, IntPtr dest, IntPtr def_val);

        /// <summary>
        /// Looks up a named property through the native call, which receives the name, a scratch
        /// buffer and the default. A null name is sent as an empty string. The returned string
        /// comes from the buffer when the native call reports a nonzero length. Otherwise the
        /// managed defaultValue argument is returned as given, so a null default yields null even
        /// though the native side saw an empty string.
        /// </summary>
        public static string GetProperty(string name,
                                         string defaultValue = "")
        {
            IntPtr name_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(name ?? "");
            // The buffer is not zeroed and needs no terminator, because the read below uses the
            // explicit length returned by the native call.
            IntPtr result_ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(MAX_PROPERTY_SIZE + 1);
            IntPtr def_val_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(defaultValue ?? "");

            var result_size = FDF_get_property(name_ptr, result_ptr, def_val_ptr);

            // For example, if the native call reports 5, PtrToStringAnsi copies exactly five
            // characters from the buffer; if it reports 0, the buffer content is ignored and the
            // default is returned.
            string result = (result_size == 0 || result_ptr == IntPtr.Zero)
                ? defaultValue
                : System.Runtime.InteropServices.Marshal.PtrToStringAnsi(result_ptr, (int)result_size);

            // The buffers are freed only after PtrToStringAnsi has copied the result into a
            // managed string. Freeing result_ptr first would leave the copy reading released
            // memory.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(def_val_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(result_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(name_ptr);

            return result;
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_property")]
        static extern private void FDF_set_property(IntPtr name, IntPtr value);

        /// <summary>
        /// Sets a property with no status returned and no exception raised; a null name or value is
        /// sent as an empty string.
        /// </summary>
        public static void SetProperty(string name,
                                       string value)
        {
            IntPtr name_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(name ?? "");
            IntPtr value_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(value ?? "");

            FDF_set_property(name_ptr, value_ptr);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(value_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(name_ptr);
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_load_property")]
        static extern private ErrorCode FDF_load_property(IntPtr uri, bool append);

        /// <summary>
        /// Asks the native side to load properties from the given uri, passing append unchanged.
        /// The buffer is released before the error check, so a failure throws without leaking it.
        /// The exception text carries both the uri and the append flag.
        /// </summary>
        public static void LoadProperty(string uri,
                                        bool append)
        {
            IntPtr uri_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(uri ?? "");

            ErrorCode rc = FDF_load_property(uri_ptr, append);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(uri_ptr);

                        if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(
                    rc,
                    "LoadProperty",
                    string.Format(
                        "Failed to load property, uri: {0} append: {1}",
                        uri, append
                    )
                );
            }
        }

        /// <summary>
        /// Serves as the native entry point for connection-control events; SetConnectionCtrlCb
        /// registers it with a zero closure, which is ignored here. The message is wrapped before
        /// the lock is taken. controlCb is then read and invoked under the lock, so the user
        /// callback runs while the native lock is held. When no callback is set, nothing happens.
        /// </summary>
        static void ControlMessageWrapper(bool is_connected, IntPtr msg, IntPtr closure)
        {
            RTMessage message = new RTMessage(msg);

            using (new FDFLockGuard())
            {
                if (controlCb != null)
                {
                    controlCb(is_connected, message);
                }
            }
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_connection_ctrl_cb")]
        static extern private void FDF_set_connection_ctrl_cb(IntPtr cb, IntPtr closure, out IntPtr old_closure);

         // decided not to provide the old closure as it does not appear to contain any useful functionality
         static private ControlMessageDelegate controlCb;
         /// <summary>
         /// Holds the single wrapper delegate handed to the native side; keeping it in a static
         /// field keeps its function pointer valid for as long as the native library may call it.
         /// </summary>
         static private RTConsumer.ControlMessageDelegate_C controlWrapperCb;
        /// <summary>
        /// Swaps in a new managed callback under the lock and returns the one it replaced. Only the
        /// first call registers ControlMessageWrapper natively; later calls just change controlCb,
        /// which the wrapper reads on every event. For example, calling with A returns null and
        /// registers the wrapper. Calling with B then returns A, and calling with null returns B
        /// and leaves the wrapper registered but silent.
        /// </summary>
        public static ControlMessageDelegate SetConnectionCtrlCb(ControlMessageDelegate cb)
        {
            using (new FDFLockGuard())
            {
                ControlMessageDelegate oldCb = controlCb;
                controlCb = cb;

                // The check is on the wrapper rather than on controlCb, so native registration
                // happens once even if callers pass null in between.
                if (controlWrapperCb == null)
                {
                    controlWrapperCb = ControlMessageWrapper;
                    IntPtr cbFxnPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(controlWrapperCb);
                    // The previous native closure received through the out parameter is discarded.
                    IntPtr throwAwayOldPtr = new IntPtr();
                    FDF_set_connection_ctrl_cb(cbFxnPtr, IntPtr.Zero, out throwAwayOldPtr);
                }

                return oldCb;
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_get_connection_info")]
        static extern private IntPtr FDF_get_connection_info(out uint size);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_connection_info_str")]
        static extern private ErrorCode FDF_set_connection_info_str(IntPtr connection_string);

        /// <summary>
        /// Reads and writes the native connection string. The getter returns an empty string when
        /// the reported size is zero or the pointer is null; otherwise it copies exactly the
        /// reported number of characters.
        /// </summary>
        public static string ConnInfo
        {
            get
            {
                uint conn_info_size = 0;

                IntPtr connInfoPtr = FDF_get_connection_info(out conn_info_size);
                if (conn_info_size <= 0 || connInfoPtr == IntPtr.Zero)
                {
                    return "";
                }

                return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
                    connInfoPtr,
                    (int)conn_info_size);
            }
            set
            {
                IntPtr conn_info_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(value ?? "");

                ErrorCode rc = FDF_set_connection_info_str(conn_info_ptr);

                System.Runtime.InteropServices.Marshal.FreeHGlobal(conn_info_ptr);

                // The exception text leaves out the value that was set, unlike the other
                // SetConnInfo overloads, which include their host.
                if (rc != ErrorCode.NoError)
                {
                    throw new DatafeedException(rc, "ConnInfo.set", "Failed to set conn info, connInfo: [excluded]");
                }
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_connection_info_oauth")]
        static extern private ErrorCode FDF_set_connection_info_oauth(IntPtr hostPort, IntPtr access_token);

        /// <summary>
        /// Configures the connection from a host-and-port string and an access token. Null
        /// arguments become empty strings, and on failure the exception names only hostPort.
        /// </summary>
        public static void SetConnInfo(string hostPort, string accessToken)
        {
            IntPtr host_port_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr access_token_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(accessToken ?? "");
            ErrorCode rc = FDF_set_connection_info_oauth(host_port_ptr, access_token_ptr);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(access_token_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(host_port_ptr);

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "SetConnInfo", "Failed to set conn info, hostPort: " + hostPort);
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_connection_info_password")]
        static extern private ErrorCode FDF_set_connection_info_password(IntPtr hostPort, IntPtr username, IntPtr password);

        /// <summary>
        /// Follows the same pattern with a user name and password. The buffers are freed in reverse
        /// order of allocation before the error check, and the exception names hostPort and user.
        /// </summary>
        public static void SetConnInfo(string hostPort, string user, string password)
        {
            IntPtr host_port_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr user_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr password_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(password ?? "");
            ErrorCode rc = FDF_set_connection_info_password(host_port_ptr, user_ptr, password_ptr);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(password_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(user_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(host_port_ptr);

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "SetConnInfo", "Failed to set conn info, hostPort: " + hostPort + " user: " + user);
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_connection_info_all_args")]
        static extern private ErrorCode FDF_set_connection_info_all_args(IntPtr hostPort, IntPtr username, IntPtr device_id, IntPtr key, IntPtr counter, IntPtr path, bool force_input, bool machine_account);

        /// <summary>
        /// Takes the full set of connection arguments. forceInput defaults to false and
        /// machineAccount to true, and both booleans pass straight through to the native call.
        /// </summary>
        public static void SetConnInfo(string hostPort,
                                       string userSerial,
                                       string deviceId,
                                       string key,
                                       string counter,
                                       string path,
                                       bool forceInput = false,
                                       bool machineAccount = true)
        {
            IntPtr host_port_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(hostPort ?? "");
            IntPtr user_serial_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(userSerial ?? "");
            IntPtr device_id_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(deviceId ?? "");
            IntPtr key_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(key ?? "");
            IntPtr counter_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(counter ?? "");
            IntPtr path_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(path ?? "");
            ErrorCode rc = FDF_set_connection_info_all_args(
                host_port_ptr,
                user_serial_ptr,
                device_id_ptr,
                key_ptr,
                counter_ptr,
                path_ptr,
                forceInput,
                machineAccount);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(path_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(counter_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(key_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(device_id_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(user_serial_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(host_port_ptr);

            // The failure message lists every argument except key, built by concatenation plus one
            // string.Format.
            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(
                    rc,
                    "SetConnInfo",
                    "Failed to set conn info," +
                    "hostPort: " + hostPort +
                    " userSerial: " + userSerial +
                    " deviceId: " + deviceId + " " +
                    string.Format(
                        "counter: {0} path: {1} forceInput: {2} machineAccount: {3}",
                        counter, path, forceInput, machineAccount));
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_otp_app_id")]
        static extern private ErrorCode FDF_set_otp_app_id(IntPtr app_id);

        /// <summary>
        /// Sets the OTP application id. Null becomes an empty string, and a failure throws with the
        /// id in the message.
        /// </summary>
        public static void SetOtpAppId(string appId)
        {
            IntPtr app_id_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(appId ?? "");
            ErrorCode rc = FDF_set_otp_app_id(app_id_ptr);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(app_id_ptr);

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "OtpAppId", "Failed to set otp app id, appId: " + appId);
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_otp_device_id")]
        static extern private ErrorCode FDF_set_otp_device_id(IntPtr device_id);

        /// <summary>
        /// Sets the OTP device id the same way; the buffer is freed before a failure throws.
        /// </summary>
        public static void SetOtpDeviceId(string deviceId)
        {
            IntPtr device_id_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(deviceId ?? "");
            ErrorCode rc = FDF_set_otp_device_id(device_id_ptr);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(device_id_ptr);

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "OtpDeviceId", "Failed to set otp device id, deviceId: " + deviceId);
            }
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_request_passcode")]
        static extern private ErrorCode FDF_request_passcode(IntPtr user, IntPtr serial);

        /// <summary>
        /// Asks the native side for a passcode for this user and serial. Both buffers are freed
        /// before a failure throws.
        /// </summary>
        public static void RequestPasscode(string user,
                                           string serial)
        {
            IntPtr user_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr serial_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(serial ?? "");
            ErrorCode rc = FDF_request_passcode(user_ptr, serial_ptr);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(serial_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(user_ptr);

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(
                    rc,
                    "RequestPasscode",
                    "Failed to request passcode, user: " + user + " serial: " + serial);
            }
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_get_key_and_counter")]
        static extern private ErrorCode FDF_get_key_and_counter(IntPtr user, IntPtr serial, IntPtr passcode, IntPtr key_counter_out);

        /// <summary>
        /// Fetches a key and counter for a user, serial and passcode. A fresh KeyCounter is
        /// created, and the native call receives the native object behind its mImpl. That same
        /// instance is returned after the three string buffers are freed and the result code is
        /// checked.
        /// </summary>
        public static KeyCounter GetKeyAndCounter(string user,
                                                  string serial,
                                                  string passcode)
        {
            IntPtr user_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(user ?? "");
            IntPtr serial_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(serial ?? "");
            IntPtr passcode_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(passcode ?? "");

            KeyCounter out_tuple = new KeyCounter();
            KeyCounter impl = new KeyCounter();

            ErrorCode rc = FDF_get_key_and_counter(user_ptr, serial_ptr, passcode_ptr, impl.mImpl);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(passcode_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(serial_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(user_ptr);

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(
                        rc,
                        "GetKeyAndCounter",
                        "Failed to get KeyCounter, user: {user} " +
                            "serial: {serial} passcode: {passcode}");
            }

            return impl;
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_connect")]
        static extern private ErrorCode FDF_connect();

        /// <summary>
        /// Labels the default consumer with SetWrapperLabel and prints the version before
        /// connecting, so both happen even when the connect itself fails; a failure code throws.
        /// </summary>
        public static void Connect()
        {
            RTConsumer.GetDefault().SetWrapperLabel();

            RTVersion.PrintVersion();

            ErrorCode rc = FDF_connect();
            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "Connect", "Failed to connect");
            }
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_connect_async")]
        static extern private ErrorCode FDF_connect_async();

        /// <summary>
        /// Takes the same steps as Connect, including labelling and version printing, but through
        /// FDF_connect_async; any result other than NoError throws.
        /// </summary>
        public static void ConnectAsync()
        {
            RTConsumer.GetDefault().SetWrapperLabel();

            RTVersion.PrintVersion();

            ErrorCode rc = FDF_connect_async();
            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "ConnectAsycn", "Failed to start async connection");
            }
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_workstation_connect")]
        static extern private ErrorCode FDF_workstation_connect();

        /// <summary>
        /// Connects to a workstation. Like Connect, it labels the default consumer first, but
        /// unlike Connect and ConnectAsync it does not print the version.
        /// </summary>
        public static void ConnectToWorkstation()
        {
            RTConsumer.GetDefault().SetWrapperLabel();

            ErrorCode rc = FDF_workstation_connect();
            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "ConnectToWorkstation", "Failed to connect to workstation");
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_workstation_connect_username")]
        static extern private ErrorCode FDF_workstation_connect_username(IntPtr user);

        /// <summary>
        /// Connects to a workstation with a user name. The buffer is freed before a failure throws,
        /// and the message names the user.
        /// </summary>
        public static void ConnectToWorkstation(string user)
        {
            RTConsumer.GetDefault().SetWrapperLabel();

            IntPtr user_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode rc = FDF_workstation_connect_username(user_ptr);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(user_ptr);

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(
                    rc,
                    "ConnectToWorkstation",
                    "Failed to connect to workstation, user: " + user);
            }
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_workstation_connect_async")]
        static extern private ErrorCode FDF_workstation_connect_async();

        /// <summary>
        /// Starts a workstation connection through the async entry point after labelling the
        /// default consumer; no version is printed.
        /// </summary>
        public static void ConnectToWorkstationAsync()
        {
            RTConsumer.GetDefault().SetWrapperLabel();

            ErrorCode rc = FDF_workstation_connect_async();
            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "ConnectToWorkstationAsync", "Failed to start async workstation connection");
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_workstation_connect_async_username")]
        static extern private ErrorCode FDF_workstation_connect_async_username(IntPtr user);

        /// <summary>
        /// Starts an async workstation connection with a user name; null becomes an empty string,
        /// and the buffer is freed before the error check.
        /// </summary>
        public static void ConnectToWorkstationAsync(string user)
        {
            RTConsumer.GetDefault().SetWrapperLabel();

            IntPtr user_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode rc = FDF_workstation_connect_async_username(user_ptr);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(user_ptr);

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(
                    rc,
                    "ConnectToWorkstationAsync",
                    "Failed to connect to workstation, user: " + user);
            }
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_disconnect")]
        static extern private ErrorCode FDF_disconnect();

        /// <summary>
        /// Disconnects and, only when the native call reports NoError, empties the subscription
        /// table under the lock, so tags from the old session stop routing to their subscriptions.
        /// The code is returned rather than thrown, so callers must check it. On failure the table
        /// is left as it was.
        /// </summary>
        public static ErrorCode Disconnect()
        {
            ErrorCode result = FDF_disconnect();

            if (result == ErrorCode.NoError)
            {
                using (new FDFLockGuard())
                {
                    if (subscriptions != null)
                    {
                        subscriptions.Clear();
                    }
                }
            }

            return result;
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_disconnect_keep_registrations")]
        static extern private ErrorCode FDF_disconnect_keep_registrations();

        public static ErrorCode Disconnect(bool keepRegistrations)
        {
            // With keepRegistrations true, FDF_disconnect_keep_registrations is used and the table
            // is kept, so existing tags can still route messages later; with false it behaves like
            // Disconnect(). A failed call in either branch leaves the table untouched.
            ErrorCode result = keepRegistrations ? FDF_disconnect_keep_registrations() : FDF_disconnect();

            if ((!keepRegistrations) && (result == ErrorCode.NoError))
            {
                using (new FDFLockGuard())
                {
                    if (subscriptions != null)
                    {
                        subscriptions.Clear();
                    }
                }
            }

            return result;
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_is_connected")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        static extern private bool FDF_is_connected();

        /// <summary>
        /// The native bool is marshalled as a single byte (I1), matching a one-byte C bool rather
        /// than the four-byte Win32 BOOL used by default.
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                return FDF_is_connected();
            }
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_get_connected_host")]
        static extern private IntPtr FDF_get_connected_host();

        /// <summary>
        /// Returns an empty string when the native side gives a null pointer. Otherwise it reads up
        /// to the first zero byte, since no length is supplied.
        /// </summary>
        public static string ConnectedHost
        {
            get
            {
                IntPtr connectedHostPtr = FDF_get_connected_host();
                if (connectedHostPtr == IntPtr.Zero)
                {
                    return "";
                }

                return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(connectedHostPtr);
            }
        }

        /// <summary>
        /// Serves as the native entry point for every subscription message. Under the lock it looks
        /// up the tag. A tag with no entry, including one removed by Cancel or cleared by
        /// Disconnect, is logged at Debug level and dropped. Otherwise the message and record
        /// pointers are wrapped and passed to the subscription's MessageHandler, which therefore
        /// runs while the native lock is held.
        /// </summary>
        static void OnMessageDelegateWrapper(int tag, IntPtr msg, IntPtr rec, IntPtr closure)
        {

            using (new FDFLockGuard())
            {
                if (subscriptions == null || !subscriptions.ContainsKey(tag))
                {
                    RTLogger.Log(LogLevel.Debug, "Message received for tag which has no associated FDF Subscription");
                    return;
                }

                // The wrappers are built only after the lookup succeeds, so dropped messages
                // create no RTMessage or RTRecord.
                RTMessage msgWrapper = new RTMessage(msg);
                RTRecord recordWrapper = new RTRecord(rec);

                ((RTSubscription) subscriptions[tag]).MessageHandler(msgWrapper, recordWrapper);
            }
        }

         /// <summary>
         /// One delegate serves all requests, because the tag passed to the wrapper identifies the
         /// subscription; the static field keeps it alive for the native side.
         /// </summary>
         static private RTConsumer.OnMessageDelegate_C msgCbWrapper;
        /// <summary>
        /// Creates an RTSubscription for the request on the default consumer and makes sure the
        /// table and the shared callback wrapper exist. It then issues the native request with the
        /// wrapper's function pointer and a zero closure.
        /// </summary>
        public static RTSubscription Request(RTRequest req, OnMessageDelegate callback)
        {
            if (req == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "Request", "req cannot be null", new ArgumentNullException("req"));
            }
            // A disposed request is refused before any native call, since its mImpl is what
            // FDF_request receives below.
            if (req.disposed)
            {
                throw new ObjectDisposedException("RTRequest");
            }

            RTSubscription retVal = new RTSubscription(req, RTConsumer.GetDefault(), callback);

            // The table and the wrapper are created lazily here, so only the first Request
            // allocates them.
            using (new FDFLockGuard())
            {
                if (subscriptions == null)
                {
                    subscriptions = new Hashtable();
                }

                if (msgCbWrapper == null)
                {
                    msgCbWrapper = OnMessageDelegateWrapper;
                }
            }

            // msgCbWrapper is assigned in only one place, above, and never cleared, so reading it
            // after the lock is released yields the same delegate every time.
            IntPtr fxnPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(msgCbWrapper);

            ErrorCode rc;
            int tag;

            // The native call and the table update run under one lock, so a message for the new
            // tag waits in OnMessageDelegateWrapper until the subscription has been added.
            using (new FDFLockGuard())
            {
                // A tag is produced even when the result is NoServ or NoConn, because the request
                // is queued natively in those cases; such a subscription is registered so that it
                // can still route messages once it becomes active.
                rc = FDF_request(req.mImpl, fxnPtr, System.IntPtr.Zero, out tag);
                // The tag is stored on the subscription whatever the result, so a subscription
                // from a failed request still carries whatever tag the native call wrote.
                retVal.Tag = tag;

                if (rc == ErrorCode.NoError || rc == ErrorCode.NoServ || rc == ErrorCode.NoConn)
                {
                    // Hashtable.Add throws ArgumentException if the tag is already present; the
                    // using block still releases the lock in that case.
                    subscriptions.Add(tag, retVal);
                }
            }

            // NoServ and NoConn are treated as success with a warning, because the request stays
            // queued; any other nonzero code throws, and that subscription is not in the table.
            if (rc == ErrorCode.NoServ)
            {
                RTLogger.Log(
                    LogLevel.Warning,
                    string.Format(
                        "Unknown service, request queued, req: {0} callback: {1}",
                        req, callback));
            }
            else if (rc == ErrorCode.NoConn)
            {
                RTLogger.Log(
                    LogLevel.Warning,
                    string.Format(
                        "Not connected, request queued, req: {0} callback: {1}",
                        req, callback));
            }
            else if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(
                    rc,
                    "Request",
                    string.Format(
                        "Failed to make request, req: {0} callback: {1}",
                        req, callback));
            }

            return retVal;
        }

        /// <summary>
        /// Replaces the callback on the subscription object itself. The table holds that same
        /// object, so the table is not touched here.
        /// </summary>
        public static void UpdateCallback(RTSubscription sub, OnMessageDelegate callback)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "UpdateCallback", "sub cannot be null", new ArgumentNullException("sub"));
            }
            sub.UpdateCallback(callback);
        }

        /// <summary>
        /// Cancels natively first, outside the lock, and removes the table entry only if that
        /// succeeds. Hashtable.Remove ignores a missing key, so a tag already cleared by Disconnect
        /// changes nothing more on the managed side. On any failure the entry stays and a
        /// DatafeedException is thrown.
        /// </summary>
        public static void Cancel(RTSubscription sub)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "Cancel", "sub cannot be null", new ArgumentNullException("sub"));
            }

            ErrorCode rc = FDF_cancel(sub.Tag);

            if (rc == ErrorCode.NoError)
            {
                using (new FDFLockGuard())
                {
                    subscriptions.Remove(sub.Tag);
                }
            }

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "Cancel", string.Format("Error while canceling sub: {0}", sub));
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_request")]
        static extern private ErrorCode FDF_request(IntPtr req, IntPtr cb, IntPtr closure, out int tag);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_cancel")]
        static extern private ErrorCode FDF_cancel(int tag);


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_dispatch")]
        static extern private ErrorCode FDF_dispatch();

        /// <summary>
        /// Runs one native dispatch; any result other than NoError throws.
        /// </summary>
        public static void Dispatch()
        {
            ErrorCode rc = FDF_dispatch();

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "Dispatch", "Failed to dispatch");
            }
        }
        
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_dispatch_with_timeout")]
        static extern private ErrorCode FDF_dispatch_with_timeout(int max_wait_time_ms);
        
        /// <summary>
        /// Works like Dispatch but with a wait limit in milliseconds, handed to the native call
        /// unchanged; the exception message repeats the value.
        /// </summary>
        public static void Dispatch(int millisecondsWaitTime)
        {
            ErrorCode rc = FDF_dispatch_with_timeout(millisecondsWaitTime);

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "Dispatch", string.Format("Failed to dispatch, millisecondsTimeout: {0}", millisecondsWaitTime));
            }
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_lock")]
        static extern private ErrorCode FDF_lock();

        /// <summary>
        /// Gives callers the same native lock that FDFLockGuard takes around the subscription table
        /// and the callbacks. Each successful Lock needs a matching Unlock, and a failure code
        /// throws.
        /// </summary>
        public static void Lock()
        {
            ErrorCode rc = FDF_lock();

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "Lock", "Failed to lock");
            }
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_unlock")]
        static extern private ErrorCode FDF_unlock();

        /// <summary>
        /// Releases the lock taken by Lock; a failure code throws a DatafeedException naming
        /// Unlock.
        /// </summary>
        public static void Unlock()
        {
            ErrorCode rc = FDF_unlock();

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "Unlock", "Failed to unlock");
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_get_record")]
        static extern private ErrorCode FDF_get_record(int tag, IntPtr rec);

        /// <summary>
        /// Gets the record of a subscription; a subscription that is no longer valid throws.
        /// </summary>
        public static RTRecord GetRecord(RTSubscription sub)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "GetRecord", "sub cannot be null", new ArgumentNullException("sub"));
            }

            // The new record's native object is passed, together with the subscription's tag, to
            // FDF_get_record, and that wrapper is returned once the call reports NoError.
            RTRecord rec = new RTRecord();

            ErrorCode rc = FDF_get_record(sub.Tag, rec.mImpl);
            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "GetRecord", "Failed to get record, sub: " + sub);
            }

            return rec;
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_get_services")]
        static extern private uint FDF_get_services(IntPtr msg);

        /// <summary>
        /// Builds a new list on each read. The native call receives a fresh RTMessage, and when it
        /// returns nonzero, every field's Value is added in iteration order. A zero result gives an
        /// empty list, not null.
        /// </summary>
        public static List<string> Services
        {
            get
            {
                RTMessage msg = new RTMessage();

                UInt32 rc = FDF_get_services(msg.mImpl);

                List<string> retVal = new List<string>();

                if (rc != 0)
                {
                    foreach (RTFidField fld in msg)
                    {
                        retVal.Add(fld.Value);
                    }
                }

                return retVal;
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_notify_function")]
        static extern private IntPtr FDF_set_notify_function(IntPtr fxn, IntPtr closure);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_notify_functions")]
        static extern private IntPtr FDF_set_notify_functions(IntPtr fxn, IntPtr closure, IntPtr create_fxn, IntPtr destroy_fx, out IntPtr old_closure);

        /// <summary>
        /// notifyCb, createCb and destroyCb are read by the wrappers below without the lock; a null
        /// field makes its wrapper return without doing anything.
        /// </summary>
        static private NotifyDelegate notifyCb;
        static void NotifyWrapper(IntPtr closure)
        {
            if (notifyCb != null)
            {
                notifyCb();
            }
        }

        static private NotifyDelegate createCb;
        static void ThreadCreateWrapper(IntPtr closure)
        {
            if (createCb != null)
            {
                createCb();
            }
        }

        static private NotifyDelegate destroyCb;
        static void ThreadDestroyWrapper(IntPtr closure)
        {
            if (destroyCb != null)
            {
                destroyCb();
            }
        }

        /// <summary>
        /// These keep the wrappers registered with the native side reachable, so their function
        /// pointers remain valid.
        /// </summary>
        static private RTConsumer.NotifyDelegate_C notifyCbWrapper;
        static private RTConsumer.NotifyDelegate_C createCbWrapper;
        static private RTConsumer.NotifyDelegate_C destroyCbWrapper;
        /// <summary>
        /// The getter returns the managed delegate. The first set registers NotifyWrapper through
        /// FDF_set_notify_function. Later sets only replace notifyCb, which the wrapper reads on
        /// each call, so setting null silences it without unregistering.
        /// </summary>
        [Obsolete("This callback has potential deadlocking issues if consumer methods are called in the callback")]
        public static NotifyDelegate NotifyFunction
        {
            get
            {
                return notifyCb;
            }
            set
            {
                notifyCb = value;

                if (notifyCbWrapper == null)
                {
                    notifyCbWrapper = NotifyWrapper;
                    IntPtr fxnPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(notifyCbWrapper);
                    FDF_set_notify_function(fxnPtr, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Replaces all three callbacks and returns the previous notify callback, but not the
        /// previous create or destroy ones. Unlike the NotifyFunction setter, every call
        /// re-registers all three wrappers through FDF_set_notify_functions and discards the old
        /// native closure. For example, passing (N, null, null) after setting NotifyFunction to M
        /// returns M, and the thread create and destroy wrappers then do nothing.
        /// </summary>
        [Obsolete("These callbacks have potential deadlocking issues if consumer methods are called from the callbacks")]
        public static NotifyDelegate SetNotifyFunction(NotifyDelegate notifyFunction,
                                            NotifyDelegate threadCreateFunction,
                                            NotifyDelegate threadDestroyFunction)
        {
            NotifyDelegate oldNotifyCb = notifyCb;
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

            IntPtr notifyFxnPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(notifyCbWrapper);
            IntPtr createFxnPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(createCbWrapper);
            IntPtr destroyFxnPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(destroyCbWrapper);
            IntPtr junk;
            FDF_set_notify_functions(notifyFxnPtr, IntPtr.Zero, createFxnPtr, destroyFxnPtr, out junk);

            return oldNotifyCb;
        }


        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_get_notify_socket")]
        static extern private ErrorCode FDF_get_notify_socket(IntPtr socket);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_create_mswin_dispatch_window")]
        static extern private ErrorCode FDF_create_mswin_dispatch_window();

        /// <summary>
        /// Creates the native dispatch window; a failure code throws a DatafeedException.
        /// </summary>
        public static void CreateMsWinDispatchWindow()
        {
            ErrorCode rc = FDF_create_mswin_dispatch_window();

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "CreateMswinDispatchWindow", "Failed to create mswin dispatch window");
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_destroy_mswin_dispatch_window")]
        static extern private ErrorCode FDF_destroy_mswin_dispatch_window();

        /// <summary>
        /// Destroys the native dispatch window; a failure code throws a DatafeedException.
        /// </summary>
        public static void DestroyMsWinDispatchWindow()
        {
            ErrorCode rc = FDF_destroy_mswin_dispatch_window();

            if (rc != ErrorCode.NoError)
            {
                throw new DatafeedException(rc, "DestroyMswinDispatchWindow", "Failed to destroy mswin dispatch window");
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_enable_Level2Feature")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        static extern private bool FDF_enable_Level2Feature();

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_disable_Level2Feature")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        static extern private bool FDF_disable_Level2Feature();

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_is_Level2Feature_active")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        static extern private bool FDF_is_Level2Feature_active();
        /// <summary>
        /// The getter asks the native side on every read. The setter calls the enable or disable
        /// function and discards the bool it returns, so reading the property afterwards is how to
        /// learn whether the change took effect.
        /// </summary>
        public static bool Level2Enabled
        {
            get
            {
                return FDF_is_Level2Feature_active();
            }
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

        static private bool EnableLevel2Feature()
        {
            return FDF_enable_Level2Feature();
        }

        static private bool DisableLevel2Feature()
        {
            return FDF_disable_Level2Feature();
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_enable_OptGreeksFeature")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        static extern private bool FDF_enable_OptGreeksFeature();

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_disable_OptGreeksFeature")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        static extern private bool FDF_disable_OptGreeksFeature();

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_is_OptGreeksFeature_active")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        static extern private bool FDF_is_OptGreeksFeature_active();
        /// <summary>
        /// Follows the same pattern as Level2Enabled: the getter queries native state, and the
        /// setter drops the bool returned by the enable or disable call.
        /// </summary>
        public static bool OptionsGreeksEnabled
        {
            get
            {
                return FDF_is_OptGreeksFeature_active();
            }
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

        static private bool EnableOptionsGreeksFeature()
        {
            return FDF_enable_OptGreeksFeature();
        }

        static private bool DisableOptionsGreeksFeature()
        {
            return FDF_disable_OptGreeksFeature();
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_send_unchanged_fields")]
        static extern private void FDF_set_send_unchanged_fields(bool enable);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_get_send_unchanged_fields")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        static extern private bool FDF_get_send_unchanged_fields();

        /// <summary>
        /// Passes straight through to the native getter and setter, with no value cached on the
        /// managed side.
        /// </summary>
        public static bool SendUnchangedFields
        {
            get
            {
                return FDF_get_send_unchanged_fields();
            }
            set
            {
                FDF_set_send_unchanged_fields(value);
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_http_proxy")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        static extern private bool FDF_set_http_proxy(IntPtr proxy_host);

        /// <summary>
        /// Unlike most calls here, reports failure through the returned bool rather than an
        /// exception; a null host becomes an empty string.
        /// </summary>
        public static bool SetHttpProxy(string proxyHost)
        {
            IntPtr proxy_host_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            bool rc = FDF_set_http_proxy(proxy_host_ptr);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(proxy_host_ptr);

            return rc;
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_http_proxy_with_password")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        static extern private bool FDF_set_http_proxy_with_password(IntPtr proxy_host, IntPtr proxy_user, IntPtr proxy_password);

        /// <summary>
        /// Follows the same pattern with a user and password. All three buffers are freed before
        /// the native result is returned.
        /// </summary>
        public static bool SetHttpProxy(string proxyHost, string proxyUser, string proxyPassword)
        {
            IntPtr proxy_host_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            IntPtr proxy_user_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(proxyUser ?? "");
            IntPtr proxy_password_ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(proxyPassword ?? "");
            bool rc = FDF_set_http_proxy_with_password(proxy_host_ptr, proxy_user_ptr, proxy_password_ptr);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(proxy_password_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(proxy_user_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(proxy_host_ptr);

            return rc;
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_set_high_water_mark")]
        static extern private void FDF_set_high_water_mark(uint high_water_mark);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_get_high_water_mark")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
        static extern private uint FDF_get_high_water_mark();

        /// <summary>
        /// Passes a 32-bit unsigned value straight through in both directions.
        /// </summary>
        public static uint HighWaterMark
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

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_message_queue_size")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
        static extern private uint FDF_message_queue_size();

        /// <summary>
        /// The native count is a 32-bit unsigned value widened to ulong, so it never exceeds
        /// uint.MaxValue.
        /// </summary>
        public static ulong MessageQueueSize
        {
            get
            {
                return FDF_message_queue_size();
            }
        }

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32", EntryPoint="FDF_clear_queue")]
        static extern private void FDF_clear_queue();

        /// <summary>
        /// Clears the native message queue; no status is returned and nothing is thrown.
        /// </summary>
        public static void ClearQueue()
        {
            FDF_clear_queue();
        }
#endregion
    }
}
