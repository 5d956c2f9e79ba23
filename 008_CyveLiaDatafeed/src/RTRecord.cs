using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

namespace CyveLia.Datafeed {

public class RTRecord : IDisposable, IEnumerable<RTFidField> {
	#region Private member declarations

	private bool disposed;
	internal bool disposable;
	internal IntPtr mImpl;
	#endregion

	#region Lifetime hooks

	[DllImport ("fdsrtc_vc143_win32")]
	private static extern IntPtr RT_Record_new ();

	[DllImport ("fdsrtc_vc143_win32")]
	private static extern IntPtr RT_Record_new_from_msg (IntPtr msg);

	[DllImport ("fdsrtc_vc143_win32")]
	private static extern IntPtr RT_Record_new_copy (IntPtr other);

	[DllImport ("fdsrtc_vc143_win32")]
	private static extern void RT_Record_delete (IntPtr r);

	#endregion

	#region Public constructors

	/// <summary>
	/// New, empty record.
	/// </summary>
	public RTRecord () {
		mImpl = RT_Record_new ();
		if (mImpl == IntPtr.Zero) {
			throw new DatafeedException (ErrorCode.Unknown, "RTRecord()",
				"Failed to create new noarg RTRecord");
		}
		disposed = false;
		disposable = true;
	}

	/// <summary>
	/// Constructs a record from a message.
	/// </summary>
	/// <param name="message">The message to extract a record from</param>
	public RTRecord (RTMessage message) {
		// A null, disposed or handle-less message gives an empty record instead of an exception,
		// so a failure can only come from native allocation.
		if (message == null || message.disposed || message.mImpl == IntPtr.Zero) {
			mImpl = RT_Record_new ();
		} else {
			mImpl = RT_Record_new_from_msg (message.mImpl);
		}
		if (mImpl == IntPtr.Zero) {
			throw new DatafeedException (ErrorCode.Unknown, "RTRecord(RTMessage)",
				String.Format ("Failed to create new RTRecord from message, message: {0}",
					message));
		}
		disposed = false;
		disposable = true;
	}

	/// <summary>
	/// Copy constructor.
	/// </summary>
	/// <param name="record">Record to copy</param>
	public RTRecord (RTRecord record) {
		// A null, disposed or handle-less source gives an empty record, so copying never reads
		// through a released handle.
		if (record == null || record.disposed || record.mImpl == IntPtr.Zero) {
			mImpl = RT_Record_new ();
		} else {
			mImpl = RT_Record_new_copy (record.mImpl);
		}
		if (mImpl == IntPtr.Zero) {
			throw new DatafeedException (ErrorCode.Unknown, "RTRecord copy",
				String.Format ("Failed to create new RTRecord copy, record: {0}",
					record));
		}
		disposed = false;
		disposable = true;
	}

	/// <summary>
	/// Constructor over known implementation pointer. For internal use only.
	/// </summary>
	/// <param name="impl">Implementation handle</param>
	internal RTRecord (IntPtr impl) {
		mImpl = impl;
		disposed = false;
		// A record built over a handle it does not own is marked not disposable, so neither
		// Dispose nor the finalizer ever deletes that native record; whoever owns the handle frees
		// it.
		disposable = false;
	}

	#endregion

	#region IDisposable methods

	public void Dispose () {
		// Disposing a record that does not own its handle is a silent no-op, and it stays usable
		// afterwards because disposed is never set.
		if (!disposable) {
			/* We don't allow Dispose to be called on a fixed RTRecord */
			return;
		}
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// The native record is deleted at most once; after that, every member that checks disposed
	/// throws ObjectDisposedException.
	/// </summary>
	protected void Dispose (bool disposing) {
		if (!disposed) {
			if (mImpl != IntPtr.Zero) {
				RT_Record_delete (mImpl);
			}
			disposed = true;
		}
	}

	~RTRecord () {
		// The finalizer frees only records this wrapper allocated and has not yet released.
		if (disposable && !disposed) {
			Dispose(false);
		}
	}

	#endregion

	#region ToString method

	[DllImport ("fdsrtc_vc143_win32")]
	private static extern void RT_Record_to_string (
		IntPtr    r,
		out IntPtr str,
		out Int32   val_len
		);

	public override string ToString () {
		if (disposed) {
			throw new ObjectDisposedException ("RTRecord");
		}
		IntPtr str;
		int val_len;
		RT_Record_to_string (mImpl, out str, out val_len);
		string result = "";
		// The text is copied only when the native side returns both a buffer and a positive
		// length; a zero length or null buffer gives an empty string.
		if ((str != IntPtr.Zero) && (val_len > 0)) {
			result = Marshal.PtrToStringAnsi (str, val_len);
		}
		// The native string is released through the message's deleter whether or not it was
		// copied, so the managed result never points into native memory.
		RTMessage.RT_Message_delete_string (str);
		return result;
	}

	#endregion

	#region Setter methods

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_set (
		IntPtr     r,
		Int32      fid,
		IntPtr     value,
		Int32      value_len,
		out ErrorCode err
		);

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_set_field (
		IntPtr     r,
		Int32      fid,
		IntPtr     fld,
		out ErrorCode err
		);

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_set_fidfield (
		IntPtr      r,
		IntPtr      fld,
		out ErrorCode  err
		);

	/// <summary>
	/// Sets one of the data field value in a record using a field name.
	/// </summary>
	/// <param name="id">The Field name</param>
	/// <param name="value">The value to be set in the field</param>
	/// <returns>
	/// The error code reported by the underlying setting function.
	/// </returns>
	public ErrorCode Set (RTFieldId id, string value) {
		return Set ((int)id, value);
	}

	/// <summary>
	/// Sets one of the data field value in a record via its ID.
	/// </summary>
	/// <param name="fid">Integer Field Id (not offset)</param>
	/// <param name="value">The value to be set in the field</param>
	/// <returns>
	/// The error code reported by the underlying setting function.
	/// </returns>
	public ErrorCode Set (int fid, string value) {
		if (disposed) {
			throw new ObjectDisposedException ("RTRecord");
		}
		// A null value is stored as an empty string, so Set never passes a null pointer to the
		// native call.
		string valueNN = (value == null) ? "" : value;
		IntPtr valueUnmanaged = Marshal.StringToHGlobalAnsi (valueNN);
		ErrorCode err;
		try {
			/* We call it value_len, but the value string may well contain nulls,
			 * which we want preserved, so count value's length here explicitly.
			 */
			if (!RT_Record_set (mImpl, fid, valueUnmanaged, valueNN.Length, out err)) {
				throw new DatafeedException (ErrorCode.Unknown, "Set",
					String.Format("The wrapper encountered an error, fid: {0} value: {1}",
						fid, value));
			}
		} finally {
			// The unmanaged copy is freed whether the native call succeeds, fails or throws, and
			// the native call has returned by this point, so the buffer is not used afterwards.
			Marshal.FreeHGlobal (valueUnmanaged);
		}
		// A true return only means the wrapper call ran; the field-level outcome, such as an
		// unknown fid, is returned in err for the caller to check instead of being thrown.
		return err;
	}

	/// <summary>
	/// Sets one of the data field value in a record using the value wrapped by <c>RTFidField</c>.
	/// </summary>
	/// <param name="fld">Field object wrapping the new value.</param>
	/// <returns><c>ErrorCode.Inval</c> if parameter <c>fld</c> is null, disposed, or its <c>mImpl</c> member is <c>IntPtr.Zero</c>. Otherwise, the error code of the underlying setting function.</returns>
	public ErrorCode Set (RTFidField fld) {
		if (disposed) {
			throw new ObjectDisposedException ("RTRecord");
		}
		// An unusable field gives ErrorCode.Inval as a return value instead of an exception,
		// matching how field-level errors are reported.
		if ((fld == null) || fld.disposed || fld.mImpl == IntPtr.Zero) {
			return ErrorCode.Inval;
		}
		ErrorCode err;
		if (!RT_Record_set_fidfield (mImpl, fld.mImpl, out err)) {
			throw new DatafeedException (ErrorCode.Unknown, "Set",
				$"The wrapper encountered an error, fld: {fld}");
		}
		return err;
	}

	#endregion

	#region Getter methods

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_get_key (
		IntPtr     r,
		IntPtr     key_out
		);

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_get_key_str (
		IntPtr	r,
		out Int32 key_len,
		out IntPtr key
	);

	/// <summary>
	/// Gets the record key.
	/// </summary>
	public string GetKey () {
		if (disposed) {
			throw new ObjectDisposedException ("RTRecord");
		}
		// The key is written into a temporary field wrapper, read out as a managed string, and the
		// wrapper is disposed in finally even if the native call fails.
		RTField fld = new RTField ();
		string result;
		try {
			if (!RT_Record_get_key (mImpl, fld.mImpl)) {
				throw new DatafeedException (ErrorCode.Unknown, "GetKey",
					"The wrapper encountered an error");
			}
			result = fld.str;
		} finally {
			fld.Dispose ();
		}
		return result;
	}

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_get (
		IntPtr     r,
		Int32      fid,
		out IntPtr value,
		out Int32  value_len
		);

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_get_by_idx (
		IntPtr      r,
		Int32       idx,
		out Int32   fid_out,
		out IntPtr  value_out,
		out Int32   val_len_out
		);

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_get_field (
		IntPtr      r,
		Int32       fid,
		IntPtr      fld_out
		);

	/// <summary>
	/// Wrapper for underlying record get functions to access one of the data fields stored in the record using a field name.
	/// </summary>
	/// <param name="id">The Field name</param>
	/// <returns>
	/// <c>String.Empty</c> if the field has no value, otherwise the value contained in the field.
	/// </returns>
	public string Get (RTFieldId id) {
		return Get ((int)id);
	}

	/// <summary>
	/// Wrapper for underlying record get functions to access one of the data fields stored in the record using its integer Field Id (not Offset).
	/// </summary>
	/// <param name="fid">Integer Field Id (not offset)</param>
	/// <returns>
	/// <c>String.Empty</c> if the field has no value, otherwise the value contained in the field.
	/// </returns>
	public string Get (int fid) {
		if (disposed) {
			throw new ObjectDisposedException ("RTRecord");
		}
		IntPtr value;
		Int32 value_len;
		if (!RT_Record_get (mImpl, fid, out value, out value_len)) {
			throw new DatafeedException (ErrorCode.Unknown, "Get",
				String.Format ("The wrapper encountered an error, fid: {0}", fid));
		}
		// A missing field and an empty field both return an empty string; use Exists to tell them
		// apart.
		if (value_len <= 0 || value == IntPtr.Zero) {
			return "";
		}
		// The length is passed explicitly, so the value may contain embedded nulls and need not be
		// null-terminated.
		return Marshal.PtrToStringAnsi (value, value_len);
	}

	/// <summary>
	/// Wrapper for underlying record get functions to access one of the data fields stored in the record using its zero-based index order in the Record.
	/// </summary>
	/// <param name="idx">Zero-based field index in the Record.</param>
	/// <returns><c>String.Empty</c> if the field has no value, otherwise the value contained in the field.</returns>
	public string GetByIdx (Int32 idx) {
		if (disposed) {
			throw new ObjectDisposedException ("RTRecord");
		}
		IntPtr value;
		Int32 value_len, fid;
		// The field id that the native call also returns is not used; only the value at that index
		// comes back.
		if (!RT_Record_get_by_idx (mImpl, idx, out fid, out value, out value_len)) {
			throw new DatafeedException (ErrorCode.Unknown, "GetByIdx",
				String.Format ("The wrapper encountered an error, idx: {0}", idx));
		}
		if (value_len <= 0 || value == IntPtr.Zero) {
			return "";
		}
		return Marshal.PtrToStringAnsi (value, value_len);
	}

	/// <summary>
	/// Wrapper for underlying get field method returns the field <c>data</c> object.
	/// </summary>
	/// <param name="id">The Field name</param>
	/// <returns>A new <c>RTFidField</c> object containing the requested value.</returns>
	public RTFidField GetField (RTFieldId id) {
		return GetField ((int)id);
	}

	/// <summary>
	/// Wrapper for underlying get field method returns the field <c>data</c> object.
	/// </summary>
	/// <param name="fid">Integer Field Id (not offset)</param>
	/// <returns>A new <c>RTFidField</c> object containing the requested value.</returns>
	public RTFidField GetField (int fid) {
		if (disposed) {
			throw new ObjectDisposedException ("RTRecord");
		}
		// If the native call fails, the temporary field is disposed before throwing; on success
		// its ownership passes to the returned RTFidField.
		RTField fld = new RTField ();
		if (!RT_Record_get_field (mImpl, fid, fld.mImpl)) {
			fld.Dispose ();
			throw new DatafeedException (ErrorCode.Unknown, "GetField",
				String.Format ("The wrapper encountered an error, fid: {0}", fid));
		}
		return new RTFidField (fid, fld);
	}

	#endregion

	#region Inspection methods

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_count (
		IntPtr     r,
		out Int32  count
		);

	/// <summary>
	/// Returns the number of elements contained in this <c>RTRecord</c>.
	/// </summary>
	public int Count {
		get {
			if (disposed) {
				throw new ObjectDisposedException ("RTRecord");
			}
			Int32 result;
			if (!RT_Record_count (mImpl, out result)) {
				throw new DatafeedException (ErrorCode.Unknown, "Count",
					"The wrapper encountered an error");
			}
			return result;
		}
	}

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_exists (
		IntPtr     r,
		Int32      fid,
		out bool   exists
		);

	/// <summary>
	/// Returns <c>true</c> if a value exists for a field id, otherwise <c>false</c>.
	/// </summary>
	public bool Exists (RTFieldId id) {
		return Exists ((int)id);
	}

	/// <summary>
	/// Returns <c>true</c> if a value exists for a field id, otherwise <c>false</c>.
	/// </summary>
	public bool Exists (int fid) {
		if (disposed) {
			throw new ObjectDisposedException ("RTRecord");
		}
		bool result;
		if (!RT_Record_exists (mImpl, fid, out result)) {
			throw new DatafeedException (ErrorCode.Unknown, "Exists",
				String.Format ("The wrapper encountered an error, fid: {0}", fid));
		}
		return result;
	}

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_empty (
		IntPtr     r,
		out bool   empty
		);

	/// <summary>
	/// Returns <c>true</c> if the underlying record is empty, otherwise <c>false</c>.
	/// </summary>
	public bool Empty {
		get {
			if (disposed) {
				throw new ObjectDisposedException ("RTRecord");
			}
			bool result;
			if (!RT_Record_empty (mImpl, out result)) {
				throw new DatafeedException (ErrorCode.Unknown, "Empty",
					"The wrapper encountered an error");
			}
			return result;
		}
	}

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_is_stale (
		IntPtr     r,
		out bool   stale
		);

	/// <summary>
	/// Returns <c>true</c> if the underlying record is stale, otherwise <c>false</c>.
	/// </summary>
	public bool IsStale {
		get {
			if (disposed) {
				throw new ObjectDisposedException ("RTRecord");
			}
			bool result;
			if (!RT_Record_is_stale (mImpl, out result)) {
				throw new DatafeedException (ErrorCode.Unknown, "IsStale",
					"The wrapper encountered an error");
			}
			return result;
		}
	}

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_is_permissioned (
		IntPtr     r,
		out bool   permissioned
		);

	/// <summary>
	/// Returns <c>true</c> if the underlying record is permissioned, otherwise <c>false</c>.
	/// </summary>
	public bool IsPermissioned {
		get {
			if (disposed) {
				throw new ObjectDisposedException ("RTRecord");
			}
			bool result;
			if (!RT_Record_is_permissioned (mImpl, out result)) {
				throw new DatafeedException (ErrorCode.Unknown, "IsPermissioned",
					"The wrapper encountered an error");
			}
			return result;
		}
	}

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_get_permissions (
		IntPtr      r,
		out IntPtr  value,
		out Int32   value_len
		);

	/// <summary>
	/// Returns the record permissioning string.
	/// </summary>
	public string Permissions {
		get {
			if (disposed) {
				throw new ObjectDisposedException ("RTRecord");
			}
			IntPtr value;
			Int32 value_len;
			if (!RT_Record_get_permissions (mImpl, out value, out value_len)) {
				throw new DatafeedException (ErrorCode.Unknown, "GetPermissions",
					"The wrapper encountered an error");
			}
			// Unlike Get, a null buffer or negative length gives null rather than an empty string,
			// while a zero length with a buffer gives an empty string.
			if (value == IntPtr.Zero || value_len < 0) {
				return null;
			}
			return Marshal.PtrToStringAnsi (value, value_len);
		}
	}

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_get_stale_reason (
		IntPtr      r,
		out IntPtr  value,
		out Int32   value_len
		);

	/// <summary>
	/// Returns the record stale reason string.
	/// </summary>
	public string StaleReason {
		get {
			if (disposed) {
				throw new ObjectDisposedException ("RTRecord");
			}
			IntPtr value;
			Int32 value_len;
			if (!RT_Record_get_stale_reason (mImpl, out value, out value_len)) {
				throw new DatafeedException (ErrorCode.Unknown, "GetStaleReason",
					"The wrapper encountered an error");
			}
			// Same rule as Permissions: null for no buffer or negative length, and an empty string
			// for zero length.
			if (value == IntPtr.Zero || value_len < 0) {
				return null;
			}
			return Marshal.PtrToStringAnsi (value, value_len);
		}
	}

	#endregion

	#region Iterator methods

	[DllImport ("fdsrtc_vc143_win32")]
	private static extern IntPtr RT_Record_field_iterator_new ();

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_begin (IntPtr r, IntPtr it);

	[DllImport ("fdsrtc_vc143_win32")]
	private static extern void RT_Record_field_iterator_delete (IntPtr it);

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_field_iterator_next (IntPtr it);

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_field_iterator_get_field (IntPtr it, IntPtr fld_out);

	[DllImport ("fdsrtc_vc143_win32")]
	[return: MarshalAs (UnmanagedType.I1)]
	private static extern bool RT_Record_field_iterator_is_end (IntPtr it, IntPtr rec, out bool is_end);

	public IEnumerator<RTFidField> GetEnumerator () {
		return new RTRecord.Enumerator (this);
	}

	IEnumerator IEnumerable.GetEnumerator () {
		return new RTRecord.Enumerator (this);
	}

	public class Enumerator : IEnumerator<RTFidField> {
		/* Enumerator implementation details:
		 *
		 * The underlying iterator is wrapped up as a pointer to some unmanaged memory,
		 * which means we need to manage its lifetime ourselves.
		 * We do this with the 'disposed' member.
		 */
		private IntPtr it;
		private RTRecord rec;
		private bool beforeFirstElement;
		private bool disposed;
		private bool pastEnd;
		private RTFidField current;

		public Enumerator (RTRecord rec) {
			if (rec.disposed) {
				throw new ObjectDisposedException ("RTRecord");
			}
			it = RT_Record_field_iterator_new ();
			// The native iterator is created first and then positioned at the first field; Current
			// is valid only after the first MoveNext.
			if (!RT_Record_begin (rec.mImpl, it)) {
				throw new DatafeedException (ErrorCode.Unknown, "Enumerator()",
					"The wrapper encountered an error");
			}
			this.rec = rec;
			beforeFirstElement = true;
			disposed = false;
			pastEnd = false;
		}

		public void Dispose () {
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Both the field wrapper and the native iterator belong to the enumerator and are released
		/// here once; the flag keeps a later call or the finalizer from releasing them again.
		/// </summary>
		private void Dispose (bool disposing) {
			if (!disposed) {
				if (current != null) {
					current.Dispose ();
				}
				if (it != IntPtr.Zero) {
					RT_Record_field_iterator_delete (it);
					it = IntPtr.Zero;
				}
				disposed = true;
			}
		}

		~Enumerator () {
			if (!disposed) {
				Dispose (false);
			}
		}

		public RTFidField Current {
			get {
				if (disposed) {
					throw new ObjectDisposedException ("RTRecord.Enumerator");
				}
				if (beforeFirstElement) {
					throw new InvalidOperationException ("Enumerator positioned before first element - use MoveNext() first");
				}
				if (pastEnd) {
					throw new InvalidOperationException ("Enumerator positioned past last element - use Reset()");
				}
				// The native iterator writes the field it points at into the wrapper created by
				// MoveNext, so each read of Current refills that same object rather than making a
				// new one.
				if (!RT_Record_field_iterator_get_field(it, current.mImpl)) {
					throw new DatafeedException (ErrorCode.Unknown, "Current.get",
						"The wrapper encountered an error");
				}
				return current;
			}
		}

		object IEnumerator.Current {
			get {
				return this.Current;
			}
		}

		public bool MoveNext () {
			if (disposed) {
				throw new ObjectDisposedException ("RTRecord.Enumerator");
			}
			// The first call leaves the before-first state, checks for an empty record and allocates
			// the field wrapper; the native iterator is already positioned by RT_Record_begin, so
			// advancing here would skip the first field.
			if (beforeFirstElement) {
				beforeFirstElement = false;
				bool first_end;
				if (!RT_Record_field_iterator_is_end (it, rec.mImpl, out first_end)) {
					throw new DatafeedException (ErrorCode.Unknown, "MoveNext",
						"The wrapper encountered an error");
				}
				if (first_end) {
					pastEnd = true;
					return false;
				}
				current = new RTFidField ();
				return true;
			}
			if (pastEnd) {
				return false;
			}
			if (!RT_Record_field_iterator_next (it)) {
				throw new DatafeedException (ErrorCode.Unknown, "MoveNext",
					"The wrapper encountered an error");
			}
			bool is_end;
			// The end test needs the record handle as well as the iterator, so the enumerator
			// keeps a reference to the record it walks.
			if (!RT_Record_field_iterator_is_end (it, rec.mImpl, out is_end)) {
				throw new DatafeedException (ErrorCode.Unknown, "MoveNext",
					"The wrapper encountered an error");
			}
			// The previous field wrapper is released before the end check, so a value taken from
			// Current must not be used after the next MoveNext.
			if (current != null) {
				current.Dispose ();
			}
			// Once past the end the enumerator stays there, and later MoveNext calls return false
			// without calling into the native library, until Reset.
			if (is_end) {
				pastEnd = true;
				return false;
			}
			current = new RTFidField ();
			return true;
		}

		/// <summary>
		/// Resetting releases the current field and the native iterator, then builds a fresh
		/// iterator at the front, because the native iterator is never rewound in place.
		/// </summary>
		public void Reset () {
			if (current != null) {
				current.Dispose ();
			}
			if (it != IntPtr.Zero) {
				RT_Record_field_iterator_delete (it);
				it = IntPtr.Zero;
			}
			if (rec.disposed) {
				throw new ObjectDisposedException ("RTRecord");
			}
			/* Reset the iterator by making a new one and positioning at the front */
			it = RT_Record_field_iterator_new ();
			if (!RT_Record_begin (rec.mImpl, it)) {
				throw new DatafeedException (ErrorCode.Unknown, "Reset",
					"The wrapper encountered an error");
			}
			// The state matches a newly built enumerator, so the next MoveNext again only leaves
			// the before-first state.
			beforeFirstElement = true;
			if (disposed) {
				GC.ReRegisterForFinalize (this);
			}
			disposed = false;
			pastEnd = false;
		}
	}

	#endregion
}

} // CyveLia.Datafeed namespace
