using System;
using System.Diagnostics;
using System.ComponentModel;

namespace CyveLia.Datafeed
{
	/// <summary>
	/// Class represents a connection operation event information.
	/// </summary>
	public class ConnectCompletedEventArgs : AsyncCompletedEventArgs
	{
		internal ConnectCompletedEventArgs(RTConsumer cons, bool isConnected, RTMessage cntrl_msg,
				Exception e, bool canceled, Object userState) : base(e, canceled, userState)
		{
			m_consumer = cons;
			m_cntrl_msg = cntrl_msg;
			IsConnected = isConnected; 
			// UNKNOWN is the default whenever there is no control message or its key does not name
			// a ControlType.
			CtrlType = ControlType.UNKNOWN;
			if (m_cntrl_msg != null)
			{
				ControlType id = ControlType.UNKNOWN;

				if (try_parse(m_cntrl_msg.Key, ref id))
					CtrlType = id;
			}
		}

		/// <summary>
		/// Gets the CyveLia::Datafeed::RTConsumer object which connection status is reported.
		/// </summary>
		public RTConsumer Consumer
		{
			get
			{
				// Rethrows the operation's error, or throws InvalidOperationException when it was
				// canceled, so the consumer is reachable only after a successful, uncancelled
				// attempt.
				base.RaiseExceptionIfNecessary();
				return m_consumer;
			}
		}

		/// <summary>
		/// Gets the response control message related to the event.
		/// </summary>
		public RTMessage CntrlMsg
		{
			get
			{
				base.RaiseExceptionIfNecessary();
				return m_cntrl_msg;
			}
		}

		/// <summary>
		/// Status of the connection operation.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				return m_isConnected;
			}
			set
			{
				m_isConnected = value;
			}
			 
		}

		/// <summary>
		/// Gets the control type received in reply to the connect operation request.
		/// </summary>
		public ControlType CtrlType
		{
			get
			{
				return m_ctrlType;
			}
			set
			{
				m_ctrlType = value;
			}
			 
		}

		private bool try_parse(string val, ref ControlType id)
		{
			try
			{
				// Parsing is case-sensitive and also accepts numeric strings, even ones naming no
				// defined ControlType member. A null key throws ArgumentNullException and lands in
				// the catch.
				id = (ControlType)Enum.Parse(typeof(ControlType), val, false); 
			}
			catch (Exception ex)
			{
				DateTime now = DateTime.Now;
				Trace.WriteLineIf(RTLogger.TraceWarning, 
					String.Format("[{2}] CyveLia::Datafeed::ConnectCompletedEventArgs::try_parse, Fail to parse {0} to Field ID, ex:\n{1}",
					val, ex, now.ToString(RTLogger.DateTimeFormat)));
				// Returning false leaves CtrlType at UNKNOWN, so a bad key is only logged as a
				// warning and never surfaces as an error.
				return false;
			}
			GC.KeepAlive(this);
			return true;
		}

		private bool m_isConnected;
		private ControlType m_ctrlType;
		private RTConsumer m_consumer;
		private RTMessage m_cntrl_msg;
	}
}
