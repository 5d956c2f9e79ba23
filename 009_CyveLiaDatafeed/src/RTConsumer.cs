/*
 * Wraps a native real-time data consumer handle in a disposable managed class. Most members check
 * the disposed flag, copy string arguments into unmanaged ANSI buffers, make one P/Invoke call and
 * free the buffers. A false return from the call, or an ErrorCode other than NoError, becomes a
 * DatafeedException. Native code calls back through three groups of managed wrappers, for
 * connection control, notifications and per-request messages, which pass data on to the delegates
 * the user registered. Request, Cancel and Disconnect change a tag-keyed subscription table under
 * the native consumer lock, and the message wrapper reads that table under the same lock. The
 * default consumer from GetDefault forwards its callback, request, cancel and disconnect calls to
 * FDF and never deletes its native handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace CyveLia.Datafeed
{
	/// <summary>
	/// Owns at most one native consumer handle. Every instance except the one built by GetDefault
	/// deletes that handle on Dispose or finalization.
	/// </summary>
	public class RTConsumer : IDisposable
	{
		/// <summary>
		/// Native consumer handle, passed as the first argument to every RT_Consumer_* call. Each
		/// constructor throws if it is IntPtr.Zero, so a constructed instance always holds a
		/// nonzero handle.
		/// </summary>
		internal IntPtr mImpl;
		/// <summary>
		/// Set once the native handle has been deleted. Most members then throw
		/// ObjectDisposedException, and the control wrapper drops incoming callbacks.
		/// </summary>
		internal bool disposed;
		/// <summary>
		/// When true, Dispose and the finalizer leave the handle alone, and SetConnectionCtrlCb,
		/// Disconnect, NotifyFunction, SetNotifyFunction, Request and Cancel forward to FDF.
		/// </summary>
		internal bool defaultConsumer; // This is a special consumer reserved for FDF callbacks
		/// <summary>
		/// Lazily filled by GetDefault under defaultConsumerLock, so concurrent first calls share
		/// one wrapper instance.
		/// </summary>
		internal static RTConsumer mDefaultConsumer;
		private static readonly object defaultConsumerLock = new object();
		/// <summary>
		/// Maps each Int32 request tag returned by the native request call to its RTSubscription.
		/// OnMessageWrapper uses it to route messages. It is left null for the default consumer, so
		/// Disconnect clears it through a null-conditional call.
		/// </summary>
		private Hashtable subscriptions;
        /// <summary>
        /// User connection-control delegate. It is swapped and invoked only while the native
        /// consumer lock is held.
        /// </summary>
        private ControlMessageDelegate controlCb;
        /// <summary>
        /// User delegates behind the notify and thread create/destroy wrappers. They are set
        /// through NotifyFunction or SetNotifyFunction and are read without taking the consumer
        /// lock.
        /// </summary>
        private NotifyDelegate mNotifyDelegate;
		private NotifyDelegate mThreadCreateNotifyDelegate;
		private NotifyDelegate mThreadDestroyNotifyDelegate;
		/// <summary>
		/// Process-wide counters, shared by every consumer. Both counters rise by one for each
		/// message the control and message wrappers pass on. A message dropped for an unknown tag
		/// is not counted.
		/// </summary>
		public static volatile uint s_totalGotMsgs = 0;
		public static volatile uint s_totalHandledMsgs = 0;
		/// <summary>
		/// Scoped native lock. The constructor takes RT_Consumer_lock and Dispose releases it, so a
		/// using block holds the lock for exactly its body, even when the body throws. The bool
		/// result and the error code of both calls are discarded.
		/// </summary>
		internal class ConsumerLockGuard : IDisposable
		{
			RTConsumer consumer;
			public ConsumerLockGuard (RTConsumer consumer)
			{
				this.consumer = consumer;
				ErrorCode err;
				// The consumer's mImpl must still be valid here, so the guard is only created on a
				// live or currently dispatching consumer.
				RT_Consumer_lock(consumer.mImpl,out err);
			}
			public void Dispose()
			{
				ErrorCode err;
				RT_Consumer_unlock(consumer.mImpl,out err);
			}
		}
#region CallbackImplementation
		// Typedefs needed by callback wrapper
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void ControlMessageDelegate_C (bool is_connected, IntPtr msg, IntPtr closure);
        /// <summary>
        /// Cdecl signatures that native code uses to call the managed wrappers. Every closure
        /// argument is passed as IntPtr.Zero, so routing depends on the wrapper instance and the
        /// tag rather than the closure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void NotifyDelegate_C (IntPtr closure);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnMessageDelegate_C (Int32 subscriptionId, IntPtr msg, IntPtr rec, IntPtr closure);

        // Wrapper callbacks
        private ControlMessageDelegate_C controlCbWrapper;
		
        /// <summary>
        /// Target of the native connection-control callback that SetupCallbacks registers. It wraps
        /// the raw message pointer in an RTMessage and calls the user delegate inside the consumer
        /// lock. Holding the lock there keeps SetConnectionCtrlCb from swapping the delegate
        /// halfway through a call.
        /// </summary>
        private void ControlMessageWrapper (bool is_connected, IntPtr msg, IntPtr closure)
        {
			// Ignores callbacks that arrive after this instance has deleted its native handle.
			if(disposed)
				return;
			s_totalGotMsgs++;
			s_totalHandledMsgs++;
            RTMessage message = new RTMessage (msg);
			using (new ConsumerLockGuard (this))
			{
	            //call users cb 
	            controlCb?.Invoke (is_connected, message);
			}
        }
        
        /// <summary>
        /// Delegate fields like this one keep each wrapper alive for the lifetime of the
        /// registration made in SetupCallbacks.
        /// </summary>
        private NotifyDelegate_C notifyCb;
        /// <summary>
        /// Passes the native notify signal on to the user delegate. Unlike ControlMessageWrapper,
        /// it takes no consumer lock and does not check disposed.
        /// </summary>
        private void NotifyWrapper (IntPtr closure)
        {
            mNotifyDelegate?.Invoke();
        }
        
		private NotifyDelegate_C threadCreateCb;
		/// <summary>
		/// Invoked by native code when it creates a thread. It forwards only when SetNotifyFunction
		/// has stored a thread-create delegate.
		/// </summary>
		private void ThreadCreateNotifyWrapper (IntPtr closure)
        {
            mThreadCreateNotifyDelegate?.Invoke();
        }
        
		private NotifyDelegate_C threadDestroyCb;
		/// <summary>
		/// Invoked by native code when it destroys a thread. A null delegate makes this a no-op.
		/// </summary>
		private void ThreadDestroyNotifyWrapper (IntPtr closure)
        {
            mThreadDestroyNotifyDelegate?.Invoke();
        }
#endregion

#region PInvokes
	    //Consumer
	    [ DllImport ("fdsrtc_vc143_win64d") ]
	    private static extern IntPtr RT_Consumer_default_new ();
	
	    /// <summary>
	    /// Every entry point is bound to one native library by its exported name. A function that
	    /// returns a bool is marshaled as a single byte (I1), and false means the wrapper layer
	    /// failed before any ErrorCode was produced.
	    /// </summary>
	    [ DllImport ("fdsrtc_vc143_win64d") ]
	    private static extern IntPtr RT_Consumer_new (IntPtr config_path);
	   
	    [ DllImport ("fdsrtc_vc143_win64d") ]
	    private static extern IntPtr RT_Consumer_get_default ();
	
	    [ DllImport ("fdsrtc_vc143_win64d") ]
	    private static extern void RT_Consumer_delete (IntPtr c);
	
	    // Connection
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
	    private static extern bool RT_Consumer_set_connection_ctrl_cb (IntPtr c, IntPtr cb, IntPtr closure, out IntPtr old_closure);
	    
	    /// <summary>
	    /// Returns a length and a pointer rather than a terminated string. ConnInfo reads exactly
	    /// dest_sz bytes from the pointer.
	    /// </summary>
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
	    private static extern bool RT_Consumer_get_connection_info (IntPtr c, out ulong dest_sz, out IntPtr value);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
	    private static extern bool RT_Consumer_set_connection_info_str (IntPtr c, IntPtr connection_string, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_connection_info_oauth (IntPtr c, IntPtr host_port, IntPtr access_token, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_connection_info_password (IntPtr c, IntPtr host_port, IntPtr user,  IntPtr password, out ErrorCode err);
	    
	    /// <summary>
	    /// Takes six string pointers plus two flags in a fixed order, and the all-arguments
	    /// SetConnInfo overload must pass them in that order.
	    /// </summary>
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_connection_info_all_args (IntPtr c, IntPtr host_str, IntPtr user, IntPtr deviceId, IntPtr key, IntPtr counter, IntPtr path, bool force_input, bool machine_account, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_otp_app_id (IntPtr c, IntPtr app_id, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_otp_device_id (IntPtr c, IntPtr device_id, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_request_passcode (IntPtr c, IntPtr user, IntPtr serial, out ErrorCode err);
	    
	    /// <summary>
	    /// Writes into a KeyCounter handle that the caller has already allocated, rather than
	    /// returning a new one.
	    /// </summary>
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_get_key_and_counter (IntPtr c, IntPtr user, IntPtr serial, IntPtr passcode, IntPtr key_counter_out, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_connect (IntPtr c, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_connect_async (IntPtr c, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_connect_version (IntPtr c, bool async_connect, IntPtr version, IntPtr platform, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_workstation_connect (IntPtr c, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_workstation_connect_async (IntPtr c, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_workstation_connect_username (IntPtr c, IntPtr user, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_workstation_connect_async_username (IntPtr c, IntPtr user, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_disconnect (IntPtr c, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_disconnect_keep_registration (IntPtr c, out ErrorCode err);
	    
	    /// <summary>
	    /// Reports connection state through the out parameter. The bool result only says whether
	    /// the query itself succeeded.
	    /// </summary>
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_is_connected (IntPtr c, out bool connected);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_get_connected_host (IntPtr c, out IntPtr host);
	    
	    // Notification
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_notify_function (IntPtr c, IntPtr notify_fxn, IntPtr closure, out IntPtr old_fxn);
	    
	    /// <summary>
	    /// Registers the notify function and both thread functions in one call, sharing a single
	    /// closure value.
	    /// </summary>
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_notify_functions (IntPtr c, IntPtr notify_fxn, IntPtr closure, IntPtr thread_create_fxn, IntPtr thread_destroy_fxn, out IntPtr old_closure, out IntPtr old_fxn);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_get_notify_socket (IntPtr c, IntPtr notify_socket, out ErrorCode err);
	    
		// Mswin
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_create_mswin_dispatch_window (IntPtr c, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_destroy_mswin_dispatch_window (IntPtr c, out ErrorCode err);
	    
	    // Dispatching
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_dispatch (IntPtr c, out ErrorCode err);
	    
	    /// <summary>
	    /// The timeout is a signed int in milliseconds and is passed through unchanged.
	    /// </summary>
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_dispatch_with_timeout (IntPtr c, int max_wait_time_ms, out ErrorCode err);
	    
		// Request
        [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_request (IntPtr c, IntPtr req, IntPtr msg_cb, IntPtr closure, out Int32 tag, out ErrorCode err);
	    
	    /// <summary>
	    /// Takes a request tag, the same Int32 that RT_Consumer_request produces and that the
	    /// subscriptions table is keyed by.
	    /// </summary>
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_update_cb (IntPtr c, Int32 tag, IntPtr msg_cb, IntPtr closure, out IntPtr old_closure, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_cancel (IntPtr c, Int32 tag, out ErrorCode err);
	    
	    // Lock
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_lock (IntPtr c, out ErrorCode err);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_unlock (IntPtr c, out ErrorCode err);
	    
	    // Get data
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_get_record (IntPtr c, Int32 tag, IntPtr rec_out, out ErrorCode err);
	    
	    /// <summary>
	    /// Fills a caller-supplied message handle and reports how many entries it holds. Services
	    /// reads that many entries by index.
	    /// </summary>
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_get_services (IntPtr c, IntPtr msg, out ulong size);
	    
	    // Diagnostics
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_message_queue_size (IntPtr c, out ulong size);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_avg_msg_age_in_queue (IntPtr c, out double age);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_msg_count (IntPtr c, out ulong size);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_get_cb_warn_time_threshold (IntPtr c, out ulong threshold);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_cb_warn_time_threshold (IntPtr c, ulong size);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_avg_cb_time (IntPtr c, out double time);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_cb_count (IntPtr c, out ulong size);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_get_bytes_read_count (IntPtr c, out ulong size);
	    
		// Misc Config
        [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_get_send_unchanged_fields (IntPtr c, out bool enabled);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_send_unchanged_fields (IntPtr c, bool enable);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_http_proxy (IntPtr c, IntPtr proxy_host, out bool was_set);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_http_proxy_with_password (IntPtr c, IntPtr proxy_host, IntPtr proxy_user, IntPtr proxy_password, out bool was_set);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_high_water_mark (IntPtr c, uint high_water_mark);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_get_high_water_mark (IntPtr c, out uint high_water_mark);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_clear_queue (IntPtr c);
	    
	    // Experiemental
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_enable_Level2Feature (IntPtr c, out bool success);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_disable_Level2Feature (IntPtr c, out bool success);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_is_Level2Feature_enabled (IntPtr c, out bool is_active);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_enable_OptGreeksFeature (IntPtr c, out bool success);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_disable_OptGreeksFeature (IntPtr c, out bool success);
	    
	    [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_is_OptGreeksFeature_enabled (IntPtr c, out bool is_active);
	    
		// Internal
        [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_get_next_tag (IntPtr c, Int32 tag_after, IntPtr ignore, out Int32 next);
        
        /// <summary>
        /// Tells the native side which managed wrapper version is in use. Each constructor calls it
        /// through SetWrapperLabel.
        /// </summary>
        [ DllImport ("fdsrtc_vc143_win64d") ]
        [ return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Consumer_set_fdsrt_wrapper_label (IntPtr c, IntPtr wrapper_label);
#endregion
		/// <summary>
		/// Creates a native consumer with built-in settings. The order matters: the handle must
		/// exist and the table must be empty before SetupCallbacks points native code at wrappers
		/// that read both, and only then is the label set.
		/// </summary>
		public RTConsumer()
		{
			// IntPtr.Zero from the native constructor is the only failure signal, and it is turned
			// into an exception before any field that uses the handle is set.
			mImpl = RT_Consumer_default_new();
			if(mImpl == IntPtr.Zero)
			{
				// Null pointer indicates failed construction
				throw new DatafeedException(ErrorCode.Unknown,"RTConsumer","Failed to create new noarg RTConsumer");
			}
			disposed = false;
			defaultConsumer = false;
			subscriptions = new Hashtable ();
			SetupCallbacks ();
			SetWrapperLabel();
		}
		
        /// <summary>
        /// Creates a native consumer from a configuration path. A null path is sent as an empty
        /// string, and the native result is checked the same way as in the parameterless
        /// constructor.
        /// </summary>
        public RTConsumer (string configPath)
		{
			// Null becomes "", so the native side never receives a null pointer here.
			IntPtr ptr = Marshal.StringToHGlobalAnsi (configPath ?? "");
			mImpl = RT_Consumer_new (ptr);
			if(mImpl == IntPtr.Zero)
			{
				// Null pointer indicates failed construction
				throw new DatafeedException(ErrorCode.Unknown,"RTConsumer",$"Failed to create new RTConsumer. Args: \"{configPath}\"");
			}
			disposed = false;
			defaultConsumer = false;
			subscriptions = new Hashtable ();
			SetupCallbacks ();
			SetWrapperLabel();
		}
		
		/// <summary>
		/// Wraps the handle the native library reports as its default consumer. It registers no
		/// callbacks and builds no subscription table, because every callback-related member of a
		/// default consumer forwards to FDF instead.
		/// </summary>
		private RTConsumer (IntPtr mImpl)
		{
			this.mImpl = mImpl;
			if(mImpl == IntPtr.Zero)
			{
				// Null pointer indicates failed construction
				throw new DatafeedException(ErrorCode.Unknown,"RTConsumer","Failed to create new default RTConsumer");
			}
			disposed = false;
			defaultConsumer = true;
			SetWrapperLabel();
		}
		/// <summary>
		/// Copies RTVersion.EDFVersionLabel into an unmanaged buffer for the native call and frees
		/// it in finally, so the buffer is released even when the call fails and the exception is
		/// thrown.
		/// </summary>
		internal void SetWrapperLabel()
		{
			IntPtr pLabel = Marshal.StringToHGlobalAnsi(RTVersion.EDFVersionLabel);
			try
			{
				if (!RT_Consumer_set_fdsrt_wrapper_label(mImpl,pLabel))
					throw new DatafeedException(ErrorCode.Unknown, "SetWrapperLabel","Wrapper exception while setting wrapper label");
			} 
			finally 
			{
				Marshal.FreeHGlobal (pLabel);
			}
		}
		
		/// <summary>
		/// Lazily builds the single managed wrapper for the native default consumer. The lock makes
		/// a race between two first callers produce one instance, and later calls return that
		/// cached instance.
		/// </summary>
		public static RTConsumer GetDefault()
		{
			lock(RTConsumer.defaultConsumerLock)
			{
				if (mDefaultConsumer == null) {
					// The private constructor throws if the native default handle is zero. In that
					// case mDefaultConsumer stays null and the next call tries again.
					mDefaultConsumer = new RTConsumer (RT_Consumer_get_default ());
				}
				return mDefaultConsumer;
			}
		}


		#region Dispose implementation

		/// <summary>
		/// SuppressFinalize runs after the native handle is released, so the finalizer cannot
		/// delete the same handle a second time.
		/// </summary>
		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}
		
		/// <summary>
		/// Deletes the native handle at most once, and only for instances that own it. The
		/// disposing flag is not used, so a call from the finalizer and a call from Dispose do the
		/// same work.
		/// </summary>
		private void Dispose (bool disposing)
		{
			// Default consumer is deleted by CleanupFDF
			if (!disposed && !defaultConsumer)
			{
			// The handle is only zero if a constructor threw, and then there is nothing to delete.
			// Disposed is set either way.
			if(mImpl != IntPtr.Zero)
				RT_Consumer_delete (mImpl);
			disposed = true;
			}
		}
		
		/// <summary>
		/// The same guard as in Dispose(bool), repeated so that the default consumer and already
		/// disposed instances skip the call entirely.
		/// </summary>
		~RTConsumer()
		{
			// Default consumer is deleted by CleanupFDF
			if (!disposed && !defaultConsumer)
			{
				Dispose (false);
			}
		}


		#endregion // Dispose implementation

        /// <summary>
        /// Installs a new connection-control delegate and returns the one it replaces, or null if
        /// none was set. For the default consumer the swap happens inside FDF instead.
        /// </summary>
        public ControlMessageDelegate SetConnectionCtrlCb (ControlMessageDelegate cb)
        {
			if (defaultConsumer)
				return FDF.SetConnectionCtrlCb(cb);
			if (disposed)
				throw new ObjectDisposedException("RTConsumer");
			// The lock is held because ControlMessageWrapper reads controlCb under the same lock
			// on the native callback thread.
			using (new ConsumerLockGuard (this))
			{
            ControlMessageDelegate old = controlCb;
            controlCb = cb;
            return old;
			}
        }

		/// <summary>
		/// The connection-info string as the native consumer holds it. The getter returns "" when
		/// the native length is zero or its pointer is null. The setter sends a null value as ""
		/// and leaves the secret out of any error text.
		/// </summary>
		public string ConnInfo
		{
			get {
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				ulong sz;
				IntPtr value;
				if(!RT_Consumer_get_connection_info(mImpl, out sz, out value))
					throw new DatafeedException(ErrorCode.Unknown,"ConnInfo.get","Wrapper exception");
				// sz is unsigned, so this test is really sz == 0. The text is read with an
				// explicit length, and the cast to int assumes the length fits in Int32.
				if (sz <= 0 || value == IntPtr.Zero)
				{
					return "";
				}
				return Marshal.PtrToStringAnsi (value, (int)sz);
			}
			set 
			{
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				// The buffer is freed in finally, after both the wrapper check and the ErrorCode
				// check, so either exception still releases it.
				IntPtr ptr = Marshal.StringToHGlobalAnsi (value ?? "");
				try 
				{
					ErrorCode err;
					if(!RT_Consumer_set_connection_info_str (mImpl, ptr, out err))
						throw new DatafeedException(ErrorCode.Unknown,"SetConnInfo","Wrapper exception for SetConnInfo: value: [excluded]");
					if(err != ErrorCode.NoError)
						throw new DatafeedException(err,"ConnInfo.set","Failed to set conn info: [excluded]");
				} finally 
				{
					Marshal.FreeHGlobal (ptr);
				}
			}
		}
		/// <summary>
		/// Sets connection info from a host:port string and an access token. Both strings are
		/// copied to unmanaged memory and freed in finally, and the token is replaced by a
		/// placeholder in every error message.
		/// </summary>
		public void SetConnInfo (string hostPort, string accessToken)
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			IntPtr ptr1 = Marshal.StringToHGlobalAnsi (hostPort ?? "");
			IntPtr ptr2 = Marshal.StringToHGlobalAnsi (accessToken ?? "");
			try 
			{
				ErrorCode err;
				if(!RT_Consumer_set_connection_info_oauth (mImpl, ptr1, ptr2, out err))
					throw new DatafeedException(ErrorCode.Unknown,"SetConnInfo","Wrapper exception for SetConnInfo: hostPort: " + hostPort + " accessToken: [excluded]");
				if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"SetConnInfo","Failed to set conn info: hostPort: " + hostPort + " accessToken [excluded]");
			} finally 
			{
				Marshal.FreeHGlobal (ptr1);
				Marshal.FreeHGlobal (ptr2);
			}
		}
		
        /// <summary>
        /// Sets connection info from host:port, user serial and password. Null arguments become
        /// empty strings, and the password never appears in exception text.
        /// </summary>
        public void SetConnInfo (string hostPort, string userSerial, string password)
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			IntPtr ptr1 = Marshal.StringToHGlobalAnsi (hostPort ?? "");
			IntPtr ptr2 = Marshal.StringToHGlobalAnsi (userSerial ?? "");
			IntPtr ptr3 = Marshal.StringToHGlobalAnsi (password ?? "");
			try 
			{
				ErrorCode err;
				if(!RT_Consumer_set_connection_info_password (mImpl, ptr1, ptr2, ptr3, out err))
					throw new DatafeedException(ErrorCode.Unknown,"SetConnInfo","Wrapper exception for SetConnInfo: hostPort: " + hostPort + " userSerial: " + userSerial + " password: [excluded]");
				if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"SetConnInfo","Failed to set conn info: hostPort: " + hostPort + " userSerial: " + userSerial);
			} finally 
			{
				Marshal.FreeHGlobal (ptr1);
				Marshal.FreeHGlobal (ptr2);
				Marshal.FreeHGlobal (ptr3);
			}
		}
		
        /// <summary>
        /// Sets every connection field at once. All six strings are marshaled, passed in the native
        /// parameter order and freed in finally. The key and the counter are kept out of error
        /// messages.
        /// </summary>
        public void SetConnInfo (string hostPort, string userSerial, string deviceId, string key, string counter, string path, bool forceInput = false, bool machineAccount = true)
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			IntPtr ptr1 = Marshal.StringToHGlobalAnsi (hostPort ?? "");
			IntPtr ptr2 = Marshal.StringToHGlobalAnsi (userSerial ?? "");
			IntPtr ptr3 = Marshal.StringToHGlobalAnsi (deviceId ?? "");
			IntPtr ptr4 = Marshal.StringToHGlobalAnsi (key ?? "");
			IntPtr ptr5 = Marshal.StringToHGlobalAnsi (counter ?? "");
			IntPtr ptr6 = Marshal.StringToHGlobalAnsi (path ?? "");
			try 
			{
				ErrorCode err;
				if(!RT_Consumer_set_connection_info_all_args (mImpl, ptr1, ptr2, ptr3, ptr4, ptr5, ptr6, forceInput, machineAccount, out err))
					throw new DatafeedException(ErrorCode.Unknown,"SetConnInfo","Wrapper exception for SetConnInfo: hostPort: " + hostPort + " userSerial: " + userSerial + " deviceId: " + deviceId + " " + $"key: [excluded] counter: [excluded] path: {path} forceInput: {forceInput} machineAccount: {machineAccount}");
				if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"SetConnInfo","Failed to set conn info: hostPort: hostPort: " + hostPort + " userSerial: " + userSerial + " deviceId: " + deviceId + " " + $"key: [excluded] counter: [excluded] path: {path} forceInput: {forceInput} machineAccount: {machineAccount}");
			} finally 
			{
				Marshal.FreeHGlobal (ptr1);
				Marshal.FreeHGlobal (ptr2);
				Marshal.FreeHGlobal (ptr3);
				Marshal.FreeHGlobal (ptr4);
				Marshal.FreeHGlobal (ptr5);
				Marshal.FreeHGlobal (ptr6);
			}
		}
		
		/// <summary>
		/// Builds the same string with no port. The -1 tells the four-argument overload to skip the
		/// port suffix, so MakeConnInfo("u","p","h:1") returns "u:p@h:1".
		/// </summary>
		public static string MakeConnInfo (string userName, string pwd, string hostPort)
		{
			return MakeConnInfo(userName,pwd,hostPort,-1);
		}
		
		public static string MakeConnInfo (string userName, string pwd, string host, int port)
		{
			if(string.IsNullOrEmpty(userName))
				return "";
			StringBuilder sb = new StringBuilder (userName);
			if (!string.IsNullOrEmpty(pwd))
			{
				sb.Append (":" + pwd);
			}
			if (!string.IsNullOrEmpty(host))
			{
				sb.Append ("@" + host);
			}
			// Any negative port is left out. Zero and above are appended as decimal.
			if (port > -1)
			{
				sb.Append (String.Format (":{0}", port));
			}
			return sb.ToString ();
		}
		
        /// <summary>
        /// Stores a one-time-password application id on the native consumer. It follows the same
        /// marshal, call and free pattern as the connection setters.
        /// </summary>
        public void SetOtpAppId(string appId)
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			IntPtr ptr1 = Marshal.StringToHGlobalAnsi (appId ?? "");
			try
			{
				ErrorCode err;
				if(!RT_Consumer_set_otp_app_id (mImpl, ptr1, out err))
					throw new DatafeedException(ErrorCode.Unknown,"SetOtpAppId","The wrapper encountered an error, appId: " + appId);
				if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"SetOtpAppId","Failed to set Otp App Id: appId: "+appId);
			} finally
			{
				Marshal.FreeHGlobal(ptr1);
			}
        }
        /// <summary>
        /// Stores a one-time-password device id. A null id is sent as an empty string.
        /// </summary>
        public void SetOtpDeviceId(string deviceId)
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			IntPtr ptr1 = Marshal.StringToHGlobalAnsi (deviceId ?? "");
			try
			{
				ErrorCode err;
				if(!RT_Consumer_set_otp_device_id (mImpl, ptr1, out err))
					throw new DatafeedException(ErrorCode.Unknown,"SetOtpDeviceId","The wrapper encountered an error, deviceId: " + deviceId);
				if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"SetOtpDeviceId","Failed to set Otp Device Id, deviceId: "+deviceId);
			} finally
			{
				Marshal.FreeHGlobal(ptr1);
			}
        }
        /// <summary>
        /// Asks the native consumer to request a passcode for a user and serial. The two buffers
        /// are freed whether or not either exception is thrown.
        /// </summary>
        public void RequestPasscode(string user, string serial)
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			IntPtr ptr1 = Marshal.StringToHGlobalAnsi (user ?? "");
			IntPtr ptr2 = Marshal.StringToHGlobalAnsi (serial ?? "");
			try
			{
				ErrorCode err;
				if(!RT_Consumer_request_passcode (mImpl, ptr1, ptr2, out err))
					throw new DatafeedException(ErrorCode.Unknown,"RequestPasscode","The wrapper encountered an error, user: " + user + " serial: " + serial);
				if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"RequestPasscode","Failed to request passcode, user: " + user + " serial: " + serial);
			} finally
			{
				Marshal.FreeHGlobal(ptr1);
				Marshal.FreeHGlobal(ptr2);
			}

        }
		
        /// <summary>
        /// Allocates an empty KeyCounter, lets the native call fill its handle, and returns it when
        /// the ErrorCode is NoError. The ErrorCode is checked after the finally block, so all three
        /// buffers are already freed when that exception is thrown.
        /// </summary>
        public KeyCounter GetKeyAndCounter(string user, string serial, string passcode)
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			IntPtr ptr1 = Marshal.StringToHGlobalAnsi (user ?? "");
			IntPtr ptr2 = Marshal.StringToHGlobalAnsi (serial ?? "");
			IntPtr ptr3 = Marshal.StringToHGlobalAnsi (passcode ?? "");
			ErrorCode err;
			KeyCounter key = new KeyCounter();
			try
			{
				// key.mImpl is the output target. The managed KeyCounter is created before the
				// call so that its native handle exists when native code writes to it.
				if(!RT_Consumer_get_key_and_counter (mImpl, ptr1, ptr2, ptr3, key.mImpl, out err))
					throw new DatafeedException(ErrorCode.Unknown,"GetKeyAndCounter","The wrapper encountered an error, user: " + user + " serial: " + serial  + " passcode: [excluded]");
			} finally
			{
				Marshal.FreeHGlobal(ptr1);
				Marshal.FreeHGlobal(ptr2);
				Marshal.FreeHGlobal(ptr3);
			}
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"GetKeyAndCounter",$"Failed to get KeyCounter, user: {user} serial: {serial} passcode: [excluded]");
			return key;
        }

        /// <summary>
        /// Prints version information first, then makes a blocking connect call with the connection
        /// info set earlier. It throws on wrapper failure or on any ErrorCode other than NoError.
        /// </summary>
        public void Connect()
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			RTVersion.PrintVersion();
			ErrorCode err;
			if(!RT_Consumer_connect (mImpl, out err))
					throw new DatafeedException(ErrorCode.Unknown,"Connect","The wrapper encountered an error");
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"Connect","Failed to connect");
        }
        /// <summary>
        /// Starts a connection without waiting for it to finish. It prints version information and
        /// reports only errors raised while starting.
        /// </summary>
        public void ConnectAsync()
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			RTVersion.PrintVersion();
			ErrorCode err;
			if(!RT_Consumer_connect_async (mImpl, out err))
					throw new DatafeedException(ErrorCode.Unknown,"ConnectAsync","The wrapper encountered an error");
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"ConnectAsycn","Failed to start async connection");
        }
        /// <summary>
        /// A single entry point for both the blocking and the async connect. The caller supplies
        /// version and platform strings, and null strings become "".
        /// </summary>
        public void Connect(bool async, string version, string platform)
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			RTVersion.PrintVersion();
			IntPtr ptr1 = Marshal.StringToHGlobalAnsi (version ?? "");
			IntPtr ptr2 = Marshal.StringToHGlobalAnsi (platform ?? "");
			ErrorCode err;
			try
			{
				if(!RT_Consumer_connect_version (mImpl, async, ptr1, ptr2, out err))
					throw new DatafeedException(ErrorCode.Unknown,"Connect",$"The wrapper encountered an error, async: {async} version: {version} platform: {platform}");
			} finally
			{
				Marshal.FreeHGlobal(ptr1);
				Marshal.FreeHGlobal(ptr2);
			}
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"Connect",$"Failed to connect, async: {async} version: {version} platform: {platform}");
        }
        /// <summary>
        /// Connects through the workstation path using the current user. Unlike the Connect
        /// overloads, it does not print version information first.
        /// </summary>
        public void ConnectToWorkstation()
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			ErrorCode err;
			if(!RT_Consumer_workstation_connect(mImpl, out err))
					throw new DatafeedException(ErrorCode.Unknown,"ConnectToWorkstation","The wrapper encountered an error");
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"ConnectToWorkstation","Failed to connect to workstation");
        }
        /// <summary>
        /// Workstation connect for a named user. The ErrorCode is checked only after the user
        /// buffer has been freed.
        /// </summary>
        public void ConnectToWorkstation(string user)
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			IntPtr ptr1 = Marshal.StringToHGlobalAnsi (user ?? "");
			ErrorCode err;
			try
			{
				if(!RT_Consumer_workstation_connect_username(mImpl, ptr1, out err))
					throw new DatafeedException(ErrorCode.Unknown,"ConnectToWorkstation","The wrapper encountered an error, user: " + user);
			} finally
			{
				Marshal.FreeHGlobal(ptr1);
			}
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"ConnectToWorkstation","Failed to connect to workstation, user: " + user);
        }
        /// <summary>
        /// Starts a workstation connection without blocking. Wrapper failure and a bad ErrorCode
        /// raise different exceptions.
        /// </summary>
        public void ConnectToWorkstationAsync()
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			ErrorCode err;
			if(!RT_Consumer_workstation_connect_async(mImpl, out err))
					throw new DatafeedException(ErrorCode.Unknown,"ConnectToWorkstationAsync","The wrapper encountered an error");
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"ConnectToWorkstationAsync","Failed to start async connection to workstation");
        }
        /// <summary>
        /// Async workstation connect for a named user. Null is marshaled as an empty string.
        /// </summary>
        public void ConnectToWorkstationAsync(string user)
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			IntPtr ptr1 = Marshal.StringToHGlobalAnsi (user ?? "");
			ErrorCode err;
			try
			{
				if(!RT_Consumer_workstation_connect_async_username(mImpl, ptr1, out err))
					throw new DatafeedException(ErrorCode.Unknown,"ConnectToWorkstationAsync","The wrapper encountered an error, user: " + user);
			} finally
			{
				Marshal.FreeHGlobal(ptr1);
			}
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"ConnectToWorkstationAsync","Failed to connect to workstation, user: " + user);
        }
		
        /// <summary>
        /// Disconnects and returns the native ErrorCode instead of throwing on it. Only a wrapper
        /// failure throws. The subscription table is cleared only on NoError, so after a failed
        /// disconnect the existing tags still route messages.
        /// </summary>
        public ErrorCode Disconnect()
        {
			if (defaultConsumer)
				return FDF.Disconnect();
			if (disposed)
				throw new ObjectDisposedException("RTConsumer");
			ErrorCode err;
			
			if(!RT_Consumer_disconnect (mImpl, out err))
				throw new DatafeedException(ErrorCode.Unknown,"Disconnect","The wrapper encountered an error");
			if(err == ErrorCode.NoError)
			{
				// Taken under the lock so that OnMessageWrapper never sees the table while it is
				// being emptied. Messages that arrive later for the old tags are logged and
				// dropped.
				using (new ConsumerLockGuard (this))
				{
					subscriptions?.Clear ();
				}
			}
			return err;
        }
        /// <summary>
        /// When keepRegistrations is false this is the same as Disconnect(). When it is true, the
        /// native keep-registration call runs and the managed subscription table is left intact, so
        /// tags stay routable after reconnecting.
        /// </summary>
        public ErrorCode Disconnect(bool keepRegistrations)
        {
			if(!keepRegistrations)
				return Disconnect();
			if (defaultConsumer)
				return FDF.Disconnect(keepRegistrations);
			if (disposed)
				throw new ObjectDisposedException("RTConsumer");
			ErrorCode err;
			if(!RT_Consumer_disconnect_keep_registration (mImpl, out err))
				throw new DatafeedException(ErrorCode.Unknown,"Disconnect",$"The wrapper encountered an error, keepRegistrations: {keepRegistrations}");
			if(!keepRegistrations && err == ErrorCode.NoError)
			{
				using (new ConsumerLockGuard (this))
				{
					subscriptions?.Clear ();
				}
			}
			return err;
        }

		/// <summary>
		/// Reads the native connection flag. It throws only if the query itself fails, and
		/// otherwise returns the reported state as is.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				bool retVal;
				if(!RT_Consumer_is_connected(mImpl, out retVal))
					throw new DatafeedException(ErrorCode.Unknown,"IsConnected.Get","The wrapper encountered an error");
				// No errors, but we must have a success in order to return the value
				return retVal;
			}
		}

		/// <summary>
		/// Host of the current connection. A null native pointer gives "", and otherwise the string
		/// is read up to its terminator.
		/// </summary>
		public string ConnectedHost
		{
			get
			{
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				IntPtr retVal;
				if(!RT_Consumer_get_connected_host(mImpl, out retVal))
					throw new DatafeedException(ErrorCode.Unknown,"ConnectedToHost.get","The wrapper encountered an error");
				if(retVal == IntPtr.Zero)
				{
					return "";
				}
				return Marshal.PtrToStringAnsi(retVal);
			}
		}

		///  <remarks><b>This callback has potential deadlocking issues if consumer methods are called in the callback</b></remarks>
		[Obsolete("This callback has potential deadlocking issues if consumer methods are called in the callback")]
		public NotifyDelegate NotifyFunction
		{
			// The default consumer reads and writes the notify delegate held by FDF, and other
			// instances use mNotifyDelegate.
			get
			{
				if (defaultConsumer)
					return FDF.NotifyFunction;
				if (disposed)
					throw new ObjectDisposedException("RTConsumer");
				return mNotifyDelegate;
			}
			// Only the managed delegate changes here. The native side keeps calling NotifyWrapper,
			// which reads this field each time.
			set
			{
				if (defaultConsumer)
				{
					FDF.NotifyFunction = value;
					return;
				}
				if (disposed)
					throw new ObjectDisposedException("RTConsumer");
				mNotifyDelegate = value;
			}
		}

		/// <remarks><b>These callbacks have potential deadlocking issues if consumer methods are called from the callbacks</b></remarks>
		[Obsolete("These callbacks have potential deadlocking issues if consumer methods are called from the callbacks")]
		public NotifyDelegate SetNotifyFunction(NotifyDelegate notifyFunction, NotifyDelegate threadCreateFunction, NotifyDelegate threadDestroyFunction)
		{
			// Replaces all three notification delegates together and returns the previous notify
			// delegate, or null if none was set. The thread delegates are overwritten too, so
			// passing null for them turns those notifications off at the managed level.
			if (defaultConsumer)
				return FDF.SetNotifyFunction(notifyFunction,threadCreateFunction,threadDestroyFunction);
			if (disposed)
				throw new ObjectDisposedException("RTConsumer");
			NotifyDelegate old = mNotifyDelegate;
			mNotifyDelegate = notifyFunction;
			mThreadCreateNotifyDelegate = threadCreateFunction;
			mThreadDestroyNotifyDelegate = threadDestroyFunction;
			return old;
		}
        /// <summary>
        /// Registers the connection-control wrapper and the three notification wrappers with the
        /// native consumer. Each delegate is stored in a field before its function pointer is
        /// taken, so it outlives the registration. The result combines both native calls with
        /// &amp;=, and the constructors ignore it.
        /// </summary>
        private bool SetupCallbacks ()
        {
            controlCbWrapper = new ControlMessageDelegate_C(ControlMessageWrapper);
            IntPtr dConnCb = Marshal.GetFunctionPointerForDelegate(controlCbWrapper);
            // The old closure is returned through oldFxn and ignored.
            bool ret = RT_Consumer_set_connection_ctrl_cb (mImpl, dConnCb, IntPtr.Zero, out IntPtr oldFxn);

			notifyCb = new NotifyDelegate_C(NotifyWrapper);
			IntPtr dNotifyCb = Marshal.GetFunctionPointerForDelegate(notifyCb);

			threadCreateCb = new NotifyDelegate_C(ThreadCreateNotifyWrapper);
			IntPtr dThreadCreateCb  = Marshal.GetFunctionPointerForDelegate(threadCreateCb);

			threadDestroyCb = new NotifyDelegate_C(ThreadDestroyNotifyWrapper);
			IntPtr dThreadDestroyCb = Marshal.GetFunctionPointerForDelegate(threadDestroyCb);

			// The notify, thread-create and thread-destroy pointers are sent in one call with a
			// zero closure. All three wrappers ignore the closure, because they are instance
			// methods bound to this consumer.
			ret &= RT_Consumer_set_notify_functions (mImpl, dNotifyCb, IntPtr.Zero, dThreadCreateCb, dThreadDestroyCb, out IntPtr oldClosure, out IntPtr oldFxn2);

            return ret;
        }

		/// <summary>
		/// Asks the native consumer to create its Windows dispatch window. Wrapper failure and a
		/// bad ErrorCode raise separate exceptions.
		/// </summary>
		public void CreateMswinDispatchWindow()
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			ErrorCode err;
			if(!RT_Consumer_create_mswin_dispatch_window(mImpl, out err))
					throw new DatafeedException(ErrorCode.Unknown,"CreateMswinDispatchWindow","The wrapper encountered an error");
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"CreateMswinDispatchWindow","Failed to create mswin dispatch window");
		}
		/// <summary>
		/// Asks the native side to tear down the Windows dispatch window it created earlier. It is
		/// reported the same way as the create call.
		/// </summary>
		public void DestroyMswinDispatchWindow()
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			ErrorCode err;
			if(!RT_Consumer_destroy_mswin_dispatch_window(mImpl, out err))
					throw new DatafeedException(ErrorCode.Unknown,"DestroyMswinDispatchWindow","The wrapper encountered an error");
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"DestroyMswinDispatchWindow","Failed to destroy mswin dispatch window");
		}
		/// <summary>
		/// Runs one native dispatch call on the calling thread. Any callback it triggers (control
		/// or message) runs from inside this call and takes the consumer lock there.
		/// </summary>
		public void Dispatch()
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			ErrorCode err;
			if(!RT_Consumer_dispatch(mImpl, out err))
					throw new DatafeedException(ErrorCode.Unknown,"Dispatch","The wrapper encountered an error");
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"Dispatch","Failed to dispatch");
		}
		/// <summary>
		/// Dispatch with a wait limit in milliseconds, passed to the native call unchanged. Any
		/// ErrorCode other than NoError is thrown, so callers must treat the exception as the
		/// timeout signal if the native side reports one.
		/// </summary>
		public void Dispatch(int millisecondsTimeout)
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			ErrorCode err;
			if(!RT_Consumer_dispatch_with_timeout(mImpl, millisecondsTimeout, out err))
					throw new DatafeedException(ErrorCode.Unknown,"Dispatch",$"The wrapper encountered an error, millisecondsTimout: {millisecondsTimeout}");
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"Dispatch",$"Failed to dispatch, millisecondsTimeout: {millisecondsTimeout}");
		}
		
		// Request/Callback Stuff
		
		//Callbacks
        private OnMessageDelegate_C onMsg = null;
        /// <summary>
        /// Shared message callback for every request made on this consumer. It looks up the native
        /// tag in the subscription table under the consumer lock and hands the wrapped message and
        /// record to that subscription's MessageHandler. A tag with no entry is logged at debug
        /// level and dropped, and the counters are not touched.
        /// </summary>
        private void OnMessageWrapper (Int32 tag, IntPtr msg, IntPtr rec, IntPtr closure)
        {
			using(new ConsumerLockGuard (this))
			{
				// Because Request adds the entry under this same lock, a message cannot reach this
				// point for a tag whose entry is still being added.
				if (!subscriptions.ContainsKey (tag))
				{
					RTLogger.Log(LogLevel.Debug, $"Message received for tag {tag} which has no associated subscription. Tag count: {subscriptions.Keys.Count}\n");
					return;
				}
				s_totalGotMsgs++;
				s_totalHandledMsgs++;
				RTMessage message = new RTMessage (msg);
				RTRecord record = new RTRecord (rec);
				((RTSubscription)subscriptions [tag]).MessageHandler (message, record); //don't need to dispose here
			}
        }

        /// <summary>
        /// Sends a request to the native consumer and returns the subscription that tracks it. For
        /// NoServ and NoConn the request is queued, logged as a warning and still returned and
        /// stored. Any other error throws, and the subscription is not stored.
        /// </summary>
        public RTSubscription Request (RTRequest req, OnMessageDelegate callback)
        {
            if (defaultConsumer)
                return FDF.Request (req, callback);
            if (disposed)
                throw new ObjectDisposedException("RTConsumer");
            
			if (req == null) {throw new DatafeedException(ErrorCode.Inval,"Request","req cannot be null", new ArgumentNullException("req"));}
			if (req.disposed) {throw new ObjectDisposedException("RTRequest");}
			
			// Created before the native call, so a failed request leaves this object unused and
			// not stored in the table.
			RTSubscription ret = new RTSubscription (req,this, callback);

			using (new ConsumerLockGuard (this))
			{
				// One wrapper delegate serves all requests. It is created at most once, under the
				// lock, so two concurrent first requests do not each create one.
				if (onMsg == null) 
				{
					onMsg = new OnMessageDelegate_C (OnMessageWrapper);
				}
			}
			// The field onMsg keeps the delegate alive, so the same function pointer stays valid
			// for every request registered with it.
			IntPtr dMsgCb = Marshal.GetFunctionPointerForDelegate(onMsg); //will keep our onMsg wrapper
			
			ErrorCode err;
			// The native call runs under the lock, and the subscription is stored under the tag it
			// returns before OnMessageWrapper can route a message for that tag. A request that
			// failed outright is not stored.
			using (new ConsumerLockGuard (this))
			{
				if(!RT_Consumer_request (mImpl, req.mImpl, dMsgCb, IntPtr.Zero, out Int32 retTag, out err))
						throw new DatafeedException(ErrorCode.Unknown,"Request",$"The wrapper encountered an error, req: {req} callback: {callback}");
				ret.Tag = retTag;
				// Table entries exist for NoError, NoServ and NoConn results, which are the three
				// cases where a tag is given back to the caller. Hashtable.Add throws if the tag
				// is already a key.
				if (err == ErrorCode.NoError || err == ErrorCode.NoServ || err == ErrorCode.NoConn)
				{
					subscriptions.Add (retTag, ret);
				}
			}
			// Logging happens after the lock is released, so the logger is never called while the
			// native lock is held.
			if(err == ErrorCode.NoServ)
			{
				RTLogger.Log(LogLevel.Warning,$"Unknown service, request queued, req: {req} callback: {callback}");
			}
			else if (err == ErrorCode.NoConn)
			{
				RTLogger.Log(LogLevel.Warning,$"Not connected, request queued, req: {req} callback: {callback}");
			}
			else if (err != ErrorCode.NoError)
				throw new DatafeedException(err,"Request",$"Failed to make request, req: {req} callback: {callback}");
			return ret;
        }

		/// <summary>
		/// Forwards to the subscription itself. This consumer keeps no other callback state, so
		/// sub.UpdateCallback must handle any native update.
		/// </summary>
		public void UpdateCallback(RTSubscription sub, OnMessageDelegate callback)
		{
			if (sub == null)
			{
				throw new DatafeedException(ErrorCode.Inval, "UpdateCallback", "sub cannot be null", new ArgumentNullException("sub"));
			}
			sub.UpdateCallback(callback);
		}
		
		// Cancel
        public void Cancel(RTSubscription sub)
        {
			// For the default consumer the whole cancel, including validation, is left to FDF.
			if (defaultConsumer)
			{
				FDF.Cancel (sub);
				return;
			}
			if (disposed)
				throw new ObjectDisposedException("RTConsumer");
			
			if (sub == null) {throw new DatafeedException(ErrorCode.Inval,"Cancel","sub cannot be null",new ArgumentNullException("sub"));}
			// A tag only has meaning on the consumer that issued it. Cancelling through another
			// consumer would remove the wrong table entry, or none.
			if(!ReferenceEquals(sub.consumer,this)) { throw new DatafeedException(ErrorCode.Inval,"Cancel","Unable to cancel sub which belongs to a different consumer. Make sure Cancel is being called on the consumer that created the subscription");}
			ErrorCode err;
			if(!RT_Consumer_cancel (mImpl, sub.Tag, out err))
					throw new DatafeedException(ErrorCode.Unknown,"Cancel",$"The wrapper encountered an error, sub: {sub}");
			// On NoError the subscription is marked unsubscribed and its tag removed under the
			// lock, so later messages for that tag are dropped. Any other ErrorCode leaves the
			// table untouched and throws.
			if(err == ErrorCode.NoError)
			{
				// It hasn't been canceled, but we want to clean it up.
				// Also technically we are no longer subscribed to it.
				// This makes it so users don'y have to call both
				// RTConsumer.Cancel() and RTSubscription.Dispose()
				sub.IsSubscribed = false;
				using (new ConsumerLockGuard (this))
				{
					subscriptions.Remove (sub.Tag);
				}
			}
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"Cancel",$"Error while canceling subscription: {sub}");
        }

		// Locking
        public void Lock ()
		{
			// Public counterpart of ConsumerLockGuard. It takes the same native lock, but checks
			// both the bool result and the ErrorCode. Each successful Lock needs a matching
			// Unlock.
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			ErrorCode err;
			if(!RT_Consumer_lock (mImpl, out err))
					throw new DatafeedException(ErrorCode.Unknown,"Lock","The wrapper encountered an error");
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"Lock","Failed to lock");
		}
		
        public void Unlock ()
		{
			// Releases the native lock taken by Lock. It reports failures the same way, so callers
			// must not rely on it in a finally block without handling its exception.
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			ErrorCode err;
			if(!RT_Consumer_unlock (mImpl, out err))
					throw new DatafeedException(ErrorCode.Unknown,"Unlock","The wrapper encountered an error");
			if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"Unlock","Failed to unlock");
		}
		
        /// <summary>
        /// Fetches the current record for a subscription's tag into a new RTRecord. NotFound means
        /// no record has arrived yet for that key and throws its own exception, and any other
        /// ErrorCode throws a general one.
        /// </summary>
        public RTRecord GetRecord (RTSubscription sub)
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			if (sub == null) {throw new DatafeedException(ErrorCode.Inval,"GetRecord","sub cannot be null", new ArgumentNullException("sub"));}
			
			// The managed record must exist first, because the native call writes into rec.mImpl.
			RTRecord rec = new RTRecord ();
			ErrorCode err;
			
			if(!RT_Consumer_get_record (mImpl, sub.Tag, rec.mImpl, out err))
					throw new DatafeedException(ErrorCode.Unknown,"GetRecord",$"The wrapper encountered an error, sub: {sub}");
			 if (err == ErrorCode.NotFound) { 
				rec = new RTRecord ();
				throw new DatafeedException(ErrorCode.NotFound,"GetRecord",$"The Record for {sub.Key} has not arrived. sub: {sub}");
			}
			else if(err != ErrorCode.NoError)
					throw new DatafeedException(err,"GetRecord","Failed to fetch record");

			return rec;
		}

        /// <summary>
        /// Lists the native service names. The native call fills a temporary RTMessage and reports
        /// its entry count, each entry's Value is copied by index, and the message is disposed in
        /// finally whether or not the read succeeds.
        /// </summary>
        public List<string> Services { 
			get 
			{
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				RTMessage msg = new RTMessage();
				try 
				{
					List<string> retVal = new List<string>();
					if(!RT_Consumer_get_services(mImpl, msg.mImpl, out ulong size))
					{
						throw new DatafeedException(ErrorCode.Unknown,"Services.get","The wrapper encountered an error");
					}
					// With a null message handle there is nothing to read, and an empty list is
					// returned even if size is nonzero.
					if (msg.mImpl != IntPtr.Zero)
					{
						for (ulong i = 0; i < size; i++)
						{
							// Narrowed to int for GetByIndex, so this assumes the count fits in
							// Int32.
							retVal.Add(msg.GetByIndex((int)i).Value);
						}
					}
					return retVal;
				} finally 
				{
					msg.Dispose();
				}
			}
		}
		
		// Statistics
        public ulong MessageQueueSize { 
			// Current native message queue length, read fresh on each access. The statistics
			// properties below share this check-call-throw shape and do no caching.
			get {
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_message_queue_size (mImpl, out ulong size))
					throw new DatafeedException(ErrorCode.Unknown,"MessageQueueSize.get","The wrapper encountered an error");
				return size;
			}
		}
		
        /// <summary>
        /// Average age of queued messages as the native consumer computes it, returned unconverted.
        /// </summary>
        public double AverageMessageAge { 
			get {
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_avg_msg_age_in_queue (mImpl, out double age))
					throw new DatafeedException(ErrorCode.Unknown,"AverageMessageAge.get","The wrapper encountered an error");
				return age;
			}
		}
		
        /// <summary>
        /// Backed by the native message count, not by the static s_total counters above.
        /// </summary>
        public ulong MessagesDispatched { 
			get {
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_msg_count (mImpl, out ulong count))
					throw new DatafeedException(ErrorCode.Unknown,"MessagesDispatched.get","The wrapper encountered an error");
				return count;
			}
		}
		
        /// <summary>
        /// Native callback warning threshold, in whatever unit the native side uses. The setter
        /// forwards the value without checking its range.
        /// </summary>
        public ulong CallbackWarnTimeThreshold { 
			get { 
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_get_cb_warn_time_threshold (mImpl, out ulong thresh))
					throw new DatafeedException(ErrorCode.Unknown,"UserHandlerTimeThreshold.get","The wrapper encountered an error");
				return thresh;
			}
			set {
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_set_cb_warn_time_threshold (mImpl, value))
					throw new DatafeedException(ErrorCode.Unknown,"UserHandlerTimeThreshold.set",$"The wrapper encountered an error, value: {value}");
			}
		}
		
        /// <summary>
        /// Average time spent in user handlers, as measured natively.
        /// </summary>
        public double AverageUserHandlerTime { 
			get {
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_avg_cb_time (mImpl, out double time))
					throw new DatafeedException(ErrorCode.Unknown,"AverageUserHandlerTime.get","The wrapper encountered an error");
				return time;
			}
		}
		
        /// <summary>
        /// Native count of user-handler calls.
        /// </summary>
        public ulong UserHandlerCallCount { 
			get {
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_cb_count (mImpl, out ulong count))
					throw new DatafeedException(ErrorCode.Unknown,"UserHandlerCallCount.get","The wrapper encountered an error");
				return count;
			}
		}
		
        /// <summary>
        /// Total bytes the native consumer has read.
        /// </summary>
        public ulong BytesReadCount { 
			get { 
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_get_bytes_read_count (mImpl, out ulong count))
					throw new DatafeedException(ErrorCode.Unknown,"BytesReadCount.get","The wrapper encountered an error");
				return count;
			}
		}
		
		/// <summary>
		/// Native flag for sending unchanged fields. The setter reports only wrapper failure,
		/// because this native call has no ErrorCode.
		/// </summary>
		public bool SendUnchangedFields {
			get {
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_get_send_unchanged_fields (mImpl, out bool enabled))
					throw new DatafeedException(ErrorCode.Unknown,"SendUnchangedFields.get","The wrapper encountered an error");
				return enabled;
			}
			set 
			{
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_set_send_unchanged_fields (mImpl, value))
					throw new DatafeedException(ErrorCode.Unknown,"SendUnchangedField.set",$"The wrapper encountered an error, value: {value}");
			}
		}
		
		/// <summary>
		/// Sets a proxy host and returns the native was_set result. A false return here is not an
		/// exception; only a failed wrapper call throws.
		/// </summary>
		public bool SetHttpProxy(string proxyHost)
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			IntPtr ptr = Marshal.StringToHGlobalAnsi (proxyHost ?? "");
			try 
			{
			if(!RT_Consumer_set_http_proxy (mImpl, ptr, out bool was_set))
					throw new DatafeedException(ErrorCode.Unknown,"SetHttpProxy","The wrapper encountered an error, proxy_host: " + proxyHost);
				return was_set;
			} finally 
			{
				Marshal.FreeHGlobal (ptr);
			}
		}
		
        /// <summary>
        /// Proxy with credentials. The password is marshaled and freed like the other strings, and
        /// it is left out of the error message.
        /// </summary>
        public bool SetHttpProxy (string proxyHost, string proxyUser, string proxyPassword)
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			IntPtr ptr1 = Marshal.StringToHGlobalAnsi (proxyHost ?? "");
			IntPtr ptr2 = Marshal.StringToHGlobalAnsi (proxyUser ?? "");
			IntPtr ptr3 = Marshal.StringToHGlobalAnsi (proxyPassword ?? "");
			try 
			{
				if(!RT_Consumer_set_http_proxy_with_password (mImpl, ptr1, ptr2, ptr3, out bool was_set))
					throw new DatafeedException(ErrorCode.Unknown,"SetHttpProxy","The wrapper encountered an error, proxy_host: " + proxyHost + ", proxy_user: " + proxyUser);
				return was_set;
			} finally 
			{
				Marshal.FreeHGlobal (ptr1);
				Marshal.FreeHGlobal (ptr2);
				Marshal.FreeHGlobal (ptr3);
			}
		}
		
		/// <summary>
		/// Native queue high-water mark as an unsigned count. Setting it passes the value through
		/// unchanged.
		/// </summary>
		public uint HighWaterMark {
			get {
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_get_high_water_mark (mImpl, out uint mark))
					throw new DatafeedException(ErrorCode.Unknown,"HighWaterMark.get","The wrapper encountered an error");
				return mark;
			}
			set {
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_set_high_water_mark (mImpl, value))
					throw new DatafeedException(ErrorCode.Unknown,"HighWaterMark.set",$"The wrapper encountered an error, value: {value}");
			}
		}

        /// <summary>
        /// Clears the native message queue. Only a failed wrapper call is reported.
        /// </summary>
        public void ClearQueue()
        {
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			if(!RT_Consumer_clear_queue (mImpl))
				throw new DatafeedException(ErrorCode.Unknown,"ClearQueue","The wrapper encountered an error");
        }
        
        
		// Experimental
		
		public bool Level2Enabled
		{
			// Queries the native feature flag directly rather than a cached managed value.
			get {
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_is_Level2Feature_enabled (mImpl, out bool isEnabled))
					throw new DatafeedException(ErrorCode.Unknown,"Level2Enabled.get","The wrapper encountered an error");
				return isEnabled;
			}
			// Sends the matching enable or disable call. The native success result those helpers
			// return is discarded, so a refused change is only visible by reading the property
			// again.
			set {
				if (value) {
					this.EnableLevel2Feature ();
				} else {
					this.DisableLevel2Feature ();
				}
			}
		}
		/// <summary>
		/// Returns the native success flag. It throws only when the wrapper call itself fails.
		/// </summary>
		private bool EnableLevel2Feature()
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			if(!RT_Consumer_enable_Level2Feature (mImpl, out bool success))
				throw new DatafeedException(ErrorCode.Unknown,"EnableLevel2Feature","The wrapper encountered an error");
			return success;
		}
		private bool DisableLevel2Feature()
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			if(!RT_Consumer_disable_Level2Feature (mImpl, out bool success))
				throw new DatafeedException(ErrorCode.Unknown,"DisableLevel2Feature","The wrapper encountered an error");
			return success;
		}


		/// <summary>
		/// Same shape as Level2Enabled. The getter asks the native side each time, and the setter
		/// chooses the enable or disable call and ignores its success result.
		/// </summary>
		public bool OptionsGreeksEnabled
		{
			get {
				if(disposed)
					throw new ObjectDisposedException("RTConsumer");
				if(!RT_Consumer_is_OptGreeksFeature_enabled (mImpl, out bool isEnabled))
					throw new DatafeedException(ErrorCode.Unknown,"OptionsGreeksEnabled.get","The wrapper encountered an error");
				return isEnabled;
			}
			set {
				if (value) {
					this.EnableOptionsGreeksFeature ();
				} else {
					this.DisableOptionsGreeksFeature ();
				}
			}
		}
		/// <summary>
		/// Enables the native options greeks feature and returns the native success flag.
		/// </summary>
		private bool EnableOptionsGreeksFeature ()
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			if(!RT_Consumer_enable_OptGreeksFeature (mImpl, out bool success))
				throw new DatafeedException(ErrorCode.Unknown,"EnableOptionsGreeksFeature","The wrapper encountered an error");
			return success;		
		}
		private bool DisableOptionsGreeksFeature ()
		{
			if(disposed)
				throw new ObjectDisposedException("RTConsumer");
			if(!RT_Consumer_disable_OptGreeksFeature (mImpl, out bool success))
				throw new DatafeedException(ErrorCode.Unknown,"DisableOptionsGreeksFeature","The wrapper encountered an error");
			return success;		
		}
		
		/// <summary>
		/// Returns ConnInfo, so it makes a native call and throws ObjectDisposedException after
		/// Dispose.
		/// </summary>
		public override string ToString ()
		{
			return this.ConnInfo;
		}
	}
}
