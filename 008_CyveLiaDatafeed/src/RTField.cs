using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
	/// <summary>
	/// Capsulate the char* and int RTSize of a field for interop purposes
	/// </summary>
	internal class RTField : IDisposable, IEquatable<RTField>
	{
		internal IntPtr mImpl;
		internal bool disposed;
		/// <summary>
		/// ANSI copy of the text in unmanaged memory, handed to the native field by pointer. It
		/// stays allocated until the str setter replaces it or Dispose frees it.
		/// </summary>
		private IntPtr wrappedStr;

		#region C/C++ Interface

		[DllImport("fdsrtc_vc143_win32")]
		private static extern IntPtr RT_Field_new();

		[DllImport("fdsrtc_vc143_win32")]
		private static extern IntPtr RT_Field_new_args(IntPtr str, int size);
		
		[DllImport("fdsrtc_vc143_win32")]
		private static extern void RT_Field_delete(IntPtr f);

		[DllImport("fdsrtc_vc143_win32")]
		[return: MarshalAsAttribute(UnmanagedType.I1)]
		private static extern bool RT_Field_set_str(IntPtr f, IntPtr str, int size);

		[DllImport("fdsrtc_vc143_win32")]
		[return: MarshalAsAttribute(UnmanagedType.I1)]
		private static extern bool RT_Field_str(IntPtr f, out IntPtr str, out int size);

		[DllImport("fdsrtc_vc143_win32")]
		[return: MarshalAsAttribute(UnmanagedType.I1)]
		private static extern bool RT_Field_to_int(IntPtr f, out int value);

		[DllImport("fdsrtc_vc143_win32")]
		[return: MarshalAsAttribute(UnmanagedType.I1)]
		private static extern bool RT_Field_to_uint(IntPtr f, out uint value);
		
		[DllImport("fdsrtc_vc143_win32")]
		[return: MarshalAsAttribute(UnmanagedType.I1)]
		private static extern bool RT_Field_to_double(IntPtr f, out double value);

		[DllImport("fdsrtc_vc143_win32")]
		[return: MarshalAsAttribute(UnmanagedType.I1)]
		private static extern bool RT_Field_to_int64(IntPtr f, out Int64 value);
		 
		[DllImport("fdsrtc_vc143_win32")]
		[return: MarshalAsAttribute(UnmanagedType.I1)]
		private static extern bool RT_Field_to_uint64(IntPtr f, out UInt64 value);

		[DllImport("fdsrtc_vc143_win32")]
		[return: MarshalAsAttribute(UnmanagedType.I1)]
		private static extern bool RT_Field_empty(IntPtr f, out bool value);

		#endregion

		#region Constructors

		/// <summary>
		/// Construct a new blank RTField
		/// </summary>
		public RTField()
		{
			mImpl = RT_Field_new();
			if (mImpl == IntPtr.Zero)
				throw new DatafeedException(ErrorCode.Unknown, "RTField()", "Failed to create new noarg RTField");
			disposed = false;
		}

		/// <summary>
		/// Construct a new RTField that contains a string value
		/// </summary>
		/// <param name="str">The initial string value to store in the field.  May be null or empty.</param>
		public RTField(string str)
		{
			// Null is stored as empty text.
			str = str ?? "";

            wrappedStr = Marshal.StringToHGlobalAnsi(str);
            
			mImpl = RT_Field_new_args(wrappedStr, str.Length);
			if (mImpl == IntPtr.Zero)
				throw new DatafeedException(ErrorCode.Unknown, "RTField(str)", "Failed to create new RTField from string \"" + str + "\"");
			
			disposed = false;
		}

		/// <summary>
		/// Construct a new RTField from a native handle to one
		/// </summary>
		/// <param name="impl">A native handle to an RT_Field</param>
		internal RTField(IntPtr impl)
		{
			// Takes over the handle: Dispose deletes it, so the caller must not delete it as well.
			mImpl = impl;
			disposed = false;
		}

		#endregion

		#region IDisposable Implementation

		/// <summary>
		/// Dispose this RTField object.  Called by the user to release resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Internal method to really dispose the RTField, called by either IDisposable.Dispose or the Finalizer as appropriate
		/// </summary>
		/// <param name="disposing">Whether this method is being called by IDisposable.Dispose (true) or the Finalizer (false)</param>
		protected void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// Frees both native allocations: the field object and any string buffer this
				// wrapper allocated.
				if (mImpl != IntPtr.Zero)
					RT_Field_delete(mImpl);

                if (wrappedStr != IntPtr.Zero)
                    Marshal.FreeHGlobal(wrappedStr);


				// Set last, so a repeated Dispose does not free either pointer twice.
				disposed = true;
			}
		}

		/// <summary>
		/// Used to destroy the mImpl object when the RTField has not been disposed.  
		/// </summary>
		~RTField()
		{
			Dispose(false);
		}

		#endregion

		/// <summary>
		/// Get or set the contents of the field as a string.  Setting this field frees any previously wrapped string; the text is marshalled as ANSI.
		/// </summary>
		public string str
		{
			get
			{
				if (disposed) throw new ObjectDisposedException("RTField");

                IntPtr ptr;
                int size;
                    
                // Throws ObjectDisposedException when disposed.
                if (!RT_Field_str(mImpl, out ptr, out size))
                    throw new DatafeedException(ErrorCode.Unknown, "str.get", "Wrapper failure in RTField str get property");

                // needed for empty fields
                if (size <= 0 || ptr == IntPtr.Zero)
                    return "";

                // With an explicit length, exactly size characters are read, so the native text
                // needs no terminator.
                return Marshal.PtrToStringAnsi(ptr, size);

            }
			set
			{
				if (disposed) throw new ObjectDisposedException("RTField");

				value = value ?? "";

                // Frees the previous buffer once native code accepts the new one, so repeated sets do
                // not accumulate unmanaged memory and a failed set leaves the field's text in place.
                IntPtr newStr = Marshal.StringToHGlobalAnsi(value);

                if(!RT_Field_set_str(mImpl, newStr, value.Length))
                {
                    Marshal.FreeHGlobal(newStr);
                    throw new DatafeedException(ErrorCode.Unknown, "str.set", "Wrapper failure in RTField str set property");           
                }

                if (wrappedStr != IntPtr.Zero)
                    Marshal.FreeHGlobal(wrappedStr);
                wrappedStr = newStr;
                    
			}
		}

		/// <summary>
		/// Try to convert the string stored in the field into an integer
		/// </summary>
		/// <returns>The field value converted to an integer</returns>
		public int ToInt()
		{
			if (disposed) throw new ObjectDisposedException("RTField");
			int ret;
			if (!RT_Field_to_int(mImpl, out ret))
				throw new DatafeedException(ErrorCode.Unknown, "ToInt", "Wrapper failure in RTField ToInt method");
			
			return ret;
		}

		/// <summary>
		/// Try to convert the string stored in the field into an unsigned integer
		/// </summary>
		/// <returns>The field value converted to an unsigned integer</returns>
		public uint ToUint()
		{
			if (disposed) throw new ObjectDisposedException("RTField");
			uint ret;
			if (!RT_Field_to_uint(mImpl, out ret))
				throw new DatafeedException(ErrorCode.Unknown, "ToUint", "Wrapper failure in RTField ToUint method");
			
			return ret;
		}

		/// <summary>
		/// Try to convert the string stored in the field into a double
		/// </summary>
		/// <returns>If successful, the field value converted to a double, otherwise 0</returns>
		public double ToDouble()
		{
			// Unlike the other conversions, this parses in managed code with Double.Parse under
			// the invariant culture. Empty or unparsable text gives 0 instead of throwing; only a
			// native failure throws.
			if (disposed) throw new ObjectDisposedException("RTField");
			IntPtr ptr;
            int size;
			if (!RT_Field_str(mImpl, out ptr, out size))
				throw new DatafeedException(ErrorCode.Unknown, "ToDouble", "Wrapper failure in RTField ToDouble method");
			
            double ret = 0d;

            if(size > 0 && ptr != IntPtr.Zero)
                try
                {
                    ret = Double.Parse(Marshal.PtrToStringAnsi(ptr, size), System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception e)
                {
                    RTLogger.Log(LogLevel.Debug, "Exception while parsing RTField to double: " + e.Message);
                }

			return ret;
		}

		/// <summary>
		/// Try to convert the Field to a long value
		/// </summary>
		/// <returns>The converted result</returns>
		public Int64 ToInt64()
		{
			if (disposed) throw new ObjectDisposedException("RTField");
			Int64 ret;
			if (!RT_Field_to_int64(mImpl, out ret))
				throw new DatafeedException(ErrorCode.Unknown, "ToInt64", "Wrapper failure in RTField ToInt64 method");
			
			return ret;
		}

		/// <summary>
		/// Try to convert the Field to an unsigned long value
		/// </summary>
		/// <returns>The converted result</returns>
		public UInt64 ToUint64()
		{
			if (disposed) throw new ObjectDisposedException("RTField");
			UInt64 ret;
			if (!RT_Field_to_uint64(mImpl, out ret))
				throw new DatafeedException(ErrorCode.Unknown, "ToUint64", "Wrapper failure in RTField ToUint64 method");
			
			return ret;
		}

		/// <summary>
		/// Whether the contents of this field are considered empty.
		/// </summary>
		public bool Empty
		{
			get 
			{
				if (disposed) throw new ObjectDisposedException("RTField");
				bool ret;
				// Emptiness is decided by the native library, which may differ from checking str
				// for "".
				if (!RT_Field_empty(mImpl, out ret))
					throw new DatafeedException(ErrorCode.Unknown, "Empty", "Wrapper failure in RTField Empty property");
				return ret;
			}
		}

		#region IEquatable<RTField> Implementation

		/// <summary>
		/// Test the equality of this RTField with another RTField
		/// </summary>
		/// <param name="other">The object to test against this one</param>
		/// <returns>True if the other object is not null and its mImpl is equal to this one.</returns>
		public bool Equals(RTField other)
		{
			if (other == null)
				return false;
			if (other == this)
				return true;
			// Two disposed instances compare equal. Otherwise equality is sameness of the native
			// handle, not of the text.
			if (disposed != other.disposed)
				return false;
			if (disposed)
				return true;

			return mImpl == other.mImpl;
		}

		/// <summary>
		/// Return the string representation of this field
		/// </summary>
		/// <returns>A string representation of this field</returns>
		public override string ToString()
		{
			// Goes through str, so this throws after Dispose.
			return str;
		}

		#endregion

	}
}
