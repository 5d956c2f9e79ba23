using System;

namespace CyveLia.Datafeed {

	/// <summary>
	/// Class to keep track of state of the subscription, including deleting
	/// any message buffers that we may have allocated
	/// </summary>
	public class RTSubscription : IEquatable<RTSubscription>, IComparable<RTSubscription>, IComparable
	{
		internal RTConsumer consumer;
		private bool subscribed = false;
		private string serviceName;
		private OnMessageDelegate cb = null;
		/// <summary>
		/// Marks an object counted in s_created but not yet in s_deleted; the finalizer clears it.
		/// </summary>
		public volatile bool m_alive = false;

		internal void MessageHandler(RTMessage msg, RTRecord rec)
		{
			// A closed or error message clears the flag before the callback runs, so the callback
			// already sees IsSubscribed as false.
			if (msg.IsClosed || msg.IsError)
				subscribed = false;

			// Every message counts, including the final closed or error one. With no callback set
			// the message is only counted.
			Count++;
			cb?.Invoke(this, msg, rec);
		}

		internal RTSubscription(RTRequest req, RTConsumer consumer, OnMessageDelegate cb)
		{
			Key = req.Key;
			IsSnapshot = req.IsSnapshot;
			this.serviceName = req.ServiceName;

			this.consumer = consumer;
			this.cb = cb;

			Count = 0;
			subscribed = true;
			m_alive = true;
			s_created++;
		}

		~RTSubscription()
		{
			// The flag keeps the same object from being counted twice in s_deleted.
			if (m_alive) {
				s_deleted++;
				m_alive = false;
			}
		}

		internal int Tag { get; set; }

		/// <summary>
		/// Updates the callback handle for this subscription
		/// </summary>
		public void UpdateCallback(OnMessageDelegate cb)
		{
			this.cb = cb;
		}

		/// <summary>
		/// Returns the key for this subscription
		/// </summary>
		public string Key { get; private set; }

		/// <summary>
		/// Returns true if this subscription is still valid
		/// </summary>
		public bool IsSubscribed {
			// True only while the consumer is live and connected and no close or error has
			// arrived.
			get { return consumer is not null && !consumer.disposed && consumer.IsConnected && subscribed; }
			internal set { subscribed = value; }
		}
		
		/// <summary>
		/// Returns true if the subscription is a snap request
		/// </summary>
		public bool IsSnapshot { get; private set; }
	
		/// <summary>
		/// Number of messages received on this subscription (this includes Snap|Refresh)
		/// </summary>
		public long Count { get; private set; }
		
		/// <summary>
		/// Prints a string representation of a subscription
		/// </summary>
		public override string ToString()
		{
			return string.Format("key: {0}, tag: {1}, service name: {2}, msgs #: {3}", Key, Tag, serviceName, Count);
		}
		
		/// <summary>
		/// Overloaded hashcode method
		/// </summary>
		public override int GetHashCode()
		{
			// Uses the same fields as Equals: Tag and serviceName. Changing Tag while the object
			// sits in a hash set breaks lookup. Example: Tag 2 gives 571 + 502 + 107 × the service
			// name hash.
			return 571 + (251 * Tag) + (107 * serviceName.GetHashCode());
		}
	
		/// <summary>
		/// Compares two subscriptions for equality
		/// </summary>
		public override bool Equals(Object obj)
		{
			if (obj is null || !(obj is RTSubscription))
				return false;

			return Equals((RTSubscription)obj);
		}

		/// <summary>
		/// Compares two RTSubscription objects for equality. Two RTSubscription objects are equal if they have the same Tag and ServiceName.
		/// </summary>
		public bool Equals(RTSubscription other)
		{
			if (other is null) { return false; }
			if (ReferenceEquals(this, other)) { return true; }

			return (this.serviceName.Equals(other.serviceName) && this.Tag == other.Tag);
		}

		/// <summary>
		/// Compares another RTSubscription object with this subscription object for equality, as described above.
		/// </summary>
		public bool equals(RTSubscription other)
		{
			return Equals(other);
		}

		/// <summary>
		/// Less than comparer function.
		/// </summary>
		public int CompareTo(RTSubscription other)
		{
			if (other is null) return 1;
			if (ReferenceEquals(this, other)) return 0;

			// Service name first, then Tag, matching the fields Equals compares.
			int cmp = serviceName.CompareTo(other.serviceName);
			if (cmp == 0)
				cmp = Tag.CompareTo(other.Tag);
			return cmp;

		}

		/// <summary>
		/// Compare one RTSubscription object to another RTSubscription object.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj is null) return 1;
			// Any other type sorts after this subscription.
			if (!(obj is RTSubscription)) return -1;

			return this.CompareTo((RTSubscription)obj);
		}

		/// <summary>
		/// Less than comparer operation for subscriptions
		/// </summary>
		public static bool operator <(RTSubscription s1, RTSubscription s2)
		{
			// A null operand makes both < and > false.
			if (s1 is null || s2 is null)
				return false;

			return s1.CompareTo(s2) < 0;
		}

		/// <summary>
		/// Greater than comparer operation for subscriptions
		/// </summary>
		public static bool operator >(RTSubscription s1, RTSubscription s2)
		{
			if (s1 is null || s2 is null)
				return false;

			return s1.CompareTo(s2) > 0;
		}

		/// <summary>
		/// Static counter for how many subscriptions are created
		/// </summary>
		public static volatile uint s_created = 0;

		/// <summary>
		/// Static counter for how many subscriptions are destructed
		/// </summary>
		public static volatile uint s_deleted = 0;
	}
}
