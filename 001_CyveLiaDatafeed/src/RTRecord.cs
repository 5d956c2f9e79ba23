/*
 * Wraps a native record of field-id/value pairs held behind an opaque handle, exposing creation,
 * copying, field reads and writes, status queries and enumeration. Every public member first
 * checks that the wrapper is not disposed and then passes mImpl to a P/Invoke call. A false return
 * from the native side becomes a DatafeedException with ErrorCode.Unknown, while an ErrorCode out
 * value is handed back to the caller. Strings cross the boundary as ANSI buffers with explicit
 * lengths. The disposable flag decides whether this object deletes the native record, and the
 * nested Enumerator owns a separate native iterator over the same record.
 */
namespace CyveLia.Datafeed
{
    using System;
    using System.Runtime.InteropServices;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Implementing IEnumerable&lt;RTFidField&gt; lets a record be walked with foreach. Each step
    /// yields a field object that the native iterator fills in.
    /// </summary>
    public class RTRecord : IDisposable, IEnumerable<RTFidField>
    {
        /// <summary>
        /// Set once Dispose has run for an owned record. Every public member checks it first and
        /// throws ObjectDisposedException, and the enumerator reads it from outside to refuse a
        /// released record.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// True only for records built by the public constructors. When false, Dispose returns at
        /// once and the finalizer skips deletion, so the native record is left to whoever supplied
        /// it.
        /// </summary>
        internal bool disposable;
        /// <summary>
        /// Opaque native handle passed as the first argument to every RT_Record_* call. The same
        /// internal field on RTMessage, RTFidField and RTField is read directly when this class
        /// hands their handles to native code.
        /// </summary>
        internal IntPtr mImpl;

        /// <summary>
        /// Native methods
        /// </summary>

        #region dllimport
        [DllImport("fdsrtc_vc143_win32d")] 
        private static extern IntPtr RT_Record_new();

        /// <summary>
        /// Builds a record from a native message handle; the RTMessage constructor overload uses
        /// it.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d")]
        private static extern IntPtr RT_Record_new_from_msg(IntPtr msg);

        [DllImport("fdsrtc_vc143_win32d")]
        private static extern IntPtr RT_Record_new_copy(IntPtr other);

        [DllImport("fdsrtc_vc143_win32d")]
        private static extern void RT_Record_delete(IntPtr r);

        /// <summary>
        /// Writes the key into a field handle the caller has already created instead of returning a
        /// new pointer, which is why GetKey allocates a temporary RTField first.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get_key(IntPtr r, IntPtr key_out);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get_key_str(IntPtr r, out int key_len, out IntPtr key);

        /// <summary>
        /// The value goes in as a pointer plus a length. The bool is treated as wrapper success,
        /// and err carries the native verdict on the write.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_set(IntPtr r, int fid, IntPtr value, int value_len, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_set_field(IntPtr r, int fid, IntPtr fld, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_set_fidfield(IntPtr r, IntPtr fld, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get(IntPtr r, int fid, out IntPtr value, out int value_len);

        /// <summary>
        /// Besides the value, also reports the field id found at that index through fid_out.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get_by_idx(IntPtr r, int idx, out int fid_out, out IntPtr value_out, out int val_len_out);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get_field(IntPtr r, int fid, IntPtr fld_out);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_count(IntPtr r, out int count);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_exists(IntPtr r, int fid, out bool exists);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_empty(IntPtr r, out bool empty);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_is_stale(IntPtr r, out bool stale);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_is_permissioned(IntPtr r, out bool permissioned);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get_permissions(IntPtr r, out IntPtr value, out int value_len);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get_stale_reason(IntPtr r, out IntPtr value, out int value_len);

        /// <summary>
        /// Returns void, so ToString cannot detect a failure here. The returned buffer is released
        /// with RTMessage's string deleter.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d")]
        private static extern void RT_Record_to_string(IntPtr r, out IntPtr str, out int val_len);

        // Enumerator native methods
        [DllImport("fdsrtc_vc143_win32d")]
        private static extern IntPtr RT_Record_field_iterator_new();

        /// <summary>
        /// Positions a freshly created iterator at the record's first field. The enumerator calls
        /// it right after RT_Record_field_iterator_new, both in its constructor and in Reset.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_begin(IntPtr r, IntPtr it);

        [DllImport("fdsrtc_vc143_win32d")]
        private static extern void RT_Record_field_iterator_delete(IntPtr it);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_field_iterator_next(IntPtr it);

        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_field_iterator_get_field(IntPtr it, IntPtr fld_out);

        /// <summary>
        /// Takes the record handle as well as the iterator, which is why the enumerator keeps a
        /// reference to its record.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_field_iterator_is_end(IntPtr it, IntPtr rec, out bool is_end);
        #endregion

        /// <summary>
        /// Constructors
        /// </summary>
        #region constructors
        public RTRecord()
        {
            mImpl = RT_Record_new();
            // A zero handle means native allocation failed. Throwing here means every object built
            // by a public constructor holds a non-zero handle.
            if (mImpl == System.IntPtr.Zero) {
                throw new DatafeedException(ErrorCode.Unknown, "RTRecord()", "Failed to create new noarg RTRecord");
            }
            // Marks this object as owner of the handle, so Dispose and the finalizer will delete
            // it.
            disposed = false;
            disposable = true;
        }

        public RTRecord(RTMessage message)
        {
            // A null or disposed message, or one with no handle, falls back to an empty record
            // instead of throwing, so new RTRecord((RTMessage)null) behaves like new RTRecord().
            if (message == null || message.disposed || message.mImpl == IntPtr.Zero) {
                mImpl = RT_Record_new();
            } else {
                mImpl = RT_Record_new_from_msg(message.mImpl);
            }

            if (mImpl == IntPtr.Zero) {
                throw new DatafeedException(ErrorCode.Unknown,
                    "RTRecord(RTMessage)",
                    String.Format("Failed to create new RTRecord from message, message: {0}", message));
            }
            disposed = false;
            disposable = true;
        }

        public RTRecord(RTRecord record)
        {
            // A null or released source record likewise yields an empty record rather than an
            // error.
            if (record == null || record.disposed || record.mImpl == IntPtr.Zero) {
                mImpl = RT_Record_new();
            } else {
                mImpl = RT_Record_new_copy(record.mImpl);
            }

            if (mImpl == IntPtr.Zero) {
                throw new DatafeedException(ErrorCode.Unknown,
                    "RTRecord copy",
                    String.Format("Failed to create new RTRecord copy, record: {0}", record));
            }
            disposed = false;
            disposable = true;
        }

        /// <summary>
        /// Wraps a handle owned by other code. With disposable false, neither Dispose nor the
        /// finalizer deletes it, and no zero-handle check is made.
        /// </summary>
        internal RTRecord(IntPtr impl)
        {
            mImpl = impl;
            disposed = false;
            disposable = false;
        }
        #endregion

        /// <summary>
        /// Enumerator implementation
        /// </summary>
        #region enumerator
        public class Enumerator : IEnumerator<RTFidField>
        {
            IntPtr it;                       // C++ Iterator
            /// <summary>
            /// Needed both for the end test in MoveNext and for creating a new iterator in Reset.
            /// </summary>
            private RTRecord rec;            // Record for PastEnd call
            bool beforeFirstElement;
            bool disposed;
            bool pastEnd;
            /// <summary>
            /// The field handed out by Current. MoveNext disposes the previous one before it makes
            /// a new one, so a value taken from Current should not be used after the next MoveNext.
            /// </summary>
            RTFidField current;

            public Enumerator(RTRecord rec)
            {
                if (rec.disposed) {
                    throw new ObjectDisposedException("RTRecord");
                }

                // The iterator is already at the first field before any MoveNext, so the first
                // MoveNext call must not advance it.
                it = RT_Record_field_iterator_new();
                if (!RT_Record_begin(rec.mImpl, it)) {
                    throw new DatafeedException(ErrorCode.Unknown, "Enumerator()", "The wrapper encountered an error");
                }
                this.rec = rec;
                beforeFirstElement = true;
                disposed = false;
                pastEnd = false;
            }

            //Implement IDisposable.
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The disposing flag is not consulted; both paths release current and the iterator.
            /// Zeroing the handle and setting disposed stop a second delete.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (!disposed) {
                    if (current != null) {
                        current.Dispose();
                    }
                    if (it != System.IntPtr.Zero) {
                        RT_Record_field_iterator_delete(it);
                        it = System.IntPtr.Zero;
                    }
                    disposed = true;
                }
            }

            ~Enumerator()
            {
                if (!disposed) {
                    Dispose(false);
                }
            }

            public RTFidField Current {
                get {
                    if (disposed) {
                        throw new ObjectDisposedException("RTRecord.Enumerator");
                    }
                    if (beforeFirstElement) {
                        throw new System.InvalidOperationException("Enumerator positioned before first element - use MoveNext() first");
                    }
                    if (pastEnd) {
                        throw new System.InvalidOperationException("Enumerator positioned past last element - use Reset()");
                    }

                    // Nothing is cached: each read makes the iterator write the field at its
                    // position into current's native field. Repeated reads return the same object,
                    // refreshed each time.
                    if (!RT_Record_field_iterator_get_field(it, current.mImpl)) {
                        throw new DatafeedException(ErrorCode.Unknown, "Current.get", "The wrapper encountered an error");
                    }

                    return current;
                }
            }

            // Non type-safe version
            object IEnumerator.Current {
                get { return Current; }
            }

            /// <summary>
            /// Trace for a two-field record. Call 1 only checks the end and returns true at field
            /// 1. Call 2 advances and returns true at field 2. Call 3 advances, hits the end, sets
            /// pastEnd and returns false. Later calls return false without touching the iterator.
            /// On an empty record, call 1 already returns false.
            /// </summary>
            public bool MoveNext()
            {
                if (disposed) {
                    throw new ObjectDisposedException("RTRecord.Enumerator");
                }

                // On the first call the iterator is already at begin, so this branch only checks
                // for an empty record, then allocates the holder for Current and reports success.
                if (beforeFirstElement) {
                    beforeFirstElement = false;
                    bool at_end;
                    if (!RT_Record_field_iterator_is_end(it, rec.mImpl, out at_end)) {
                        throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error");
                    }
                    if (at_end) {
                        pastEnd = true;
                        return false;
                    }
                    current = new RTFidField();
                    return true;
                }

                // After the end the native iterator is never advanced again, so repeated calls
                // keep returning false.
                if (pastEnd) {
                    return false;
                }

                if (!RT_Record_field_iterator_next(it)) {
                    throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error");
                }

                bool is_end;
                if (!RT_Record_field_iterator_is_end(it, rec.mImpl, out is_end)) {
                    throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error");
                }

                // The previous field is released whether or not the iterator reached the end, so
                // nothing from the last position stays live after false is returned.
                if (current != null) {
                    current.Dispose();
                }
                if (is_end) {
                    pastEnd = true;
                    return false;
                } else {
                    current = new RTFidField();
                    return true;
                }
            }

            /// <summary>
            /// Releases the old field and iterator before checking the record. If the record has
            /// been disposed, the throw below comes after the old native iterator is already gone.
            /// </summary>
            public void Reset()
            {
                if (current != null) {
                    current.Dispose();
                }
                if (it != System.IntPtr.Zero) {
                    RT_Record_field_iterator_delete(it);
                    it = System.IntPtr.Zero;
                }

                if (rec.disposed) {
                    throw new ObjectDisposedException("RTRecord");
                }

                // A brand-new iterator set to begin restores the same starting state the
                // constructor set up.
                it = RT_Record_field_iterator_new();
                if (!RT_Record_begin(rec.mImpl, it)) {
                    throw new DatafeedException(ErrorCode.Unknown, "Reset", "The wrapper encountered an error");
                }
                beforeFirstElement = true;
                // Reset can revive a disposed enumerator. Dispose suppressed its finalizer, so the
                // finalizer is registered again to free the new iterator.
                if (disposed)
                {
                    GC.ReRegisterForFinalize(this);
                }
                disposed = false;
                pastEnd = false;
            }
          }
          #endregion

        /// <summary>
        /// Instance methods
        /// </summary>
        #region instance methods

        /// <summary>
        /// Dispose - reclaim any unmanaged resources
        /// </summary>
        public void Dispose()
        {
            if (!this.disposable) {
                // This Record wraps one supplied by external code, which will
                // handle its lifespan.
                return;
            }
            // Finalization is suppressed only for owned records. Unowned ones return above, and
            // their finalizer also skips deletion through the disposable check.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sets disposed even when the handle is zero, so later calls throw ObjectDisposedException
        /// rather than reaching native code. Only the native record is freed, so disposing is not
        /// consulted.
        /// </summary>
        protected void Dispose(bool disposing)
        {
          if (! this.disposed)
          {
            if (this.mImpl != IntPtr.Zero)
            {
              RT_Record_delete(this.mImpl);
            }
            this.disposed = true;
          }
        }

        /// <summary>
        /// Runs only for owned records not yet disposed; an unowned handle is never deleted from
        /// here.
        /// </summary>
        ~RTRecord()
        {
            if(this.disposable && !this.disposed)
                Dispose(false);
        }

        public override string ToString()
        {
            if (disposed) {
                throw new ObjectDisposedException("RTRecord");
            }
            IntPtr str;
            int val_len;

            // The native text is copied into a managed string using its explicit length. A zero
            // pointer or non-positive length leaves the result as the empty string.
            RT_Record_to_string(mImpl, out str, out val_len);
            String returnVal = "";
            if (str != System.IntPtr.Zero && val_len > 0) {
                returnVal = Marshal.PtrToStringAnsi(str, val_len);
            }
            RTMessage.RT_Message_delete_string(str);
            return returnVal;
        }

        public ErrorCode Set(RTFieldId id, String value)
        {
            // Casting the enum to int makes both overloads share one native path.
            return Set((int)id, value);
        }

        public ErrorCode Set(int fid, String value)
        {
            if (disposed) {
                throw new ObjectDisposedException("RTRecord");
            }
            // A null value is written as an empty string rather than rejected.
            string s = value ?? "";
            // Allocates an unmanaged ANSI copy of the string. The finally block frees it whether
            // the native call succeeds, returns an error code or leads to an exception.
            IntPtr pValue = Marshal.StringToHGlobalAnsi(s);
            ErrorCode err;
            try {
                if (!RT_Record_set(mImpl, (int)fid, pValue, s.Length, out err)) {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "Set", String.Format("The wrapper encountered an error, fid: {0} value: {1}", fid, value));
                }
            } finally {
                Marshal.FreeHGlobal(pValue);
            }
            // The returned code is the native verdict on the write; exceptions are used only when
            // the native call itself returns false.
            return err;
        }

        public ErrorCode Set(RTFidField fld)
        {
            if (disposed) {
                throw new ObjectDisposedException("RTRecord");
            }
            // A missing, disposed or handle-less field is reported as ErrorCode.Inval instead of
            // an exception, and nothing reaches native code.
            if (fld == null || fld.disposed || fld.mImpl == IntPtr.Zero) {
                return ErrorCode.Inval;
            }

            ErrorCode err;
            if (!RT_Record_set_fidfield(mImpl, fld.mImpl, out err)) {
                throw new DatafeedException(ErrorCode.Unknown,
                    "Set", String.Format("The wrapper encountered an error, fld: {0}", fld));
            }
            return err;
        }

        public String GetKey()
        {
            if (disposed) {
                throw new ObjectDisposedException("RTRecord");
            }

            // A temporary field receives the key. Its str is read before the finally block
            // disposes it, and it is disposed even when the native call fails.
            RTField field = new RTField();
            String result;
            try {
                if (!RT_Record_get_key(mImpl, field.mImpl)) {
                    throw new DatafeedException(ErrorCode.Unknown, "GetKey", "The wrapper encountered an error");
                }
                result = field.str;
            } finally {
                field.Dispose();
            }
            return result;
        }

        public String Get(RTFieldId id)
        {
            return Get((int)id);
        }

        public String Get(int fid)
        {
            if (disposed) {
                throw new ObjectDisposedException("RTRecord");
            }
            IntPtr value; int valueLen;

            if (!RT_Record_get(mImpl, (int)fid, out value, out valueLen)) {
                throw new DatafeedException(ErrorCode.Unknown, "Get", String.Format("The wrapper encountered an error, fid: {0}", fid));
            }
            // A zero pointer and a zero or negative length both come back as the empty string, so
            // an empty result alone does not show whether the field is present; Exists answers
            // that.
            if (valueLen <= 0 || value == IntPtr.Zero) {
                return "";
            }

            return Marshal.PtrToStringAnsi(value, valueLen);
        }

        public String GetByIdx(int idx)
        {
            if (disposed) {
                throw new ObjectDisposedException("RTRecord");
            }
            IntPtr value; int valueLen, fieldId;

            // The field id reported for this index is dropped; only the value string is returned,
            // with the same empty-string rule as Get.
            if (!RT_Record_get_by_idx(mImpl, idx, out fieldId, out value, out valueLen)) {
                throw new DatafeedException(ErrorCode.Unknown, "GetByIdx", String.Format("The wrapper encountered an error, idx: {0}", idx));
            }
            if (valueLen <= 0 || value == IntPtr.Zero) {
                return "";
            }

            return Marshal.PtrToStringAnsi(value, valueLen);
        }

        public RTFidField GetField(RTFieldId id)
        {
            return GetField((int)id);
        }

        public RTFidField GetField(int fid)
        {
            if (disposed) {
                throw new ObjectDisposedException("RTRecord");
            }

            RTField field = new RTField();

            // On failure the temporary field is released here before throwing. On success it
            // passes to the returned RTFidField, which the caller then owns and should dispose.
            if (!RT_Record_get_field(mImpl, (int)fid, field.mImpl)) {
                field.Dispose();
                throw new DatafeedException(ErrorCode.Unknown, "GetField", String.Format("The wrapper encountered an error, fid: {0}", fid));
            }
            // This RTFidField must be disposable or we'll never be able to get rid of
            // the C++ RTField
            return new RTFidField(fid, field);
        }

        public Int32 Count
        {
            get
            {
                if (disposed) {
                    throw new ObjectDisposedException("RTRecord");
                }
                Int32 result;

                // In this and the other status queries below, the answer arrives through an out
                // parameter, and a false return only signals a wrapper failure.
                if (!RT_Record_count(mImpl, out result)) {
                    throw new DatafeedException(ErrorCode.Unknown, "Count", "The wrapper encountered an error");
                }
                return result;
            }
        }

        public Boolean Exists(RTFieldId id)
        {
            return Exists((int)id);
        }

        public Boolean Exists(int fid)
        {
            if (disposed) {
                throw new ObjectDisposedException("RTRecord");
            }
            bool result;

            if (!RT_Record_exists(mImpl, (int)fid, out result)) {
                throw new DatafeedException(ErrorCode.Unknown, "Exists", String.Format("The wrapper encountered an error, fid: {0}", fid));
            }
            return result;
        }

        public Boolean Empty
        {
            get
            {
                if (disposed) {
                    throw new ObjectDisposedException("RTRecord");
                }
                bool result;

                if (!RT_Record_empty(mImpl, out result)) {
                    throw new DatafeedException(ErrorCode.Unknown, "Empty", "The wrapper encountered an error");
                }
                return result;
            }
        }

        public Boolean IsStale
        {
            get
            {
                if (disposed) {
                    throw new ObjectDisposedException("RTRecord");
                }
                bool result;

                if (!RT_Record_is_stale(mImpl, out result)) {
                    throw new DatafeedException(ErrorCode.Unknown, "IsStale", "The wrapper encountered an error");
                }
                return result;
            }
        }

        public Boolean IsPermissioned
        {
            get
            {
                if (disposed) {
                    throw new ObjectDisposedException("RTRecord");
                }
                bool result;

                if (!RT_Record_is_permissioned(mImpl, out result)) {
                    throw new DatafeedException(ErrorCode.Unknown, "IsPermissioned", "The wrapper encountered an error");
                }
                return result;
            }
        }

        public String Permissions
        {
            get
            {
                if (disposed) {
                    throw new ObjectDisposedException("RTRecord");
                }
                IntPtr value; int valueLen;

                if (!RT_Record_get_permissions(mImpl, out value, out valueLen)) {
                    throw new DatafeedException(ErrorCode.Unknown, "GetPermissions", "The wrapper encountered an error");
                }
                // Unlike Get, a zero pointer or negative length returns null rather than an empty
                // string. A non-zero pointer with length 0 still gives "", since the copy is zero
                // characters long.
                if (value == IntPtr.Zero || valueLen < 0) {
                    return null;
                }

                return Marshal.PtrToStringAnsi(value, valueLen);
            }
        }

        public String StaleReason
        {
            get
            {
                if (disposed) {
                    throw new ObjectDisposedException("RTRecord");
                }
                IntPtr value; int valueLen;

                if (!RT_Record_get_stale_reason(mImpl, out value, out valueLen)) {
                    throw new DatafeedException(ErrorCode.Unknown, "GetStaleReason", "The wrapper encountered an error");
                }
                // Same null-versus-empty rule as Permissions: a zero pointer or negative length
                // gives null.
                if (value == IntPtr.Zero || valueLen < 0) {
                    return null;
                }

                return Marshal.PtrToStringAnsi(value, valueLen);
            }
        }

        /// <summary>
        /// GetEnumerator - satisfy IEnumerable interface
        /// </summary>
        public IEnumerator<RTFidField> GetEnumerator()
        {
            // Each call creates an independent enumerator with its own native iterator. Foreach
            // disposes it; code that calls MoveNext by hand should call Dispose itself or leave
            // the iterator to the finalizer.
            return new Enumerator(this);
        }

        // Satisfy old non-generic version as well
        IEnumerator IEnumerable.GetEnumerator()
        {
            return new Enumerator(this);
        }

        #endregion
    }
}
