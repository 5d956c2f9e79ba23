/*
 * Wraps a native fire.RT_Message pointer as a managed message. Property getters and setters
 * forward to the native object, and each guarded member throws InvalidOperationException once the
 * pointer is null. Fields are reached by name, which a FieldMap resolves to an RTFieldId, or by id
 * through GetField, and the nested Enumerator walks them by index against the live Count. Reset
 * drops the pointer and deletes the native message only when this wrapper owns it. Dispose goes
 * through Reset, so after disposal every guarded member throws. Static counters record how many
 * wrappers were created and disposed, and the verbose trace lines report them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
using msclr.interop;

using static System.Diagnostics.Trace;

namespace CyveLia.Datafeed
{
    public partial class RTMessage : IEnumerable<FidField>, IDisposable
    {
        #region Ctors

        /// <summary>
        /// Wraps an existing native message without taking ownership, so while m_owns_msg stays
        /// false, Reset and Dispose only drop the pointer and never delete it. The creation counter
        /// is bumped before the id is read from it, so the first wrapper gets id 1.
        /// </summary>
        internal unsafe RTMessage( fire.RT_Message* pMsg )
        {
            m_msg = pMsg;
            m_owns_msg = false;

            s_created = s_created + 1;
            m_ID = s_created;

            WriteLineIf( RTLogger.TraceVerbose, String.Format( "RTMessage *pMsg ctor #{0:N0}, id: {3:N0}, msg: 0x{1:X8}, owned: {2}", s_created, (long)m_msg, m_owns_msg, m_ID ) );
        }

        #endregion

        #region Message reset

        /// <summary>
        /// Detaches the native message and reports whether there was one to detach. It returns true
        /// on the first call with a live pointer and false once the pointer is already null, so
        /// calling it again does no harm.
        /// </summary>
        internal unsafe bool Reset()
        {
            bool result;
            
            // Owning a message implies holding a non-null pointer, and this debug-only assert
            // checks that rule.
            if( m_owns_msg || m_msg != null )
            {
                Debug.Assert( m_msg != null );
            }

            if( m_msg != null )
            {
                WriteLineIf( RTLogger.TraceVerbose, String.Format( "RTMessage Reset, id: {0:N0}, msg: 0x{1:X8}, owned: {2}", m_ID, (long)m_msg, m_owns_msg ) );
                if( m_owns_msg )
                {
                    fire.RT_Message* d = m_msg;
                    fire.RT_Message.Delete( d );
                    // Ownership is cleared in the same step as the delete, so a later call cannot
                    // delete the same native object a second time.
                    m_owns_msg = false;
                }
                // The pointer is cleared whether or not it was owned, so from here on every
                // guarded member throws.
                m_msg = null;
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        #endregion

        #region Tidy up

        private void DisposeManaged()
        {
            // Managed disposal has nothing of its own to release and defers to the native cleanup.
            DisposeNative();
        }

        private unsafe void DisposeNative()
        {
            try
            {
                // Pointer and ownership are captured before Reset clears them, so the trace line
                // can still report the old address, whether it was owned and whether the detach
                // took effect.
                fire.RT_Message* pmsg = m_msg;
                bool was_owning = m_owns_msg;
                Reset();

                // The counter rises on every call, including a repeated Dispose on a message that
                // has already been reset.
                ++s_deleted;
                WriteLineIf( RTLogger.TraceVerbose, String.Format( "RTMessage dtor! #{0:N0}, id: {4:N0}, msg: 0x{1:X8}, owned: {2}, deleted: {3}", s_deleted, (long)pmsg, was_owning, ( m_msg == null && pmsg != null ), m_ID ) );
            }
            catch( System.IO.IOException )
            {
            }
        }

        /// <summary>
        /// Both branches end in DisposeNative, and the disposing flag only decides whether it is
        /// reached through DisposeManaged.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose( bool disposing )
        {
            if( disposing )
            {
                DisposeManaged();
            }
            else
            {
                // unmanaged stuff
                DisposeNative();
            }
        }
        /// <summary>
        /// Cleanup method that will be called when a def or gc delete is required.
        /// </summary>
        public void Dispose()
        {
            Dispose( true );
            // Tells the runtime not to finalize this object, since its cleanup has already run.
            System.GC.SuppressFinalize( this );
        }

        #endregion

        #region Property accessors

        /// <summary>
        /// This is the one state query that does not throw after Reset or Dispose, so callers can
        /// check it before using the other members.
        /// </summary>
        public unsafe bool HasValue
        {
            get { return m_msg != null; }
        }

        public unsafe string Key
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                // Copies the native null-terminated text into a new managed string, so the result
                // stays valid after the message is reset.
                return new string( m_msg->GetKey() );
            }
            internal set
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                // The marshal_context owns the native copy of value and frees it when the using
                // block ends, so the pointer passed to SetKey is valid only for that call.
                using( var ctx = new marshal_context() )
                {
                    m_msg->SetKey( ctx.marshal_as( value ) );
                }
            }
        }
        
        public unsafe bool IsClosed
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return m_msg->IsClosed();
            }
            internal set
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                m_msg->IsClosed( value );
            }
        }

        public unsafe string Permissions
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return new string( m_msg->GetPermissions() );
            }
            internal set
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                // Same marshalling lifetime as the Key setter: the native copy of value is freed
                // when the context is disposed.
                using( var ctx = new marshal_context() )
                {
                    m_msg->SetPermissions( ctx.marshal_as( value ) );
                }
            }
        }

        public unsafe bool IsPermissioned
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return m_msg->IsPermissioned();
            }
        }

        internal unsafe int Tag
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return (int)m_msg->GetTag();
            }
            set
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                // The tag slot is a native pointer, so an int is stored as a pointer value and
                // cast back by the getter. For example, Tag = 42 reads back as 42.
                m_msg->SetTag( (void*)value );
            }
        }
        
        public unsafe bool IsResponse
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return m_msg->IsResponse();
            }
            internal set
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                m_msg->IsResponse( value );
            }
        }

        public unsafe bool IsUpdate
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return m_msg->IsUpdate();
            }
        }

        public unsafe bool IsComplete
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return m_msg->IsComplete();
            }
            internal set
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                m_msg->IsComplete( value );
            }
        }

        public unsafe bool IsError
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return m_msg->IsError();
            }
        }

        public unsafe ErrorCode Error
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return (ErrorCode)m_msg->GetError();
            }
        }

        public unsafe string ErrorDescription
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                // Returns null rather than native text when the message is not in error, so
                // callers need not check IsError first.
                return m_msg->IsError() ? new string( m_msg->GetErrorDesc() ) : null;
            }
        }

        public unsafe bool IsStale
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return m_msg->IsStale();
            }
        }

        public unsafe string StaleReason
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                // Follows the same rule as ErrorDescription: the result is null unless the message
                // is stale.
                return m_msg->IsStale() ? new string( m_msg->StaleReason() ) : null;
            }
        }

        public unsafe bool IsAggregated
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return m_msg->IsAggregated();
            }
        }
        /// <summary>
        /// Resolves the name through the string indexer, which throws ArgumentNullException for a
        /// null or empty name. An unknown name or an absent field gives an empty Nullable rather
        /// than an exception.
        /// </summary>
        public Nullable<VAL_T> Get<VAL_T>( string fldName ) where VAL_T : struct
        {
            FidField fld = null;
            fld = this[ fldName ];
            return fld != null ? fld.Get<VAL_T>() : new Nullable<VAL_T>();
        }
        /// <summary>
        /// Unlike ContainsField, this overload makes no null-message check of its own before it
        /// calls GetField.
        /// </summary>
        public Nullable<VAL_T> Get<VAL_T>( RTFieldId id ) where VAL_T : struct
        {
            FidField fld = null;
            fld = GetField( id );
            return fld != null ? fld.Get<VAL_T>() : new Nullable<VAL_T>();
        }
        /// <summary>
        /// First tries to read idName as an RTFieldId with FieldMap.try_parse. If that fails, the
        /// name is looked up in a new FieldMap instead.
        /// </summary>
        public unsafe bool ContainsField( string idName )
        {
            FieldDefinition definition = null;
            if( m_msg == null )
            {
                throw new InvalidOperationException( s_emptyMsgData );
            }
            bool result;
            RTFieldId id = RTFieldId.RESERVED;
            if( FieldMap.try_parse( idName, ref id ) )
            {
                // A successful parse to RESERVED counts as absent, and so does an unknown name
                // below; both give false instead of throwing.
                result = id != RTFieldId.RESERVED ?
                    m_msg->GetField( (int)id ) != null :
                    false;
            }
            else
            {
                definition = new FieldMap()[ idName ];
                result = definition != null ?
                    m_msg->GetField( (int)definition.Id ) != null :
                    false;
            }
            return result;
        }
        public unsafe bool ContainsField( RTFieldId id )
        {
            if( m_msg == null )
            {
                throw new InvalidOperationException( s_emptyMsgData );
            }
            return m_msg->GetField( (int)id ) != null;
        }
        /// <summary>
        /// Number of fields in the native message. Enumerator.MoveNext reads it again at every
        /// step.
        /// </summary>
        public unsafe int Count
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return (int)m_msg->Count();
            }
        }
        public unsafe bool IsEmpty
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                return m_msg->IsEmpty();
            }
        }

        #endregion

        #region API methods

        /// <summary>
        /// Each call returns a fresh Enumerator positioned before the first field, so separate
        /// loops never share a position.
        /// </summary>
        public virtual IEnumerator<FidField> GetEnumerator()
        {
            IEnumerator<FidField> result = new Enumerator( this );
            return result;
        }
        public virtual IEnumerator GetEnumeratorBase()
        {
            IEnumerator result = GetEnumerator();
            return result;
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumeratorBase();
        }

        /// <summary>
        /// Builds a multi-line dump. It starts with the key, the error code and short flags in a
        /// fixed order (ERR, FIN, CMP, STL, PER, AGD). Detail lines for the error, the stale reason
        /// and the permissions follow, then the field count, then one line per field. A message
        /// that is both in error and stale starts with "  K:key E:code Flags:ERR:STL".
        /// </summary>
        public override string ToString()
        {
            StringBuilder buf = new StringBuilder();

            // Key is read first, so a reset or disposed message throws InvalidOperationException
            // before anything is built.
            buf.Append( "  K:" ).Append( Key ).Append( " E:" ).Append( Error );
            buf.Append( " Flags" );
            if( IsError )
            {
                buf.Append( ":ERR" );
            }
            if( IsClosed )
            {
                buf.Append( ":FIN" );
            }
            if( IsComplete )
            {
                buf.Append( ":CMP" );
            }
            if( IsStale )
            {
                buf.Append( ":STL" );
            }
            if( IsPermissioned )
            {
                buf.Append( ":PER" );
            }
            if( IsAggregated )
            {
                buf.Append( ":AGD" );
            }
            buf.AppendLine();
            // Each detail line appears only when its matching flag was printed above.
            if( IsError )
            {
                buf.Append( "  error desc-> " ).AppendLine( ErrorDescription );
            }
            if( IsStale )
            {
                buf.Append( "  stale reas-> " ).AppendLine( StaleReason );
            }
            if( IsPermissioned )
            {
                buf.Append( "  permissions-> " ).AppendLine( Permissions );
            }
            buf.Append( "  NumFids = " ).Append( Count ).AppendLine();
            // Copies the fields out through the enumerator and sorts the copy using FidField's
            // default ordering, which leaves the native field order untouched.
            var sortedFids = new List<FidField>( this );
            sortedFids.Sort();

            foreach( FidField f in sortedFids )
            {
                buf.Append( "    " ).Append( f.ToString() ).AppendLine();
                // Each field object is disposed as soon as it has been printed, because the sorted
                // list is not used after this loop.
                f?.Dispose();
            }
            string result = buf.ToString();
            return result;
        }

        /// <summary>
        /// Both IntPtrs go straight to native code: byteArray as the buffer and size as a pointer
        /// to a uint. The caller must keep both valid for the whole call, and the native status is
        /// returned as an ErrorCode.
        /// </summary>
        public unsafe ErrorCode Serialize( IntPtr byteArray, IntPtr size )
        {
            if( m_msg == null )
            {
                throw new InvalidOperationException( s_emptyMsgData );
            }

            void* byteArr = byteArray.ToPointer();
            uint*  sizeRef = (uint*)size.ToPointer();
            ErrorCode result = (ErrorCode)m_msg->Serialize( byteArr, sizeRef );
            return result;
        }

        /// <summary>
        /// size is cast to uint, so it must not be negative; -1 would arrive as 4294967295.
        /// </summary>
        public unsafe ErrorCode Deserialize( IntPtr byteArray, int size )
        {
            if( m_msg == null )
            {
                throw new InvalidOperationException( s_emptyMsgData );
            }
            ErrorCode result;
            void* byteArr = byteArray.ToPointer();
            result = (ErrorCode)m_msg->Deserialize( byteArr, (uint)size );
            return result;
        }

        public unsafe int Size()
        {
            if( m_msg == null )
            {
                throw new InvalidOperationException( s_emptyMsgData );
            }
            int result = (int)m_msg->Size();
            return result;
        }

        #endregion

        #region Indexers

        /// <summary>
        /// Each lookup builds a new FieldMap. A null or empty name throws ArgumentNullException,
        /// and an unknown name returns null.
        /// </summary>
        public FidField this[ string fldName ]
        {
            get
            {
                FieldDefinition definition = null;
                if( string.IsNullOrEmpty( fldName ) )
                {
                    throw new ArgumentNullException( "Empty field name argument" );
                }
                definition = new FieldMap()[ fldName ];
                return definition == null ?
                    null :
                    this[ definition.Id ];
            }
        }
        public FidField this[ RTFieldId id ]
        {
            get
            {
                FidField result = GetField( id );
                return result;
            }
        }

        #endregion

        #region Time operations

        public unsafe DateTime MsgTime
        {
            get
            {
                if( m_msg == null )
                {
                    throw new InvalidOperationException( s_emptyMsgData );
                }
                // The native time is read as a Windows file time in 100-nanosecond ticks and
                // converted to local time by DateTime.FromFileTime.
                return DateTime.FromFileTime( (long)m_msg->GetTime() );
            }
        }

        #endregion
        #region Data fields

        /// <summary>
        /// Process-wide counters reported in the trace lines; m_ID takes the creation count at
        /// construction.
        /// </summary>
        public static volatile uint s_created = 0;
        public static volatile uint s_deleted = 0;
        public volatile uint m_ID = 0;
        private unsafe fire.RT_Message* m_msg;
        /// <summary>
        /// When true, Reset deletes m_msg. The constructor sets it to false, and it is cleared
        /// whenever an owned pointer is deleted.
        /// </summary>
        private bool m_owns_msg;
        private static string s_emptyMsgData = "Empty internal msg object data.";

        #endregion
        #region Nested class - Enumerator

        /// <summary>
        /// Enumerator class for fields contained by this message
        /// </summary>
        public partial class Enumerator : IEnumerator<FidField>
        {
            #region Ctors

            public Enumerator( RTMessage msg )
            {
                // Starts at -1 so that the first MoveNext moves to index 0.
                m_index = -1;
                m_msg = msg;
            }

            #endregion

            #region Enumerator impl

            public virtual bool MoveNext()
            {
                bool result;
                // Compares against a freshly read Count on every call. With three fields it
                // returns true three times, moving to index 0, 1 and 2, then false once the index
                // is 2. If the message is reset while the loop runs, Count throws.
                if( m_index < m_msg.Count - 1 )
                {
                    ++m_index;
                    result = true;
                }
                else
                {
                    result = false;
                }
                return result;
            }

            public virtual void Reset()
            {
                m_index = -1;
            }
            object IEnumerator.Current
            {
                get { return this.Current; }
            }

            #endregion

            #region Tidy up

            /// <summary>
            /// Holds nothing to release, since the enumerator only refers to its message and never
            /// disposes it.
            /// </summary>
            protected virtual void Dispose( bool disposing )
            {
            }
            public void Dispose()
            {
                Dispose( true );
                System.GC.SuppressFinalize( this );
            }

            #endregion

            #region Data fields

            private int m_index;
            private RTMessage m_msg;

            #endregion
        }

        #endregion
    }
}
