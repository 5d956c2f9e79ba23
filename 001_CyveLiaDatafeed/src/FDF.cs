using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// The FDF datafeed client library provides a collection of C# classes
    /// which implement a C# interface to the CyveLia DataFeed.
    /// </summary>
    /// <remarks>This class consists of static methods which implement C# wrappers
    /// on the C API classes, along with definitions of basic data types such as
    /// integers and lists.</remarks>
    public class FDF
    {
        /// <summary>
        /// Maps each native request tag (boxed int) to its RTSubscription so native message
        /// callbacks can be routed back. Created lazily by the first Request and read and written
        /// only while the library lock is held.
        /// </summary>
        private static Hashtable subscriptions;
        /// <summary>
        /// The wrapper delegates are kept in static fields for the life of the process. The native
        /// layer holds only the raw function pointers from Marshal.GetFunctionPointerForDelegate,
        /// so the delegates must stay reachable or the garbage collector could free them while
        /// native code still calls them.
        /// </summary>
        private static RTConsumer.OnMessageDelegate_C msgCbWrapper = null;
        /// <summary>
        /// User-supplied control callback. It can be swapped at any time because the native layer
        /// only ever sees controlWrapperCb, which reads this field on each call.
        /// </summary>
        private static ControlMessageDelegate controlCb = null;
        private static RTConsumer.ControlMessageDelegate_C controlWrapperCb = null;
        /// <summary>
        /// User notify delegates. NotifyWrapper, ThreadCreateWrapper and ThreadDestroyWrapper read
        /// these fields on every call, so replacing them needs no new native registration.
        /// </summary>
        private static NotifyDelegate notifyCb = null;
        private static NotifyDelegate createCb = null;
        private static NotifyDelegate destroyCb = null;

        /// <summary>
        /// Native-facing wrappers for the notify delegates. Each is created once and then reused,
        /// so the function pointers given to the native layer stay the same across re-registration.
        /// </summary>
        private static RTConsumer.NotifyDelegate_C notifyCbWrapper = null;
        private static RTConsumer.NotifyDelegate_C createCbWrapper = null;
        private static RTConsumer.NotifyDelegate_C destroyCbWrapper = null;


        /// <summary>
        /// Size of the buffer GetProperty hands to the native getter, not counting the null
        /// terminator, so a property value is read back as at most 255 characters.
        /// </summary>
        public static int MAX_PROPERTY_SIZE = 0xFF;
        // FDF.swg
        /// <summary>
        /// This method returns the value of a property within the property key-value map.
        /// </summary>
        /// <seealso cref="SetProperty"/>
        /// <seealso cref="LoadProperty"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_get_property")]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint FDF_get_property(IntPtr name, /*RTString*/ IntPtr dest, /*RTString*/ IntPtr def_val);

        // FDF.swg
        /// <summary>
        /// This method sets a globally accessible property. This allows users
        /// to configure the behavior of the library, beyond the scope of the
        /// command line arguments which can be set in <see cref="CyveLia.Datafeed.RTApi"/>.
        /// It can be used to override the values loaded from file via the FDF_load_property
        /// function call or by the library as it processes its environment.
        /// </summary>
        /// <seealso cref="GetProperty"/>
        /// <seealso cref="LoadProperty"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_property")]
        static extern void FDF_set_property(IntPtr name, /*RTString*/ IntPtr value);

        // FDF.swg
        /// <summary>
        /// This method queries a file containing version information.
        /// </summary>
        /// <seealso cref="GetProperty"/>
        /// <seealso cref="SetProperty"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_load_property")]
        static extern ErrorCode FDF_load_property(/*RTString*/ IntPtr uri, bool append);

        // FDF.swg
        /// <summary>
        /// This method sets the callback used to send server control messages.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_connection_ctrl_cb")]
        static extern void FDF_set_connection_ctrl_cb(IntPtr cb, IntPtr closure, out IntPtr old_closure);

        // FDF.swg
        /// <summary>
        /// This method obtains the connection string which encodes host/port
        /// information.
        /// </summary>
        /// <seealso cref="FDF_set_connection_info_password"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_get_connection_info")]
        static extern /*RTString*/ IntPtr FDF_get_connection_info(out uint size);

        // FDF.swg
        /// <summary>
        /// This method sets the properties list to the specified connection parameters.
        /// If password authentication is used then you must still call
        /// <see cref="FDF_request_passcode"/> and <see cref="FDF_get_key_and_counter"/>
        /// to prime the authentication state.
        /// </summary>
        /// <seealso cref="Connect"/>
        /// <seealso cref="FDF_set_connection_info"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_connection_info_str")]
        static extern ErrorCode FDF_set_connection_info_str(/*RTString*/ IntPtr connection_string);

        // FDF.swg
        /// <summary>
        /// This method updates connection info with oauth authentication information
        /// with one call.
        /// </summary>
        /// <seealso cref="Connect"/>
        /// <seealso cref="FDF_set_connection_info"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_connection_info_oauth")]
        static extern ErrorCode FDF_set_connection_info_oauth(/*RTString*/ IntPtr hostPort,
                                              /*RTString*/ IntPtr access_token);

        // FDF.swg
        /// <summary>
        /// This method updates connection info with both host/port and password
        /// authentication information with one call.
        /// </summary>
        /// <seealso cref="Connect"/>
        /// <seealso cref="FDF_set_connection_info"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_connection_info_password")]
        static extern ErrorCode FDF_set_connection_info_password(/*RTString*/ IntPtr hostPort,
                                            /*RTString*/ IntPtr username,
                                            /*RTString*/ IntPtr password);

        // FDF.swg
        /// <summary>
        /// This method sets all of the available datafeed connection arguments at once.
        /// </summary>
        /// <seealso cref="Connect"/>
        /// <seealso cref="FDF_set_connection_info"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_connection_info_all_args")]
        static extern ErrorCode FDF_set_connection_info_all_args(/*RTString*/ IntPtr hostPort,
                                             /*RTString*/ IntPtr username,
                                             /*RTString*/ IntPtr device_id,
                                             /*RTString*/ IntPtr key,
                                             /*RTString*/ IntPtr counter,
                                             /*RTString*/ IntPtr path,
                                             bool force_input,
                                             bool machine_account);

        // FDF.swg
        /// <summary>
        /// This method sets the application id used for built-in OTP app_key.
        /// </summary>
        /// <seealso cref="FDF_set_otp_device_id"/>
        /// <seealso cref="FDF_request_passcode"/>
        /// <seealso cref="FDF_get_key_and_counter"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_otp_app_id")]
        static extern ErrorCode FDF_set_otp_app_id(/*RTString*/ IntPtr app_id);

        // FDF.swg
        /// <summary>
        /// This method sets the device id used for built-in OTP app_key.
        /// </summary>
        /// <seealso cref="FDF_set_otp_app_id"/>
        /// <seealso cref="FDF_request_passcode"/>
        /// <seealso cref="FDF_get_key_and_counter"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_otp_device_id")]
        static extern ErrorCode FDF_set_otp_device_id(/*RTString*/ IntPtr device_id);

        // FDF.swg
        /// <summary>
        /// This method requests a passcode to start one time passcode authentication.
        /// </summary>
        /// <seealso cref="FDF_set_otp_app_id"/>
        /// <seealso cref="FDF_set_otp_device_id"/>
        /// <seealso cref="FDF_get_key_and_counter"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_request_passcode")]
        static extern ErrorCode FDF_request_passcode(/*RTString*/ IntPtr user,
                                     /*RTString*/ IntPtr serial);

        // FDF.swg
        /// <summary>
        /// This method gets a key and counter for One Time Password authentication.
        /// </summary>
        /// <seealso cref="FDF_set_otp_device_id"/>
        /// <seealso cref="FDF_request_passcode"/>
        /// <seealso cref="FDF_set_otp_app_id"/>
        /// <seealso cref="FDF_set_connection_info"/>
        /// <seealso cref="FDF_connect"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_get_key_and_counter")]
        static extern ErrorCode FDF_get_key_and_counter(/*RTString*/ IntPtr user,
                                        /*RTString*/ IntPtr serial,
                                        /*RTString*/ IntPtr passcode,
                                        /*RTString*/ IntPtr key_counter_out);

        // FDF.swg
        /// <summary>
        /// This method is used to establish a connection with the server using the
        /// properties defined from the command line, configuration files, or connect_from_config.
        /// This is a synchronous blocking operation, the call will not return until
        /// the connection has been established.
        /// </summary>
        /// <seealso cref="FDF_connect_async"/>
        /// <seealso cref="FDF_disconnect"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_connect")]
        static extern ErrorCode FDF_connect();

        // FDF.swg
        /// <summary>
        /// This method is used to establish a connection with the server using the
        /// properties defined from the command line, configuration files or
        /// connect_from_config. This is a non-blocking function call and return immediately.
        /// </summary>
        /// <seealso cref="FDF_connect"/>
        /// <seealso cref="FDF_disconnect"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_connect_async")]
        static extern ErrorCode FDF_connect_async();

        // FDF.swg
        /// <summary>
        /// This method disconnects active and pending connections and clears all
        /// subscriptions; it is similar to RTSubscription::Cancel(), but works on all subscriptions.
        /// Callers should use [FDF_connect] again if normal activity is to resume.
        /// </summary>
        /// <seealso cref="FDF_connect"/>
        /// <seealso cref="FDF_connect_async"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_disconnect")]
        static extern ErrorCode FDF_disconnect();

        // FDF.swg
        /// <summary>
        /// This method disconnects active and pending connections but does not remove
        /// remove any existing registrations or outstanding requests. Tags will remain valid.
        /// Callers should use [FDF_connect] again if normal activity is to resume.
        /// </summary>
        /// <seealso cref="FDF_connect"/>
        /// <seealso cref="FDF_connect_async"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_disconnect_keep_registrations")]
        static extern ErrorCode FDF_disconnect_keep_registrations();

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_is_connected")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_is_connected();

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_get_connected_host")]
        static extern /*RTString*/ IntPtr FDF_get_connected_host();

        // FDF.swg
        /// <summary>
        /// This method is equivalent to [FDF_connect] but uses a workstation channel instead of
        /// the normal caching or api channel. This is a synchronous blocking operation,
        /// the call will not return until the connection has been established.
        /// </summary>
        /// <seealso cref="FDF_connect"/>
        /// <seealso cref="FDF_workstation_connect_async"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_workstation_connect")]
        static extern ErrorCode FDF_workstation_connect();

        // FDF.swg
        /// <summary>
        /// This method is equivalent to [FDF_connect] but uses a workstation channel instead of
        /// the normal caching or api channel.The worstation cache will also be used in lieu
        /// of the namespace files.
        /// </summary>
        /// <seealso cref="FDF_connect"/>
        /// <seealso cref="FDF_workstation_connect_async"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_workstation_connect_username")]
        static extern ErrorCode FDF_workstation_connect_username(/*RTString*/ IntPtr user);

        // FDF.swg
        /// <summary>
        /// This method is equivalent to [FDF_connect_async] but uses a workstation channel instead of
        /// the normal caching or api channel. This is a not-blocking operation, the call will return
        /// immediately.
        /// </summary>
        /// <seealso cref="FDF_connect"/>
        /// <seealso cref="FDF_workstation_connect"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_workstation_connect_async")]
        static extern ErrorCode FDF_workstation_connect_async();

        // FDF.swg
        /// <summary>
        /// This method is equivalent to [FDF_connect_async] but uses a workstation channel instead of
        /// the normal caching or api channel. This is a not-blocking operation, the call will return
        /// immediately.The worstation cache will also be used in lieu  of the namespace files.
        /// </summary>
        /// <seealso cref="FDF_connect"/>
        /// <seealso cref="FDF_workstation_connect"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_workstation_connect_async_username")]
        static extern ErrorCode FDF_workstation_connect_async_username(/*RTString*/ IntPtr user);

        // FDF.swg
        /// <summary>
        /// This method is used to request a single documents and registers for updates if so requested.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_request")]
        static extern ErrorCode FDF_request(IntPtr req, IntPtr cb, IntPtr closure, out int tag);

        // FDF.swg
        /// <summary>
        /// This method cancels a previous request for a tag value.
        /// Supported changes to the request header are also allowed.
        /// If the request cannot be resolved, it is added to a pending list.
        /// on dispatch, one of two things may be encountered.
        /// 1.) The service or document is successfully resolved,
        ///     in which case the request is formally initiated.  At
        ///     this point, it is invalid to cancel the request until
        ///     some response has been received from the RT Ticker
        ///     Gateway
        /// 2.) The request is not resolvable in 60 seconds,
        ///     in which case, the application callback is invoked
        ///     with an empty response.
        /// Until one of these events occur, it is valid to cancel
        /// a request using this method
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_cancel")]
        static extern ErrorCode FDF_cancel(int tag);

        // FDF.swg
        /// <summary>
        /// This method flushes pending data to the server and blocks until at least one response
        /// is received before returning.
        /// </summary>
        /// <seealso cref="Dispatch(int)"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_dispatch")]
        static extern ErrorCode FDF_dispatch();

        // FDF.swg
        /// <summary>
        /// This method is equivalent to [Dispatch] but will return if no reponses are received
        /// after the provided timeout.
        /// </summary>
        /// <seealso cref="Dispatch"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_dispatch_with_timeout")]
        static extern ErrorCode FDF_dispatch_with_timeout(int max_wait_time_ms);

        // FDF.swg
        /// <summary>
        /// This method locks the library for the current thread; no library calls can occur
        /// on other threads until this thread releases the lock.
        /// This allows thread-safe manipulation of the internal library state.
        /// </summary>
        /// <seealso cref="FDF_unlock"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_lock")]
        static extern ErrorCode FDF_lock();

        // FDF.swg
        /// <summary>
        /// This method releases the library lock obtained by <see cref="FDF_lock"/>.
        /// Other threads will run and non-lock API calls may be made after the lock
        /// has been released.
        /// </summary>
        /// <seealso cref="FDF_lock"/>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_unlock")]
        static extern ErrorCode FDF_unlock();

        // FDF.swg
        /// <summary>
        /// This method gets a record of response data from a tag subscription.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_get_record")]
        static extern ErrorCode FDF_get_record(int tag, IntPtr rec);

        // FDF.swg
        /// <summary>
        /// This method gets the service identifier from a response.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_get_services")]
        static extern uint FDF_get_services(IntPtr msg);

        // FDF.swg
        /// <summary>
        /// This method sets a notification function to be called whenever new data is available
        /// and queued after a response. Any asynchronous notification must be triggered only from
        /// between [FDF_lock] and [FDF_unlock]. The notification function is triggered on the
        /// first inbound packet at the beginning of the queue. The library is locked at this time,
        /// which the callback must release before continuing work. The callback should submit a
        /// new asynchronous request to trigger a [FDF_dispatch] call in the callback context. Care
        /// must be taken to ensure the notification is not re-triggered until an asynchrounous
        /// request is made. Note if this is used with Request Queueing enabled, it must occur after
        /// the socket is connected to avoid undefined behavior. Users of the gtest_main library must
        /// make sure they use [RTDispatchMain::SetNotifyFunction] instead to ensure dispatching is
        /// done appropriately.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_notify_function")]
        static extern IntPtr FDF_set_notify_function(IntPtr fxn, IntPtr closure);

        // FDF.swg
        /// <summary>
        /// This method sets the notify functions that can be received along with the datafeed
        /// closure. If multiple closure objects are desired, multiple notify functions should
        /// be set to use the multiple closure objects.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_notify_functions")]
        static extern IntPtr FDF_set_notify_functions(IntPtr fxn, IntPtr closure,
                                                   IntPtr create_fxn, IntPtr destroy_fx, out IntPtr old_closure);

        // FDF.swg
        /// <summary>
        /// This method writes the socket used by the connection in C# byte array on the pointer object.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_get_notify_socket")]
        static extern ErrorCode FDF_get_notify_socket(IntPtr socket);

        // FDF.swg
        /// <summary>
        /// This method creates a hidden window on the current thread to use for message
        /// dispatching from the OS. Instead of making FDF calls, the message loop will
        /// automatically manage calling [Dispatch]. Remember to destroy the window
        /// once finished.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_create_mswin_dispatch_window")]
        static extern ErrorCode FDF_create_mswin_dispatch_window();

        // FDF.swg
        /// <summary>
        /// This method destroys the hidden window created by [FDF_created_mswin_dispatch_window].
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_destroy_mswin_dispatch_window")]
        static extern ErrorCode FDF_destroy_mswin_dispatch_window();

        // FDF.swg
        /// <summary>
        /// This method enables Level2Feature.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_enable_Level2Feature")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_enable_Level2Feature();

        // FDF.swg
        /// <summary>
        /// This method disables Level2Feature.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_disable_Level2Feature")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_disable_Level2Feature();

        // FDF.swg
        /// <summary>
        /// This method checks if Level2Feature is active.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_is_Level2Feature_active")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_is_Level2Feature_active();

        // FDF.swg
        /// <summary>
        /// This method enables OptionsGreeksFeature.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_enable_OptGreeksFeature")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_enable_OptGreeksFeature();

        // FDF.swg
        /// <summary>
        /// This method disables OptionsGreeksFeature.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_disable_OptGreeksFeature")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_disable_OptGreeksFeature();

        // FDF.swg
        /// <summary>
        /// This method checks if OptionsGreeksFeature is active.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_is_OptGreeksFeature_active")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_is_OptGreeksFeature_active();

        // FDF.swg
        /// <summary>
        /// This method enables/disables sending unchanged fields in conflated updates.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_send_unchanged_fields")]
        static extern void FDF_set_send_unchanged_fields(bool enable);

        // FDF.swg
        /// <summary>
        /// This method checks if sending unchanged fields in conflated updates is enabled.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_get_send_unchanged_fields")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_get_send_unchanged_fields();

        // FDF.swg
        /// <summary>
        /// This method sets the proxy host used for connecting to datafeed servers over HTTP/HTTPS.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_http_proxy")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_set_http_proxy(/*RTString*/ IntPtr proxy_host);

        // FDF.swg
        /// <summary>
        /// This method sets the proxy host used for connecting to datafeed servers over HTTP/HTTPS
        /// with a username/password for authentication.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_http_proxy_with_password")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool FDF_set_http_proxy_with_password(/*RTString*/ IntPtr proxy_host,
                                           /*RTString*/ IntPtr proxy_user,
                                           /*RTString*/ IntPtr proxy_password);







        // FDF.swg
        /// <summary>
        /// This method sets the high wate mark to return for messages received. A high water mark
        /// of 0 indicates no high water mark.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_set_high_water_mark")]
        static extern void FDF_set_high_water_mark(uint high_water_mark);

        // FDF.swg
        /// <summary>
        /// This method queries the high water mark for messages received, which is 0 by default.
        /// A high water mark of 0 indicates no high water mark.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_get_high_water_mark")]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint FDF_get_high_water_mark();

        // FDF.swg
        /// <summary>
        /// This method queries the FDF library for the current size in bytes of RT message queue.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_message_queue_size")]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint FDF_message_queue_size();

        // FDF.swg
        /// <summary>
        /// This method clears the FDF library message queue.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "FDF_clear_queue")]
        static extern void FDF_clear_queue();





        /// <summary>
        /// Helper class to mutex lock within a scope 
        /// </summary>
        internal class FDFLockGuard : IDisposable
        {
            /// <summary>
            /// Takes the native library lock for the lifetime of a using block. The matching unlock
            /// runs in Dispose even if the body throws, so the lock is not left held on the
            /// exception path.
            /// </summary>
            public FDFLockGuard()
            {
                // The ErrorCode from the lock call is ignored here. The constructor has no way to
                // report a failure, unlike Lock().
                FDF_lock();
            }
            public void Dispose()
            {
                FDF_unlock();
            }
        }


        #region Properties


        /// <summary>
        /// Gets a datafeed parameter from the property set
        /// </summary>
        /// <param name="name">The name of the property to retrieve.</param>
        /// <param name="defaultValue">The default value to return if the property does 
        /// not exist.</param>
        /// <returns>The value of the property</returns>
        public static String GetProperty(String name, String defaultValue = "")
        {
            // A null name is sent as an empty string so the native side always gets a valid
            // pointer.
            IntPtr nameadr = Marshal.StringToHGlobalAnsi(name ?? "");
            // Allocates 256 bytes: MAX_PROPERTY_SIZE (255) plus one byte for the terminator the
            // native getter writes.
            IntPtr destadr = Marshal.AllocHGlobal(MAX_PROPERTY_SIZE + 1); // max size + 1 for null terminator
            IntPtr defaultvaladr = Marshal.StringToHGlobalAnsi(defaultValue ?? "");
            // The returned length is taken as the number of characters written to destadr. A value
            // of 0 means nothing was written.
            uint len = FDF_get_property(nameadr, destadr, defaultvaladr);
            // When the length is 0, the caller's original defaultValue is returned, not the
            // marshalled copy. That means a null defaultValue comes back as null. For example, a
            // 5-character value gives len 5, and exactly 5 characters are read from the buffer.
            string output = len > 0 && destadr != IntPtr.Zero ? Marshal.PtrToStringAnsi(destadr, (int)len) : defaultValue;
            // All three native buffers are freed only after the string has been copied out of
            // destadr.
            Marshal.FreeHGlobal(defaultvaladr);
            Marshal.FreeHGlobal(destadr);
            Marshal.FreeHGlobal(nameadr);
            return output;
        }

        /// <summary>
        /// Sets a datafeed library setting in the property set. Please see property table
        /// for possible properties to set.
        /// </summary>
        /// <param name="name">The name of the property to set.</param>
        /// <param name="value">The value of the property to set. If present, will overwrite values from loaded properties</param>
        public static void SetProperty(String name, String value)
        {
            IntPtr nameadr = Marshal.StringToHGlobalAnsi(name ?? "");
            IntPtr valueadr = Marshal.StringToHGlobalAnsi(value ?? "");
            // After this call the native side is assumed to have taken what it needs, because both
            // buffers are freed right away.
            FDF_set_property(nameadr, valueadr);
            Marshal.FreeHGlobal(valueadr);
            Marshal.FreeHGlobal(nameadr);
        }
        /// <summary>
        /// Reads in a properties URI for server specified or datafeed command line options
        /// 
        /// Example: `feed="rt.DEFAULT:XXXX;rt.DEFAULT_DI:@1:DEFAULT_DI"`
        /// </summary>
        /// <param name="uri">option string uri and key pairs</param>
        /// <param name="append">whether or not to append to the existing option string values instead of overwriting them</param>
        public static void LoadProperty(String uri, Boolean append)
        {
            IntPtr uriadr = Marshal.StringToHGlobalAnsi(uri ?? "");
            // The URI buffer is freed before the error check so that it is not leaked when an
            // exception is thrown.
            ErrorCode err = FDF_load_property(uriadr, append);
            Marshal.FreeHGlobal(uriadr);
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "LoadProperty", $"Failed to load property, uri: {uri} append: {append}");
            }
        }

        #endregion

        #region Connections
        /// <summary>
        /// The native layer calls this for every server control message. The RTMessage is built
        /// before the library lock is taken, and the user callback then runs with the lock held. A
        /// callback that blocks on another thread that is waiting for the lock will therefore
        /// deadlock.
        /// </summary>
        private static void ControlMessageWrapper(bool is_connected, IntPtr msg, IntPtr closure)
        {
            RTMessage message = new RTMessage(msg);
            // Holding the lock stops controlCb from being read while SetConnectionCtrlCb is
            // replacing it.
            using (var mutex = new FDFLockGuard())
            {
                // If no callback is registered, the message is dropped without any error.
                controlCb?.Invoke(is_connected, message);
            }
        }

        /// <summary>
        /// Sets a callback used to receive server control messages.
        /// </summary>
        /// <param name="cb">OnMessageDelegate to call when servers control messages are handled</param>
        /// <returns>Prior set callback, or null if none were set</returns>
        public static ControlMessageDelegate SetConnectionCtrlCb(ControlMessageDelegate cb)
        {
            // The whole swap runs under the library lock so that a control message arriving at the
            // same moment sees either the old callback or the new one, never a half-updated state.
            using (var mutex = new FDFLockGuard())
            {
                ControlMessageDelegate old = controlCb;
                controlCb = cb;
                // The native registration happens only once. Later calls just replace controlCb,
                // which ControlMessageWrapper reads on each message. Passing null therefore leaves
                // the native hook installed, and messages are then ignored.
                if (controlWrapperCb == null)
                {
                    controlWrapperCb = new RTConsumer.ControlMessageDelegate_C(ControlMessageWrapper);
                    var wrapperptr = Marshal.GetFunctionPointerForDelegate(controlWrapperCb);
                    // The closure is zero and the native side's previous closure is discarded. The
                    // wrapper never reads its closure argument.
                    FDF_set_connection_ctrl_cb(wrapperptr, IntPtr.Zero, out IntPtr old_closure);
                }
                return old;
            }
        }

        /// <summary>
        /// Gets the current connection string. Updates to connection string may occur during
        /// establishing a connection if new host names and ports are sent by the datafeed server.
        /// </summary>
        public static String ConnInfo 
        {
			get 
			{
				// The native getter reports the length separately. The string is read with that
				// exact length instead of relying on a terminator.
				IntPtr connInfoPtr = FDF_get_connection_info(out uint length);
				// A length of 0 or a null pointer gives an empty string, never null.
				if (length <= 0 || connInfoPtr == IntPtr.Zero)
				{
					return "";
				}
				// This native memory is not freed here. Ownership of the returned buffer stays
				// with the native library.
				return Marshal.PtrToStringAnsi(connInfoPtr, (int)length);
			}
			set
			{
				// A null value is sent as an empty string. The buffer is freed before the error
				// check so it is also released when an exception is thrown.
				IntPtr ci = Marshal.StringToHGlobalAnsi(value ?? "");
				ErrorCode err = FDF_set_connection_info_str(ci);
				Marshal.FreeHGlobal(ci);
				if (err != ErrorCode.NoError)
				{
					throw new DatafeedException(err, "ConnInfo.set", "Failed to set conn info, connInfo: [excluded]");
				}
			}
		}
		/// <summary>
        /// This method updates connection info with oauth authentication information
        /// with one call.
        /// </summary>
        /// <seealso cref="Connect"/>
        /// <seealso cref="SetConnInfo(String, String)"/>
        /// <seealso cref="SetConnInfo(String, String, String)"/>
        /// <seealso cref="SetConnInfo(String, String, String, String, String, String, Boolean, Boolean)"/>
        public static void SetConnInfo(String hostPort, String accessToken)
		{
			// Every string argument is copied into unmanaged ANSI memory and freed right after the
			// native call returns. The native side must copy anything it wants to keep.
			IntPtr hostPortPtr = Marshal.StringToHGlobalAnsi(hostPort ?? "");
			IntPtr accessTokenPtr = Marshal.StringToHGlobalAnsi(accessToken ?? "");
			ErrorCode err = FDF_set_connection_info_oauth(hostPortPtr, accessTokenPtr);
			// The buffers are freed in reverse order of allocation, and this happens before the
			// error check so nothing leaks when an exception is thrown.
			Marshal.FreeHGlobal(accessTokenPtr);
			Marshal.FreeHGlobal(hostPortPtr);
			if (err != ErrorCode.NoError)
			{
				// Only the host and port go into the exception text. The token is left out.
				throw new DatafeedException(err, "SetConnInfo", $"Failed to set conn info, hostPort: {hostPort}");
			}
		}

		/// <summary>
        /// This method updates connection info with both host/port and password
        /// authentication information with one call.
        /// </summary>
        /// <seealso cref="Connect"/>
        /// <seealso cref="SetConnInfo(String, String, String)"/>
        /// <seealso cref="SetConnInfo(String, String, String, String, String, String, Boolean, Boolean)"/>
        /// <seealso cref="SetConnInfo(String, String)"/>
		public static void SetConnInfo(String hostPort, String user, String password)
		{
			IntPtr hostPortPtr = Marshal.StringToHGlobalAnsi(hostPort ?? "");
			IntPtr userPtr = Marshal.StringToHGlobalAnsi(user ?? "");
			IntPtr passwordPtr = Marshal.StringToHGlobalAnsi(password ?? "");
			ErrorCode err = FDF_set_connection_info_password(hostPortPtr, userPtr, passwordPtr);
			Marshal.FreeHGlobal(passwordPtr);
			Marshal.FreeHGlobal(userPtr);
			Marshal.FreeHGlobal(hostPortPtr);
			if (err != ErrorCode.NoError)
			{
				// The password is left out of the exception text.
				throw new DatafeedException(err, "SetConnInfo", $"Failed to set conn info, hostPort: {hostPort} user: {user}");
			}
		}

		/// <summary>
        /// This method sets all of the available datafeed connection arguments at once.
        /// </summary>
        /// <seealso cref="Connect"/>
        /// <seealso cref="SetConnInfo(String, String)"/>
        /// <seealso cref="SetConnInfo(String, String, String)"/>
		public static void SetConnInfo(String hostPort,
									   String userSerial,
									   String deviceId,
									   String key,
									   String counter,
									   String path,
									   Boolean forceInput = false,
									   Boolean machineAccount = true)
		{
			// Six separate ANSI copies are made. Each one is freed after the native call, whether
			// it succeeded or failed.
			IntPtr hostPortPtr = Marshal.StringToHGlobalAnsi(hostPort ?? "");
			IntPtr userSerialPtr = Marshal.StringToHGlobalAnsi(userSerial ?? "");
			IntPtr deviceIdPtr = Marshal.StringToHGlobalAnsi(deviceId ?? "");
			IntPtr keyPtr = Marshal.StringToHGlobalAnsi(key ?? "");
			IntPtr counterPtr = Marshal.StringToHGlobalAnsi(counter ?? "");
			IntPtr pathPtr = Marshal.StringToHGlobalAnsi(path ?? "");
			ErrorCode err = FDF_set_connection_info_all_args(hostPortPtr,
															 userSerialPtr,
															 deviceIdPtr,
															 keyPtr,
															 counterPtr,
															 pathPtr,
															 forceInput,
															 machineAccount);
			Marshal.FreeHGlobal(pathPtr);
			Marshal.FreeHGlobal(counterPtr);
			Marshal.FreeHGlobal(keyPtr);
			Marshal.FreeHGlobal(deviceIdPtr);
			Marshal.FreeHGlobal(userSerialPtr);
			Marshal.FreeHGlobal(hostPortPtr);
			if (err != ErrorCode.NoError)
			{
				// The key is left out of the exception message, while the other arguments are
				// included for diagnosis.
				throw new DatafeedException(err, "SetConnInfo", $"Failed to set conn info," +
					                $"hostPort: {hostPort} userSerial: {userSerial} deviceId: {deviceId} " +
									$"counter: {counter} path: {path} forceInput: {forceInput} machineAccount: {machineAccount}" );
			}
		}

		/// <summary>
        /// This method sets the application id used for built-in OTP app_key.
        /// </summary>
        /// <seealso cref="SetOtpDeviceId"/>
        /// <seealso cref="RequestPasscode"/>
        /// <seealso cref="GetKeyAndCounter"/>
        public static void SetOtpAppId(String appId)
		{
			IntPtr appIdPtr = Marshal.StringToHGlobalAnsi(appId ?? "");
			ErrorCode err = FDF_set_otp_app_id(appIdPtr);
			Marshal.FreeHGlobal(appIdPtr);
			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "OtpAppId", $"Failed to set otp app id, appId: {appId}");
			}
		}

		/// <summary>
        /// This method sets the device id used for built-in OTP app_key.
        /// </summary>
        /// <seealso cref="SetOtpAppId"/>
        /// <seealso cref="RequestPasscode"/>
        /// <seealso cref="GetKeyAndCounter"/>
		public static void SetOtpDeviceId(String deviceId)
		{
			IntPtr deviceIdPtr = Marshal.StringToHGlobalAnsi(deviceId ?? "");
			ErrorCode err = FDF_set_otp_device_id(deviceIdPtr);
			Marshal.FreeHGlobal(deviceIdPtr);
			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "OtpDeviceId", $"Failed to set otp device id, deviceId: {deviceId}");
			}
		}

		/// <summary>
        /// This method requests a passcode to start one time passcode authentication.
        /// </summary>
        /// <seealso cref="SetOtpAppId"/>
        /// <seealso cref="SetOtpDeviceId"/>
        /// <seealso cref="GetKeyAndCounter"/>
		public static void RequestPasscode(String user, String serial)
		{
			IntPtr userPtr = Marshal.StringToHGlobalAnsi(user ?? "");
			IntPtr serialPtr = Marshal.StringToHGlobalAnsi(serial ?? "");
			ErrorCode err = FDF_request_passcode(userPtr, serialPtr);
			Marshal.FreeHGlobal(serialPtr);
			Marshal.FreeHGlobal(userPtr);
			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "RequestPasscode", $"Failed to request passcode, user: {user} serial: {serial}");
			}
		}

		/// <summary>
        /// This method gets a key and counter for One Time Password authentication.
        /// </summary>
        /// <seealso cref="RequestPasscode"/>
        /// <seealso cref="SetOtpAppId"/>
        /// <seealso cref="SetOtpDeviceId"/>
        /// <seealso cref="SetConnInfo(String, String)"/>
        /// <seealso cref="Connect"/>
		public static KeyCounter GetKeyAndCounter(String user, String serial, String passcode)
		{
			IntPtr userPtr = Marshal.StringToHGlobalAnsi(user ?? "");
			IntPtr serialPtr = Marshal.StringToHGlobalAnsi(serial ?? "");
			IntPtr passcodePtr = Marshal.StringToHGlobalAnsi(passcode ?? "");
			// The KeyCounter's native handle is passed as an output buffer, which the native call
			// fills in place.
			KeyCounter kc = new KeyCounter();
			// The caller's strings are freed before the error check, so a failed call does not
			// leak them.
			ErrorCode err = FDF_get_key_and_counter(userPtr, serialPtr, passcodePtr, kc.mImpl);
			Marshal.FreeHGlobal(passcodePtr);
			Marshal.FreeHGlobal(serialPtr);
			Marshal.FreeHGlobal(userPtr);
			if (err != ErrorCode.NoError)
			{
				throw new DatafeedException(err, "GetKeyAndCounter", $"Failed to get KeyCounter, user: {{user}} serial: {{serial}} passcode: {{passcode}}");
			}
			return kc;
		}



		/// <summary>
		/// Connects to the datafeed using established connection arguments.
		/// </summary>
		/// <seealso cref="SetConnInfo(String, String)"/>
		/// <seealso cref="SetConnInfo(String, String, String)"/>
		/// <seealso cref="SetConnInfo(String, String, String, String, String, String, Boolean, Boolean)"/>
		/// <seealso cref="Disconnect()"/>
		/// <seealso cref="ConnectAsync"/>
		public static void Connect()
        {
            // The wrapper label on the default consumer and the version print happen before every
            // connect attempt, including attempts that go on to fail.
            RTConsumer.GetDefault().SetWrapperLabel();
            RTVersion.PrintVersion();
            ErrorCode err = FDF_connect();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Connect", "Failed to connect");
            }
        }

        /// <summary>
        /// Connects to the datafeed using established connection arguments.
        /// </summary>
        /// <seealso cref="Connect"/>
        /// <seealso cref="Disconnect()"/>
        public static void ConnectAsync()
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            RTVersion.PrintVersion();
            ErrorCode err = FDF_connect_async();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "ConnectAsycn", "Failed to start async connection");
            }
        }

        /// <summary>
        /// Allow the datafeed to work without a connection to closed channel filtering.
        /// Blocking version.
        /// </summary>
        /// <seealso cref="Connect"/>
        /// <seealso cref="ConnectToWorkstation(String)"/>
        /// <seealso cref="ConnectToWorkstationAsync(String)"/>
        /// <seealso cref="ConnectToWorkstationAsync()"/>
        public static void ConnectToWorkstation()
        {
            // Unlike Connect, the workstation connect variants do not print the version.
            RTConsumer.GetDefault().SetWrapperLabel();
            ErrorCode err = FDF_workstation_connect();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "ConnectToWorkstation", "Failed to connect to workstation");
            }
        }

        /// <summary>
        /// Allow the datafeed to work without a connection to closed channel filtering.
        /// Blocking version.
        /// </summary>
        /// <seealso cref="Connect"/>
        /// <seealso cref="ConnectToWorkstation()"/>
        /// <seealso cref="ConnectToWorkstationAsync()"/>
        /// <seealso cref="ConnectToWorkstationAsync(String)"/>
        public static void ConnectToWorkstation(String user)
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            IntPtr userPtr = Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode err = FDF_workstation_connect_username(userPtr);
            Marshal.FreeHGlobal(userPtr);
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "ConnectToWorkstation", $"Failed to connect to workstation, user: {user}");
            }
        }

        /// <summary>
        /// Allow the datafeed to work without a connection to closed channel filtering.
        /// Non-blocking version.
        /// </summary>
        /// <seealso cref="ConnectAsync"/>
        /// <seealso cref="ConnectToWorkstation()"/>
        /// <seealso cref="ConnectToWorkstation(String)"/>
        /// <seealso cref="ConnectToWorkstationAsync(String)"/>
        public static void ConnectToWorkstationAsync()
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            ErrorCode err = FDF_workstation_connect_async();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "ConnectToWorkstationAsync", "Failed to start async workstation connection");
            }
        }

        /// <summary>
        /// Allow the datafeed to work without a connection to closed channel filtering.
        /// Non-blocking version.
        /// </summary>
        /// <seealso cref="ConnectAsync"/>
        /// <seealso cref="ConnectToWorkstation()"/>
        /// <seealso cref="ConnectToWorkstation(String)"/>
        /// <seealso cref="ConnectToWorkstationAsync()"/>
        public static void ConnectToWorkstationAsync(String user)
        {
            RTConsumer.GetDefault().SetWrapperLabel();
            IntPtr userPtr = Marshal.StringToHGlobalAnsi(user ?? "");
            ErrorCode err = FDF_workstation_connect_async_username(userPtr);
            Marshal.FreeHGlobal(userPtr);
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "ConnectToWorkstationAsync", $"Failed to connect to workstation, user: {user}");
            }
        }

        /// <summary>
        /// This method disconnects active and pending connections and clears all
        /// subscriptions; it is similar to RTSubscription::Cancel(), but works on all subscriptions.
        /// Callers should use FDF_connect() again if normal activity is to resume.
        /// </summary>
        /// <seealso cref="Connect"/>
        /// <seealso cref="Disconnect(Boolean)"/>
        public static ErrorCode Disconnect()
        {
            // The local subscription map is cleared only when the native disconnect succeeds. If
            // it fails, the tags may still be live natively, so their routes are kept.
            ErrorCode err = FDF_disconnect();
            if(err == ErrorCode.NoError)
            {
                // The lock guards the map against a message callback that could be running on
                // another thread.
                using (var mutex = new FDFLockGuard())
                {
                    // The map may still be null if Request was never called.
                    subscriptions?.Clear();
                }
            }
            return err;
        }

        /// <summary>
        /// This method disconnects active and pending connections but does not remove
        /// remove any existing registrations or outstanding requests. Tags will remain valid.
        /// Callers should use [Connect] again if normal activity is to resume.
        /// </summary>
        /// <seealso cref="Connect"/>
        /// <seealso cref="Disconnect()"/>
        public static ErrorCode Disconnect(Boolean keepRegistrations)
        {
            // When registrations are kept, native tags stay valid across reconnects, so the
            // subscription map must also be kept to keep routing messages to them.
            ErrorCode err = keepRegistrations ?
                         FDF_disconnect_keep_registrations() : FDF_disconnect();
            // The map is cleared only for a full disconnect that succeeded.
            if (!keepRegistrations && err == ErrorCode.NoError)
            {
                using (var mutex = new FDFLockGuard())
                {
                    subscriptions?.Clear();
                }
            }
            return err;
        }

        public static Boolean IsConnected { get => FDF_is_connected(); }

        public static string ConnectedHost
        {
            get
            {
                // Returns an empty string rather than null when the native side reports no host.
                IntPtr ptr = FDF_get_connected_host();
                if (ptr == IntPtr.Zero)
                {
                    return "";
                }
                // The native string is not freed here. It stays owned by the library.
                return Marshal.PtrToStringAnsi(ptr);
            }
        }

        #endregion

        #region Requests
        /// <summary>
        /// Shared native message callback for all requests, which are told apart by tag. It runs
        /// under the library lock, so the subscription handler also runs with the lock held.
        /// </summary>
        private static void OnMessageDelegateWrapper(int tag, IntPtr msg, IntPtr rec, IntPtr closure)
		{
			using (var mutex = new FDFLockGuard())
			{
				// Messages for tags that are unknown, were cancelled, or were cleared by
				// Disconnect are logged at debug level and dropped rather than treated as errors.
				if (subscriptions == null || !subscriptions.ContainsKey(tag))
				{
					RTLogger.Log(LogLevel.Debug, "Message received for tag which has no associated FDF Subscription");
					return;
				}
				RTMessage message = new RTMessage(msg);
				RTRecord record = new RTRecord(rec);
				((RTSubscription)subscriptions[tag]).MessageHandler(message, record);
			}
		}

		/// <summary>
		/// Sends a request down to the datafeed. Callbacks on different threads need to occur
		/// in synchronized contexts and call RTApi::Dispatch() in the clients thread to issue
		/// requests asynchronously.
		/// </summary>
		/// <param name="req">An RTRequest object with connection details previously created 
		/// with the same URL. Callers must create it first.</param>
		/// <param name="callback">callback An OnMessageDelegate which will be called whenever new data is
		/// received or the connection is closed.</param>
		/// <returns>Tag corresponding to datafeed subscription.</returns>
		/// <remarks>Any callbacks in the datafeed wrapper that access datafeed in a
		/// non-dispatch context MUST synchronized library access. 
		/// Failure to do so can cause non-deterministic crashes.
		/// </remarks>
		/// <exception cref="CyveLia.Datafeed.DatafeedException">
		/// The request callback is invoked with error conditions to for explicit (FDS_RT_NOSERV / FDS_RT_NOCONN) or
		/// timeout error conditions.
		/// </exception>
		public static RTSubscription Request(RTRequest req, OnMessageDelegate callback)
        {
            // Null and disposed requests are rejected before any native state or the subscription
            // map is touched.
            if (req == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "Request", "req cannot be null", new ArgumentNullException("req"));
            }
            else if (req.disposed)
            {
                throw new ObjectDisposedException("RTRequest");
            }
            // The subscription is created before its tag is known. The tag is assigned once
            // FDF_request returns.
            RTSubscription sub = new RTSubscription(req, RTConsumer.GetDefault(), callback);
            // The map and the shared wrapper delegate are created lazily under the lock, so two
            // threads making their first request at the same time both see a single instance.
            using (var mutex = new FDFLockGuard())
            {
                if (subscriptions == null)
                {
                    subscriptions = new Hashtable();
                }
                if (msgCbWrapper == null)
                {
                    msgCbWrapper = new RTConsumer.OnMessageDelegate_C(OnMessageDelegateWrapper);
                }
            }
            // Every request shares the same wrapper function pointer and a zero closure. Routing
            // is done only by tag.
            IntPtr wrapperptr = Marshal.GetFunctionPointerForDelegate(msgCbWrapper);
            ErrorCode err;
            // The library lock is held across the native request call, so a message for the new
            // tag waits in the wrapper until the subscription has been added.
            using (var mutex = new FDFLockGuard())
            {
                err = FDF_request(req.mImpl, wrapperptr, IntPtr.Zero, out int tag);
                sub.Tag = tag;
                // Hashtable.Add throws if the tag is already present. A request that failed
                // outright is not added.
                if (err == ErrorCode.NoError || err == ErrorCode.NoServ || err == ErrorCode.NoConn)
                {
                    subscriptions.Add(tag, sub);
                }
            }
            // NoServ and NoConn are not treated as failures. The request is queued, a warning is
            // logged, and the subscription is returned as usual.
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
                // Any other error throws. The subscription was not added to the map.
                throw new DatafeedException(err, "Request", $"Failed to make request, req: {req} callback: {callback}");
            }
            return sub;
        }

        /// <summary>
        /// Updates a datafeed request callback to a new delegate. This is more efficient
        /// than making a new request.
        /// </summary>
        /// <param name="sub">An RTSubscription returned by an FDF.Request call</param>
        /// <param name="callback">callback The OnMessageDelegate which will be called whenever
        /// a tag response is received in the new callback</param>
        public static void UpdateCallback(RTSubscription sub, OnMessageDelegate callback)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "UpdateCallback", "sub cannot be null", new ArgumentNullException("sub"));
            }
            // Only the managed callback is replaced. The native tag and its registration are left
            // unchanged.
            sub.UpdateCallback(callback);
        }

        /// <remarks>This method also exists in the <see cref="CyveLia.Datafeed.RTSubscription"/>
        /// wrapper. Callers should not clean up in callbacks unless they want to initate
        /// cleanup of all datafeed tags</remarks>
        public static void Cancel(RTSubscription sub)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "Cancel", "sub cannot be null", new ArgumentNullException("sub"));
            }
            // The map entry is removed only after the native cancel succeeds, so a failed cancel
            // leaves message routing in place.
            ErrorCode err = FDF_cancel(sub.Tag);
            if (err == ErrorCode.NoError)
            {
                using (var mutex = new FDFLockGuard())
                {
                    // This expects the map to exist, which holds for any subscription produced by
                    // Request.
                    subscriptions.Remove(sub.Tag);
                }
            }
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Cancel", $"Error while canceling sub: {sub}");
            }
        }

        /// <summary>
        /// Sends all queued up tags to the server. Any callbacks will be handled in this thread
        /// and in a synchronized context. This method will block until closed or open messages
        /// are received by the FDS client. If the high water mark is set and hit before this 
        /// client has finish parsing its request, it will stop and return.
        /// </summary>
        /// <seealso cref="Dispatch(int)"/>
        public static void Dispatch()
        {
            // Callbacks for dispatched messages run on this thread inside this call.
            ErrorCode err = FDF_dispatch();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Dispatch", "Failed to dispatch");
            }
        }

        /// <summary>
        /// Sends all queued up tags to the server. Any callbacks will be handled in this thread
        /// and in a synchronized context. Unlike RTAPI::Dispatch, this method will block until
        /// all open/close messages are received or will return after millisecondsWaitTime. Please use
        /// FDF::Dispatch with no parameters for the default behavior.
        /// </summary>
        /// <param name="millisecondsWaitTime">maximum amount of time to wait for dispatch</param>
        /// <seealso cref="Dispatch()"/>
        public static void Dispatch(int millisecondsWaitTime)
        {
            // The timeout is in milliseconds and is passed straight through to the native side.
            ErrorCode err = FDF_dispatch_with_timeout(millisecondsWaitTime);
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Dispatch", $"Failed to dispatch, millisecondsTimeout: {millisecondsWaitTime}");
            }
        }

        /// <summary>
        /// Locks the library from any callbacks while other threads are making
        /// library calls. This should be executed once and paired with a call
        /// to RTApi::Unlock.
        /// </summary>
        /// <seealso cref="Unlock"/>
        public static void Lock()
        {
            // Each Lock must be paired with one Unlock on the same thread. The native lock blocks
            // library calls from other threads until it is released.
            ErrorCode err = FDF_lock();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Lock", "Failed to lock");
            }
        }

        /// <summary>
        /// Unlocks the library from the current thread. Client/Server interactions will
        /// continue to occur between threads that have locked. This should be paired with
        /// a call to RTApi::Lock.
        /// </summary>
        /// <seealso cref="Lock"/>
        public static void Unlock()
        {
            ErrorCode err = FDF_unlock();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "Unlock", "Failed to unlock");
            }
        }

        /// <summary>
        /// Gets the record out of a subscription. If this subscription is no longer valid,
        /// library will throw an exception. This should be used instead of 
        /// RTSubscription::GetRecord in all cases.
        /// </summary>
        /// <param name="sub">a RTSubscription object with a valid tag number from Request</param>
        /// <returns>An RTRecord object locked to the input subscription.</returns>
        public static RTRecord GetRecord(RTSubscription sub)
        {
            if (sub == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "GetRecord", "sub cannot be null", new ArgumentNullException("sub"));
            }
            RTRecord r = new RTRecord();
            // A native error status means the tag is no longer valid, so an exception is thrown.
            ErrorCode err = FDF_get_record(sub.Tag, r.mImpl);
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "GetRecord", $"Failed to get record, sub: {sub}");
            }
            return r;
        }

        /// <summary>
        /// Gets the service names the connection is currently connected to.
        /// </summary>
        public static List<String> Services
        {
            get
            {
                RTMessage msg = new RTMessage();
                // A return value of 0 means no services are reported, and the list comes back
                // empty rather than null.
                uint success = FDF_get_services(msg.mImpl);
                List<String> ret = new List<String>();
                if (success != 0)
                {
                    // Each field in the message carries one service name.
                    foreach (RTFidField service in msg)
                    {
                        ret.Add(service.Value);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Native notify callback. It calls the current notifyCb without taking the library lock.
        /// </summary>
        private static void NotifyWrapper(IntPtr closure)
        {
            notifyCb?.Invoke();
        }

        ///<summary>
        ///Forwards the thread creation notification to the registered delegate.
        ///</summary>
        ///<remarks>A notify function is called when ever the underlying HTTP library
        ///creates a new thread. This can be used to clean up any thread local
        ///storage used by your application.
        ///</remarks>
        private static void ThreadCreateWrapper(IntPtr closure)
        {
            createCb?.Invoke();
        }

        ///<summary>
        ///Forwards the thread termination notification to the registered delegate.
        ///</summary>
        ///<remarks>This is called when the HTTP library terminates a thread. This
        ///is typically associated with the closing of a long lived HTTP
        ///session.</remarks>
        private static void ThreadDestroyWrapper(IntPtr closure)
        {
            destroyCb?.Invoke();
        }


        /// <summary>
        /// This property returns the current message notification function.
        /// </summary>
        [Obsolete("This callback has potential deadlocking issues if consumer methods are called in the callback")]
        public static NotifyDelegate NotifyFunction
        {
            get
            {
                return notifyCb;
            }
            // Only the first assignment registers with the native layer. Later assignments,
            // including null, just replace the delegate that NotifyWrapper calls.
            set
            {
                notifyCb = value;
                if (notifyCbWrapper == null)
                {
                    notifyCbWrapper = new RTConsumer.NotifyDelegate_C(NotifyWrapper);
                    //Attach local wrapper function and closure to C layer
                    IntPtr wrapperptr = Marshal.GetFunctionPointerForDelegate(notifyCbWrapper);
                    // The previous native registration that this call returns is discarded.
                    FDF_set_notify_function(wrapperptr, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Registers a message notification function to receive the datafeed messages when
        /// they are received. The notify function will be called in the message thread.
        /// </summary>
        /// <param name="notifyFunction">Function to receive datafeed message notifications.</param>
        /// <param name="threadCreateFunction">Function to receive initiation of the datafeed thread.</param>
        /// <param name="threadDestroyFunction">Function to receive the shutdown of the datafeed thread.</param>
        /// <returns>
        /// The delegate previously registered to receive datafeed notifications.
        /// </returns>
        [Obsolete("These callbacks have potential deadlocking issues if consumer methods are called from the callbacks")]
        public static NotifyDelegate SetNotifyFunction(NotifyDelegate notifyFunction,
                                                       NotifyDelegate threadCreateFunction,
                                                       NotifyDelegate threadDestroyFunction)
        {
            // Returns only the previous notify delegate. The previous thread create and destroy
            // delegates are replaced without being returned.
            NotifyDelegate ret = notifyCb;
            notifyCb = notifyFunction;
            createCb = threadCreateFunction;
            destroyCb = threadDestroyFunction;
            // The wrappers are created once and reused, so every registration passes the same
            // function pointers.
            if (notifyCbWrapper == null)
            {
                notifyCbWrapper = new RTConsumer.NotifyDelegate_C(NotifyWrapper);
            }
            if (createCbWrapper == null)
            {
                createCbWrapper = new RTConsumer.NotifyDelegate_C(ThreadCreateWrapper);
            }
            if (destroyCbWrapper == null)
            {
                destroyCbWrapper = new RTConsumer.NotifyDelegate_C(ThreadDestroyWrapper);
            }
            //Attach local wrapper function and closure to C layer
            IntPtr wrapperptr = Marshal.GetFunctionPointerForDelegate(notifyCbWrapper);
            IntPtr createptr = Marshal.GetFunctionPointerForDelegate(createCbWrapper);
            IntPtr destroyptr = Marshal.GetFunctionPointerForDelegate(destroyCbWrapper);

            // Unlike the NotifyFunction setter, this re-registers all three pointers with the
            // native layer on every call.
            FDF_set_notify_functions(wrapperptr, IntPtr.Zero, createptr, destroyptr, out IntPtr old_closure);
            return ret;
        }
        #endregion

        #region Windows

        /// <summary>
        /// Creates a window for dispatching on the current thread. Remember to destroy
        /// the window once finished
        /// See <see cref="FDF_create_mswin_dispatch_window"/>
        /// for more info.
        /// </summary>
        public static void CreateMsWinDispatchWindow()
        {
            // The window belongs to the calling thread. DestroyMsWinDispatchWindow is the matching
            // release.
            ErrorCode err = FDF_create_mswin_dispatch_window();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "CreateMswinDispatchWindow", "Failed to create mswin dispatch window");
            }
        }

        /// <summary>
        /// Destroyes the window created by CreateMswinDispatchWindow
        /// </summary>
        public static void DestroyMsWinDispatchWindow()
        {
            ErrorCode err = FDF_destroy_mswin_dispatch_window();
            if (err != ErrorCode.NoError)
            {
                throw new DatafeedException(err, "DestroyMswinDispatchWindow", "Failed to destroy mswin dispatch window");
            }
        }
        #endregion

        #region Other Functions

        public static Boolean Level2Enabled
        {
            get
            {
                return FDF_is_Level2Feature_active();
            }
            set
            {
                // The setter discards the native bool result. Read the getter to confirm the
                // feature state actually changed.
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

        public static Boolean OptionsGreeksEnabled
        {
            get
            {
                return FDF_is_OptGreeksFeature_active();
            }
            set
            {
                // The native bool result is discarded here as well. The getter reflects the real
                // state.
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
        public static Boolean SendUnchangedFields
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

        /// <summary>
        /// This method sets the proxy host used for connecting to datafeed servers over HTTP/HTTPS.
        /// </summary>
        public static Boolean SetHttpProxy(String proxyHost)
        {
            IntPtr hostPtr = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            // The buffer is freed after the call whatever the result. The native bool result is
            // returned to the caller.
            bool success = FDF_set_http_proxy(hostPtr);
            Marshal.FreeHGlobal(hostPtr);
            return success;
        }

        /// <summary>
        /// This method sets the proxy host used for connecting to datafeed servers over HTTP/HTTPS
        /// with a username/password for authentication.
        /// </summary>
        public static Boolean SetHttpProxy(String proxyHost, String proxyUser, String proxyPassword)
        {
            IntPtr hostPtr = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
            IntPtr userPtr = Marshal.StringToHGlobalAnsi(proxyUser ?? "");
            IntPtr passwordPtr = Marshal.StringToHGlobalAnsi(proxyPassword ?? "");
            // All three buffers are freed whatever the result, with the password buffer freed
            // first.
            bool success = FDF_set_http_proxy_with_password(hostPtr, userPtr, passwordPtr);
            Marshal.FreeHGlobal(passwordPtr);
            Marshal.FreeHGlobal(userPtr);
            Marshal.FreeHGlobal(hostPtr);
            return success;
        }


        /// <summary>
        /// This method queries the high water mark for messages received.
        /// A high water mark of 0 indicates no high water mark.
        /// </summary>
        /// <returns>Messages received before hitting a high water mark. 
        /// 0 indicates no high water mark is set.</returns>
        public static uint HighWaterMark
        {
            get
            {
                return FDF_get_high_water_mark();
            }
            set
            {
                // 0 turns off the high water mark.
                FDF_set_high_water_mark(value);
            }
        }

        /// <summary>
        /// Get the numbers of bytes in the RT message queue. Will be 0 if no messages are remaining.
        /// </summary>
        /// <returns>size in bytes of currently queued RT message queue</returns>
        public static ulong MessageQueueSize { get => FDF_message_queue_size(); }

        /// <summary>
        /// This method clears the client message queue.
        /// </summary>
        public static void ClearQueue()
        {
            // Queued messages that are cleared here are never delivered to callbacks.
            FDF_clear_queue();
        }
        #endregion

    }
}
