/*
 * Gives a view of a consumer's queue, dispatch, handler-timing and byte counters by forwarding
 * each property to the wrapped consumer, so reads reflect its current values; only the callback
 * warning threshold is writable.
 */
namespace CyveLia.Datafeed.Diagnostics
{
    /// <summary>
    /// Exposes the performance counters of a consumer
    /// </summary>
    public class ConsumerPerformance
    {
        private RTConsumer consumer;

        /// <summary>
        /// A null consumer is accepted here, and each property then throws NullReferenceException
        /// when used.
        /// </summary>
        public ConsumerPerformance(RTConsumer consumer)
        {
            this.consumer = consumer;
        }

        public ulong MessageQueueSize { get { return consumer.MessageQueueSize; } }
        
        public double AverageMessageAge { get { return consumer.AverageMessageAge; } }

        public ulong MessagesDispatched { get { return consumer.MessagesDispatched; } }

        public uint CallbackWarnTimeThreshold { get { return consumer.CallbackWarnTimeThreshold; } set { consumer.CallbackWarnTimeThreshold = value; } }

        public double AverageUserHandlerTime { get { return consumer.AverageUserHandlerTime; } }

        public ulong UserHandlerCallCount { get { return consumer.UserHandlerCallCount; } }

        public ulong BytesReadCount { get { return consumer.BytesReadCount; } }
    }
}
