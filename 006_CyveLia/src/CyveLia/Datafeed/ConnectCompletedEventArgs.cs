/*
 * Carries the outcome of an asynchronous connect attempt on top of AsyncCompletedEventArgs: the
 * consumer, a connected flag and an optional control message. The constructor derives CtrlType by
 * parsing the control message's Key as a ControlType name. CtrlType stays UNKNOWN when there is no
 * message or the key does not parse. Consumer and CntrlMsg go through the base class check, while
 * IsConnected and CtrlType can still be read after a failure or cancellation.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace CyveLia.Datafeed
{
	// =====================================================================
	public class ConnectCompletedEventArgs : AsyncCompletedEventArgs
	{
		// -----------------------------------------------------------------
		private bool m_is_connected;

		// -----------------------------------------------------------------
		private ControlType m_ctrl_type;

		// -----------------------------------------------------------------
		private RTConsumer m_consumer;

		// -----------------------------------------------------------------
		private RTMessage m_cntrl_msg;

		// -----------------------------------------------------------------
		internal ConnectCompletedEventArgs(RTConsumer cons, bool isConnected, RTMessage cntrl_msg, Exception e, bool canceled, object userState) : base(e, canceled, userState)
		{
			m_consumer = cons;
			m_cntrl_msg = cntrl_msg;
			this.IsConnected = isConnected;
			// Set first so that a null control message or an unparseable key still leaves a
			// defined value.
			this.CtrlType = ControlType.UNKNOWN;
			if (m_cntrl_msg != null)
			{
				ControlType id = ControlType.UNKNOWN;
				// CtrlType is only overwritten when parsing succeeds, so a failed parse keeps the
				// UNKNOWN default.
				if (try_parse(m_cntrl_msg.Key, ref id))
				{
					this.CtrlType = id;
				}
			}
		}

		// -----------------------------------------------------------------
		public RTConsumer Consumer
		{
			get
			{
				// Throws if the operation was cancelled or carries an Error, so a failed connect
				// cannot hand out its consumer.
				RaiseExceptionIfNecessary();
				RTConsumer result = m_consumer;
				return result;
			}
		}

		// -----------------------------------------------------------------
		public RTMessage CntrlMsg
		{
			get
			{
				RaiseExceptionIfNecessary();
				RTMessage result = m_cntrl_msg;
				return result;
			}
		}

		// -----------------------------------------------------------------
		public bool IsConnected
		{
			get
			{
				bool result = m_is_connected;
				return result;
			}
			set
			{
				m_is_connected = value;
			}
		}

		// -----------------------------------------------------------------
		public ControlType CtrlType
		{
			get
			{
				ControlType result = m_ctrl_type;
				return result;
			}
			set
			{
				m_ctrl_type = value;
			}
		}

		// -----------------------------------------------------------------
		private bool try_parse(string val, ref ControlType id)
		{
			Exception exception = null;
			try
			{
				// The match is case-sensitive, so "unknown" fails where "UNKNOWN" succeeds. A
				// numeric string is also accepted by Enum.Parse.
				id = (ControlType)Enum.Parse(typeof(ControlType), val, false);
			}
			catch (Exception ex)
			{
				exception = ex;
				// Any parse failure, including a null key, is logged as a warning and reported as
				// false instead of being rethrown.
				Trace.WriteLineIf(RTLogger.TraceWarning, string.Format("[{2}] CyveLia::Datafeed::ConnectCompletedEventArgs::try_parse, Fail to parse {0} to Field ID, ex:\n{1}", val, exception, DateTime.Now.ToString("MM/dd HH:mm:ss.fff")));
				return false;
			}
			GC.KeepAlive(this);
			return true;
		}
	}
}
