/*
 * Wraps a native real-time consumer in a managed component. Connection and credential setters
 * check their arguments, marshal the strings into a native context and call the matching native
 * function, and any non-OK result becomes a DatafeedException carrying that code. Dispatching runs
 * either on the caller's thread through Dispatch or DispatchFromFile, or in a BackgroundWorker
 * loop. The shared m_dispatchMode field, changed with Interlocked calls, keeps those two paths
 * from running at once. Subscriptions are kept in a tag-keyed dictionary guarded by a
 * reader-writer lock, while each subscription object guards its own fields with a private monitor.
 * A bulk subscription owns member subscriptions, and the last member to be cancelled also clears
 * its master.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using StreamTag_t = System.Int32;
using fire;
using msclr.interop;

namespace CyveLia.Datafeed
{
    
    // ========================================================

    public unsafe partial class RTConsumer : System.ComponentModel.Component 
    // ========================================================
    {
        // DISPATCH_TIME_OUT_MS, initial value
        static int DISPATCH_TIME_OUT_MS = 333;
        private static int TRY_LOCK_TIMEOUT = 5000;
        // static members
        public static volatile uint s_totalGotMsgs;
        public static volatile uint s_totalHandledMsgs;

        /// <summary>
        /// Raised by raise_ConnectCompleted, which connect_completion calls. When CompletionMethod
        /// has an AsyncOperation, connect_completion runs as a posted callback on that operation's
        /// SynchronizationContext, so handlers run there rather than on the completing thread.
        /// </summary>
        public event System.EventHandler<ConnectCompletedEventArgs> ConnectCompleted;

        /// <summary>
        /// Backing value for IsBusy.
        /// </summary>
        private bool m_isConnecting;

        /// <summary>
        /// Guards m_subsByTag. get_update_subscription and clear only assert that a read,
        /// upgradeable or write mode is held, so the caller must enter the lock before calling
        /// them.
        /// </summary>
        private readonly ReaderWriterLockSlim m_locker = new ReaderWriterLockSlim();

        /// <summary>
        /// Native consumer handle. ConnInfo, the setters, dispatch, cancel, disconnect and
        /// is_connected test it for null first, then return empty, false, OK or nothing. The proxy,
        /// high-water-mark, queue, caching and statistics members hand it to the native call
        /// without that test.
        /// </summary>
        private unsafe fire.RT_Consumer* m_fireConsumer;
        private unsafe ConsumerThunk* m_thunk;

        /// <summary>
        /// Maps a stream tag to its subscription. get_update_subscription resolves incoming
        /// messages through it, and clear cancels every entry before emptying it.
        /// </summary>
        private Dictionary<StreamTag_t, RTSubscription> m_subsByTag;

        /// <summary>
        /// Holds a DispatchMode value but is typed long so Interlocked.CompareExchange, Read and
        /// Exchange can work on it. Dispatch and CheckDispatcherAvailability move it from None to
        /// Synchronous, start_dispatch_loop moves it from None to Asynchronous, and finally blocks
        /// or stop_dispatch_loop put it back to None.
        /// </summary>
        private long m_dispatchMode = (int)DispatchMode.None;
        private enum DispatchMode
        {
            None = 0,
            Synchronous = 1,
            Asynchronous = 2
        }
        
        /// <summary>
        /// Picks the connection target handed to Connect_Async: ConnectAsync passes ALVATEC_SERVER
        /// and ConnectToWorkstationAsync passes WORKSTATION.
        /// </summary>
        private enum DataSource
        {
            NONE = 0,
            ALVATEC_SERVER = 1,
            WORKSTATION = 2
        }

        /// <summary>
        /// Signature of user message handlers. RTSubscription.MsgHandler invokes it with the
        /// subscription and the message after counting the message.
        /// </summary>
        public delegate void OnMessageDelegate(RTConsumer.RTSubscription sub, RTMessage msg);

        /// <summary>
        /// Bound to connect_completion by InitializeDelegates and null until that runs.
        /// CompletionMethod either posts it through an AsyncOperation or calls it directly.
        /// </summary>
        private SendOrPostCallback m_onConnectCompletedDelegate;
        /// <summary>
        /// Replaced by CompletionMethod after each completion is posted. PostOperationCompleted
        /// ends an AsyncOperation, and posting on it again throws InvalidOperationException, so a
        /// fresh operation is needed for the next completion.
        /// </summary>
        private AsyncOperation m_controlAsyncOp;

        /// <summary>
        /// Runs the asynchronous dispatch loop. Its IsBusy and CancellationPending flags are read
        /// by Dispatch, CheckDispatcherAvailability, start_dispatch_loop and
        /// RTSubscription.CancellationPending to see whether background dispatching is live.
        /// </summary>
        private DispatchWorker m_dispatchWorker;
        // used for validation
        private unsafe bool* m_is_destroyed;

        private bool m_is_opened;
        private bool m_is_send_unchanged_fields;

        // ========================== Start of methods ===========================

        public string ConnInfo
        {
            // With no native consumer this returns an empty string. Otherwise it reads the native
            // connection string for argument 0 and copies it into a managed string, treating a
            // null native result as empty. The logger position calls wrap the native call, with
            // the second one in finally so it also runs on an exception.
            get
            {
                if (m_fireConsumer == null)
                {
                    return String.Empty;
                }
                RTLogger.SetLogPositionFromSink();
                try
                {
                    sbyte* value = RT_Consumer.get_connection_info((RT_Consumer*)m_fireConsumer, 0);
                    return value != null ? new string(value) : string.Empty;
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
            }
            set
            {
                // The argument check comes before the handle check. An empty value therefore
                // throws even when there is no native consumer, while a valid value with no
                // consumer is silently ignored.
                if (string.IsNullOrEmpty(value))
                {
                    throw new DatafeedException(ErrorCode.Inval,
                        "CyveLia::Datafeed::RTConsumer::ConnInfo::set", "Empty/Null connection info");
                }
                if (m_fireConsumer == null)
                {
                    return;
                }
                RTLogger.SetLogPositionFromSink();
                try
                {
                    // Strings marshalled by marshal_context stay valid only until the using block
                    // disposes the context. The native call must therefore finish with them inside
                    // this block.
                    using (var context = new marshal_context())
                    {
                        int err = (int)RT_Consumer.set_connection_info((RT_Consumer*)m_fireConsumer, context.marshal_as(value));
                        // RTE_OK returns at once. Any other code is cast to ErrorCode and thrown,
                        // so callers see the native error number in the exception.
                        if (err == (int)fire.rt_errno.RTE_OK)
                        {
                            return;
                        }
                        throw new DatafeedException((ErrorCode)err,
                            "RT_Consumer::set_connection_info", "Fail to set conn info");
                    }
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
            }
        }

        /// <summary>
        /// Checks hostPort, userSerial, deviceId and path in that order, and the first empty one
        /// determines the message. For example, with an empty hostPort and an empty path the
        /// exception names hostPort. key and counter are passed on unchecked.
        /// </summary>
        public void SetConnInfo(string hostPort, string userSerial, string deviceId, string key, string counter,
                                string path, [MarshalAs(UnmanagedType.U1)] bool forceInput,
                                [MarshalAs(UnmanagedType.U1)] bool machineAccount)
        {
            if (string.IsNullOrEmpty(hostPort))
            {
                throw new DatafeedException(ErrorCode.Inval,
                "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null hostPort");
            }
            if (string.IsNullOrEmpty(userSerial))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null userSerial");
            }
            if (string.IsNullOrEmpty(deviceId))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null deviceId");
            }
            if (string.IsNullOrEmpty(path))
            {
                throw new DatafeedException(ErrorCode.Inval,
                "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null path");
            }
            if (m_fireConsumer == null)
            {
                return;
            }
            RTLogger.SetLogPositionFromSink();
            try
            {
                using (marshal_context context = new marshal_context())
                {
                    // All six strings and both flags go to the native side in a single call, so a
                    // failure leaves no partly applied managed state here.
                    int num = (int)RT_Consumer.set_connection_info((RT_Consumer*)m_fireConsumer,
                        context.marshal_as(hostPort), context.marshal_as(userSerial),
                        context.marshal_as(deviceId), context.marshal_as(key),
                        context.marshal_as(counter), context.marshal_as(path),
                        forceInput, machineAccount);
                    if (num == (int)fire.rt_errno.RTE_OK)
                    {
                        return;
                    }
                    throw new DatafeedException((ErrorCode)num, "RT_Consumer::set_connection_info",
                        String.Format("Fail to set conn info", new object[] { }));
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        public void SetConnInfo(string hostPort, string userSerial, string deviceId, string key, string counter,
                                string path, [MarshalAs(UnmanagedType.U1)] bool forceInput)
        {
            // Same as the eight-argument overload with machineAccount fixed to true.
            this.SetConnInfo(hostPort, userSerial, deviceId, key, counter, path, forceInput, true);
        }

        /// <summary>
        /// Only hostPort is validated, so userName and pwd may be empty. hostPort comes last in
        /// this signature but first in the native call's argument order.
        /// </summary>
        public void SetConnInfo(string userName, string pwd, string hostPort)
        {
            if (string.IsNullOrEmpty(hostPort))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null hostPort");
            }
            if (m_fireConsumer == null)
            {
                return;
            }
            RTLogger.SetLogPositionFromSink();
            try
            {
                using (marshal_context context = new marshal_context())
                {
                    int num = (int)RT_Consumer.set_connection_info((RT_Consumer*)m_fireConsumer,
                        context.marshal_as(hostPort), context.marshal_as(userName),
                        context.marshal_as(pwd));
                    if (num == (int)fire.rt_errno.RTE_OK)
                    {
                        return;
                    }
                    throw new DatafeedException((ErrorCode)num, "RT_Consumer::set_connection_info",
                        String.Format("Fail to set conn info", new object[] { }));
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        /// <summary>
        /// Both hostPort and accessToken must be non-empty. Otherwise this follows the same
        /// marshal, call, map-error pattern as the other setters.
        /// </summary>
        public void SetConnInfo(string hostPort, string accessToken)
        {
            if (string.IsNullOrEmpty(hostPort))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null hostPort");
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null accessToken");
            }
            if (m_fireConsumer == null)
            {
                return;
            }
            RTLogger.SetLogPositionFromSink();
            try
            {
                using (marshal_context context = new marshal_context())
                {
                    int num = (int)RT_Consumer.set_connection_info((RT_Consumer*)m_fireConsumer,
                        context.marshal_as(hostPort), context.marshal_as(accessToken));
                    if (num == (int)fire.rt_errno.RTE_OK)
                    {
                        return;
                    }
                    throw new DatafeedException((ErrorCode)num, "RT_Consumer::set_connection_info",
                        String.Format("Fail to set conn info", new object[] { }));
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        /// <summary>
        /// Rejects an empty appId before the handle check. A non-OK native result becomes a
        /// DatafeedException with that code.
        /// </summary>
        public void SetOtpAppId(string appId)
        {
            if (string.IsNullOrEmpty(appId))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::SetOtpAppId", "Empty/Null appId");
            }
            if (m_fireConsumer == null)
            {
                return;
            }
            RTLogger.SetLogPositionFromSink();
            try
            {
                using (marshal_context context = new marshal_context())
                {
                    int num = (int)RT_Consumer.set_otp_app_id((RT_Consumer*)m_fireConsumer,
                        context.marshal_as(appId));
                    if (num == (int)fire.rt_errno.RTE_OK)
                    {
                        return;
                    }
                    throw new DatafeedException((ErrorCode)num, "RT_Consumer::set_otp_app_id",
                        String.Format("Failed to set app id", new object[] { }));
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        /// <summary>
        /// Same pattern as SetOtpAppId, applied to the device id.
        /// </summary>
        public void SetOtpDeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::SetOtpDeviceId", "Empty/Null deviceId");
            }
            if (m_fireConsumer == null)
            {
                return;
            }
            RTLogger.SetLogPositionFromSink();
            try
            {
                using (marshal_context context = new marshal_context())
                {
                    int num = (int)RT_Consumer.set_otp_device_id((RT_Consumer*)m_fireConsumer,
                        context.marshal_as(deviceId));
                    if (num == (int)fire.rt_errno.RTE_OK)
                    {
                        return;
                    }
                    throw new DatafeedException((ErrorCode)num, "RT_Consumer::set_otp_device_id",
                        String.Format("Failed to set device id", new object[] { }));
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        /// <summary>
        /// Both user and serial are required. The native call runs only when a native consumer
        /// exists, and a non-OK result is thrown as a DatafeedException.
        /// </summary>
        public void RequestPasscode(string user, string serial)
        {
            if (string.IsNullOrEmpty(user))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::RequestPasscode", "Empty/Null user");
            }
            if (string.IsNullOrEmpty(serial))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::RequestPasscode", "Empty/Null serial");
            }
            if (m_fireConsumer == null)
            {
                return;
            }
            RTLogger.SetLogPositionFromSink();
            try
            {
                using (marshal_context context = new marshal_context())
                {
                    int num = (int)RT_Consumer.otp_request_passcode((RT_Consumer*)m_fireConsumer, 
                        context.marshal_as(user), context.marshal_as(serial));
                    if (num == (int)fire.rt_errno.RTE_OK)
                    {
                        return;
                    }
                    throw new DatafeedException((ErrorCode)num, "RT_Consumer::set_otp_app_id",
                        String.Format("Failed to request passcode", new object[] { }));
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        public static string MakeConnInfo(string userName, string pwd, string host, int port)
        {
            StringBuilder sb = null;
            if (string.IsNullOrEmpty(userName))
            {
                return "";
            }
            sb = new StringBuilder(userName);
            if (!string.IsNullOrEmpty(pwd))
            {
                sb.Append(":" + pwd);
            }
            if (!string.IsNullOrEmpty(host))
            {
                sb.Append("@" + host);
            }
            if (port > -1)
            {
                sb.Append(string.Format(":{0}", port));
            }
            return sb.ToString();
        }

        public static string MakeConnInfo(string userName, string pwd, string hostPort)
        {
            // Passing -1 suppresses the port suffix. hostPort is appended verbatim after "@", so
            // ("user","pw","host:9000") yields "user:pw@host:9000".
            return RTConsumer.MakeConnInfo(userName, pwd, hostPort, -1);
        }

        public void SetSendUnchangedFields([MarshalAs(UnmanagedType.U1)] bool enable)
        {
            // Forwards the flag straight to the native consumer, without the null check or logger
            // bracketing the setters use.
            RT_Consumer.set_send_unchanged_fields(m_fireConsumer, enable);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetHttpProxy(string proxy_host, string proxy_user, string proxy_password)
        {
            // The three strings are marshalled into one context and freed when it is disposed
            // after the call. The native boolean result is returned unchanged.
            using (marshal_context ctxt = new marshal_context())
            {
                return RT_Consumer.set_http_proxy(m_fireConsumer, ctxt.marshal_as(proxy_host), ctxt.marshal_as(proxy_user), ctxt.marshal_as(proxy_password));
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetHttpProxy(string proxy_host)
        {
            using (marshal_context ctxt = new marshal_context())
            {
                return RT_Consumer.set_http_proxy(m_fireConsumer, ctxt.marshal_as(proxy_host));
            }
        }

        /// <summary>
        /// Thin pass-throughs to the native queue controls. Unlike the setters, these and
        /// ClearQueue do not check the handle or map errors.
        /// </summary>
        public void SetHighWaterMark(UInt32 high_water_mark)
        {
            RT_Consumer.set_high_water_mark(m_fireConsumer, high_water_mark);
        }

        public UInt32 GetHighWaterMark()
        {
            return RT_Consumer.get_high_water_mark(m_fireConsumer);
        }

        public void ClearQueue()
        {
            RT_Consumer.clear_queue(m_fireConsumer);
        }


        public void Connect()
        {
            // Both connect entry points hand off to private helpers; ConnectToWorkstation passes
            // false.
            this.connect();
        }

        public void ConnectToWorkstation()
        {
            this.connect_to_workstation(false);
        }

        protected void raise_ConnectCompleted(object sender, ConnectCompletedEventArgs e)
        {
            // The delegate is copied into a local before the null test, so a handler removed on
            // another thread between the test and the call cannot produce a null invocation.
            System.EventHandler<ConnectCompletedEventArgs> handler = this.ConnectCompleted;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public void ConnectAsync()
        {
            // The two asynchronous entry points differ only in the DataSource they hand to
            // Connect_Async.
            this.Connect_Async(DataSource.ALVATEC_SERVER);
        }

        public void ConnectToWorkstationAsync()
        {
            this.Connect_Async(DataSource.WORKSTATION);
        }

        public bool IsBusy
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_isConnecting; }
        }

        public void Dispatch(int millisecondsTimeout)
        {
            string msg = null;
            // The outer try restores the logger position in its finally even when claiming the
            // dispatcher fails.
            RTLogger.SetSinkPositionFromLog();
            try
            {
                if (RTLogger.TraceVerbose)
                {
                    DateTime currentDate = DateTime.Now;
                    Trace.WriteLine(String.Format("[{0}] CyveLia::Datafeed::RTConsumer::Dispatch, timeout: {1}",
                        currentDate.ToString(RTLogger.DateTimeFormat), millisecondsTimeout));
                }
                // CompareExchange claims the dispatcher atomically by moving None to Synchronous.
                // If another Dispatch, DispatchFromFile or the background loop already holds it,
                // the previous mode is non-None and the call fails with ErrorCode.Exists, leaving
                // the mode untouched.
                DispatchMode prevMode =
                    (DispatchMode)Interlocked.CompareExchange(ref m_dispatchMode, (int)DispatchMode.Synchronous,
                                                              (long)DispatchMode.None);
                if (prevMode != DispatchMode.None)
                {
                    throw new DatafeedException(ErrorCode.Exists, "CyveLia::Datafeed::RTConsumer::Dispatch",
                        String.Format("Dispatching is already started on thread: {0}, dispatch mode: {1}", m_dispatchWorker.ToString(),
                        prevMode.ToString()));
                }
                // The worker can still be busy while the mode reads None: stop_dispatch_loop
                // resets the mode right after CancelAsync, but the loop exits only after its
                // current dispatch call returns. In that window the claim is handed back and an
                // InvalidOperationException is thrown.
                if (m_dispatchWorker.IsBusy)
                {
                    Debug.Assert(Interlocked.Read(ref m_dispatchMode) == (int)DispatchMode.Asynchronous);
                    msg = String.Format("Dispatching is already started asynchronously on thread: {0}", m_dispatchWorker.ToString());
                    DateTime currentDate = DateTime.Now;
                    Trace.WriteLineIf(RTLogger.TraceWarning, String.Format("[{1}] CyveLia::Datafeed::RTConsumer::Dispatch, {0}",
                        msg, currentDate.ToString(RTLogger.DateTimeFormat)));
                    Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.None);
                    throw new InvalidOperationException(msg);
                }
                try
                {
                    // The finally resets the mode to None even when dispatch throws, so a later
                    // Dispatch or start_dispatch_loop can claim the dispatcher again.
                    Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.Synchronous);
                    this.dispatch(millisecondsTimeout);
                }
                finally
                {
                    Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.None);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        /// <summary>
        /// Claims the dispatcher through CheckDispatcherAvailability, which leaves the mode at
        /// Synchronous on success. The inner finally is what releases it afterwards. The 0 timeout
        /// appears only in the trace message.
        /// </summary>
        public void DispatchFromFile(string fileName)
        {
            RTLogger.SetSinkPositionFromLog();
            try
            {
                this.CheckDispatcherAvailability(0);
                try
                {
                    Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.Synchronous);
                    this.dispatch(fileName);
                }
                finally
                {
                    Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.None);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        /// <summary>
        /// Forwards to the worker's RunWorkerCompleted. Handlers fire when the background loop
        /// ends, including when dispatch throws, in which case BackgroundWorker passes the
        /// exception in the event's Error property.
        /// </summary>
        public event RunWorkerCompletedEventHandler DispatchCompleted
        {
            add { m_dispatchWorker.RunWorkerCompleted += value; }
            remove { m_dispatchWorker.RunWorkerCompleted -= value; }
        }

        /// <summary>
        /// Reports false when no native consumer exists.
        /// </summary>
        public bool IsConnected
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return this.is_connected(); }
        }

        public override string ToString()
        {
            // The connection string doubles as the display text, so an object with no native
            // consumer prints as empty.
            string result = ConnInfo;
            return result;
        }

        public void EnableCaching([MarshalAs(UnmanagedType.U1)] bool enable)
        {
            // The native call expects the base consumer type, hence the pointer cast.
            RT_Consumer.deprecated_enable_caching((BaseConsumer*)m_fireConsumer, enable);
        }

        internal UInt32 MessageQueueSize
        {
            // These internal statistics read native counters directly on each access; nothing is
            // cached on the managed side.
            get { return RT_Consumer.get_message_count(m_fireConsumer); }
        }

        internal double AverageMessageAge
        {
            get { return RT_Consumer.get_avg_message_age(m_fireConsumer); }
        }

        internal UInt64 MessagesDispatched
        {
            get { return RT_Consumer.get_user_handler_dispatch_count(m_fireConsumer); }
        }

        internal UInt32 UserHandlerTimeThreshold
        {
            get { return RT_Consumer.get_user_handler_time_threshold(m_fireConsumer); }
            set { RT_Consumer.set_user_handler_time_threshold(m_fireConsumer, value); }
        }

        internal double AverageUserHandlerTime
        {
            get { return RT_Consumer.get_avg_user_handler_time(m_fireConsumer); }
        }

        internal UInt64 UserHandlerCallCount
        {
            get { return RT_Consumer.get_user_handler_tc_counter(m_fireConsumer); }
        }

        internal void CheckDispatcherAvailability(int millisecondsTimeout)
        {
            string msg = null;
            if (RTLogger.TraceVerbose)
            {
                DateTime currentDate = DateTime.Now;
                Trace.WriteLine(String.Format("[{0}] CyveLia::Datafeed::RTConsumer::CheckDispatcherAvailability, timeout: {1}",
                    currentDate.ToString(RTLogger.DateTimeFormat), millisecondsTimeout));
            }
            // Uses the same claim logic as Dispatch. On success the mode is left at Synchronous
            // and nothing here resets it, so every caller must set it back to None, as
            // DispatchFromFile does in its finally.
            DispatchMode prevMode =
                (DispatchMode)Interlocked.CompareExchange(ref m_dispatchMode, (int)DispatchMode.Synchronous,
                                                          (long)DispatchMode.None);
            if (prevMode != DispatchMode.None)
            {
                throw new DatafeedException(ErrorCode.Exists, "CyveLia::Datafeed::RTConsumer::CheckDispatcherAvailability",
                    String.Format("Dispatching is already started on thread: {0}, dispatch mode: {1}",
                    m_dispatchWorker.ToString(), prevMode.ToString()));
            }
            if (m_dispatchWorker.IsBusy)
            {
                Debug.Assert(Interlocked.Read(ref m_dispatchMode) == (int)DispatchMode.Asynchronous);
                msg = String.Format("Dispatching is already started asynchronously on thread: {0}",
                    m_dispatchWorker.ToString());
                DateTime currentDate = DateTime.Now;
                Trace.WriteLineIf(RTLogger.TraceWarning, String.Format("[{1}] CyveLia::Datafeed::RTConsumer::CheckDispatcherAvailability, {0}",
                    msg, currentDate.ToString(RTLogger.DateTimeFormat)));
                // Only this path gives the claim back before throwing. On the Exists path the
                // CompareExchange changed nothing, so there is nothing to undo.
                Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.None);
                throw new InvalidOperationException(msg);
            }
        }

        // ========================================================
        //                   Private Methods
        // ========================================================

        private void destroy()
        {
            // Used by Dispose(true); both dispose paths end in finalize_consumer.
            finalize_consumer();
        }

        private void connect_completion(object operationState)
        {
            ConnectCompletedEventArgs e = null;
            // The cast throws InvalidCastException if anything other than
            // ConnectCompletedEventArgs is posted to this callback. The event is then raised with
            // this consumer as sender.
            e = (ConnectCompletedEventArgs) operationState;
            Debug.Assert(e != null);
            this.raise_ConnectCompleted(this, e);
        }


        private void start_dispatch_loop()
        {
            DispatchMode previousMode;

            // A busy worker means the loop is already running, so this returns without touching
            // the mode.
            if (m_dispatchWorker.IsBusy)
            {
                return;
            }
            // Moves the mode from None to Asynchronous. If a synchronous Dispatch currently holds
            // the claim, the loop is not started; the conflict is only traced at info level.
            previousMode = (DispatchMode)Interlocked.CompareExchange(
                ref m_dispatchMode, (int)DispatchMode.Asynchronous, (long)DispatchMode.None);
            if (previousMode != DispatchMode.None)
            {
                Trace.WriteLineIf(RTLogger.TraceInfo, String.Format("Dispatch already running in {0} mode",
                    previousMode));
                return;
            }
            try
            {
                // BackgroundWorker throws InvalidOperationException from RunWorkerAsync when it is
                // already running, and that case is swallowed below.
                m_dispatchWorker.RunWorkerAsync();
            }
            catch (InvalidOperationException)
            {
                // ignore these since it means that the worker is already busy
            }
        }

        private void stop_dispatch_loop()
        {
            try
            {
                // CancelAsync only sets CancellationPending. The worker leaves its loop after the
                // dispatch call in progress returns, so it can stay busy for up to one dispatch
                // timeout after this method returns.
                m_dispatchWorker.CancelAsync();
            }
            finally
            {
                Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.None);
            }
        }

        private RTSubscription get_update_subscription(RTMessage msg)
        {
            RTSubscription sub = null;
            // The caller must already hold m_locker in some mode; this method takes no lock
            // itself.
            Debug.Assert(m_locker.IsReadLockHeld || m_locker.IsWriteLockHeld || m_locker.IsUpgradeableReadLockHeld);
            sub = null;
            // It's possible that the user has called Cancel, which unsuscribed from the 
            // service, but the RT_Consumer already has messages in the queue.
            // We are going to ignore such upcoming messages for canceled subscriptions.
            if (!m_subsByTag.TryGetValue(msg.Tag, out sub))
            {
                return null;
            }
            // We haven't initialized the subscription with a service session
            // but a consumer already has data for that subscription, e.g.
            // the stale data request. In such a case we initilaize the subscription
            // key from the incoming message.
            if (!sub.HasData && !sub.Key.Equals(msg.Key))
            {
                sub.Key = msg.Key;
            }
            return sub;
        }

        private void CompletionMethod([MarshalAs(UnmanagedType.U1)] bool isConnected, RTMessage cntr_msg, Exception e, [MarshalAs(UnmanagedType.U1)] bool canceled,
                            AsyncOperation asyncOp)
        {
            // Builds one ConnectCompletedEventArgs. It carries the AsyncOperation's user state
            // when one is supplied and null otherwise.
            ConnectCompletedEventArgs asyncArgs = null;
            Exception lastAppException = null;
            Object state = null;
            Object argsUserState = null;
            lastAppException = null;
            if (asyncOp != null)
            {
                state = asyncOp.UserSuppliedState;
            }
            else
            {
                state = null;
            }
            asyncArgs = new ConnectCompletedEventArgs(this, isConnected, cntr_msg, e, canceled, state);

            if (asyncOp != null)
            {
                // AsyncOperationManager.SynchronizationContext sets the current thread's context,
                // which is why prevCtx is captured first and restored in finally.
                Debug.Assert(asyncOp.SynchronizationContext != null);
                SynchronizationContext prevCtx = SynchronizationContext.Current;
                try
                {
                    // The operation's context is installed while posting, so the next operation is
                    // created against the same SynchronizationContext. The thread's own context is
                    // restored in finally.
                    AsyncOperationManager.SynchronizationContext = asyncOp.SynchronizationContext;
                    argsUserState = asyncOp.UserSuppliedState;
                    asyncOp.PostOperationCompleted(m_onConnectCompletedDelegate, asyncArgs);
                    // CreateOperation takes the context installed above, so the replacement
                    // operation posts to the same context as the finished one and keeps the same
                    // user state.
                    m_controlAsyncOp = AsyncOperationManager.CreateOperation(argsUserState);
                }
                catch (Exception ex)
                {
                    // A failure while posting or creating the next operation is traced and
                    // swallowed, so the connecting code never sees it and ConnectCompleted may not
                    // fire.
                    lastAppException = ex;
                    DateTime currentDate = DateTime.Now;
                    Trace.WriteLineIf(RTLogger.TraceError, String.Format("[{1}] Exception:\n{0}",
                                    lastAppException.ToString(), currentDate.ToString(RTLogger.DateTimeFormat)));
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(prevCtx);
                }
            }
            else
            {
                // Without an AsyncOperation the completion runs inline on the calling thread, and
                // it is skipped if InitializeDelegates has not bound the callback.
                if (m_onConnectCompletedDelegate != null)
                {
                    m_onConnectCompletedDelegate(asyncArgs);
                }

            }
        }

        private void InitializeDelegates()
        {
            // Binds connect_completion as the SendOrPostCallback used by CompletionMethod.
            m_onConnectCompletedDelegate = new SendOrPostCallback(connect_completion);
        }

        private int remove_unsupported_symbols(RTRequest req)
        {
            List<String> keys = null;
            string k;
            int ret;
            string symPound;
            string sym_2;
            bool symOmitted;

            symPound = null;
            sym_2 = null;
            k = null;
            keys = new List<string>();
            // decode_key fills keys from the request's key text. Any non-OK result makes this
            // method return -58 without changing the request.
            int res = req.decode_key(keys);
            if (res != RTErr.RTE_OK)
            {
                Trace.WriteLineIf(RTLogger.TraceError, String.Format("Failed to decode the requested key."));
                ret = -58;
            }
            else
            {
                // Filtering applies only to multi-key requests. A single key containing "#" or
                // ":l2" is left as it is.
                if (keys.Count > 1)
                {
                    int idx = 0;
                    symOmitted = false;
                    symPound = "#";
                    sym_2 = ":l2";
                    while (idx < keys.Count)
                    {
                        k = keys[idx];
                        // A key is dropped if it contains "#", ":l2" or ":L2". For example, keys
                        // [A, B#C, D:L2, E] become "A,E", a warning is traced and RTE_OK is
                        // returned.
                        if (k.Contains(symPound) || k.Contains(sym_2) || k.Contains(sym_2.ToUpperInvariant()))
                        {
                            symOmitted = true;
                            keys.RemoveAt(idx);
                            // Decrementing before the shared increment keeps idx on the same
                            // position, which now holds the element shifted in by RemoveAt, so no
                            // key is skipped.
                            idx--;
                        }
                        idx++;
                    }
                    if (keys.Count == 0)
                    {
                        Trace.WriteLineIf(RTLogger.TraceError, String.Format("All requested symbols are option symbols or Level II (total view) symbols. " +
                            "These symbols are currently not supported in bulk subscription request."));
                        // If every key was removed, -59 is returned and req.Key keeps its original
                        // comma-separated value.
                        return -59;
                    }
                    if (symOmitted)
                    {
                        Trace.WriteLineIf(RTLogger.TraceWarning, String.Format("Option symbols or Level II (total view) symbols are found and removed " +
                            "from the request. Option symbols and Level II (total view) symbols are currently not supported in bulk subscription " +
                            "request."));
                    }
                    // The surviving keys are rejoined with commas even when none were removed.
                    req.Key = String.Join(",", keys);
                }
                ret = RTErr.RTE_OK;
            }
            return ret;
        }

        private unsafe void dispatch(int millisecondsTimeout)
        {
            if (m_fireConsumer == null)
            {
                return;
            }

            int err;
            // The connection state is sampled before the native call, because dispatch can change
            // it and the error rules below depend on the state both before and after.
            bool wasConnected = RT_Consumer.is_connected(m_fireConsumer);
            err = (int)RT_Consumer.dispatch(m_fireConsumer, millisecondsTimeout);
            if (err == 0)
            {
                return;
            }
            // Code -63 is raised as a severe error only if the consumer was connected when the
            // call began. If it was already disconnected, the code is ignored and the method
            // returns normally.
            if (err == -63)
            {
                if (wasConnected)
                {
                    throw new DatafeedException((ErrorCode)err, "RT_Consumer::dispatch", "Severe error in dispatch");
                }
            }
            else if (err != -61 && RT_Consumer.is_connected(m_fireConsumer))
            {
                throw new DatafeedException((ErrorCode)err, "RT_Consumer::dispatch", "Failed to dispatch");
            }
        }


        private unsafe int cancel(StreamTag_t tag)
        {
            RTLogger.SetLogPositionFromSink();
            rt_errno ret;
            try
            {
                // With no native consumer, cancel reports 0 without calling anything. Otherwise
                // the native status for the tag is returned as an int.
                if (m_fireConsumer != null)
                {
                    ret = RT_Consumer.cancel(m_fireConsumer, tag, 0);
                }
                else
                {
                    ret = (rt_errno)0;
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
            return (int)ret;
        }

        private unsafe int disconnect()
        {
            // The dispatch loop is asked to stop before the native consumer is closed. Because
            // CancelAsync does not wait, one last dispatch call may still be running while close
            // proceeds.
            this.stop_dispatch_loop();
            RTLogger.SetLogPositionFromSink();
            rt_errno err;
            try
            {
                if (m_fireConsumer != null)
                {
                    // With no native consumer this reports 0. Otherwise the native close status is
                    // returned as an int.
                    err = RT_Consumer.close(m_fireConsumer, false);
                }
                else
                {
                    err = (rt_errno)0;
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
            return (int)err;
        }

        private void clear()
        {
            // The caller must hold m_locker. clear itself takes only each subscription's own
            // monitor, inside Cancel.
            Debug.Assert(m_locker.IsReadLockHeld || m_locker.IsWriteLockHeld ||
                                    m_locker.IsUpgradeableReadLockHeld);
            RTSubscription sub = null;
            List<RTSubscription> subsCopy = null;
            sub = null;
            // The loop runs over a copy because bulk and member cancellation call back into this
            // consumer through OnExternalCancel. Iterating the live dictionary would break if that
            // callback changed m_subsByTag.
            subsCopy = new List<RTSubscription>(m_subsByTag.Values);
            foreach (RTSubscription s in subsCopy)
            {
                sub = s;
                // A subscription already cancelled returns -1 here and is skipped harmlessly. One
                // bound to another consumer throws ArgumentException, which stops the loop before
                // the dictionary is cleared.
                sub.Cancel(this);
            }
            m_subsByTag.Clear();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool is_connected()
        {
            bool ret;
            if (m_fireConsumer != null)
            {
                ret = RT_Consumer.is_connected(m_fireConsumer);
            }
            else
            {
                ret = false;
            }
            return ret;
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            // Both branches put base.Dispose in a finally so the Component teardown runs even if
            // releasing the native consumer throws.
            if (disposing)
            {
                try
                {
                    destroy();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    finalize_consumer();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }



        // ===================================================================
        public class RTSubscription : IEquatable<RTConsumer.RTSubscription>, IComparable<RTConsumer.RTSubscription>, IComparable, IDisposable
            // ==================================================================

        {
            /// <summary>
            /// Set true by the constructor and cleared by the first finalize_subscription. It makes
            /// s_deleted count each subscription once, even when both dispose paths run.
            /// </summary>
            public volatile bool m_alive;
            // static members
            public static volatile UInt32 s_created = 0;
            /// <summary>
            /// s_created minus s_deleted is the number of subscriptions constructed but not yet
            /// finalized.
            /// </summary>
            public static volatile UInt32 s_deleted = 0;

            /// <summary>
            /// The constructor accepts tags of FIRST_DATA_TAG or above, or FROM_FILE_TAG.
            /// is_subscribed requires a tag above zero, so a file subscription (-2) and a cancelled
            /// one (BAD_TAG, -1) never count as subscribed.
            /// </summary>
            internal static int FROM_FILE_TAG = -2;
            internal static int FIRST_DATA_TAG = 1;
            internal static int CTRL_TAG = 0;
            internal static int BAD_TAG = -1;
            /// <summary>
            /// Private event holding the handler supplied to the constructor; MsgHandler invokes
            /// it.
            /// </summary>
            event OnMessageDelegate OnMessageEventHandler;
            int m_tag;
            string m_key;
            /// <summary>
            /// Per-subscription monitor. A bulk master and each of its members have separate
            /// monitors, and a member releases its own before taking the master's.
            /// </summary>
            internal object m_locker = new object();
            RTConsumer m_consumer;
            RTRequest m_req;
            Guid m_uniqueId;
            /// <summary>
            /// Messages counted by MsgHandler. It is read through Interlocked.Read so the 64-bit
            /// value is read whole even on 32-bit processes.
            /// </summary>
            long m_msgCount;

            // ========================== Start of methods ===========================

            internal RTSubscription(RTRequest req, RTConsumer cons, StreamTag_t tag, OnMessageDelegate msgHandler)
            {
                // The consumer, request and unique id are stored before validation runs, so a
                // rejected tag or handler throws after these fields are already set.
                m_consumer = cons;
                m_req = req;
                Guid uuid = Guid.NewGuid();
                m_uniqueId = uuid;
                m_msgCount = 0;

                // The tag must be at least 1 or exactly -2. For example, 5 and -2 are accepted,
                // while CTRL_TAG (0) and BAD_TAG (-1) throw ArgumentOutOfRangeException.
                if (tag < RTConsumer.RTSubscription.FIRST_DATA_TAG &&
                    tag != RTConsumer.RTSubscription.FROM_FILE_TAG)
                {
                    throw new ArgumentOutOfRangeException("Bad Tag in Subscription ctor");
                }
                if (msgHandler == null)
                {
                    throw new ArgumentNullException("Null message handler delegate param");
                }
                if (m_locker == null)
                {
                    throw new ArgumentNullException("Null locker object");
                }

                Tag = tag;
                // The key is copied from the request, so req must be non-null here.
                // get_update_subscription may later replace it with the key of the first message.
                Key = req.Key;
                OnMessageEventHandler += msgHandler;
                m_alive = true;
                RTConsumer.RTSubscription.s_created++;
            }

            internal StreamTag_t Tag
            {
                get { return m_tag; }
                set { m_tag = value;; }
            }

            internal Guid UniqueId
            {
                get { return m_uniqueId; }
            }

            public string Key
            {
                get { return m_key; }
                set { m_key = value; }
            }

            public bool IsSubscribed
            {
                [return: MarshalAs(UnmanagedType.U1)]
                get
                {
                    // Reads the subscription state under the monitor so it cannot interleave with
                    // Cancel or Clear on another thread.
                    Monitor.Enter(m_locker);
                    bool result;
                    try
                    {
                        result = this.is_subscribed();
                    }
                    finally
                    {
                        Monitor.Exit(m_locker);
                    }
                    return result;
                }
            }

            public bool IsSnapshot
            {
                [return: MarshalAs(UnmanagedType.U1)]
                get
                {
                    Monitor.Enter(m_locker);
                    try
                    {
                        return m_req.IsSnapshot;
                    }
                    finally
                    {
                        Monitor.Exit(m_locker);
                    }
                }
            }

            public override string ToString()
            {
                object[] args;
                string result = null;
                String consString;
                // The consumer's text, which involves a native call, is fetched before this
                // subscription's monitor is taken, so that call does not run while the lock is
                // held.
                if (m_consumer != null)
                {
                    consString = m_consumer.ToString();
                }
                else
                {
                    consString = "";
                }
                result = consString;

                Monitor.Enter(m_locker);
                try
                {
                    args = new object[] { Key, Tag, 
                        m_req != null ? m_req.ToString() : "", result,
                        Interlocked.Read(ref m_msgCount)};
                    // Produces text such as "key: K, tag: 3, req: ..., prod: <consumer text>, msgs
                    // #: 12".
                    return String.Format("key: {0}, tag: {1}, req: {2}, prod: {3}, msgs #: {4}",
                                                args);
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
            }

            public override int GetHashCode()
            {
                Monitor.Enter(m_locker);
                try
                {
                    // The hash comes from the Guid fixed at construction. It does not change when
                    // Cancel or Clear rewrites the tag, key or request, so a member can still be
                    // found in the master's HashSet after clearing.
                    return UniqueId.GetHashCode();
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
            }


            [return: MarshalAs(UnmanagedType.U1)]
            public virtual bool Equals(RTSubscription other)
            {
                if (other == null)
                {
                    return false;
                }
                // A reference match returns true before m_req is consulted. This lets a cleared
                // member, whose m_req is null, still be found and removed from the master's set by
                // RemoveMemberSub.
                if (this == other)
                {
                    return true;
                }
                Monitor.Enter(m_locker);
                try
                {
                    return equals(other);
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                bool ret;
                RTSubscription other = null;
                if (this == obj)
                {
                    ret = true;
                }
                else
                {
                    if (obj == null)
                    {
                        ret = false;
                    }
                    else
                    {
                        // Any subscription, including a bulk or member subscription, is compared;
                        // any other type is not equal.
                        if (obj is RTSubscription)
                        {
                            other = obj as RTSubscription;
                            ret = this.Equals(other);
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
                return ret;
            }
            /// <summary>
            /// Two subscriptions are equal when both have a request, share the ServiceName and
            /// share the Tag; the key is ignored. For example, two subscriptions on service S with
            /// tag 5 are equal even if their keys differ. A cleared subscription compares unequal
            /// to any other object here.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool equals(RTSubscription other)
            {
                bool ret;
                int l;
                if (other == null)
                {
                    ret = false;
                }
                else
                {
                    l = (m_req != null && other.m_req != null &&
                        m_req.ServiceName == other.m_req.ServiceName && Tag == other.Tag) ? 1 : 0;

                    ret = (l != 0);
                }
                return ret;
            }

            /// <summary>
            /// Only objects whose exact type is RTSubscription are compared. A bulk or member
            /// subscription passed as object, or any other type, throws ArgumentNullException. null
            /// sorts before this subscription.
            /// </summary>
            public virtual int CompareTo(object obj)
            {
                int ret;
                RTSubscription other = null;

                if (obj == null)
                {
                    ret = 1;
                }
                else
                {
                    if (obj == this)
                    {
                        ret = 0;
                    }
                    else
                    {
                        if (obj.GetType() == typeof(RTSubscription))
                        {
                            other = obj as RTSubscription;
                            ret = this.CompareTo(other);
                        }
                        else
                        {
                            throw new ArgumentNullException("object is not a RTConsumer::RTSubscription");
                        }
                    }
                }
                return ret;
            }

            /// <summary>
            /// Orders by ServiceName using string.CompareTo, then by Tag. For example, (A, 7) sorts
            /// before (B, 1), and (A, 7) sorts after (A, 3). Objects that are equal by equals
            /// compare as 0.
            /// </summary>
            public virtual int CompareTo(RTSubscription other)
            {
                int ret;

                if (other == null)
                {
                    ret = 1;
                }
                else
                {
                    if (this == other)
                    {
                        ret = 0;
                    }
                    else
                    {
                        Monitor.Enter(m_locker);
                        try
                        {
                            if (this.equals(other))
                            {
                                ret = 0;
                            }
                            else
                            {
                                int delta = m_req.ServiceName.CompareTo(other.m_req.ServiceName);
                                if (delta == 0)
                                {
                                    delta = Tag.CompareTo(other.Tag);
                                }
                                ret = delta;
                            }
                        }
                        finally
                        {
                            Monitor.Exit(m_locker);
                        }

                    }
                }
                return ret;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public static bool operator < (RTSubscription s1, RTSubscription s2)
            {
                bool ret;

                // With null on either side both < and > return false, so no ordering is claimed
                // against null.
                if ((object)s1 == null || (object)s2 == null) ret = false;
                else ret = (s1.CompareTo(s2) < 0 ? true : false);

                return ret;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public static bool operator > (RTSubscription s1, RTSubscription s2)
            {
                bool ret;
                if ((object)s1 == null || (object)s2 == null) ret = false;
                else ret = (s1.CompareTo(s2) > 0 ? true : false);

                return ret;
            }

            public long Count
            {
                get { return Interlocked.Read(ref this.m_msgCount); }
            }

            /// <summary>
            /// Reports true when the worker is cancelling or not running at all. While dispatching
            /// happens synchronously, with the worker idle, this is therefore true. Without a
            /// consumer, which is the case after Cancel or Clear, it is false.
            /// </summary>
            internal bool CancellationPending
            {
                [return: MarshalAs(UnmanagedType.U1)]
                get
                {
                    int canc;
                    bool ret;
                    if (m_consumer != null)
                    {
                        canc = (m_consumer.m_dispatchWorker.CancellationPending ||
                            !m_consumer.m_dispatchWorker.IsBusy) ? 1 : 0;
                        ret = (canc != 0);
                    }
                    else
                    {
                        ret = false;
                    }
                    return ret;
                }
            }

            /// <summary>
            /// True once at least one message has been counted. get_update_subscription uses it to
            /// stop adopting keys from incoming messages.
            /// </summary>
            internal bool HasData
            {
                [return: MarshalAs(UnmanagedType.U1)]
                get
                {
                    int res;
                    res = (Interlocked.Read(ref m_msgCount) > 0 ? 1 : 0);
                    return (res != 0);
                }
            }




            internal void Clear()
            {

                Monitor.Enter(m_locker);

                // After these assignments is_subscribed is false, since the tag is -1 and the
                // consumer is null. The key is set to an empty string rather than null.
                try
                {
                    m_req = null;
                    m_consumer = null;
                    Key = "";
                    m_tag = RTConsumer.RTSubscription.BAD_TAG;
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                // The counter is reset outside the monitor because all its other accesses use
                // Interlocked.
                Interlocked.Exchange(ref m_msgCount, 0);
            }

            [return: MarshalAs(UnmanagedType.U1)]
            internal bool MsgHandler(RTSubscription sub, RTMessage msg)
            {
                Monitor.Enter(m_locker);
                try
                {
                    if (is_subscribed())
                    {
                        bool canc = CancellationPending;
                    }
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                // The user handler is wrapped by the logger calls in the opposite order to the
                // native-call wrappers. It runs without this subscription's monitor held, so it
                // can call locked members from other threads.
                RTLogger.SetSinkPositionFromLog();
                {
                    // The message is counted before the handler runs, so if the handler throws,
                    // the exception propagates with the count already increased. A normal return
                    // always yields true.
                    Interlocked.Increment(ref m_msgCount);
                    OnMessageDelegate handler = OnMessageEventHandler;
                    if (handler != null)
                    {
                        handler(sub, msg);
                    }
                }
                RTLogger.SetLogPositionFromSink();
                return true;
            }

            private void destroy()
            {
                finalize_subscription();
            }

            private void finalize_subscription()
            {
                Monitor.Enter(m_locker);
                try
                {
                    // A subscription still subscribed when disposed or finalized asks its consumer
                    // to cancel it, while this monitor is held.
                    if (is_subscribed())
                    {
                        m_consumer.Cancel(this);
                    }
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                // The m_alive test makes a second finalize count no extra deletion.
                if (m_alive)
                {
                    RTConsumer.RTSubscription.s_deleted++;
                    m_alive = false;
                }
            }

            internal virtual int Cancel(RTConsumer canceler)
            {
                Monitor.Enter(m_locker);
                int ret;
                try
                {
                    // A subscription not currently subscribed returns -1 and changes nothing.
                    if (!is_subscribed())
                    {
                        ret = -1;
                    }
                    else
                    {
                        // A mismatched canceler throws ArgumentException and leaves the
                        // subscription untouched.
                        if (m_consumer != canceler)
                        {
                            throw new ArgumentException("Wrong Consumer param, hast to be: " + m_consumer.ToString(),
                                "canceler");
                        }
                        // Detaching the consumer and writing BAD_TAG makes later calls return -1.
                        // For example, the first Cancel on tag 7 returns 7 and a second returns
                        // -1. The key and request are kept.
                        m_consumer = null;
                        StreamTag_t tagnum = m_tag;
                        m_tag = RTConsumer.RTSubscription.BAD_TAG;
                        ret = tagnum;
                    }
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                return ret;
            }

            internal RTConsumer Consumer
            {
                get { return m_consumer; }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            internal bool is_subscribed()
            {
                // This takes no lock itself; callers in this class hold m_locker when they call
                // it. All three conditions are needed: a positive tag, an attached consumer and a
                // non-null key.
                int res;
                res = (m_tag > 0 && m_consumer != null && m_key != null) ? 1 : 0;
                return (res != 0);
            }

            [HandleProcessCorruptedStateExceptions]
            protected virtual void Dispose(bool disposing)
            {
                // Both branches reach finalize_subscription. The disposing path goes through
                // destroy, which makes the same call.
                if (disposing)
                {
                    destroy();
                }
                else
                {
                    finalize_subscription();
                }
            }

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        // ===================================================================
        public class RTBulkSubscription : RTConsumer.RTSubscription
        // ==================================================================
        {
            /// <summary>
            /// The member subscriptions, one per key after the first tag. The set becomes null
            /// after Cancel or once RemoveMemberSub empties it. RTSubs exposes this live set rather
            /// than a copy.
            /// </summary>
            HashSet<RTConsumer.RTSubscription> m_RTSubs;

            // ========================== Start of methods ============================

            // ========================================================

            internal RTBulkSubscription(RTRequest req, RTConsumer cons,
                StreamTag_t tag, List<StreamTag_t> tags, OnMessageDelegate msgHandler) : base(req, cons, tag, msgHandler)
                // ========================================================
            {
                int idx;
                List<RTRequest> singleRequests = null;
                HashSet<RTConsumer.RTSubscription> hsubs = null;
                singleRequests = null;
                Boolean ok = false;
                this.m_RTSubs = null;
                try
                {
                    // The base constructor has already run and counted this object in s_created.
                    // The bulk's own tag must be first in tags, and each remaining tag goes to one
                    // member.
                    if (tag < RTConsumer.RTSubscription.FIRST_DATA_TAG || tags.Count == 0 || tag != tags[0])
                    {
                        throw new ArgumentOutOfRangeException("Bad Tag in Subscription ctor");
                    }

                    hsubs = new HashSet<RTConsumer.RTSubscription>();
                    singleRequests = req.Split();

                    // For example, a request that splits into 3 single requests needs 4 tags such
                    // as {10, 11, 12, 13}: tag 10 stays with the bulk and 11, 12 and 13 go to the
                    // members in split order.
                    if (singleRequests.Count != tags.Count - 1)
                    {
                        throw new System.ArgumentException(
                            "The size of keys in the bulk request does not match the size of tags");
                    }
                    for (idx = 1; idx < tags.Count; idx++)
                    {
                        hsubs.Add(
                            new RTConsumer.RTBulkMemberSubscription(singleRequests[idx - 1], cons, tags[idx], this, msgHandler));
                    }
                    // The set is published only after every member was built. Members created
                    // before a failure never reach m_RTSubs.
                    this.m_RTSubs = hsubs;
                    ok = true;
                }
                finally
                {
                    if (!ok)
                    {
                        // On failure the bulk disposes itself. Because it is still subscribed,
                        // finalize_subscription asks the consumer to cancel it before the
                        // exception propagates.
                        this.Dispose(true);
                    }
                }
            }

            public IEnumerable<RTConsumer.RTSubscription> RTSubs
            {
                get { return this.m_RTSubs; }
            }


            internal override int Cancel(RTConsumer canceler)
            {
                int ret;
                RTConsumer.RTSubscription s = null;

                Monitor.Enter(m_locker);
                try
                {
                    if (!is_subscribed())
                    {
                        ret = -1;
                    }
                    else
                    {
                        if (Consumer != canceler)
                        {
                            throw new ArgumentException("Wrong Consumer param, hast to be: " + Consumer.ToString(),
                                "canceler");
                        }

                        // The consumer is told about the whole member set first. Members are then
                        // cleared with Clear rather than Cancel, because Cancel would call
                        // RemoveMemberSub, which removes from m_RTSubs while this loop is still
                        // enumerating it.
                        if (this.m_RTSubs != null)
                        {
                            canceler.OnExternalCancel(this.m_RTSubs);
                            foreach (RTConsumer.RTSubscription memSub in this.m_RTSubs)
                            {
                                s = memSub;
                                s.Clear();
                            }
                        }
                        // The bulk's tag is captured before Clear overwrites it with BAD_TAG, so
                        // the caller receives the real tag.
                        var tagnum = Tag;
                        Clear();
                        m_RTSubs = null;
                        ret = tagnum;
                    }
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                return ret;
            }

            /// <summary>
            /// Called by a member after it has cleared itself and released its own monitor. The
            /// result of Remove is ignored, so the empty-set check runs even for a subscription
            /// that was not in the set.
            /// </summary>
            internal void RemoveMemberSub(RTConsumer.RTSubscription sub)
            {
                if (sub == null)
                {
                    return;
                }
                Monitor.Enter(m_locker);
                try
                {
                    if (this.m_RTSubs == null)
                    {
                        return;
                    }
                    bool rr = this.m_RTSubs.Remove(sub);
                    // For example, with 3 members cancelled one after another, the set shrinks 2,
                    // 1, 0. At 0 the master reports itself to the consumer, clears itself and
                    // drops the set, so a later bulk Cancel returns -1.
                    if (this.m_RTSubs.Count == 0)
                    {
                        this.Consumer.OnExternalCancel((RTConsumer.RTSubscription)this);
                        Clear();
                        this.m_RTSubs = null;
                    }
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
            }
        }

        // ===================================================================
        public class RTBulkMemberSubscription : RTConsumer.RTSubscription
        // ==================================================================
        {
            /// <summary>
            /// The owning bulk subscription, notified through RemoveMemberSub when this member is
            /// cancelled.
            /// </summary>
            internal RTConsumer.RTBulkSubscription m_MasterSub = null;

            // ========================== Start of methods ============================

            // ========================================================

            internal RTBulkMemberSubscription(RTRequest req, RTConsumer cons,
                StreamTag_t tag, RTConsumer.RTBulkSubscription masterSub, OnMessageDelegate msgHandler) : base(req, cons, tag, msgHandler)
                // ========================================================
            {
                Boolean ok = false;
                try
                {
                    // The base constructor has already validated the tag and handler, so only the
                    // master link is set here.
                    this.m_MasterSub = masterSub;
                    ok = true;
                }
                finally
                {
                    if (!ok)
                    {
                        this.Dispose(true);
                    }
                }
            }

            /// <summary>
            /// Valid data tags are at least 1, so ret is above zero exactly when this call
            /// cancelled the member; only then is the master told.
            /// </summary>
            internal override int Cancel(RTConsumer canceler)
            {
                int ret;

                Monitor.Enter(m_locker);
                try
                {
                    if (!is_subscribed())
                    {
                        ret = -1;
                    }
                    else
                    {
                        if (Consumer != canceler)
                        {
                            throw new ArgumentException("Wrong Consumer param, hast to be: " + Consumer.ToString(),
                                "canceler");
                        }

                        var tagnum = Tag;
                        Clear();
                        ret = tagnum;
                    }
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                // This member clears itself before the master is updated. The master's
                // monitor is taken only after this member's monitor is released.
                if (ret > 0)
                {
                    this.m_MasterSub.RemoveMemberSub(this);
                }
                return ret;
            }
        }

        /// <summary>
        /// Pairs a subscription's unique id with one message so the pair can travel as
        /// BackgroundWorker progress state. Disposing it also disposes the message when the message
        /// implements IDisposable.
        /// </summary>
        private class AsyncMsg : IDisposable
        {
            private Guid m_subUniqueId;
            private RTMessage m_msg;

            public AsyncMsg(ValueType subUniqueId, RTMessage msg)
            {
                // The unboxing cast throws InvalidCastException if the boxed value is not a Guid.
                SubUniqueId = (Guid)subUniqueId;
                Msg = msg;
            }

            public Guid SubUniqueId
            {
                get { return m_subUniqueId; }
                set { m_subUniqueId = value; ; }
            }

            public RTMessage Msg
            {
                get { return m_msg; }
                set { m_msg = value; ; }
            }

            [HandleProcessCorruptedStateExceptions]
            protected virtual void Dispose(bool disposing)
            {
                IDisposable disp = Msg as IDisposable;
                if (disp != null)
                {
                    disp.Dispose();
                }
                Msg = null;
            }
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        private class DispatchWorker : BackgroundWorker
        {
            private RTConsumer m_consumer;
            private int m_dispatchTimeout;

            public DispatchWorker(RTConsumer consumer, int dispatchTimeout)
            {
                this.m_consumer = consumer;
                this.m_dispatchTimeout = dispatchTimeout;
                Boolean ok = false;
                try
                {
                    // BackgroundWorker throws InvalidOperationException from ReportProgress or
                    // CancelAsync unless these flags are set, so stop_dispatch_loop depends on the
                    // cancellation flag.
                    WorkerReportsProgress = true;
                    WorkerSupportsCancellation = true;
                    ok = true;
                }
                finally
                {
                    if (!ok)
                    {
                        this.Dispose(true);
                    }
                }
            }


            public int DispatchTimeout
            {
                get { return this.m_dispatchTimeout; }
            }

            // A pure dispatch loop is run in its own thread to permit dispatching to be cancelled if needed.
            protected override void OnDoWork(DoWorkEventArgs e)
            {
                // A pool thread that already has a name throws when renamed, so only an unnamed
                // thread is named.
                if (System.Threading.Thread.CurrentThread.Name == null)
                    System.Threading.Thread.CurrentThread.Name = "RTConsumer.Dispatch";
                DateTime currentDate = DateTime.Now;
                Trace.WriteLineIf(RTLogger.TraceVerbose, String.Format(
                    "[{0}] CyveLia::Datafeed::RTConsumer::DispatchWorker::OnDoWork Starting background dispatching on thread '{1}':{2}", System.Threading.Thread.CurrentThread.Name,
                    System.Threading.Thread.CurrentThread.ManagedThreadId, currentDate.ToString(RTLogger.DateTimeFormat)));
                RTLogger.SetLogPositionFromSink();
                try
                {
                    // Each pass makes one dispatch call bounded by m_dispatchTimeout, so after
                    // CancelAsync the loop ends within one such call. An exception from dispatch
                    // leaves the loop, runs the finally and reaches RunWorkerCompleted through its
                    // Error property.
                    while (!this.CancellationPending)
                    {
                        m_consumer.dispatch(m_dispatchTimeout);
                    }
                    currentDate = DateTime.Now;
                    Trace.WriteLineIf(RTLogger.TraceVerbose, String.Format(
                        "[{2}] CyveLia::Datafeed::RTConsumer::DispatchWorker::OnDoWork, Thread '{0}':{1} completed",
                        System.Threading.Thread.CurrentThread.Name,
                        System.Threading.Thread.CurrentThread.ManagedThreadId, currentDate.ToString(RTLogger.DateTimeFormat)));
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
                // Cancel is forced to false, so RunWorkerCompleted reports Cancelled as false even
                // when the loop ended through CancelAsync.
                e.Cancel = false;
            }

            // Handles one message per ReportProgress call.
            protected override void OnProgressChanged(ProgressChangedEventArgs e)
            {
                // ProgressChanged is raised for skipped, empty or unreadable items but not after a
                // message is dispatched, so its handlers see only those items.
                AsyncMsg ev = null;
                Exception lastAppException;
                InvalidCastException icast = null;
                lastAppException = null;

                if (e == null || e.UserState == null)
                {
                    throw new ArgumentNullException("event or event.UserState");
                }
                // if cancellation pending, skip processing of any leftover pending events,
                // so that once the cancellation event has been seen by the UI, no new AsyncMsg
                // events can modify the state
                if (this.CancellationPending || (this.m_consumer == null || !this.m_consumer.IsConnected))
                {
                    // Once cancellation is pending or the consumer is disconnected, queued items
                    // are passed to the base handler without dispatching, so late messages cannot
                    // change state after the stop.
                    base.OnProgressChanged(e);
                    return;
                }
                ev = null;
                try
                {
                    try
                    {
                        ev = ((AsyncMsg)e.UserState);
                        // An item whose message is null or has no value is handed to the base
                        // handler and is not dispatched; the finally still disposes it.
                        if (ev.Msg == null || !ev.Msg.HasValue)
                        {
                            base.OnProgressChanged(e);
                            return;
                        }
                        m_consumer.dispatch_message(ev);
                    }
                    catch (InvalidCastException ex)
                    {
                        // If the state is not an AsyncMsg, ev is still null, so nothing is
                        // disposed. A cast failure inside dispatch_message lands here too, with ev
                        // set, and that item is disposed in finally.
                        icast = ex;
                        DateTime currentDate = DateTime.Now;
                        Trace.WriteLineIf(RTLogger.TraceError, String.Format(
                            "[{1}] CyveLia::Datafeed::RTConsumer::DispatchWorker::OnProgressChanged, Fail to cast the e.userState to AsyncMsg: {0}\n{2}",
                            e.UserState, currentDate.ToString(RTLogger.DateTimeFormat), icast));
                        base.OnProgressChanged(e);
                        return;
                    }
                    catch (Exception ex)
                    {
                        lastAppException = ex;
                        DateTime currentDate = DateTime.Now;
                        Trace.WriteLineIf(RTLogger.TraceError, String.Format(
                            "[{0}] CyveLia::Datafeed::RTConsumer::DispatchWorker::OnProgressChanged, Exception:\n{1}",
                            currentDate.ToString(RTLogger.DateTimeFormat), lastAppException));
                        // Other exceptions are traced and rethrown after the finally disposes the
                        // item.
                        throw;
                    }
                }
                finally
                {
                    if (ev != null)
                    {
                        ((IDisposable)ev).Dispose();
                        ev = null;
                    }
                }
            }
        }
    }
}
