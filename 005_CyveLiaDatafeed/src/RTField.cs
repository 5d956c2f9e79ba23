using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
	/// <summary>
	/// Wrapper class for RT_Field
	/// </summary>
	class RTField : IDisposable, IEquatable<RTField>
	{
		internal IntPtr mImpl;
		internal bool disposed;
		/// <summary>
		/// ANSI copy of the text in unmanaged memory owned by this object. The setter replaces it
		/// and Dispose frees it.
		/// </summary>
		private IntPtr wrappedStr;

		#region Unmanaged function declarations
		[DllImport ("fdsrtc_vc143_win64")]
		private static extern IntPtr RT_Field_new();
		[DllImport ("fdsrtc_vc143_win64")]
		private static extern IntPtr RT_Field_new_args(IntPtr str,System.Int32 size);
		[DllImport ("fdsrtc_vc143_win64")]
		private static extern void RT_Field_delete(IntPtr f);
		[DllImport ("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Field_set_str(IntPtr f,IntPtr str,System.Int32 size);
		[DllImport ("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Field_str(IntPtr f,out IntPtr str,out System.Int32 size);
		[DllImport ("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Field_to_int(IntPtr f,out System.Int32 value);
		[DllImport ("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Field_to_uint(IntPtr f,out System.UInt32 value);
		[DllImport ("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Field_to_double(IntPtr f,out System.Double value);
		[DllImport ("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Field_to_int64(IntPtr f,out System.Int64 value);
		[DllImport ("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Field_to_uint64(IntPtr f,out System.UInt64 value);
		[DllImport ("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_Field_empty(IntPtr f,out bool value);
		#endregion

		/// <summary>
		/// Default constructor, initializes wrapped implementation
		/// </summary>
		public RTField()
		{
			mImpl = RT_Field_new();
			if (mImpl == IntPtr.Zero)
			{
				throw new DatafeedException(ErrorCode.Unknown, "RTField()", "Failed to create new noarg RTField");
			}
			disposed = false;
		}

		/// <summary>
		/// Constructor from string value, "" if no str given
		/// </summary>
		public RTField(string str)
		{
			string val = str ?? "";
			wrappedStr = Marshal.StringToHGlobalAnsi(val);
			// The length excludes the terminating zero that StringToHGlobalAnsi appends.
			mImpl = RT_Field_new_args(wrappedStr, val.Length);
			if (mImpl == IntPtr.Zero)
			{
				throw new DatafeedException(ErrorCode.Unknown, "RTField(str)", "Failed to create new RTField from string \"" + str + "\"");
			}
			disposed = false;
		}

		/// <summary>
		/// Internal constructor from impl
		/// </summary>
		internal RTField(IntPtr impl)
		{
			// Takes ownership of impl, so Dispose deletes it. No string buffer is allocated on
			// this path.
			mImpl = impl;
			disposed = false;
		}

		/// <inheritdoc />
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// Internal dispose method, for managing unmanaged memory
		/// </summary>
		/// <param name="disposing"></param>
		protected void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (mImpl != IntPtr.Zero)
				{
					// The native field is deleted before the buffer it was given is freed.
					RT_Field_delete(mImpl);
				}
				// deletes memory allocated in marshalling string (if it was created that way)
				if (wrappedStr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(wrappedStr);
				}
				disposed = true;
			}
		}

		/// <summary>
		/// Desructor
		/// </summary>
		~RTField()
		{
			Dispose(false);
		}

		#region Properties

		/// <summary>
		/// \brief Get/Set string value. Note: If this field was retrieved from a DatafeedTable or DataResponse, do not set 
		/// this value, as is can invalidate the entire response, causing unpredictable behavior
		/// </summary>
		public string str
		{
			get
			{
				if (disposed)
				{
					throw new ObjectDisposedException("RTField");
				}
				System.IntPtr str;
				System.Int32 size;
				if (!RT_Field_str(mImpl, out str, out size))
				{
					throw new DatafeedException(ErrorCode.Unknown, "str.get", "Wrapper failure in RTField str get property");
				}
				// A zero size or a null pointer yields an empty string and never null. The
				// empty-text checks in RTFidField depend on this.
				if (size <= 0 || str == IntPtr.Zero)
				{
					return "";
				}
                // Reads exactly size bytes, so the native text does not need a terminating zero.
                return Marshal.PtrToStringAnsi(str, size);
			}
			set
			{
				if (disposed)
				{
					throw new ObjectDisposedException("RTField");
				}
				// set value to "", if val is null
				string val = value ?? "";
				// marshal the string
				IntPtr newStr = Marshal.StringToHGlobalAnsi(val);
				// If this fails, the new buffer is freed and the old one stays in wrappedStr.
				if (!RT_Field_set_str(mImpl, newStr, val.Length))
				{
					Marshal.FreeHGlobal(newStr);
					throw new DatafeedException(ErrorCode.Unknown, "str.set", "Wrapper failure in RTField str set property");
				}
				// Then delete the old memory allocated in marshalling, if it was allocated
				if (wrappedStr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(wrappedStr);
				}
				wrappedStr = newStr;
			}
		}
		#endregion

		#region Converters

		// for conversion from RTField to managed types
		/// <summary>
		/// Converts string rep to Int32
		/// </summary>
		public Int32 ToInt()
		{
			if (disposed)
			{
				throw new ObjectDisposedException("RTField");
			}
			System.Int32 value;
			// A native conversion failure throws here, and RTFidField.Get turns that into null.
			if (!RT_Field_to_int(mImpl, out value))
			{
				throw new DatafeedException(ErrorCode.Unknown, "ToInt", "Wrapper failure in RTField ToInt method");
			}
			return value;
		}

		/// <summary>
		/// Converts string rep to UInt32
		/// </summary>
		public UInt32 ToUint()
		{
			if (disposed)
			{
				throw new ObjectDisposedException("RTField");
			}
			System.UInt32 value;
			if (!RT_Field_to_uint(mImpl, out value))
			{
				throw new DatafeedException(ErrorCode.Unknown, "ToUint", "Wrapper failure in RTField ToUint method");
			}
			return value;
		}

		/// <summary>
		/// Converts string rep to Double
		/// </summary>
		public Double ToDouble()
		{
			if (disposed)
			{
				throw new ObjectDisposedException("RTField");
			}
			System.IntPtr strRep;
			System.Int32 size;
			if (!RT_Field_str(mImpl, out strRep, out size))
			{
				throw new DatafeedException(ErrorCode.Unknown, "ToDouble", "Wrapper failure in RTField ToDouble method");
			}
			// Unlike the other converters, this parses the managed text with the invariant culture.
			// Text that does not parse gives 0 instead of an exception, so Get<Double> returns 0
			// rather than null for it.
			Double retVal = 0;
			if (size > 0 && strRep != IntPtr.Zero)
			{
				try
				{
					retVal = Double.Parse(Marshal.PtrToStringAnsi(strRep, size), System.Globalization.CultureInfo.InvariantCulture);
				}
				catch (Exception e)
				{
					RTLogger.Log(LogLevel.Debug, "Exception while parsing RTField to double: " + e.Message);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Converts string rep to Int64
		/// </summary>
		public Int64 ToInt64()
		{
			if (disposed)
			{
				throw new ObjectDisposedException("RTField");
			}
			System.Int64 value;
			if (!RT_Field_to_int64(mImpl, out value))
			{
				throw new DatafeedException(ErrorCode.Unknown, "ToInt64", "Wrapper failure in RTField ToInt64 method");
			}
			return value;
		}

		/// <summary>
		/// Converts string rep to UInt64
		/// </summary>
		public UInt64 ToUint64()
		{
			if (disposed)
			{
				throw new ObjectDisposedException("RTField");
			}
			System.UInt64 value;
			if (!RT_Field_to_uint64(mImpl, out value))
			{
				throw new DatafeedException(ErrorCode.Unknown, "ToUint64", "Wrapper failure in RTField ToUint64 method");
			}
			return value;
		}
		#endregion

		#region Other
		/// <summary>
		/// Whether or not the field is empty
		/// </summary>
		public bool Empty 
		{
			get
			{
				if (disposed)
				{
					throw new ObjectDisposedException("RTField");
				}
				bool retVal;
				if (!RT_Field_empty(mImpl, out retVal))
				{
					throw new DatafeedException(ErrorCode.Unknown, "Empty", "Wrapper failure in RTField Empty property");
				}
				return retVal;
			}
		}
		#endregion

		/// <inheritdoc />
		public bool Equals(RTField other)
		{
			// Equality compares native pointers, not text.
			if (other == null)
				return false;
			if (other == this)
				return true;
			if (!(disposed == other.disposed))
				return false;
			// if disposed (both must be, since if one were not then they wouldn't be equal), no need to check any
			// other values as they no longer exist
			if (disposed)
				return true;
			// if memory pointed to by mImpl is the same, these objects must be equal
			// in particular if both mImpls are null, but in either case not disposed, then equal
			return mImpl == other.mImpl;
		}

		/// <inheritdoc />
		public override string ToString()
		{
			// Throws ObjectDisposedException once the field is disposed, as str does.
			return str;
		}
	}
}
