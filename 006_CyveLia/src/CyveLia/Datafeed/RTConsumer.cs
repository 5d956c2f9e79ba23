using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using msclr.interop;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// An implementation of rt::Connection which supports .Net/CLR-style
    /// asynchronous connection and dispatching.
    /// </summary>
    public partial class RTConsumer : Component
    {
        /// <summary>
        /// Nested so it can reach consumer internals such as the dispatch worker. Equality and
        /// ordering use the request's service name plus the tag, while GetHashCode uses the
        /// per-instance Guid.
        /// </summary>
        public class RTSubscription : IEquatable<RTSubscription>, IComparable<RTSubscription>, IComparable, IDisposable
        {
            // constants
            internal static int BAD_TAG = -1;
            /// <summary>
            /// Tag 0 never counts as subscribed: is_subscribed requires a tag above CTRL_TAG, and
            /// the constructor rejects it.
            /// </summary>
            internal static int CTRL_TAG = 0;
            internal static int FIRST_DATA_TAG = 1;
            /// <summary>
            /// The only negative tag the constructor accepts besides none; is_subscribed still
            /// reports such a subscription as not subscribed.
            /// </summary>
            internal static int FROM_FILE_TAG = -2;

            // data structures
            internal Object m_locker = new Object();

            // public static data members
            public static volatile uint s_created = 0, s_deleted = 0;

            // instance data members
            private int m_tag;
            private string m_key;
            /// <summary>
            /// Cleared only in release_subscription, so s_deleted is counted at most once per
            /// instance however often Dispose runs.
            /// </summary>
            public volatile bool m_alive;
            private event OnMessageDelegate OnMessageEventHandler;

            /// <summary>
            /// Set to null by Cancel and Clear; once null, is_subscribed is false and later Cancel
            /// calls return BAD_TAG.
            /// </summary>
            private RTConsumer m_consumer;
            private RTRequest m_req;
            private Guid m_uniqueId;
            /// <summary>
            /// Updated only through Interlocked so it can be read without m_locker from the
            /// dispatch thread.
            /// </summary>
            private long m_msgCount;

            /// <summary>
            /// internal constructor to support derivation but prevent instantiation outside the library.
            /// </summary>
            internal RTSubscription(RTRequest req, RTConsumer cons,
                int tag, OnMessageDelegate msgHandler)
            {
                // Fields are set before the argument checks, so a throwing constructor still
                // leaves a finalizable object whose Dispose sees a non-null consumer.
                m_consumer = cons;
                m_req = req;
                m_uniqueId = Guid.NewGuid();
                m_msgCount = 0;
                // helps to ensure m_tag is only assigned a valid value
                if (tag < 1 && tag != RTSubscription.FROM_FILE_TAG)
                {
                    // Accepts tags of 1 or more, or FROM_FILE_TAG; for example 0 and -1 throw
                    // here.
                    throw new ArgumentOutOfRangeException("Bad Tag in Subscription ctor");
                }
                if (msgHandler == null)
                {
                    throw new ArgumentNullException("Null message handler delegate param");
                }
                if (m_locker == null)
                {
                    throw new ArgumentNullException("Null locker object");
                }
                Tag = tag;
                // Throws NullReferenceException if req is null, after the consumer and request
                // fields are already stored.
                Key = req.Key;
                OnMessageEventHandler += msgHandler;
                m_alive = true;
                // Not an atomic increment: concurrent constructions can lose counts despite
                // volatile.
                ++s_created;
            }

            /// <remarks>subscription tag</remarks>
            internal int Tag
            {
                get
                {
                    return m_tag;
                }
                set
                {
                    m_tag = value;
                }
            }

            internal Guid UniqueId
            {
                get
                {
                    return m_uniqueId;
                }
            }

            /// <summary>
            /// Gets the Subscription key string.  May be null.
            /// </summary>
            public string Key
            {
                get
                {
                    return m_key;
                }
                set
                {
                    m_key = value;
                }
            }

            /// <summary>
            /// Determines whether a subscription is active.
            /// </summary>
            /// <returns>true if subscribed, false otherwise.</returns>
            public bool IsSubscribed
            {
                get
                {
                    // is_subscribed reads Tag, m_consumer and Key together, so the lock keeps them
                    // consistent with Cancel and Clear.
                    Monitor.Enter(m_locker);
                    try
                    {
                        return is_subscribed();
                    }
                    finally
                    {
                        Monitor.Exit(m_locker);
                    }
                }
            } // end IsSubscribed property

            /// <summary>
            /// Determines whether a subscription is a data snapshot subscription.
            /// </summary>
            /// <returns>true if subscribed, false otherwise.</returns>
            public bool IsSnapshot
            {
                get
                {
                    Monitor.Enter(m_locker);
                    try
                    {
                        return m_req.IsSnapshot;
                    }
                    finally
                    {
                        Monitor.Exit(m_locker);
                    }
                }
            } // end IsSnapshot property

            /// <summary>
            /// Returns a string representation of the subscription.
            /// </summary>
            /// <returns>A string representation of class.</returns>
            public override string ToString()
            {
                string params_string = null;
                // Read before taking m_locker so the consumer's ToString, which calls into native
                // code, runs outside this lock.
                params_string = m_consumer == null ? "" : m_consumer.ToString();
                Monitor.Enter(m_locker);
                try
                {
                    return string.Format("key: {0}, tag: {1}, req: {2}, prod: {3}, msgs #: {4}",
                        Key, Tag, (m_req == null ? "" : m_req.ToString()),
                        params_string, Interlocked.Read(ref m_msgCount));
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
            }

            /// <summary>
            /// Implements IEquatable. Necessary to be sorted.
            /// </summary>
            /// <returns>A hash code for this object.</returns>
            public override int GetHashCode()
            {
                Monitor.Enter(m_locker);
                try
                {
                    // Based on the Guid, so two subscriptions that Equals reports as equal still
                    // hash differently; hash-based collections treat them as distinct.
                    return UniqueId.GetHashCode();
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
            }

            /// <summary>
            /// Indicates whether the current RTConsumer::RTSubscription object is
            /// equal to another RTConsumer::RTSubscription object.
            /// It only compares the service name and the tag.
            /// </summary>
            /// <returns>true if equal, false otherwise.</returns>
            public virtual bool Equals(RTSubscription other)
            {
                if (other == null)
                {
                    return false;
                }
                // Reference check before locking, so comparing an instance with itself never takes
                // the lock.
                if (this == other)
                {
                    return true;
                }
                Monitor.Enter(m_locker);
                try
                {
                    // Only this instance's lock is held while other's request and tag are read.
                    return equals(other);
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
            }

            /// <summary>
            /// Indicates whether the current RTConsumer::RTSubscription object is
            /// equal to another RTConsumer::RTSubscription object.
            /// It only compares the service name and the tag.
            /// </summary>
            /// <returns>true if equal, false otherwise.</returns>
            public override bool Equals(object obj)
            {
                if (this == obj)
                {
                    return true;
                }
                if (obj == null)
                {
                    return false;
                }
                // Any subscription, including a bulk or member subscription, is compared; any
                // other type returns false.
                if (obj is RTSubscription)
                {
                    RTSubscription subObj = obj as RTSubscription;
                    return Equals(subObj);
                }
                return false;
            }

            /// <summary>
            /// Indicates whether the current RTConsumer::RTSubscription object is
            /// equal to another RTConsumer::RTSubscription object.
            /// It only compares the service name and the tag.
            /// </summary>
            /// <returns>true if equal, false otherwise.</returns>
            public bool equals(RTSubscription other)
            {
                if (other == null)
                {
                    return false;
                }
                // Two subscriptions without a request are never equal, even if their tags match.
                return (m_req != null && other.m_req != null &&
                    m_req.ServiceName == other.m_req.ServiceName &&
                    Tag == other.Tag);
            }

            /// <summary>
            /// Compares the current object with another object of the same type.
            /// </summary>
            /// <returns>
            /// -1 less than
            /// 0 equal to
            /// 1 greater than
            /// </returns>
            public virtual int CompareTo(object obj)
            {
                if (obj == null)
                {
                    return 1;
                }
                if (this == obj)
                {
                    return 0;
                }
                // Exact type match as in Equals(object); derived subscriptions passed as object
                // throw instead of comparing.
                if (obj.GetType() == typeof(RTSubscription))
                {
                    RTSubscription subObj = obj as RTSubscription;
                    return CompareTo(subObj);
                }
                throw new ArgumentNullException("object is not a RTConsumer::RTSubscription");
            }

            /// <summary>
            /// Implements IComparable. Necessary to be sorted.
            /// </summary>
            /// <returns>
            /// -1 less than
            /// 0 equal to
            /// 1 greater than
            /// </returns>
            public virtual int CompareTo(RTSubscription other)
            {
                if (other == null)
                {
                    return 1;
                }
                if (this == other)
                {
                    return 0;
                }
                Monitor.Enter(m_locker);
                try
                {
                    // Equal tags and service names short-circuit to 0 before the request fields
                    // are read again.
                    if (equals(other))
                    {
                        return 0;
                    }
                    // first compare by service name
                    int cmp = m_req.ServiceName.CompareTo(other.m_req.ServiceName);
                    if (cmp == 0)
                    {
                        // if service names are the same, compare by tag
                        cmp = Tag.CompareTo(other.Tag);
                    }
                    return cmp;
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
            }

            /// <summary>
            /// Overloaded less than comparison operator.
            /// </summary>
            /// <returns>true if s1 < s2, false otherwise.</returns>
            public static bool operator <(RTSubscription s1, RTSubscription s2)
            {
                // A null operand makes both < and > false, so null is neither ordered before nor
                // after anything.
                if (s1 == null || s2 == null)
                {
                    return false;
                }
                return (s1.CompareTo(s2) < 0);
            }

            /// <summary>
            /// Overloaded greater than comparison operator.
            /// </summary>
            /// <returns>true if s1 > s2, false otherwise.</returns>
            public static bool operator >(RTSubscription s1, RTSubscription s2)
            {
                if (s1 == null || s2 == null)
                {
                    return false;
                }
                return (s1.CompareTo(s2) > 0);
            }

            /// <summary>
            /// the number of messages received for this subscription
            /// </summary>
            public long Count
            {
                get
                {
                    long count = Interlocked.Read(ref m_msgCount);
                    // Keeps the subscription reachable until the read finishes, so the finalizer
                    // cannot run mid-call.
                    GC.KeepAlive(this);
                    return count;
                }
            }

            /// <summary>
            /// check if there is a cancel pending request
            /// </summary>
            internal Boolean CancellationPending
            {
                get
                {
                    // True when the dispatch worker is not running at all, not only when
                    // cancellation was requested; a subscription without a consumer reports false.
                    bool pending = m_consumer == null ? false : (m_consumer.m_dispatchWorker.CancellationPending || !m_consumer.m_dispatchWorker.IsBusy);
                    GC.KeepAlive(this);
                    return pending;
                }
            }

            internal Boolean HasData
            {
                get
                {
                    // Used by get_update_subscription: the key may be rewritten from incoming
                    // messages only until the first message is counted.
                    bool hasData = Interlocked.Read(ref m_msgCount) > 0;
                    GC.KeepAlive(this);
                    return hasData;
                }
            }

            /// <summary>
            /// Clears the Subscription data.
            /// </summary>
            internal void Clear()
            {
                Monitor.Enter(m_locker);
                try
                {
                    // Dropping the consumer and setting BAD_TAG makes is_subscribed false, so a
                    // later Dispose will not call Cancel on the consumer.
                    m_req = null;
                    m_consumer = null;
                    // Empty rather than null, so Key stays non-null for callers that compare it.
                    Key = "";
                    Tag = BAD_TAG;
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                // Reset outside the lock because the counter is only ever touched atomically.
                Interlocked.Exchange(ref m_msgCount, 0);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Internal message handler invoked as a callback from the C++ code.
            /// It allows the message handler delegate to run on the UI thread.
            /// Also it is used to dispatch messages.
            /// </summary>
            /// <param name="sub">
            /// The sub that triggered the call.
            /// </param>
            /// <param name="msg">The RT_Message that is passed to the user-provided
            /// message handler.
            /// </param>
            internal Boolean MsgHandler(RTSubscription sub,
                RTMessage msg)
            {
                // The logger position is swapped around the user handler and restored afterwards;
                // the pair must stay balanced.
                RTLogger.SetSinkPositionFromLog();
                // Counted before the handler runs, so a throwing handler still counts the message.
                Interlocked.Increment(ref m_msgCount);

                // Copied to a local so a concurrent unsubscribe cannot null the event between the
                // check and the call.
                OnMessageDelegate handler = OnMessageEventHandler;
                if (handler != null)
                {
                    // A handler exception propagates, which skips the logger restore below.
                    handler(sub, msg);
                }
                RTLogger.SetLogPositionFromSink();
                GC.KeepAlive(this);
                return true;
            }

            /// <summary>
            /// Sub dtor.
            /// </summary>
            ~RTSubscription()
            {
                // Runs on the finalizer thread and can still take m_locker and call the consumer's
                // Cancel.
                Dispose(false);
            }

            /// <summary>
            /// A protected virtual method for inheritors.
            /// </summary>
            /// <param name="bManaged">
            /// True if called from the public interface, false
            /// if from a destructor.
            /// </param>
            [HandleProcessCorruptedStateExceptions]
            protected virtual void Dispose(Boolean bManaged)
            {
                // bManaged is ignored: finalizer and explicit Dispose do the same work.
                release_subscription();
            }

            /// <summary>
            /// Cancels the subscription if it is still active and counts it as deleted.
            /// </summary>
            private void release_subscription()
            {
                Monitor.Enter(m_locker);
                try
                {
                    if (is_subscribed())
                    {
                        // Virtual dispatch reaches the consumer's Cancel while this subscription's
                        // lock is held, so it must not wait on another thread that needs this
                        // lock.
                        m_consumer.Cancel(this);
                    }
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }

                // Checked outside the lock, so two concurrent disposals can both count a deletion.
                if (m_alive)
                {
                    ++s_deleted;
                    m_alive = false;
                }
            }

            /// <summary>
            /// The public Dispose interface.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Cancels a message subscription started with
            /// RTConsumer.Subscribe(ref RTRequest request,
            /// EventHandler<SubscriptionMsgEventArgs<RTMessage>>
            /// msgHandler, boolean bAllowUpdates). This method is
            /// not the same as RTConsumer.Cancel(int).
            /// </summary>
            /// <param name="canceler">the RTConsumer that created the RTSubscription</param>
            /// <returns>the tag of the subscription</returns>
            internal virtual int Cancel(RTConsumer canceler)
            {
                Monitor.Enter(m_locker); //wait for lock
                try
                {
                    if (!is_subscribed())
                    {
                        GC.KeepAlive(this);
                        // Returning BAD_TAG signals the caller that nothing was cancelled;
                        // repeated Cancel calls are harmless.
                        return CyveLia.Datafeed.RTConsumer.RTSubscription.BAD_TAG;
                    }
                    // Only the consumer that created the subscription may cancel it.
                    if (m_consumer != canceler)
                    {
                        throw new ArgumentException("Wrong Consumer param, hast to be: " +
                            m_consumer.ToString(), "canceler");
                    }
                    // Tag and Key are left intact apart from the tag reset; the request and
                    // message count stay for later inspection.
                    m_consumer = null;
                    // Captured before the reset so the caller gets the tag to cancel natively.
                    int rv = Tag;
                    Tag = CyveLia.Datafeed.RTConsumer.RTSubscription.BAD_TAG;
                    GC.KeepAlive(this);
                    return rv;
                }
                finally
                {
                    Monitor.Exit(m_locker); //release lock
                }
            }

            internal RTConsumer Consumer
            {
                get
                {
                    return m_consumer;
                }
            }

            /// <summary>
            /// Determines whether a subscription is active.
            /// </summary>
            /// <returns>true if subscribed, false otherwise.</returns>
            internal Boolean is_subscribed()
            {
                // All three must hold: a positive tag, a consumer and a non-null key.
                bool isSub = Tag > RTSubscription.CTRL_TAG
                        && m_consumer != null
                        && Key != null;
                GC.KeepAlive(this);
                return isSub;
            }
        }  // end RTSubscription class

        /// <summary>
        /// The master of a bulk request: tags[0] is its own tag and tags[1..] belong to one member
        /// per split request.
        /// </summary>
        public class RTBulkSubscription : RTSubscription
        {
            private HashSet<RTSubscription> m_RTSubs;

            public IEnumerable<RTSubscription> RTSubs
            {
                get
                {
                    return m_RTSubs;
                }
            }

            internal RTBulkSubscription(RTRequest req, RTConsumer cons, int tag,
                List<int> tags, OnMessageDelegate msgHandler)
                : base(req, cons, tag, msgHandler)
            {
                // Stays null if construction fails, so RTSubs returns null in that case.
                m_RTSubs = null;
                bool shouldDisposeBase = false;
                try
                {
                    // Example: tag 5 with tags {5, 6, 7} is valid; tag 5 with {6, 7} or an empty
                    // list throws.
                    if (tag < 1 || tags.Count == 0 || tag != tags[0])
                    {
                        throw new ArgumentOutOfRangeException("Bad Tag in Subscription ctor");
                    }
                    var new_MRTSubs = new HashSet<RTSubscription>();
                    // Member i (from 1) pairs with requests[i - 1], so the split must yield
                    // exactly one request per member tag.
                    List<RTRequest> requests = req.Split();
                    if (requests.Count != tags.Count - 1)
                    {
                        throw new ArgumentException("The size of keys in the bulk request does not match the size of tags");
                    }
                    for (int i = 1; i < tags.Count; ++i)
                    {
                        // Members share the master's handler and keep a back reference used when
                        // they are cancelled one by one.
                        new_MRTSubs.Add(new RTBulkMemberSubscription(requests[i - 1], cons,
                            tags[i], this, msgHandler));

                    }
                    m_RTSubs = new_MRTSubs;
                    // Despite its name, true means success and suppresses the cleanup dispose
                    // below.
                    shouldDisposeBase = true;
                }
                finally
                {
                    if (!shouldDisposeBase)
                    {
                        // On failure the base is disposed, which cancels it through the consumer
                        // if it is still subscribed, before the exception leaves the constructor.
                        Dispose(true);
                    }
                }
            }

            /// <summary>
            /// Overrides RTSubscription.cancel.
            /// Overrides RTConsumer.Cancel(RTSubscription sub)
            /// Cancels a message subscription started with
            /// RTConsumer.subscribe(ref RTRequest request,
            /// ref RT_Message_Handler_Sptr msg_handler_sptr). This method is
            /// not the same as RTConsumer.cancel(int).
            /// </summary>
            /// <param name="canceler">the RTConsumer that created the RTSubscription</param>
            /// <returns>the tag of the subscription</returns>
            internal override int Cancel(RTConsumer canceler)
            {
                Monitor.Enter(m_locker); //wait for lock

                RTSubscription tempSub = null;
                try
                {
                    if (!is_subscribed())
                    {
                        GC.KeepAlive(this);
                        return BAD_TAG;
                    }
                    if (Consumer != canceler)
                    {
                        throw new ArgumentException("Wrong Consumer param, hast to be: " +
                            Consumer.ToString(), "canceler");
                    }
                    if (m_RTSubs != null)
                    {
                        // Tells the consumer about all members before they are cleared, while
                        // their tags are still valid.
                        canceler.OnExternalCancel(m_RTSubs);
                        foreach (RTSubscription sub in m_RTSubs)
                        {
                            tempSub = sub;
                            // Members are cleared directly, not cancelled, so RemoveMemberSub is
                            // not re-entered for each.
                            tempSub.Clear();
                        }
                    }
                    int rv = Tag;
                    Clear();
                    // After this, RTSubs returns null and RemoveMemberSub would throw on a late
                    // member.
                    m_RTSubs = null;
                    GC.KeepAlive(this);
                    return rv;
                }
                finally
                {
                    Monitor.Exit(m_locker); //release lock
                }
            }

            internal void RemoveMemberSub(RTSubscription sub)
            {
                if (sub == null)
                {
                    return;
                }
                Monitor.Enter(m_locker);
                try
                {
                    // Throws NullReferenceException if the master was already cancelled and
                    // m_RTSubs is null.
                    m_RTSubs.Remove(sub);
                    // The last member leaving cancels the master too, so an empty bulk never stays
                    // subscribed.
                    if (m_RTSubs.Count == 0)
                    {
                        // Called before Clear, while Consumer is still set.
                        Consumer.OnExternalCancel(this);
                        Clear();
                        m_RTSubs = null;
                    }
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                GC.KeepAlive(this);
            }
        } // RTBulkSubscription class

        public class RTBulkMemberSubscription : RTSubscription
        {
            /// <summary>
            /// Set once in the constructor; Cancel calls back into it.
            /// </summary>
            internal RTBulkSubscription m_MasterSub;

            internal RTBulkMemberSubscription(RTRequest req, RTConsumer cons, int tag,
                RTBulkSubscription masterSub, OnMessageDelegate msgHandler)
                : base(req, cons, tag, msgHandler)
            {
                bool shouldDisposeBase = false;
                try
                {
                    m_MasterSub = masterSub;
                    shouldDisposeBase = true;
                }
                finally
                {
                    if (!shouldDisposeBase)
                    {
                        Dispose(true);
                    }
                }
            }

            /// <summary>
            /// Overrides RTSubscription.cancel.
            /// Overrides RTConsumer.Cancel(RTSubscription sub)
            /// Cancels a message subscription started with
            /// RTConsumer.subscribe(ref RTRequest request,
            /// ref RT_Message_Handler_Sptr msg_handler_sptr). This method is
            /// not the same as RTConsumer.cancel(int).
            /// </summary>
            /// <param name="canceler">the RTConsumer that created the RTSubscription</param>
            /// <returns>the tag of the subscription</returns>
            internal override int Cancel(RTConsumer canceler)
            {
                Monitor.Enter(m_MasterSub.m_locker);
                Monitor.Enter(m_locker); //wait for lock
                try
                {
                    if (!is_subscribed())
                    {
                        GC.KeepAlive(this);
                        return BAD_TAG;
                    }
                    if (Consumer != canceler)
                    {
                        throw new ArgumentException("Wrong Consumer param, hast to be: " +
                            Consumer.ToString(), "canceler");
                    }
                    // The master's lock was taken before this member's lock, the same order the
                    // master's Cancel uses when it clears its members.
                    m_MasterSub.RemoveMemberSub(this);
                    int rv = Tag;
                    Clear();
                    GC.KeepAlive(this);
                    return rv;
                }
                finally
                {
                    Monitor.Exit(m_locker); //release lock
                    Monitor.Exit(m_MasterSub.m_locker);
                }
            }
        } // RTBulkMemberSubscription class

        /// <summary>
        /// Defines a delegate that will be used for receiving unsolicited data and data snapshots.
        /// </summary>
        /// <param name="sub">The sub the message refers to. Please note that for responses (such as snapshot data), the tag of this subscription will be 0. For bulk subscriptions, this is the master bulk subcription.</param>
        /// <param name="msg"> The message received.
        /// This parameter must be cast to TFF_UnsolicitedUpdate, TFF_Response or
        /// TFF_Error respectively, when UpdateType is Unsolicited, Response or Error.
        /// CheckedCast() can be used for that. When UpdateType == Control, the
        /// parameter msg should be examined directly for ServiceName.
        /// </param>
        public delegate void OnMessageDelegate(RTSubscription sub, RTMessage msg);

        /// <summary>
        /// Pairs a message with the Guid of its subscription so the UI-side handler can look it up
        /// after the subscription may have gone.
        /// </summary>
        private class AsyncMsg : IDisposable
        {
            private Guid m_subUniqueId;
            private RTMessage m_msg;

            public AsyncMsg(System.ValueType subUniqueId, RTMessage msg)
            {
                // Unboxing throws InvalidCastException unless a boxed Guid is passed.
                SubUniqueId = (Guid)subUniqueId; // strictly it should be passed as Guid
                Msg = msg;
            }

            public Guid SubUniqueId
            {
                get
                {
                    return m_subUniqueId;
                }
                set
                {
                    m_subUniqueId = value;
                }
            }

            public RTMessage Msg
            {
                get
                {
                    return m_msg;
                }
                set
                {
                    m_msg = value;
                }
            }

            ~AsyncMsg()
            {
                Dispose(false);
            }

            [HandleProcessCorruptedStateExceptions]
            protected virtual void Dispose(Boolean bManaged)
            {
                // Disposes the wrapped message even from the finalizer.
                release_message();
            }

            private void release_message()
            {
                if (Msg != null)
                {
                    Msg.Dispose();
                }
                // Nulling makes a second Dispose a no-op.
                Msg = null;
            }

            /// <summary>
            /// The public Dispose interface.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);

            }
        }

        /// <summary>
        /// Runs the dispatch loop on a pool thread; progress reports are marshalled to the thread
        /// that started it, where OnProgressChanged delivers messages.
        /// </summary>
        private class DispatchWorker : BackgroundWorker
        {
            private RTConsumer m_consumer;
            private int m_dispatchTimeout;

            public DispatchWorker(RTConsumer consumer, int dispatchTimeout)
            {
                m_consumer = consumer;
                m_dispatchTimeout = dispatchTimeout;
                bool shouldDisposeBase = false;
                try
                {
                    WorkerReportsProgress = true;
                    WorkerSupportsCancellation = true;
                    shouldDisposeBase = true;
                }
                finally
                {
                    if (!shouldDisposeBase)
                    {
                        // Same success-flag pattern as the subscription constructors.
                        Dispose(true);
                    }
                }
            }

            public int DispatchTimeout
            {
                get
                {
                    return m_dispatchTimeout;
                }
            }

            protected override void OnDoWork(DoWorkEventArgs e)
            {
                // Setting Name on a pool thread that already has a name throws, so it is set only
                // on an unnamed thread.
                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = "RTConsumer.Dispatch";
                Trace.WriteLineIf(RTLogger.TraceVerbose,
                    string.Format(@"[{0}] CyveLia::Datafeed::RTConsumer::DispatchWorker::OnDoWork Starting background dispatching on thread '{1}':{2}",
                    Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId,
                    DateTime.Now.ToString(RTLogger.DateTimeFormat)));

                // Paired with the restore in finally so the logger position is put back even if
                // dispatch throws.
                RTLogger.SetLogPositionFromSink();
                try
                {
                    // Each pass blocks for at most the dispatch timeout, so a cancel request takes
                    // effect within about one timeout.
                    while (!CancellationPending)
                    {
                        m_consumer.dispatch(m_dispatchTimeout);
                    }
                    Trace.WriteLineIf(RTLogger.TraceVerbose,
                        string.Format(@"[{2}] CyveLia::Datafeed::RTConsumer::DispatchWorker::OnDoWork, Thread '{0}':{1} completed",
                        Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId,
                        DateTime.Now.ToString(RTLogger.DateTimeFormat)));
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
                // Reports normal completion even when the loop ended because of a cancel request.
                e.Cancel = false;
                GC.KeepAlive(this);
            }

            protected override void OnProgressChanged(ProgressChangedEventArgs e)
            {
                // A null state throws rather than being silently dropped.
                if (e == null || e.UserState == null)
                {
                    throw new ArgumentNullException(@"event or event.UserState");
                }
                // Messages arriving after cancel or disconnect are passed on without dispatch and
                // are not disposed here.
                if (CancellationPending || m_consumer == null || !m_consumer.IsConnected)
                {
                    base.OnProgressChanged(e);
                    return;
                }
                RTConsumer.AsyncMsg asyncMsg = null;
                Exception ex = null;
                InvalidCastException icEx = null;
                try
                {
                    asyncMsg = (RTConsumer.AsyncMsg)e.UserState;
                    // Empty messages skip dispatch but the finally below still disposes the
                    // wrapper.
                    if (asyncMsg.Msg == null || !asyncMsg.Msg.HasValue)
                    {
                        base.OnProgressChanged(e);
                        return;
                    }
                    // May run user handlers; the message is disposed in finally once it returns.
                    m_consumer.dispatch_message(asyncMsg);
                }
                catch (InvalidCastException exc)
                {
                    icEx = exc;
                    Trace.WriteLineIf(RTLogger.TraceError,
                        string.Format("[{1}] CyveLia::Datafeed::RTConsumer::DispatchWorker::OnProgressChanged, Fail to cast the e.userState to AsyncMsg: {0}\n{2}",
                        e.UserState, DateTime.Now.ToString(RTLogger.DateTimeFormat), icEx));
                    base.OnProgressChanged(e);
                    return;
                }
                catch (Exception excpt)
                {
                    ex = excpt;
                    Trace.WriteLineIf(RTLogger.TraceError,
                        string.Format("[{0}] CyveLia::Datafeed::RTConsumer::DispatchWorker::OnProgressChanged, Exception:\n{1}",
                        DateTime.Now.ToString(RTLogger.DateTimeFormat), ex));
                    // Rethrown after logging so the handler's failure reaches the worker's caller.
                    throw;
                }
                finally
                {
                    if (asyncMsg != null)
                    {
                        asyncMsg.Dispose();
                        asyncMsg = null;
                    }
                }
                GC.KeepAlive(this);
            }

        } // end of DispatchWorker Class

        /// <summary>
        /// Defines if the connection is to ALVATEC, to a workstation or none
        /// </summary>
        private enum DataSource
        {
            NONE = 0,
            ALVATEC_SERVER = 1,
            WORKSTATION = 2
        }

        /// <summary>
        /// Defines the dispatching mode
        /// </summary>
        private enum DispatchMode
        {
            None = 0,
            Synchronous = 1,
            Asynchronous = 2
        };

        /// <summary>
        /// Five seconds for lock attempts.
        /// </summary>
        private static int TRY_LOCK_TIMEOUT = 5000; // milliseconds
        /// <summary>
        /// Each dispatch pass waits at most about a third of a second.
        /// </summary>
        private static int DISPATCH_TIME_OUT_MS = 333; // milliseconds

        // total messages received from the fire consumer
        public static volatile uint s_totalGotMsgs = 0;
        // total messages handled by the RT_Subscriptions
        public static volatile uint s_totalHandledMsgs = 0;

        // members
        private EventHandler<ConnectCompletedEventArgs> ConnectCompletedEvent;
        /// <summary>
        /// Read by IsBusy without a lock.
        /// </summary>
        private bool m_isConnecting;      // the state of async connection request

        private ReaderWriterLockSlim m_locker;
        private unsafe fire.RT_Consumer* m_fireConsumer;
        private unsafe ConsumerThunk* m_thunk;
        private Dictionary<int, RTSubscription> m_subsByTag;
        private SendOrPostCallback m_onConnectCompletedDelegate;
        private AsyncOperation m_controlAsyncOp;
        private DispatchWorker m_dispatchWorker;
        /// <summary>
        /// Holds a DispatchMode value as a long so Interlocked can switch it; None means no
        /// dispatch is running.
        /// </summary>
        private long m_dispatchMode;
        /// <summary>
        /// Points into native memory.
        /// </summary>
        private unsafe bool* m_is_destroyed;
        private bool m_is_opened;
        private bool m_is_send_unchanged_fields;

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(Boolean bManaged)
        {
            // Both branches run the same cleanup; only the flag passed to the base differs.
            if (bManaged)              // deterministic, let us cleanup
            {
                try
                {
                    CleanUp();
                }
                finally
                {
                    // Call base class implementation.
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    CleanUp();
                }
                finally
                {
                    // Call base class implementation.
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Gets a string which can be used as the first parameter of a call to
        /// SetConnInfo().
        /// </summary>
        /// <remarks>
        /// If the methods are called in the correct order,
        /// ConnInfo should not be null.
        /// All letters in the user name and password must be lower-cased.
        /// </remarks>
        public unsafe string ConnInfo
        {
            get
            {
                // Without a native consumer the getter returns an empty string, and ToString does
                // the same.
                if (m_fireConsumer == null)
                {
                    return string.Empty;
                }
                RTLogger.SetLogPositionFromSink();
                try
                {
                    unsafe
                    {
                        // Copied into a managed string right away; the native buffer is not kept.
                        sbyte* cp_Cinfo = m_fireConsumer->connection_info();
                        GC.KeepAlive(this);
                        if (cp_Cinfo == null)
                        {
                            return string.Empty;
                        }
                        return new string(cp_Cinfo);
                    }
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    throw new DatafeedException(ErrorCode.Inval,
                        "CyveLia::Datafeed::RTConsumer::ConnInfo::set",
                        "Empty/Null connection info");
                }
                // The empty check runs first, so a bad value throws even when there is no native
                // consumer; a good value is silently ignored in that case.
                if (m_fireConsumer == null)
                {
                    return;
                }
                RTLogger.SetLogPositionFromSink();
                try
                {
                    unsafe
                    {
                        using (marshal_context conv = new marshal_context())
                        {
                            int res = (int)m_fireConsumer->set_connection_info(conv.marshal_as<const_char_p>(value));
                            // A nonzero native result is turned into a DatafeedException carrying
                            // the same code.
                            if (res != 0)
                                throw new DatafeedException((ErrorCode)res, "RT_Consumer::set_connection_info", "Fail to set conn info");
                        }
                        GC.KeepAlive(this);
                    }
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
            }
        }

        /// <summary>
        /// Sets the DAT V2.0 connection information.
        /// </summary>
        /// <param name="hostPort">
        /// Connection string with the format hostname:port.
        ///
        /// To connect to Workstation, enter the hostPort as Workstation.Localhost.Port.Value.
        /// </param>
        /// <param name="userSerial">
        /// The authenticated username. This must be the authenticated username, but
        /// may differ from the entitled username. * On on-premises environment, this is
        /// the same as the username entitled for the product. * On cloud environment, the
        /// entitled username is the the product serial, while
        /// the authenticated username is the on-premise username.
        /// </param>
        /// <param name="deviceId">
        /// The device id, a randomized alpha-numeric value.
        /// </param>
        /// <param name="key">
        /// Authentication key string. Empty string indicates no key was provided.
        /// </param>
        /// <param name="counter">
        /// Authentication counter string. Must be an integer if key is not empty.
        /// </param>
        /// <param name="path">
        /// A local directory where the SDK can store Dat related files, such as the snapshot file and the dispatcher state file.
        /// On Windows machines this is typically "C:\Users\{user}\AppData\Local\CyveLia Research Systems\FDSAPI\", and
        /// on Linux machines it is typically "~/.cyvelia/fdsapi/".
        /// </param>
        /// <param name="forceInput">
        /// When 'True', this function will prompt the user regardless
        /// if previously successful credentials were saved online or in
        /// the device the code is running on.
        /// </param>
        /// <param name="machineAccount">
        /// When 'True' this enables the support for shared accounts (machine accounts), allowing
        /// multiple users to authenticate from the same device using a separate password for each user.
        /// </param>
        public unsafe void SetConnInfo(string hostPort, string userSerial,
          string deviceId, string key, string counter, string path, bool forceInput, bool machineAccount)
        {
            // key and counter are not checked here and go to native code as given, including null.
            if (String.IsNullOrEmpty(hostPort))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::SetConnInfo",
                    "Empty/Null hostPort");
            }
            if (String.IsNullOrEmpty(userSerial))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::SetConnInfo",
                    "Empty/Null userSerial");
            }
            if (String.IsNullOrEmpty(deviceId))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::SetConnInfo",
                    "Empty/Null deviceId");
            }
            if (String.IsNullOrEmpty(path))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "CyveLia::Datafeed::RTConsumer::SetConnInfo",
                    "Empty/Null path");
            }
            // Every setter returns silently when there is no native consumer, after argument
            // checks.
            if (m_fireConsumer == null)
            {
                return;
            }
            RTLogger.SetLogPositionFromSink();
            try
            {
                unsafe
                {
                    // The marshal_context owns the converted strings; they live only until the
                    // using block ends.
                    using (marshal_context conv = new marshal_context())
                    {
                        int res = (int)m_fireConsumer->set_connection_info(conv.marshal_as<const_char_p>(hostPort),
                        conv.marshal_as<const_char_p>(userSerial), conv.marshal_as<const_char_p>(deviceId),
                        conv.marshal_as<const_char_p>(key), conv.marshal_as<const_char_p>(counter),
                        conv.marshal_as<const_char_p>(path), forceInput, machineAccount);
                        if (res != 0)
                            throw new DatafeedException((ErrorCode)res, "RT_Consumer::set_connection_info", string.Format("Fail to set conn info", new object[] { }));
                    }
                    GC.KeepAlive(this);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        /// <summary>
            /// Sets the DAT V2.0 connection information.
            /// </summary>
            /// <param name="hostPort">
            /// Connection string with the format hostname:port.
            ///
            /// To connect to Workstation, enter the hostPort as Workstation.Localhost.Port.Value.
            /// </param>
        /// <param name="userSerial">
            /// The authenticated username. This must be the authenticated username, but
            /// may differ from the entitled username. * On on-premises environment, this is
            /// the same as the username entitled for the product. * On cloud environment, the
            /// entitled username is the the product serial, while
            /// the authenticated username is the on-premise username.
            /// </param>
        /// <param name="deviceId">
            /// The device id, a randomized alpha-numeric value.
            /// </param>
        /// <param name="key">
            /// Authentication key string. Empty string indicates no key was provided.
            /// </param>
        /// <param name="counter">
            /// Authentication counter string. Must be an integer if key is not empty.
            /// </param>
        /// <param name="path">
            /// A local directory where the SDK can store Dat related files, such as the snapshot file and the dispatcher state file.
            /// On Windows machines this is typically "C:\Users\{user}\AppData\Local\CyveLia Research Systems\FDSAPI\", and
            /// on Linux machines it is typically "~/.cyvelia/fdsapi/".
            /// </param>
        /// <param name="forceInput">
            /// When 'True', this function will prompt the user regardless
            /// if previously successful credentials were saved online or in
            /// the device the code is running on.
            /// </param>

        public void SetConnInfo(string hostPort, string userSerial,
          string deviceId, string key, string counter, string path, bool forceInput)
        {
            // This overload always enables machine-account support.
            SetConnInfo(hostPort, userSerial, deviceId, key, counter, path, forceInput, true);
        }

        /// <summary>
        /// Standard connection info for Kerberos Based authentication
        /// </summary>
        public unsafe void SetConnInfo(string userName, string pwd, string hostPort)
        {
            // Only hostPort is checked; userName and pwd go to native code as given.
            if (String.IsNullOrEmpty(hostPort))
            {
                throw new DatafeedException(ErrorCode.Inval,
                "CyveLia::Datafeed::RTConsumer::SetConnInfo",
                "Empty/Null hostPort");
            }
            if (m_fireConsumer == null)
            {
                return;
            }
            RTLogger.SetLogPositionFromSink();
            try
            {
                unsafe
                {
                    using (marshal_context conv = new marshal_context())
                    {
                        int res =
                        (int)m_fireConsumer->set_connection_info(conv.marshal_as<const_char_p>(hostPort),
                        conv.marshal_as<const_char_p>(userName),
                        conv.marshal_as<const_char_p>(pwd));
                        if (res != 0)
                            throw new DatafeedException((ErrorCode)res, "RT_Consumer::set_connection_info", string.Format("Fail to set conn info", new object[] { }));
                    }
                    GC.KeepAlive(this);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        /// <summary>
        /// Sets connection for OAuth token based authentication.
        /// </summary>
        /// <param name="hostPort">URL for data service</param>
        public unsafe void SetConnInfo(string hostPort, string accessToken)
        {
            if (Object.ReferenceEquals(hostPort, null) || (hostPort.Length == 0))
            {
                throw new DatafeedException(ErrorCode.Inval,
                "CyveLia::Datafeed::RTConsumer::SetConnInfo",
                "Empty/Null hostPort");
            }

            if (Object.ReferenceEquals(accessToken, null) || (accessToken.Length == 0))
            {
                throw new DatafeedException(ErrorCode.Inval,
                "CyveLia::Datafeed::RTConsumer::SetConnInfo",
                "Empty/Null accessToken");
            }

            if (m_fireConsumer == null)
            {
                return;
            }

            RTLogger.SetLogPositionFromSink();
            try
            {
                unsafe
                {
                    using (marshal_context conv = new marshal_context())
                    {
                        int res =
                        (int)m_fireConsumer->set_connection_info(conv.marshal_as<const_char_p>(hostPort), conv.marshal_as<const_char_p>(accessToken));
                        if (res != 0)
                            throw new DatafeedException((ErrorCode)res, "RT_Consumer::set_connection_info", string.Format("Fail to set conn info", new object[] { }));
                    }
                    GC.KeepAlive(this);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        public unsafe void SetOtpAppId(string appId)
        {
            if (String.IsNullOrEmpty(appId))
            {
                throw new DatafeedException(ErrorCode.Inval,
                "CyveLia::Datafeed::RTConsumer::SetOtpAppId",
                "Empty/Null appId");
            }
            if (m_fireConsumer == null)
            {
                return;
            }
            RTLogger.SetLogPositionFromSink();
            try
            {
                unsafe
                {
                    using (marshal_context conv = new marshal_context())
                    {
                        int res = (int)m_fireConsumer->set_otp_app_id(conv.marshal_as<const_char_p>(appId));
                        if (res != 0)
                            throw new DatafeedException((ErrorCode)res, "RT_Consumer::set_otp_app_id", string.Format("Failed to set app id", new object[] { }));
                    }
                    GC.KeepAlive(this);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        public unsafe void SetOtpDeviceId(string deviceId)
        {
            if (String.IsNullOrEmpty(deviceId))
            {
                throw new DatafeedException(ErrorCode.Inval,
                "CyveLia::Datafeed::RTConsumer::SetOtpDeviceId",
                "Empty/Null deviceId");
            }
            if (m_fireConsumer == null)
            {
                return;
            }
            RTLogger.SetLogPositionFromSink();
            try
            {
                unsafe
                {
                    using (marshal_context conv = new marshal_context())
                    {
                        int res = (int)m_fireConsumer->set_otp_device_id(conv.marshal_as<const_char_p>(deviceId));
                        if (res != 0)
                            throw new DatafeedException((ErrorCode)res, "RT_Consumer::set_otp_device_id", string.Format("Failed to set device id", new object[] { }));
                    }
                    GC.KeepAlive(this);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        public unsafe void RequestPasscode(string user, string serial)
        {
            if (String.IsNullOrEmpty(user))
            {
                throw new DatafeedException(ErrorCode.Inval,
                "CyveLia::Datafeed::RTConsumer::RequestPasscode",
                "Empty/Null user");
            }
            if (String.IsNullOrEmpty(serial))
            {
                throw new DatafeedException(ErrorCode.Inval,
                "CyveLia::Datafeed::RTConsumer::RequestPasscode",
                "Empty/Null serial");
            }
            if (m_fireConsumer == null)
            {
                return;
            }
            RTLogger.SetLogPositionFromSink();
            try
            {
                unsafe
                {
                    using (marshal_context conv = new marshal_context())
                    {
                        int res = (int)m_fireConsumer->otp_request_passcode(conv.marshal_as<const_char_p>(user), conv.marshal_as<const_char_p>(serial));
                        if (res != 0)
                            throw new DatafeedException((ErrorCode)res, "RT_Consumer::set_otp_app_id", string.Format("Failed to request passcode", new object[] { }));
                    }
                    GC.KeepAlive(this);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        /// <summary>
        /// Builds "user:pwd@host:port"; for example ("a", "b", "h", 80) gives "a:b@h:80" and ("a",
        /// null, null, -1) gives "a".
        /// </summary>
        public static string MakeConnInfo(string userName, string pwd, string host, int port)
        {
            System.Text.StringBuilder sb = null;
            if (String.IsNullOrEmpty(userName))
            {
                // No user name means an empty result, whatever the other arguments.
                return "";
            }
            sb = new StringBuilder(userName);
            if (!String.IsNullOrEmpty(pwd))
            {
                sb.Append(":" + pwd);
            }
            if (!String.IsNullOrEmpty(host))
            {
                sb.Append("@" + host);
            }
            // Any negative port leaves the port off; 0 is appended.
            if (port > -1)
            {
                sb.Append(String.Format(":{0}", port));
            }
            return sb.ToString();
        }

        public static string MakeConnInfo(string userName, string pwd, string hostPort)
        {
            // hostPort is used as the host and no port is added.
            return MakeConnInfo(userName, pwd, hostPort, -1);
        }

        /// <summary>
        /// Controls whether the fields included in a data update message will include unchanged values or not.
        /// When the value is FALSE (default), only the values that have changed since the last update
        /// will be included on the update.
        ///
        /// When TRUE, every requested field will be included in each message, whether the value for that
        /// field changed or not.
        /// </summary>
        public void SetSendUnchangedFields(bool enable)
        {
            unsafe
            {
                // Unlike the setters above there is no null check on the native consumer here.
                m_fireConsumer->set_send_unchanged_fields(enable);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Sets up the proxy server, for which requests will be routed through.
        /// Should be called before connecting.  If only proxy_host is specified,
        /// proxy_user and proxy_pwd are both assumed to be empty.
        /// </summary>
        public bool SetHttpProxy(string proxy_host, string proxy_user, string proxy_password)
        {
            unsafe
            {
                using (marshal_context conv = new marshal_context())
                {
                    bool res = m_fireConsumer->set_http_proxy(conv.marshal_as<const_char_p>(proxy_host), conv.marshal_as<const_char_p>(proxy_user), conv.marshal_as<const_char_p>(proxy_password));
                    GC.KeepAlive(this);
                    return res;
                }
            }
        }

        public bool SetHttpProxy(string proxy_host)
        {
            unsafe
            {
                using (marshal_context conv = new marshal_context())
                {
                    bool res = m_fireConsumer->set_http_proxy(conv.marshal_as<const_char_p>(proxy_host));
                    GC.KeepAlive(this);
                    return res;
                }
            }
        }

        /// <summary>
        /// Sets the high water mark used to cap the maximum size of the message queue.  When the queue
        /// reached the high water mark, it will prohibit subscription and cancellation.
        /// </summary>
        public void SetHighWaterMark(uint high_water_mark)
        {
            unsafe
            {
                m_fireConsumer->set_high_water_mark(high_water_mark);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Gets the high water mark used to cap the maximum size of the message queue.
        /// </summary>
        public uint GetHighWaterMark()
        {
            unsafe
            {
                uint res = m_fireConsumer->get_high_water_mark();
                GC.KeepAlive(this);
                return res;
            }
        }

        /// <summary>
        /// Clears the message queue. All messages currently on the queue will not be
        /// passed to the client application. If there are outstanding request, either
        /// a snapshot or subscription request, the client is guaranteed to receive
        /// a new message for that request.
        /// </summary>
        public void ClearQueue()
        {
            unsafe
            {
                m_fireConsumer->clear_queue();
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Initiates a connection attempt using the SetConnInfo() parameters.
        /// </summary>
        /// <remarks>
        /// This method blocks until the connection has been attempted/completed.
        /// An exception is thrown if the connection fails.
        /// </remarks>
        public void Connect()
        {
            connect();
        }

        /// <summary>
        /// Initiates a connection attempt using the SetConnInfo() parameters, in workstation mode.
        /// </summary>
        /// <remarks>
        /// This method blocks until the connection has been attempted/completed.
        /// An exception is thrown if the connection fails.
        /// </remarks>
        public void ConnectToWorkstation()
        {
            connect_to_workstation(false);
        }

        /// <summary>
        /// Connect complete event.
        /// </summary>
        public event EventHandler<ConnectCompletedEventArgs> ConnectCompleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                ConnectCompletedEvent +=value;
                GC.KeepAlive(this);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                ConnectCompletedEvent -=value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Raises the ConnectCompleted event.
        /// </summary>
        protected void raise_ConnectCompleted(Object value0, ConnectCompletedEventArgs value1)
        {
            EventHandler<ConnectCompletedEventArgs> handler = null;
            handler = ConnectCompletedEvent;
            if (handler != null)
            {
                handler(value0, value1);
            }
        }

        /// <summary>
        /// Initiates a connection attempt using the SetConnInfo() parameters.
        /// </summary>
        /// <remarks>
        /// This method does not block until the connection has been attempted/
        /// completed. Instead, the ConnectCompleted event is raised when the attempt
        /// completes.
        /// </remarks>
        public void ConnectAsync()
        {
            Connect_Async(DataSource.ALVATEC_SERVER);
        }

        /// <summary>
        /// Initiates a connection attempt using the SetConnInfo() parameters
        /// to connect in workstation mode.
        /// </summary>
        /// <remarks>
        /// This method does not block until the connection has been attempted/
        /// completed. Instead, the ConnectCompleted event is raised when the attempt
        /// completes.
        /// </remarks>
        public void ConnectToWorkstationAsync()
        {
            Connect_Async(DataSource.WORKSTATION);
        }

        /// <summary>
        /// Get a value which indicates whether the m_isConnecting is busy or not
        /// </summary>
        public Boolean IsBusy
        {
            get
            {
                return m_isConnecting;
            }
        }

        /// <summary>
        /// Dispatches received messages to the appropriate handlers.
        /// Synchronous dispatching.
        /// </summary>
        /// <param name="millisecondsTimeout"></param> 0 will return immediately, -1, block till next msg
        public void Dispatch(int millisecondsTimeout)
        {
            string exceptStr = null;
            // Pairs with the call in finally; both set the sink from the log rather than swapping.
            RTLogger.SetSinkPositionFromLog();

            try
            {
                if(RTLogger.TraceVerbose)
                    Trace.WriteLine(
                                    string.Format(@"[{0}] CyveLia::Datafeed::RTConsumer::Dispatch, timeout: {1}",
                                    DateTime.Now.ToString(RTLogger.DateTimeFormat),
                                    millisecondsTimeout));

                // Claims synchronous mode atomically; a second dispatcher of any kind fails here.
                DispatchMode currentDispatchMode =
                    (DispatchMode)Interlocked.CompareExchange(ref m_dispatchMode,
                    (long)(DispatchMode.Synchronous), (long)(DispatchMode.None));
                if (currentDispatchMode != DispatchMode.None)
                {
                    throw new DatafeedException(ErrorCode.Exists,
                        "CyveLia::Datafeed::RTConsumer::Dispatch",
                        string.Format("Dispatching is already started on thread: {0}, dispatch mode: {1}",
                        m_dispatchWorker.ToString(), currentDispatchMode));
                }
                // Reached only after this call has claimed the mode, so a busy worker here
                // releases the mode again before throwing.
                if (m_dispatchWorker.IsBusy)
                {
                    Debug.Assert(Interlocked.Read(ref m_dispatchMode) == (long)DispatchMode.Asynchronous);
                    exceptStr = string.Format("Dispatching is already started asynchronously on thread: {0}",
                        m_dispatchWorker.ToString());
                    Trace.WriteLineIf(RTLogger.TraceWarning,
                                    string.Format(@"[{1}] CyveLia::Datafeed::RTConsumer::Dispatch, {0}",
                                    exceptStr, DateTime.Now.ToString(RTLogger.DateTimeFormat)));
                    Interlocked.Exchange(ref m_dispatchMode, (long)DispatchMode.None);
                    throw new InvalidOperationException(exceptStr);
                }
                try
                {
                    Interlocked.Exchange(ref m_dispatchMode, (long)DispatchMode.Synchronous);
                    dispatch(millisecondsTimeout);
                }
                finally
                {
                    // Resets the mode even if dispatch throws, so a later Dispatch can run.
                    Interlocked.Exchange(ref m_dispatchMode, (long)DispatchMode.None);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
            GC.KeepAlive(this);
        }

        public void DispatchFromFile(string fileName)
        {
            RTLogger.SetSinkPositionFromLog();
            try
            {
                // Claims the mode but does not release it itself; the finally below does.
                CheckDispatcherAvailability(0);
                try
                {
                    Interlocked.Exchange(ref m_dispatchMode, (long)DispatchMode.Synchronous);
                    dispatch(fileName);
                }
                finally
                {
                    Interlocked.Exchange(ref m_dispatchMode, (long)DispatchMode.None);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Asynchronously dispatches received messages to the appropriate handlers.
        /// Asynchronous message dispatching is configured here.
        /// </summary>
        public event RunWorkerCompletedEventHandler DispatchCompleted
        {
            add
            {
                // Handlers attach directly to the worker's completion event, so they run when the
                // dispatch loop ends.
                m_dispatchWorker.RunWorkerCompleted += value;
                GC.KeepAlive(this);
            }
            remove
            {
                m_dispatchWorker.RunWorkerCompleted -= value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Indicates the connection state.
        /// </summary>
        /// <returns>true if a connection has succeeded, false otherwise.</returns>
        public bool IsConnected
        {
            get
            {
                bool state = is_connected();
                return state;
            }
        }

        /// <summary>
        /// Returns a string representation of the object.
        /// </summary>
        /// <returns>A string representation of the object.</returns>
        public override string ToString()
        {
            string connInfo = ConnInfo;
            return connInfo;
        }

        public void EnableCaching(bool enable)
        {
            unsafe 
            {
                // Passes the first int of the native consumer object, not a pointer to it.
                fire.StaticWrapper.logging_enable_caching(*(int*)m_fireConsumer, enable);
                GC.KeepAlive(this);
            }
        }

        internal uint MessageQueueSize
        {
            get
            {
                unsafe
                {
                    uint result = m_fireConsumer->get_message_queue_size();
                    GC.KeepAlive(this);
                    return result;
                }
            }
        }

        internal double AverageMessageAge
        {
            get
            {
                unsafe
                {
                    double result = m_fireConsumer->get_average_message_age();
                    GC.KeepAlive(this);
                    return result;
                }
            }
        }

        internal ulong MessagesDispatched
        {
            get
            {
                unsafe
                {
                    ulong result = m_fireConsumer->get_messages_dispatched();
                    GC.KeepAlive(this);
                    return result;
                }
            }
        }

        internal uint UserHandlerTimeThreshold
        {
            get
            {
                unsafe
                {
                    uint result = m_fireConsumer->get_user_handler_time_threshold();
                    GC.KeepAlive(this);
                    return result;
                }
            }
            set
            {
                unsafe
                {
                    // The setter forwards the value through the get-named native call.
                    m_fireConsumer->get_user_handler_time_threshold(value);
                    GC.KeepAlive(this);
                }
            }
        }

        internal double AverageUserHandlerTime
        {
            get
            {
                unsafe
                {
                    double result = m_fireConsumer->get_average_user_handler_time();
                    GC.KeepAlive(this);
                    return result;
                }
            }
        }

        internal ulong UserHandlerCallCount
        {
            get
            {
                unsafe
                {
                    ulong result = m_fireConsumer->get_user_handler_call_count();
                    GC.KeepAlive(this);
                    return result;
                }
            }
        }

        /// <summary>
        /// A sync method for checking if dispatching is operational
        /// </summary>
        /// <param name="millisecondsTimeout"></param>  0 will return immediately, -1, block till next msg
        internal void CheckDispatcherAvailability(int millisecondsTimeout)
        {
            string exceptStr = null;
            if(RTLogger.TraceVerbose)
                Trace.WriteLine(string.Format(
                    @"[{0}] CyveLia::Datafeed::RTConsumer::CheckDispatcherAvailability, timeout: {1}",
                                    DateTime.Now.ToString(RTLogger.DateTimeFormat), millisecondsTimeout));

            // Leaves the mode set to Synchronous on success, so the caller must reset it.
            DispatchMode currentDispatchMode =
                (DispatchMode)Interlocked.CompareExchange(ref m_dispatchMode, (long)(DispatchMode.Synchronous), (long)(DispatchMode.None));

            if (currentDispatchMode != DispatchMode.None)
            {
                throw new DatafeedException(ErrorCode.Exists,
                    "CyveLia::Datafeed::RTConsumer::CheckDispatcherAvailability",
                    string.Format("Dispatching is already started on thread: {0}, dispatch mode: {1}",
                    m_dispatchWorker.ToString(), currentDispatchMode));
            }
            if (m_dispatchWorker.IsBusy)
            {
                Debug.Assert(Interlocked.Read( ref m_dispatchMode) == (long)DispatchMode.Asynchronous);
                exceptStr = string.Format("Dispatching is already started asynchronously on thread: {0}",
                    m_dispatchWorker.ToString());
                Trace.WriteLineIf(RTLogger.TraceWarning,
                                    string.Format(@"[{1}] CyveLia::Datafeed::RTConsumer::CheckDispatcherAvailability, {0}",
                                    exceptStr,
                                    DateTime.Now.ToString(RTLogger.DateTimeFormat)));
                Interlocked.Exchange(ref m_dispatchMode, (long)DispatchMode.None);
                throw new InvalidOperationException(exceptStr);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Internal callback posted when the connection attempt is completed;
        /// raises the ConnectCompleted event to inform its subscribers
        /// </summary>
        /// <param name="operationState">the ConnectCompletedEventArgs of the attempt</param>
        private void connect_completion(object operationState)
        {
            ConnectCompletedEventArgs e = null;
            // Throws InvalidCastException if the posted state is of another type.
            e = (ConnectCompletedEventArgs)operationState;
            Debug.Assert(e != null);
            raise_ConnectCompleted(this, e);
        }

        /// <summary>
        /// Start binding dispatch loop to background thread
        /// </summary>
        private void start_dispatch_loop()
        {
            // A running worker means asynchronous dispatch is already active; nothing to start.
            if (m_dispatchWorker.IsBusy)
            {
                GC.KeepAlive(this);
                return;
            }
            // Fails without throwing if synchronous dispatch holds the mode.
            DispatchMode currentDispatchMode =
                (DispatchMode)Interlocked.CompareExchange(ref m_dispatchMode,
                (long)(DispatchMode.Asynchronous), (long)(DispatchMode.None));
            if (currentDispatchMode != DispatchMode.None)
            {
                Trace.WriteLineIf(RTLogger.TraceInfo,
                                    string.Format(@"Dispatch already running in {0} mode",
                                    currentDispatchMode));
                GC.KeepAlive(this);
                return;
            }
            try
            {
                // start background worker thread
                m_dispatchWorker.RunWorkerAsync();
            }
            catch (InvalidOperationException)
            {
            }
            GC.KeepAlive(this);
        }

        private void stop_dispatch_loop()
        {
            try
            {
                // Only requests cancellation; the loop stops after its current dispatch pass.
                m_dispatchWorker.CancelAsync();
            }
            finally
            {
                // Reset at once, so a new Dispatch may start while the old loop is still finishing
                // a pass.
                Interlocked.Exchange(ref m_dispatchMode, (long)DispatchMode.None);
            }
            GC.KeepAlive(this);
        }

        private RTSubscription get_update_subscription(RTMessage msg)
        {
            // Callers must hold m_locker in some mode while reading m_subsByTag.
            Debug.Assert(m_locker.IsReadLockHeld || m_locker.IsWriteLockHeld ||
                m_locker.IsUpgradeableReadLockHeld);
            RTSubscription subItem = null;
            subItem = null;
            if (!m_subsByTag.TryGetValue(msg.Tag, out subItem))
            {
                GC.KeepAlive(this);
                return null;
            }
            // Before the first message, the subscription takes the key the service reports; Key
            // must not be null here or Equals throws.
            if (!subItem.HasData && !subItem.Key.Equals(msg.Key))
            {
                subItem.Key = msg.Key;
            }
            GC.KeepAlive(this);
            return subItem;
        }

        private void CompletionMethod(Boolean isConnected, RTMessage cntr_msg,
			Exception e, Boolean canceled, AsyncOperation asyncOp)
        {
            ConnectCompletedEventArgs eventArgs =null;
            object userSuppliedState = null;
            Exception exception = null;

            // Without an operation the callback runs on the calling thread.
            if(asyncOp != null)
                userSuppliedState = asyncOp.UserSuppliedState;
            else
                userSuppliedState = null;
            eventArgs = new ConnectCompletedEventArgs(this, isConnected,
                                                        cntr_msg,
                                                        e, canceled, userSuppliedState);
            // If an asyncOp was specified, use PostOperationCompleted.
            if (asyncOp != null)
            {
                Debug.Assert(asyncOp.SynchronizationContext != null);
                SynchronizationContext prevCtx = SynchronizationContext.Current;
                try
                {
                    // Set the SynchronizationContext to be that of the
                    // AsyncOperation, do not get a new one.  Once the
                    // SynchronizationContext is de-asserted, this is necessary
                    // to prevent a rogue object from upsetting the standard
					// SynchronizationContext behavior.
                    AsyncOperationManager.SynchronizationContext =
						asyncOp.SynchronizationContext;
                    userSuppliedState = asyncOp.UserSuppliedState;
                    asyncOp.PostOperationCompleted(m_onConnectCompletedDelegate,
						eventArgs);

					// Here the operation op is alive.  Recreate it and
					// continue as we were.
					m_controlAsyncOp = AsyncOperationManager.CreateOperation(userSuppliedState);
                }
                catch (Exception ex)
                {
                    exception = ex;
                    Trace.WriteLineIf(RTLogger.TraceError,
                        string.Format("[{1}] Exception:\n{0}", exception,
                        DateTime.Now.ToString(RTLogger.DateTimeFormat)));
                }
                finally
                {
                    // The thread's own context is restored.
                    SynchronizationContext.SetSynchronizationContext(prevCtx);
                }
            }
            else
            {
                // Otherwise verify there is a listener and invoke it on the
                // capture thread(the thread that originally called us).
                if (m_onConnectCompletedDelegate != null)
                {
                    m_onConnectCompletedDelegate(eventArgs);
                }
            }
            GC.KeepAlive(this);
        }

        private void InitializeDelegates()
        {
            m_onConnectCompletedDelegate = new SendOrPostCallback(connect_completion);
        }

        private int remove_unsupported_symbols(RTRequest req)
        {
            // Rewrites req.Key in place when some bulk symbols are dropped.
            List<string> symbols =  null;
            string symbol = null;
            symbols = new List<string>();
            int rv = req.decode_key(symbols);
            if (rv != 0)
            {
                Trace.WriteLineIf(RTLogger.TraceError, String.Format("Failed to decode the requested key."));
                GC.KeepAlive(this);
                return (int)fire.rt_errno.NO_SYMBOL_IN_BULK_REQUEST;
            }
            // A single symbol is left as is, even if it contains an option or Level II marker.
            if (symbols.Count > 1)
            {
                // A requested key could be a single symbol OR a multi symbols, separated by a comma.
                string options_delim = "#";
                string level2_delim = ":l2";
                bool removed = false;
                for (int i = 0; i < symbols.Count; ++i)
                {
                    symbol = symbols[i];
                    // Both ":l2" and ":L2" are matched; mixed case such as ":L2" variants other
                    // than these two is not.
                    if (symbol.Contains(options_delim) ||
                        symbol.Contains(level2_delim) ||
                        symbol.Contains(level2_delim.ToUpperInvariant()))
                    {
                        removed = true;
                        symbols.RemoveAt(i);
                        // Steps back so the element moved into slot i is not skipped.
                        --i;
                    }
                }
                if (symbols.Count == 0)
                {
                    Trace.WriteLineIf(RTLogger.TraceError, String.Format(
                        "All requested symbols are option symbols or Level II (total view) symbols. " +
                        "These symbols are currently not supported in bulk subscription request."));
                    GC.KeepAlive(this);
                    return (int)fire.rt_errno.EMPTY_BULK_REQUEST;
                }
                if (removed == true)
                {
                    Trace.WriteLineIf(RTLogger.TraceWarning, String.Format(
                        "Option symbols or Level II (total view) symbols are found and removed from the request. " +
                        "Option symbols and Level II (total view) symbols are currently not supported in bulk subscription request."));
                }
                // Example: "A,B#1,C" becomes "A,C".
                req.Key = string.Join(",", symbols);
            }
            GC.KeepAlive(this);
            return (int)fire.rt_errno.NO_ERROR;
        }

        private unsafe void dispatch(int millisecondsTimeout)
        {
            if (m_fireConsumer == null)
            {
                return;
            }
            // Read before dispatch so a send timeout can tell a live connection from one still
            // being set up.
            bool wasConnected = m_fireConsumer->is_connected();
            int res = (int)m_fireConsumer->dispatch(millisecondsTimeout);
            if (res != 0)
            {
                if (res == (int)fire.rt_errno.SEND_TIME_OUT)
                {
                    if (wasConnected)
                    {
                        // A send timeout on a connection that was up is fatal; before connecting
                        // it is ignored.
                        throw new DatafeedException((ErrorCode)res, "RT_Consumer::dispatch", "Severe error in dispatch");
                    }
                    GC.KeepAlive(this);
                    return;
                }
                if (res == (int)fire.rt_errno.TRANSPORT_ERROR)
                {
                    // Transport errors are swallowed so the background loop keeps running.
                    return;
                }
                // Other errors throw only while still connected; after a disconnect they are
                // ignored.
                if (m_fireConsumer->is_connected())
                {
                    throw new DatafeedException((ErrorCode)res, "RT_Consumer::dispatch", "Failed to dispatch");
                }
            }
            GC.KeepAlive(this);
        }

        private unsafe int cancel(int tag)
        {
            RTLogger.SetLogPositionFromSink();
            try
            {
                fire.rt_errno res = m_fireConsumer != null
                    ? m_fireConsumer->cancel(tag, 0)
                    : fire.rt_errno.NO_ERROR;
                GC.KeepAlive(this);
                return (int)res;
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        private unsafe int disconnect()
        {
            // The dispatch loop is stopped before the native disconnect so no pass runs against a
            // closing connection.
            stop_dispatch_loop();
            RTLogger.SetLogPositionFromSink();
            try
            {
                fire.rt_errno res = m_fireConsumer != null
                    ? m_fireConsumer->disconnect(false)
                    : fire.rt_errno.NO_ERROR;
                GC.KeepAlive(this);
                return (int)res;
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        private void clear()
        {
            Debug.Assert(m_locker.IsReadLockHeld || m_locker.IsWriteLockHeld ||
                m_locker.IsUpgradeableReadLockHeld);
            // Copies the values first because Cancel may call back and change the dictionary.
            List<RTSubscription> subs = new List<RTSubscription>(m_subsByTag.Values);
            foreach (RTSubscription sub in subs)
            {
                // Throws if a subscription belongs to another consumer, leaving the map uncleared.
                sub.Cancel(this);
            }
            m_subsByTag.Clear();
            GC.KeepAlive(this);
        }

        private unsafe bool is_connected()
        {
            bool connected = m_fireConsumer != null ? m_fireConsumer->is_connected() : false;
            GC.KeepAlive(this);
            return connected;
        }
    }     // end RTConsumer class
}   // end namespace CyveLia.Datafeed
