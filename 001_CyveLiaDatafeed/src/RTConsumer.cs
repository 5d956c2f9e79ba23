namespace CyveLia.Datafeed {
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/************************************************************
 * Class
 * See RTConsumer(inc);
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    /// <summary>
    /// Every DllImport in this class names this constant, so the native library is chosen in one
    /// place. It is loaded on the first extern call.
    /// </summary>
    internal const string RTLIB = "fdsrtc_vc143_win32d";

    private static readonly object defaultConsumerLock = new object();

    /// <summary>
    /// These are static and public, so the totals are shared by every consumer in the process. In
    /// this class both are incremented together, in the control callback and for messages delivered
    /// to a known subscription.
    /// </summary>
    public volatile static uint s_totalGotMsgs = 0;
    public volatile static uint s_totalHandledMsgs = 0;

    /// <summary>
    /// Native consumer handle. The public constructors throw rather than keep IntPtr.Zero. It is
    /// not reset by Dispose, so the disposed flag is what stops further native calls.
    /// </summary>
    internal IntPtr mImpl;
    internal bool disposed;
    internal bool defaultConsumer;
    /// <summary>
    /// Created at most once, by GetDefault, while defaultConsumerLock is held.
    /// </summary>
    internal static RTConsumer mDefaultConsumer;
    /// <summary>
    /// Maps a native tag (an int) to its RTSubscription. It is read and written only inside
    /// ConsumerLockGuard, and it stays null for the default consumer.
    /// </summary>
    private Hashtable subscriptions;

    /// <summary>
    /// Holds the native consumer lock for the span of a using block and releases it in Dispose.
    /// This is the same lock that Lock and Unlock take, and their docs say it also blocks the
    /// dispatch thread, so code inside a guard should be kept short. The err results are not
    /// inspected, so constructing or disposing a guard never throws a DatafeedException.
    /// </summary>
    class ConsumerLockGuard: IDisposable
    {
        private RTConsumer consumer;
        public ConsumerLockGuard(RTConsumer consumer) {
            this.consumer = consumer;
            ErrorCode err;
            RT_Consumer_lock(consumer.mImpl, out err);
        }
        public void Dispose() {
            ErrorCode err;
            RT_Consumer_unlock(consumer.mImpl, out err);
        }
    }

    /************************************************************
     * Init/Dispose Methods
     * See RTConsumer(inc);
     ***********************************************************/
    [DllImport(RTConsumer.RTLIB)]
    private static extern IntPtr RT_Consumer_default_new();

    ///<summary>
    ///Initialize a new <see cref="RTConsumer"/> with no arguments.
    ///</summary>
    ///<exception cref="DatafeedException"> if the native consumer could not be created</exception>
    ///<threadsafety>Depends on connection type</threadsafety>
    public RTConsumer() {
        // A zero handle means native creation failed, and nothing else is set up in that case.
        mImpl = RT_Consumer_default_new();
        if(mImpl == IntPtr.Zero) {
            throw new DatafeedException(ErrorCode.Unknown, "RTConsumer", "Failed to create new noarg RTConsumer");
        }
        disposed = false;
        defaultConsumer = false;

        subscriptions = new Hashtable();

        // Callbacks are registered only after mImpl is known to be non-zero. The subscriptions
        // table exists before any Request can add to it.
        SetupCallbacks();
        SetWrapperLabel();
    }

    [DllImport(RTConsumer.RTLIB)]
    private static extern IntPtr RT_Consumer_new(IntPtr config_path);

    ///<summary>
    ///Initialize a new <see cref="RTConsumer"/> with the given Configuration file.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>Depends on connection type</threadsafety>
    public RTConsumer(string configPath) {
        // StringToHGlobalAnsi copies the path into unmanaged memory. Null is turned into an empty
        // string first, so the native side receives a real pointer rather than zero.
        IntPtr c_configPath = Marshal.StringToHGlobalAnsi(configPath ?? "");
        mImpl = RT_Consumer_new(c_configPath);

        if(mImpl == IntPtr.Zero) throw new DatafeedException(ErrorCode.Unknown, "RTConsumer", "Failed to create new RTConsumer. Args: \""+configPath+"\"");

        //Custom Init
        disposed = false;
        defaultConsumer = false;

        subscriptions = new Hashtable();

        SetupCallbacks();
        SetWrapperLabel();
    }

    /// <summary>
    /// Wraps the process-wide native consumer returned by RT_Consumer_get_default. Unlike the
    /// public constructors, it registers no callbacks and creates no subscriptions table. The
    /// members that would need either forward to FDF when defaultConsumer is set.
    /// </summary>
    private RTConsumer(IntPtr mImpl) {
        this.mImpl = mImpl;
        if(mImpl == IntPtr.Zero) {
            throw new DatafeedException(ErrorCode.Unknown, "RTConsumer", "Failed to create new default RTConsumer");
        }
        disposed = false;
        defaultConsumer = true;

        SetWrapperLabel();
    }

    /// <summary>
    /// MarshalAs(I1) makes each bool return a one-byte value; without it the marshaller would read
    /// a four-byte Win32 BOOL. Throughout this class, a false return is reported as a wrapper error
    /// with ErrorCode.Unknown, while native errors arrive separately through the err out-parameter.
    /// </summary>
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_fdsrt_wrapper_label(IntPtr c, IntPtr wrapper_label);

    internal void SetWrapperLabel() {
        // The label is copied into unmanaged memory and freed in finally, so the pointer is valid
        // only for the native call. If the native call returns false, the buffer is still freed
        // before the exception leaves.
        IntPtr c_label = Marshal.StringToHGlobalAnsi(RTVersion.EDFVersionLabel);
        try {
            if(!RT_Consumer_set_fdsrt_wrapper_label(mImpl, c_label)) {
                throw new DatafeedException(ErrorCode.Unknown, "SetWrapperLabel", "Wrapper exception while setting wrapper label");
            }
        } finally {
            Marshal.FreeHGlobal(c_label);
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    private static extern IntPtr RT_Consumer_get_default();

    ///<summary>
    ///Initialize/Get a default <see cref="RTConsumer"/>
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>Depends on connection type</threadsafety>
    public static RTConsumer GetDefault() {
        // The lock stops two threads from each wrapping the native default consumer. The first
        // wrapper created is returned to every later caller.
        lock(defaultConsumerLock) {
            if(mDefaultConsumer == null) {
                mDefaultConsumer = new RTConsumer(RT_Consumer_get_default());
            }
            return mDefaultConsumer;
        }
    }
    

    [DllImport(RTConsumer.RTLIB)]
    private static extern void RT_Consumer_delete(IntPtr c);
    
    ///<summary>
    ///Disposes this instance (releases unmanaged resources) and marks this reference to null.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>Depends on connection type</threadsafety>
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The default consumer is never deleted here, and disposed stays false for it, so its members
    /// keep working after Dispose. disposing is not consulted, because the only resource is the
    /// native handle and it is released the same way from Dispose and from the finalizer. A second
    /// call does nothing because disposed is already true.
    /// </summary>
    private void Dispose(bool disposing) {
        if (!disposed && !defaultConsumer) {
            // mImpl is zero only when a constructor threw because native creation failed. The
            // finalizer still runs for that object, and this check skips the delete.
            if (mImpl != IntPtr.Zero) {
                RT_Consumer_delete(mImpl);
            }
            disposed = true;
        }
    }

    /// <summary>
    /// Runs on the finalizer thread when Dispose was not called, so the native delete then happens
    /// on that thread.
    /// </summary>
    ~RTConsumer() {
        if(!disposed && !defaultConsumer) Dispose(false);
    }

    public override string ToString() {
        return ConnInfo;
    }
}

/************************************************************
 * Control Messages (Status Change)
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ControlMessageDelegate_C(bool is_connected, IntPtr msg, IntPtr closure);

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_connection_ctrl_cb(IntPtr c, IntPtr cb, IntPtr closure, out IntPtr old_closure);

    private ControlMessageDelegate controlCb;

    ///<summary>
    ///This method is triggered when an unsolicited control message is returned from the socket.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>Depends on connection type</threadsafety>
    private void ControlMessageWrapper(bool is_connected, IntPtr msg, IntPtr closure) {
        // Calls that arrive after Dispose return here without wrapping the message or touching the
        // user callback.
        if(disposed) {
            return;
        };

        s_totalGotMsgs++;
        s_totalHandledMsgs++;

        //Wrapp-to-1st-class object for consumer
        RTMessage rmessage = new RTMessage(msg);
        //Ensures running thread is locked to this thread

        //Getter is thread-safe as should be
        using(new ConsumerLockGuard(this)) {
            //invoke!
            if(controlCb != null) controlCb(is_connected, rmessage);
        }
    }

    private ControlMessageDelegate_C controlCbWrapper;
    ///<summary>
    ///Set the callback for any unsolicited control messages received by the consumer.
    ///IMPORTANT: May be called from a separate thread, NOT the user thread.
    ///The previous value of the callback is returned.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>Depends on connection type</threadsafety>
    public ControlMessageDelegate SetConnectionCtrlCb(ControlMessageDelegate cb) {
        // The default consumer forwards to FDF before the disposed check, because its wrapper
        // never registered a control callback of its own.
        if(defaultConsumer) return FDF.SetConnectionCtrlCb(cb);
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        
        using(new ConsumerLockGuard(this)) {
            ControlMessageDelegate prev = controlCb;
            controlCb = cb;
            return prev;
        }
    }

}

/************************************************************
 * Connecting and Disconnecting
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_get_connection_info(IntPtr c, out uint dest_sz, out IntPtr value);

    ///<summary> 
    ///Retrieve the connection string
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE; any connection type</threadsafety>
    public string ConnInfo {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");

            uint length;
            IntPtr buffer;

            // The text is read with the explicit length, so it need not be null-terminated. For
            // example, a length of 14 turns exactly 14 bytes into the string.
            if(!RT_Consumer_get_connection_info(mImpl, out length, out buffer)) {
                throw new DatafeedException(ErrorCode.Unknown, "ConnInfo.get", "Wrapper exception");
            }

            // A zero length or a null buffer yields "" rather than null.
            if(length <= 0 || buffer == IntPtr.Zero) {
                return "";
            }
            return Marshal.PtrToStringAnsi(buffer, (int)length);
        }
        set {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            // The buffer is freed in finally whether or not the native call succeeds. err is
            // examined only after that, outside the try.
            IntPtr c_value = Marshal.StringToHGlobalAnsi(value ?? "");
            ErrorCode err;
            try {
                if(!RT_Consumer_set_connection_info_str(mImpl, c_value, out err)) {
                    throw new DatafeedException(ErrorCode.Unknown, "SetConnInfo", "Wrapper exception for SetConnInfo: value: [excluded]");
                }
            } finally {
                Marshal.FreeHGlobal(c_value);
            }
            switch(err) {
                case ErrorCode.NoError: return;
                default: throw new DatafeedException(err, "ConnInfo.set", "Failed to set conn info: [excluded]");
            }
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_connection_info_str(IntPtr c, IntPtr connection_string, out ErrorCode err);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_connection_info_oauth(IntPtr c, IntPtr host_port, IntPtr access_token, out ErrorCode err);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_connection_info_password(IntPtr c, IntPtr host_port, IntPtr user, IntPtr password, out ErrorCode err);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_connection_info_all_args(
        IntPtr c, IntPtr host_str, IntPtr user, IntPtr deviceId, IntPtr key, IntPtr counter, IntPtr path, bool force_input, bool machine_account, out ErrorCode err);

    ///<summary> 
    ///Set the connection string. passed in string must not exceed RTConsumer.CONN_INFO_BUFFERSZ
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE; any connection type </threadsafety>
    public void SetConnInfo(string hostPort, string accessToken) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        IntPtr c_hostPort = Marshal.StringToHGlobalAnsi(hostPort ?? "");
        IntPtr c_accessToken = Marshal.StringToHGlobalAnsi(accessToken ?? "");
        ErrorCode err;
        try {
            if(!RT_Consumer_set_connection_info_oauth(mImpl, c_hostPort, c_accessToken, out err)) {
                // The token is written as [excluded] in both messages, so it never appears in
                // exception text or in logs built from it. Any new message here must keep that
                // rule.
                throw new DatafeedException(ErrorCode.Unknown, "SetConnInfo", "Wrapper exception for SetConnInfo: hostPort: " + hostPort + " accessToken: [excluded]");
            }
        } finally {
            Marshal.FreeHGlobal(c_accessToken);
            Marshal.FreeHGlobal(c_hostPort);
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "SetConnInfo", "Failed to set conn info: hostPort: "+hostPort+" accessToken [excluded]");
        }
    }

    ///<summary> 
    ///Set the connection string. passed in strings must not exceed RTConsumer.CONN_INFO_BUFFERSZ each.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE; any connection type </threadsafety>
    public void SetConnInfo(string hostPort, string userSerial, string password) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        IntPtr c_hostPort = Marshal.StringToHGlobalAnsi(hostPort ?? "");
        IntPtr c_userSerial = Marshal.StringToHGlobalAnsi(userSerial ?? "");
        IntPtr c_password = Marshal.StringToHGlobalAnsi(password ?? "");
        ErrorCode err;
        try {
            if(!RT_Consumer_set_connection_info_password(mImpl, c_hostPort, c_userSerial, c_password, out err)) {
                // The password is left out of both messages for the same reason.
                throw new DatafeedException(ErrorCode.Unknown, "SetConnInfo", "Wrapper exception for SetConnInfo: hostPort: " + hostPort + " userSerial: " + userSerial + " password: [excluded]");
            }
        } finally {
            Marshal.FreeHGlobal(c_password);
            Marshal.FreeHGlobal(c_userSerial);
            Marshal.FreeHGlobal(c_hostPort);
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "SetConnInfo", "Failed to set conn info: hostPort: "+hostPort+" userSerial: "+userSerial);
        }
    }

    ///<summary> 
    ///Set the connection string. See RTConsumer(inc) for length restrictions.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE; any connection type </threadsafety>
    public void SetConnInfo(string hostPort, string userSerial, string deviceId, string key, string counter, string path,
                            bool forceInput = false, bool machineAccount = true) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        IntPtr c_hostPort = Marshal.StringToHGlobalAnsi(hostPort ?? "");
        IntPtr c_userSerial = Marshal.StringToHGlobalAnsi(userSerial ?? "");
        IntPtr c_deviceId = Marshal.StringToHGlobalAnsi(deviceId ?? "");
        IntPtr c_key = Marshal.StringToHGlobalAnsi(key ?? "");
        IntPtr c_counter = Marshal.StringToHGlobalAnsi(counter ?? "");
        IntPtr c_path = Marshal.StringToHGlobalAnsi(path ?? "");
        ErrorCode err;
        try {
            if(!RT_Consumer_set_connection_info_all_args(mImpl, c_hostPort, c_userSerial, c_deviceId, c_key, c_counter, c_path, forceInput, machineAccount, out err)) {
                // key is shown as [excluded], while counter, path and the flags are included in
                // clear text.
                throw new DatafeedException(ErrorCode.Unknown, "SetConnInfo", "Wrapper exception for SetConnInfo: hostPort: " + hostPort + " userSerial: " + userSerial + " deviceId: " + deviceId + " " +
                    string.Format("key: [excluded] counter: {0} path: {1} forceInput: {2} machineAccount: {3}", counter, path, forceInput, machineAccount));
            }
        } finally {
            Marshal.FreeHGlobal(c_hostPort);
            Marshal.FreeHGlobal(c_userSerial);
            Marshal.FreeHGlobal(c_deviceId);
            Marshal.FreeHGlobal(c_key);
            Marshal.FreeHGlobal(c_counter);
            Marshal.FreeHGlobal(c_path);
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "SetConnInfo", "Failed to set conn info: hostPort: hostPort: " + hostPort + " userSerial: " + userSerial + " deviceId: " + deviceId + " " +
                    string.Format("key: [excluded] counter: {0} path: {1} forceInput: {2} machineAccount: {3}", counter, path, forceInput, machineAccount));
        }
    }
}

/************************************************************
 * Static Methods
 ***********************************************************/
public partial class RTConsumer : IDisposable {

    ///<summary>
    ///Creates a connection string suitable for use with Pass Through Security, but note that some feeds
    ///may require other parameters such as otp token, api key, etc.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    public static string MakeConnInfo(string userName, string pwd, string hostPort) {
        // -1 is the value that tells the overload below to omit the port.
        return MakeConnInfo(userName, pwd, hostPort, -1);
    }

    ///<summary>
    ///Creates a connection string suitable for use with Pass Through Security, but note that some feeds
    ///may require other parameters such as otp token, api key, etc.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    public static string MakeConnInfo(string userName, string pwd, string host, int port) {
        // An empty or null user name returns "" even when a host and port are given, because the
        // format starts from the user.
        if(String.IsNullOrEmpty(userName)) return "";
        // Examples: ("user","pw","host",6000) gives "user:pw@host:6000", ("user",null,"host",-1)
        // gives "user@host", and ("user","pw",null,-1) gives "user:pw".
        StringBuilder buffer = new StringBuilder(userName);
        if(!String.IsNullOrEmpty(pwd)) {
            // ':' + pwd is a char plus a string, which concatenates to a string; it does not add
            // character codes.
            buffer.Append(':' + pwd);
        }
        if(!String.IsNullOrEmpty(host)) {
            buffer.Append('@' + host);
        }
        // Any port from 0 upward is appended, so 0 produces ":0". Only negative values omit the
        // port.
        if(port > -1) {
            buffer.Append(String.Format(":{0}", port));
        }
        return buffer.ToString();
   }
}

/************************************************************
 * OTP
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_otp_app_id(IntPtr c, IntPtr app_id, out ErrorCode err);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_otp_device_id(IntPtr c, IntPtr device_id, out ErrorCode err);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_request_passcode(IntPtr c, IntPtr user, IntPtr serial, out ErrorCode err);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_get_key_and_counter(IntPtr c, IntPtr user, IntPtr serial, IntPtr passcode, IntPtr key_counter_out, out ErrorCode err);

    ///<summary>
    ///Sets the applicationid for sending Otp requests.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    public void SetOtpAppId(string appId) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        IntPtr c_appId = Marshal.StringToHGlobalAnsi(appId ?? "");
        ErrorCode err;
        try {
            if(!RT_Consumer_set_otp_app_id(mImpl, c_appId, out err)) {
                throw new DatafeedException(ErrorCode.Unknown, "SetOtpAppId", "The wrapper encountered an error, appId: " + appId);
            }
        } finally {
            Marshal.FreeHGlobal(c_appId);
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "SetOtpAppId", "Failed to set Otp App Id: appId: "+appId);
        }
    }

    ///<summary>
    ///Sets the device id for sending Otp requests.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    public void SetOtpDeviceId(string deviceId) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        IntPtr c_deviceId = Marshal.StringToHGlobalAnsi(deviceId ?? "");
        ErrorCode err;
        try {
            if(!RT_Consumer_set_otp_device_id(mImpl, c_deviceId, out err)) {
                throw new DatafeedException(ErrorCode.Unknown, "SetOtpDeviceId", "The wrapper encountered an error, deviceId: " + deviceId);
            }
        } finally {
            Marshal.FreeHGlobal(c_deviceId);
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "SetOtpDeviceId", "Failed to set Otp Device Id, deviceId: "+deviceId);
        }
    }

    ///<summary>
    ///Requests a passcode for the given user/serial from the OTP service.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    public void RequestPasscode(string user, string serial) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        IntPtr c_user = Marshal.StringToHGlobalAnsi(user ?? "");
        IntPtr c_serial = Marshal.StringToHGlobalAnsi(serial ?? "");
        ErrorCode ec;
        try {
            if(!RT_Consumer_request_passcode(mImpl, c_user, c_serial, out ec)) {
                throw new DatafeedException(ErrorCode.Unknown, "RequestPasscode", "The wrapper encountered an error, user: " + user + " serial: " + serial);
            }
        } finally {
            Marshal.FreeHGlobal(c_serial);
            Marshal.FreeHGlobal(c_user);
        }
        if(ec != ErrorCode.NoError) {
            throw new DatafeedException(ec, "RequestPasscode", "Failed to request passcode, user: "+user + " serial: "+serial);
        }
    }

    ///<summary>
    ///Requests the key and counter for a given user/serial/passcode from the OTP service
    ///</summary>
    ///<exception cref="DatafeedException"/>
    public KeyCounter GetKeyAndCounter(string user, string serial, string passcode) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        IntPtr c_user = Marshal.StringToHGlobalAnsi(user ?? "");
        IntPtr c_serial = Marshal.StringToHGlobalAnsi(serial ?? "");
        IntPtr c_passcode = Marshal.StringToHGlobalAnsi(passcode ?? "");
        ErrorCode ec;
        // The native call fills the unmanaged object behind ret.mImpl in place. ret is returned
        // only when ec is NoError.
        KeyCounter ret = new KeyCounter();
        try {
            if(!RT_Consumer_get_key_and_counter(mImpl, c_user, c_serial, c_passcode, ret.mImpl, out ec)) {
                // The passcode is kept out of both messages; user and serial are shown.
                throw new DatafeedException(ErrorCode.Unknown, "GetKeyAndCounter", "The wrapper encountered an error, user: " + user + " serial: " + serial + " passcode: [excluded]");
            }
        } finally {
            Marshal.FreeHGlobal(c_user);
            Marshal.FreeHGlobal(c_serial);
            Marshal.FreeHGlobal(c_passcode);
        }
        if(ec != ErrorCode.NoError) {
            throw new DatafeedException(ec, "GetKeyAndCounter", $"Failed to get KeyCounter, user: {user} serial: {serial} passcode: [excluded]");
        }
        return ret;
    }
}

/************************************************************
 * Connecting and Disconnecting
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_connect(IntPtr c, out ErrorCode err);

    ///<summary>
    ///Connects to the server(s) specified in the configuration file or server string.
    ///This action will block. Callbacks which trigger on any status change for a
    ///connection will not be triggered during this time.     
    ///If you need to handle status changes while connecting, use an asynchronous connection type.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public void Connect() {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        // The version is printed on every connect attempt, before the native call, so it appears
        // even when connecting fails.
        RTVersion.PrintVersion();
        ErrorCode err;
        if(!RT_Consumer_connect(mImpl, out err)) {
            throw new DatafeedException(ErrorCode.Unknown, "Connect", "The wrapper encountered an error");
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "Connect", "Failed to connect");
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_connect_async(IntPtr c, out ErrorCode err);

    ///<summary>
    ///Connects to the server(s) specified in the configuration file or server string.
    ///Note: async should be used with IPC to guarantee proper functionality.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public void ConnectAsync() {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        RTVersion.PrintVersion();
        ErrorCode err;
        if(!RT_Consumer_connect_async(mImpl, out err)) {
            throw new DatafeedException(ErrorCode.Unknown, "ConnectAsync", "The wrapper encountered an error");
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "ConnectAsycn", "Failed to start async connection");
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_connect_version(IntPtr c, bool async_connect, IntPtr version, IntPtr platform, out ErrorCode err);
    ///<summary>
    ///Connects to the server(s) specified in the configuration file or server string
    ///with the specified version and platform.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public void Connect(bool async, string version, string platform) {
        // This single overload covers both the blocking and the async connect, passing version and
        // platform through. Null version or platform is sent as "".
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        RTVersion.PrintVersion();
        IntPtr c_version = Marshal.StringToHGlobalAnsi(version ?? "");
        IntPtr c_platform = Marshal.StringToHGlobalAnsi(platform ?? "");
        ErrorCode err;
        try {
            if(!RT_Consumer_connect_version(mImpl, async, c_version, c_platform, out err)) {
                throw new DatafeedException(ErrorCode.Unknown, "Connect", $"The wrapper encountered an error, async: {async} version: {version} platform: {platform}" );
            }
        } finally {
            Marshal.FreeHGlobal(c_platform);
            Marshal.FreeHGlobal(c_version);
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "Connect", $"Failed to connect, async: {async} version: {version} platform: {platform}");
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_workstation_connect(IntPtr c, out ErrorCode err);
    ///<summary>
    ///Connect and login to fds workstation
    ///</summary>
    ///<remarks>
    ///The Application Login Dialog window will appear to allow application login into CyveLia Workstation.
    ///If another application or identity provider is already logged in, the Application Login Dialog will not appear.
    ///It is up to other application to make sure it is properly logged out first.
    ///</remarks>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE; any connection type</threadsafety>
    public void ConnectToWorkstation() {
        //Make sure RTConsumer has not been disposed
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        ErrorCode err;
        //Make the native call to connect to the workstation
        if(!RT_Consumer_workstation_connect(mImpl, out err)) {
            throw new DatafeedException(ErrorCode.Unknown, "ConnectToWorkstation", "The wrapper encountered an error");
        }
        //If the native call reported anything but NoError, throw exception
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "ConnectToWorkstation", "Failed to connect to workstation");
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_workstation_connect_username(IntPtr c, IntPtr user, out ErrorCode err);
    ///<summary>
    ///Connect and login to CyveLia Workstation with the given user name.
    ///</summary>
    ///<remarks>
    ///This overload of the ConnectToWorkstation function allows specification of the username to use to log into
    ///CyveLia Workstation. This username will be used instead of the application name used to log into Workstation.
    ///</remarks>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE; any connection type</threadsafety>
    public void ConnectToWorkstation(string user) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        // A null user is sent as "". The copy is freed as soon as the native call returns.
        IntPtr c_user = Marshal.StringToHGlobalAnsi(user ?? "");
        ErrorCode err;
        try {
            if(!RT_Consumer_workstation_connect_username(mImpl, c_user, out err)) {
                throw new DatafeedException(ErrorCode.Unknown, "ConnectToWorkstation", "The wrapper encountered an error, user: " + user);
            }
        } finally {Marshal.FreeHGlobal(c_user);}
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "ConnectToWorkstation", "Failed to connect to workstation, user: "+user);
        }
    }
    
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_workstation_connect_async(IntPtr c, out ErrorCode err);
    ///<summary>
    ///Connect and login to CyveLia Workstation asynchronously.
    ///</summary>
    ///<remarks>
    ///The connection to CyveLia Workstation will use asynchronous connection methods which will instantly return control to code.
    ///This is useful in connecting Workstation asynchronously, along with connecting to DataServer on GUI based applications to avoid freezing the UI.
    ///</remarks>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE; any connection type</threadsafety>
    public void ConnectToWorkstationAsync() {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        ErrorCode err;
        if(!RT_Consumer_workstation_connect_async(mImpl, out err)) {
            throw new DatafeedException(ErrorCode.Unknown, "ConnectToWorkstationAsync", "The wrapper encountered an error");
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "ConnectToWorkstationAsync", "Failed to start async connection to workstation");
        }
    }
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_workstation_connect_async_username(IntPtr c, IntPtr user, out ErrorCode err);
    ///<summary>
    ///Connect and login to CyveLia Workstation asynchronously with the given user name.
    ///</summary>
    ///<remarks>
    ///This overload of the ConnectToWorkstation function allows specification of the username to use to log into
    ///CyveLia Workstation. This username will be used instead of the application name used to log into Workstation.
    ///Additionally, the connection to CyveLia Workstation will use asynchronous connection methods which will instantly return control to code.
    ///This is useful in connecting Workstation asynchronously, along with connecting to DataServer on GUI based applications to avoid freezing the UI.
    ///</remarks>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE; any connection type</threadsafety>
    public void ConnectToWorkstationAsync(string user) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        IntPtr c_user = Marshal.StringToHGlobalAnsi(user ?? "");
        ErrorCode err;
        try {
            if(!RT_Consumer_workstation_connect_async_username(mImpl, c_user, out err)) {
                throw new DatafeedException(ErrorCode.Unknown, "ConnectToWorkstationAsync", "The wrapper encountered an error, user: " + user);
            }
        } finally { Marshal.FreeHGlobal(c_user); }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "ConnectToWorkstationAsync", "Failed to connect to workstation, user: "+user);
        }
    }



    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_disconnect(IntPtr c, out ErrorCode err);
    ///<summary>
    ///Disconnects from all connections
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public ErrorCode Disconnect() {
        // The default consumer forwards to FDF. Its own subscriptions table is null, which is why
        // the clears below use ?.
        if(defaultConsumer) return FDF.Disconnect();
        if(disposed) throw new ObjectDisposedException("RTConsumer");

        ErrorCode ec;
        if(!RT_Consumer_disconnect(mImpl, out ec)) {
            throw new DatafeedException(ErrorCode.Unknown, "Disconnect", "The wrapper encountered an error");
        }
        // Local subscriptions are dropped only when the native disconnect succeeds. Unlike most
        // members here, the error code is returned rather than thrown.
        if(ec == ErrorCode.NoError) {
            using(new ConsumerLockGuard(this)) {
                subscriptions?.Clear();
            }
        }
        return ec;
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_disconnect_keep_registration(IntPtr c, out ErrorCode err);
    ///<summary>
    ///Disconnects from all connections
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public ErrorCode Disconnect(bool keepRegistrations) {
        // A false flag takes the plain Disconnect path, so from here on the subscription table is
        // kept for the next connection.
        if(!keepRegistrations) { return Disconnect(); }

        if(defaultConsumer) return FDF.Disconnect(keepRegistrations);
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        
        ErrorCode ec;
        if(!RT_Consumer_disconnect_keep_registration(mImpl, out ec)) {
            throw new DatafeedException(ErrorCode.Unknown, "Disconnect", $"The wrapper encountered an error, keepRegistrations: {keepRegistrations}");
        }
        if(!keepRegistrations && ec == ErrorCode.NoError) {
            using(new ConsumerLockGuard(this)) {
                subscriptions?.Clear();
            }
        }
        return ec;
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_is_connected(IntPtr c, out bool connected);
    ///<summary>
    ///Obtains the current connection status
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public bool IsConnected {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            bool connected;
            if(!RT_Consumer_is_connected(mImpl, out connected)) {
                throw new DatafeedException(ErrorCode.Unknown, "IsConnected.Get", "The wrapper encountered an error");
            }
            return connected;
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_get_connected_host(IntPtr c, out IntPtr host);
    ///<summary>
    ///Retrieves the url (host:port) of the host we are currently connected to (or connecting to).
    ///If DataServer is down and using pass through security empty might be returned
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public string ConnectedHost {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            IntPtr host;
            if(!RT_Consumer_get_connected_host(mImpl, out host)) {
                throw new DatafeedException(ErrorCode.Unknown, "ConnectedToHost.get", "The wrapper encountered an error");
            }
            // A null host pointer yields "" rather than null.
            if(host == IntPtr.Zero) {
                return "";
            }
            // No length is passed here, so the native string must be null-terminated.
            return Marshal.PtrToStringAnsi(host);
        }
    }
}

/************************************************************
 * Notify Callbacks
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void NotifyDelegate_C(IntPtr closure);
    
    [Obsolete("This callback has potential deadlocking issues if consumer methods are called in the callback")]
    public NotifyDelegate NotifyFunction {
        get {
            if(defaultConsumer) return FDF.NotifyFunction;//[Obsolete]
            if(disposed) throw new ObjectDisposedException("RTConsumer");

            return mNotifyDelegate;
        }
        set {
            if(defaultConsumer) { FDF.NotifyFunction = value; return; }//[Obsolete]
            if(disposed) throw new ObjectDisposedException("RTConsumer");

            // Only the managed field changes. The native hook was pointed at NotifyWrapper once in
            // SetupCallbacks, so the new delegate is used from the next notify on.
            mNotifyDelegate = value;
        }
    }

    [Obsolete("These callbacks have potential deadlocking issues if consumer methods are called from the callbacks")] //[Obsolete]
    public NotifyDelegate SetNotifyFunction(NotifyDelegate notifyFunction, NotifyDelegate threadCreateFunction, NotifyDelegate threadDestroyFunction) {
        if(defaultConsumer) return FDF.SetNotifyFunction(notifyFunction, threadCreateFunction, threadDestroyFunction);//[Obsolete]
        if(disposed) throw new ObjectDisposedException("RTConsumer");//[Obsolete]

        // Only the previous notify delegate is returned. The previous thread-create and
        // thread-destroy delegates are replaced without being handed back.
        NotifyDelegate prev = mNotifyDelegate;
        mNotifyDelegate = notifyFunction;
        mThreadCreateNotifyDelegate = threadCreateFunction;
        mThreadDestroyNotifyDelegate = threadDestroyFunction;
        return prev;
    }
    
    private NotifyDelegate
        mNotifyDelegate, 
        mThreadCreateNotifyDelegate, 
        mThreadDestroyNotifyDelegate;

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_notify_function(IntPtr c, IntPtr notify_fxn, IntPtr closure, out IntPtr old_fxn);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_notify_functions(IntPtr c, IntPtr notify_fxn, IntPtr closure, IntPtr thread_create_fxn, IntPtr thread_destroy_fxn, out IntPtr old_closure, out IntPtr old_fxn);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_get_notify_socket(IntPtr c, IntPtr notify_socket, out ErrorCode err);

    NotifyDelegate_C notifyCb;
    NotifyDelegate_C threadCreateCb;
    NotifyDelegate_C threadDestroyCb;

    /// <summary>
    /// Registers the managed wrappers with the native consumer once, at construction. The native
    /// side keeps only raw function pointers, so each delegate is stored in a field. A delegate
    /// held only in a local could be collected while native code still calls through its pointer.
    /// Both registrations pass IntPtr.Zero as closure because the wrappers are instance methods and
    /// already carry this consumer.
    /// </summary>
    private bool SetupCallbacks() {
        bool retVal = true;
        
        //Control Messages
        controlCbWrapper = new ControlMessageDelegate_C(ControlMessageWrapper);
        // controlCbWrapper must stay assigned for as long as the native consumer exists, since
        // this pointer is only valid while that delegate is reachable.
        IntPtr fptrControlCbWrapper = Marshal.GetFunctionPointerForDelegate(controlCbWrapper);

        retVal = RT_Consumer_set_connection_ctrl_cb(mImpl, fptrControlCbWrapper, IntPtr.Zero, out IntPtr prevClosure);

        notifyCb = new NotifyDelegate_C(NotifyWrapper);
        IntPtr fptrNotifyCb = Marshal.GetFunctionPointerForDelegate(notifyCb);
        
        threadCreateCb = new NotifyDelegate_C(ThreadCreateNotifyWrapper);
        IntPtr fptrThreadCreateCb = Marshal.GetFunctionPointerForDelegate(threadCreateCb);
        
        threadDestroyCb = new NotifyDelegate_C(ThreadDestroyNotifyWrapper);
        IntPtr fptrThreadDestroyCb = Marshal.GetFunctionPointerForDelegate(threadDestroyCb);

        // After this call the native notify, thread-create and thread-destroy hooks point at the
        // three wrappers below. Changing the user's notify delegates later only swaps managed
        // fields and needs no further native call.
        retVal &= RT_Consumer_set_notify_functions(mImpl, fptrNotifyCb, IntPtr.Zero, fptrThreadCreateCb, fptrThreadDestroyCb, out IntPtr prevClosure2, out IntPtr prevNotify);

        return retVal;
    }

    /// <summary>
    /// These wrappers run without ConsumerLockGuard, on whatever thread the native side calls them
    /// from. A null delegate makes the call a no-op.
    /// </summary>
    private void NotifyWrapper(IntPtr closure) {
        if(mNotifyDelegate != null) mNotifyDelegate();
    }
    private void ThreadCreateNotifyWrapper(IntPtr closure) {
        if(mThreadCreateNotifyDelegate != null) mThreadCreateNotifyDelegate();
    }
    private void ThreadDestroyNotifyWrapper(IntPtr closure) {
        if(mThreadDestroyNotifyDelegate != null) mThreadDestroyNotifyDelegate();
    }
}

    /************************************************************
     * MSWIN Dispatch Windows
     ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_create_mswin_dispatch_window(IntPtr c, out ErrorCode err);

    ///<summary>
    ///Creates a window with a message handlers for store update messages.  
    ///This, in combination with use of Dispatch(), allows the application to respond to messages on a per-thread basis.
    ///(normally, callbacks can only be called from a dispatch call-- however if an operating system level window is present,
    ///these messages can be handled by that window, and therefore, can show up on a per thread basis)
    ///Note: This method is only available on Windows OS
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public void CreateMswinDispatchWindow() {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        ErrorCode err;
        if(!RT_Consumer_create_mswin_dispatch_window(mImpl, out err)) {
            throw new DatafeedException(ErrorCode.Unknown, "CreateMswinDispatchWindow", "The wrapper encountered an error");
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "CreateMswinDispatchWindow", "Failed to create mswin dispatch window");
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_destroy_mswin_dispatch_window(IntPtr c, out ErrorCode err);
    ///<summary>
    ///Destroys the window created by CreateMswinDispatchWindow.
    ///Note: This method is only available on Windows OS
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public void DestroyMswinDispatchWindow() {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        ErrorCode err;
        if(!RT_Consumer_destroy_mswin_dispatch_window(mImpl, out err)) {
            throw new DatafeedException(ErrorCode.Unknown, "DestroyMswinDispatchWindow", "The wrapper encountered an error");
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "DestroyMswinDispatchWindow", "Failed to destroy mswin dispatch window");
        }
    }
}

/************************************************************
 * Dispatchers
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_dispatch(IntPtr c, out ErrorCode err);

    ///<summary>
    ///Dispatches notification of all changed subscriptions. Dispatch will not return until all new messages have been dispatched,
    ///and all message handlers have returned.
    ///If a callback triggers a call to Cancel, the cancellation would occur at the end of the current dispatch.
    ///(if Dispatch is not called, Cancel will still work as intended;
    ///calls to Dispatch introduce an opportunity for the canceled callback to be fired on a background thread.)
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public void Dispatch() {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        ErrorCode err;
        if(!RT_Consumer_dispatch(mImpl, out err)) {
            throw new DatafeedException(ErrorCode.Unknown, "Dispatch", "The wrapper encountered an error");
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "Dispatch", "Failed to dispatch");
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_dispatch_with_timeout(IntPtr c, int max_wait_time_ms, out ErrorCode err);
    ///<summary>
    ///Similar to Dispatch, however if no messages are recieved before the timeout expires then this method will return.
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public void Dispatch(int millisecondsTimeout) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        ErrorCode err;
        // millisecondsTimeout is passed on unchanged with no range check here, so zero and
        // negative values are interpreted by the native side.
        if(!RT_Consumer_dispatch_with_timeout(mImpl, millisecondsTimeout, out err)) {
            throw new DatafeedException(ErrorCode.Unknown, "Dispatch", $"The wrapper encountered an error, millisecondsTimout: {millisecondsTimeout}");
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "Dispatch", $"Failed to dispatch, millisecondsTimeout: {millisecondsTimeout}");
        }
    }
}

/************************************************************
 * OnMessage
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void OnMessageDelegate_C(int tag, IntPtr msg, IntPtr rec, IntPtr closure);

    private OnMessageDelegate_C onMsg = null;

    /// <summary>
    /// Native entry point for every subscription message. The subscription is looked up by tag
    /// under the consumer lock, and its handler also runs while the lock is held. Request, Cancel
    /// and Disconnect take the same lock to change the table, so they cannot change it in the
    /// middle of a delivery.
    /// </summary>
    private void OnMessageWrapper(int tag, IntPtr msg, IntPtr rec, IntPtr closure) {
        //Thread-safe: getter
        using(new ConsumerLockGuard(this)) {
            // Any tag not in the table, including one already removed by Cancel or cleared by
            // Disconnect, is logged at Debug and dropped without touching the message counters.
            if(!subscriptions.ContainsKey(tag)) {
                RTLogger.Log(LogLevel.Debug,$"Message received for tag {tag} which has no associated subscription. Tag count: {subscriptions.Keys.Count}\n");
                return;
            }
            // These static counters are shared by every consumer. Messages dropped above are never
            // counted.
            s_totalGotMsgs++;
            s_totalHandledMsgs++;

            //Wrap IntPtr objects
            RTMessage rMsg = new RTMessage(msg);
            RTRecord rRec = new RTRecord(rec);

            ((RTSubscription)subscriptions[tag])?.MessageHandler(rMsg, rRec);
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_request(IntPtr c, IntPtr req, IntPtr msg_cb, IntPtr closure, out int tag, out ErrorCode err);
        
    ///<summary>Make a subscription request. </summary>
    ///<remarks>
    ///IMPORTANT: msg will be deallocated as soon as the function returns.
    ///rec will be deallocated as soon as the function returns.
    ///If the msg should be referenced after the function returns, subscribe to the Store
    ///and set the UpdateCallback
    ///</remarks>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>Depends on connection type</threadsafety>
    public RTSubscription Request(RTRequest req, OnMessageDelegate callback) {
        // The default consumer forwards to FDF, because its wrapper has no subscriptions table to
        // record the tag in.
        if(defaultConsumer) return FDF.Request(req, callback);
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        // A null request is reported as a DatafeedException with ErrorCode.Inval wrapping
        // ArgumentNullException, not as a bare ArgumentNullException.
        if(req == null) throw new DatafeedException(ErrorCode.Inval, "Request", "req cannot be null", new ArgumentNullException("req"));
        // A disposed request is rejected before its handle can reach native code.
        if(req.disposed) throw new ObjectDisposedException("RTRequest");

        RTSubscription sub = new RTSubscription(req, this, callback);

        using(new ConsumerLockGuard(this)) {
            //Initialize onMsg if not done before
            if(onMsg == null) { onMsg = new OnMessageDelegate_C(OnMessageWrapper); }
        }

        //Create IntPtr callback to C object
        IntPtr fptrOnMsgUserCb = Marshal.GetFunctionPointerForDelegate(onMsg);

        int tag;
        ErrorCode err;

        // The request is made under the lock, so a message for the new tag waits until its
        // subscription is in the table.
        using(new ConsumerLockGuard(this)) {
            // The closure is IntPtr.Zero, so routing a message back to its RTSubscription relies
            // entirely on the tag this call returns.
            if(!RT_Consumer_request(mImpl, req.mImpl, fptrOnMsgUserCb, IntPtr.Zero, out tag, out err)) {
                throw new DatafeedException(ErrorCode.Unknown, "Request", $"The wrapper encountered an error, req: {req} callback: {callback}");
            }
            // The tag is set on the subscription before it becomes the table key, so sub.Tag and the
            // key always agree.
            sub.Tag = tag;

            // Hashtable.Add throws ArgumentException if the tag is already present. The entry is
            // stored when err is NoError, NoServ or NoConn, so a request queued with NoServ or
            // NoConn already has its subscription in place when its messages arrive.
            if(err == ErrorCode.NoError || err == ErrorCode.NoServ || err == ErrorCode.NoConn) {
                subscriptions.Add(tag, sub);
            }
        }

        // NoServ and NoConn are not failures. The native side has queued the request, so only a
        // warning is logged and the subscription is still returned.
        switch(err) {
            case ErrorCode.NoError: break;
            case ErrorCode.NoServ: RTLogger.Log(LogLevel.Warning, $"Unknown service, request queued, req: {req} callback: {callback}"); break;
            case ErrorCode.NoConn: RTLogger.Log(LogLevel.Warning, $"Not connected, request queued, req: {req} callback: {callback}"); break;
            default: throw new DatafeedException(err, "Request", $"Failed to make request, req: {req} callback: {callback}");
        }
        return sub;
    }

    /// <summary>
    /// Updates the <see cref="OnMessageDelegate"/> used when a message arrives for this subscription. 
    /// This is threadsafe; 
    /// whichever thread is currently running messages won't switch callbacks in the middle of an on-message callback.
    /// Make sure to dispose of any allocated resources (such as the IDisposable object <paramref name="callback"/>) assigned in the closure of the existing callback.
    /// </summary>
    public void UpdateCallback(RTSubscription sub, OnMessageDelegate callback) {
        if(sub == null) {
            throw new DatafeedException(ErrorCode.Inval, "UpdateCallback", "sub cannot be null", new ArgumentNullException("sub"));
        }
        // Null is rejected with ErrorCode.Inval, wrapping ArgumentNullException, before the
        // subscription is touched. The swap itself is done by the subscription.
        sub.UpdateCallback(callback);
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_update_cb(IntPtr c, int tag, IntPtr msg_cb, IntPtr closure, out IntPtr old_closure, out ErrorCode err);

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_cancel(IntPtr c, int tag, out ErrorCode err);
    ///<summary> Cancel an existing subscription </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    public void Cancel(RTSubscription sub) {
        if(defaultConsumer) { FDF.Cancel(sub); return; }

        if(disposed) throw new ObjectDisposedException("RTConsumer");
        if(sub == null) throw new DatafeedException(ErrorCode.Inval, "Cancel", "sub cannot be null", new ArgumentNullException("sub"));
        // sub.Tag only has meaning in the table of the consumer that issued it. A subscription
        // from another consumer is rejected here, before any native call.
        if(sub.consumer != this) throw new DatafeedException(ErrorCode.Inval, "Cancel", "Unable to cancel sub which belongs to a different consumer. Make sure Cancel is being called on the consumer that created the subscription");

        ErrorCode err;
        if(!RT_Consumer_cancel(mImpl, sub.Tag, out err)) {
            throw new DatafeedException(ErrorCode.Unknown, "Cancel", $"The wrapper encountered an error, sub: {sub}");
        }
        // Only a successful native cancel marks the subscription unsubscribed and removes its tag.
        // On any other code the entry stays in the table and the exception below is thrown.
        if(err == ErrorCode.NoError) {
            sub.IsSubscribed = false;
            using(new ConsumerLockGuard(this)) {
                subscriptions.Remove(sub.Tag);
            }
        }

        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "Cancel", $"Error while canceling subscription: {sub}");
        }
    }
}

/************************************************************
 * Locking Methods
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_lock(IntPtr c, out ErrorCode err);

    ///<summary> Block the dispatch thread from invoking callbacks. </summary>
    ///<remarks>
    ///While locked, the default and only dispatch thread is locked. Calls to Dispatch are thus locked until Unlock is called.
    ///</remarks>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>Depends on connection type</threadsafety>
    public void Lock() {
        // This takes the same native lock as ConsumerLockGuard. While it is held, a guarded member
        // such as Request or Cancel called from another thread waits until Unlock.
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        ErrorCode err;
        if(!RT_Consumer_lock(mImpl, out err)) {
            throw new DatafeedException(ErrorCode.Unknown, "Lock", "The wrapper encountered an error");
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "Lock", "Failed to lock");
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_unlock(IntPtr c, out ErrorCode err);

    ///<summary> Unblock the dispatch thread to allow invokation of callbacks </summary>
    ///<remarks>
    ///When Unlocked, the dispatch thread can be locked calls to Dispatch will not be locked.
    ///</remarks>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public void Unlock() {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        ErrorCode err;
        if(!RT_Consumer_unlock(mImpl, out err)) {
            throw new DatafeedException(ErrorCode.Unknown, "Unlock", "The wrapper encountered an error");
        }
        switch(err) {
            case ErrorCode.NoError: return;
            default: throw new DatafeedException(err, "Unlock", "Failed to unlock");
        }
    }
}

/************************************************************
 * Get Record
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_get_record(IntPtr c, int tag, IntPtr rec_out, out ErrorCode err);

    ///<summary>Get the last seen record on a subscription</summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>Should be threadsafe, depends on connection type</threadsafety>
    public RTRecord GetRecord(RTSubscription sub) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        if(sub == null) throw new DatafeedException(ErrorCode.Inval, "GetRecord", "sub cannot be null", new ArgumentNullException("sub"));

        // rec.mImpl is filled in place by the native call.
        RTRecord rec = new RTRecord();
        ErrorCode err;
        //Call Native method
        if(!RT_Consumer_get_record(mImpl, sub.Tag, rec.mImpl, out err)) {
            throw new DatafeedException(ErrorCode.Unknown, "GetRecord", $"The wrapper encountered an error, sub: {sub}");
        }
        switch(err) {
            case ErrorCode.NoError: break;
            //Record not ready yet
            case ErrorCode.NotFound:
                rec = new RTRecord();
                throw new DatafeedException(ErrorCode.NotFound, "GetRecord", $"The Record for {sub.Key} has not arrived. sub: {sub}");
            default: throw new DatafeedException(err, "GetRecord", "Failed to fetch record");
        }
        return rec;
	}
}

/************************************************************
 * Misc Getters
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_get_services(IntPtr c, IntPtr msg, out uint size);

    ///<summary> Returns a List of strings with available services from the server </summary>
    ///<remarks> Service Names are not known until after a connection is made to the server. 
    ///You can safely switch from Disconnect/Connect ? without the Services list being 
    ///destroyed.</remarks>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public List<string> Services {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");

            List<string> vals = new List<string>();

            //RT_Consumer_get_services will allocate msg dynamically if needed
            RTMessage rmsg = new RTMessage();

            try {
                uint numServices;

                if(!RT_Consumer_get_services(mImpl, rmsg.mImpl, out numServices)) {
                    throw new DatafeedException(ErrorCode.Unknown, "Services.get", "The wrapper encountered an error");
                }
                
                //Build out vals
                if(rmsg.mImpl != IntPtr.Zero) {
                    // numServices bounds the read: for example, 3 reads indexes 0, 1 and 2.
                    for(int i = 0; i < numServices; i++) {
                        vals.Add(rmsg.GetByIndex(i).Value);
                    }
                }
            } finally {
                rmsg.Dispose();
            }

            return vals;
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_message_queue_size(IntPtr c, out uint size);

    ///<summary> Returns the number of messages in the dispatcher's message queue. </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE; returns counter, not of type atomic</threadsafety>
    public ulong MessageQueueSize {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            uint size;
            if(!RT_Consumer_message_queue_size(mImpl, out size)) {
                throw new DatafeedException(ErrorCode.Unknown, "MessageQueueSize.get", "The wrapper encountered an error");
            }
            // The native count is a 32-bit uint widened to ulong, so the value never exceeds
            // 4294967295.
            return size;
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_avg_msg_age_in_queue(IntPtr c, out double age);

    ///<summary> Returns the average time (in milliseconds) that messages have been waiting in the message queue. </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE; returns counter, not of type atomic</threadsafety>
    public double AverageMessageAge {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            double age;
            if(!RT_Consumer_avg_msg_age_in_queue(mImpl, out age)) {
                throw new DatafeedException(ErrorCode.Unknown, "AverageMessageAge.get", "The wrapper encountered an error");
            }
            return age;
        }
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_msg_count(IntPtr c, out ulong size);

    ///<summary> Returns a total count of the number of messages that have been dispatched (regardless of whether they are still in the message queue. </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE; returns counter, not of type atomic</threadsafety>
    public ulong MessagesDispatched {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            ulong size;
            if(!RT_Consumer_msg_count(mImpl, out size)) {
                throw new DatafeedException(ErrorCode.Unknown, "MessagesDispatched.get", "The wrapper encountered an error");
            }
            return size;
        }
    }
}

/************************************************************
 * CallbackWarnTimeThreshold
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_get_cb_warn_time_threshold(IntPtr c, out uint threshold);

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_cb_warn_time_threshold(IntPtr c, uint size);

    ///<summary> Get or set the threshold (in milliseconds) for below which an callback clock warning will be printed. </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE; returns counter, not of type atomic</threadsafety>
    public uint CallbackWarnTimeThreshold {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            uint threshold;
            if(!RT_Consumer_get_cb_warn_time_threshold(mImpl, out threshold)) {
                throw new DatafeedException(ErrorCode.Unknown, "UserHandlerTimeThreshold.get", "The wrapper encountered an error");
            }
            return threshold;
        }
        set {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            if(!RT_Consumer_set_cb_warn_time_threshold(mImpl, value)) {
                throw new DatafeedException(ErrorCode.Unknown, "UserHandlerTimeThreshold.set", $"The wrapper encountered an error, value: {value}");
            }
        }
    }
}

/************************************************************
 * AverageUserHandlerTime
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_avg_cb_time(IntPtr c, out double time);

    ///<summary> Returns the average amount of time (in milliseconds) that the user's message handler functions take to run. </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE; returns counter, not of type atomic</threadsafety>
    public double AverageUserHandlerTime {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            double time;
            if(!RT_Consumer_avg_cb_time(mImpl, out time)) {
                throw new DatafeedException(ErrorCode.Unknown, "AverageUserHandlerTime.get", "The wrapper encountered an error");
            }
            return time;
        }
    }
}

    
/************************************************************
 * UserHandlerCallCount
 ***********************************************************/
public partial class RTConsumer: IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_cb_count(IntPtr c, out ulong size);

    ///<summary> Returns the total number of times the user's message handlers have been called over the course of the program </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE; returns counter, not of type atomic</threadsafety>
    public ulong UserHandlerCallCount {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            ulong size;
            if(!RT_Consumer_cb_count(mImpl, out size)) {
                throw new DatafeedException(ErrorCode.Unknown, "UserHandlerCallCount.get", "The wrapper encountered an error");
            }
            return size;
        }
    }
}

/************************************************************
 * BytesReadCount
 ***********************************************************/
public partial class RTConsumer: IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_get_bytes_read_count(IntPtr c, out ulong size);

    ///<summary> Returns a total count of the number of bytes that have been read from this consumer's connection </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE; returns counter, not of type atomic</threadsafety>
    public ulong BytesReadCount {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            ulong size;
            if(!RT_Consumer_get_bytes_read_count(mImpl, out size)) {
                throw new DatafeedException(ErrorCode.Unknown, "BytesReadCount.get", "The wrapper encountered an error");
            }
            return size;
        }
    }
}

/************************************************************
 * SendUnchangedFields
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_get_send_unchanged_fields(IntPtr c, out bool enabled);

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_send_unchanged_fields(IntPtr c, bool enable);

    ///<summary> Whether or not putting back a field (or fields) with the same value will cause a redisplay message to be sent on the stream. </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public bool SendUnchangedFields {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            bool enabled;
            if(!RT_Consumer_get_send_unchanged_fields(mImpl, out enabled)) {
                throw new DatafeedException(ErrorCode.Unknown, "SendUnchangedFields.get", "The wrapper encountered an error");
            }
            return enabled;
        }
        set {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            if(!RT_Consumer_set_send_unchanged_fields(mImpl, value)) {
                throw new DatafeedException(ErrorCode.Unknown, "SendUnchangedField.set", $"The wrapper encountered an error, value: {value}");
            }
        }
    }
}

/************************************************************
 * HttpProxy
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_http_proxy(IntPtr c, IntPtr proxy_host, out bool was_set);

    ///<summary> Parses and sets an http proxy for the consumer to connect to a server through. If it's already connecting (or connected), this won't do anything. </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public bool SetHttpProxy(string proxyHost) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        IntPtr c_proxyHost = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
        bool wasSet;
        try {
            if(!RT_Consumer_set_http_proxy(mImpl, c_proxyHost, out wasSet)) {
                throw new DatafeedException(ErrorCode.Unknown, "SetHttpProxy", "The wrapper encountered an error, proxy_host: " + proxyHost);
            }
        }finally{ Marshal.FreeHGlobal(c_proxyHost); }
        return wasSet;
    }
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_http_proxy_with_password(IntPtr c, IntPtr proxy_host, IntPtr proxy_user, IntPtr proxy_password, out bool was_set);

    ///<summary> Parses and sets an http proxy for the consumer to connect to a server through. If it's already connecting (or connected), this won't do anything. </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public bool SetHttpProxy(string proxyHost, string proxyUser, string proxyPassword) {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        IntPtr c_proxyHost = Marshal.StringToHGlobalAnsi(proxyHost ?? "");
        IntPtr c_proxyUser = Marshal.StringToHGlobalAnsi(proxyUser ?? "");
        IntPtr c_proxyPassword = Marshal.StringToHGlobalAnsi(proxyPassword ?? "");
        bool wasSet;
        try {
            if(!RT_Consumer_set_http_proxy_with_password(mImpl, c_proxyHost, c_proxyUser, c_proxyPassword, out wasSet)) {
                throw new DatafeedException(ErrorCode.Unknown, "SetHttpProxy", "The wrapper encountered an error, proxy_host: " + proxyHost + ", proxy_user: " + proxyUser);
            }
        } finally {
            Marshal.FreeHGlobal(c_proxyPassword);
            Marshal.FreeHGlobal(c_proxyUser);
            Marshal.FreeHGlobal(c_proxyHost);
        }
        return wasSet;
    }
}

/************************************************************
 * High Water Mark
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_set_high_water_mark(IntPtr c, uint high_water_mark);

    ///<summary> Sets the maximum number of messages that should be buffered in memory while waiting for the dispatch thread</summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public uint HighWaterMark {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            uint high_water_mark;
            if(!RT_Consumer_get_high_water_mark(mImpl, out high_water_mark)) {
                throw new DatafeedException(ErrorCode.Unknown, "HighWaterMark.get", "The wrapper encountered an error");
            }
            return high_water_mark;
        }
        set {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            if(!RT_Consumer_set_high_water_mark(mImpl, value)) {
                throw new DatafeedException(ErrorCode.Unknown, "HighWaterMark.set", $"The wrapper encountered an error, value: {value}");
            }
        }
    }
}

/************************************************************
 * ClearQueue
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_get_high_water_mark(IntPtr c, out uint high_water_mark);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_clear_queue(IntPtr c);
    
    ///<summary> Clears the queue of any messages that have already been buffered but not passed to the user yet</summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public void ClearQueue() {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        if(!RT_Consumer_clear_queue(mImpl)) {
            throw new DatafeedException(ErrorCode.Unknown, "ClearQueue", "The wrapper encountered an error");
        }
    }
}

    
/************************************************************
 * Feature Methods
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_enable_Level2Feature(IntPtr c, out bool success);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_disable_Level2Feature(IntPtr c, out bool success);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_is_Level2Feature_enabled(IntPtr c, out bool is_active);

    ///<summary>
    ///Retrieves if the consumer will ask for level 2 data
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public bool Level2Enabled {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            bool enabled;
            if(!RT_Consumer_is_Level2Feature_enabled(mImpl, out enabled)) {
                throw new DatafeedException(ErrorCode.Unknown, "Level2Enabled.get", "The wrapper encountered an error");
            }
            return enabled;
        }

        /// <summary>
        ///Enables or Disables level 2 (only has an effect when giving time and sales data to the consumer)(default off)
        /// </summary>
        ///<exception cref="DatafeedException"/>
        ///<exception cref="ObjectDisposedException"/>
        ///<threadsafety>SAFE</threadsafety>
        set {
            // The bool result of the enable or disable call is dropped. Read Level2Enabled
            // afterwards to see the effective state.
            if(value) this.EnableLevel2Feature();
            else this.DisableLevel2Feature();
        }
    }

    /// <summary>
    ///Enables level 2 (only has an effect when giving time and sales data to the consumer)(default off)
    /// </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    private bool EnableLevel2Feature() {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        bool success;
        if(!RT_Consumer_enable_Level2Feature(mImpl, out success)) {
            throw new DatafeedException(ErrorCode.Unknown, "EnableLevel2Feature", "The wrapper encountered an error");
        }
        return success;
    }

    /// <summary>
    ///Disables level 2 (only has an effect when giving time and sales data to the consumer)(default off)
    /// </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    private bool DisableLevel2Feature() {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        bool success;
        if(!RT_Consumer_disable_Level2Feature(mImpl, out success)) {
            throw new DatafeedException(ErrorCode.Unknown, "DisableLevel2Feature", "The wrapper encountered an error");
        }
        return success;
    }

    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_enable_OptGreeksFeature(IntPtr c, out bool success);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_disable_OptGreeksFeature(IntPtr c, out bool success);
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_is_OptGreeksFeature_enabled(IntPtr c, out bool is_active);

    ///<summary>
    ///Retrieves if the consumer will ask for Option Greeks data
    ///</summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    public bool OptionsGreeksEnabled {
        get {
            if(disposed) throw new ObjectDisposedException("RTConsumer");
            bool enabled;
            if(!RT_Consumer_is_OptGreeksFeature_enabled(mImpl, out enabled)) {
                throw new DatafeedException(ErrorCode.Unknown, "OptionsGreeksEnabled.get", "The wrapper encountered an error");
            }
            return enabled;
        }

        ///<summary>
        ///Enables or Disables Option Greeks data (default off)
        ///</summary>
        ///<exception cref="DatafeedException"/>
        ///<exception cref="ObjectDisposedException"/>
        ///<threadsafety>SAFE</threadsafety>
        set {
            // As with Level2Enabled, the result is dropped. Read OptionsGreeksEnabled afterwards
            // to confirm the state.
            if(value) this.EnableOptionsGreeksFeature();
            else this.DisableOptionsGreeksFeature();
        }
    }

    /// <summary>
    ///Enables Option Greeks data (default off)
    /// </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    private bool EnableOptionsGreeksFeature() {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        bool success;
        if(!RT_Consumer_enable_OptGreeksFeature(mImpl, out success)) {
            throw new DatafeedException(ErrorCode.Unknown, "EnableOptionsGreeksFeature", "The wrapper encountered an error");
        }
        return success;
    }

    /// <summary>
    ///Disables Option Greeks data (default off)
    /// </summary>
    ///<exception cref="DatafeedException"/>
    ///<exception cref="ObjectDisposedException"/>
    ///<threadsafety>SAFE</threadsafety>
    private bool DisableOptionsGreeksFeature() {
        if(disposed) throw new ObjectDisposedException("RTConsumer");
        bool success;
        if(!RT_Consumer_disable_OptGreeksFeature(mImpl, out success)) {
            throw new DatafeedException(ErrorCode.Unknown, "DisableOptionsGreeksFeature", "The wrapper encountered an error");
        }
        return success;
    }
}

/************************************************************
 * Tags
 ***********************************************************/
public partial class RTConsumer : IDisposable {
    [DllImport(RTConsumer.RTLIB)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RT_Consumer_get_next_tag(IntPtr c, int tag_after, IntPtr ignore, out int next);
}

}
