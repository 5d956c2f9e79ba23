/*
 * Declares the status codes that the native fire library returns, and the P/Invoke entry points
 * into that library. RTConsumer compares native results against these codes. When it does not
 * tolerate a nonzero result, it casts it to ErrorCode and throws a DatafeedException. Each extern
 * in StaticWrapper passes its handles and strings as plain int values and returns an int.
 */
using System.Runtime.InteropServices;

namespace fire
{
	/// <summary>
	/// Zero means success, and errors are negative. RTConsumer.dispatch treats SEND_TIME_OUT as
	/// fatal only if the consumer was connected before the call. It returns quietly on
	/// TRANSPORT_ERROR. It throws on any other nonzero code only while the consumer is still
	/// connected.
	/// </summary>
	public enum rt_errno
	{
		PROCESSING_ERROR = -64,
		SEND_TIME_OUT = -63,
		INVALID_BULK_REQUEST = -62,
		TRANSPORT_ERROR = -61,
		CANCELING = -60,
		/// <summary>
		/// Returned by remove_unsupported_symbols when every symbol in a multi-symbol key contains
		/// '#', ':l2' or ':L2' and is stripped, leaving nothing to request.
		/// </summary>
		EMPTY_BULK_REQUEST = -59,
		/// <summary>
		/// Returned by remove_unsupported_symbols when req.decode_key gives a nonzero result,
		/// before any symbol is examined.
		/// </summary>
		NO_SYMBOL_IN_BULK_REQUEST = -58,
		MESSAGE_TRUNCATED = -56,
		CONSUMER_EXIST = -55,
		FILE_SCHEMA_NOT_SET = -54,
		DUPLICATE_SYMBOLS_IN_REQUEST = -53,
		BAD_FILE_NAME = -52,
		BAD_DATE_RANGE = -51,
		FILE_EXPIRED = -50,
		AUTHENTICATION_FAILED = -43,
		DISPATCH_TIMEOUT = -42,
		USER_HANDLER_FAILURE = -41,
		INACTIVE_SERVICE = -40,
		INVALID_REQUEST = -39,
		DISPATCH_ERROR = -38,
		REQUEST_TOPIC_ERROR = -37,
		HUGE_DATAGRAM = -36,
		QUEUE_POP_FAILED = -35,
		NO_CONFIGURATION = -34,
		BAD_DECODE = -33,
		OPERATION_FAILED = -32,
		OFFLINE = -31,
		BAD_ENCODE = -30,
		SEND_FAILED = -29,
		ALLOCATION_FAILED = -28,
		SOCKET_SHUTDOWN = -27,
		CONNECT_FAILED = -26,
		RCV_FAILED = -25,
		EXISTS = -24,
		BAD_WALKER = -23,
		BU_MEET_NESTED_STATIC = -22,
		BAD_FD_NUMBER = -21,
		OVERSIZED_DATA = -20,
		BAD_BUFFER = -19,
		BAD_SIZE = -18,
		OPT_IN_VALID = -17,
		OPT_VAL_BAD = -16,
		NOT_ATTACHED = -15,
		ALREADY_ATTACHED = -14,
		BAD_MODE = -13,
		SLOW = -12,
		AGAIN = -11,
		HUGE_MESSAGE = -10,
		TRUNCATED = -9,
		TIME_OUT = -8,
		BU_MEET_DYN_CAST = -7,
		DELETE_INVALID = -6,
		BAD_CAST = -5,
		EOT = -4,
		NO_IMPL = -3,
		INVAL = -2,
		UNEXPECTED = -1,
		/// <summary>
		/// RTConsumer.cancel also returns this when there is no native consumer, so cancelling
		/// after teardown reports no error.
		/// </summary>
		NO_ERROR = 0,
		MAX_ERROR = 3
	}

   internal class StaticWrapper {
      

      /// <summary>
      /// RTConsumer.EnableCaching passes the first int stored in the native consumer object as the
      /// consumer argument. The I1 marshalling sends the bool as a single byte.
      /// </summary>
      [DllImport(fire.DllName)]
      public static extern int logging_enable_caching(int consumer, [MarshalAs(UnmanagedType.I1)] bool enable);

      [DllImport(fire.DllName)]
      public static extern int logging_set_syslog_level(int consumer, uint log_level);

      

      [DllImport(fire.DllName)]
      public static extern int logging_set_syslog_address(int consumer, const_char_p url, int port);

      [DllImport(fire.DllName)]
      public static extern int logging_start_dispatcher(int consumer, const_char_p file_prefix, const_char_p directory_name, 
         [MarshalAs(UnmanagedType.I1)] bool append_unixtime,
         uint max_file_size, uint max_num_files);

      [DllImport(fire.DllName)]
      public static extern int logging_stop_dispatcher(int consumer, [MarshalAs(UnmanagedType.I1)] bool write_flush_restart_marker);

      

      [DllImport(fire.DllName)]
      public static extern int attac_sink_interface(int refptr);

      [DllImport(fire.DllName)]
      public static extern int detach_sink_interface(int refptr);


      /// <summary>
      /// The subscribe, snapshot and file request functions share one seven-int signature: the
      /// output slot first, then the consumer, service name, key, handler, flags and inner request.
      /// </summary>
      [DllImport(fire.DllName)]
      public static extern int subscribe(int sub_out, int consumer, int serviceName, int key, int msgHandler, int flags, int inner_request);

      [DllImport(fire.DllName)]
      public static extern int bulk_subscribe(int sub_out, int consumer, int serviceName, int key, int msgHandler, int flags, int inner_request);

      [DllImport(fire.DllName)]
      public static extern int snapshot(int sub_out, int consumer, int serviceName, int key, int msgHandler, int flags, int inner_request);

      [DllImport(fire.DllName)]
      public static extern int bulk_snapshot(int sub_out, int consumer, int serviceName, int key, int msgHandler, int flags, int inner_request);

      [DllImport(fire.DllName)]
      public static extern int file_request(int sub_out, int consumer, int serviceName, int key, int msgHandler, int flags, int inner_request);

      /// <summary>
      /// The query functions put the output slot first and the consumer second, whereas the logging
      /// functions take the consumer first.
      /// </summary>
      [DllImport(fire.DllName)]
      public static extern int get_dispatcher_state(int out_val, int consumer);

      [DllImport(fire.DllName)]
      public static extern int query_importer_login(int out_val, int consumer);

      [DllImport(fire.DllName)]
      public static extern int query_importer_subscription(int out_val, int consumer);

      [DllImport(fire.DllName)]
      public static extern int query_file_expiration(int out_val, int consumer);

      [DllImport(fire.DllName)]
      public static extern int query_version(int out_val, int consumer);

      [DllImport(fire.DllName)]
      public static extern int query_build_info(int out_val, int consumer);

      [DllImport(fire.DllName)]
      public static extern int timestamp_request(int out_val, int consumer);

    }
    public partial class fire
    {

   }
}
