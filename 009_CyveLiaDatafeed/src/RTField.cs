using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Provides an access mechanisim for low level fields of data in a CyveLia FDS.
    /// </summary>
    /// <remarks>
    /// This class is wrapped in such a way as to be transparent for the purposes of the end user.
    /// It is unlikely that this class will have to ever be manually altered or utilized, as it is
    /// silently used under the hood by other API classes as required.  The IEquatable implementation
    /// will <b>only</b> return true if both instances refer to the same native object.  Although two
    /// different native fields may have the same contents, as all instances are wrapped they are never
    /// actually compared as native objects.
    /// </remarks>
    internal class RTField : IDisposable, IEquatable<RTField>
    {
        /// <summary>
        /// Handle to the native field. Dispose deletes it, including a handle adopted through
        /// RTField(IntPtr).
        /// </summary>
        internal IntPtr mImpl;
        internal bool disposed;
        /// <summary>
        /// Unmanaged ANSI copy of the last string given to this field. It is held until the next
        /// set or Dispose, so the buffer given to the native field stays allocated while this
        /// wrapper lives.
        /// </summary>
        private IntPtr wrappedStr;
        
        // Default constructor
        [DllImport("fdsrtc_vc143_win64d")]
        private static extern IntPtr RT_Field_new();

        public RTField()
        {
            mImpl = RT_Field_new();
            if (mImpl == IntPtr.Zero)
                throw new DatafeedException(ErrorCode.Unknown, "RTField()", "Failed to create new noarg RTField");
            disposed = false;
        }


        // Constructor to use with known args
        [DllImport("fdsrtc_vc143_win64d")]
        private static extern IntPtr RT_Field_new_args(IntPtr str, int size);

        public RTField(string str)
        {
            // A null string is treated as empty.
            string s = (str != null) ? str : "";
            wrappedStr = Marshal.StringToHGlobalAnsi(s);
            // The size passed is the character count of s.
            mImpl = RT_Field_new_args(wrappedStr, s.Length);
            if (mImpl == IntPtr.Zero)
                throw new DatafeedException(ErrorCode.Unknown, "RTField(str)", "Failed to create new RTField from string \"" + str + "\"");
            disposed = false;
        }
        


        // Constructor to use with a native output value
        internal RTField(IntPtr impl)
        {
            // The handle is adopted as is, with no null check, and Dispose will delete it, so the
            // caller must not delete it separately.
            mImpl = impl;
            disposed = false;
        }



        // Dispose implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        [DllImport("fdsrtc_vc143_win64d")]
        private static extern void RT_Field_delete(IntPtr f);

        /// <summary>
        /// The disposing flag is not used; finalization and explicit disposal release the same
        /// resources.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (mImpl != IntPtr.Zero)
                    RT_Field_delete(mImpl);
                // The string buffer is freed only after the native field is deleted, so the field
                // never refers to a released buffer while it exists.
                if (wrappedStr != IntPtr.Zero)
                    Marshal.FreeHGlobal(wrappedStr);
                disposed = true;
            }
        }

        ~RTField()
        {
            Dispose(false);
        }

        /// <summary>
        /// Provides simple access to the character contents of the field.
        /// </summary>
        public string str
        {
            get
            {
                if (disposed)
                    throw new ObjectDisposedException("RTField");
                IntPtr str;
                int size;
                if (!RT_Field_str(mImpl, out str, out size))
                    throw new DatafeedException(ErrorCode.Unknown, "str.get", "Wrapper failure in RTField str get property");
                // A zero size or a null pointer gives an empty string without marshaling.
                if (size <= 0 || str == IntPtr.Zero)
                    return "";
                // Exactly size bytes are read, so the native text does not need a terminator.
                return Marshal.PtrToStringAnsi(str, size);
            }

            set
            {
                if (disposed)
                    throw new ObjectDisposedException("RTField");
                string s = (value != null) ? value : "";
                // The previous buffer is released once the native set accepts a new one. If the
                // native set fails, the new buffer is freed and the old one stays in wrappedStr.
                IntPtr newStr = Marshal.StringToHGlobalAnsi(s);
                if (!RT_Field_set_str(mImpl, newStr, s.Length))
                {
                    Marshal.FreeHGlobal(newStr);
                    throw new DatafeedException(ErrorCode.Unknown, "str.set", "Wrapper failure in RTField str set property");
                }
                if (wrappedStr != IntPtr.Zero)
                    Marshal.FreeHGlobal(wrappedStr);
                wrappedStr = newStr;
            }
        }

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_set_str(IntPtr f, IntPtr str, int size);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_str(IntPtr f, out IntPtr str, out int size);
        

        /// <summary>
        /// Converts the contents of the field to an integer and returns it.
        /// </summary>
        public int ToInt()
        {
            if (disposed)
                throw new ObjectDisposedException("RTField");
            int ret;
            if (!RT_Field_to_int(mImpl, out ret))
                throw new DatafeedException(ErrorCode.Unknown, "ToInt", "Wrapper failure in RTField ToInt method");
            return ret;
        }

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_to_int(IntPtr f, out int value);


        /// <summary>
        /// Converts the contents of the field to an unsigned integer and returns it.
        /// </summary>
        public uint ToUint()
        {
            if (disposed)
                throw new ObjectDisposedException("RTField");
            uint ret;
            if (!RT_Field_to_uint(mImpl, out ret))
                throw new DatafeedException(ErrorCode.Unknown, "ToUint", "Wrapper failure in RTField ToUint method");
            return ret;
        }

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_to_uint(IntPtr f, out uint value);
        
        
        
        /// <summary>
        /// Parses the text with double.Parse under the invariant culture. Empty or unparsable text
        /// gives 0 and a debug log entry instead of an exception.
        /// </summary>
        public double ToDouble()
        {
            if (disposed)
                throw new ObjectDisposedException("RTField");
            IntPtr str;
            int size;
            if(!RT_Field_str(mImpl, out str, out size))
                throw new DatafeedException(ErrorCode.Unknown, "ToDouble", "Wrapper failure in RTField ToDouble method");
            double d = 0d;
            if(size > 0 && str != IntPtr.Zero)
            {
                try
                {
                    d = double.Parse(Marshal.PtrToStringAnsi(str, size), CultureInfo.InvariantCulture);
                }
                catch(Exception e)
                {
                    RTLogger.Log(LogLevel.Debug, "Exception while parsing RTField to double: "+e.Message);
                }
            }
            return d;
        }

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_to_double(IntPtr f, out double value);

        /// <summary>
        /// Converts the contents of the field to a (signed) 64-bit integer and returns it.
        /// </summary>
        public Int64 ToInt64()
        {
            if (disposed)
                throw new ObjectDisposedException("RTField");
            Int64 ret;
            if (!RT_Field_to_int64(mImpl, out ret))
                throw new DatafeedException(ErrorCode.Unknown, "ToInt64", "Wrapper failure in RTField ToInt64 method");
            return ret;
        }

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_to_int64(IntPtr f, out Int64 value);

        /// <summary>
        /// Converts the contents of the field to an unsigned 64-bit integer and returns it.
        /// </summary>
        public UInt64 ToUint64()
        {
            if (disposed)
                throw new ObjectDisposedException("RTField");
            UInt64 ret;
            if (!RT_Field_to_uint64(mImpl, out ret))
                throw new DatafeedException(ErrorCode.Unknown, "ToUint64", "Wrapper failure in RTField ToUint64 method");
            return ret;
        }

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_to_uint64(IntPtr f, out UInt64 value);
        

        /// <summary>
        /// True if this field contains no data.
        /// </summary>
        public bool Empty
        {
            get
            {
                if (disposed)
                    throw new ObjectDisposedException("RTField");
                bool ret;
                if (!RT_Field_empty(mImpl, out ret))
                    throw new DatafeedException(ErrorCode.Unknown, "Empty", "Wrapper failure in RTField Empty property");
                return ret;
            }
        }

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_Field_empty(IntPtr f, out bool value);


        /// <summary>
        /// Just returns the str contents.
        /// </summary>
        public override string ToString()
        {
            // Throws ObjectDisposedException once disposed, through str.
            return str;
        }


        // Equality implementation
        public bool Equals(RTField other)
        {
            if (other == null)
                return false;
            if (object.ReferenceEquals(other, this))
                return true;
            // Same rule as RTFidField: two disposed instances compare equal, and two live ones are
            // equal only when they share a native handle.
            if (this.disposed != other.disposed)
                return false;
            if (this.disposed)
                return true;
            return this.mImpl == other.mImpl;
        }
    }
}
