using System;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Represents a request subscription with a unique tag ID bound to the consumer 
    /// provided callback. During processing of subscribe requests, a tag id is assigned to
    /// the subscribe request before transmitting it to Real-Time and a
    /// subscription object is created for that tag id. When messages arrive for a subscribe 
    /// request, they contain the tag id and msg tracking fields making it easy
    /// to process the message in the context of the original subscribe request. For example,
    /// consumer can choose to close or snapshot a request depending
    /// on the Candle attribute of a pricing book update. This holds equally true for 
    /// snapshot requests even though typically no tag id and msg tracking fields are
    /// provided for snapshot requests by the consumer. These fields are also set by RTConsumer
    /// when it sends snapshot requests which in turn enables the
    /// same per message or request context processing for messages. These fields exist only to
    /// facilitate request specific processing of incoming messages 
    /// for applications.
    /// </summary>
    public class RTSubscription : IEquatable<RTSubscription>, IComparable<RTSubscription>, IComparable
    {
        /// <summary>
        /// The reference to the <see cref="RTConsumer"/> that created this subscription.
        /// </summary>
        internal RTConsumer consumer;

        /// <summary>
        /// Indicates whether this subscription is subscribed. Could be set to
        /// false by <see cref="MessageHandler"/> when it receives a close or
        /// an error message. 
        /// </summary>
        bool subscribed;

        /// <summary>
        /// This Service name of the subscription.
        /// </summary>
        private string serviceName;

        private OnMessageDelegate cb;

        /// <summary>
        /// This subscription's message handler invokes user supplied message callbacks.
        /// </summary>
        /// <param name="msg">Real-time message associated with the subscription.</param>
        /// <param name="rec">
        /// The Real-time record contained in the message <paramref name="msg"/>.
        /// </param>
        internal void MessageHandler(RTMessage msg, RTRecord rec)
        {
            // The flag is cleared before the callback runs, so inside the callback IsSubscribed
            // already reads false for a close or error message.
            if (msg.IsClosed || msg.IsError)
            {
                subscribed = false;
            }
            // Count is incremented before the callback, so it includes the message being handled.
            // A null callback still counts the message.
            Count++;
            cb?.Invoke(this, msg, rec);
        }

        /// <summary>
        /// Real-time subscription constructor.
        /// </summary>
        /// <param name="req">
        /// The real-time subscribe request used to create the subscription.
        /// </param>
        /// <param name="consumer">
        /// The calling real-time consumer, the one that created this subscription.
        /// </param>
        /// <param name="cb">The user-callback supplied subscribe request.</param>
        internal RTSubscription(RTRequest req, RTConsumer consumer, OnMessageDelegate cb)
        {
            // create deep copy of req
            this.Key = req.Key;
            this.IsSnapshot = req.IsSnapshot;
            this.serviceName = req.ServiceName;

            this.consumer = consumer;
            this.cb = cb;
            this.Count = 0;
            // Tag stays 0 until the consumer assigns it through the internal setter. Equality and
            // hashing depend on it, so assign it before storing the subscription in a set or
            // dictionary.
            this.subscribed = true;
        }

        /// <summary>
        /// Real-time subscription destructor.
        /// </summary>
        ~RTSubscription()
        {
        }

        /// <summary>
        /// Gets/sets the tag number corresponding to this subscription.
        /// </summary>
        internal int Tag { get; set; }

        /// <summary>
        /// Allows consumer to change the message handler callback associated with 
        /// this subscription.
        /// </summary>
        /// <param name="cb">The callback to use when new messages are received.</param>
        public void UpdateCallback(OnMessageDelegate cb)
        {
            this.cb = cb;
        }

        /// <summary>
        /// Gets the key of the initial <see cref="RTRequest"/> used to create this 
        /// subscription. 
        /// </summary>
        public String Key { get; private set; }

        /// <summary>
        /// Checks and sets if the current subscription is active and receiving messages.
        /// </summary>
        public bool IsSubscribed
        {
            get
            {
                // A subscription counts as live only if its own flag is set and its consumer
                // exists, is not disposed and is connected. Disconnecting the consumer makes this
                // false without clearing the flag.
                return this.consumer != null && !this.consumer.disposed && this.consumer.IsConnected && this.subscribed;
            }
            internal set
            {
                this.subscribed = value;
            }
        }

        /// <summary>
        /// Gets a boolean value indicating if this subscription uses snapshot resource. 
        /// </summary>
        public bool IsSnapshot { get; private set; }

        /// <summary>
        /// Gets the active messages routed by this subscription.
        /// </summary>
        public long Count { get; private set; }

        /// <summary>
        /// Formats all the ID information for a subscription into a human readable string 
        /// representation including service name and message count routed by this subscription.
        /// </summary>
        /// <returns>The formatted string.</returns>
        public override string ToString()
        {
            return $"key: {Key}, tag: {Tag}, service name: {serviceName}, msgs #: {Count}";
        }

        /// <summary>
        /// Returns a computed/encoded hashcode for this Real-time subscription instance.
        /// </summary>
        public override int GetHashCode()
        {
            return 571 + 251 * Tag + 107 * serviceName.GetHashCode();
        }

        /// <summary>
        /// Verifies if the provided Real-time subscription is the same as this one. 
        /// </summary>
        /// <param name="obj">An object.</param>
        /// <returns>Returns <c>true</c> if obj is an RTSubscription equal to
        /// this object; <c>false</c> otherwise.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is RTSubscription))
            {
                return false;
            }
            return Equals((RTSubscription)obj);
        }

        /// <summary>
        /// Verifies if provided Real-time subscription is equal to this instance.
        /// </summary>
        /// <param name="other">Provided Real-time subscription to check against.</param>
        /// <returns>Returns true if the two are Real-time subscriptions are the same; false otherwise.</returns>
        public bool Equals(RTSubscription other)
        {

            if (other == null)
            {
                return false;
            }

            // RTSubscription defines no == operator, so this is a reference check that
            // short-circuits comparing an instance with itself.
            if (this == other)
            {
                return true;
            }

            // Two subscriptions with the same service name and tag are equal even if their keys or
            // callbacks differ. The string comparison is ordinal.
            return this.serviceName.Equals(other.serviceName) && this.Tag == other.Tag;

        }

        /// <summary>
        /// Verifies if provided Real-time subscription is equal to this instance.
        /// Added to support C wrapper style Real-time subscription compare method.
        /// </summary>
        /// <param name="other">Provided Real-time subscription to check against.</param>
        /// <returns>Returns true if the two are Real-time subscriptions are the same; false otherwise.</returns>
        public bool equals(RTSubscription other)
        {
            return Equals(other);
        }

        /// <summary>
        /// Compares this Real-time subscription against another based on its hashcode.
        /// </summary>
        /// <param name="other">Real-time subscription to compare this one against.</param>
        /// <returns>
        ///		  0: equal
        ///   positive: this greater than other
        ///   negative: this less than other
        /// </returns>
        public int CompareTo(RTSubscription other)
        {
            if (other == null)
            {
                return 1;
            }

            if (this == other)
            {
                return 0;
            }

            int cmp = this.serviceName.CompareTo(other.serviceName);

            if (cmp == 0)
            {
                cmp = this.Tag.CompareTo(other.Tag);
            }

            return cmp;
        }

        /// <summary>
        /// Compares this Real-time subscription against another object.
        /// </summary>
        /// <param name="obj">Provided object to check against.</param>
        /// <returns>
        ///		  0: equal objects
        ///   positive: this greater than obj
        ///   negative: this less than obj
        /// </returns>
        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return 1;
            }

            // Any non-subscription object is treated as greater than this one.
            if (!(obj is RTSubscription))
            {
                return -1;
            }

            return CompareTo((RTSubscription)obj);
        }

        /// <summary>
        /// Verifies if a Real-time subscription is less than another one.
        /// </summary>
        /// <param name="s1">Real-ime subscription to verify against.</param>
        /// <param name="s2">Real-time subscription to consider for verification.</param>
        /// <returns>Returns true if s1 is less than s2; false otherwise.</returns>
        public static bool operator <(RTSubscription s1, RTSubscription s2)
        {
            // A comparison with null on either side is false for both < and >, so neither operator
            // orders null values.
            if (s1 == null || s2 == null)
            {
                return false;
            }

            return s1.CompareTo(s2) < 0;
        }

        /// <summary>
        /// Verifies if a Real-time subscription is greater than another one.
        /// </summary>
        /// <param name="s1">Real-ime subscription to verify against.</param>
        /// <param name="s2">Real-time subscription to consider for verification.</param>
        /// <returns>Returns true if s1 is greater than s2; false otherwise.</returns>
        public static bool operator >(RTSubscription s1, RTSubscription s2)
        {
            if (s1 == null || s2 == null)
            {
                return false;
            }

            return s1.CompareTo(s2) > 0;
        }
    }
}
