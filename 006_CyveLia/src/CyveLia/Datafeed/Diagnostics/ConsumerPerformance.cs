/*
 * Wraps an RTConsumer and exposes its performance counters, plus one settable handler-time
 * threshold, by forwarding every property to that consumer. Each accessor reads or writes the
 * consumer first and then calls GC.KeepAlive on this wrapper. Dispose follows the standard dispose
 * pattern but does not dispose the consumer, so the consumer's lifetime stays with whoever
 * supplied it.
 */
using System;

namespace CyveLia.Datafeed.Diagnostics
{
    public class ConsumerPerformance : IDisposable
    {
        /// <summary>
        /// Held without a null check, so a null consumer fails with NullReferenceException on the
        /// first property access.
        /// </summary>
        private RTConsumer consumer_;

        public ConsumerPerformance(RTConsumer consumer)
        {
            this.consumer_ = consumer;
        }


        private void ReleaseManaged()
        {
        }


        public UInt32 MessageQueueSize
        {
            get
            {
                var _ret = this.consumer_.MessageQueueSize;
                // Keeps this wrapper reachable until after the consumer read has returned.
                GC.KeepAlive(this);
                return _ret;
            }
        }


        public Double AverageMessageAge
        {
            get
            {
                var _ret = this.consumer_.AverageMessageAge;
                GC.KeepAlive(this);
                return _ret;
            }
        }


        public UInt64 MessagesDispatched
        {
            get
            {
                var _ret = this.consumer_.MessagesDispatched;
                GC.KeepAlive(this);
                return _ret;
            }
        }


        public UInt32 UserHandlerTimeThreshold
        {
            get
            {
                var _ret = this.consumer_.UserHandlerTimeThreshold;
                GC.KeepAlive(this);
                return _ret;
            }
            set
            {
                // Forwarded unchanged, with no range check here.
                this.consumer_.UserHandlerTimeThreshold = value;
                GC.KeepAlive(this);
            }
        }


        public Double AverageUserHandlerTime
        {
            get
            {
                var _ret = this.consumer_.AverageUserHandlerTime;
                GC.KeepAlive(this);
                return _ret;
            }
        }


        public UInt64 UserHandlerCallCount
        {
            get
            {
                var _ret = this.consumer_.UserHandlerCallCount;
                GC.KeepAlive(this);
                return _ret;
            }
        }


        protected virtual void Dispose(System.Boolean disposing)
        {
            if (disposing == true)
            {
                this.ReleaseManaged();
            }
        }


        public void Dispose()
        {
            this.Dispose(true);
            // Skips finalization because disposal has already run.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
