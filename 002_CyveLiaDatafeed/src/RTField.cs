using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Class that wraps a character array and can covert the contents to different
    /// simple datatypes.  Internal class only.
    /// </summary>
    internal class RTField : IDisposable, IEquatable<RTField>
    {
        /// <summary>
        /// Native field handle. It is deleted on Dispose, including when it was handed in through
        /// the IntPtr constructor.
        /// </summary>
        internal IntPtr mImpl;
        internal bool disposed;
        /// <summary>
        /// ANSI copy of the last string given to the native field. It is held until the string is
        /// replaced or the object is disposed, then freed with FreeHGlobal.
        /// </summary>
        IntPtr wrappedStr;

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_Field_new")]
        private static extern IntPtr RT_Field_new();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_Field_new_args")]
        private static extern IntPtr RT_Field_new_args(IntPtr str, Int32 size);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_Field_delete")]
        private static extern void RT_Field_delete(IntPtr f);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_Field_set_str")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_set_str(IntPtr f, IntPtr str, Int32 size);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_Field_str")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_str(IntPtr f, out IntPtr str, out Int32 size);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_Field_to_int")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_to_int(IntPtr f, out int value);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_Field_to_uint")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_to_uint(IntPtr f, out uint value);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_Field_to_double")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_to_double(IntPtr f, out double value);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_Field_to_int64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_to_int64(IntPtr f, out long value);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_Field_to_uint64")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_to_uint64(IntPtr f, out ulong value);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_Field_empty")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_empty(IntPtr f, out bool value);

        /// <summary>
        /// Create a new empty field
        /// </summary>
        public RTField()
        {
            mImpl = RT_Field_new();
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTField()",
                    "Failed to create new noarg RTField");
            }
            disposed = false;
        }

        /// <summary>
        /// Create a new field with the given string contents
        /// </summary>
        /// <param name="str">A string that will be this field's contents</param>
        public RTField(string str)
        {
            // A null string is treated as empty.
            str = str ?? "";
            wrappedStr = Marshal.StringToHGlobalAnsi(str);
            // The size passed is the managed string's character count.
            mImpl = RT_Field_new_args(wrappedStr, str.Length);
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "RTField(str)",
                    "Failed to create new RTField from string \"" + str + "\"");
            }
            disposed = false;
        }

        /// <summary>
        /// Takes ownership of an existing handle. Dispose deletes it, so the caller must not delete
        /// it as well.
        /// </summary>
        internal RTField(IntPtr impl)
        {
            mImpl = impl;
            disposed = false;
        }

        /// <summary>
        /// Destroys all unmanaged resources (memory, etc.) held by this
        /// <see cref="RTField"/> instance.  It is recommended that
        /// user code call <see cref="Dispose"/> manually, however it is
        /// still safe for users to let the <see cref="RTField"/>
        /// object go out of scope rather than disposing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Inner Dispose of the unmanaged resources.  Intended as an internal
        /// method only, to be called by <see cref="Dispose()"/>.
        /// </summary>
        /// <param name="disposing">True if OK to dispose of containing objects, false otherwise.</param>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (mImpl != IntPtr.Zero)
                {
                    // The native field is deleted before its string buffer is freed, so the buffer
                    // outlives the object that was given it.
                    RT_Field_delete(mImpl);
                }
                if (wrappedStr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(wrappedStr);
                }
                disposed = true;
            }
        }

        ~RTField()
        {
            Dispose(false);
        }

        /// <summary>
        /// Get or set this field's string content
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if this RTField has 
        /// already been disposed</exception>
        public string str
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTField");
                }
                IntPtr strptr;
                Int32 outSize;
                // memory is within library.  C# shouldn't free it.
                if (!RT_Field_str(mImpl, out strptr, out outSize))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "str.get",
                        "Wrapper failure in RTField str get property");
                }
                // Zero length or a null pointer returns an empty string without reading native
                // memory.
                if (outSize <= 0 || strptr == IntPtr.Zero)
                {
                    return "";
                }
                // Copies exactly outSize bytes and does not rely on a terminator. The native
                // buffer stays owned by the library.
                return Marshal.PtrToStringAnsi(strptr, outSize);
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTField");
                }
                string str = value ?? "";
                // The previous buffer is freed once native code accepts the new one. If the native
                // set fails, the new buffer is freed and the old one stays tracked.
                IntPtr newStr = Marshal.StringToHGlobalAnsi(str);
                if (!RT_Field_set_str(mImpl, newStr, str.Length))
                {
                    Marshal.FreeHGlobal(newStr);
                    throw new DatafeedException(ErrorCode.Unknown, "str.set",
                        "Wrapper failure in RTField str set property");
                }
                if (wrappedStr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(wrappedStr);
                }
                wrappedStr = newStr;
            }
        }

        /// <summary>
        /// Parse the contents of this field as an integer
        /// </summary>
        /// <returns>This field's contents, as an int value</returns>
        /// <exception cref="ObjectDisposedException">Thrown if this RTField has 
        /// already been disposed</exception>
        public int ToInt()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTField");
            }
            int value;
            if (!RT_Field_to_int(mImpl, out value))
            {
                throw new DatafeedException(ErrorCode.Unknown, "ToInt",
                    "Wrapper failure in RTField ToInt method");
            }
            return value;
        }

        /// <summary>
        /// Parse the contents of this field as an unsigned integer
        /// </summary>
        /// <returns>This field's contents, as an uint value</returns>
        /// <exception cref="ObjectDisposedException">Thrown if this RTField has 
        /// already been disposed</exception>
        public uint ToUint()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTField");
            }
            uint value;
            if (!RT_Field_to_uint(mImpl, out value))
            {
                throw new DatafeedException(ErrorCode.Unknown, "ToUint",
                    "Wrapper failure in RTField ToUint method");
            }
            return value;
        }

        /// <summary>
        /// Parse the contents of this field as a double
        /// </summary>
        /// <returns>This field's contents, as a double value</returns>
        /// <exception cref="ObjectDisposedException">Thrown if this RTField has 
        /// already been disposed</exception>
        public double ToDouble()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTField");
            }
            IntPtr strptr;
            Int32 outSize;
            if (!RT_Field_str(mImpl, out strptr, out outSize))
            {
                throw new DatafeedException(ErrorCode.Unknown, "ToDouble",
                    "Wrapper failure in RTField ToDouble method");
            }
            // Unlike the other To* methods, this parses in managed code with double.Parse using
            // the invariant culture. Empty or unparsable content returns 0.0 and is only logged, not
            // thrown.
            double doubleValue = 0.0;
            if (outSize > 0 && strptr != IntPtr.Zero)
            {
                try
                {
                    doubleValue = double.Parse(Marshal.PtrToStringAnsi(strptr, outSize),
                        CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    RTLogger.Log(LogLevel.Debug, "Exception while parsing RTField to double: "
                        + ex.Message);
                }
            }

            return doubleValue;
        }

        /// <summary>
        /// Parse the contents of this field as a long integer
        /// </summary>
        /// <returns>This field's contents, as a long value</returns>
        /// <exception cref="ObjectDisposedException">Thrown if this RTField has 
        /// already been disposed</exception>
        public long ToInt64()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTField");
            }
            long value;
            if (!RT_Field_to_int64(mImpl, out value))
            {
                throw new DatafeedException(ErrorCode.Unknown, "ToInt64",
                    "Wrapper failure in RTField ToInt64 method");
            }
            return value;
        }

        /// <summary>
        /// Parse the contents of this field as an unsigned long integer
        /// </summary>
        /// <returns>This field's contents, as a ulong value</returns>
        /// <exception cref="ObjectDisposedException">Thrown if this RTField has 
        /// already been disposed</exception>
        public ulong ToUint64()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RTField");
            }
            ulong value;
            if (!RT_Field_to_uint64(mImpl, out value))
            {
                throw new DatafeedException(ErrorCode.Unknown, "ToUint64",
                    "Wrapper failure in RTField ToUint64 method");
            }
            return value;
        }

        /// <summary>
        /// Get whether this field is empty and has no content
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if this RTField has 
        /// already been disposed</exception>
        public bool Empty
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("RTField");
                }
                bool value;
                if (!RT_Field_empty(mImpl, out value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Empty",
                        "Wrapper failure in RTField Empty property");
                }
                return value;
            }
        }

        /// <summary>
        /// Check result for equality with another RTField
        /// </summary>
        /// <param name="other">A possibly-null RTField to check against this</param>
        /// <returns>True if these 2 RTFields are equal, false otherwise</returns>
        public bool Equals(RTField other)
        {
            if (other == null)
            {
                return false;
            }
            // Same rules as RTFidField: reference identity, then disposed state, then native
            // handle identity.
            if (other == this)
            {
                return true;
            }
            if (this.disposed != other.disposed)
            {
                return false;
            }
            if (this.disposed)
            {
                return true;
            }
            return mImpl == other.mImpl;
        }

        /// <summary>
        /// Get string representation of this field, which is just the return value
        /// of <see cref="str"/>, the <see cref="RTField"/> string content.
        /// </summary>
        /// <returns>The string contents of this field</returns>
        public override string ToString()
        {
            // Goes through str, so this throws ObjectDisposedException after dispose.
            return str;
        }

    }
}
