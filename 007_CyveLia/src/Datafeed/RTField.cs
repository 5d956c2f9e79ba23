/*
 * Wraps a native field handle through P/Invoke, giving managed access to its text and to numeric
 * conversions done on the native side. Each instance owns one native handle in mImpl and, once
 * built from or assigned a string, one unmanaged ANSI buffer in wrappedStr. Dispose or the
 * finalizer releases both, and the disposed flag stops a second release. RTFidField creates an
 * empty instance, lets its native data call fill the handle, reads str or a conversion, then
 * disposes it.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed {

  /// <summary>
  /// Wrapper class representing a Field
  /// </summary>
  internal class RTField : IDisposable, IEquatable<RTField> {

    /// <summary>
    /// Creates an empty native field; a zero handle from the native call becomes a
    /// DatafeedException instead of being kept in mImpl.
    /// </summary>
    public RTField() {
      mImpl = RT_Field_new();
      if (mImpl == System.IntPtr.Zero) {
        throw new DatafeedException(ErrorCode.Unknown,
          "RTField()",
          "Failed to create new noarg RTField");
      }
      disposed = false;
    }

    public RTField(string str) {
      // A null argument becomes the empty string, so the native constructor gets an allocated
      // buffer rather than the zero pointer a null string would give.
      str = (str == null) ? "" : str;
      // The ANSI copy stays in wrappedStr after the constructor returns and is freed only by
      // Dispose or by a later str set.
      wrappedStr = Marshal.StringToHGlobalAnsi(str);
      mImpl = RT_Field_new_args(wrappedStr, str.Length);
      if (mImpl == System.IntPtr.Zero) {
        throw new DatafeedException(ErrorCode.Unknown,
          "RTField(str)",
          "Failed to create new RTField from string \"" + str + "\"");
      }
      disposed = false;
    }

    /// <summary>
    /// Construct a RTField object from a RTField pointer object.
    /// </summary>
    /// <param name="impl">Pointer to an RTField object</param>
    internal RTField(IntPtr impl) {
      // Adopts an existing handle without checking it: Dispose passes this pointer to the native
      // delete, so this wrapper becomes responsible for it, and a zero pointer is never deleted.
      mImpl = impl;
      disposed = false;
    }

    /// <summary>
    /// Explicitly free the attached object from memory
    /// </summary>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Vanilla implementation of dispose pattern
    /// </summary>
    /// <param name="disposing"></param>
    protected void Dispose(Boolean disposing) {
      // The disposing flag is not consulted, so the finalizer frees the native handle and buffer
      // just as an explicit Dispose does; setting disposed turns any repeat call into a no-op.
      if (!disposed) {
        if (mImpl != System.IntPtr.Zero) {
          RT_Field_delete(mImpl);
        }
        if (wrappedStr != System.IntPtr.Zero) {
          Marshal.FreeHGlobal(wrappedStr);
        }
        disposed = true;
      }
    }

    /// <summary>
    /// Destructor
    /// </summary>
    ~RTField() {
      Dispose(false);
    }

    public string str {
      get {
        if (disposed) {
          throw new ObjectDisposedException("RTField");
        }
        IntPtr p_str;
        int size;
        if (!RT_Field_str(mImpl, out p_str, out size)) {
          throw new DatafeedException(ErrorCode.Unknown, 
            "str.get", 
            "Wrapper failure in RTField str get property");
        }
        // A zero or negative size, or a null pointer, reads as the empty string; otherwise exactly
        // size characters are copied, so size 3 over text "ABCDEF" yields "ABC" and no terminator
        // is needed.
        if (size <= 0 || p_str == IntPtr.Zero) {
          return "";
        }
        return Marshal.PtrToStringAnsi(p_str, size);
      }
      set {
        if (disposed) {
          throw new ObjectDisposedException("RTField");
        }
        string str = (value == null) ? "" : value;
        // The previous buffer is freed once a new one replaces it, so each set holds exactly one
        // buffer.
        System.IntPtr newStr = Marshal.StringToHGlobalAnsi(str);
        // If the native set fails, only the new buffer is freed before throwing, so the old buffer
        // stays in wrappedStr, still attached to the field.
        if (!RT_Field_set_str(mImpl, newStr, str.Length)) {
          Marshal.FreeHGlobal(newStr);
          throw new DatafeedException(ErrorCode.Unknown,
            "str.set",
            "Wrapper failure in RTField str set property");
        }
        if (wrappedStr != System.IntPtr.Zero) {
          Marshal.FreeHGlobal(wrappedStr);
        }
        wrappedStr = newStr;
      }
    }

    /// <summary>
    /// The conversion runs in native code: a false return throws, otherwise the value written to
    /// ret is returned as is. ToUint, ToInt64 and ToUint64 follow the same pattern.
    /// </summary>
    public int ToInt() {
      if (disposed) {
        throw new ObjectDisposedException("RTField");
      }
      int ret;
      if (!RT_Field_to_int(mImpl, out ret)) {
        throw new DatafeedException(ErrorCode.Unknown,
          "ToInt",
          "Wrapper failure in RTField ToInt method");
      }
      return ret;
    }

    public uint ToUint() {
      if (disposed) {
        throw new ObjectDisposedException("RTField");
      }
      uint ret;
      if (!RT_Field_to_uint(mImpl, out ret)) {
        throw new DatafeedException(ErrorCode.Unknown,
          "ToUint",
          "Wrapper failure in RTField ToUint method");
      }
      return ret;
    }

    public double ToDouble() {
      if (disposed) {
        throw new ObjectDisposedException("RTField");
      }
      IntPtr p_str;
      int size;
      if (!RT_Field_str(mImpl, out p_str, out size)) {
        throw new DatafeedException(ErrorCode.Unknown,
          "ToDouble",
          "Wrapper failure in RTField ToDouble method");
      }
      // The text is parsed on the managed side with the invariant culture. An empty value or a parse
      // failure yields 0.0, and a parse failure is also logged at debug level.
      double ret = 0.0;
      if (size > 0 && p_str != IntPtr.Zero) {
        try {
          ret = Double.Parse(Marshal.PtrToStringAnsi(p_str, size),
            System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (System.Exception ex) {
          RTLogger.Log(LogLevel.Debug, 
            "Exception while parsing RTField to double: " + ex.Message,
            "C:\\Perforce\\mainline\\Shared\\Datafeed.NET_wrapper\\CyveLia.Datafeed\\RTField.cs", 105);
        }
      }
      return ret;
    }

    public Int64 ToInt64() {
      if (disposed) {
        throw new ObjectDisposedException("RTField");
      }
      Int64 ret;
      if (!RT_Field_to_int64(mImpl, out ret)) {
        throw new DatafeedException(ErrorCode.Unknown,
          "ToInt64",
          "Wrapper failure in RTField ToInt64 method");
      }
      return ret;
    }

    public UInt64 ToUint64() {
      if (disposed) {
        throw new ObjectDisposedException("RTField");
      }
      UInt64 ret;
      if (!RT_Field_to_uint64(mImpl, out ret)) {
        throw new DatafeedException(ErrorCode.Unknown,
          "ToUint64",
          "Wrapper failure in RTField ToUint64 method");
      }
      return ret;
    }

    /// <summary>
    /// Reports the native side's own emptiness flag, which is read separately from the text
    /// returned by str.
    /// </summary>
    public Boolean Empty {
      get {
        if (disposed) {
          throw new ObjectDisposedException("RTField");
        }
        bool ret;
        if (!RT_Field_empty(mImpl, out ret)) {
          throw new DatafeedException(ErrorCode.Unknown,
            "Empty",
            "Wrapper failure in RTField Empty property");
        }
        return ret;
      }
    }

    /// <summary>
    /// Equality is identity of the native handle: two wrappers over one pointer are equal, while
    /// two handles holding the same text are not. Any two disposed instances compare equal.
    /// </summary>
    public Boolean Equals(RTField other) {
      if (other == null) {
        return false;
      } else if ((object)other == this) {
        return true;
      }
      if (this.disposed != other.disposed) {
        return false;
      } else if (this.disposed) {
        // Both are disposed - thus equal
        return true;
      }
      return this.mImpl == other.mImpl;
    }

    /// <summary>
    /// Returns the field text, so on a disposed instance it throws ObjectDisposedException through
    /// the str getter.
    /// </summary>
    public override string ToString() {
      return str;
    }

    /// <summary>
    /// Native field handle; internal so that RTFidField can pass it straight to its own native
    /// calls.
    /// </summary>
    internal IntPtr mImpl;
    internal Boolean disposed;

    /// <summary>
    /// Unmanaged ANSI copy of the last string given to the constructor or setter; zero while none
    /// has been allocated.
    /// </summary>
    private IntPtr wrappedStr;

    [DllImport("fdsrtc_vc141_x86_win32")]
    private static extern IntPtr RT_Field_new();

    [DllImport("fdsrtc_vc141_x86_win32")]
    private static extern IntPtr RT_Field_new_args(IntPtr str, int size);

    [DllImport("fdsrtc_vc141_x86_win32")]
    private static extern void RT_Field_delete(IntPtr f);

    [DllImport("fdsrtc_vc141_x86_win32")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_set_str(IntPtr f, IntPtr str, int size);

    [DllImport("fdsrtc_vc141_x86_win32")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_str(IntPtr f, out IntPtr str, out int size);

    [DllImport("fdsrtc_vc141_x86_win32")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_to_int(IntPtr f, out Int32 value);

    [DllImport("fdsrtc_vc141_x86_win32")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_to_uint(IntPtr f, out UInt32 value);

    [DllImport("fdsrtc_vc141_x86_win32")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_to_double(IntPtr f, out Double value);

    [DllImport("fdsrtc_vc141_x86_win32")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_to_int64(IntPtr f, out Int64 value);

    [DllImport("fdsrtc_vc141_x86_win32")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_to_uint64(IntPtr f, out UInt64 value);

    [DllImport("fdsrtc_vc141_x86_win32")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_empty(IntPtr f, out Boolean value);
  }
}
