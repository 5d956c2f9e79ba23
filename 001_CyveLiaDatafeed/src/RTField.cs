using System;

namespace CyveLia.Datafeed {
	internal class RTField : IDisposable, IEquatable<RTField> {		//IDisposable wrapper for rt_field.h

		/// <summary>Pimpl idiom for an RTField object</summary>
		internal IntPtr mImpl;
		internal bool disposed;
		#region dllimport declarations
		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		private static extern IntPtr RT_Field_new();

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		private static extern IntPtr RT_Field_new_args(IntPtr str, int size);

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		private static extern void RT_Field_delete(IntPtr f);

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		[return : System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		private static extern bool RT_Field_set_str(IntPtr f, IntPtr str, int size);

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		private static extern bool RT_Field_str(IntPtr f, out IntPtr str, out int size);

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		private static extern bool RT_Field_to_int(IntPtr f, out int value);

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		private static extern bool RT_Field_to_uint(IntPtr f, out uint value);

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		private static extern bool RT_Field_to_double(IntPtr f, out double value);

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		private static extern bool RT_Field_to_int64(IntPtr f, out long value);

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		private static extern bool RT_Field_to_uint64(IntPtr f, out ulong value);

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		private static extern bool RT_Field_empty(IntPtr f, out bool value);
		#endregion
		
		/// <summary>Create an empty RTField</summary>
		public RTField() {
			mImpl = RT_Field_new();
			if (mImpl == IntPtr.Zero) {
				throw new DatafeedException(ErrorCode.Unknown, "RTField()", "Failed to create new noarg RTField");
			}
			disposed = false;
		}

		/// <summary>
		/// Unmanaged ANSI copy of the text last handed to native code by the string constructor or
		/// the str setter. It is freed when the setter replaces it and in Dispose.
		/// </summary>
		private IntPtr wrappedStr;

		/// <summary>Create an RTField from a string</summary>
		public RTField(string str) {
			// A null argument is treated as empty text. The length passed is the managed string's
			// character count.
			string str1 = str ?? "";
			wrappedStr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(str1);
			mImpl = RT_Field_new_args(wrappedStr, str1.Length);
			if (mImpl == IntPtr.Zero) {
				throw new DatafeedException(ErrorCode.Unknown, "RTField(str)", "Failed to create new RTField from string \"" + str + "\"");
			}
			disposed = false;
		}

		/// <summary>Create an RTField from a Pimpl object</summary>
		internal RTField(IntPtr impl) {
			// Adopts the given handle without checking it for zero. Dispose will delete it, so
			// this object takes over its release.
			mImpl = impl;
			disposed = false;
		}
		
		/// <summary>Dispose unmanaged resources if not already disposed</summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Frees the native handle and the ANSI buffer. The same path runs from the finalizer, and
		/// the disposed flag stops a second free.
		/// </summary>
		protected void Dispose(bool disposing) {
			if (!disposed) {
				if (mImpl != IntPtr.Zero) {
					RT_Field_delete(mImpl);
				}
				if (wrappedStr != IntPtr.Zero) {
					System.Runtime.InteropServices.Marshal.FreeHGlobal(wrappedStr);
				}

				disposed = true;
			}
		}

		~RTField() {
			Dispose(false);
		}

		/// <summary>Property getter/setter for the string field</summary>
		public String str {
			get {
				if (disposed) {
					throw new ObjectDisposedException("RTField");
				}
				IntPtr stringPtr;
				int size;
				// Native code returns a pointer and a byte count, and a failed call throws. A zero
				// or negative count, or a null pointer, yields empty text.
				bool success = RT_Field_str(mImpl, out stringPtr, out size);
				if (!success) {
					throw new DatafeedException(ErrorCode.Unknown, "str.get", "Wrapper failure in RTField str get property");
				}
				if (size <= 0 || stringPtr == IntPtr.Zero) {
					return "";
				}
				// Exactly size bytes are copied into a new managed string, so no terminator is
				// needed and bytes past size are not read.
				return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(stringPtr, size);
			}
			set {
				if (disposed) {
					throw new ObjectDisposedException("RTField");
				}
				string str1 = value ?? "";
				// Replaces the buffer from the constructor or an earlier set once native code has
				// accepted the new one.
				IntPtr newStr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(str1);

				// On failure the new buffer is freed and the previous one stays in wrappedStr.
				bool success = RT_Field_set_str(mImpl, newStr, str1.Length);
				if (!success) {
					System.Runtime.InteropServices.Marshal.FreeHGlobal(newStr);
					throw new DatafeedException(ErrorCode.Unknown, "str.set", "Wrapper failure in RTField str set property");
				}
				if (wrappedStr != IntPtr.Zero) {
					System.Runtime.InteropServices.Marshal.FreeHGlobal(wrappedStr);
				}
				wrappedStr = newStr;
			}
		}

		/// <summary>Return contents as a 32-bit integer</summary>
		public int ToInt() {
			if (disposed) {
				throw new ObjectDisposedException("RTField");
			}
			int val = 0;
			// Conversion is done by the native library, and a false result throws, so callers
			// never receive the initial zero.
			bool success = RT_Field_to_int(mImpl, out val);
			if (!success) {
				throw new DatafeedException(ErrorCode.Unknown, "ToInt", "Wrapper failure in RTField ToInt method");
			}
			return val;
		}

		/// <summary>Return contents as an unsigned 32-bit integer</summary>
		public uint ToUint() {
			if (disposed) {
				throw new ObjectDisposedException("RTField");
			}
			uint val = 0;
			bool success = RT_Field_to_uint(mImpl, out val);
			if (!success) {
				throw new DatafeedException(ErrorCode.Unknown, "ToUint", "Wrapper failure in RTField ToUint method");
			}
			return val;
		}

		/// <summary>Return contents as an double precision floating point number</summary>
		public double ToDouble() {
			if (disposed) {
				throw new ObjectDisposedException("RTField");
			}
			IntPtr stringPtr;
			int size;
			// Unlike the integer conversions, this reads the text and parses it in managed code
			// using the invariant culture.
			bool success = RT_Field_str(mImpl, out stringPtr, out size);
			if (!success) {
				throw new DatafeedException(ErrorCode.Unknown, "ToDouble", "Wrapper failure in RTField ToDouble method");
			}
			// Stays 0.0 when the text is empty or does not parse, for example "abc". Parse errors
			// are logged at Debug and not rethrown. With the invariant culture, "1.5" reads as 1.5
			// whatever the machine's locale.
			double val = 0.0f;
			if (size > 0 && stringPtr != IntPtr.Zero) {
				try {
					val = double.Parse(System.Runtime.InteropServices.Marshal.PtrToStringAnsi(stringPtr, size), System.Globalization.CultureInfo.InvariantCulture);
				}
				catch (Exception ex) {
					RTLogger.Log(LogLevel.Debug, "Exception while parsing RTField to double: " + ex.Message);
				}
			}

			return val;
		}

		/// <summary>Return contents as a 64-bit integer</summary>
		public long ToInt64() {
			if (disposed) {
				throw new ObjectDisposedException("RTField");
			}
			long val;
			// Same native pattern as ToInt, but with a 64-bit result.
			bool success = RT_Field_to_int64(mImpl, out val);
			if (!success) {
				throw new DatafeedException(ErrorCode.Unknown, "ToInt64", "Wrapper failure in RTField ToInt64 method");
			}
			return val;
		}

		/// <summary>Return contents as an unsigned 64-bit integer</summary>
		public ulong ToUint64() {
			if (disposed) {
				throw new ObjectDisposedException("RTField");
			}
			ulong val;
			bool success = RT_Field_to_uint64(mImpl, out val);
			if (!success) {
				throw new DatafeedException(ErrorCode.Unknown, "ToUint64", "Wrapper failure in RTField ToUint64 method");
			}
			return val;
		}

		/// <summary>Returns whether the contents are empty</summary>
		public bool Empty {
			get{
				if (disposed) {
					throw new ObjectDisposedException("RTField");
				}
				bool empty;
				// Emptiness is decided by the native field, not by inspecting the text from str.
				bool success = RT_Field_empty(mImpl, out empty);
				if (!success) {
					throw new DatafeedException(ErrorCode.Unknown, "Empty", "Wrapper failure in RTField Empty property");
				}
				return empty;
			}
		}

		/// <summary>True iff pimpl pointers are the same</summary>
		public bool Equals(RTField other) {
			// Reference or handle identity, as in RTFidField.Equals, and two disposed instances
			// compare equal. GetHashCode is not overridden, so the default reference hash applies.
			if (other == null) { return false; }
			if (other == this) { return true; }
			if (this.disposed != other.disposed) { return false; }
			if (this.disposed) { return true; }
			return this.mImpl == other.mImpl;
		}

		public override string ToString() {
			// Reads through str, so it throws ObjectDisposedException after Dispose.
			return str;
		}
	}
}
