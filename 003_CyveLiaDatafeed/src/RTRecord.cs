/*
 * Wraps a native fire.RT_Record pointer in a Component. It forwards queries for field count, field
 * existence, emptiness, staleness and permissions to the record and deletes the native record on
 * explicit disposal. Every query throws ArgumentNullException once the pointer has been cleared.
 */
using System;
using System.ComponentModel;
using System.Runtime.ExceptionServices;

namespace CyveLia.Datafeed
{
    public class RTRecord : System.ComponentModel.Component
    {
        #region Ctors

        /// <summary>
        /// Takes ownership of rt_rec, which an explicit Dispose will delete. If the assignment were
        /// to throw, the finally block disposes the base Component.
        /// </summary>
        public unsafe RTRecord( fire.RT_Record* rt_rec )
        {
            bool ok = false;
            try
            {
                m_rec = rt_rec;
                ok = true;
            }
            finally
            {
                if( !ok )
                {
                    base.Dispose( true );
                }
            }
        }

        #endregion

        #region Resource deallocation

        /// <summary>
        /// Deletes the native record if one is held, then clears the pointer, so a second call does
        /// nothing and later queries throw.
        /// </summary>
        unsafe void CppFinalize()
        {
            fire.RT_Record* d = m_rec;
            if( d != null )
            {
                fire.RT_Record.Delete( d );
            }
            m_rec = null;
        }

        #endregion

        #region Property accessors

        public unsafe int Count()
        {
            if( m_rec == null )
            {
                throw new ArgumentNullException( "Record is null", "rec" );
            }
            return (int)m_rec->Count();
        }
        public unsafe bool Exists( int Fid )
        {
            if( m_rec == null )
            {
                throw new ArgumentNullException( "Record is null", "rec" );
            }
            return m_rec->Exists( Fid );
        }
        public unsafe bool Empty()
        {
            if( m_rec == null )
            {
                throw new ArgumentNullException( "Record is null", "rec" );
            }
            return m_rec->Empty();
        }

        public unsafe bool IsStale()
        {
            if( m_rec == null )
            {
                throw new ArgumentNullException( "Record is null", "rec" );
            }
            return m_rec->IsStale();
        }
        public unsafe bool IsPermissioned()
        {
            if( m_rec == null )
            {
                throw new ArgumentNullException( "Record is null", "rec" );
            }
            return m_rec->IsPermissioned();
        }

        #endregion

        #region Tidy up

        /// <summary>
        /// Only explicit disposal deletes the native record. The finalizer path disposes the base
        /// Component and leaves the native record untouched. The finally block makes base disposal
        /// run even if the native delete throws.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                try
                {
                    CppFinalize();
                }
                finally
                {
                    base.Dispose( true );
                }
            }
            else
            {
                base.Dispose( false );
            }
        }

        #endregion
        #region Data fields

        /// <summary>
        /// Null after disposal, and every query checks it first.
        /// </summary>
        unsafe fire.RT_Record* m_rec;

        #endregion
    }
}
