/*
 * Wraps a native record from the fdsrtc library as a disposable, enumerable managed object. The
 * public constructors create a native record (empty, built from a message, or copied) that this
 * object owns and deletes. The internal pointer constructor wraps a handle it does not own, so
 * Dispose and the finalizer leave it alone. Each accessor first checks for disposal, then calls a
 * native function that returns a success flag plus out values. A false flag becomes a
 * DatafeedException, and returned ANSI bytes are copied by their reported length. Enumeration
 * walks a native field iterator through the nested Enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed {

public class RTRecord: IDisposable, IEnumerable<RTFidField>
{
 [DllImport("fdsrtc_vc143_win64d")]
 private static extern IntPtr RT_Record_new();

 [DllImport("fdsrtc_vc143_win64d")]
 private static extern IntPtr RT_Record_new_from_msg(IntPtr msg);

 [DllImport("fdsrtc_vc143_win64d")]
 private static extern IntPtr RT_Record_new_copy(IntPtr other);

 [DllImport("fdsrtc_vc143_win64d")]
 private static extern void RT_Record_delete(IntPtr r);

 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_get_key(IntPtr r, IntPtr key_out);
 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_get_key_str(IntPtr r, out int key_len, out IntPtr key);

 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_set(IntPtr r, int fid, IntPtr value, int value_len, out ErrorCode err);

 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_set_field(IntPtr r, int fid, IntPtr fld, out ErrorCode err);

 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_set_fidfield(IntPtr r, IntPtr fld, out ErrorCode err);

 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_get(IntPtr r, int fid, out IntPtr value, out int value_len);
 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_get_by_idx(IntPtr r, int idx, out int fid_out, out IntPtr value_out, out int val_len_out);
 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_get_field(IntPtr r, int fid, IntPtr fld_out);

 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_count(IntPtr r, out int count);

 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_exists(IntPtr r, int fid, out bool exists);
 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_empty(IntPtr r, out bool empty);
 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_is_stale(IntPtr r, out bool stale);
 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_is_permissioned(IntPtr r, out bool permissioned);

 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_get_permissions(IntPtr r, out IntPtr value, out int value_len);
 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_get_stale_reason(IntPtr r, out IntPtr value, out int value_len);

 [DllImport("fdsrtc_vc143_win64d")]
 private static extern void RT_Record_to_string(IntPtr r, out IntPtr str, out int val_len);

 [DllImport("fdsrtc_vc143_win64d")]
 private static extern IntPtr RT_Record_field_iterator_new();
 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_begin(IntPtr r, IntPtr it);
 [DllImport("fdsrtc_vc143_win64d")]
 private static extern void RT_Record_field_iterator_delete(IntPtr it);
 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_field_iterator_next(IntPtr it);
 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_field_iterator_get_field(IntPtr it, IntPtr fld_out);
 [DllImport("fdsrtc_vc143_win64d")]
 [return: MarshalAs(UnmanagedType.I1)]
 private static extern bool RT_Record_field_iterator_is_end(IntPtr it, IntPtr rec, out bool is_end);


 /// <summary>
 /// Set to true once the native record has been deleted; every accessor checks it and throws
 /// ObjectDisposedException after that point.
 /// </summary>
 private bool disposed;
 /// <summary>
 /// False for records that wrap a borrowed handle, so neither Dispose nor the finalizer deletes
 /// that handle.
 /// </summary>
 internal bool disposable;
 /// <summary>
 /// Native record handle passed to every RT_Record_* call.
 /// </summary>
 internal IntPtr mImpl;

 public RTRecord() {
  mImpl = RT_Record_new();
  // A zero handle from the native allocator becomes an exception, so a constructed record never
  // holds IntPtr.Zero.
  if (mImpl == IntPtr.Zero) throw new DatafeedException(ErrorCode.Unknown, "RTRecord()", "Failed to create new noarg RTRecord");
  disposed = false;
  disposable = true;
 }

 public RTRecord(RTMessage message) {
  // A null or disposed message, or one with a zero handle, does not throw here; it silently
  // produces an empty record instead.
  if (message != null && !message.disposed && message.mImpl != IntPtr.Zero) mImpl = RT_Record_new_from_msg(message.mImpl);
  else mImpl = RT_Record_new();
  if (mImpl == IntPtr.Zero) throw new DatafeedException(ErrorCode.Unknown, "RTRecord(RTMessage)", String.Format("Failed to create new RTRecord from message, message: {0}", message));
  disposed = false;
  disposable = true;
 }

 public RTRecord(RTRecord record) {
  // Same fallback as the message constructor: an unusable source record yields a new empty record
  // rather than an error.
  if (record != null && !record.disposed && record.mImpl != IntPtr.Zero) mImpl = RT_Record_new_copy(record.mImpl);
  else mImpl = RT_Record_new();
  if (mImpl == IntPtr.Zero) throw new DatafeedException(ErrorCode.Unknown, "RTRecord copy", String.Format("Failed to create new RTRecord copy, record: {0}", record));
  disposed = false;
  disposable = true;
 }

 /// <summary>
 /// Borrowed handle: no zero check is made, and disposable is false, so Dispose returns at once and
 /// the record stays usable for as long as its owner keeps the handle alive.
 /// </summary>
 internal RTRecord(IntPtr impl) {
  mImpl = impl;
  disposed = false;
  disposable = false;
 }

 public void Dispose() {
  // Borrowed records exit before disposed is set, so calling Dispose on them neither frees nor
  // invalidates anything.
  if (!disposable) return;
  Dispose(true);
  GC.SuppressFinalize(this);
 }

 /// <summary>
 /// The disposing flag is ignored, because only the native handle needs freeing. Disposed is set
 /// even when the handle was zero, so a second call does nothing.
 /// </summary>
 protected void Dispose(bool disposing) {
  if (disposed == false) {
   if (mImpl != IntPtr.Zero) RT_Record_delete(mImpl);
   disposed = true;
  }
 }

 ~RTRecord() {
  if (disposable && !disposed) Dispose(false);
 }

 public override string ToString() {
  if (disposed == true) throw new ObjectDisposedException("RTRecord");
  IntPtr str;
  int val_len;
  // The native call hands back a buffer and its length. Up to val_len bytes are copied, and a zero
  // pointer or non-positive length yields "". The buffer is then passed to RTMessage's string
  // delete function on every path.
  RT_Record_to_string(mImpl, out str, out val_len);
  string rStr = "";
  if (str != IntPtr.Zero && val_len > 0) rStr = Marshal.PtrToStringAnsi(str, val_len);
  RTMessage.RT_Message_delete_string(str);
  return rStr;
 }

 public ErrorCode Set(RTFieldId id, string value) {
  return Set((int) id, value);
 }
 public ErrorCode Set(int fid, string value) {
  if (disposed == true) throw new ObjectDisposedException("RTRecord");
  // A null value is stored as an empty string rather than rejected.
  value = value ?? "";
  IntPtr bytes = Marshal.StringToHGlobalAnsi(value);
  ErrorCode err;
  try {
   // There are two error channels: a false return means the wrapper call itself failed and throws,
   // while err carries the native result code back to the caller.
   if (!RT_Record_set(mImpl, fid, bytes, value.Length, out err)) throw new DatafeedException(ErrorCode.Unknown, "Set", String.Format("The wrapper encountered an error, fid: {0} value: {1}", fid, value));
  }
  finally {
   // The unmanaged copy of the string is freed whether or not the native call threw.
   Marshal.FreeHGlobal(bytes);
  }
  return err;
 }
 public ErrorCode Set(RTFidField fld) {
  if (disposed == true) throw new ObjectDisposedException("RTRecord");
  // An unusable field is reported through the return code as Inval rather than by an exception,
  // unlike a native failure on the next line.
  if (fld == null || fld.disposed || fld.mImpl == IntPtr.Zero) return ErrorCode.Inval;
  ErrorCode err;
  if (!RT_Record_set_fidfield(mImpl, fld.mImpl, out err)) throw new DatafeedException(ErrorCode.Unknown, "Set", "The wrapper encountered an error, fld: {fld}");
  return err;
 }

 public string GetKey() {
  if (disposed == true) throw new ObjectDisposedException("RTRecord");
  // A temporary RTField acts as the out-parameter that the native call writes the key into. Its
  // str is read before the finally block disposes it.
  RTField key = new RTField();
  string retval;
  try {
   if (!RT_Record_get_key(mImpl, key.mImpl)) throw new DatafeedException(ErrorCode.Unknown, "GetKey", "The wrapper encountered an error");
   retval = key.str;
  }
  finally {
   key.Dispose();
  }
  return retval;
 }
 public string Get(RTFieldId id) {
  return Get((int) id);
 }
 public string Get(int fid) {
  if (disposed == true) throw new ObjectDisposedException("RTRecord");
  IntPtr value; int value_len;
  // A false return throws. A zero length or null pointer gives "" rather than null, so callers
  // cannot tell an empty value from an empty result here.
  if (!RT_Record_get(mImpl, fid, out value, out value_len)) throw new DatafeedException(ErrorCode.Unknown, "Get", String.Format("The wrapper encountered an error, fid: {0}", fid));
  if (value_len <= 0 || value == IntPtr.Zero) return "";
  return Marshal.PtrToStringAnsi(value, value_len);
 }
 public string GetByIdx(int idx) {
  if (disposed == true) throw new ObjectDisposedException("RTRecord");
  IntPtr value; int value_len, fid_out;
  // The native call also reports the field id at this index, but only the value is returned.
  if (!RT_Record_get_by_idx(mImpl, idx, out fid_out, out value, out value_len)) throw new DatafeedException(ErrorCode.Unknown, "GetByIdx", String.Format("The wrapper encountered an error, idx: {0}", idx));
  if (value_len <= 0 || value == IntPtr.Zero) return "";
  return Marshal.PtrToStringAnsi(value, value_len);
 }
 public RTFidField GetField(RTFieldId id) {
  return GetField((int) id);
 }
 public RTFidField GetField(int fid) {
  if (disposed == true) throw new ObjectDisposedException("RTRecord");
  // The holder is disposed if the native call fails. On success, ownership passes to the returned
  // RTFidField, which the caller must dispose.
  RTField fld = new RTField();
  if (!RT_Record_get_field(mImpl, fid, fld.mImpl)) {
   fld.Dispose();
   throw new DatafeedException(ErrorCode.Unknown, "GetField", String.Format("The wrapper encountered an error, fid: {0}", fid));
  }
  return new RTFidField(fid, fld);
 }

 public int Count {
  get {
   if (disposed == true) throw new ObjectDisposedException("RTRecord");
   int count;
   if (!RT_Record_count(mImpl, out count)) throw new DatafeedException(ErrorCode.Unknown, "Count", "The wrapper encountered an error");
   return count;
  }
 }
 public bool Exists(RTFieldId id) {
  return Exists((int) id);
 }
 public bool Exists(int fid) {
  if (disposed == true) throw new ObjectDisposedException("RTRecord");
  bool exists;
  if (!RT_Record_exists(mImpl, fid, out exists)) throw new DatafeedException(ErrorCode.Unknown, "Exists", String.Format("The wrapper encountered an error, fid: {0}", fid));
  return exists;
 }
 public bool Empty {
  get {
   if (disposed == true) throw new ObjectDisposedException("RTRecord");
   bool empty;
   if (!RT_Record_empty(mImpl, out empty)) throw new DatafeedException(ErrorCode.Unknown, "Empty", "The wrapper encountered an error");
   return empty;
  }
 }
 public bool IsStale {
  get {
   if (disposed == true) throw new ObjectDisposedException("RTRecord");
   bool stale;
   if (!RT_Record_is_stale(mImpl, out stale)) throw new DatafeedException(ErrorCode.Unknown, "IsStale", "The wrapper encountered an error");
   return stale;
  }
 }
 public bool IsPermissioned {
  get {
   if (disposed == true) throw new ObjectDisposedException("RTRecord");
   bool permissioned;
   if (!RT_Record_is_permissioned(mImpl, out permissioned)) throw new DatafeedException(ErrorCode.Unknown, "IsPermissioned", "The wrapper encountered an error");
   return permissioned;
  }
 }
 public string Permissions {
  get {
   if (disposed == true) throw new ObjectDisposedException("RTRecord");
   IntPtr chars; int count;
   if (!RT_Record_get_permissions(mImpl, out chars, out count)) throw new DatafeedException(ErrorCode.Unknown, "GetPermissions", "The wrapper encountered an error");
   // Unlike Get, a zero pointer or negative count yields null here. A non-zero pointer with a
   // count of zero still yields "".
   if (chars == IntPtr.Zero || count < 0) return null;
   return Marshal.PtrToStringAnsi(chars, count);
  }
 }
 public string StaleReason {
  get {
   if (disposed == true) throw new ObjectDisposedException("RTRecord");
   IntPtr chars; int count;
   if (!RT_Record_get_stale_reason(mImpl, out chars, out count)) throw new DatafeedException(ErrorCode.Unknown, "GetStaleReason", "The wrapper encountered an error");
   // Same null-versus-empty rule as Permissions.
   if (chars == IntPtr.Zero || count < 0) return null;
   return Marshal.PtrToStringAnsi(chars, count);
  }
 }

 /// <summary>
 /// Each call builds a separate Enumerator with its own native iterator; foreach disposes it when
 /// the loop ends.
 /// </summary>
 public IEnumerator<RTFidField> GetEnumerator() {
  return new Enumerator(this);
 }
 IEnumerator IEnumerable.GetEnumerator() {
  return new Enumerator(this);
 }

 /// <summary>
 /// Steps through the record's fields with a native iterator. It keeps one RTFidField holder per
 /// step, which Current fills from the iterator.
 /// </summary>
 public class Enumerator : IEnumerator<RTFidField>, IDisposable {
  IntPtr it;
  RTRecord rec;
  bool beforeFirstElement;
  bool disposed;
  bool pastEnd;
  RTFidField current;
  /// <summary>
  /// The native iterator is placed on the first field here, so the first MoveNext only checks for
  /// the end position.
  /// </summary>
  public Enumerator(RTRecord rec) {
   if (rec.disposed) throw new ObjectDisposedException("RTRecord");
   it = RT_Record_field_iterator_new();
   if (!RT_Record_begin(rec.mImpl, it)) throw new DatafeedException(ErrorCode.Unknown, "Enumerator()", "The wrapper encountered an error");
   this.rec = rec;
   beforeFirstElement = true;
   disposed = false;
   pastEnd = false;
  }
  public void Dispose() {
   Dispose(true);
   GC.SuppressFinalize(this);
  }
  /// <summary>
  /// Frees the current holder, then the iterator. Zeroing the iterator keeps Reset and later calls
  /// from deleting it twice.
  /// </summary>
  private void Dispose(bool disposing) {
   if (disposed == false) {
    if (current != null) current.Dispose();
    if (it != IntPtr.Zero) {
     RT_Record_field_iterator_delete(it);
     it = IntPtr.Zero;
    }
    disposed = true;
   }
  }
  ~Enumerator() {
   if (disposed == false) Dispose(false);
  }
  public RTFidField Current {
   get {
    if (disposed) throw new ObjectDisposedException("RTRecord.Enumerator");
    if (beforeFirstElement) throw new InvalidOperationException("Enumerator positioned before first element - use MoveNext() first");
    if (pastEnd) throw new InvalidOperationException("Enumerator positioned past last element - use Reset()");
    // Each read refills the same holder from the iterator and returns that same object. The next
    // MoveNext disposes it, so callers must copy out any value before advancing.
    if (!RT_Record_field_iterator_get_field(it, current.mImpl)) throw new DatafeedException(ErrorCode.Unknown, "Current.get", "The wrapper encountered an error");
    return current;
   }
  }
  object IEnumerator.Current {
   get {
    return Current;
   }
  }
  public bool MoveNext() {
   if (disposed) throw new ObjectDisposedException("RTRecord.Enumerator");
   // The first MoveNext does not advance the native iterator, because RT_Record_begin already
   // placed it on the first field. It checks for an empty record and allocates the holder that
   // Current fills.
   if (beforeFirstElement) {
    beforeFirstElement = false;
    bool first_end;
    if (!RT_Record_field_iterator_is_end(it, rec.mImpl, out first_end)) throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error");
    if (first_end) {
     pastEnd = true;
     return false;
    }
    current = new RTFidField();
    return true;
   }
   // Once the end has been seen, further calls return false without touching the native iterator.
   if (pastEnd) return false;
   // For a record with two fields: the first call reports field 0 without advancing, the second
   // advances to field 1, and the third advances to the end, disposes the holder and returns
   // false.
   if (!RT_Record_field_iterator_next(it)) throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error");
   bool is_end;
   if (!RT_Record_field_iterator_is_end(it, rec.mImpl, out is_end)) throw new DatafeedException(ErrorCode.Unknown, "MoveNext", "The wrapper encountered an error");
   // The previous holder is freed before the end check, so the last one is released as soon as the
   // end is reached.
   if (current != null) current.Dispose();
   if (is_end) {
    pastEnd = true;
    return false;
   }
   current = new RTFidField();
   return true;
  }
  /// <summary>
  /// The old field and iterator are freed before the record is checked. If the record was disposed,
  /// the enumerator is left with no iterator and beforeFirstElement unchanged.
  /// </summary>
  public void Reset() {
   if (current != null) current.Dispose();
   if (it != IntPtr.Zero) {
    RT_Record_field_iterator_delete(it);
    it = IntPtr.Zero;
   }
   if (rec.disposed) throw new ObjectDisposedException("RTRecord");
   it = RT_Record_field_iterator_new();
   if (!RT_Record_begin(rec.mImpl, it)) throw new DatafeedException(ErrorCode.Unknown, "Reset", "The wrapper encountered an error");
   beforeFirstElement = true;
   // Dispose suppressed finalization, so a Reset after Dispose re-registers it, because the
   // enumerator holds a live native iterator again.
   if (disposed) GC.ReRegisterForFinalize(this);
   disposed = false;
   pastEnd = false;
  }
 }
}

}
