/*
 *  RTField is the wrapper class for RT_Field. It acts as the data type for 
 *  RT_FidField objects. RT_Fields are more flexible in that they come with
 *  descriptive convenience methods for a lot of numeric types.
 *
 **********************************************************************************/

using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;            // for interop interaction

namespace CyveLia.Datafeed {
/// <summary>
/// Wraps a native field handle from the datafeed library and owns both that handle and any
/// unmanaged ANSI copy of its text, releasing them on Dispose or in the finalizer. A field is built
/// in one of three ways: empty, from a string copied into global memory, or by adopting an existing
/// handle. Text and numbers are read back from the native side on each call rather than cached.
/// Every accessor first rejects a disposed instance, then turns a false native return into a
/// DatafeedException.
/// </summary>
internal class RTField: IDisposable, IEquatable<RTField> {
    /* Constructors and Desctructors ***/

    /* Zero arg field constructor */
    public RTField() {
        this.mImpl = RT_Field_new();
        // A zero handle means the native allocation failed; throwing here keeps a wrapper from
        // existing with no native object behind it.
        if (mImpl == IntPtr.Zero) {
            throw new DatafeedException(ErrorCode.Unknown, "RTField()", "Failed to create new noarg RTField");
        }
        this.disposed = false;
    }

    public RTField(string str) {
        // A null string is treated as empty. The ANSI buffer is kept in wrappedStr so that it
        // outlives this call and is freed only on Dispose or when the str setter replaces it.
        this.wrappedStr = Marshal.StringToHGlobalAnsi(str ?? "");
        this.mImpl = RT_Field_new_args(wrappedStr, (str ?? "").Length);
        if (mImpl == IntPtr.Zero) {
            throw new DatafeedException(ErrorCode.Unknown, "RTField(str)", "Failed to create new RTField from string \"" + str + "\"");
        }
        disposed = false;
    }

    internal RTField(IntPtr impl) {
        // The wrapper takes ownership of the handle, since Dispose calls RT_Field_delete on it, so
        // the caller must not delete that handle elsewhere.
        this.mImpl = impl;
        this.disposed = false;
    }

    /* IDisposable-related methods */
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The disposing flag is not consulted, so a finalizer run frees the native handle and the
    /// string buffer just as an explicit Dispose does. The disposed flag makes repeated calls do
    /// nothing.
    /// </summary>
    protected void Dispose(bool disposing) {
        if (!this.disposed) {
            if (mImpl != IntPtr.Zero) {
                RT_Field_delete(mImpl);
            }
            if (wrappedStr != IntPtr.Zero) {
                Marshal.FreeHGlobal(wrappedStr);
            }
            disposed = true;
        } // disposed?
    }

    ~RTField() {
        Dispose(false);
    }

    public string str {
        get {
            if (disposed) {
                throw new ObjectDisposedException("RTField");
            }

            IntPtr temp;
            int tempsize;
            if (!RT_Field_str(mImpl, out temp, out tempsize)) {
                throw new DatafeedException(ErrorCode.Unknown, "str.get", "Wrapper failure in RTField str get property");
            }
            // A size of zero or less, or a null pointer, yields "" instead of null, so callers can
            // compare with "" or call Length without a null check.
            if (tempsize <= 0 || temp == IntPtr.Zero) {
                return "";
            }

            // Exactly tempsize bytes are copied as ANSI text, so the native buffer does not need a
            // terminating null for this read.
            return Marshal.PtrToStringAnsi(temp, tempsize);
        }
        set {
            if (disposed) {
                throw new ObjectDisposedException("RTField");
            }

            // A null value is stored as "", matching the string constructor.
            string str = value ?? "";
            // make this a managed RTField from ANSI string, to be passed into the C++ layer
            IntPtr newStr = Marshal.StringToHGlobalAnsi(str);
            // it's already ANSI compatible because of the above statement. Set it as the current value.
            if (!RT_Field_set_str(mImpl, newStr, str.Length)) {
                // When the native set fails, the new buffer is freed and wrappedStr is left
                // unchanged, so the field keeps its earlier text and buffer.
                Marshal.FreeHGlobal(newStr);
                throw new DatafeedException(ErrorCode.Unknown, "str.set", "Wrapper failure in RTField str set property");
            }
            // free the previous HGlobal once the new one is set, so that it doesn't leak
            if (wrappedStr != IntPtr.Zero) {
                // The old buffer is freed only after the native side has accepted the new one, so
                // the field never points at freed memory in between.
                Marshal.FreeHGlobal(wrappedStr);
            }
            wrappedStr = newStr;

        }
    }

    public int ToInt() {
        if (disposed) {
            throw new ObjectDisposedException("RTField");
        }

        int tempint;
        if (!RT_Field_to_int(mImpl, out tempint)) {
            throw new DatafeedException(ErrorCode.Unknown, "ToInt", "Wrapper failure in RTField ToInt method");
        }
        return tempint;
    }

    public uint ToUint() {
        if (disposed) {
            throw new ObjectDisposedException("RTField");
        }

        uint tempint;
        if (!RT_Field_to_uint(mImpl, out tempint)) {
            throw new DatafeedException(ErrorCode.Unknown, "ToUint", "Wrapper failure in RTField ToUint method");
        }
        return tempint;
    }

    public double ToDouble() {
        if (disposed) {
            throw new ObjectDisposedException("RTField");
        }

        // Check sting conversion
        IntPtr temp;
        int tempsize;
        // Rather than calling a native numeric conversion, this reads the native text and parses
        // it in managed code.
        if (!RT_Field_str(mImpl, out temp, out tempsize)) {
            throw new DatafeedException(ErrorCode.Unknown, "ToDouble", "Wrapper failure in RTField ToDouble method");
        }

        // We need to be careful around the exception handling here here because the Double.Parse
        // function throws exceptions on invalid doubles rather than returning 0.0 

        double tempdouble = 0.0;
        // Empty text returns 0.0 without any logging. Unparsable text, such as "abc", is logged at
        // Debug level and also returns 0.0, so a result of 0.0 cannot tell a real zero from
        // missing or bad data. For example, "12.5" parses to 12.5 regardless of the machine's
        // culture.
        if (tempsize > 0 && temp != IntPtr.Zero) {
            try {
                // Double.Parse uses the invariant culture's number format.
                tempdouble = Double.Parse(Marshal.PtrToStringAnsi(temp, tempsize), CultureInfo.InvariantCulture);
            } catch (Exception e) {
                const string METHOD_NAME = "Exception while parsing RTField to double: ";
                RTLogger.Log(LogLevel.Debug, METHOD_NAME + e.Message);
            }
        }

        return tempdouble;
    }

    public long ToInt64() {
        if (disposed) {
            throw new ObjectDisposedException("RTField");
        }

        long templonglong;
        if (!RT_Field_to_int64(mImpl, out templonglong)) {
            throw new DatafeedException(ErrorCode.Unknown, "ToInt64", "Wrapper failure in RTField ToInt64 method");
        }
        return templonglong;
    }

    public ulong ToUint64() {
        if (disposed) {
            throw new ObjectDisposedException("RTField");
        }

        ulong templonglong;
        if (!RT_Field_to_uint64(mImpl, out templonglong)) {
            throw new DatafeedException(ErrorCode.Unknown, "ToUint64", "Wrapper failure in RTField ToUint64 method");
        }
        return templonglong;
    }

    public bool Empty {
        get {
            if (disposed) {
                throw new ObjectDisposedException("RTField");
            }

            bool tempbool;
            // The emptiness test is made by the native side and does not look at the text returned
            // by str.
            if (!RT_Field_empty(mImpl, out tempbool)) {
                throw new DatafeedException(ErrorCode.Unknown, "Empty", "Wrapper failure in RTField Empty property");
            }
            return tempbool;
        }
    }

    /* IEquatable<RTField> methods */
    public bool Equals(RTField other) {
        if (other == null) {
            return false;
        }
        if (ReferenceEquals(other, this)) {
            return true;
        }
        // Two disposed fields count as equal, and a disposed field never equals a live one.
        if (this.disposed != other.disposed) {
            return false;
        }
        if (this.disposed) {
            return true;
        }
        // Two live fields are equal only when they wrap the same native handle; different handles
        // holding the same text are not equal.
        return (mImpl == other.mImpl);
    }

    public override string ToString() {
        // This goes through str, so calling ToString on a disposed field throws
        // ObjectDisposedException.
        return (this.str);
    }

    // Member data
    internal IntPtr mImpl;
    internal Boolean disposed;
    /// <summary>
    /// Holds the unmanaged ANSI buffer from the string constructor or the last successful str set.
    /// It stays zero for fields built empty or from a handle.
    /// </summary>
    private IntPtr wrappedStr;

    #region RTField Externals
    // Externs
    [DllImport("fdsrtc_vc141_x86_win32d")]
    private static extern IntPtr RT_Field_new();
    [DllImport("fdsrtc_vc141_x86_win32d")]
    private static extern IntPtr RT_Field_new_args(IntPtr str, Int32 size);
    [DllImport("fdsrtc_vc141_x86_win32d")]
    private static extern void RT_Field_delete(IntPtr f);
    /// <summary>
    /// The I1 return attribute marshals each native bool as a single byte, as these entry points
    /// return, rather than as the 4-byte Win32 BOOL used by default.
    /// </summary>
    [DllImport("fdsrtc_vc141_x86_win32d")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_set_str(IntPtr f, IntPtr str, Int32 size);
    [DllImport("fdsrtc_vc141_x86_win32d")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_str(IntPtr f, out IntPtr str, out int size);
    [DllImport("fdsrtc_vc141_x86_win32d")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_to_int(IntPtr f, out int value);
    [DllImport("fdsrtc_vc141_x86_win32d")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_to_uint(IntPtr f, out uint value);
    [DllImport("fdsrtc_vc141_x86_win32d")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_to_double(IntPtr f, out double value);
    [DllImport("fdsrtc_vc141_x86_win32d")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_to_int64(IntPtr f, out long value);
    [DllImport("fdsrtc_vc141_x86_win32d")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_to_uint64(IntPtr f, out ulong value);
    [DllImport("fdsrtc_vc141_x86_win32d")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_Field_empty(IntPtr f, out Boolean value);
    #endregion
} // end class Field

} // end namespace CyveLia.Datafeed
