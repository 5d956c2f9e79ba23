using System;

namespace CyveLia.Datafeed.Diagnostics
{
    /// <summary>
    /// This is a read-through view: each property queries the consumer on every access, so values
    /// are live rather than captured here.
    /// </summary>
    public class ConsumerPerformance
    {
        private RTConsumer consumer;

        public ConsumerPerformance(RTConsumer consumer)
        {
            // Only a reference is held; the consumer's lifetime is not managed by this class.
            this.consumer = consumer;
        }

        /// <summary>
        /// Outstanding (unprocssed) messages number
        /// </summary>
        public UInt64 MessageQueueSize { get => consumer.MessageQueueSize; }

        /// <summary>
        /// Average age of messages in the queue
        /// </summary>
        public double AverageMessageAge { get => consumer.AverageMessageAge; }

        /// <summary>
        /// Number of messages dispatched in user's callback(s)
        /// </summary>
        public UInt64 MessagesDispatched { get => consumer.MessagesDispatched; }

        /// <summary>
        /// Lower threshold in milliseconds for user handler call time that is used to generate warning when exceeded.
        /// 
        /// Value of 0 effectively disables this warning.
        /// </summary>
        public UInt64 CallbackWarnTimeThreshold { get => consumer.CallbackWarnTimeThreshold; set => consumer.CallbackWarnTimeThreshold = value; }

        /// <summary>
        /// Average duration of user handler execution over the lifetime of a consumer
        /// </summary>
        public double AverageUserHandlerTime { get => consumer.AverageUserHandlerTime; }

        /// <summary>
        /// Total amount of user handler calls over the lifetime of a consumer
        /// </summary>
        public UInt64 UserHandlerCallCount { get => consumer.UserHandlerCallCount; }

        /// <summary>
        /// Total amount of bytes read from a socket over the lifetime of a consumer
        /// </summary>
        public UInt64 BytesReadCount { get => consumer.BytesReadCount; }
    }
}
