using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;
using msclr.interop;
using System.Security.Permissions;
using fire;
using System.Diagnostics;
using System.Threading;

namespace CyveLia.Datafeed
{
    public partial class RTConsumer: Component
    {
         /// <summary>
         /// Handle for one request, which the consumer returns and looks up by tag; equality and
         /// ordering use the request's ServiceName plus the tag, and every member is read under the
         /// per-instance monitor m_locker.
         /// </summary>
         public class RTSubscription: IEquatable<RTSubscription>,
            IComparable<RTSubscription>, IComparable, IDisposable
        {
            /// <summary>
            /// Internal so that a bulk member can take its master's monitor before its own; the
            /// member Cancel always locks master first, then member.
            /// </summary>
            internal object                 m_locker = new object();
            /// <summary>
            /// Tag ranges: data tags are 1 and up, FROM_FILE_TAG marks a file replay subscription,
            /// CTRL_TAG is 0 and BAD_TAG marks a cancelled subscription; the constructor accepts
            /// only data tags or FROM_FILE_TAG.
            /// </summary>
            internal static int             FROM_FILE_TAG = -2;
            internal static  int             FIRST_DATA_TAG = 1;
            internal static int       CTRL_TAG = 0;
            internal static int             BAD_TAG = -1;
            /// <summary>
            /// Positive while the subscription is live; Cancel sets it to BAD_TAG and Clear sets it
            /// to -1, which is_subscribed treats as not subscribed.
            /// </summary>
            private int                     m_tag;
            private string                  m_key;
            /// <summary>
            /// Set to null by Cancel or Clear; a null value alone makes is_subscribed false and
            /// turns CancellationPending to false.
            /// </summary>
            private RTConsumer              m_consumer;
            private RTRequest               m_req;
            /// <summary>
            /// A new Guid per instance, copied into each AsyncMsg, so dispatch_message can tell
            /// when a queued message's tag has since been given to another subscription.
            /// </summary>
            private Guid                    m_uniqueId;
            /// <summary>
            /// Changed only through Interlocked; HasData is true once it is above zero, and Clear
            /// resets it to 0.
            /// </summary>
            private long                    m_msgCount;
            /// <summary>
            /// Private event: the only handler is the one passed to the constructor, and nothing
            /// shown removes it.
            /// </summary>
            private event OnMessageDelegate  OnMessageEventHandler;     
            /// <summary>
            /// Fields are assigned before validation, so a bad tag or null handler throws after
            /// m_consumer, m_req and m_uniqueId are set; a null req throws NullReferenceException
            /// when req.Key is read.
            /// </summary>
            internal RTSubscription(RTRequest req, RTConsumer cons, int tag, OnMessageDelegate msgHandler)
            {
                m_consumer      = cons;                
                m_req           = req;
                m_uniqueId      = Guid.NewGuid();
                m_msgCount      = 0;
                // Example: tag 5 passes, tag -2 passes as a file subscription, and tag 0 or -1
                // throws ArgumentOutOfRangeException.
                if( tag < FIRST_DATA_TAG && tag != FROM_FILE_TAG)
                    throw new ArgumentOutOfRangeException("Bad Tag in Subscription ctor");
                if(msgHandler == null)
                    throw new ArgumentNullException("Null message handler delegate param");                
                if(m_locker == null)
                        throw new ArgumentNullException("Null locker object");                

                m_tag           = tag;
                // Starts as the request key; get_update_subscription may replace it with the key
                // of the first message for this tag.
                Key             = req.Key;
                this.OnMessageEventHandler    += msgHandler;
            }

            #region Properties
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
            /// Reads tag, consumer and key together under the monitor so that a concurrent Cancel
            /// or Clear cannot be seen half done.
            /// </summary>
            public bool IsSubscribed
            {
                get
                {
                    bool ls = false;
                    Monitor.Enter(m_locker);                        
                    try
                    {                            
                        ls = is_subscribed();
                        GC.KeepAlive(this);
                    }
                    finally
                    {
                        Monitor.Exit(m_locker);
                    }
                    return ls;
                }
            }
            /// <summary>
            /// Reads through m_req, which Clear sets to null, so this must be read while the
            /// request is still attached.
            /// </summary>
            public bool IsSnapshot
            {
                get
                {
                    bool ei = false; 
                    Monitor.Enter(m_locker);                        
                    try
                    {                            
                        ei = m_req.IsSnapshot;
                        GC.KeepAlive(this);
                    }
                    finally
                    {
                        Monitor.Exit(m_locker);
                    }
                    return ei;
                }
            }

            /// <summary>
            /// The consumer is copied to a local before the lock, so a concurrent Cancel that nulls
            /// m_consumer cannot fail the null check; the count is read atomically.
            /// </summary>
            public override string ToString()
            {
                RTConsumer cons = m_consumer;
                string cs = cons == null ? "" : cons.ToString();
                String s;
                Monitor.Enter(m_locker);               
                try
                {
                    s = string.Format("key: {0}, tag: {1}, req: {2}, prod: {3}, msgs #: {4}", m_key, m_tag, m_req == null? "" : m_req.ToString(), cs, Interlocked.Read(ref m_msgCount));    
                    GC.KeepAlive(this);
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                return s;
            }
            /// <summary>
            /// Hashes only the unique Guid, so every instance gets its own bucket in a HashSet such
            /// as the bulk master's member set.
            /// </summary>
            public override int GetHashCode()
            {
                int hs;
                Monitor.Enter(m_locker);               
                try
                {
                    hs = m_uniqueId.GetHashCode();
                    GC.KeepAlive(this);
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                return hs;
            }
            /// <summary>
            /// Null gives false and the same reference gives true; otherwise equals runs under this
            /// instance's monitor only, not the other's.
            /// </summary>
            public virtual  bool Equals(RTSubscription other)
            {                                
                if(other == null)
                    return false;
                if(Object.ReferenceEquals(this, other))
                    return true;
                bool ef = false;
                Monitor.Enter(m_locker);                        
                try
                {                            
                    ef = equals(other);
                    GC.KeepAlive(this);
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                return ef;
            }
            
            public override bool Equals(Object obj)
            {
                if(Object.ReferenceEquals(this, obj))
                    return true;
                
                if(obj == null)
                    return false;

                if(obj is RTSubscription)
                {
                    RTSubscription sub = obj as RTSubscription;
                    GC.KeepAlive(this);
                    return Equals(sub);
                }
                return false;
            }
            /// <summary>
            /// Equal when both requests are attached, their ServiceName matches and the tags match.
            /// Example: two subscriptions on one service with tag 7 are equal; after Clear sets
            /// m_req to null, the result is always false.
            /// </summary>
            public bool equals(RTSubscription other)
            {
                if(other == null)
                    return false;
               int eq = m_req != null && other.m_req != null &&(m_req.ServiceName == other.m_req.ServiceName)
                    && (this.m_tag == other.m_tag)
                    ? 1 : 0;
               GC.KeepAlive(this);
               return  eq == 0 ? false: true;
            }

            /// <summary>
            /// Accepts only an object whose runtime type is exactly RTSubscription; a bulk or
            /// member subscription, or any other type, leads to ArgumentNullException.
            /// </summary>
            public virtual int CompareTo(Object obj)
            {
                if(obj == null)
                    return 1;
                if(Object.ReferenceEquals(this, obj))
                    return 0;
                
                if(obj.GetType() == typeof(RTSubscription))
                {
                    RTSubscription sub = obj as RTSubscription;
                    GC.KeepAlive(this);
                    return CompareTo(sub);
                }
                throw new ArgumentNullException("object is not a RTConsumer::RTSubscription");
            }
            /// <summary>
            /// Orders by ServiceName and then by tag; for one service, tags 3 and 7 give a negative
            /// result. Both m_req values must be non-null unless equals has already returned true.
            /// </summary>
            public virtual int CompareTo(RTSubscription other)
            {
                if(other == null)
                    return 1;
                if(Object.ReferenceEquals(this, other))
                    return 0;

                int res; 
                Monitor.Enter(m_locker);                        
                try
                {                            
                    if(equals(other))
                    {
                        res = 0;
                        GC.KeepAlive(this);
                    }
                    else
                    {
                        res = this.m_req.ServiceName.CompareTo(other.m_req.ServiceName);
                        if(res == 0)
                            res = m_tag.CompareTo(other.m_tag);
                        GC.KeepAlive(this);
                    }
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                return res;
            }

            /// <summary>
            /// Either operand null gives false, so both s1 &lt; null and s1 &gt; null are false.
            /// </summary>
            public static bool operator<(RTSubscription s1, RTSubscription s2)
            {
                return  s1 == null || s2 == null? false : s1.CompareTo(s2) < 0;
            }      
            public static bool operator>(RTSubscription s1, RTSubscription s2)
            {
                return s1 == null || s2 == null? false : s1.CompareTo(s2) > 0;
            }
            /// <summary>
            /// Atomic read of the delivered message count, with no monitor.
            /// </summary>
            public long Count
            {
                get 
                {
                    long ls = Interlocked.Read(ref m_msgCount);
                    GC.KeepAlive(this);
                    return ls;
                }
            }
            #endregion
            /// <summary>
            /// True when the consumer's worker has a cancel pending or is not running at all, so
            /// during a synchronous Dispatch, with the worker idle, this is also true; false once
            /// the subscription is detached from its consumer.
            /// </summary>
            internal bool CancellationPending
            {
                get
                {
                    bool poss = false;                    
                    RTConsumer cons = m_consumer;
                    if(cons == null)
                        poss = false;
                    else
                        if( cons.m_dispatchWorker.CancellationPending || ! m_consumer.m_dispatchWorker.IsBusy) 
                            poss =  true;
                        else
                            poss = false;
                    GC.KeepAlive(this);
                    return poss;
                }
            }
            /// <summary>
            /// True after at least one message went through MsgHandler; get_update_subscription
            /// adopts a message key only while this is false.
            /// </summary>
            internal bool HasData
            {
                get
                {                   
                    int ls = Interlocked.Read(ref m_msgCount) > 0? 1 : 0;
                    GC.KeepAlive(this);
                    return ls == 0 ? false : true;
                }
            }
            /// <summary>
            /// Detaches the subscription completely: request and consumer are dropped, Key becomes
            /// empty and the tag -1, so is_subscribed is false from here on. The count is reset
            /// after the monitor is released.
            /// </summary>
            internal void Clear() 
            { 
                Monitor.Enter(m_locker);
                try
                {
                    m_req       = null; 
                    m_consumer  = null;
                    Key         = ""; 
                    m_tag       = -1; 
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                Interlocked.Exchange(ref m_msgCount, 0);              
                GC.KeepAlive(this);
            }
            /// <summary>
            /// Counts the message and then calls the user's delegate on the calling thread; the
            /// user code runs outside this subscription's monitor, so a handler may cancel it.
            /// Always returns true.
            /// </summary>
            internal bool MsgHandler(RTSubscription sub, RTMessage msg)
            {                    
                Monitor.Enter(m_locker);
                try
                {                    
                    if(is_subscribed())
                    {
                        bool cp = this.CancellationPending;
                    }
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }

                // Pairs the logger positions the reverse way from the native-call wrappers, and
                // switches them back once the user handler returns.
                RTLogger.SetSinkPositionFromLog();
                Interlocked.Increment(ref m_msgCount);
                // Copied to a local so that the null check and the call use the same delegate.
                OnMessageDelegate handler = OnMessageEventHandler;
                if (handler != null)
                {
                    handler(sub, msg);
                }
                RTLogger.SetLogPositionFromSink();
                GC.KeepAlive(this);
                return true;
            }

            /// <summary>
            /// Called from Dispose. It holds this monitor while the consumer's Cancel calls back
            /// into this subscription's Cancel, which takes the same monitor again on the same
            /// thread.
            /// </summary>
            private void cancel_subscription()
            {
                Monitor.Enter(m_locker);
                try
                {
                    if(is_subscribed())
                        m_consumer.Cancel(this);
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                GC.KeepAlive(this);
            }
            
            /// <summary>
            /// Returns the old tag so the consumer can remove it from its map and cancel it
            /// natively, or -1 when already cancelled. Only the owning consumer may cancel. The
            /// request and key are kept; only the consumer link and the tag are dropped.
            /// </summary>
            internal virtual int Cancel(RTConsumer canceler)
            {
                int tag;
                Monitor.Enter(m_locker);
                try
                {
                    if(!is_subscribed())
                    {
                        GC.KeepAlive(this);
                        return -1;// Error, already cancelled
                    }
                    RTConsumer cs = m_consumer;
                    // Another consumer passed as canceler gets ArgumentException and the
                    // subscription stays intact.
                    if(!Object.ReferenceEquals(cs, canceler))
                        throw new ArgumentException("Wrong Consumer param, hast to be: " + cs.ToString(), "canceler");

                    m_consumer = null;
                    tag  = m_tag;
                    m_tag   = BAD_TAG;
                    GC.KeepAlive(this);                    
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                return tag;//Success
            }
            internal RTConsumer Consumer 
            { 
                get { return m_consumer; }
            }            
            /// <summary>
            /// A FROM_FILE_TAG subscription (tag -2) never counts as subscribed, so
            /// dispatch_message drops its messages and its Cancel returns -1.
            /// </summary>
            internal bool is_subscribed() 
            { 
                bool isubs = m_tag > 0 && m_consumer != null && Key != null; 
                GC.KeepAlive(this);
                return isubs  ? true : false;
            }

            #region Implement IDisposable
            /// <summary>
            /// Both branches cancel, so finalization and explicit Dispose both try to detach from
            /// the consumer.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    cancel_subscription();
                }
                else
                {
                    cancel_subscription();
                }
            }
            /// <summary>
            /// Cancels through the owning consumer, which also removes the tag from the map and
            /// cancels natively.
            /// </summary>
            public void Dispose()
            {                
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }
            #endregion
        }

        /// <summary>
        /// Master of a bulk request: it takes the first tag, and each split request gets a member
        /// under one of the remaining tags, all sharing the same message handler.
        /// </summary>
        public class RTBulkSubscription: RTSubscription
        {
            /// <summary>
            /// Live members; set to null when the master is cancelled or after its last member is
            /// removed.
            /// </summary>
            private HashSet<RTSubscription> m_RTSubs;

            /// <summary>
            /// The base constructor runs first and checks the master tag and handler. The tag list
            /// must start with the master tag and hold one tag per split request after it. Example:
            /// tags [10, 11, 12] with req.Split returning two requests give master 10 and members
            /// 11 and 12; three split requests throw ArgumentException.
            /// </summary>
            internal RTBulkSubscription(RTRequest req, RTConsumer cons, int tag, List<int> tags, OnMessageDelegate msgHandler):base(req, cons, tag, msgHandler)
            {
                m_RTSubs = null;
                
                if (tag < FIRST_DATA_TAG || tags.Count == 0 || tag != tags[0])
                {
                    throw new ArgumentOutOfRangeException("Bad Tag in Subscription ctor");
                }

                HashSet<RTSubscription> sSubs   = new HashSet<RTSubscription>();
                List<RTRequest> reqs = req.Split();
                
                if(reqs.Count != tags.Count - 1)
                    throw new ArgumentException("The size of keys in the bulk request does not match the size of tags");
                
                for(int i = 1; i < tags.Count; i++)
                    sSubs.Add(new RTBulkMemberSubscription(reqs[i-1], cons, tags[i], this, msgHandler));
                
                m_RTSubs   = sSubs;
            }
            /// <summary>
            /// Under the master monitor it removes all member tags from the consumer map, clears
            /// each member (taking master then member locks, in the usual order), then clears
            /// itself and returns the master tag for the consumer to remove and cancel natively.
            /// Only the master tag is returned for native cancel.
            /// </summary>
            internal override int Cancel(RTConsumer canceler)
            {
                int tag;
                Monitor.Enter(m_locker);
                try
                {
                    if(!is_subscribed())
                    {
                        GC.KeepAlive(this);
                        return -1;// Error, already cancelled
                    }
                    if(!Object.ReferenceEquals(Consumer, canceler))
                        throw new ArgumentException("Wrong Consumer param, hast to be: " + Consumer.ToString(), "canceler");

                    //subs under subs
                    if(m_RTSubs != null)
                    {
                        // Runs before the members are cleared, because clearing resets their tags
                        // and the map is keyed by those tags.
                        canceler.OnExternalCancel(m_RTSubs);
                        foreach (var ss in m_RTSubs)
                        {
                            ss.Clear();
                        }
                    }
                    tag   = this.Tag;                     
                    Clear();
                    m_RTSubs = null;
                    GC.KeepAlive(this);                    
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
                return tag;//Success
            }
            /// <summary>
            /// This is called by a member's Cancel, which already holds the master's m_locker and
            /// then its own, so re-entering the master's m_locker here does not block. The lock order is master first, then member.
            /// </summary>
            internal void RemoveMemberSub(RTSubscription sub)
            {
                if(sub != null)
                {
                    Monitor.Enter(m_locker);                    
                    try
                    {
                        // HashSet lookup uses the Guid-based hash and then Equals, so only this
                        // exact member instance is removed.
                        m_RTSubs.Remove(sub);
                        // Removing the last member removes the master as well. OnExternalCancel is
                        // called before Clear because Clear sets the consumer to null and the tag
                        // to -1, and OnExternalCancel rejects a tag below 1.
                        if(m_RTSubs.Count == 0)
                        {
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
            }
            /// <summary>
            /// Returns the live set, not a copy; it is null once the master is cancelled or
            /// emptied. MakeRequest enumerates it right after construction to register member tags.
            /// </summary>
            public IEnumerable<RTSubscription> RTSubs 
            { 
                get 
                {
                    return m_RTSubs; 
                }
            }
        }
        //composite: a bulk request can combine non-bulk subs and sub subs - either to innitiate and/or to extend a bluk sub
        public class RTBulkMemberSubscription: RTSubscription
        {
           /// <summary>
           /// The master whose member set holds this subscription; its monitor is taken before this
           /// one on cancel.
           /// </summary>
           internal RTBulkSubscription m_MasterSub;
           internal RTBulkMemberSubscription(RTRequest req, RTConsumer cons, int tag, RTBulkSubscription masterSub, OnMessageDelegate msgHandler):base(req, cons, tag, msgHandler)
           {
                m_MasterSub     = masterSub;
           }

           /// <summary>
           /// Locks master then member, matching the master's Cancel, so the two cannot deadlock.
           /// The member is removed from the master, which may also retire the master. Then the
           /// member is cleared and its own tag is returned for the consumer to remove and cancel
           /// natively.
           /// </summary>
           internal override int Cancel(RTConsumer canceler)
            {
                int tag;
                Monitor.Enter(m_MasterSub.m_locker);
                Monitor.Enter(m_locker);
                try
                {
                    // A member already cleared by its master's Cancel returns -1 here, so the
                    // consumer reports it as already cancelled.
                    if(!is_subscribed())
                    {
                        GC.KeepAlive(this);
                        return -1;// Error, already cancelled
                    }
                    if(!Object.ReferenceEquals(Consumer, canceler))
                        throw new ArgumentException("Wrong Consumer param, hast to be: " + Consumer.ToString(), "canceler");

                    m_MasterSub.RemoveMemberSub(this);
                    tag   = this.Tag;
                    Clear();
                    GC.KeepAlive(this);                    
                }
                finally
                {
                    Monitor.Exit(m_locker);
                    Monitor.Exit(m_MasterSub.m_locker);
                }
                return tag;//Success
            
            }



        }

        #region RTConsumer 
         /// <summary>
         /// Signature of user message handlers; the message may be disposed after the call returns,
         /// so it should not be kept.
         /// </summary>
         public delegate void OnMessageDelegate(RTSubscription sub, RTMessage msg);
        #endregion
        /// <summary>
        /// Backing delegate for ConnectCompleted; add and remove are synchronized on this instance.
        /// </summary>
        private EventHandler<ConnectCompletedEventArgs>                                     m_ConnectCompleted;
        /// <summary>
        /// True from Connect_Async until OnCtrlHandler or ConnectAsyncCancel resets it; written
        /// under the write lock. IsBusy reads it without a lock.
        /// </summary>
        private bool                                                                        m_isConnecting;
        /// <summary>
        /// Guards m_subsByTag and m_isConnecting: reads use the read lock, changes the write lock,
        /// and the connect paths use the upgradeable lock to check and then change.
        /// </summary>
        private ReaderWriterLockSlim                                                        m_locker;
        /// <summary>
        /// Native consumer; the connection-info, connect and dispatch helpers test it for null,
        /// while the configuration and statistics members use it directly.
        /// </summary>
        private unsafe                                                                      fire.RT_Consumer* m_fireConsumer;
        
        private const int                                                                   DISPATCH_TIME_OUT_MS = 333;
        /// <summary>
        /// A timeout of -1 makes every TryEnter call wait without limit, so the returned flags are
        /// true whenever those calls return.
        /// </summary>
        private const int                                                                   TRY_LOCK_TIMEOUT = -1; //EXCLUSIVE LOCK TIMEOUT
        
        private unsafe                                                                      ConsumerThunk * m_thunk;
        /// <summary>
        /// Maps each tag to its subscription: plain subscriptions, bulk masters and each bulk
        /// member under its own tag, plus at most one file subscription under FROM_FILE_TAG.
        /// </summary>
        private Dictionary<int, RTSubscription>                                             m_subsByTag;
        /// <summary>
        /// Set by InitializeDelegates to connect_completion; CompletionMethod posts it through the
        /// async operation or calls it directly.
        /// </summary>
        private System.Threading.SendOrPostCallback                                         m_onConnectCompletedDelegate;
        /// <summary>
        /// Captures the SynchronizationContext of the connecting thread. PostOperationCompleted
        /// ends an AsyncOperation, so CompletionMethod replaces it with a new one for later control
        /// messages.
        /// </summary>
        private System.ComponentModel.AsyncOperation                                        m_controlAsyncOp = null;
        private DispatchWorker                                                              m_dispatchWorker;
        /// <summary>
        /// A DispatchMode stored as long so it can be claimed with Interlocked.CompareExchange:
        /// None is free, Synchronous is a caller inside Dispatch, and Asynchronous is the worker
        /// loop.
        /// </summary>
        private long                                                                        m_dispatchMode;
        private unsafe bool*                                                                m_is_destroyed;
        private bool                                                                        m_is_opened;
        private bool                                                                        m_is_send_unchanged_fields;
        /// <summary>
        /// Carries a message together with the Guid of the subscription it was meant for, and owns
        /// the message: disposing the AsyncMsg disposes the message.
        /// </summary>
        private class AsyncMsg: IDisposable
        {
            Guid subUniqueId;
            RTMessage msg;
            /// <summary>
            /// The id is unboxed from ValueType, so anything other than a boxed Guid throws
            /// InvalidCastException.
            /// </summary>
            public AsyncMsg(ValueType subUniqueId, RTMessage msg)
            {
                this.subUniqueId = (Guid)subUniqueId;
                this.msg = msg;
            }

            public Guid SubUniqueId 
            { 
                get { return subUniqueId; } 
                set { subUniqueId = value; } 
            }

            public RTMessage Msg 
            {
                get { return msg; } 
                set { msg = value; }
            }

            /// <summary>
            /// The finalizer also releases the message, in case the owner never calls Dispose.
            /// </summary>
            ~AsyncMsg()
            {
                Dispose(false);
            }

            /// <summary>
            /// Reads the field once so that the null check and Dispose act on the same message,
            /// then drops the reference so that a second Dispose does nothing.
            /// </summary>
            private void release_msg()
            {
                RTMessage msgC = msg;
                if (msgC != null)
                {
                    msgC.Dispose();
                }
                msg = null;                                
            }

            protected virtual void Dispose(bool disposing)
            {
                release_msg();
            }

            public void Dispose()
            {
                Dispose(true);                
                System.GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }

        }

        #region DispatchWorker
        /// <summary>
        /// Runs the dispatch loop on a pool thread. Progress reports carry AsyncMsg items, and
        /// BackgroundWorker raises them on the context captured at RunWorkerAsync, so message
        /// handlers run there rather than on the loop thread.
        /// </summary>
        private class DispatchWorker: BackgroundWorker
        {
            public DispatchWorker(RTConsumer consumer, int dispatchTimeout)
            {                
                m_consumer          = consumer;
                m_dispatchTimeout   = dispatchTimeout;
                //allow ProgressChanged event to be raised
                WorkerReportsProgress       = true;
                //allow asynchronous cancel of this worker
                WorkerSupportsCancellation  = true;
            }

            public int DispatchTimeout 
            { 
                get
                {
                    return m_dispatchTimeout;
                }
            } 

            #region Overrides
            /// <summary>
            /// Calls dispatch repeatedly with the timeout and checks for cancel between calls, so
            /// after CancelAsync the loop ends once the current dispatch and its handlers return.
            /// An exception from dispatch ends the loop and reaches RunWorkerCompleted as Error.
            /// </summary>
            protected override void OnDoWork(System.ComponentModel.DoWorkEventArgs e)
            {
                // A pool thread that already has a name throws when renamed, so only an unnamed
                // thread is named.
                if (System.Threading.Thread.CurrentThread.Name == null)
                    System.Threading.Thread.CurrentThread.Name = "RTConsumer.Dispatch";
                System.DateTime nw = System.DateTime.Now;
                Trace.WriteLineIf(RTLogger.TraceVerbose, string.Format("[{0}] CyveLia::Datafeed::RTConsumer::DispatchWorker::OnDoWork Starting background dispatching on thread '{1}':{2}",  Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId, nw.ToString(RTLogger.DateTimeFormat)));
                //assign current logger instance to the c++ sink  since the thread executing dispatch loop is different from the thread that created the consumer.
                RTLogger.SetLogPositionFromSink();
                try
                {
                    // Each pass blocks in native dispatch for at most m_dispatchTimeout
                    // milliseconds, which bounds how long a cancel request waits.
                    while(!this.CancellationPending)
                    {
                        m_consumer.dispatch(m_dispatchTimeout);
                    }
                    System.DateTime en = System.DateTime.Now;
                    Trace.WriteLineIf(RTLogger.TraceVerbose, string.Format("[{2}] CyveLia::Datafeed::RTConsumer::DispatchWorker::OnDoWork, Thread '{0}':{1} completed",  Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId, en.ToString(RTLogger.DateTimeFormat)));
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
                // RunWorkerCompleted reports Cancelled as false even when the loop ended because
                // of CancelAsync.
                e.Cancel = false;
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Null args or state throw ArgumentNullException. While not cancelling and still
            /// connected, a state holding a message with a value goes to dispatch_message, and
            /// anything else goes to the normal ProgressChanged event. The AsyncMsg is disposed in
            /// the finally, so handlers must not keep the message after returning.
            /// </summary>
            protected override void OnProgressChanged(System.ComponentModel.ProgressChangedEventArgs e)
            {
                if(e != null && e.UserState != null)
                {                    
                    if (!CancellationPending && m_consumer != null && m_consumer.IsConnected)
                    {
                        AsyncMsg amsg = null;
                        try
                        {
                            amsg = (AsyncMsg)e.UserState;
                            if (amsg.Msg != null && amsg.Msg.HasValue)
                            {
                                m_consumer.dispatch_message(amsg);
                            }
                            else
                            {
                                base.OnProgressChanged(e);
                            }
                        }
                        catch (InvalidCastException ie)
                        {
                            System.DateTime nw = System.DateTime.Now;
                            Trace.WriteLineIf(RTLogger.TraceError, string.Format("[{1}] CyveLia::Datafeed::RTConsumer::DispatchWorker::OnProgressChanged, Fail to cast the e.userState to AsyncMsg: {0}\n{2}", e.UserState, nw.ToString(RTLogger.DateTimeFormat), ie));
                            base.OnProgressChanged(e);
                        }
                        catch (Exception ex)
                        {
                            System.DateTime nw = System.DateTime.Now;
                            Trace.WriteLineIf(RTLogger.TraceError, string.Format("[{0}] CyveLia::Datafeed::RTConsumer::DispatchWorker::OnProgressChanged, Exception:\n{1}", nw.ToString(RTLogger.DateTimeFormat), ex));
                            // Any other exception is logged and rethrown, after the finally has
                            // disposed the message.
                            throw;
                        }
                        finally
                        {
                            if (amsg != null)
                                amsg.Dispose();                            
                        }
                        GC.KeepAlive(this);
                    }
                    else
                    {
                        base.OnProgressChanged(e);
                    }
                }
                else
                {
                    throw new ArgumentNullException("event or event.UserState");
                }
            }
            #endregion

            #region Data
            private RTConsumer m_consumer;
            private int m_dispatchTimeout;
            #endregion
        }
        #endregion

        #region Get_Update_Sub
        /// <summary>
        /// Looks up the subscription for the message tag without taking m_locker; an unknown tag
        /// gives null. Until the subscription has counted a message, its key follows the message
        /// key, so the first message can rename it.
        /// </summary>
        private RTSubscription get_update_subscription(RTMessage msg) 
        {
            RTSubscription sub = null;
            
            if (!m_subsByTag.TryGetValue(msg.Tag, out sub))
            {
                GC.KeepAlive(this);
                return null;
            }

            if(!sub.HasData)
            {
                if(!sub.Key.Equals(msg.Key))
                {
                    sub.Key = msg.Key;                
                }
            }
            GC.KeepAlive(this);
            return sub;
       }
        #endregion

        #region CompletionMethod
        
        /// <summary>
        /// Builds ConnectCompletedEventArgs with the user token of the async operation. With an
        /// operation, the completion is posted to its context and a new operation is made for later
        /// control messages; without one, connect_completion runs at once on the current thread.
        /// Exceptions while posting are logged and not rethrown.
        /// </summary>
        private  void CompletionMethod(bool isConnected, RTMessage cntr_msg, Exception e, bool canceled, AsyncOperation asyncOp)
        {
            System.Threading.SendOrPostCallback null_ev;
            object eventArgs = asyncOp == null ? null : asyncOp.UserSuppliedState;
            ConnectCompletedEventArgs args = new ConnectCompletedEventArgs(this, isConnected, cntr_msg, e, canceled, eventArgs);
            if (asyncOp != null)
            {
                SynchronizationContext prevCtx = SynchronizationContext.Current;
                try
                {
                    // Sets the thread's context to the operation's context so the CreateOperation
                    // below captures the same context as the original connect.
                    AsyncOperationManager.SynchronizationContext = asyncOp.SynchronizationContext;
                    var userToken = asyncOp.UserSuppliedState;
                    // Ends the current operation; posting through it again would throw
                    // InvalidOperationException, hence the new operation on the next line.
                    asyncOp.PostOperationCompleted(m_onConnectCompletedDelegate, args);
                    m_controlAsyncOp = AsyncOperationManager.CreateOperation(userToken);
                }
                catch (Exception eex)
                {
                    System.DateTime nw = System.DateTime.Now;
                    Trace.WriteLineIf(RTLogger.TraceError, string.Format("[{1}] Exception:\n{0}", eex, nw.ToString(RTLogger.DateTimeFormat)));
                }
                finally
                {
                    // AsyncOperationManager.SynchronizationContext is per thread. It is restored so
                    // the dispatch thread does not keep the caller's context.
                    SynchronizationContext.SetSynchronizationContext(prevCtx);
                }
                
            }
            else
            {
                null_ev = m_onConnectCompletedDelegate;
                if (null_ev != null)
                {
                    null_ev(args);
                }
            }
            GC.KeepAlive(this);
        }
        #endregion

        #region CompletionMethodDelgates 
        /// <summary>
        /// Add and remove are marked Synchronized, which locks on this instance.
        /// </summary>
        public event EventHandler<ConnectCompletedEventArgs> ConnectCompleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]

            add
            {

                m_ConnectCompleted += value;

                GC.KeepAlive(this);

            }

            [MethodImpl(MethodImplOptions.Synchronized)]

            remove
            {

                m_ConnectCompleted -= value;

                GC.KeepAlive(this);

            }

        }
        

        /// <summary>
        /// The null-conditional call reads the delegate once, so a handler removed concurrently
        /// cannot cause a null invoke.
        /// </summary>
        [
            SpecialName()
        ]
        protected void raise_ConnectCompleted(Object value0, ConnectCompletedEventArgs value1)
        {
            m_ConnectCompleted?.Invoke(value0, value1);
        }
        #endregion
        
        #region OtherDelagates

        private void InitializeDelegates()
        {            
            m_onConnectCompletedDelegate        = new SendOrPostCallback(connect_completion);
        }
        #endregion

        #region AsyncHelpers
        /// <summary>
        /// Runs on the context the completion was posted to; the state is always the
        /// ConnectCompletedEventArgs built by CompletionMethod.
        /// </summary>
        private void connect_completion(object operationState)
        {
            ConnectCompletedEventArgs e = (ConnectCompletedEventArgs)operationState;
            raise_ConnectCompleted(this, e);
        }

        /// <summary>
        /// Connect_Async handles the two non-NONE values; NONE, or any other value, raises
        /// ArgumentException inside its try, which is reported through CompletionMethod rather than
        /// thrown.
        /// </summary>
        private enum DataSource
        {
            NONE        = 0,
            ALVATEC_SERVER  = 1,
            WORKSTATION = 2
        }

        /// <summary>
        /// Values stored in m_dispatchMode.
        /// </summary>
        private enum DispatchMode
        {
            None         = 0,
            Synchronous  = 1,
            Asynchronous = 2
        }

        /// <summary>
        /// With a dispatch mode already claimed and the worker idle, a synchronous Dispatch owns
        /// the consumer, so this throws directly. Otherwise it disconnects if connected, marks the
        /// connect under the lock, starts the worker loop and begins the native connect. Later
        /// failures inside the try stop the loop and are reported through CompletionMethod with the
        /// previous connection state.
        /// </summary>
        private void Connect_Async(DataSource dataSrc)
        {
            System.DateTime nw = System.DateTime.Now;
            Trace.WriteLineIf(RTLogger.TraceVerbose, string.Format("[{0}]CyveLia::Datafeed::RTConsumer::Connect_Async, data source: {1}", nw.ToString(RTLogger.DateTimeFormat), dataSrc));
            
            
            Exception error     = null;
            bool upLock         = false;
            bool prev_conn      = false;
            bool loopStarted    = false;
            DispatchMode dm     = (DispatchMode)Interlocked.Read(ref m_dispatchMode);
            if (dm != DispatchMode.None)
            {
                if (!m_dispatchWorker.IsBusy)
                {
                    throw new InvalidOperationException(string.Format("Wrong dispatch mode: {0}, expecting mode: {1}", dm, DispatchMode.None));
                }
            }

            try
            {
                prev_conn = this.IsConnected;
                if(prev_conn)
                {
                   // Disconnecting stops the dispatch loop and the native connection before any
                   // lock is taken.
                   disconnect();
                }
                
                // Only one thread can hold the upgradeable lock, so two concurrent connects are
                // serialized on the m_isConnecting check.
                upLock = m_locker.TryEnterUpgradeableReadLock(TRY_LOCK_TIMEOUT);
                if(m_isConnecting)
                {
                    // Thrown inside the try, so the caller receives it through ConnectCompleted,
                    // not as an exception.
                    throw new InvalidOperationException(string.Format("Asynchronous connect to {0} in process", ConnInfo));
                }

                bool locked = false;                
                try
                {
                    locked = m_locker.TryEnterWriteLock(TRY_LOCK_TIMEOUT);
                    if(prev_conn)
                        clear();
                    // Captures the calling thread's SynchronizationContext; ConnectCompleted is
                    // later posted there.
                    m_controlAsyncOp    = AsyncOperationManager.CreateOperation(this);                
                    m_isConnecting      = true;
                }
                finally
                {
                    if(locked)
                        m_locker.ExitWriteLock();
                }

                // Cleared before the explicit exit so that the finally does not release the
                // upgradeable lock a second time.
                upLock = false;
                m_locker.ExitUpgradeableReadLock();
                
                //start dispatch loop here, since connect_async is not dispatching internally anymore, but 
                //the issue is that CompletionMethod is invoked over the dispatch loop. If we miss or defer the dispatch loop, the control message
                // handling (OnConection, OnDisconnect) is missed (deferred).

                loopStarted = true;
                // The loop must already run when the native connect starts, because the control
                // message that completes the connect is delivered by dispatching.
                start_dispatch_loop();

                switch(dataSrc)
                {
                    case DataSource.ALVATEC_SERVER:
                                        connect_async();
                                        break;
                    case DataSource.WORKSTATION:
                                        // The workstation source calls
                                        // connect_to_workstation(true) and then connect_async, in
                                        // that order.
                                        connect_to_workstation(true);
                                        connect_async();
                                        break;

                    default:
                                        throw new ArgumentException(string.Format("Unknown Data source: {0}", dataSrc), "dataSrc");
                }
            }
            catch(Exception ex)
            {
                error = ex;
                if (loopStarted)
                    stop_dispatch_loop();
            }
            finally
            {
                if(upLock)
                    m_locker.ExitUpgradeableReadLock();
            }
            // Reported with the connection state from before the call and the current async
            // operation.
            if(error != null)
                CompletionMethod(prev_conn, null, error, false, m_controlAsyncOp);
        }

        /// <summary>
        /// Starts the worker loop when no dispatch mode is claimed. If the worker is still winding
        /// down after a cancel, a restart is hooked to its completion. If it runs normally, or a
        /// synchronous Dispatch holds the mode, nothing happens.
        /// </summary>
        private void start_dispatch_loop()
        {
            if (m_dispatchWorker.IsBusy)
            {
                // A loop that is winding down after a cancel is started again once it completes.
                if (m_dispatchWorker.CancellationPending)
                {
                    m_dispatchWorker.RunWorkerCompleted += restart_dispatch_loop;
                    // Checked again after hooking the handler: if the worker finished between the
                    // two checks, the completion event has already fired, so the restart is done
                    // now.
                    if (!m_dispatchWorker.IsBusy)
                        restart_dispatch_loop(this, null);
                }
                GC.KeepAlive(this);
            }
            else if ((DispatchMode)Interlocked.CompareExchange(ref m_dispatchMode, (int)DispatchMode.Asynchronous, (int)DispatchMode.None) != DispatchMode.None)
            {
                GC.KeepAlive(this);
            }
            else
            {
                try
                {
                    m_dispatchWorker.RunWorkerAsync();
                }
                catch (InvalidOperationException)
                {
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Asks the loop to stop and frees the dispatch mode at once. CancelAsync only sets a flag,
        /// so IsBusy can stay true while the mode is already None, which is why Dispatch and
        /// Connect_Async also check IsBusy. Removing the restart handler cancels any pending
        /// restart.
        /// </summary>
        private void stop_dispatch_loop()
        {
            try
            {
                m_dispatchWorker.RunWorkerCompleted -= restart_dispatch_loop;
                m_dispatchWorker.CancelAsync();
            }
            finally
            {
                Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.None);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Unhooks itself first so that a later completion does not restart the loop again, then
        /// goes through the normal start checks.
        /// </summary>
        private void restart_dispatch_loop(object sender, RunWorkerCompletedEventArgs e)
        {
            m_dispatchWorker.RunWorkerCompleted -= restart_dispatch_loop;
            start_dispatch_loop();
        }

        #endregion

        #region Connection Info
        /// <summary>
        /// Empty when there is no native consumer or it returns null; otherwise the native string
        /// is copied into a managed one. The setter rejects empty input and does nothing without a
        /// native consumer.
        /// </summary>
        public unsafe string ConnInfo
        {
            get 
            {
                if(m_fireConsumer == null)
                    return string.Empty;

                sbyte *ci;
                RTLogger.SetLogPositionFromSink();
                try
                {                    
                    ci = m_fireConsumer->get_connection_info(0);
                    GC.KeepAlive(this);
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
                return ci != null ? new string(ci): string.Empty;
            }
            set
            {
                if(string.IsNullOrEmpty(value))
                    throw new DatafeedException(ErrorCode.Inval, "CyveLia::Datafeed::RTConsumer::ConnInfo::set", "Empty/Null connection info");
                if (m_fireConsumer != null)
                {                   
                    fire.rt_errno rc;
                    RTLogger.SetLogPositionFromSink();
                    try
                    {
                        // Marshaled strings live only until the using block ends.
                        using (marshal_context ctx = new marshal_context())
                        {
                            rc = m_fireConsumer->set_connection_info(ctx.marshal_as(value));
                        }
                        // A native error code is cast directly to ErrorCode in the exception.
                        if (rc != fire.rt_errno.ERRNO_OK)
                            throw new DatafeedException((ErrorCode)rc, "RT_Consumer::set_connection_info", "Fail to set conn info");
                    }
                    finally
                    {
                        RTLogger.SetSinkPositionFromLog();
                    }
                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// Requires non-empty hostPort, userSerial, deviceId and path, while key and counter pass
        /// through unchecked. Without a native consumer the call does nothing; a native error
        /// raises DatafeedException carrying that code.
        /// </summary>
        public unsafe void SetConnInfo(string hostPort, 
                                          string userSerial, 
                                          string deviceId, 
                                          string key, 
                                          string counter, 
                                          string path, 
                                          [MarshalAs(UnmanagedType.U1)]bool forceInput, 
                                          [MarshalAs(UnmanagedType.U1)]bool machineAccount)
        {
            if (string.IsNullOrEmpty(hostPort))
                throw new DatafeedException(ErrorCode.Inval, "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null hostPort");
            if (string.IsNullOrEmpty(userSerial))
                throw new DatafeedException(ErrorCode.Inval, "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null userSerial");
            if (string.IsNullOrEmpty(deviceId))
                throw new DatafeedException(ErrorCode.Inval, "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null deviceId");
            if (string.IsNullOrEmpty(path))
                throw new DatafeedException(ErrorCode.Inval, "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null path");
            
            if (m_fireConsumer != null)
            {
                fire.rt_errno rc;
                RTLogger.SetLogPositionFromSink();
                try
                {
                    using (msclr.interop.marshal_context ctx = new marshal_context())
                        rc = m_fireConsumer->set_connection_info(
                                                                    ctx.marshal_as(hostPort),
                                                                    ctx.marshal_as(userSerial),
                                                                    ctx.marshal_as(deviceId),
                                                                    ctx.marshal_as(key),
                                                                    ctx.marshal_as(counter),
                                                                    ctx.marshal_as(path),
                                                                    forceInput,
                                                                    machineAccount
                                                                   );
                    if (rc != fire.rt_errno.ERRNO_OK)
                        throw new DatafeedException((ErrorCode)rc, "RT_Consumer::set_connection_info", string.Format("Fail to set conn info", rc.ToString(), machineAccount));
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
                GC.KeepAlive(this);
            }
        }
        /// <summary>
        /// 
        /// Specifies the combination of user name, serial number, device id, key, and security counter that identifies the connecting party for all subsequent connect/connect_async requests. 
        /// </summary>
        /// <param name="hostPort">
        ///     Service gateway where the request is sent. Currently one can specify only one service gateway and that service gateway must be an entitled proxy or server.
        ///     
        /// </param>
        /// <param name="userSerial">
        ///     User's id to authenticate with the server.
        ///     
        /// </param>
        /// <param name="deviceId">
        ///     User's device's id to authenticate with the server.
        ///   
        /// </param>
        /// <param name="key">
        ///    Specific authentication key for a particular user and device.
        ///   
        /// </param>
        /// <param name="counter">
        ///     Specific authentication counter to go with the key.
        /// </param>
        /// <param name="path"> 
        ///  Filename where certificate is located. 
        /// </param>
        /// <param name="forceInput">
        ///     force_input of true forces a new key and counter replace any existing files.
        /// </param>
        /// <returns></returns>
        /// <exception cref="CyveLia::Datafeed::DatafeedException">
        /// If one of input params is null or empty. 
        /// If the file specified by "path" can not be opened or read or the current key needs to be reset - conflits with force_input false.
        /// </exception>
        /// <remarks>
        ///     key and counter must be specified together. If specified and any of the combination is invalid, the function throws an exception. 
        /// </remarks>
        /// 
        public void SetConnInfo(string hostPort,
                                               string userSerial,
                                               string deviceId,
                                               string key,
                                               string counter,
                                               string path,
                                               [MarshalAs(UnmanagedType.U1)]bool forceInput)
        {
            // Same as the full overload with machineAccount set to true.
            SetConnInfo(hostPort, userSerial, deviceId, key, counter, path, forceInput, true);
        }

        /// <summary>
        /// Only hostPort is checked; userName and pwd may be null or empty and are passed as
        /// marshaled.
        /// </summary>
        public unsafe void SetConnInfo(string userName, string pwd, string hostPort)
        {
            if (string.IsNullOrEmpty(hostPort))
                throw new DatafeedException(ErrorCode.Inval, "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null hostPort");            
            if (m_fireConsumer != null)
            {
                RTLogger.SetLogPositionFromSink();
                try
                {
                    fire.rt_errno rc;
                    using (msclr.interop.marshal_context ctx = new marshal_context())
                        rc = m_fireConsumer->set_connection_info(
                                                                    ctx.marshal_as(hostPort),
                                                                    ctx.marshal_as(userName),
                                                                    ctx.marshal_as(pwd)
                                                                  );
                    if (rc != fire.rt_errno.ERRNO_OK)
                        throw new DatafeedException((ErrorCode)rc, "RT_Consumer::set_connection_info", string.Format("Fail to set conn info", rc.ToString()));
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Both the host and the access token must be non-empty; otherwise it follows the same
        /// pattern as the other setters.
        /// </summary>
        public unsafe void SetConnInfo(string hostPort, string accessToken)
        {
            if (string.IsNullOrEmpty(hostPort))
                throw new DatafeedException(ErrorCode.Inval, "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null hostPort");
            if (string.IsNullOrEmpty(accessToken))
                throw new DatafeedException(ErrorCode.Inval, "CyveLia::Datafeed::RTConsumer::SetConnInfo", "Empty/Null accessToken");
            if (m_fireConsumer != null)
            {
                RTLogger.SetLogPositionFromSink();
                try
                {
                    fire.rt_errno rc;
                    using (msclr.interop.marshal_context ctx = new marshal_context())
                        rc = m_fireConsumer->set_connection_info(
                                                                    ctx.marshal_as(hostPort),
                                                                    ctx.marshal_as(accessToken)
                                                                  );
                    if (rc != fire.rt_errno.ERRNO_OK)
                        throw new DatafeedException((ErrorCode)rc, "RT_Consumer::set_connection_info", string.Format("Fail to set conn info", rc.ToString()));
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
                
                GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Without a native consumer the call does nothing; a native failure throws
        /// DatafeedException with the returned code.
        /// </summary>
        public unsafe void SetOtpAppId(string appId)
        {
            if (string.IsNullOrEmpty(appId))
                throw new DatafeedException(ErrorCode.Inval, "CyveLia::Datafeed::RTConsumer::SetOtpAppId", "Empty/Null appId");
            if (m_fireConsumer != null)
            {
                RTLogger.SetLogPositionFromSink();
                try
                {
                    fire.rt_errno rc;
                    using (msclr.interop.marshal_context ctx = new marshal_context())
                        rc = m_fireConsumer->set_otp_app_id(ctx.marshal_as(appId));
                    if (rc != fire.rt_errno.ERRNO_OK)
                        throw new DatafeedException((ErrorCode)rc, "RT_Consumer::set_otp_app_id", string.Format("Failed to set app id", rc.ToString()));
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
                GC.KeepAlive(this);                
            }
        }

        /// <summary>
        /// Same pattern as SetOtpAppId, for the device id.
        /// </summary>
        public unsafe void SetOtpDeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
                throw new DatafeedException(ErrorCode.Inval, "CyveLia::Datafeed::RTConsumer::SetOtpDeviceId", "Empty/Null deviceId");
            if (m_fireConsumer != null)
            {
                RTLogger.SetLogPositionFromSink();
                try
                {
                    fire.rt_errno rc;
                    using (msclr.interop.marshal_context ctx = new marshal_context())
                        rc = m_fireConsumer->set_otp_device_id(ctx.marshal_as(deviceId));
                    if (rc != fire.rt_errno.ERRNO_OK)
                        throw new DatafeedException((ErrorCode)rc, "RT_Consumer::set_otp_device_id", string.Format("Failed to set device id", rc.ToString()));
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
                GC.KeepAlive(this);                
            }
        }

        /// <summary>
        /// Both user and serial must be non-empty; a native error is reported under the
        /// set_otp_app_id label.
        /// </summary>
        public unsafe void RequestPasscode(string user, string serial)
        {
            if (string.IsNullOrEmpty(user))
                throw new DatafeedException(ErrorCode.Inval, "CyveLia::Datafeed::RTConsumer::RequestPasscode", "Empty/Null user");
            if (string.IsNullOrEmpty(serial))
                throw new DatafeedException(ErrorCode.Inval, "CyveLia::Datafeed::RTConsumer::RequestPasscode", "Empty/Null serial");
            if (m_fireConsumer != null)
            {
                RTLogger.SetLogPositionFromSink();
                try
                {
                    fire.rt_errno rc;
                    using (msclr.interop.marshal_context ctx = new marshal_context())
                        rc = m_fireConsumer->request_passcode(ctx.marshal_as(user), ctx.marshal_as(serial));
                    if (rc != fire.rt_errno.ERRNO_OK)
                        throw new DatafeedException((ErrorCode)rc, "RT_Consumer::set_otp_app_id", string.Format("Failed to request passcode", rc.ToString()));
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
                GC.KeepAlive(this);                
            }
        }

        public static string MakeConnInfo(string userName, string pwd, string host, int port)
        {
            if (string.IsNullOrEmpty(userName))
                return "";
            StringBuilder sb = new StringBuilder(userName);
            if (!string.IsNullOrEmpty(pwd))
                sb.Append(":" + pwd);
            if (!string.IsNullOrEmpty(host))
                sb.Append("@" + host);
            if (port > -1)
                sb.Append(String.Format(":{0}", port));
            return sb.ToString();
        }

        /// <summary>
        /// hostPort is used as the host part and port -1 adds no port, so ("u", "p", "h:80") gives
        /// "u:p@h:80".
        /// </summary>
        public static string MakeConnInfo(string userName, string pwd, string hostPort)
        {
            return MakeConnInfo(userName, pwd, hostPort, -1);
        }
        #endregion
        
        #region Configuration
        /// <summary>
        /// Like the other configuration members, this dereferences the native consumer directly, so
        /// it must exist when called.
        /// </summary>
        public unsafe void SetSendUnchangedFields([MarshalAs(UnmanagedType.U1)]bool enable)
        {
            m_fireConsumer->set_send_unchanged_fields(enable);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="proxy_host">
        ///     http proxy host address and port: simplest form - the fqdn. For proxies that require authentication, the proxy_user and proxy_password are also required. 
        /// </param>
        /// <param name="proxy_user"></param>
        /// <param name="proxy_password"></param>
        /// <returns></returns>        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool SetHttpProxy(String proxy_host, String proxy_user, String proxy_password)
        {
            // Returns the native result as is; the three strings are marshaled only for the
            // duration of the call.
            bool ret;
            using (msclr.interop.marshal_context ctx = new marshal_context())
                ret = m_fireConsumer->set_http_proxy(ctx.marshal_as(proxy_host), ctx.marshal_as(proxy_user), ctx.marshal_as(proxy_password));
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="proxy_host">
        ///     http proxy host address and port: simplest form - the fqdn. For proxies that require authentication, the proxy_user and proxy_password are also required. 
        /// </param>        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool SetHttpProxy(String proxy_host)
        {           
            bool ret;
            using (msclr.interop.marshal_context ctx = new marshal_context())
                ret = m_fireConsumer->set_http_proxy(ctx.marshal_as(proxy_host));
            GC.KeepAlive(this);
            return ret;
        }


        /// <summary>
        /// Forwards the value directly to the native consumer.
        /// </summary>
        public unsafe void SetHighWaterMark(uint high_water_mark)
        {
            m_fireConsumer->set_high_water_mark(high_water_mark);
            GC.KeepAlive(this);            
        }

        public unsafe uint GetHighWaterMark()
        {
            uint ret = m_fireConsumer->get_high_water_mark();
            GC.KeepAlive(this);
            return (ret);
        }

        /// <summary>
        /// Forwards directly to the native clear_queue; no managed subscription state is touched.
        /// </summary>
        public unsafe void ClearQueue()
        {
            m_fireConsumer->clear_queue();
            GC.KeepAlive(this);
        }
        #endregion

        #region Connect members
        public void Connect()
        {            
            connect();            
        }

        public void ConnectToWorkstation()
        {            
            connect_to_workstation(false);            
        }

        /// <summary>
        /// Asynchronous connect to the server source; the outcome arrives through ConnectCompleted.
        /// </summary>
        public void ConnectAsync()
        {            
            Connect_Async(DataSource.ALVATEC_SERVER);
        }
        /// <summary>
        /// Asynchronous connect to the workstation source; the outcome also arrives through
        /// ConnectCompleted.
        /// </summary>
        public void ConnectToWorkstationAsync()
        {
            Connect_Async(DataSource.WORKSTATION);
        }

        /// <summary>
        /// Acts only while an async connect is pending: it disconnects, which also stops the
        /// dispatch loop, then detaches all subscriptions and clears the connecting flag under the
        /// write lock. This method itself raises no ConnectCompleted.
        /// </summary>
        public void ConnectAsyncCancel()
        {
            bool locked = false;
            bool unlck = false;
            System.DateTime nw = System.DateTime.Now;
            Trace.WriteLineIf(RTLogger.TraceVerbose, string.Format("[{0}]CyveLia::Datafeed::RTConsumer::ConnectAsyncCancel", nw.ToString(RTLogger.DateTimeFormat)));
            unlck = false;
            try {
                // The upgradeable lock keeps another connect from changing m_isConnecting between
                // the check and the write.
                unlck = m_locker.TryEnterUpgradeableReadLock(TRY_LOCK_TIMEOUT);
                if (!m_isConnecting)
                {
                    GC.KeepAlive(this);
                }
                else
                {
                    disconnect();
                    locked = false;
                    try
                    {
                        locked = m_locker.TryEnterWriteLock(TRY_LOCK_TIMEOUT);
                        clear();
                        m_isConnecting = false;
                    }
                    finally
                    {
                        if(locked)
                            m_locker.ExitWriteLock();                    
                    }
                }
            }
            finally
            {
                if(unlck)
                    m_locker.ExitUpgradeableReadLock();
            }
            GC.KeepAlive(this);
            
        }

        /// <summary>
        /// True while an asynchronous connect is pending; read without a lock.
        /// </summary>
        public bool    IsBusy
        {
            get
            {
                return m_isConnecting;
            }
        }


        /// <summary>
        /// Runs one native dispatch of up to millisecondsTimeout on the caller's thread, so message
        /// handlers run there. It fails with DatafeedException(Exists) if another mode is claimed,
        /// or with InvalidOperationException if the worker loop is still finishing. The mode is
        /// freed again in every case.
        /// </summary>
        public void Dispatch(int millisecondsTimeout)
        {
            RTLogger.SetSinkPositionFromLog();
            try
            {
                DispatchMode dm = (DispatchMode)Interlocked.CompareExchange(ref m_dispatchMode, (int)DispatchMode.Synchronous, (int)DispatchMode.None);
                if (dm != DispatchMode.None)
                {
                    throw new DatafeedException(ErrorCode.Exists, "CyveLia::Datafeed::RTConsumer::Dispatch", string.Format("Dispatching is already started on thread: {0}, dispatch mode: {1}", m_dispatchWorker.ToString(), dm.ToString()));
                }

                // Covers the moment after stop_dispatch_loop has reset the mode to None while the
                // worker is still inside its last dispatch.
                if (m_dispatchWorker.IsBusy)
                {
                    string s = string.Format("Dispatching is already started asynchronously on thread: {0}", m_dispatchWorker.ToString());
                    Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.None);
                    System.DateTime nw = System.DateTime.Now;
                    Trace.WriteLineIf(RTLogger.TraceWarning, string.Format("[{1}] CyveLia::Datafeed::RTConsumer::Dispatch, {0}", s, nw.ToString(RTLogger.DateTimeFormat)));
                    throw new InvalidOperationException(s);
                }

                try
                {
                    Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.Synchronous);
                    dispatch(millisecondsTimeout);
                }
                finally
                {
                    Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.None);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Claims the synchronous mode through CheckDispatcherAvailability, replays from the file
        /// on the caller's thread, then frees the mode.
        /// </summary>
        public void DispatchFromFile(string fileName)
        {
            RTLogger.SetSinkPositionFromLog();
            try
            {
                CheckDispatcherAvailability(0);
                try
                {
                    Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.Synchronous);
                    dispatch(fileName);
                }
                finally
                {
                    Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.None);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Forwards to the worker's RunWorkerCompleted, which fires when the async loop ends,
        /// whether it was cancelled or stopped by an exception.
        /// </summary>
        public event RunWorkerCompletedEventHandler DispatchCompleted 
        {
            add
            {
                m_dispatchWorker.RunWorkerCompleted += value;
                GC.KeepAlive(this);
            }

            remove
            {
                m_dispatchWorker.RunWorkerCompleted -= value;    
                GC.KeepAlive(this);
            }

        }

        #endregion
        
        #region Disconnect
        /// <summary>
        /// Stops the dispatch loop and disconnects natively, then detaches every subscription and
        /// empties the map. Those subscriptions get no native cancel call. Returns the native
        /// disconnect code cast to ErrorCode.
        /// </summary>
        public ErrorCode Disconnect()
        {
            if(RTLogger.TraceVerbose)
            {
                System.DateTime nw =  System.DateTime.Now;
                Trace.WriteLine(string.Format("[{0}]CyveLia::Datafeed::RTConsumer::Disconnect", nw.ToString(RTLogger.DateTimeFormat)));
            }
            ErrorCode ec = (ErrorCode)disconnect();
            bool locked = false;
            try
            {   
                locked = m_locker.TryEnterWriteLock(TRY_LOCK_TIMEOUT);
                clear();                
            }
            finally
            {
                if(locked)
                    m_locker.ExitWriteLock();
            }
            GC.KeepAlive(this);
            return ec;
        }
        #endregion

        #region Conncetion State
        /// <summary>
        /// False when there is no native consumer.
        /// </summary>
        public  bool IsConnected
        {
            get
            {
                return is_connected();
            }
        }

        /// <summary>
        /// Empty when there is no native consumer or it reports no host.
        /// </summary>
        public unsafe string ConnectedToHost
        {
            get
            {
                RTLogger.SetLogPositionFromSink();
                try
                {
                    sbyte* ret = null;
                    {
                        ret = m_fireConsumer != null ? m_fireConsumer->get_connected_host() : ret;
                        GC.KeepAlive(this);
                    }
                    return ret != null ? new string(ret) : string.Empty;
                }
                finally
                {
                    RTLogger.SetSinkPositionFromLog();
                }
            }
        }
        #endregion

        #region Request
        /// <summary>
        /// Filters the key, makes the native request, checks the returned tags, builds the
        /// subscription and registers it. Bulk requests register the master tag and every member
        /// tag. No connection (ERRNO_ERROR) or no service (ERRNO_NOSERV) is only logged, so a
        /// subscription is still returned as long as the tag is 1 or more; any other error throws.
        /// </summary>
        public RTSubscription MakeRequest(RTRequest req, OnMessageDelegate msgHandler)
        {
            if (req == null)
                throw new ArgumentNullException("Null request param", "req");
            if(RTLogger.TraceVerbose)
                Trace.WriteLine(string.Format("Making request CyveLia::Datafeed::RTConsumer::MakeRequest: {0}", req));

            int tag = -1;
            List<int>tags = null;
            RTLogger.SetLogPositionFromSink();
            tags     = null;
            // May rewrite req.Key to drop unsupported symbols from a multi-symbol key before
            // anything is sent.
            int ec = remove_unsupported_symbols(req);
            if(string.IsNullOrEmpty(req.Key))
                throw new DatafeedException((ErrorCode)ec, "RT_Consumer::MakeRequest", string.Format("Failed to decode request key. Key: {0}", req.Key));

            // A non-zero code here means decoding failed or every symbol was removed. Both cases
            // throw before any native request.
            if(ec != 0)
                throw new DatafeedException((ErrorCode)ec, "RT_Consumer::MakeRequest", string.Format("Options and Level 2 symbols are currently not supported in bulk subscription requests. Ticker list: {0}", req.Key));

            try
            {
                // Bulk requests return one tag per key: the first is the master, the rest belong
                // to the members built in RTBulkSubscription.
                if (req.IsExtendedRequest)
                {                          
                    ec = make_request(req, ref tags);
                    if (tags.Count == 0)
                    {
                        throw new DatafeedException((ErrorCode)ec, "RT_Consumer::request", string.Format("Fail to make bulk request: {0} to server: {1}.\n The number of returned tags is zero.", req, this.ConnInfo));
                    }
                    tag = tags[0];
                }
                else
                {                    
                    ec  = make_request(req, ref tag);
                }
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
            if(ec != 0)
            {             
                if(ec == (int)fire.rt_errno.ERRNO_ERROR)
                {
                    System.DateTime nw =  System.DateTime.Now;
                    Trace.WriteLineIf(RTLogger.TraceVerbose, string.Format("[{2}] CyveLia::Datafeed::RTConsumer::MakeRequest, No connection to server: {0}, pending req: {1}", ConnInfo, req, nw.ToString(RTLogger.DateTimeFormat)));
                }
                else if(ec == (int)fire.rt_errno.ERRNO_NOSERV)
                {
                    System.DateTime nw =  System.DateTime.Now;
                    Trace.WriteLineIf(RTLogger.TraceVerbose, string.Format("[{2}] CyveLia::Datafeed::RTConsumer::MakeRequest, Service is not available: {0}, pending request: {1}", req.ServiceName, req, nw.ToString(RTLogger.DateTimeFormat)));
                }
                else
                {
                    throw new DatafeedException((ErrorCode)ec, "RT_Consumer::request", string.Format("Fail to make request: {0} to server: {1}", req, this.ConnInfo));
                }               
            }
            // Tags 0 and below are not data tags, so a request that got none cannot be registered.
            if(tag < 1)                                                    
                throw new DatafeedException(ErrorCode.Inval, "RT_Consumer::request", string.Format("Invalid tag value {0} received for req: {1} to server: {2}", tag, req, this.ConnInfo));

            RTSubscription sub;
            // The handler is checked only in the subscription constructor, after the native
            // request has already been made.
            if(!req.IsExtendedRequest)
                sub        = new RTSubscription(req, this, tag, msgHandler);
            else                
            {
                sub        = new RTBulkSubscription(req, this, tag, tags, msgHandler);
            }

            bool locked = false;
            try
            {
                locked = m_locker.TryEnterWriteLock(TRY_LOCK_TIMEOUT);
                // A tag already in the map makes Add throw ArgumentException.
                m_subsByTag.Add(tag, sub);           
                RTBulkSubscription bsub = sub as RTBulkSubscription;
                if (bsub != null)
                {
                    foreach(RTSubscription rs in bsub.RTSubs)
                        m_subsByTag.Add(rs.Tag, rs);                        
                }
            }
            finally
            {
                if(locked)
                    m_locker.ExitWriteLock();
            }
            if(RTLogger.TraceVerbose)
            {
                System.DateTime nw =  System.DateTime.Now;
                Trace.WriteLine(string.Format("[{1}] CyveLia::Datafeed::RTConsumer::MakeRequest, Requested subscription: {0}", sub, nw.ToString(RTLogger.DateTimeFormat)));
            }
            GC.KeepAlive(this);
            return sub;
        }

        /// <summary>
        /// Makes no native request. A non-bulk request gets a FROM_FILE_TAG subscription that
        /// replaces any earlier file subscription in the map; a bulk request returns null and
        /// registers nothing.
        /// </summary>
        public RTSubscription MakeRequestFromFile(RTRequest req, OnMessageDelegate msgHandler)
        {
            if (req == null)
                throw new ArgumentNullException("Null request param", "req");
            if(RTLogger.TraceVerbose)
                Trace.WriteLine(string.Format("Making request CyveLia::Datafeed::RTConsumer::MakeRequestFromFile: {0}", req));

            RTSubscription sub = null;
            if(!req.IsExtendedRequest)
                sub = new RTSubscription(req, this, RTSubscription.FROM_FILE_TAG, msgHandler);
            bool locked = false;
            try
            {
                locked = m_locker.TryEnterWriteLock(TRY_LOCK_TIMEOUT);
                if (sub != null)
                    m_subsByTag[RTSubscription.FROM_FILE_TAG] = sub;
            }
            finally
            {
                if(locked)
                    m_locker.ExitWriteLock();
            }
             if(RTLogger.TraceVerbose)
            {
                System.DateTime nw =  System.DateTime.Now;
                Trace.WriteLine(string.Format("[{1}] CyveLia::Datafeed::RTConsumer::MakeRequestFromFile, Requested subscription from file: {0}", sub, nw.ToString(RTLogger.DateTimeFormat)));
            }
            GC.KeepAlive(this);
            return sub;
        }

        /// <summary>
        /// The subscription detaches itself and returns its tag. Below 1 means already cancelled,
        /// reported as NoServ. Otherwise the tag leaves the map and is cancelled natively. For a
        /// bulk master, its Cancel has already removed the member tags. A file subscription always
        /// returns NoServ and stays in the map.
        /// </summary>
        public ErrorCode Cancel(RTSubscription sub)
        {
            if(sub == null)
                throw new ArgumentNullException("Null subscription to cancel", "sub");
            int tg;
            // Throws ArgumentException when the subscription belongs to a different consumer.
            tg = sub.Cancel(this);
            if(tg < 1)
            {
                System.DateTime nw = System.DateTime.Now;
                Trace.WriteLineIf(RTLogger.TraceVerbose, string.Format("[{1}] CyveLia::Datafeed::RTConsumer::Cancel, The subscription {0} alredy canceled", sub, nw.ToString(RTLogger.DateTimeFormat)));
                GC.KeepAlive(this);
                return ErrorCode.NoServ;
            }
            bool locked = false;
            try
            {
                locked = m_locker.TryEnterWriteLock(TRY_LOCK_TIMEOUT);
                m_subsByTag.Remove(tg);
            }
            finally
            {
                if(locked)
                    m_locker.ExitWriteLock();
            }
            GC.KeepAlive(this);
            return (ErrorCode)cancel(tg);            
        }

        /// <summary>
        /// Same text as ConnInfo, so it is empty without a native consumer.
        /// </summary>
        public override string ToString()
        {
            return ConnInfo;
        }
        #endregion

        #region new dev
        /// <summary>
        /// Dereferences the native consumer without a null check.
        /// </summary>
        public unsafe void EnableCaching( [MarshalAs(UnmanagedType.U1)]Boolean enable)
        {
            m_fireConsumer->enable_cache(enable);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Statistics read directly from the native consumer, which must exist.
        /// </summary>
        internal unsafe uint MessageQueueSize
        {
            get
            {
                uint cs = m_fireConsumer->message_queue_size();
                GC.KeepAlive(this);
                return cs;
            }
        }

        internal unsafe double AverageMessageAge
        {
            get
            {
                double s = m_fireConsumer->average_message_age();
                GC.KeepAlive(this);
                return s;
            }
        }

        internal unsafe ulong MessagesDispatched
        {
            get
            {
                ulong s = m_fireConsumer->messages_dispatched();
                GC.KeepAlive(this);
                return s;
            }
        }

        /// <summary>
        /// Get and set both go straight to the native consumer.
        /// </summary>
        internal unsafe uint UserHandlerTimeThreshold
        {
            get
            {
                uint s = m_fireConsumer->get_user_handler_time_threshold();
                GC.KeepAlive(this);
                return s;
            }
            set
            {
                m_fireConsumer->set_user_handler_time_threshold(value);
                GC.KeepAlive(this);
            }
        }

        internal unsafe double AverageUserHandlerTime
        {
            get
            {
                double s = m_fireConsumer->average_user_handler_time();
                GC.KeepAlive(this);
                return s;
            }
        }
        internal unsafe ulong UserHandlerCallCount
        {
            get
            {
                ulong s = m_fireConsumer->user_handler_call_count();
                GC.KeepAlive(this);
                return s;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Turns a control message into a connect result. An error message becomes an exception
        /// unless its key is DISCONNECTED. Canceled is true when no connect was pending, the state
        /// is not connected and the key is not DISCONNECTED. The connecting flag is cleared before
        /// the completion is raised outside the lock.
        /// </summary>
        internal void OnCtrlHandler([MarshalAs(UnmanagedType.U1)] bool isConnected, RTMessage msg)
        {
            System.DateTime nw = System.DateTime.Now;
            Trace.WriteLineIf(RTLogger.TraceVerbose, string.Format("[{0}]CyveLia::Datafeed::RTConsumer::OnCtrlHandler, connected: {1}", nw.ToString(RTLogger.DateTimeFormat), isConnected));

            Exception err = null;
            if (msg.IsError)
            {
                if(msg.Key != "DISCONNECTED")
                    err = new DatafeedException(msg.Error, "CyveLia::Datafeed::RTConsumer::OnCtrlHandler", msg.ErrorDescription);
            }
            bool canceled = false;
            bool locked = false;
            try
            {
                locked = m_locker.TryEnterWriteLock(TRY_LOCK_TIMEOUT);
                // Example: after ConnectAsyncCancel cleared m_isConnecting, a not-connected
                // message with any key other than DISCONNECTED gives canceled true; a DISCONNECTED
                // message gives false.
                canceled = (!m_isConnecting && !isConnected && msg.Key != Enum.GetName(typeof(ControlType), ControlType.DISCONNECTED)) ? true : false;
                m_isConnecting = false;
            }
            finally
            {
                if(locked)
                    m_locker.ExitWriteLock();
            }
            CompletionMethod(isConnected, msg, err, canceled, m_controlAsyncOp);
            
        }
        /// <summary>
        /// Removes the tag of each given subscription from the map under the write lock. The bulk
        /// master calls it while holding its own monitor, so monitor-then-write-lock is the order
        /// there.
        /// </summary>
        internal void OnExternalCancel(IEnumerable<RTSubscription> subs)
        {
            bool locked = false;
            try
            {
                locked = m_locker.TryEnterWriteLock(TRY_LOCK_TIMEOUT);
                {
                    foreach (RTSubscription sub in subs)
                    {
                        m_subsByTag.Remove(sub.Tag);
                    }
                }
            }
            finally
            {
                if(locked)
                    m_locker.ExitWriteLock();
            }
            GC.KeepAlive(this);
        }
        /// <summary>
        /// The tag must still be a data tag, so this has to run before Clear. A cleared
        /// subscription, or null, throws ArgumentNullException.
        /// </summary>
        internal void OnExternalCancel(RTSubscription sub)
        {
            if (sub != null && sub.Tag >= RTSubscription.FIRST_DATA_TAG)
            {
                bool locked = false;
                try
                {
                    locked = m_locker.TryEnterWriteLock(TRY_LOCK_TIMEOUT);
                    m_subsByTag.Remove(sub.Tag);
                }
                finally
                {
                    if(locked)
                        m_locker.ExitWriteLock();
                }
                GC.KeepAlive(this);
            }
            else
            {
                throw new ArgumentNullException("Null subscription to cancel or the subscription has already been canceled", "sub");
            }
        }
        /// <summary>
        /// Claims the Synchronous mode or throws as Dispatch does; on success the mode stays
        /// Synchronous and the caller must set it back to None.
        /// </summary>
        internal void CheckDispatcherAvailability(int millisecondsTimeout)
        {                        
            {
                DispatchMode dispMode = (DispatchMode)Interlocked.CompareExchange(ref m_dispatchMode, (int)DispatchMode.Synchronous, (int)DispatchMode.None);
                if (dispMode != DispatchMode.None)
                {
                    throw new DatafeedException(ErrorCode.Exists, "CyveLia::Datafeed::RTConsumer::CheckDispatcherAvailability", string.Format("Dispatching is already started on thread: {0}, dispatch mode: {1}", m_dispatchWorker.ToString(), dispMode.ToString()));
                }

                if (m_dispatchWorker.IsBusy)
                {
                    string s =  string.Format("Dispatching is already started asynchronously on thread: {0}", m_dispatchWorker.ToString());
                    Interlocked.Exchange(ref m_dispatchMode, (int)DispatchMode.None);
                    System.DateTime nw = System.DateTime.Now;
                    Trace.WriteLineIf(RTLogger.TraceWarning, string.Format("[{1}] CyveLia::Datafeed::RTConsumer::CheckDispatcherAvailability, {0}", s, nw.ToString(RTLogger.DateTimeFormat)));
                    throw new InvalidOperationException(s);
                }
                
            }
            GC.KeepAlive(this);                   
        }

        #endregion

        #region Bulk request management
        /// <summary>
        /// Decodes the key into symbols. A single symbol is left unchanged. Among several, any
        /// symbol containing "#", ":l2" or ":L2" is removed and the rest are joined with commas.
        /// Example: symbols S1, S2:l2, S3 become key "S1,S3", a warning is logged, and the result
        /// is 0. Decode failure returns Inval; if every symbol is removed it returns Exists and
        /// leaves the key unchanged.
        /// </summary>
        private int remove_unsupported_symbols(RTRequest req)
        {
            List<string>symbols = new List<string>();
            int ec = req.decode_key(symbols);
            if (ec != 0)
            {
                Trace.WriteLineIf(RTLogger.TraceError, string.Format("Failed to decode the requested key."));
                GC.KeepAlive(this);
                return (int)ErrorCode.Inval;
            }
            if (symbols.Count > 1)
            {
                string s;
                bool foundOption = false;
                const string OPTION_INDICATOR = "#";
                const string L2_INDICATOR = ":l2";
                for (int i = 0; i < symbols.Count; i++)
                {
                    s = symbols[i];
                    if (s.Contains(OPTION_INDICATOR) || s.Contains(L2_INDICATOR) || s.Contains(L2_INDICATOR.ToUpperInvariant()))
                    {
                        foundOption = true;
                        symbols.RemoveAt(i);
                        // Steps back after RemoveAt so the symbol shifted into position i is also
                        // checked.
                        i--;
                    }
                }
                if (symbols.Count == 0)
                {                    
                    Trace.WriteLineIf(RTLogger.TraceError, string.Format("All requested symbols are option symbols or Level II (total view) symbols. These symbols are currently not supported in bulk subscription request."));
                    GC.KeepAlive(this);
                    return (int)ErrorCode.Exists;
                }
                else if (foundOption)
                {
                    Trace.WriteLineIf(RTLogger.TraceWarning, string.Format("Option symbols or Level II (total view) symbols are found and removed from the request. Option symbols and Level II (total view) symbols are currently not supported in bulk subscription request."));
                }
                req.Key = string.Join(",", symbols);
            }
            GC.KeepAlive(this);
            return 0;
        }
        #endregion

        #region Thunking
        /// <summary>
        /// Delivers one queued message: dropped if the loop is cancelling, if the tag is unknown,
        /// if the tag now belongs to a different subscription than when queued, or if the
        /// subscription is no longer subscribed. Otherwise the subscription's handler runs.
        /// </summary>
        private void dispatch_message(AsyncMsg asyncMsg)
        {
            if(m_dispatchWorker.CancellationPending)
            {
                GC.KeepAlive(this);
                return;
            }
            RTSubscription sub = null;
            bool locked = false;
            try
            {
                // The read lock covers only the lookup and checks; the handler runs after release,
                // so a handler that cancels or makes requests, which take the write lock, does not
                // run under this read lock.
                locked = m_locker.TryEnterReadLock(TRY_LOCK_TIMEOUT);
                if (!m_subsByTag.TryGetValue(asyncMsg.Msg.Tag, out sub))
                {
                    return;
                }
                Guid _uniqueId = sub.UniqueId;
                // Guid mismatch: the original subscription was cancelled and its tag reused, so
                // the stale message is discarded.
                if(!asyncMsg.SubUniqueId.Equals(_uniqueId))
                {
                    object [] args = {asyncMsg.Msg.Key, asyncMsg.Msg.Tag, sub.Key, System.DateTime.Now.ToString(RTLogger.DateTimeFormat)};
                    Trace.WriteLineIf(RTLogger.TraceWarning, String.Format("[{3}] CyveLia::Datafeed::RTConsumer::dispatch_message, Tag re-use detected, throwing out msg with key {0}, tag {1}, sub key {2}", args));
                    return;
                }

                if (!sub.IsSubscribed)
                {
                    return;
                }
            }
            finally
            {
                if(locked)
                    m_locker.ExitReadLock();
            }

            // Checked again because a cancel may arrive while the lookup held the lock.
            if(m_dispatchWorker.CancellationPending)
            {
                GC.KeepAlive(this);
                return;
            }

            sub.MsgHandler(sub, asyncMsg.Msg);
            GC.KeepAlive(this);
        }
        #endregion

         #region Rtconsumer euncapsulation
        /// <summary>
        /// One native dispatch call of up to millisecondsTimeout. For return code -63 it throws
        /// Shutdown only if the consumer was connected before the call. ERRNO_ERROR returns
        /// quietly. Any other error throws only if still connected after the call. Exceptions end
        /// the worker loop or reach the caller of Dispatch.
        /// </summary>
        private unsafe void dispatch(int millisecondsTimeout)
        {
            fire.rt_errno rc;
            // The pointer is copied to fc for the null check and the first call.
            fire.RT_Consumer* fc = m_fireConsumer;
            if(fc != null)
            {
                bool ss = fc->is_connected();
                rc = m_fireConsumer->dispatch(millisecondsTimeout);
                if(rc != fire.rt_errno.ERRNO_OK)
                {
                    if(rc == (fire.rt_errno)(-63))
                    {                                
                        if(ss)
                            throw new DatafeedException(ErrorCode.Shutdown, "RT_Consumer::dispatch", "Severe error in dispatch");
                        GC.KeepAlive(this);
                        return;
                    }
                    else if(rc == (fire.rt_errno.ERRNO_ERROR))                     
                    {
                        return;
                    }
                    else
                    {
                        if(m_fireConsumer->is_connected())
                            throw new DatafeedException((ErrorCode)rc, "RT_Consumer::dispatch", "Failed to dispatch");
                    }
                }
                GC.KeepAlive(this);
            }      
        }

         ///<desc>
         /// <param name="Tag">Subscription tag </param>
         /// </desc>
        private unsafe int cancel(int tag)
        {
            RTLogger.SetLogPositionFromSink();
            try
            {
                fire.rt_errno rc;
                rc = m_fireConsumer != null ? m_fireConsumer->cancel(tag, false)
                                            : 0;
                GC.KeepAlive(this);
                return (int)rc;
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }

        private unsafe int disconnect()
        {    
            // Requests the worker stop first; the loop may still be finishing its current dispatch
            // when the native disconnect starts.
            stop_dispatch_loop();
            
            RTLogger.SetLogPositionFromSink();
            try
            {
                fire.rt_errno rc = m_fireConsumer != null ? m_fireConsumer->disconnect(false)
                                                            : 0;
                GC.KeepAlive(this);
                return (int)rc;
            }
            finally
            {
                RTLogger.SetSinkPositionFromLog();
            }
        }
        #endregion

        #region Helpers
      
        /// <summary>
        /// Cancels each subscription through its own Cancel, iterating a copy of the values so the
        /// map can change during the loop, then empties the map. No native cancel is made for these
        /// tags. A bulk member whose master was cancelled first returns -1 here.
        /// </summary>
        private void clear()
        {            
            foreach (RTSubscription osub in new List<RTSubscription>(m_subsByTag.Values))
            {
                    osub.Cancel(this);
            }
            m_subsByTag.Clear();
            GC.KeepAlive(this);
        }
        /// <summary>
        /// False when there is no native consumer.
        /// </summary>
        private unsafe bool is_connected()
        {
            bool conn =  m_fireConsumer != null? m_fireConsumer->is_connected() : false;
            GC.KeepAlive(this);
            return conn;
        }
        #endregion

        #region Dispose
        private void on_dispose()
        {
            destroy_consumer();
        }

        /// <summary>
        /// Both the disposing and finalizer paths destroy the native consumer before the base class
        /// disposes, and the finally ensures the base runs even if destruction throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    on_dispose();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    destroy_consumer();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
        #endregion

    }

}
