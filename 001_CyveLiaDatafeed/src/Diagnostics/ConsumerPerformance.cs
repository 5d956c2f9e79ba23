/*
 * Exposes an RTConsumer's performance counters, forwarding every property read to the wrapped
 * consumer on each access, so values are live rather than snapshots. CallbackWarnTimeThreshold is
 * the one property that also writes through to the consumer.
 */
namespace CyveLia.Datafeed.Diagnostics
{
    public class ConsumerPerformance
    {
        private RTConsumer consumer;
        /// <summary>
        /// The consumer is not null-checked, so a null argument only surfaces as a
        /// NullReferenceException on the first property access.
        /// </summary>
        public ConsumerPerformance(RTConsumer consumer) { this.consumer = consumer; }
        public ulong MessageQueueSize { get { return this.consumer.MessageQueueSize; } }
        public double AverageMessageAge { get { return this.consumer.AverageMessageAge; } }
        public ulong MessagesDispatched { get { return this.consumer.MessagesDispatched; } }
        public uint CallbackWarnTimeThreshold { get { return this.consumer.CallbackWarnTimeThreshold; } set { this.consumer.CallbackWarnTimeThreshold = value; } }
        public double AverageUserHandlerTime { get { return this.consumer.AverageUserHandlerTime; } }
        public ulong UserHandlerCallCount { get { return this.consumer.UserHandlerCallCount; } }
        public ulong BytesReadCount { get { return this.consumer.BytesReadCount; } }
    }
}
