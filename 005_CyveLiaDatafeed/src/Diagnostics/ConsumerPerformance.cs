using System;

namespace CyveLia.Datafeed.Diagnostics
{
    /// <summary>
    /// The ConsumerPerformance class is used to expose internal performance
    /// counters for a <see cref="RTConsumer"/>. Each <see cref="RTConsumer"/>
    /// has its own instance of that consumer's performance.
    /// </summary>
    public class ConsumerPerformance
    {
        /// <summary>
        /// Nothing is cached. Every property reads or writes the consumer at the time of the call,
        /// and a null consumer fails only when a property is first used.
        /// </summary>
        RTConsumer consumer;

        /// <summary>
        /// Creates a new instance tied to a specific <see cref="RTConsumer"/>.
        /// Performance objects are available from the consumer's
        /// <see cref="RTConsumer.Performance"/> property.
        /// </summary>
        /// <param name="consumer">
        /// The consumer object this performance object will monitor.
        /// </param>
        public ConsumerPerformance(RTConsumer consumer)
        {
            // The consumer is not null-checked here.
            this.consumer = consumer;
        }

        /// <summary>
        /// Gets the current size of the <see cref="RTConsumer"/> message queue, which
        /// is the number of messages waiting to be dispatched.
        /// </summary>
        public UInt64 MessageQueueSize { get { return consumer.MessageQueueSize; } }

        /// <summary>
        /// Gets the average age of messages in milliseconds.
        /// </summary>
        public Double AverageMessageAge { get { return consumer.AverageMessageAge; } }

        /// <summary>
        /// Gets the total number of messages the associated consumer has successfully dispatched.
        /// </summary>
        public UInt64 MessagesDispatched { get { return consumer.MessagesDispatched; } }

        /// <summary>
        /// Gets or sets the threshold in milliseconds for when to log a warning for
        /// a slow callback.
        /// </summary>
        public UInt64 CallbackWarnTimeThreshold {
            get { return consumer.CallbackWarnTimeThreshold; }
            // Setting the threshold writes through to the consumer, so the new value applies to
            // that consumer's later callbacks.
            set { consumer.CallbackWarnTimeThreshold = value; }
        }

        /// <summary>
        /// Gets the average amount of time in milliseconds spent in a user callback.
        /// </summary>
        public Double AverageUserHandlerTime { get { return consumer.AverageUserHandlerTime; } }

        /// <summary>
        /// Gets the total number of times callbacks have been executed.
        /// </summary>
        public UInt64 UserHandlerCallCount { get { return consumer.UserHandlerCallCount; } }

        /// <summary>
        /// Gets the total amount of Real-Time bytes read.
        /// </summary>
        public UInt64 BytesReadCount { get { return consumer.BytesReadCount; } }
    }
}
