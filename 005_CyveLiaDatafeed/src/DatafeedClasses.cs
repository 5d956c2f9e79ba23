/*
 * Wraps a native library's key/counter object and its options-greeks settings for managed callers,
 * turning native failures into DatafeedException. KeyCounter owns one native handle made by a
 * native constructor, reads its two strings back through out pointers, and frees the handle
 * through Dispose or its finalizer. OptionsGreeksFeature has no instance state: its static
 * properties call native getters and setters directly, and each throws when the native call
 * returns false.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed {
	public class DatafeedException : System.ApplicationException {
		public ErrorCode ErrorCode {
			get;
		}

		/// <summary>
		/// Data is keyed by the error code, so funcName is stored under rc. A new exception's Data
		/// starts empty, so this Add does not collide.
		/// </summary>
		internal DatafeedException(ErrorCode rc, string funcName, string message) : base(message) {
			this.ErrorCode = rc;
			this.Data.Add(rc, funcName);
		}
		internal DatafeedException(ErrorCode rc, string funcName, string message, Exception inner) : base(message, inner) {
			this.ErrorCode = rc;
			this.Data.Add(rc, funcName);
		}

		public override string ToString() {
			// Enum.GetName returns null for a value with no named member, and that concatenates as
			// empty text.
			string v = "DatafeedException with error code ErrorCode." + Enum.GetName(typeof(ErrorCode), this.ErrorCode) + ":";
			if ( this.Data != null ) {
				// Each entry prints as its key (the error code) and its function name. The
				// constructors add one entry, and callers may add more.
				foreach ( System.Collections.DictionaryEntry e in this.Data ) {
					v += string.Format("\n\te: {0}, function: {1}", e.Key, e.Value);
				}
			}
			v += "\n" + base.ToString();
			if ( this.InnerException != null ) {
				v += "\nInner: " + this.InnerException.ToString();
			}
			return v;
		}
	}

	public class KeyCounter : IDisposable {
		[DllImport("fdsrtc_vc143_win64")]
		private static extern IntPtr KeyCounter_new();

		[DllImport("fdsrtc_vc143_win64")]
		private static extern IntPtr KeyCounter_new_from_args(IntPtr key, IntPtr counter);

		[DllImport("fdsrtc_vc143_win64")]
		private static extern IntPtr KeyCounter_new_copy(IntPtr other);
		[DllImport("fdsrtc_vc143_win64")]
		private static extern IntPtr KeyCounter_new_move(IntPtr other);
		[DllImport("fdsrtc_vc143_win64")]
		private static extern void KeyCounter_delete(IntPtr k);

		[DllImport("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool KeyCounter_get_key(IntPtr k, out IntPtr key);
		[DllImport("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool KeyCounter_get_counter(IntPtr k, out IntPtr counter);

		/// <summary>
		/// The native handle, reset to zero on disposal. It is internal so the copy constructor can
		/// read another instance's handle.
		/// </summary>
		internal IntPtr mImpl;
		internal bool disposed=false;
		public KeyCounter() {
			this.mImpl = KeyCounter_new();
			if ( this.mImpl == IntPtr.Zero ) {
				throw new DatafeedException(ErrorCode.Unknown, "KeyCounter", "Failed to create new noarg KeyCounter");
			}
			disposed = false;
		}
		public KeyCounter(string key, string counter) {
			// A null argument becomes an empty string. Both unmanaged ANSI buffers are freed right
			// after the native call and before the null check, so they are released even when
			// creation fails.
			IntPtr k = Marshal.StringToHGlobalAnsi(key ?? "");
			IntPtr c = Marshal.StringToHGlobalAnsi(counter ?? "");
			this.mImpl = KeyCounter_new_from_args(k, c);
			Marshal.FreeHGlobal(k);Marshal.FreeHGlobal(c);
			if ( this.mImpl == IntPtr.Zero ) {
				throw new DatafeedException(ErrorCode.Unknown, "KeyCounter", "Failed to create new KeyCounter from arguments (" + key+","+counter+")");
			}
			disposed = false;
		}
		public KeyCounter(KeyCounter other) {
			// A null or already-disposed source, whose handle is zero, gets a default native
			// object instead of a copy.
			if ( other == null || other.mImpl == IntPtr.Zero ) {
				this.mImpl = KeyCounter_new();
			} else {
				this.mImpl = KeyCounter_new_copy(other.mImpl);
			}
			if ( this.mImpl == IntPtr.Zero ) {
				throw new DatafeedException(ErrorCode.Unknown, "KeyCounter", "Failed to create new KeyCounter from Copy");
			}
			disposed = false;
		}
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// The disposing flag is not consulted, because only the unmanaged handle is released and
		/// the finalizer may do that too. The disposed flag makes the native delete run at most
		/// once.
		/// </summary>
		protected void Dispose(bool disposing) {
			if ( !this.disposed ) {
				if ( this.mImpl != IntPtr.Zero ) {
					KeyCounter_delete(this.mImpl);
					this.mImpl = IntPtr.Zero;
				}
				disposed = true;
			}
		}
		/// <summary>
		/// Runs only for instances never disposed, because Dispose calls GC.SuppressFinalize.
		/// </summary>
		~KeyCounter() {
			this.Dispose(false);
		}
		public string Key {
			get {
				// Checked first because mImpl is zero after disposal.
				if ( this.disposed ) {
					throw new ObjectDisposedException("KeyCounter","Key property called on Disposed KeyCounter");
				}
				IntPtr key;
				// A false return means the native call failed. A successful call that hands back a
				// null pointer yields an empty string, not null.
				if ( !KeyCounter_get_key(this.mImpl, out key) ) {
					throw new DatafeedException(ErrorCode.Unknown, "Key.get", "KeyCounter Key property failed");
				}
				if ( key == IntPtr.Zero ) {
					return "";
				}
				return Marshal.PtrToStringAnsi(key);
			}
		}
		public string Counter {
			get {
				if ( this.disposed ) {
					throw new ObjectDisposedException("KeyCounter","Counter property called on Disposed KeyCounter");
				}
				IntPtr c;
				if ( !KeyCounter_get_counter(this.mImpl, out c) ) {
					throw new DatafeedException(ErrorCode.Unknown, "Counter.get", "KeyCounter Counter property failed");
				}
				if ( c == IntPtr.Zero ) {
					return "";
				}
				return Marshal.PtrToStringAnsi(c);
			}
		}

		/// <summary>
		/// Reads both properties, so it throws ObjectDisposedException on a disposed instance.
		/// </summary>
		public override string ToString() {
			return "Key: " + this.Key + "\nCounter: " + this.Counter;
		}
	}
	
	public class OptionsGreeksFeature {
		[DllImport("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool OptGreeksFeature_get_update_interval(out uint interval);
		[DllImport("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool OptGreeksFeature_set_update_interval(uint interval);
		[DllImport("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool OptGreeksFeature_get_use_calculated_mid_price(out bool interval);
		[DllImport("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool OptGreeksFeature_set_use_calculated_mid_price(bool interval);

		/// <summary>
		/// Each get or set goes straight to the native call. A false result becomes a
		/// DatafeedException with ErrorCode.Unknown, and no value is cached here.
		/// </summary>
		public static uint UpdateInterval {
			get {
				uint lo;
				if ( !OptGreeksFeature_get_update_interval(out lo) ) {
					throw new DatafeedException(ErrorCode.Unknown, "UpdateInterval.get", "Wrapper failure in OptGreeks UpdateInterval property get");
				}
				return lo;
			}
			set {
				if ( !OptGreeksFeature_set_update_interval(value) ) {
					throw new DatafeedException(ErrorCode.Unknown, "UpdateIntervl.set", "Wrapper failure in OptGreeks UpdateInterval property set");
				}
			}
		}
		/// <summary>
		/// Follows the same pattern as UpdateInterval: a native get or set, with a false return
		/// turned into an exception.
		/// </summary>
		public static bool UseCalculatedMidPrice {
			get {
				bool interval;
				if ( !OptGreeksFeature_get_use_calculated_mid_price(out interval) ) {
					throw new DatafeedException(ErrorCode.Unknown, "UseCalculatedMidPrice.get", "Wrapper failure in OptGreeks UseCalculatedMidPrice property get");
				}
				return interval;
			}
			set {
				if ( !OptGreeksFeature_set_use_calculated_mid_price(value) ) {
					throw new DatafeedException(ErrorCode.Unknown, "UseCalculatedMidPrice.set", "Wrapper failure in OptGreeks UseCalculatedMidPrice property set");
				}
			}
		}
	}
}
