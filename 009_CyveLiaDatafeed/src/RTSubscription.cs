using System;


/**
 * @brief Wrapper for the Datafeed API.
 */
namespace CyveLia.Datafeed
{
    /**
    * Representation of a subscription returned from RTConsumer::Subscribe()
    *
    * ~~~c#
    *  RTSubscription sub = consumer.subscribe(request);
    * ~~~
    *
    * @see RTConsumer::subscribe()
    */
    public class RTSubscription : IEquatable<RTSubscription>, IComparable<RTSubscription>, IComparable
    {
        /**
         * Consumer used to instantiate the subscription
         */
        internal RTConsumer consumer;

        /**
         * True if the subscription is/was subscribed. Closed or error messages
         * that came for this subscription set it to false
         */
        private bool subscribed;

        /**
         * Service name of the active subscription
         */
        private string serviceName;

        /**
         * A message handler that takes on three parameters: the subscription, a message and a record extracted from the message
         */
        private OnMessageDelegate cb;

        internal void MessageHandler(RTMessage msg, RTRecord rec)
        {
            // Closed and error messages clear the flag before the callback runs, so the handler
            // already sees IsSubscribed as false for them.
            if (msg.IsClosed || msg.IsError)
            {
                subscribed = false;
            }
            // Count includes closed and error messages, and it still grows when no callback is
            // set.
            ++Count;
            // UpdateCallback(null) stops delivery to the user while counting continues.
            if (cb != null)
                cb(this, msg, rec);
        }

        internal RTSubscription(RTRequest req, RTConsumer consumer, OnMessageDelegate cb)
        {
            // Key, snapshot flag and service name are copied from the request here. Later changes
            // to the request do not reach the subscription, and a disposed req makes these getters
            // throw.
            Key = req.Key;
            IsSnapshot = req.IsSnapshot;
            serviceName = req.ServiceName;
            this.consumer = consumer;
            this.cb = cb;
            Count = 0;
            subscribed = true;
            // s_created minus s_deleted is the number of subscriptions not yet finalized; for
            // example, 10 created and 7 finalized leaves 3.
            ++s_created;
            m_alive = true;
        }

        ~RTSubscription()
        {
            if (m_alive)
            {
                ++s_deleted;
                m_alive = false;
            }
        }

        internal int Tag { get; set; }

        public static volatile uint s_created = 0;
        public static volatile uint s_deleted = 0;
        public volatile bool m_alive = false;



        /// <summary>
        /// For subscribers to explicitly unregister their callback
        /// </summary>
        public void UpdateCallback(OnMessageDelegate cb) => this.cb=cb;

        /**
         * Key used to instantiate the subscription
         */
        public string Key { get; private set; }

        /**
         * True if the subscription is subscribed
         */
        public bool IsSubscribed
        {
            // This also reports false when the consumer is missing, disposed or disconnected, even
            // if no close message has arrived.
            get { return consumer != null && !consumer.disposed && consumer.IsConnected && subscribed; }
            internal set { subscribed = value; }
        }

        /**
         * True if the subscription is open with snapshot DL flag set to true
         */
        public bool IsSnapshot { get; private set; }

        /**
         * Number of messages received for this subscription
         */
        public long Count { get; private set; }

        /**
        * Describer
        */
        public override string ToString()
        {
            return $"key: {Key}, tag: {Tag}, service name: {serviceName}, msgs #: {Count}";
        }

        /**
        * Tag and service name are used as identifiers of a subscription
        * when used as a key in a dictionary.
        *
        * @see RTSubscription::Tag
        */
        public override int GetHashCode()
        {
#pragma warning disable 675
            unchecked
            {
                // The hash uses only Tag and serviceName, the same fields as Equals. unchecked
                // lets the products wrap instead of throwing; for example, Tag 2 gives 571 + 502 +
                // 107 * hash(serviceName). serviceName is never null, because ServiceName returns
                // "" when empty.
                return 571 + 251 * this.Tag + 107 * this.serviceName.GetHashCode();
            }
#pragma warning restore 675
        }

        /**
        * Equality operator to determine if two subscriptions are the same.
        * Tag and service name are used as identifiers of a subscription
        * when used as a key in a dictionary.
        * @see RTSubscription::Tag
        */
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is RTSubscription))
                return false;
            return Equals((RTSubscription)obj);
        }

        /// <summary>
        /// Compares two subscriptions by service name and tag.
        /// </summary>
        /// \@see equals(RTSubscription) == Equals(RTSubscription)
        public bool Equals(RTSubscription other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Key and Count are ignored, so two subscriptions with the same service name and Tag
            // are equal even for different keys. The string comparison is ordinal.
            return this.serviceName.Equals(other.serviceName)
                && this.Tag == other.Tag;
        }

        /// <summary>
        /// Synonym for Equals() to keep the same API for .NET and C++: Equals(RTSubscription) == equals(RTSubscription)
        /// </summary>
        public bool equals(RTSubscription other) => Equals(other);

        /**
        * Used in RTSubscription::CompareTo() function of IComparable interface
        *
        * @see RTSubscription::Tag
        */
        public int CompareTo(RTSubscription other)
        {
            if (other == null)
                return 1;
            if (ReferenceEquals(this, other))
                return 0;
            // string.CompareTo uses the current culture, so this ordering by service name is
            // culture-sensitive, unlike Equals.
            var res = this.serviceName.CompareTo(other.serviceName);
            if (res == 0)
                res = this.Tag.CompareTo(other.Tag);
            return res;
        }

        /**
        * Used in the comparison operator of RTSubscription
        *
        * @see RTSubscription::Tag
        */
        public int CompareTo(object obj)
        {
            if (obj == null)
                return 1;

            // Any object that is not a subscription sorts after this one.
            if (!(obj is RTSubscription))
                return -1;

            return CompareTo((RTSubscription)obj);
        }

        /**
        * Comparison operator
        * Return true if subscription s1 is less than subscription s2, false otherwise
        * @see RTSubscription::CompareTo(object)
        */
        public static bool operator <(RTSubscription s1, RTSubscription s2)
        {
            // With a null operand, both < and > return false.
            if (s1 == null || s2 == null)
                return false;
            return s1.CompareTo(s2) < 0;
        }

        /**
        * Comparison operator
        * Return true if subscription s1 is greater than subscription s2, false otherwise
        * @see RTSubscription::CompareTo(object)
        */
        public static bool operator >(RTSubscription s1, RTSubscription s2)
        {
            if (s1 == null || s2 == null)
                return false;
            return s1.CompareTo(s2) > 0;
        }
    }
}
