using System;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Subscription Object which holds information about a subscription such as key, how many messages it recived, whether 
    /// it is a snapshot etc. 
    /// </summary>
    public class RTSubscription : IEquatable<RTSubscription>, IComparable<RTSubscription>, IComparable
    {
        /// <summary>
        /// Reference to the consumer object that this subscription belongs to
        /// </summary>
        internal RTConsumer consumer = null;

        /// <summary>
        /// bool that represents whether this subscription is actively subscribed
        /// </summary>
        private Boolean subscribed = false;

        /// <summary>
        /// Name of the service where this subscription is subscribed
        /// </summary>
        private String serviceName;

        /// <summary>
        /// c# delegate that is called when the subscription hears back from the server
        /// </summary>
        private OnMessageDelegate cb;

        /// <summary>
        /// Handles a message for this subscription, counts it and forwards it to the callback
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="rec"></param>
        internal void MessageHandler(RTMessage msg, RTRecord rec)
        {
            // A closed or error message ends the subscription, but it is still counted and passed
            // to the callback below.
            if (msg.IsClosed || msg.IsError)
            {
                subscribed = false;
            }

            Count++;
            // With no callback set, the message is counted and then dropped.
            cb?.Invoke(this, msg, rec);
        }

        /// <summary>
        /// Key, snapshot flag and service name are read from the request once, so later changes to
        /// the request are not seen here. A disposed request makes these reads throw. Tag stays 0
        /// until it is set.
        /// </summary>
        internal RTSubscription(RTRequest req, RTConsumer consumer, OnMessageDelegate cb)
        {
            Key = req.Key;
            IsSnapshot = req.IsSnapshot;
            serviceName = req.ServiceName;
            this.consumer = consumer;
            this.cb = cb;
            Count = 0;
            subscribed = true;
        }

        ~RTSubscription()
        {
        }

        /// <summary>
        /// Tag is a reference number used in its comparison functions. This is how the consumer knows when it should dispose of
        /// subscriptions. 
        /// </summary>
        /// <remarks>
        /// This number is the same as the totalAdds field in the consumer class 
        /// </remarks>
        internal Int32 Tag { get; set; }

        public void UpdateCallback(OnMessageDelegate cb)
        {
            // Replaces the callback for later messages; passing null stops delivery but messages
            // are still counted.
            this.cb = cb;
        }

        /// <summary>
        /// Tha subscription key
        /// </summary>
        public String Key { get; private set; }

        /// <summary>
        /// bool that represents whether this subscription is actively subscribed
        /// </summary>
        public Boolean IsSubscribed
        {
            get
            {
                // The local flag alone is not enough: the subscription also reports unsubscribed
                // once its consumer is missing, disposed or disconnected.
                return consumer != null && !consumer.disposed && consumer.IsConnected && subscribed;
            }
            internal set
            {
                subscribed = value;
            }
        }

        /// <summary>
        /// Whether the server will send a snapshot for this key
        /// </summary>
        public Boolean IsSnapshot { get; private set; }

        /// <summary>
        /// How many messages this subscription has received. Resets after a new add
        /// </summary>
        public Int64 Count { get; private set; } = 0;

        public override String ToString()
        {
            return $"key: {Key}, tag: {Tag}, service name: {serviceName}, msgs #: {Count}";
        }

        // Functions required for comparision

        /// <summary>
        /// Override of GetHashCode for C# comparison functions
        /// </summary>
        /// <returns></returns>
        public override Int32 GetHashCode()
        {
            // Built from the same two fields as Equals, so equal subscriptions hash alike. For Tag
            // 2 this is 571 + 502 + 107 times the service name hash.
            return 571 + 251 * Tag + 107 * serviceName.GetHashCode();
        }

        /// <summary>
        /// Override of equals function for C# comparison functions
        /// </summary>
        /// <param name="obj">Object being compared. 'this' comes first in Equals(this,obj)</param>
        /// <returns></returns>
        public override bool Equals(Object obj)
        {
            if (obj == null || !(obj is RTSubscription))
            {
                return false;
            }

            return Equals((RTSubscription)obj);
        }

        /// <summary>
        /// Overloaded for efficiency for default comparers
        /// </summary>
        /// <param name="other">Other subscription being compared</param>
        /// <returns></returns>
        public Boolean Equals(RTSubscription other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Identity is the service name plus Tag; the key and the message count play no part.
            return serviceName.Equals(other.serviceName) && Tag == other.Tag;
        }

        public Boolean equals(RTSubscription other)
        {
            return Equals(other);
        }

        /// <summary>
        /// Another comparison function for default comparers
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public Int32 CompareTo(RTSubscription other)
        {
            if (other == null)
            {
                return 1;
            }

            if (ReferenceEquals(this, other))
            {
                return 0;
            }

            // Orders by service name first, then by Tag. A null argument sorts before any
            // subscription.
            Int32 ret = serviceName.CompareTo(other.serviceName);
            if (ret == 0)
            {
                ret = Tag.CompareTo(other.Tag);
            }

            return ret;
        }

        /// <summary>
        /// For more comparable classes
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(Object obj)
        {
            if (obj == null)
            {
                return 1;
            }

            if (!(obj is RTSubscription))
            {
                // Any object that is not a subscription sorts after this one.
                return -1;
            }

            return CompareTo((RTSubscription)obj);
        }

        /// <summary>
        /// Override of less than operator
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static Boolean operator <(RTSubscription s1, RTSubscription s2)
        {
            // If either side is null the result is false, so neither < nor > holds against null.
            if (s1 == null || s2 == null)
            {
                return false;
            }

            return s1.CompareTo(s2) < 0;
        }

        /// <summary>
        /// Override of greater than operator
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static Boolean operator >(RTSubscription s1, RTSubscription s2)
        {
            if (s1 == null || s2 == null)
            {
                return false;
            }

            return s1.CompareTo(s2) > 0;
        }
    }

}
