using System;
using System.Runtime.InteropServices;
using System.Globalization;

namespace CyveLia.Datafeed
{
	/// <summary>
	/// An internal-only class for keeping track of unmanaged memory blocks for the field contents.
	/// </summary>
	internal class RTField : IDisposable, IEquatable<RTField>
	{
		/// <summary>
		/// Internal unmanaged block address
		/// </summary>
		internal IntPtr mImpl;
		/// <summary>
		/// Indicates whether this has already been disposed.
		/// </summary>
		internal bool disposed;

		/// <summary>
		/// Holds the unmanaged ANSI copy of the last string handed to native code. This object owns
		/// it and frees it on dispose or when the str setter replaces it.
		/// </summary>
		private IntPtr wrappedStr;

		/// <summary>
		/// PInvoke declaration
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		static extern private IntPtr RT_Field_new();

		/// <summary>
		/// PInvoke declaration
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		static extern private IntPtr RT_Field_new_args(IntPtr str, int size);

		/// <summary>
		/// PInvoke declaration
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		static extern private void RT_Field_delete(IntPtr f);
	
		/// <summary>
		/// PInvoke declaration
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern private bool RT_Field_set_str(IntPtr f, IntPtr str, int size);

		/// <summary>
		/// PInvoke declaration
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern private bool RT_Field_str(IntPtr f, out IntPtr str, out int size);
			
		/// <summary>
		/// PInvoke declaration
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern private bool RT_Field_to_int(IntPtr f, out int value);

		/// <summary>
		/// PInvoke declaration
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern private bool RT_Field_to_uint(IntPtr f, out uint value);

		/// <summary>
		/// PInvoke declaration
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern private bool RT_Field_to_double(IntPtr f, out double value);

		/// <summary>
		/// PInvoke declaration
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern private bool RT_Field_to_int64(IntPtr f, out long value);
		
		/// <summary>
		/// PInvoke declaration
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern private bool RT_Field_to_uint64(IntPtr f, out ulong value);

		/// <summary>
		/// PInvoke declaration
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern private bool RT_Field_empty(IntPtr f, out bool value);

		/// <summary>
		/// Basic constructor for the field object
		/// </summary>
		public RTField()
		{
			// RTFidField passes the address of a field made this way to native code, which fills
			// it.
			mImpl = RT_Field_new();
			if (mImpl == IntPtr.Zero)
			{
				throw new DatafeedException(ErrorCode.Unknown, "RTField()", "Failed to create new noarg RTField");
			}
			disposed = false;
		}

		/// <summary>
		/// Constructor that takes a string in and wraps it in a field object.
		/// </summary>
		/// <param name="str">String to be wrapped.</param>
		public RTField(string str)
		{
			string s = str ?? "";				// handle null strings.
			wrappedStr = Marshal.StringToHGlobalAnsi(s);
			// The size passed is the managed character count, and a null input is sent as an empty
			// string.
			mImpl = RT_Field_new_args(wrappedStr, s.Length);
			if (mImpl == IntPtr.Zero)
			{
				throw new DatafeedException(ErrorCode.Unknown, "RTField(str)",
					"Failed to create new RTField from string \"" + str + "\"");
			}
			disposed = false;
		}

		/// <summary>
		/// Internal use constructor, used when a field object is returned from a C++ function
		/// </summary>
		/// <param name="impl">Address of the object</param>
		internal RTField(IntPtr impl)
		{
			// Takes ownership of a native object created elsewhere, and Dispose deletes it. A zero
			// address is accepted and simply skipped on dispose.
			mImpl = impl;
			disposed = false;
		}

		/// <summary>
		/// Dispose method for the IDisposable interface
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposal method
		/// </summary>
		/// <param name="disposing">Indicates whether being called from the finalizer</param>
		protected void Dispose(bool disposing)
		{
			if(!disposed)
			{
				if(mImpl != IntPtr.Zero)
				{
					// The native object is deleted before the string buffer it was given is freed.
					RT_Field_delete(mImpl);
				}

				if (wrappedStr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(wrappedStr);
				}

				disposed = true;
			}
		}

		/// <summary>
		/// The finalizer, calls dispose.
		/// </summary>
		~RTField()
		{
			Dispose(false);
		}

		/// <summary>
		/// Accessor for the string inside the field when it's not a primary type
		/// </summary>
		/// <value>The str.</value>
		public string str
		{
			get
			{
				if (disposed)
				{
					throw new ObjectDisposedException("RTField");
				}
				IntPtr s;
				int size;
				if(!RT_Field_str(this.mImpl, out s, out size))
				{
					throw new DatafeedException(ErrorCode.Unknown, "str.get",
						"Wrapper failure in RTField str get property");
				}
				// A null pointer or a size of zero or less is read as an empty value rather than
				// an error.
				if (size <= 0 || s == IntPtr.Zero)
				{
					return "";
				}
				// Exactly size bytes are copied, so the native buffer need not be terminated and
				// the string stays valid after this field is released.
				return Marshal.PtrToStringAnsi(s, size);
			}
			set
			{
				if (disposed)
				{
					throw new ObjectDisposedException("RTField");
				}
				string s = value ?? "";			// handle null strings
				// The previous buffer is freed once native code accepts the new one, so repeated
				// sets hold only one buffer at a time.
				IntPtr newStr = Marshal.StringToHGlobalAnsi(s);
				if(!RT_Field_set_str(this.mImpl, newStr, s.Length))
				{
					Marshal.FreeHGlobal(newStr);
					throw new DatafeedException(ErrorCode.Unknown, "str.set",
						"Wrapper failure in RTField str set property");
				}
				if(this.wrappedStr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(this.wrappedStr);
				}
				this.wrappedStr = newStr;
			}
		}

		/// <summary>
		/// Conversion method for using a string as an integer
		/// </summary>
		public int ToInt()
		{
			if (disposed)
			{
				throw new ObjectDisposedException("RTField");
			}
			int ret;
			// The conversion is done natively, and a false return becomes a DatafeedException.
			if(!RT_Field_to_int(this.mImpl, out ret))
			{
				throw new DatafeedException(ErrorCode.Unknown, "ToInt",
					"Wrapper failure in RTField ToInt method");
			}
			return ret;
		}

		/// <summary>
		/// Conversion method for using a string as an unsigned integer
		/// </summary>
		public uint ToUint()
		{
			if (disposed)
			{
				throw new ObjectDisposedException("RTField");
			}
			uint ret;
			if (!RT_Field_to_uint(this.mImpl, out ret))
			{
				throw new DatafeedException(ErrorCode.Unknown, "ToUint",
					"Wrapper failure in RTField ToUint method");
			}
			return ret;
		}

		/// <summary>
		/// Conversion method for using a string as a double
		/// </summary>
		public double ToDouble()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("RTField");
			}

			IntPtr s;
			int size;
			if (!RT_Field_str(this.mImpl, out s, out size))
			{
				throw new DatafeedException(ErrorCode.Unknown, "ToDouble",
					"Wrapper failure in RTField ToDouble method");
			}
			// Parsing happens on the managed side with double.Parse and the invariant culture. Empty
			// or unparseable text is logged at Debug level and returns 0, so the method throws
			// only when disposed or when the native read fails.
			double ret = 0;
			if (size > 0 && s != IntPtr.Zero)
			{
				try
				{
					ret = double.Parse(Marshal.PtrToStringAnsi(s, size), CultureInfo.InvariantCulture);
				}
				catch (Exception e)
				{
					RTLogger.Log(LogLevel.Debug, "Exception while parsing RTField to double: " + e.Message);
				}
			}
			return ret;
		}

		/// <summary>
		/// Conversion method for using a string as a long int
		/// </summary>
		public Int64 ToInt64()
		{
			if (disposed)
			{
				throw new ObjectDisposedException("RTField");
			}
			Int64 ret;
			if(!RT_Field_to_int64(this.mImpl, out ret))
			{
				throw new DatafeedException(ErrorCode.Unknown, "ToInt64",
					"Wrapper failure in RTField ToInt64 method");
			}
			return ret;
		}

		/// <summary>
		/// Conversion method for using a string as an unsigned long int
		/// </summary>
		public UInt64 ToUint64()
		{
			if (disposed)
			{
				throw new ObjectDisposedException("RTField");
			}
			UInt64 ret;
			if(!RT_Field_to_uint64(this.mImpl, out ret))
			{
				throw new DatafeedException(ErrorCode.Unknown, "ToUint64",
					"Wrapper failure in RTField ToUint64 method");
			}
			return ret;
		}

		/// <summary>
		/// Accessor for the boolean indicator of whether the field is empty or not
		/// </summary>
		public bool Empty
		{
			get
			{
				if (disposed)
				{
					throw new ObjectDisposedException("RTField");
				}
				bool ret;
				if(!RT_Field_empty(this.mImpl, out ret))
				{
					throw new DatafeedException(ErrorCode.Unknown, "Empty",
						"Wrapper failure in RTField Empty property");
				}
				return ret;
			}
		}

		/// <summary>
		/// Indicates whether this object is equal to another object
		/// </summary>
		public bool Equals(RTField other)
		{
			// Two disposed fields are equal whatever their address. Live ones are equal only when
			// they wrap the same native object.
			if (other == (RTField)null)
			{
				return false;
			}
			if(other == (RTField)this)
			{
				return true;
			}
			if(this.disposed != other.disposed)
			{
				return false;
			}
			if(this.disposed)
			{
				return true;
			}
			return this.mImpl == other.mImpl;
		}

		/// <summary>
		/// Converts this object to a string
		/// </summary>
		public override string ToString()
		{
			// Unlike RTFidField.ToString, this throws ObjectDisposedException once the field is
			// disposed.
			return str;
		}
	}
}
