/*
 * Exposes a consumer's queue, dispatch and user-handler timing statistics by reading them from the
 * wrapped RTConsumer on every access; UserHandlerTimeThreshold is the only value that can be set,
 * and it is passed straight through.
 */
using System;
using CyveLia.Datafeed;

namespace CyveLia.Datafeed.Diagnostics
{
	public class ConsumerPerformance : IDisposable
	{
		/// <summary>
		/// Set once in the constructor and never replaced, so each property shows the live
		/// consumer's value rather than a snapshot.
		/// </summary>
		private RTConsumer consumer_;

		public ConsumerPerformance(RTConsumer consumer)
		{
			consumer_ = consumer;
		}

		private void ReleaseResources()
		{
		}

		public uint MessageQueueSize
		{
			get
			{
				uint result = consumer_.MessageQueueSize;
				// Keeps this wrapper reachable until the consumer read has finished.
				GC.KeepAlive(this);
				return result;
			}
		}

		public double AverageMessageAge
		{
			get
			{
				double result = consumer_.AverageMessageAge;
				GC.KeepAlive(this);
				return result;
			}
		}

		public ulong MessagesDispatched
		{
			get
			{
				ulong result = consumer_.MessagesDispatched;
				GC.KeepAlive(this);
				return result;
			}
		}

		public uint UserHandlerTimeThreshold
		{
			get
			{
				uint result = consumer_.UserHandlerTimeThreshold;
				GC.KeepAlive(this);
				return result;
			}
			set
			{
				consumer_.UserHandlerTimeThreshold = value;
				GC.KeepAlive(this);
			}
		}

		public double AverageUserHandlerTime
		{
			get
			{
				double result = consumer_.AverageUserHandlerTime;
				GC.KeepAlive(this);
				return result;
			}
		}

		public ulong UserHandlerCallCount
		{
			get
			{
				ulong result = consumer_.UserHandlerCallCount;
				GC.KeepAlive(this);
				return result;
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// Cleanup has already run through Dispose(true), so finalization is suppressed.
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}
