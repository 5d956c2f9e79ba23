/*
 * Wraps a native datafeed record handle so managed code can build, copy, query and iterate a
 * record of field-id and value pairs. Each public member checks the disposed flag and calls one
 * exported function through P/Invoke. A false return from that function is raised as a
 * DatafeedException, and native strings are copied into managed strings with ANSI conversion.
 * Records created by the public constructors own their handle and free it in Dispose or the
 * finalizer, while records built from a raw handle borrow it and never free it. The nested
 * Enumerator walks the fields with a separate native iterator, which is released by disposing the
 * enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary>Records contain a set of FieldValue pairs.
    /// </summary>
    public class RTRecord : IDisposable, IEnumerable<RTFidField>
    {

        ///////////////////////////////////////////////////////////
        // The pimpl
        private bool disposed;
        /// <summary>
        /// True only for records made by the public constructors; the IntPtr constructor leaves it
        /// false so that Dispose and the finalizer leave a borrowed handle alone.
        /// </summary>
        internal bool disposable;
        /// <summary>
        /// Native record handle passed to each exported call; it is internal so sibling wrappers,
        /// such as the copy constructor here, can read another record's handle. It is not zeroed
        /// after deletion, so the disposed flag is what stops use after free.
        /// </summary>
        internal IntPtr mImpl;


        ///////////////////////////////////////////////////////////
        // The DLLImport statements
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_new")]
        private static extern IntPtr RT_Record_new();

        /// <summary>
        /// Parses a record out of a message's native handle; the returned handle belongs to this
        /// wrapper and is later freed by RT_Record_delete in Dispose.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_new_from_msg")]
        private static extern IntPtr RT_Record_new_from_msg(IntPtr msg);

        /// <summary>
        /// Returns a separate handle built from another record's handle, which this wrapper frees
        /// independently of the source record.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_new_copy")]
        private static extern IntPtr RT_Record_new_copy(IntPtr other);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_delete")]
        private static extern void RT_Record_delete(IntPtr r);

        /// <summary>
        /// Fills a caller-allocated field object with the key instead of returning a string; GetKey
        /// supplies that field and disposes it afterwards.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_get_key")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get_key(IntPtr r, IntPtr key_out);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_get_key_str")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get_key_str(IntPtr r, out int key_len, out IntPtr key);

        /// <summary>
        /// Boolean results are marshaled as one byte; false means the wrapper call itself failed,
        /// which callers raise as DatafeedException, while the out ErrorCode carries the record's
        /// own status and is handed back to the caller.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_set")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_set(IntPtr r, int fid, IntPtr value, int value_len, out ErrorCode err);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_set_field")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_set_field(IntPtr r, int fid, IntPtr fld, out ErrorCode err);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_set_fidfield")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_set_fidfield(IntPtr r, IntPtr fld, out ErrorCode err);

        /// <summary>
        /// Hands back a pointer and a byte length instead of a string; Get copies the bytes at once
        /// with PtrToStringAnsi and does not free the pointer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_get")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get(IntPtr r, int fid, out IntPtr value, out int value_len);

        /// <summary>
        /// Also reports the field id found at that index, which GetByIdx discards.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_get_by_idx")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get_by_idx(IntPtr r, int idx, out int fid_out, out IntPtr value_out, out int val_len_out);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_get_field")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get_field(IntPtr r, int fid, IntPtr fld_out);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_count")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_count(IntPtr r, out int count);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_exists")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_exists(IntPtr r, int fid, out bool exists);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_empty")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_empty(IntPtr r, out bool empty);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_is_stale")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_is_stale(IntPtr r, out bool stale);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_is_permissioned")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_is_permissioned(IntPtr r, out bool permissioned);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_get_permissions")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get_permissions(IntPtr r, out IntPtr value, out int value_len);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_get_stale_reason")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_get_stale_reason(IntPtr r, out IntPtr value, out int value_len);

        /// <summary>
        /// This import returns no success flag; ToString releases the buffer it returns through the
        /// message wrapper's string delete function.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_to_string")]
        private static extern void RT_Record_to_string(IntPtr r, out IntPtr str, out int val_len);

        // iterator
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_field_iterator_new")]
        private static extern IntPtr RT_Record_field_iterator_new();

        /// <summary>
        /// Positions a fresh iterator on the record's first field, which is why MoveNext does not
        /// advance on its first call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_begin")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_begin(IntPtr r, IntPtr it);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_field_iterator_delete")]
        private static extern void RT_Record_field_iterator_delete(IntPtr it);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_field_iterator_next")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_field_iterator_next(IntPtr it);

        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_field_iterator_get_field")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_field_iterator_get_field(IntPtr it, IntPtr fld_out);

        /// <summary>
        /// Takes the record handle as well as the iterator, so the enumerator keeps a reference to
        /// its record for every end test.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win64", EntryPoint = "RT_Record_field_iterator_is_end")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Record_field_iterator_is_end(IntPtr it, IntPtr rec, out bool is_end);


        ///////////////////////////////////////////////////////////
        // Constructors

        /// <summary>
        /// Constructs an empty record without a schema.
        /// </summary>
        public RTRecord()
        {
            mImpl = RT_Record_new();
            // A zero handle means native creation failed; nothing has been allocated yet, so the
            // constructor can throw straight away.
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRecord()", "Failed to create new noarg RTRecord");
            }
            disposed = false;
            // Records made by this constructor and the other two public ones own their handle and
            // free it on Dispose.
            disposable = true;
        }

        /// <summary>
        /// Constructs a record parse from the given batch message.
        /// </summary>
        public RTRecord(RTMessage message)
        {
            // A null, disposed or handle-less message does not throw; it yields an empty record,
            // just like the parameterless constructor.
            if (message == null || message.disposed || message.mImpl == IntPtr.Zero)
            {
                mImpl = RT_Record_new();
            }
            else
            {
                mImpl = RT_Record_new_from_msg(message.mImpl);
            }
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRecord(RTMessage)", string.Format("Failed to create new RTRecord from message, message: {0}", message));
            }
            disposed = false;
            disposable = true;
        }

        /// <summary>
        /// Makes a copy of the given record.
        /// </summary>
        public RTRecord(RTRecord record)
        {
            // A null, disposed or handle-less source gives an empty record rather than an
            // exception, mirroring the message constructor.
            if (record == null || record.disposed || record.mImpl == IntPtr.Zero)
            {
                mImpl = RT_Record_new();
            }
            else
            {
                mImpl = RT_Record_new_copy(record.mImpl);
            }
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTRecord copy", string.Format("Failed to create new RTRecord copy, record: {0}", record));
            }
            disposed = false;
            disposable = true;
        }

        /// <summary>
        /// Wraps a handle owned elsewhere; because disposable is false this wrapper never deletes
        /// it, so the owner must keep the handle alive while this object is in use.
        /// </summary>
        internal RTRecord(IntPtr impl)
        {
            this.mImpl = impl;
            disposed = false;
            disposable = false;
        }


        ///////////////////////////////////////////////////////////
        // Destructors

        /// <summary>
        ///  Frees the underlying C++ object.
        /// </summary>
        public void Dispose()
        {
            // Borrowed records return here without marking themselves disposed, so their accessors
            // keep working after Dispose and the finalizer stays registered.
            if (!disposable)
            {
                return;
            }

            Dispose(true);
            // The handle is already freed, so the finalizer would have nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///  Frees the underlying C++ object.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            // The disposed flag turns a second call into a no-op and prevents a double delete;
            // both the Dispose and finalizer paths do the same work, because the native handle is
            // the only resource.
            if (!disposed)
            {
                // Dispose the wrapped object and unmanaged pointer.  Currently this can't fail.

                if (mImpl != IntPtr.Zero)
                {
                    RT_Record_delete(mImpl);
                }

                disposed = true;
            }
        }

        /// <summary>
        ///  Frees the underlying C++ object.
        /// </summary>
        ~RTRecord()
        {
            // disposable is tested here because borrowed records also reach the finalizer; Dispose
            // returns before suppressing it for them.
            if (disposable && !disposed)
            {
                Dispose(false);
            }
        }


        ///////////////////////////////////////////////////////////
        // toString

        /// <summary>
        /// Returns a convenient debug/error string.
        /// 
        /// <returns>A string representation of this record.</returns>
        /// </summary>
        public override string ToString()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTRecord");
            }
            // The native side allocates the text, which is copied using the reported length rather
            // than read up to a terminator.
            RT_Record_to_string(mImpl, out IntPtr retVal, out int retVal_size);
            string stringVal = "";
            if (retVal != IntPtr.Zero && retVal_size > 0)
            {
                stringVal = Marshal.PtrToStringAnsi(retVal, retVal_size);
            }
            // The native buffer is released after the copy, whether or not anything was copied.
            RTMessage.RT_Message_delete_string(retVal);
            return stringVal;
        }


        ///////////////////////////////////////////////////////////
        // mutators

        /// <summary>
        /// Sets the value for the given field id.
        /// </summary>
        public ErrorCode Set(RTFieldId id, string value)
        {
            // The enum value is cast to its integer field id, so both overloads share one
            // implementation.
            return Set((int)id, value);
        }

        /// <summary>
        /// Sets the value for the given field id.
        /// </summary>
        public ErrorCode Set(int fid, string value)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTRecord");
            }
            // A null value is sent as an empty string rather than rejected, but the original value
            // (possibly null) is what appears in the error message.
            var valueStr = value ?? "";
            // The ANSI copy lives in unmanaged memory, so it is freed in finally even when the
            // wrapper call fails and an exception is thrown.
            var valuePtr = Marshal.StringToHGlobalAnsi(valueStr);
            ErrorCode retVal;
            try 
            {
                // False means the wrapper failed and throws; otherwise retVal holds the record's
                // own status, which is returned rather than thrown, so callers must check it
                // themselves.
                if (!RT_Record_set(mImpl, fid, valuePtr, valueStr.Length, out retVal))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Set", string.Format("The wrapper encountered an error, fid: {0} value: {1}", fid, value));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(valuePtr);
            }
            return retVal;
        }

        /// <summary>
        /// Sets the value for the given field.
        /// </summary>
        public ErrorCode Set(RTFidField fld)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTRecord");
            }
            // An unusable field is reported as Inval instead of throwing, unlike a disposed
            // record, which throws.
            if (fld == null || fld.disposed || fld.mImpl == IntPtr.Zero)
            {
                return ErrorCode.Inval;
            }
            ErrorCode retVal;
            // The field carries its own id, so no fid is passed separately, unlike RT_Record_set.
            if (!RT_Record_set_fidfield(mImpl, fld.mImpl, out retVal))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Set", string.Format("The wrapper encountered an error, fld: {0}", fld));
            }
            return retVal;
        }


        ///////////////////////////////////////////////////////////
        // accessors

        /// <summary>
        /// Returns the key.
        /// 
        ///  The key is the value for the KeyField.
        /// </summary>
        public string GetKey()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTRecord"); 
            }
            // A temporary field receives the key, and its str value is read before the finally
            // block disposes the field.
            RTField ret = new RTField();
            try
            {
                if (!RT_Record_get_key(mImpl, ret.mImpl))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "GetKey", "The wrapper encountered an error"); 
                }
                return ret.str;
            }
            finally
            {
                ret.Dispose();
            }
        }

        /// <summary>
        /// Returns the value for the given field id.
        /// </summary>
        public string Get(RTFieldId id)
        {
            return Get((int)id); 
        }

        /// <summary>
        /// Returns the value for the given field id.
        /// </summary>
        public string Get(int fid)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTRecord"); 
            }
            // The value pointer is only read, not freed here, and is copied immediately.
            if (!RT_Record_get(mImpl, fid, out IntPtr val, out int valueLen))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Get", string.Format("The wrapper encountered an error, fid: {0}", fid)); 
            }
            // A zero pointer or a non-positive length both come back as an empty string, so a
            // stored empty value cannot be told apart from these cases here; Exists can make that
            // distinction.
            if (valueLen <= 0 || val == IntPtr.Zero)
            {
                return "";
            }
            return Marshal.PtrToStringAnsi(val, valueLen);
        }

        /// <summary>
        /// Returns the value for the given index.
        /// </summary>
        public string GetByIdx(int idx)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTRecord"); 
            }
            // The field id at that index also comes back but is ignored; only the value text is
            // returned, with the same empty-string mapping as Get.
            if (!RT_Record_get_by_idx(mImpl, idx, out int retVal_fid_out, out IntPtr retVal_value_out, out int retVal_val_len_out))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetByIdx", string.Format("The wrapper encountered an error, idx: {0}", idx));
            }
            if (retVal_val_len_out <= 0 || retVal_value_out == IntPtr.Zero)
            {
                return "";
            }
            return Marshal.PtrToStringAnsi(retVal_value_out, retVal_val_len_out);
        }

        /// <summary>
        /// Returns the given field.
        /// </summary>
        public RTFidField GetField(RTFieldId id)
        {
            return GetField((int)id); 
        }

        /// <summary>
        /// Returns the given field.
        /// </summary>
        public RTFidField GetField(int fid)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTRecord"); 
            }
            // On success this field wrapper is handed, together with fid, to the returned
            // RTFidField; on failure it is disposed here so its native handle is released before
            // throwing.
            RTField fld = new RTField();
            if (!RT_Record_get_field(mImpl, fid, fld.mImpl))
            {
                fld.Dispose();
                throw new DatafeedException(ErrorCode.Unknown, "GetField", string.Format("The wrapper encountered an error, fid: {0}", fid)); 
            }
            return new RTFidField(fid, fld); 
        }
        
        /// <summary>
        /// The number of fields and values in the record.
        /// </summary>
        public int Count 
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRecord"); 
                }
                // The count comes from the native side on every read and is not cached, so it
                // reflects any Set calls made since.
                if (!RT_Record_count(mImpl, out int retVal))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Count", "The wrapper encountered an error"); 
                }
                return retVal;
            }
        }

        /// <summary>
        /// Returns true if the field exits in the record.
        /// </summary>
        public bool Exists(RTFieldId id)
        {
            return Exists((int)id);
        }

        /// <summary>
        /// Returns true if the field exits in the record.
        /// </summary>
        public bool Exists(int fid)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTRecord");
            }
            // Existence is reported separately from the call's success flag, so a missing field
            // returns false rather than throwing.
            if (!RT_Record_exists(mImpl, fid, out bool retVal))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Exists", string.Format("The wrapper encountered an error, fid: {0}", fid));
            }
            return retVal;
        }

        /// <summary>
        /// Returns true if the record is empty.
        /// </summary>
        public bool Empty
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRecord"); 
                }
                if (!RT_Record_empty(mImpl, out bool retVal))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Empty", "The wrapper encountered an error"); 
                }
                return retVal;
            }
        }

        /// <summary>
        /// Gets whether or not the record is stale.
        /// </summary>
        public bool IsStale
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRecord"); 
                }
                if (!RT_Record_is_stale(mImpl, out bool retVal))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsStale", "The wrapper encountered an error"); 
                }
                return retVal;
            }
        }

        /// <summary>
        /// Gets whether or not the record is permissioned.
        /// </summary>
        public bool IsPermissioned
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRecord"); 
                }
                if (!RT_Record_is_permissioned(mImpl, out bool retVal))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "IsPermissioned", "The wrapper encountered an error"); 
                }
                return retVal;
            }
        }


        /// <summary>
        /// Gets the data permission codes.
        /// </summary>
        public string Permissions
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRecord"); 
                }
                if (!RT_Record_get_permissions(mImpl, out IntPtr retVal, out int retVal_size))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "GetPermissions", "The wrapper encountered an error"); 
                }
                // Unlike Get, a zero pointer or negative size yields null rather than an empty
                // string, while a pointer with size 0 yields an empty string.
                if (retVal == IntPtr.Zero || retVal_size < 0)
                {
                    return null;
                }
                return Marshal.PtrToStringAnsi(retVal, retVal_size);
            }
        }

        /// <summary>
        /// Gets the stale reason if the record is stale or null if it is not.
        /// </summary>
        public string StaleReason
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRecord"); 
                }
                if (!RT_Record_get_stale_reason(mImpl, out IntPtr retVal, out int retVal_size))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "GetStaleReason", "The wrapper encountered an error"); 
                }
                // Uses the same mapping as Permissions: null when no text comes back, and
                // otherwise the copied bytes.
                if (retVal == IntPtr.Zero || retVal_size < 0)
                {
                    return null;
                }
                return Marshal.PtrToStringAnsi(retVal, retVal_size);
            }
        }


        ///////////////////////////////////////////////////////////
        // Iterator access

        public IEnumerator<RTFidField> GetEnumerator()
        {
            // Each call builds a new Enumerator with its own native iterator; foreach disposes it
            // when the loop ends.
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic form returns the same enumerator type, so both paths share one
            // iteration logic.
            return new Enumerator(this);
        }

        /// <summary>
        /// Walks a record's fields through a native iterator, starting before the first element and
        /// ending past the last element. Current hands out one RTFidField that is refilled from the
        /// iterator on each read and disposed on the next MoveNext, so callers must copy what they
        /// need before advancing.
        /// </summary>
        public class Enumerator : IEnumerator<RTFidField>
        {
            public Enumerator(RTRecord rec)
            {
                if (rec.disposed)
                {
                    throw new ObjectDisposedException("RTRecord"); 
                }
                it = RT_Record_field_iterator_new();
                if (!RT_Record_begin(rec.mImpl, it))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Enumerator()", "The wrapper encountered an error"); 
                }
                // The record is stored only after RT_Record_begin succeeds, because later end
                // tests pass its handle.
                this.rec = rec;
                beforeFirstElement = true;
                disposed = false;
                pastEnd = false;
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Releases the exposed field and deletes the iterator; zeroing the handle keeps Reset
            /// or a repeated call from deleting it twice.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (current != null)
                    {
                        current.Dispose();
                    }
                    if (it != IntPtr.Zero)
                    {
                        RT_Record_field_iterator_delete(it);
                        it = IntPtr.Zero;
                    }
                    disposed = true;
                }
            }

            /// <summary>
            /// Runs only if Dispose was never called, so that the native iterator is still
            /// released.
            /// </summary>
            ~Enumerator()
            {
                if (!disposed)
                {
                    Dispose(false);
                }
            }

            public RTFidField Current
            {
                get
                {
                    if (disposed)
                    {
                        throw new ObjectDisposedException("RTRecord.Enumerator"); 
                    }
                    if (beforeFirstElement)
                    {
                        throw new InvalidOperationException("Enumerator positioned before first element - use MoveNext() first"); 
                    }
                    if (pastEnd)
                    {
                        throw new InvalidOperationException("Enumerator positioned past last element - use Reset()"); 
                    }
                    // The same field object is refilled from the iterator's current position on
                    // every read, so Current returns one shared instance rather than a new field
                    // per read.
                    if (!RT_Record_field_iterator_get_field(it, current.mImpl))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "Current.get", "The wrapper encountered an error"); 
                    }
                    return current;
                }
            }

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTRecord.Enumerator"); 
                }
                // The first call leaves the before-first state and tests for an empty record.
                // RT_Record_begin has already placed the iterator on the first field, so the
                // iterator is not advanced here.
                if (beforeFirstElement)
                {
                    beforeFirstElement = false;
                    if (!RT_Record_field_iterator_is_end(it, rec.mImpl, out bool first_end))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error"); 
                    }
                    if (first_end)
                    {
                        pastEnd = true;
                        return false;
                    }
                    // A fresh, empty field wrapper becomes the target that Current fills.
                    current = new RTFidField();
                    return true;
                }
                // Once the end has been reached, MoveNext keeps returning false without touching
                // the iterator again, until Reset.
                if (pastEnd)
                {
                    return false;
                }
                // The iterator advances before the end test. With two fields, the first MoveNext
                // stays on field 1 and returns true, the second advances to field 2 and returns
                // true, and the third advances, sees the end and returns false.
                if (!RT_Record_field_iterator_next(it))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error"); 
                }
                if (!RT_Record_field_iterator_is_end(it, rec.mImpl, out bool is_end))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error"); 
                }
                // The previous field is disposed before the end decision, so it is released on the
                // final step as well, when no new wrapper replaces it.
                if (current != null)
                {
                    current.Dispose();
                }
                if (is_end)
                {
                    pastEnd = true;
                    return false;
                }
                current = new RTFidField();
                return true;
            }

            /// <summary>
            /// Rebuilds the enumeration from scratch: it releases the current field and the old
            /// iterator, then starts a new iterator on the first field. This also revives an
            /// enumerator that was already disposed.
            /// </summary>
            public void Reset()
            {
                if (current != null)
                {
                    current.Dispose();
                }
                if (it != IntPtr.Zero)
                {
                    RT_Record_field_iterator_delete(it);
                    it = IntPtr.Zero;
                }
                // Checked only after the old iterator is freed, so even when this throws, no old
                // iterator is left behind.
                if (rec.disposed)
                {
                    throw new ObjectDisposedException("RTRecord"); 
                }
                it = RT_Record_field_iterator_new();
                if (!RT_Record_begin(rec.mImpl, it))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Reset", "The wrapper encountered an error"); 
                }
                beforeFirstElement = true;
                if (disposed)
                {
                    // Dispose suppressed finalization; the revived enumerator owns a new native
                    // iterator again, so the finalizer is registered once more.
                    GC.ReRegisterForFinalize(this);
                }
                disposed = false;
                pastEnd = false;
            }

            // private
            private IntPtr it;
            /// <summary>
            /// Kept for the end tests, which need the record handle; the enumerator does not free
            /// the record.
            /// </summary>
            private RTRecord rec;
            private bool beforeFirstElement;
            private bool disposed;
            private bool pastEnd;
            /// <summary>
            /// The single field wrapper exposed through Current; it is replaced after each
            /// successful MoveNext and disposed on the next one.
            /// </summary>
            private RTFidField current;
        }

    }
}
