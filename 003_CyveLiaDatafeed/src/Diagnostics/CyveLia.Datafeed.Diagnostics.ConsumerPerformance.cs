/*
 * Wraps a consumer and passes its queue, message age, dispatch and handler-timing readings through
 * as properties, reading the consumer anew on each get and keeping no values of its own. Only the
 * handler time threshold can also be set.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed.Diagnostics
{
	public class ConsumerPerformance : IDisposable
	{
		/// <summary>
		/// Every property goes through this field, so a null consumer makes each access throw.
		/// </summary>
		private RTConsumer consumer_;

		public ConsumerPerformance(RTConsumer consumer)
		{
			consumer_ = consumer;
		}

		private void ReleaseManaged()
		{
		}

		public uint MessageQueueSize
		{
			get
			{
				uint val = consumer_.MessageQueueSize;
				return val;
			}
		}

		public double AverageMessageAge
		{
			get
			{
				double val = consumer_.AverageMessageAge;
				return val;
			}
		}

		public ulong MessagesDispatched
		{
			get
			{
				ulong val = consumer_.MessagesDispatched;
				return val;
			}
		}

		public uint UserHandlerTimeThreshold
		{
			get
			{
				uint val = consumer_.UserHandlerTimeThreshold;
				return val;
			}
			set
			{
				// Writes straight to the consumer, so other holders of it see the new threshold.
				consumer_.UserHandlerTimeThreshold = value;
			}
		}

		public double AverageUserHandlerTime
		{
			get
			{
				double val = consumer_.AverageUserHandlerTime;
				return val;
			}
		}

		public ulong UserHandlerCallCount
		{
			get
			{
				ulong val = consumer_.UserHandlerCallCount;
				return val;
			}
		}

		/// <summary>
		/// Managed cleanup runs only when disposing is true.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseManaged();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// After explicit disposal, the garbage collector skips any finalizer for this object.
			GC.SuppressFinalize(this);
		}
	}
}
