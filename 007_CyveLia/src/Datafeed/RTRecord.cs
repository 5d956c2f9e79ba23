/*
 * Wraps a native record pointer in a Component and answers queries about its fields, staleness and
 * entitlement. Each query throws ArgumentNullException once the pointer is null. The wrapper owns
 * the pointer it is given: disposing with isDisposing true clears the native record and frees it.
 */
using System;
using System.ComponentModel;

using CyveLia.Interop;
using CyveLia.Datafeed.Diagnostics;
using fire;

namespace CyveLia.Datafeed
{
    public class RTRecord : Component
    {
        private unsafe RT_Record* m_rec;

        public unsafe RTRecord(RT_Record* rt_rec)
        {
            bool result = false;
            try
            {
                m_rec = rt_rec;
                result = true;	
            }
            finally
            {
                if (!result)
                {
					// If the assignment does not complete, the component is disposed before the
					// exception leaves the constructor.
					base.Dispose(true);
                }
			}
		}

		private unsafe void Reset()
		{
            RT_Record* rec = m_rec;
			if (rec != null)
			{
                rec->clear();
                // The pointer is nulled afterwards, so a second Reset or Dispose does nothing.
                NativeMemory.Delete(rec, 12u);
		    }
			m_rec = null;
		}

        public unsafe int Count()
        {
            RT_Record* rec = m_rec;
            if (rec == null) throw new ArgumentNullException("Record is null", "rec");

            int result = rec->get_nr_fids();
            // Keeps this wrapper reachable until the native call has returned.
            GC.KeepAlive(this);
            return result;
        }

        public unsafe bool Exists(int Fid)
        {
            RT_Record* rec = m_rec;
            if (rec == null) throw new ArgumentNullException("Record is null", "rec");

            bool result = rec->has_fid(Fid);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe bool Empty()
        {
            RT_Record* m = m_rec;
            if (m == null) throw new ArgumentNullException("Record is null", "rec");

            // A record with both date and time zero counts as empty whatever its field count. For
            // example, date 0, time 5 and 3 fields gives false.
            bool result = ((m->m_dateval == 0) ? (m->m_timeval == 0) : false) || m->get_nr_fids() == 0;
            GC.KeepAlive(this);
            return result;
        }

        public unsafe bool IsStale()
        {
       		RT_Record* rec = m_rec;
	    	if (rec == null) throw new ArgumentNullException("Record is null", "rec");

            bool result = rec->is_stale();
            GC.KeepAlive(this);
            return result;
        }


        //check entitlement
        public unsafe bool IsPermissioned()
        {
            RT_Record* rec = m_rec;
            if (rec == null) throw new ArgumentNullException("Record is null", "rec");

            bool result = rec->is_permissioned();
            GC.KeepAlive(this);
            return result;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Base disposal sits in finally, so it still runs if freeing the native record
                // throws.
                try
                {
                    Reset();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                // On the finalizer path the native record is not cleared or freed.
                base.Dispose(false);
            }
        }
    }
}
