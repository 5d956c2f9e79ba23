using System;
using System.Linq;
using System.Collections;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace CyveLia.Datafeed
{
	/// <summary>
	/// Static facade over the native client. The library holds one global state, so every member is
	/// static and shares the delegates and subscription table below.
	/// </summary>
	public class FDF
	{
		/// <summary>
		/// Size of the buffer GetProperty hands to the native call. One extra byte is added for the
		/// terminator, so 255 gives a 256-byte buffer.
		/// </summary>
		public static int MAX_PROPERTY_SIZE = 255;
		/// <summary>
		/// Maps native request tag (int) to RTSubscription. It is created lazily by Request and is
		/// read and written only inside FDFLockGuard.
		/// </summary>
		private static Hashtable subscriptions;
		/// <summary>
		/// The delegate fields below are static so the delegates stay reachable for as long as
		/// native code holds the function pointers made from them. If they were collected, a later
		/// native callback would jump to freed code.
		/// </summary>
		private static RTConsumer.OnMessageDelegate_C msgCbWrapper = null;
		/// <summary>
		/// The user's control callback. It can be swapped at any time, while controlWrapperCb stays
		/// the delegate registered with the library.
		/// </summary>
		private static ControlMessageDelegate controlCb = null;
		private static RTConsumer.ControlMessageDelegate_C controlWrapperCb = null;
		/// <summary>
		/// The user's notify, thread-create and thread-destroy delegates. The matching *Wrapper
		/// fields are what the library actually calls.
		/// </summary>
		private static NotifyDelegate notifyCb = null;
		private static NotifyDelegate createCb = null;
		private static NotifyDelegate destroyCb = null;
		private static RTConsumer.NotifyDelegate_C notifyCbWrapper = null;
		private static RTConsumer.NotifyDelegate_C createCbWrapper = null;
		private static RTConsumer.NotifyDelegate_C destroyCbWrapper = null;
		
		/// <summary>
		/// Scoped hold on the library's own mutex, taken in the constructor and released in
		/// Dispose. It is used with "using" so the unlock still runs when the guarded code throws.
		/// The return codes of lock and unlock are not checked here.
		/// </summary>
		internal class FDFLockGuard : IDisposable
		{
			public FDFLockGuard() {
				FDF_lock();
			}
			public void Dispose() {
				FDF_unlock();
			}
		};
		
        /// <summary>
        /// Returns the number of bytes written to dest. GetProperty reads exactly that many bytes
        /// back.
        /// </summary>
        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.U8)]
        private static extern UInt64 FDF_get_property(IntPtr @name, IntPtr @dest, IntPtr @def_val);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern void FDF_set_property(IntPtr @name, IntPtr @value);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_load_property(IntPtr @uri, bool @append);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern void FDF_set_connection_ctrl_cb(IntPtr @cb, IntPtr @closure, out IntPtr @old_closure);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern IntPtr FDF_get_connection_info(out UInt64 @size);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_set_connection_info_str(IntPtr @connection_string);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_set_connection_info_oauth(IntPtr @hostPort, IntPtr @access_token);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_set_connection_info_password(IntPtr @hostPort, IntPtr @username, IntPtr @password);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_set_connection_info_all_args(IntPtr @hostPort, IntPtr @username, IntPtr @device_id, IntPtr @key, IntPtr @counter, IntPtr @path, bool @force_input, bool @machine_account);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_set_otp_app_id(IntPtr @app_id);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_set_otp_device_id(IntPtr @device_id);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_request_passcode(IntPtr @user, IntPtr @serial);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_get_key_and_counter(IntPtr @user, IntPtr @serial, IntPtr @passcode, IntPtr @key_counter_out);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_connect();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_connect_async();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_disconnect();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_disconnect_keep_registrations();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_is_connected();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern IntPtr FDF_get_connected_host();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_workstation_connect();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_workstation_connect_username(IntPtr user);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_workstation_connect_async();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_workstation_connect_async_username(IntPtr user);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_request(IntPtr @req, IntPtr @cb, IntPtr @closure, out int @tag);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_cancel(int @tag);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_dispatch();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_dispatch_with_timeout(int @max_wait_time_ms);

        /// <summary>
        /// This is the same mutex FDFLockGuard and Lock/Unlock use. Holding it while calling into
        /// code that takes it again depends on the native lock's reentrancy.
        /// </summary>
        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_lock();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_unlock();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_get_record(int @tag, IntPtr @rec);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern UInt64 FDF_get_services(IntPtr @msg);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern IntPtr FDF_set_notify_function(IntPtr @fxn, IntPtr @closure);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern IntPtr FDF_set_notify_functions(IntPtr @fxn, IntPtr @closure, IntPtr @create_fxn, IntPtr @destroy_fx, out IntPtr @old_closure);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_get_notify_socket(IntPtr socket);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_create_mswin_dispatch_window();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern ErrorCode FDF_destroy_mswin_dispatch_window();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_enable_Level2Feature();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_disable_Level2Feature();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_is_Level2Feature_active();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_enable_OptGreeksFeature();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_disable_OptGreeksFeature();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_is_OptGreeksFeature_active();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern void FDF_set_send_unchanged_fields(bool @enable);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_get_send_unchanged_fields();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_set_http_proxy(IntPtr @proxy_host);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FDF_set_http_proxy_with_password(IntPtr @proxy_host, IntPtr @proxy_user, IntPtr @proxy_password);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern void FDF_set_high_water_mark(UInt32 @high_water_mark);

        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern UInt32 FDF_get_high_water_mark();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        [return: MarshalAs(UnmanagedType.U8)]
        private static extern UInt64 FDF_message_queue_size();

        [DllImport("fdsrtc_vc141_x86_win64d")]
        private static extern void FDF_clear_queue();
        

		/**
		* <summary>Get a property value by its key from the datafeed properties.</summary>
		* <param name="name">The name of the property to return.</param>
		* <param name="defaultValue">The value to use if the named property can't be found.</param>
		* <returns>The value of the named property.</returns>
		*/
		public static string GetProperty(string name, string defaultValue = "")
		{
			// Null arguments become empty strings because the native side is always given a valid
			// ANSI string, never a null pointer.
			IntPtr name_ptr = Marshal.StringToHGlobalAnsi(name == null ? "" : name);
			// Destination buffer of MAX_PROPERTY_SIZE + 1 bytes. With 255 that is 256 bytes: up to
			// 255 characters plus the terminator.
			IntPtr dest_ptr = Marshal.AllocHGlobal(MAX_PROPERTY_SIZE + 1);
			IntPtr def_ptr = Marshal.StringToHGlobalAnsi(defaultValue == null ? "" : defaultValue);

			// The native call may write nothing and return 0, for example when the property is
			// missing.
			ulong consumed = FDF_get_property(name_ptr, dest_ptr, def_ptr);
			
			// When nothing was consumed, the caller's defaultValue is returned as passed, so a
			// null default yields null even though "" was sent to native code. Otherwise exactly
			// consumed bytes are decoded; a return of 5 reads 5 characters.
			string prop = consumed <= 0 || dest_ptr == IntPtr.Zero ? defaultValue :
				Marshal.PtrToStringAnsi(dest_ptr, (int)consumed);

			// All three unmanaged buffers are freed only after the native call and the string copy
			// are done, since dest_ptr is still read on the line above.
			Marshal.FreeHGlobal(def_ptr);
			Marshal.FreeHGlobal(dest_ptr);
			Marshal.FreeHGlobal(name_ptr);

			return prop;
		}

		/**
		* <summary>Sets a property value by its key in datafeed properties.</summary>
		* <param name="name">The name of the property to set.</param>
		* <param name="value">The value to set the named property to.</param>
		* <remarks>Here, name is the key to search for.
		* Set the value to "" to clear it.
		* The key (name) is specified as follows:
		* <para>\Alternatives\Service\FDR\Connections\HostPort\Parameters0\&lt;PropertyName&gt;</para>
		* For the tests to work, \Alternatives\Service\FDR\Connections may be specified as "SOURCE"</remarks>
		*/
		public static void SetProperty(string name, string value)
		{
			// Null name or value is sent as "", which per the remarks also clears the property.
			IntPtr name_ptr = Marshal.StringToHGlobalAnsi(name == null ? "" : name);
			IntPtr value_ptr = Marshal.StringToHGlobalAnsi(value == null ? "" : value);

			// There is no error code for this call, so SetProperty never throws.
			FDF_set_property(name_ptr, value_ptr);

			Marshal.FreeHGlobal(name_ptr);
			Marshal.FreeHGlobal(value_ptr);
		}

		/**
		* <summary>Reload the connections properties file, optionally unloading all previously loaded properties.</summary>
		* <param name="uri">File path or URL to load as properties.</param>
		* <param name="append">If true, previously loaded properties will not be unloaded.</param>
		*/
		public static void LoadProperty(string uri, bool append)
		{
			IntPtr uri_ptr = Marshal.StringToHGlobalAnsi(uri == null ? "" : uri);

			// The URI buffer must stay alive until the native call returns. It is freed straight
			// after, before any exception is raised.
			ErrorCode err = FDF_load_property(uri_ptr, append);

			Marshal.FreeHGlobal(uri_ptr);

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "LoadProperty",
					"Failed to load property, uri: " + uri + " append: " + append);
			}
		}

		/// <summary>
		/// Entry point the library calls for control messages. The message is wrapped before taking
		/// the lock, then the user callback runs while the library mutex is held.
		/// </summary>
		private static void ControlMessageWrapper(bool is_connected, IntPtr msg, IntPtr closure)
		{
			RTMessage message = new RTMessage(msg);

			using (new FDFLockGuard())
			{
				// controlCb may be null when it was cleared by SetConnectionCtrlCb(null). In that
				// case the message is dropped silently.
				controlCb?.Invoke(is_connected, message);
			}
		}

		/**
		* <summary>Set a callback to report connection status messages like logons and heartbeats.</summary>
		* <param name="cb">The delegate to call when a control message is received.</param>
		* <returns>The previous delegate used for the connection control callback.</returns>
		* <remarks>The callback is called with two parameters:
		* @code
		*	-> bool isConnected
		*		true  - When an Administrative message (example, a logon) is received by the consumer
		*		false - When the consumer is connected
		* 
		*	-> RTMessage
		*		The RT Message received
		* @endcode</remarks>
		* <remarks>You need to get the value of Message.Msgtype to distinguish
		* between logons and heartbeats and other admin messages</remarks>
		* <remarks>You must create your own RTMessage class to capture the logon capabilities
		* list and service list sent in a control message.</remarks>
		* <remarks>This callback can be called at dispatch time if any received control messages are waiting in the queue,
		* or when dispatch is called</remarks>
		* <remarks>Underlying C-function: ::FDF_set_connection_ctrl_cb</remarks>
		*/
		public static ControlMessageDelegate SetConnectionCtrlCb(ControlMessageDelegate cb)
		{
			// The swap and the one-time registration happen under the library lock, so a control
			// message racing with this call sees either the old or the new callback.
			using (new FDFLockGuard())
			{
				ControlMessageDelegate prevCb = controlCb;
				controlCb = cb;
				// The wrapper is registered with the library only on the first call. Later calls
				// only replace controlCb, because the native side already points at
				// ControlMessageWrapper.
				if (controlWrapperCb is null)
				{
					controlWrapperCb = ControlMessageWrapper;
					IntPtr controlCallback_fnPtr = Marshal.GetFunctionPointerForDelegate<RTConsumer.ControlMessageDelegate_C>(controlWrapperCb);
					// The previous native closure is never used; the wrapper passes IntPtr.Zero as
					// its closure.
					IntPtr notusedclosure;
					FDF_set_connection_ctrl_cb(controlCallback_fnPtr, IntPtr.Zero, out notusedclosure);
				}
				// Returns the previous user delegate, which may be null, so callers can restore
				// it.
				return prevCb;
			}
		}

		/**
		* <summary>The connection info property.</summary>
		* <value>The current datafeed connection host, port and username, or blank if one has not been set.</value>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		* <remarks>Underlying C-functions: ::FDF_get_connection_info and ::FDF_set_connection_info_str</remarks>
		*/
		public static string ConnInfo
		{
			get
			{
				UInt64 consumed;
				// The returned pointer is not freed here.
				IntPtr ptr = FDF_get_connection_info(out consumed);

				// A zero length or a null pointer both read as "no connection info set", giving
				// "".
				return consumed <= 0 || ptr == IntPtr.Zero ?
					 ""
					:
					Marshal.PtrToStringAnsi(ptr, (int)consumed);
			}
			set
			{
				// Null clears to "" rather than passing a null pointer.
				IntPtr str_ptr = Marshal.StringToHGlobalAnsi(value == null ? "" : value);
				
				ErrorCode err = FDF_set_connection_info_str(str_ptr);

				Marshal.FreeHGlobal(str_ptr);

				// Any code other than NoError throws after the buffer has already been freed.
				if (err != ErrorCode.NoError)
				{
					throw new DatafeedException(err, "ConnInfo.set",
						"Failed to set conn info, connInfo: ***");
				}
			}
		}

		/**
		* <summary>Sets the connection information.</summary>
		* <param name="hostPort">Hostname/port.</param>
		* <param name="accessToken">Access token for OAuth authentication.</param>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		* <remarks>Underlying C-function: ::FDF_set_connection_info_oauth</remarks>
		*/
		public static void SetConnInfo(string hostPort, string accessToken)
		{
			// The access token is copied into unmanaged memory and freed right after the call. The
			// exception text masks it as ***.
			IntPtr hostPort_ptr = Marshal.StringToHGlobalAnsi(hostPort == null ? "" : hostPort);
			IntPtr accessToken_ptr = Marshal.StringToHGlobalAnsi(accessToken == null ? "" : accessToken);

			ErrorCode err = FDF_set_connection_info_oauth(hostPort_ptr, accessToken_ptr);

			Marshal.FreeHGlobal(accessToken_ptr);
			Marshal.FreeHGlobal(hostPort_ptr);

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "SetConnInfo",
					"Failed to set conn info, hostPort: " + hostPort + " accessToken: ***");
			}
		}

		/**
		* <summary>Sets the connection information.</summary>
		* <param name="hostPort">Hostname/port.</param>
		* <param name="user">Username and serial number, separated by a comma, and optionally, followed by the login domain and prefixed by a dot.\n
		* Example: "UserSerial,.Domain".  The serial number field must be specified even if empty.</param>
		* <param name="password">Password.</param>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		* <remarks>Underlying C-function: ::FDF_set_connection_info_password</remarks>
		*/
		public static void SetConnInfo(string hostPort, string user, string password)
		{
			// Unmanaged copies are freed in reverse order of allocation once the native call
			// returns.
			IntPtr hostPort_ptr = Marshal.StringToHGlobalAnsi(hostPort == null ? "" : hostPort);
			IntPtr user_ptr = Marshal.StringToHGlobalAnsi(user == null ? "" : user);
			IntPtr password_ptr = Marshal.StringToHGlobalAnsi(password == null ? "" : password);

			ErrorCode err = FDF_set_connection_info_password(hostPort_ptr, user_ptr, password_ptr);

			Marshal.FreeHGlobal(password_ptr);
			Marshal.FreeHGlobal(user_ptr);
			Marshal.FreeHGlobal(hostPort_ptr);

			if (err != ErrorCode.NoError)
			{
				// The exception message includes host and user but leaves out the password.
				throw new DatafeedException(err, "SetConnInfo",
					"Failed to set conn info, hostPort: " + hostPort + " user: " + user);
			}
		}

		/**
		* <summary>Sets the connection information.</summary>
		* <param name="hostPort">Hostname/port.</param>
		* <param name="userSerial">Username and serial number, separated by a comma, and optionally, followed by the login domain and prefixed by a dot.\n
		* Example: "UserSerial,.Domain".  The serial number field must be specified even if empty.</param>
		* <param name="deviceId">OpenSSL device name.</param>
		* <param name="key">Your session key. Obtain via FDF_request_key</param>
		* <param name="counter">Your session counter. Obtain via FDF_request_key</param>
		* <param name="path">A path to a key file which can be used to store the counter value in place of supplying "counter" explicitly.</param>
		* <param name="forceInput">Disregard any information provided in a key file and force use of credentials supplied directly.</param>
		* <param name="machineAccount">Force public key encryption, using hardware where possible</param>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		* <remarks>Underlying C-function: ::FDF_set_connection_info_all_args</remarks>
		*/ 
		public static void SetConnInfo(string hostPort, string userSerial, string deviceId, string key, string counter, string path, bool forceInput = false, bool machineAccount = true)
		{
			// Six strings are marshalled, each null mapped to "". All six are freed before any
			// exception is thrown.
			IntPtr hostPort_ptr = Marshal.StringToHGlobalAnsi(hostPort == null ? "" : hostPort);
			IntPtr user_ptr = Marshal.StringToHGlobalAnsi(userSerial == null ? "" : userSerial);
			IntPtr device_ptr = Marshal.StringToHGlobalAnsi(deviceId == null ? "" : deviceId);
			IntPtr key_ptr = Marshal.StringToHGlobalAnsi(key == null ? "" : key);
			IntPtr counter_ptr = Marshal.StringToHGlobalAnsi(counter == null ? "" : counter);
			IntPtr path_ptr = Marshal.StringToHGlobalAnsi(path == null ? "" : path);

			// forceInput and machineAccount are passed as plain bools with default marshalling.
			ErrorCode err = FDF_set_connection_info_all_args(
				hostPort_ptr, user_ptr, device_ptr, key_ptr, counter_ptr, path_ptr, forceInput, machineAccount);

			Marshal.FreeHGlobal(path_ptr);
			Marshal.FreeHGlobal(counter_ptr);
			Marshal.FreeHGlobal(key_ptr);
			Marshal.FreeHGlobal(device_ptr);
			Marshal.FreeHGlobal(user_ptr);
			Marshal.FreeHGlobal(hostPort_ptr);

			if (err != ErrorCode.NoError)
			{
				// The key is masked in the message. Counter and path are included as given.
				throw new DatafeedException(err, "SetConnInfo",
					"Failed to set conn info," +
					"hostPort: " + hostPort +
					" userSerial: " + userSerial +
					" deviceId: " + deviceId + " " +
					$"key: *** counter: {counter} path: {path} " +
					$"forceInput: {forceInput} machineAccount: {machineAccount}");
			}
		}
		
		/**
		* <summary>Set the app id for the datafeed connection.</summary>
		* <param name="appId">A string identifying the login application in use, for statistical use.</param>
		*/
		public static void SetOtpAppId(string appId)
		{
			IntPtr appId_ptr = Marshal.StringToHGlobalAnsi(appId == null ? "" : appId);

			// Null appId is sent as "".
			ErrorCode err = FDF_set_otp_app_id(appId_ptr);

			Marshal.FreeHGlobal(appId_ptr);

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "OtpAppId",
					"Failed to set otp app id, appId: " + appId);
			}
		}

		/**
		* <summary>Set the device id for the datafeed connection.</summary>
		* <param name="deviceId">A string identifying the login device in use, for statistical use.</param>
		*/
		public static void SetOtpDeviceId(string deviceId)
		{
			IntPtr deviceId_ptr = Marshal.StringToHGlobalAnsi(deviceId == null ? "" : deviceId);

			// Null deviceId is sent as "".
			ErrorCode err = FDF_set_otp_device_id(deviceId_ptr);

			Marshal.FreeHGlobal(deviceId_ptr);

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "OtpDeviceId",
					"Failed to set otp device id, deviceId: " + deviceId);
			}
		}

		/**
		* <summary>Request a one-time passcode for the CyveLia account associated with the given credentials.</summary>
		* <param name="user">Username.</param>
		* <param name="serial">Serial number.</param>
		* <remarks>This should be called prior to ConnectToWorkstation.</remarks>
		*/
		public static void RequestPasscode(string user, string serial)
		{
			IntPtr user_ptr = Marshal.StringToHGlobalAnsi(user == null ? "" : user);
			IntPtr serial_ptr = Marshal.StringToHGlobalAnsi(serial == null ? "" : serial);

			// Both strings are freed before the error check, so a throw does not leak them.
			ErrorCode err = FDF_request_passcode(user_ptr, serial_ptr);

			Marshal.FreeHGlobal(serial_ptr);
			Marshal.FreeHGlobal(user_ptr);

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "RequestPasscode",
					"Failed to request passcode, user: " + user + " serial: " + serial);
			}
		}

		/**
		* <summary>Requests a key and counter for the given pass code.</summary>
		* <param name="user">Username.</param>
		* <param name="serial">Serial number.</param>
		* <param name="passcode">The one-time passcode for the above credentials, the primary account and the current product id extracted from the connection string passed to ::FDF_set_connection_info_str.</param>
		* <returns>A structure containing valid credential information to be passed to FDF_workstation_connect.</returns>
		*/
		public static KeyCounter GetKeyAndCounter(string user, string serial, string passcode)
		{
			IntPtr user_ptr = Marshal.StringToHGlobalAnsi(user == null ? "" : user);
			IntPtr serial_ptr = Marshal.StringToHGlobalAnsi(serial == null ? "" : serial);
			IntPtr passcode_ptr = Marshal.StringToHGlobalAnsi(passcode == null ? "" : passcode);

			// The KeyCounter owns the native structure that the library fills through
			// keyCounter.mImpl.
			KeyCounter keyCounter = new KeyCounter();
			
			// The native call writes into keyCounter.mImpl in place. The object returned below is
			// the same one that was filled.
			ErrorCode err = FDF_get_key_and_counter(user_ptr, serial_ptr, passcode_ptr, keyCounter.mImpl);

			Marshal.FreeHGlobal(passcode_ptr);
			Marshal.FreeHGlobal(serial_ptr);
			Marshal.FreeHGlobal(user_ptr);

			// On failure the partly filled KeyCounter is discarded and an exception is raised
			// instead.
			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "GetKeyAndCounter",
					"Failed to get KeyCounter, user: {user} serial: {serial} passcode: {passcode}");
			}

			return keyCounter;
		}

		/**
		* <summary>Connect synchronously to the Datafeed servers.</summary>
		* <remarks>To set the connection info prior to connecting, set the FDF_CONNECTIONSTRING_PROPERTY.
		* To pass credentials as an argument instead, see SetConnInfo.</remarks>
		* <remarks>This is a blocking call that returns when logon has been completed.
		* Once logon is complete, the only way for the application to realize that the
		* connection has gone down is via an admin MESSAGE.</remarks>
		* <remarks>The host list to be use is contained in the FDF_CONNECTIONS_PROPERTY</remarks>
		* <remarks>The specific service to be used, usually FDF_RT, is contained in the FDF_CONNECTIONSTRING_PROPERTY</remarks>
		* <remarks>The username for the login message is contained in the FDF_CONNECTIONSTRING_PROPERTY
		* or if not the FDF_USER_PROPERTY.</remarks>
		* <remarks>The password for the login message is contained in the FDF_PASS_PROPERTY.</remarks>
		* <remarks>If connectionstring is not set, just defualt values set while configure, execute directly [%source conn\env.csh]</remarks>
		* <remarks>This must be called before any dispatching.</remarks>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		* <remarks>Underlying C-functions::FDF_connect</remarks>
		*/
		public static void Connect()
		{
			// The wrapper label is set and the version printed before connecting, so both are in
			// place before logon is sent.
			RTConsumer.GetDefault().SetWrapperLabel();

			RTVersion.PrintVersion();

			// This blocks until logon completes or fails.
			ErrorCode err = FDF_connect();

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, nameof(Connect), "Failed to connect");
			}
		}

		/**
		* <summary>Connect asynchronously to the Datafeed servers.</summary>
		* <remarks>This call is non-blocking. For connection information to be used, set in FDF_CONNECTIONSTRING_PROPERTY.
		* Once connection is complete, a message of type Logon or connection error will be received on the Error Callback.</remarks>
		* <remarks>Underlying C-function: ::FDF_connect_async</remarks>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		*/
		public static void ConnectAsync()
		{
			// Same preparation as Connect. The native call returns immediately, and the result
			// arrives later as a control message.
			RTConsumer.GetDefault().SetWrapperLabel();

			RTVersion.PrintVersion();

			// NoError here only means the attempt started, not that logon succeeded.
			ErrorCode err = FDF_connect_async();

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "ConnectAsycn",
					"Failed to start async connection");
			}
		}
		
		/**
		* <summary>Convenience form of ConnectToWorkstation(user) which uses the current windows username.</summary>
		*/
		public static void ConnectToWorkstation()
		{
			// The label is set before the workstation connect, just as for a direct connect.
			RTConsumer.GetDefault().SetWrapperLabel();

			ErrorCode err = FDF_workstation_connect();
			
			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, nameof(ConnectToWorkstation),
					"Failed to connect to workstation");
			}
		}
		
		/**
		* <summary>Blocking call which connects to the workstation, or if not selects an account (or rotates one by one if there are more than 3).</summary>
		* <param name="user">The active user requesting data. Pass NULL to get the current windows username.</param>
		* <remarks>If launched from the connection test program (ftest) using the "-w" flag,
		* connect to the host defined by FDF_WORKSTATION_HOSTPORT property.
		* Otherwise, this function searches up to 3 hosts/ports for a running workstation service.
		* If at least one is found, it connects to the workstation and requests the current workstation user from it.
		* If a single, valid unexpired user is found, connection is made to that user.
		* If no currently valid user is found, a prompt will display so the user may make a selection.
		* If more than one user is available, then the one used last will automatically be highlighted.
		* If more than three are available a selector for choosing amongst subsets of accounts is shown.
		* If none is available, then the user is asked for their username and password.
		* Once the workstation selection is confirmed, it connects to the data feed using that name and password, without any further user interaction.
		* If launched by a service account, which is identified as a username that has a dash in it, the account management workstation is not contacted.
		* The given username is sent in the RT Login to the stream service.
		* If the username is NULL, then the current windows username is passed.</remarks>
		* <remarks>Calls either FDF_workstation_connect or FDF_workstation_connect_username.</remarks>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		*/
		public static void ConnectToWorkstation(string user)
		{
			RTConsumer.GetDefault().SetWrapperLabel();

			// A null user is sent as "", not as a null pointer.
			IntPtr user_ptr = Marshal.StringToHGlobalAnsi(user == null ? "" : user);

			ErrorCode err = FDF_workstation_connect_username(user_ptr);

			Marshal.FreeHGlobal(user_ptr);

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, nameof(ConnectToWorkstation),
					"Failed to connect to workstation, user: " + user);
			}
		}

		/**
		* <summary>Non-blocking call which connects to the workstation, or if not selects an account (or rotates one by one if there are more than 3).</summary>
		* <remarks>Asynchronously calls either FDF_workstation_connect or FDF_workstation_connect_username.</remarks>
		* <remarks>Once connection is complete, a message of type Logon or connection error will be received on the Error Callback.</remarks>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		*/
		public static void ConnectToWorkstationAsync()
		{
			// Only starting the connect can fail here; later failures arrive as control messages.
			RTConsumer.GetDefault().SetWrapperLabel();

			ErrorCode err = FDF_workstation_connect_async();

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, nameof(ConnectToWorkstationAsync),
					"Failed to start async workstation connection");
			}
		}
		
		/**
		* <summary>Non-blocking call which connects to the workstation, or if not selects an account (or rotates one by one if there are more than 3).</summary>
		* <param name="user">The active user requesting data. Pass NULL to get the current windows username.</param>
		* <remarks>If launched from the connection test program (ftest) using the "-w" flag,
		* connect to the host defined by FDF_WORKSTATION_HOSTPORT property.
		* Otherwise, this function searches up to 3 hosts/ports for a running workstation service.
		* If at least one is found, it connects to the workstation and requests the current workstation user from it.
		* If a single, valid unexpired user is found, connection is made to that user.
		* If no currently valid user is found, a prompt will display so the user may make a selection.
		* If more than one user is available, then the one used last will automatically be highlighted.
		* If more than three are available a selector for choosing amongst subsets of accounts is shown.
		* If none is available, then the user is asked for their username and password.
		* Once the workstation selection is confirmed, it connects to the data feed using that name and password, without any further user interaction.
		* If launched by a service account, which is identified as a username that has a dash in it, the account management workstation is not contacted.
		* The given username is sent in the RT Login to the stream service.
		* If the username is NULL, then the current windows username is passed.</remarks>
		* <remarks>Asynchronously calls either FDF_workstation_connect or FDF_workstation_connect_username.</remarks>
		* <remarks>Once connection is complete, a message of type Logon or connection error will be received on the Error Callback.</remarks>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		*/
		public static void ConnectToWorkstationAsync(string user)
		{
			RTConsumer.GetDefault().SetWrapperLabel();
			
			// A null user is sent as "", not as a null pointer.
			IntPtr user_ptr = Marshal.StringToHGlobalAnsi(user == null ? "" : user);

			ErrorCode err = FDF_workstation_connect_async_username(user_ptr);
			
			Marshal.FreeHGlobal(user_ptr);

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, nameof(ConnectToWorkstationAsync),
					"Failed to connect to workstation, user: " + user);
			}
		}

		/**
		* <summary>Disconnect and free all associated resources of the current login connection.</summary>
		* <remarks>Any outstanding messages will be cleared from the queue.
		* To hold messages needed for subsequent subscription reinstatement in the queue, specify true to keepRegistrations or call FDF_message_queue, FDF_clear_queue, FDF_connect, then FDF_dispatch.
		* Already registered requests will not need to be made again once FDF_dispatch is called.
		* If registrations are kept, a connect must follow with no messages consumed or lost.
		* If registrations are not kept, the subscription count will have no meaning after disconnecting.</remarks>
		* <param name="keepRegistrations">Hold any outstanding messages in the message queue.</param>
		* <remarks>Underlying C-function: ::FDF_disconnect or ::FDF_disconnect_keep_registrations</remarks>
		*/
		public static ErrorCode Disconnect()
		{
			// Defaults to dropping registrations and clearing the local subscription table.
			return Disconnect(false);
		}

		/// <summary>
		/// Returns the native code instead of throwing, so the caller decides how to treat a failed
		/// disconnect.
		/// </summary>
		public static ErrorCode Disconnect(bool keepRegistrations)
		{
			// Keeping registrations leaves the subscription table untouched, so tags still route
			// to their RTSubscription once dispatch resumes.
			ErrorCode ret = keepRegistrations ? FDF_disconnect_keep_registrations() : FDF_disconnect();

			// The table is cleared only when registrations were dropped and the disconnect
			// succeeded. On failure the old tag-to-subscription mapping is kept.
			if (!keepRegistrations && ret == ErrorCode.NoError)
			{
				using (new FDFLockGuard())
				{
					// subscriptions is still null when Request was never called, hence the null
					// check.
					subscriptions?.Clear();
				}
			}
			return ret;
		}

		/**
		* <summary>Indicates whether or not the system is currently connected to the datafeed servers.</summary>
		* <returns>True when the library is connected to the datafeed servers, False when disconnected</returns>
		* <remarks>If not connected, callbacks will queue until connection is re-established.
		* Requests, cancels and dispatch are ineffective, but not error, until the library is connected.
		* FDF_dispatch will return FDF_NOCONN when called while disconnected.
		* Underlying C-function: ::FDF_is_connected</remarks>
		*/
		public static bool IsConnected
		{
			// Each read goes to the native library; the value is not cached.
			get { return FDF_is_connected(); }
		}

		/**
		* <summary>String that contains the host and port information of the connection that is in use.</summary>
		* <remarks>This is to inform the program which server it is actually connected to.
		* If no connection is currently established, an empty string is returned.</remarks>
		* <remarks>Underlying C-function: ::FDF_get_connected_host</remarks>
		*/
		public static string ConnectedHost
		{
			get
			{
				// A null pointer means no connection is established and is mapped to "". Otherwise
				// the string is read up to its terminator.
				IntPtr retPtr = FDF_get_connected_host();
				return retPtr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(retPtr);
			}
		}

		/**
		* <summary>Consumer interface to receive messages with a delegate.</summary>
		* <param name="tag">Int that is passed back from FDF_request that is associated with this RT Item request.</param>
		* <param name="msg">Message associated with this Item (held in static memory) - always bound first</param>
		* <param name="rec">Record associated with this item (held in static memory) - copy if needed.</param>
		* <param name="closure">Closure pointer provided in the subscription.</param>
		*/
		private static void OnMessageDelegateWrapper(int tag, IntPtr msg, IntPtr rec, IntPtr closure)
		{
			// The whole routing step runs under the library lock, so it cannot interleave with
			// Request, Cancel or Disconnect changing the table.
			using (new FDFLockGuard())
			{
				// Messages for unknown tags, for example after Cancel or a Disconnect that cleared
				// the table, are logged at debug level and dropped.
				if (subscriptions == null || !subscriptions.ContainsKey(tag))
				{
					RTLogger.Log(LogLevel.Debug, "Message received for tag which has no associated FDF Subscription");
					return;
				}

				// msg and rec are wrapped, not copied, so the handler sees them only for the
				// duration of this call.
				RTMessage message = new RTMessage(msg);
				RTRecord record = new RTRecord(rec);

				((RTSubscription)subscriptions[tag]).MessageHandler(message, record);
			}
		}

		/**
		* <summary>Make an RT Item Request with a subscription.</summary>
		* <param name="req">An RT Item Request instance describing this request.</param>
		* <param name="callback">A delegate of the method M(Tag, Message, Record) that will be called when a matching message is received.</param>
		* <remarks>RT Item Request instance must be created by the consumer prior to subscribing for data.</remarks>
		* <remarks>If not connected, callbacks will queue until connection is reestablished.</remarks>
		* <remarks>Returns an RTSubscription instance which can be canceled to unsubscribe.</remarks>
		* <remarks>Underlying C-function: ::FDF_request</remarks>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		*/
		public static RTSubscription Request(RTRequest req, OnMessageDelegate callback)
		{
			// A null request is reported as a DatafeedException with Inval, with the
			// ArgumentNullException kept as the inner exception.
			if (req == null)
			{
				throw new DatafeedException(ErrorCode.Inval, nameof(Request), "req cannot be null",
					new ArgumentNullException("req"));
			}
			// A disposed request is rejected before any native call, since its mImpl may no longer
			// be valid.
			if (req.disposed)
			{
				throw new ObjectDisposedException("RTRequest");
			}
			// The subscription object is built before the native request so it can be stored under
			// the tag as soon as the tag exists.
			RTSubscription sub = new RTSubscription(req, RTConsumer.GetDefault(), callback);

			// Lazy creation of the table and the message wrapper, done under the lock so
			// concurrent first requests build them once.
			using (new FDFLockGuard())
			{
				if (subscriptions == null)
				{
					subscriptions = new Hashtable();
				}

				// One wrapper delegate serves every subscription. Routing is done by tag through
				// the table, not by a delegate per request.
				if(msgCbWrapper == null)
				{
					msgCbWrapper = OnMessageDelegateWrapper;
				}
			}

			// The function pointer is taken outside the lock. msgCbWrapper is static, so it stays
			// alive for every request that uses it.
			IntPtr msgCallback_fnPtr = Marshal.GetFunctionPointerForDelegate<RTConsumer.OnMessageDelegate_C>(msgCbWrapper);
			// The closure is always IntPtr.Zero; OnMessageDelegateWrapper ignores it and looks up
			// the tag instead.
			ErrorCode err;

			// The request is made and the subscription stored under one lock, so queued requests
			// (NoServ, NoConn) stay routable and a message for the new tag waits until it is
			// stored. Hashtable.Add throws if the tag is already present; a request that failed
			// outright is not stored.
			using (new FDFLockGuard())
			{
				err = FDF_request(req.mImpl, msgCallback_fnPtr, IntPtr.Zero, out int tag);
				sub.Tag = tag;
				if (err == ErrorCode.NoError || err == ErrorCode.NoServ || err == ErrorCode.NoConn)
				{
					subscriptions.Add(tag, sub);
				}
			}

			// NoServ and NoConn are treated as "queued" and only logged. Every other failure
			// throws.
			if (err == ErrorCode.NoServ)
			{
				RTLogger.Log(LogLevel.Warning, $"Unknown service, request queued, req: {req} callback: {callback}");
			}
			else if (err == ErrorCode.NoConn)
			{
				RTLogger.Log(LogLevel.Warning, $"Not connected, request queued, req: {req} callback: {callback}");
			}
			else if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, nameof(Request),
					$"Failed to make request, req: {req} callback: {callback}");
			}

			return sub;
		}

		/**
		* <summary>Change the callback to use for an existing subscription.</summary>
		* <param name="sub">An existing subscription.</param>
		* <param name="callback">A delegate of the method M(Tag, Message, Record) that will be called when a matching message is received.</param>
		*/
		public static void UpdateCallback(RTSubscription sub, OnMessageDelegate callback)
		{
			if (sub == null)
			{
				throw new DatafeedException(ErrorCode.Inval, nameof(UpdateCallback), "sub cannot be null",
					new ArgumentNullException("sub"));
			}

			// Only the subscription's own callback changes. The native registration and tag stay
			// the same.
			sub.UpdateCallback(callback);
		}

		/**
		* <summary>Cancels a current subscription.</summary>
		* <param name="sub">An existing subscription.</param>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		* <remarks>Underlying C-function: ::FDF_cancel</remarks>
		*/
		public static void Cancel(RTSubscription sub)
		{
			if (sub == null)
			{
				throw new DatafeedException(ErrorCode.Inval, nameof(Cancel), "sub cannot be null",
					new ArgumentNullException("sub"));
			}

			// The native cancel runs outside the lock.
			ErrorCode err = FDF_cancel(sub.Tag);
			// The tag is removed from the table only when the native cancel succeeded, so a failed
			// cancel keeps routing messages to the subscription.
			if (err == ErrorCode.NoError)
			{
				using (new FDFLockGuard())
				{
					subscriptions.Remove(sub.Tag);
				}
			}

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, nameof(Cancel),
					$"Error while canceling sub: {sub}");
			}
		}

		/**
		* <summary>Dispatch messages to the appropriate callback for that subscription. Call within your main message loop.</summary>
		* <remarks>Before dispatch is called, connect() must have been called successfully.
		* RT Item Requests can and should be made before the connection is made. The data will start to come in after the FDF_dispatch is called.
		* The API blocks for a certain amount of time waiting for messages to come in, so the application may want to call this within a separate thread.
		* This function will call the FDF_NOTIFY_FUNCTION which is the connection-based way to know when to dispatch.
		* Underlying C-function: ::FDF_dispatch</remarks>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		*/
		public static void Dispatch()
		{
			// This blocks inside the library. Message and control callbacks run on this thread
			// from within the call.
			ErrorCode err = FDF_dispatch();

			// Every non-NoError code throws, including one reported while disconnected.
			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "Dispatch", "Failed to dispatch");
			}
		}

		/**
		* <summary>Dispatch messages to the appropriate MessageProcessor for that subscription, waiting up to a given time, call this within a loop inside a separate thread.</summary>
		* <param name="millisecondsWaitTime">Wait up to this number of milliseconds for a message to arrive.</param>
		* <remarks>Before dispatch is called, connect() must have been called successfully.
		* RT Item Requests can and should be made before the connection is made. The data will start to come in after the dispatch is called.
		* The API blocks for max_wait_time_ms milliseconds waiting for messages to come in.
		* This function will call the Notify Callback which is the connection-based way to know when to dispatch.
		* Underlying C-function: ::FDF_dispatch_with_timeout</remarks>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		*/
		public static void Dispatch(int millisecondsWaitTime)
		{
			// The timeout is passed through unchanged. Callbacks run on the calling thread during
			// the wait.
			ErrorCode err = FDF_dispatch_with_timeout(millisecondsWaitTime);

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "Dispatch",
					$"Failed to dispatch, millisecondsTimeout: {millisecondsWaitTime}");
			}
		}

		/**
		* <summary>Acquires a mutex lock for datafeed operations.</summary>
		* <remarks>Blocking function that waits for mutex to unlock if currently locked by another thread.</remarks>
		* <remarks>This will prevent concurrent access to Datafeed API functions allowing thread safety.</remarks>
		* <remarks>This lock should be released via ::FDF_unlock after calling Datafeed API functions in a thread.</remarks>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		* <remarks>Underlying C-function ::FDF_lock</remarks>
		*/
		public static void Lock()
		{
			// This takes the same mutex as FDFLockGuard. Unlike the guard, it throws when locking
			// fails.
			ErrorCode err = FDF_lock();
			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "Lock", "Failed to lock");
			}
		}

		/**
		* <summary>Release a mutex lock for datafeed operations.</summary>
		* <remarks>This lock should be released after calling ::FDF_lock after a thread completes.</remarks>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		* <remarks>Underlying C-function: ::FDF_unlock</remarks>
		*/
		public static void Unlock()
		{
			// Each successful Lock should be paired with one Unlock.
			ErrorCode err = FDF_unlock();

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "Unlock", "Failed to unlock");
			}
		}

		/**
		* <summary>Returns a record given a valid tag.</summary>
		* <remarks>This assumes that FDF_dispatch has been called at least once.</remarks>
		* <remarks>If not connected at the time when the record has to be returned, NULL is returned.</remarks>
		* <remarks>If already connected, the returned record for an existing request will be the last record that was processed on dispatch.</remarks>
		* <remarks>Underlying C-function: :FDF_get_record</remarks>
		* <param name="sub">An instance of the RTSubscription class.</param>
		* <remarks>Tags for FDF_IRC and FDF_NEWS_HEADLINES services
		* can be reused by the consumer after the reply to a request is
		* received.
		* 
		* Reuse of tags for other services will cause complications, i.e a
		* tag should not be canceled and then reused < 10 seconds later as that
		* may result in the consumer receiving a cancel reply destined for the
		* original request.
		* 
		* Do not rely on the continued validity of the tag for any other kind of
		* service after the cancel has been executed - unsubscribed services
		* might not know that the tag is invalid - you'll get an FDF_NOSERV
		* error, for example.</remarks>
		*/
		public static RTRecord GetRecord(RTSubscription sub)
		{
			if (sub == null)
			{
				throw new DatafeedException(ErrorCode.Inval, nameof(GetRecord), "sub cannot be null",
					new ArgumentNullException("sub"));
			}

			// The record is created empty and filled in place through rec.mImpl.
			RTRecord rec = new RTRecord();
			ErrorCode ec = FDF_get_record(sub.Tag, rec.mImpl);
			if (ec != ErrorCode.NoError)
			{
				throw new DatafeedException(ec, nameof(GetRecord), $"Failed to get record, sub: {sub}");
			}
			return rec;
		}

		/**
		* <summary>Gets a list of all service names currently supported by CyveLia.</summary>
		* <returns>A List of Strings that correspond to service identifiers that will work with FDF_request.</returns>
		* <remarks>Underlying C-function: ::FDF_get_services</remarks>
		*/
		public static List<string> Services
		{
			get
			{
				// The message is filled in place by the native call, and the return value is its
				// field count.
				RTMessage message = new RTMessage();

				UInt64 numFields = FDF_get_services(message.mImpl);

				List<string> svrs = new List<string>();
				// A count of zero gives an empty list, never null.
				if (numFields != 0)
				{
					foreach (RTFidField field in message)
					{
						// Each field's Value is one service name, in the order the message holds
						// them.
						svrs.Add(field.Value);
					}
				}
				return svrs;
			}
		}

		/**
		* <summary>The Datafeed Notify Callback.</summary>
		* <param name="closure">Closure pointer provided by the consumer.</param>
		* <remarks>Blocking callback that informs the consumer when to call FDF_dispatch.</remarks>
		*/
		private static void NotifyWrapper(IntPtr closure)
		{
			// The null check allows NotifyFunction to be cleared to null while the native
			// registration stays in place.
			if(notifyCb != null)
			{
				notifyCb();
			}
		}

		/// <summary>
		/// This runs on a thread the library manages. It forwards to createCb only when one is set.
		/// </summary>
		private static void ThreadCreateWrapper(IntPtr closure)
		{
			if (createCb != null)
			{
				createCb();

			}
		}

		/// <summary>
		/// This is the counterpart of ThreadCreateWrapper for threads the library is finishing
		/// with.
		/// </summary>
		private static void ThreadDestroyWrapper(IntPtr closure)
		{
			if (destroyCb != null)
			{
				destroyCb();
			}
		}

		/**
		* <summary>The NotifyFunction property.</summary>
		* <value>Returns the NotifyDelegate, used to notify when the consumer should call FDF_dispatch.</value>
		* <remarks>Sets the callback function to be used to notify when the consumer should call FDF_dispatch.
		* This callback function is called by queue insert operations to inform the consumer to pop items from that queue.</remarks>
		* <remarks>Warning - This callback should be used minimally and with caution.
		* 
		* If you are receiving data, call ::FDF_dispatch to inform the library that you want to process more messages.
		* If the callback function calls more library functions such as ::FDF_request or ::FDF_cancel, a dedicated thread per connection/host will occur.
		* This may cause subscription registration to beat the actual logon message to the server.</remarks>
		* <remarks>Underlying C-function: ::FDF_set_notify_function</remarks>
		*/
		[Obsolete("This callback has potential deadlocking issues if consumer methods are called in the callback")]
		public static NotifyDelegate NotifyFunction
		{
			get
			{
				return notifyCb;
			}
			// This path uses no lock, unlike SetConnectionCtrlCb.
			set
			{
				notifyCb = value;
				// The native function is registered once. Later sets only swap notifyCb, which
				// NotifyWrapper reads on each call.
				if (notifyCbWrapper is null)
				{
					notifyCbWrapper = NotifyWrapper;
					IntPtr notifyCallback_fnPtr = Marshal.GetFunctionPointerForDelegate<RTConsumer.NotifyDelegate_C>(notifyCbWrapper);
					// The closure is IntPtr.Zero, and the wrapper ignores it.
					FDF_set_notify_function(notifyCallback_fnPtr, IntPtr.Zero);
				}
			}
		}

		/**
		* <summary>Sets functions to be called when the consumer should call FDF_dispatch,
		* and when the library creates and destroys threads in order to post messages to the consumer's
		* thread-safe queue (as opposed to when the consumer should call FDF_dispatch, which may
		* happen on different consumer threads).</summary>
		* <param name="notifyFunction">The callback function pointer to notify consumer to call FDF_dispatch.</param>
		* <param name="threadCreateFunction">The callback function the library should call when it needs to start a new thread to request data from the datafeed.</param>
		* <param name="threadDestroyFunction">The callback function the library should call when it is finished with the thread created via threadCreateFunction.</param>
		* <returns>The previously set notify delegate.</returns>
		* <remarks>This callback function is called by queue insert operations to inform the consumer to pop from that queue.</remarks>
		* <remarks>Warning - This callback should be used minimally and with caution. If you are receiving data, call ::FDF_dispatch to inform the library that you want to process more messages.
		* If the callback function calls more library functions such as FDF_request or FDF_cancel, a dedicated thread per connection/host will occur. This may cause subscription registration to beat the actual logon message to the server.</remarks>
		* <remarks>Underlying C-function: ::FDF_set_notify_functions</remarks>
		*/
		[Obsolete("These callbacks have potential deadlocking issues if consumer methods are called from the callbacks")]
		public static NotifyDelegate SetNotifyFunction(NotifyDelegate notifyFunction, NotifyDelegate threadCreateFunction, NotifyDelegate threadDestroyFunction)
		{
			// This is captured before any field changes so the caller can restore the previous
			// notify delegate.
			NotifyDelegate prevCb = notifyCb;

			notifyCb = notifyFunction;
			// The create and destroy delegates may be null. The wrappers check for that before
			// calling them.
			createCb = threadCreateFunction;
			destroyCb = threadDestroyFunction;

			// Each wrapper delegate is created once and then kept in a static field, so the same
			// function pointers are handed out on every call.
			if (notifyCbWrapper is null)
			{
				notifyCbWrapper = NotifyWrapper;
			}
			if (createCbWrapper is null)
			{
				createCbWrapper = ThreadCreateWrapper;
			}
			if (destroyCbWrapper is null)
			{
				destroyCbWrapper = ThreadDestroyWrapper;
			}

			IntPtr notifyCallback_fnPtr = Marshal.GetFunctionPointerForDelegate<RTConsumer.NotifyDelegate_C>(notifyCbWrapper);
			IntPtr createThreadCallback_fnPtr = Marshal.GetFunctionPointerForDelegate<RTConsumer.NotifyDelegate_C>(createCbWrapper);
			IntPtr destroyThreadCallback_fnPtr = Marshal.GetFunctionPointerForDelegate<RTConsumer.NotifyDelegate_C>(destroyCbWrapper);

			IntPtr notusedclosure;
			// Unlike NotifyFunction, this re-registers all three pointers on every call. The old
			// native closure is discarded.
			FDF_set_notify_functions(notifyCallback_fnPtr, IntPtr.Zero, createThreadCallback_fnPtr, destroyThreadCallback_fnPtr, out notusedclosure);
			
			return prevCb;
		}

		/** 
		* <summary>Creates a hidden window for Microsoft Windows platforms so that the dispatch
		* thread will respond appropriately to messages from Windows.</summary>
		* <remarks>This method should really only be called once per process.</remarks>
		* <remarks>This should be called from the main GUI thread, and not a thread created to start
		* service on a datafeed connection for your application.</remarks>
		* <exception cref="DatafeedException">See DatafeedException or DatafeedException.ErrCode for exceptions thrown.</exception>
		* <remarks>Underlying C-function: ::FDF_create_mswin_dispatch_window</remarks>
		*/
		public static void CreateMsWinDispatchWindow()
		{
			// A failure code here throws.
			ErrorCode err = FDF_create_mswin_dispatch_window();

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "CreateMswinDispatchWindow",
					"Failed to create mswin dispatch window");
			}
		}

		/**
		* <summary>Destroys a hidden window for Microsoft Windows platforms.</summary>
		* <remarks>This method should really only be called once per process if CreateMswinDispatchWindow has already been called.</remarks>
		* <remarks>This should be called from the main GUI thread, and not a thread created to start service on a datafeed connection for your application.</remarks>
		* <remarks>Underlying C-function: ::FDF_destroy_mswin_dispatch_window</remarks>
		*/
		public static void DestroyMsWinDispatchWindow()
		{
			// A failure code here throws.
			ErrorCode err = FDF_destroy_mswin_dispatch_window();

			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "DestroyMswinDispatchWindow",
					"Failed to destroy mswin dispatch window");
			}
		}

		/**
		* <summary>The Level2Enabled property.</summary>
		* <value>Returns true if Level2 is currently enabled for enriched EMEA related fields.</value>
		*/
		public static bool Level2Enabled
		{
			// This reads the native state directly, so it reflects changes made outside this
			// property.
			get	{	return FDF_is_Level2Feature_active();	}
			set
			{
				// The bool the enable and disable calls return is discarded; the setter never
				// reports failure.
				if (value) EnableLevel2Feature();
				else DisableLevel2Feature();
			}
		}
		
		/**
		* <summary>Enables additional fields like balance sheet data for EMEA issuers. Set request option "MdShow=Level2Fields".</summary>
		* <returns>Always returns true at this time.
		* </returns>
		* <remarks>This feature is part of versions 3.4.0 or later and can be further identified
		* as being "enabled" with FDF_is_Level2Feature_active().
		* </remarks>
		* <remarks>Underlying C-function: ::FDF_enable_Level2Feature</remarks>
		*/
		private static bool EnableLevel2Feature()
		{
			// Pass-through; the result is ignored by the Level2Enabled setter.
			return FDF_enable_Level2Feature();
		}
		
		/**
		* <summary>Disables additional fields like balance sheet data for EMEA issuers. Removes request option "MdShow=Level2Fields".</summary>
		* <returns>Always returns true at this time.
		* </returns>
		* <remarks>This feature is part of versions 3.4.0 or later and can be further identified
		* as being "enabled" with FDF_is_Level2Feature_active().
		* </remarks>
		* <remarks>Underlying C-function: ::FDF_disable_Level2Feature</remarks>
		*/
		private static bool DisableLevel2Feature()
		{
			// Pass-through; the result is ignored by the Level2Enabled setter.
			return FDF_disable_Level2Feature();
		}

		/**
		* <summary>The OptionsGreeksEnabled property.</summary>
		* <value>Returns true if Options Greeks are currently enabled to support additional fields like implied vol and delta.</value>
		*/
		public static bool OptionsGreeksEnabled
		{
			// This reads the native state on every get.
			get { return FDF_is_OptGreeksFeature_active(); }
			set
			{
				// As with Level2Enabled, the returned bool is discarded.
				if (value) EnableOptionsGreeksFeature();
				else DisableOptionsGreeksFeature();
			}
		}

		/**
		* <summary>Enables additional fields like implied vol and delta for derivatives.</summary>
		* <returns>Always returns true at this time.</returns>
		* <remarks>This feature is part of versions 3.5.0 or later and can be further identified
		* as being "enabled" with FDF_is_OptGreeksFeature_active().
		* </remarks>
		* <remarks>Underlying C-function: ::FDF_enable_OptGreeksFeature</remarks>
		*/
		private static bool EnableOptionsGreeksFeature()
		{
			return FDF_enable_OptGreeksFeature();
		}

		/**
		* <summary>Disables additional fields like implied vol and delta for derivatives</summary>
		* <returns>Always returns true at this time.</returns>
		* <remarks>This feature is part of versions 3.5.0 or later and can be further identified
		* as being "enabled" with FDF_is_OptGreeksFeature_active().
		* </remarks>
		* <remarks>Underlying C-function: ::FDF_disable_OptGreeksFeature</remarks>
		*/
		private static bool DisableOptionsGreeksFeature()
		{
			return FDF_disable_OptGreeksFeature();
		}
		
		/**
		* <summary>The SendUnchangedFields property.</summary>
		* <value>Returns a bool indicating whether or not to send all updates including unchanged fields.</value>
		* <remarks>Underlying C-functions: ::FDF_get_send_unchanged_fields and ::FDF_set_send_unchanged_fields</remarks>
		*/
		public static bool SendUnchangedFields
		{
			// Both accessors go straight to the native setting without caching.
			get { return FDF_get_send_unchanged_fields(); }
			set { FDF_set_send_unchanged_fields(value); }
		}

		/**
		* <summary>Sets an http proxy server for use in workstation connections and token refreshes.</summary>
		* <param name="proxyHost">The proxy host.</param>
		* <remarks>Underlying C-function: ::FDF_set_http_proxy</remarks>
		*/
		public static bool SetHttpProxy(string proxyHost)
		{
			// A null host is sent as "". The result is returned as-is rather than thrown.
			IntPtr pH_ptr = Marshal.StringToHGlobalAnsi(proxyHost == null ? "" : proxyHost);

			bool b = FDF_set_http_proxy(pH_ptr);

			Marshal.FreeHGlobal(pH_ptr);

			return b;
		}

		/**
		* <summary>Sets an http proxy server with user credentials for use in workstation connections and token refreshes.</summary>
		* <param name="proxyHost">The proxy host.</param>
		* <param name="proxyUser">The proxy user name.</param>
		* <param name="proxyPassword">The proxy password.</param>
		* <remarks>Underlying C-function: ::FDF_set_http_proxy_with_password</remarks>
		*/
		public static bool SetHttpProxy(string proxyHost, string proxyUser, string proxyPassword)
		{
			IntPtr pH_ptr = Marshal.StringToHGlobalAnsi(proxyHost == null ? "" : proxyHost);
			IntPtr pU_ptr = Marshal.StringToHGlobalAnsi(proxyUser == null ? "" : proxyUser);
			IntPtr pP_ptr = Marshal.StringToHGlobalAnsi(proxyPassword == null ? "" : proxyPassword);

			// The three buffers are freed after the call. The password is never logged or
			// returned.
			bool b = FDF_set_http_proxy_with_password(pH_ptr, pU_ptr, pP_ptr);

			Marshal.FreeHGlobal(pP_ptr);
			Marshal.FreeHGlobal(pU_ptr);
			Marshal.FreeHGlobal(pH_ptr);

			return b;
		}

		/**
		* <summary>The Datafeed high water mark property.</summary>
		* <value>Set/Get the library's queue high water mark. 0 for no limit. If queue size exceeds this mark, incoming updates may be dropped.</value>
		* <remarks>Underlying C-functions: ::FDF_get_high_water_mark and ::FDF_set_high_water_mark</remarks>
		*/
		public static UInt32 HighWaterMark
		{
			// 0 means no limit. Above the mark, incoming updates may be dropped.
			get { return FDF_get_high_water_mark(); }
			set { FDF_set_high_water_mark(value); }
		}

		/**
		* <summary>The Datafeed message queue size property.</summary>
		* <value>Gets the number of messages currently held in the library's dispatch queue.</value>
		* <remarks>Underlying C-function: ::FDF_message_queue_size</remarks>
		*/
		public static UInt64 MessageQueueSize
		{
			// This is a snapshot of the count and can change as soon as dispatch or the library's
			// threads run.
			get { return FDF_message_queue_size(); }
		}

		/**
		* <summary>Clear the dispatch queue of any messages which the API has stored for the consumer.</summary>
		* <remarks>Used to clean up any un-dispatched data that may be stored internally during defined periods of inactivity
		* Any outstanding messages will be cleared from the queue
		* Underlying C-function: ::FDF_clear_queue</remarks>
		*/
		public static void ClearQueue()
		{
			// Queued messages are discarded without reaching any callback, but the subscription
			// table is not touched.
			FDF_clear_queue();
		}
	}
}
