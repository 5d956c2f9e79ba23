using System;

namespace CyveLia.Datafeed
{
#pragma warning disable RECS0025
    /**
     * Represents a request for realtime data.
     * This object supports comparison and equality operators and can be used
     * as a Dictionary<RTSubscription, _Something_> key (via the Equals(obj) and GetHashCode() functions).
     * 
     */
    public class RTSubscription : IEquatable<RTSubscription>, IComparable<RTSubscription>, IComparable
    {
        /// <summary>
        /// Called for each message on this subscription. A closed or error message marks the
        /// subscription as unsubscribed, but that message is still counted and still passed to the
        /// callback.
        /// </summary>
        internal void MessageHandler(RTMessage msg, RTRecord rec)
        {
            if (msg.IsClosed || msg.IsError)
            {
                subscribed = false;
            }
            Count++;
            cb?.Invoke(this, msg, rec);
        }

        /// <summary>
        /// Key, snapshot flag and service name are copied from req at creation, so later changes to
        /// req do not reach this subscription. serviceName is never null, because the ServiceName
        /// getter returns "" instead. Tag stays 0 until it is assigned.
        /// </summary>
        internal RTSubscription(RTRequest req, RTConsumer consumer, OnMessageDelegate cb)
        {
            Key = req.Key;
            IsSnapshot = req.IsSnapshot;
            this.serviceName = req.ServiceName;
            this.consumer = consumer;
            this.cb = cb;

            Count = 0;
            subscribed = true;

            // The gap between s_created and s_deleted is the number of subscriptions not yet
            // finalized.
            ++s_created;
            m_alive = true;
        }

        ~RTSubscription()
        {
            if (m_alive)
            {
                /*
                 * this should NOT happen under normal circumstances. The reason is 
                 * C#'s garbage collector and how this thing is implemented. When a C# object is no longer referenced
                 * in the sense that the code does not hold on to a reference to a C# object it is reclaimed by the garbage
                 * collector. In our case, when a RTSubscription object is no longer referenced in the code, the fact that it
                 * is stored in RTConsumer._subscriptions means it is still in use!!!!
                 * Now, the remove operation must destroy the underlying RTSubscription in C# and in C.  
                 * Destroying the C# object will free up the memory and will cause the container RTConsumer._subscriptions object to let go of a reference
                 * to it.
                 */
                ++s_deleted;
                m_alive = false;
            }
        }
        
        /// <summary>
        /// Tag and serviceName together form the identity used by Equals, GetHashCode and
        /// CompareTo. Changing Tag while the subscription is a dictionary key or sits in a sorted
        /// set strands the entry.
        /// </summary>
        internal int Tag { get; set;  }

        public void UpdateCallback(OnMessageDelegate cb)
        {
            this.cb = cb;
        }

        /**
         * The request key.
         */
        public string Key { get; private set; }
        
        /**
          * \returns true if the request is currently subscribed.
          */
        public bool IsSubscribed { get { return consumer != null && !consumer.disposed && consumer.IsConnected && subscribed; } internal set { subscribed = value; } }

        /**
          * \returns true if this is a snapshot request for real time data.
          */
        public bool IsSnapshot { get; private set; }

        /**
         * \returns Number of messages received for this request.
         */
        public long Count { get; private set; }

        /**
         *  \returns String with the key, tag, service name and message count.
         */
        public override string ToString()
        {
            return string.Format("key: {0}, tag: {1}, service name: {2}, msgs #: {3}",
                Key, Tag, serviceName, Count);
        }

        /**
          * Overriding GetHashCode and Equals to allow RTSubscription to be used as key in Dictionary<RTSubscription, whatever>.
          * The string GetHashCode can potentially take a long time for big hashes (i.e., long strings). 
          * We do not care as all the strings involved are fairly small and the performance should be a non issue.
          */
        public override int GetHashCode()
        {
            // For example, Tag 2 with a service-name hash of 10 gives 571 + 502 + 1070 = 2143.
            // Key, Count and IsSnapshot do not affect the hash.
            return 571 + 251*Tag + 107*serviceName.GetHashCode();
        }

        /**
          * Overriding GetHashCode and Equals to allow RTSubscription to be used as key in Dictionary<RTSubscription, whatever>.
          * The string equals operator can potentially take a lot of time for big hashes (i.e., long strings). 
          * We do not care as all the strings involved are fairly small and the performance should be a non issue.
          */
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is RTSubscription)) return false;
            return Equals((RTSubscription)obj);
        }

        public bool Equals(RTSubscription other)
        {
            if (other == null) return false;
            if (object.ReferenceEquals(this, other)) return true;
            return serviceName.Equals(other.serviceName) && Tag == other.Tag;
        }

        public bool equals(RTSubscription other) { return Equals(other); }

        /// <summary>
        /// Sorts by service name first, then by Tag. A null other sorts first.
        /// </summary>
        public int CompareTo(RTSubscription other)
        {
            if (other == null) return 1;
            if (object.ReferenceEquals(this, other)) return 0;

            int c = serviceName.CompareTo(other.serviceName);
            if (c == 0)
            {
                c = Tag.CompareTo(other.Tag);
            }
            return c;
        }

        public int CompareTo(object obj)
        {
            if (obj == null) return 1;
            // Any object that is not an RTSubscription sorts after this one.
            if (!(obj is RTSubscription)) return -1;
            return CompareTo((RTSubscription)obj);
        }
 
        /// <summary>
        /// If either operand is null, both &lt; and &gt; return false.
        /// </summary>
        public static bool operator <(RTSubscription s1, RTSubscription s2)
        {
            if (s1 == null || s2 == null) return false;
            return s1.CompareTo(s2) < 0;
        }

        public static bool operator >(RTSubscription s1, RTSubscription s2)
        {
            if (s1 == null || s2 == null) return false;
            return s1.CompareTo(s2) > 0;
        }


        internal RTConsumer consumer;
        private bool subscribed;
        private string serviceName;
        private OnMessageDelegate cb;
        public static volatile uint s_created;
        public static volatile uint s_deleted;
        /// <summary>
        /// Cleared by the finalizer, so each subscription adds to s_deleted at most once.
        /// </summary>
        public volatile bool m_alive;
    };
}
