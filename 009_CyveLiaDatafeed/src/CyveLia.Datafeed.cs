/*
 * Wraps a native key/counter object in a disposable managed class and reports native failures as a
 * dedicated exception type. Each KeyCounter owns one native handle in mImpl. Constructors obtain
 * it from a native factory, the Key and Counter properties read strings through it, and Dispose or
 * the finalizer releases it once. A failed native call, signalled by a zero handle or a false
 * return, becomes a DatafeedException carrying the error code and the name of the failing member.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed {

public class DatafeedException : ApplicationException {

  public ErrorCode ErrorCode {
      get;
  }

  internal DatafeedException(ErrorCode rc, string funcName, string message) : base(message) {
    ErrorCode = rc;
    // Data is keyed by the error code itself, so each instance holds exactly one entry, added by
    // its constructor.
    Data.Add(rc, funcName);
  }

  internal DatafeedException(ErrorCode rc, string funcName, string message, Exception inner) : base(message, inner) {
    ErrorCode = rc;
    Data.Add(rc, funcName);
  }

  public override string ToString() {
    // For example, ErrorCode.Unknown raised from "Key.get" gives a header ending
    // "ErrorCode.Unknown:", then "\n\te: Unknown, function: Key.get", then the base text and any
    // inner exception.
    string ret = "DatafeedException with error code ErrorCode." + Enum.GetName(typeof(ErrorCode), ErrorCode) + ":";
    if (Data != null) {
      foreach (DictionaryEntry entry in Data) {
        ret += string.Format("\n\te: {0}, function: {1}", entry.Key, entry.Value);
      }
    }
    ret = ret + "\n" + base.ToString();
    if (InnerException != null) {
      ret = ret + "\nInner: " + InnerException.ToString();
    }
    return ret;
  }

} // end DatafeedException class definition

public class KeyCounter : IDisposable {

  /// <summary>
  /// Native handle owned by this instance; it is reset to zero on disposal.
  /// </summary>
  internal IntPtr mImpl;

  [DllImport("fdsrtc_vc143_win64d", EntryPoint = "KeyCounter_new")]
  private static extern IntPtr KeyCounter_new();

  [DllImport("fdsrtc_vc143_win64d", EntryPoint = "KeyCounter_new_from_args")]
  private static extern IntPtr KeyCounter_new_from_args(IntPtr key, IntPtr counter);

  [DllImport("fdsrtc_vc143_win64d", EntryPoint = "KeyCounter_new_copy")]
  private static extern IntPtr KeyCounter_new_copy(IntPtr other);

  [DllImport("fdsrtc_vc143_win64d", EntryPoint = "KeyCounter_new_move")]
  private static extern IntPtr KeyCounter_new_move(IntPtr other);

  [DllImport("fdsrtc_vc143_win64d", EntryPoint = "KeyCounter_delete")]
  private static extern void KeyCounter_delete(IntPtr k);

  [DllImport("fdsrtc_vc143_win64d", EntryPoint = "KeyCounter_get_key")]
  [return: MarshalAs(UnmanagedType.I1)]
  private static extern bool KeyCounter_get_key(IntPtr k, out IntPtr key);

  [DllImport("fdsrtc_vc143_win64d", EntryPoint = "KeyCounter_get_counter")]
  [return: MarshalAs(UnmanagedType.I1)]
  private static extern bool KeyCounter_get_counter(IntPtr k, out IntPtr counter);

  /// <summary>
  /// Set by the first Dispose, so later Dispose or finalizer passes skip the native delete and the
  /// properties throw ObjectDisposedException instead of using a released handle.
  /// </summary>
  internal bool disposed = false; // to detect redundant calls

  // no-arg constructor
  public KeyCounter() {
    mImpl = KeyCounter_new();
    if (mImpl == IntPtr.Zero) {
      throw new DatafeedException(ErrorCode.Unknown, "KeyCounter", "Failed to create new noarg KeyCounter");
    }
    disposed = false;
  }

  // explicit value constructor
  public KeyCounter(string key, string counter) {
    // Null arguments become empty strings. The unmanaged ANSI copies are freed right after the
    // native constructor returns, before the handle is checked, so they are released even when
    // construction fails.
    IntPtr ikey = Marshal.StringToHGlobalAnsi(key ?? "");
    IntPtr icounter = Marshal.StringToHGlobalAnsi(counter ?? "");
    mImpl = KeyCounter_new_from_args(ikey, icounter);
    Marshal.FreeHGlobal(ikey);
    Marshal.FreeHGlobal(icounter);
    if (mImpl == IntPtr.Zero) {
      throw new DatafeedException(ErrorCode.Unknown, "KeyCounter", "Failed to create new KeyCounter from arguments (" + key + "," + counter + ")");
    }
    disposed = false;
  }
  
  // copy constructor
  public KeyCounter(KeyCounter other) {
    // Equiv of other.isnull()
    if (other == null || other.mImpl == IntPtr.Zero) {
      // A null or already released source yields a fresh default instance rather than a copy, so a
      // zero handle is never passed to the native copy.
      mImpl = KeyCounter_new();
    }
    else {
      mImpl = KeyCounter_new_copy(other.mImpl);
    }
    if (mImpl == IntPtr.Zero) {
      throw new DatafeedException(ErrorCode.Unknown, "KeyCounter", "Failed to create new KeyCounter from Copy");
    }
    disposed = false;
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Explicit disposal and finalization share this release path; disposing is ignored because the
  /// native handle is the only resource.
  /// </summary>
  protected void Dispose(bool disposing) {
    if (!disposed) {
      if (mImpl != IntPtr.Zero) {
        KeyCounter_delete(mImpl);
        mImpl = IntPtr.Zero;
      }
      disposed = true;
    }
  }

  ~KeyCounter() {
    Dispose(false);
  }

  public string Key {
    get {
      if (disposed) {
  	throw new ObjectDisposedException("KeyCounter", "Key property called on Disposed KeyCounter");
      }
      IntPtr p;
      // The native getter reports success apart from the pointer. False throws, while success with
      // a null pointer maps to an empty string.
      if (!KeyCounter_get_key(mImpl, out p)) {
	throw new DatafeedException(ErrorCode.Unknown, "Key.get", "KeyCounter Key property failed");
      }
      if (p == IntPtr.Zero) {
	return "";
      }
      // The native ANSI text is copied into a managed string, so the result stays valid after the
      // handle is released.
      return Marshal.PtrToStringAnsi(p);
    }
  }

  public string Counter {
    get {
      if (disposed) {
	throw new ObjectDisposedException("KeyCounter", "Counter property called on Disposed KeyCounter");
      }
      IntPtr p;
      if (!KeyCounter_get_counter(mImpl, out p)) {
	throw new DatafeedException(ErrorCode.Unknown, "Counter.get", "KeyCounter Counter property failed");
      }
      if (p == IntPtr.Zero) {
	return "";
      }
      return Marshal.PtrToStringAnsi(p);
    }
  }

  public override string ToString() {
    return "Key: " + Key + "\nCounter: " + Counter;
  }
	
} // end of KeyCounter class def


} // close namespace
