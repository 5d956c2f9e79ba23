/*
 * Represents one snapshot or subscription request made through a consumer. The consumer side
 * passes each incoming message to MessageHandler, which updates the subscribed flag and the
 * message count before forwarding to the user callback. Equality, hashing and ordering depend only
 * on the service name and Tag, not on Key, and the static counters track how many instances have
 * been constructed and finalized.
 */
using System;

namespace CyveLia.Datafeed
{
    public delegate void OnMessageDelegate(RTSubscription sub, RTMessage msg, RTRecord rec);

    /// <summary>
    /// Instance of RT request (snapshot or subscription).
    /// </summary>
    public class RTSubscription : IEquatable<RTSubscription>, IComparable<RTSubscription>, IComparable
    {
        public static volatile uint s_created = 0;
        public static volatile uint s_deleted = 0;

        internal RTConsumer consumer;
        bool subscribed;
        string serviceName;
        OnMessageDelegate cb;

        /// <summary>
        /// Set by the constructor and cleared by the finalizer, so s_deleted is incremented at most
        /// once per instance.
        /// </summary>
        public volatile bool m_alive = false;

        // <summary>
        //   Process incoming messages.
        // </summary>
        internal void MessageHandler(RTMessage msg, RTRecord rec)
        {
            // The flag is cleared before the callback runs, so the callback already sees
            // IsSubscribed as false for a closed or error message.
            if (msg.IsClosed || msg.IsError)
            {
                this.subscribed = false;
            }

            // Every message is counted, including the final close or error message.
            ++this.Count;

            // With no callback set, the message is counted and dropped; UpdateCallback can replace
            // the callback at any time.
            cb?.Invoke(this, msg, rec);
        }

        internal RTSubscription(RTRequest req, RTConsumer consumer, OnMessageDelegate cb)
        {
            this.Key = req.Key;
            this.IsSnapshot = req.IsSnapshot;
            this.serviceName = req.ServiceName;

            this.consumer = consumer;
            this.cb = cb;

            this.Count = 0;
            this.subscribed = true;

            ++s_created;
            m_alive = true;
        }

        ~RTSubscription()
        {
            if (!m_alive)
            {
                return;
            }
            ++s_deleted;
            m_alive = false;
        }

        internal int Tag { get; set; }

        public void UpdateCallback(OnMessageDelegate cb)
        {
            this.cb = cb;
        }

        public String Key { get; private set; }

        public bool IsSubscribed
        {
            // True only when the consumer exists, is not disposed and is connected, and this
            // request has not received a close or error message.
            get { return this.consumer != null && !this.consumer.disposed && this.consumer.IsConnected && subscribed;  }
            internal set { this.subscribed = value; }
        }

        public bool IsSnapshot { get; private set; }

        public long Count { get; private set; }

        #region Comparable

        public override String ToString()
        {
            return String.Format("key: {0}, tag: {1}, service name: {2}, msgs #: {3}",
                this.Key, this.Tag, this.serviceName, this.Count);
        }

        public override int GetHashCode()
        {
            // Uses the same two fields as Equals, so equal subscriptions hash alike; for example,
            // Tag 2 gives 571 + 502 + 107 times the service name hash.
            return 571 + 251 * this.Tag + 107 * this.serviceName.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is RTSubscription))
            {
                return false;
            }

            return this.Equals((RTSubscription)obj);
        }

        public bool Equals(RTSubscription other)
        {
            if (other == null)
            {
                return false;
            }

            if ((Object)this == (Object)other)
            {
                return true;
            }

            // Key, snapshot mode and count are ignored, so two different requests that share a
            // service name and Tag compare equal.
            return this.serviceName.Equals(other.serviceName) && this.Tag == other.Tag;
        }

        public bool equals(RTSubscription other)
        {
            return this.Equals(other);
        }

        public int CompareTo(RTSubscription other)
        {
            if (other == null)
            {
                return 1;
            }

            if ((Object)this == (Object)other)
            {
                return 0;
            }

            // Orders by service name with String.CompareTo, then by Tag; a null argument sorts
            // before this instance.
            int cmp = this.serviceName.CompareTo(other.serviceName);
            if (cmp == 0)
            {
                cmp = this.Tag.CompareTo(other.Tag);
            }

            return cmp;
        }

        public int CompareTo(Object obj)
        {
            if (obj == null)
            {
                return 1;
            }
            
            if (!(obj is RTSubscription))
            {
                // Any object that is not a subscription makes this instance sort first.
                return -1;
            }

            return this.CompareTo((RTSubscription)obj);
        }

        public static bool operator <(RTSubscription s1, RTSubscription s2)
        {
            // If either side is null, both < and > return false instead of throwing.
            if (s1 == null || s2 == null)
                return false;

            return s1.CompareTo(s2) < 0;
        }

        public static bool operator >(RTSubscription s1, RTSubscription s2)
        {
            if (s1 == null || s2 == null)
                return false;

            return s1.CompareTo(s2) > 0;
        }

        #endregion Comparable
    }
}
