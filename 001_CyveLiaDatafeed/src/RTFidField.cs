/*
 * Wraps a native pairing of a numeric field id and a field value behind the handle in mImpl. Id
 * and Value ask the native library on every read. Get<VAL_T> has the native code fill a temporary
 * RTField and then converts its text according to the requested type's name, and a field-type map
 * decides how date and time text is read. Dispose frees the native handle and the RTField the
 * instance was built from, and the static counters record how many instances were created and
 * released.
 */
using System;

namespace CyveLia.Datafeed {
	public class RTFidField : IDisposable, IEquatable<RTFidField>, IComparable<RTFidField> {

		/// <summary>Pimpl idiom for a FidField object</summary>
		internal IntPtr mImpl;
		internal bool disposed;
		#region dllimport declarations
		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		private static extern IntPtr RT_FidField_new();

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		private static extern IntPtr RT_FidField_new_from_field(int fid, IntPtr fld);

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		private static extern void RT_FidField_delete(IntPtr f);

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		[return : System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		private static extern bool RT_FidField_fid(IntPtr f, out int fid);

		[System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32d")]
		[return : System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		private static extern bool RT_FidField_data(IntPtr f, IntPtr field);
		#endregion

		/// <summary>
		/// Set only by the internal constructor. Dispose also releases it unless it is already
		/// disposed, so that RTField is owned by this object.
		/// </summary>
		internal RTField fld = null;

		/// <summary>Create a zeroed FidField</summary>
		public RTFidField() {
			mImpl = RT_FidField_new();
			if (mImpl == IntPtr.Zero) {
				throw new DatafeedException(ErrorCode.Unknown, "FidField", "Failed to create new FidField");
			}
			disposed = false;
			m_alive = true;
			++s_created;
		}

		internal RTFidField(int fid, RTField field) {
			// The RTField's own native handle is passed to the library, and the RTField is kept in
			// fld so it is disposed together with this object.
			mImpl = RT_FidField_new_from_field(fid, field.mImpl);
			if (mImpl == IntPtr.Zero) {
				throw new DatafeedException(ErrorCode.Unknown, "FidField(args)", String.Format("Failed to create new FidField from args, fid: {0} fld: {1}", fid, field));
			}
			fld = field;
			disposed = false;
			m_alive = true;
			++s_created;
		}

		/// <summary>Dispose unmanaged resources if not already disposed</summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs from both Dispose and the finalizer and does the same work either way. The disposed
		/// flag makes later calls no-ops, and m_alive keeps s_deleted from counting one instance
		/// twice.
		/// </summary>
		protected void Dispose(bool disposing) {
			if (!disposed) {
				if (mImpl != IntPtr.Zero) {
					RT_FidField_delete(mImpl);
				}
				if (fld != null && !fld.disposed) {
					fld.Dispose();
				}

				if (m_alive) {
					++s_deleted;
					m_alive = false;
				}
				disposed = true;
			}
		}

		~RTFidField() {
			Dispose(false);
		}

		/// <summary>Get the id for the field</summary>
		public int Id {
			get {
				if (disposed) {
					throw new ObjectDisposedException("FidField");
				}
				int fid = 0;
				bool success = RT_FidField_fid(mImpl, out fid);
				if (!success) {
					throw new DatafeedException(ErrorCode.Unknown, "Id.get", "Wrapper failure in FidField Id Property");
				}
				return fid;
			}
		}

		/// <summary>Get the value associated with the field</summary>
		public String Value {
			get {
				if (disposed) {
					throw new ObjectDisposedException("FidField");
				}
				// The native call fills a fresh empty RTField with this field's data. Its text is
				// read out and the temporary is disposed before returning.
				RTField fld = new RTField();
				bool success = RT_FidField_data(mImpl, fld.mImpl);
				if (!success) {
					throw new DatafeedException(ErrorCode.Unknown, "Value.get", "Wrapper failure in FidField Value Property");
				}
				string str = fld.str;
				fld.Dispose();
				return str;
			}
		}

		/// <summary>Generic property to return a field as a particular type</summary>
		public VAL_T? Get<VAL_T>() where VAL_T : struct {
			if (disposed) {
				throw new ObjectDisposedException("FidField");
			}
			// The temporary is disposed on every path that gets past the native call. Empty text
			// disposes it explicitly, and after that the finally block disposes it, including on
			// the early returns inside the try.
			RTField fld = new RTField();
			bool success = RT_FidField_data(mImpl, fld.mImpl);
			if (!success) {
				throw new DatafeedException(ErrorCode.Unknown, "Get<>", "Wrapper failure in FidField Generic Get");
			}
			string str = fld.str;
			// Empty text gives null for any requested type instead of a parse failure.
			if (str.Equals("") && typeof(VAL_T) != typeof(string)) {
				fld.Dispose();
				return default(VAL_T?);
			}

			try{
				// Dispatch is on the type's simple name. The integer cases use the native
				// conversions and Double parses the text, while unlisted types fall to the type
				// converter. Any exception inside the try, including the DatafeedExceptions thrown
				// by the inner catch blocks, is caught below, logged at Debug, and turned into
				// null.
				switch (typeof(VAL_T).Name) {
				case "UInt32":
					return (VAL_T)(object)fld.ToUint();
				case "Int32":
					return (VAL_T)(object)fld.ToInt();
				case "UInt64":
					return (VAL_T)(object)fld.ToUint64();
				case "Int64":
					return (VAL_T)(object)fld.ToInt64();
				case "Double":
					return (VAL_T)(object)fld.ToDouble();
				case "String":
					return (VAL_T)(object)str;

				case "DateTime":
					// Without a valid field map, any DateTime request reads the text as an
					// eight-digit date: year = n/10000, month = the middle two digits, day = the
					// last two. For example, 12345678 gives 1234, 56, 78; the DateTime constructor
					// rejects month 56, and the caller ends up with null.
					if (!RTFieldMap.IsValid || RTFieldMap.GetType(Id) == RTFieldType.Date) {
					//Special handling to convert to Date/Time type
						if (str.Length != 8) {
							return default(VAL_T?);
						}
						int date = int.Parse(str);
						int year = date / 10000;
						int month = (date - year*10000)/100;
						int day = date % 100;
						try {
							return (VAL_T)(object)(new DateTime(year, month, day));
						}
						catch (Exception convEx) {
							throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as DateTime", convEx);
						}
					}
					else if (RTFieldMap.IsValid && RTFieldMap.GetType(Id) == RTFieldType.Time) {
					//Special handling to convert to Date/Time type
						if (str.Length != 6 && str.Length != 9) {
							return default(VAL_T?);
						}
						// Time-typed text supplies hour, minute, second and millisecond, and
						// today's local date from DateTime.Now fills the rest. The result's date
						// part therefore depends on when the value is read.
						int hr, mn, sc, ms;
						SplitTimeField(str, out hr, out mn, out sc, out ms);
						DateTime dt = DateTime.Now;
						try {
							return (VAL_T)(object)(new DateTime(dt.Year, dt.Month, dt.Day, hr, mn, sc, ms));
						}
						catch (Exception convEx) {
							throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as DateTime", convEx);
						}
					}
					// Reached when the map is valid and the id's type is neither Date nor Time.
					return default(VAL_T?);

				case "TimeSpan":
					// A Time-typed id is required only when the map is valid. With no valid map,
					// any six- or nine-character text is tried.
					if (RTFieldMap.IsValid && RTFieldMap.GetType(Id) != RTFieldType.Time) {
						return default(VAL_T?);
					}
					if (str.Length != 6 && str.Length != 9) {
						return default(VAL_T?);
					}
					int hr_ts, mn_ts, sc_ts, ms_ts;
					SplitTimeField(str, out hr_ts, out mn_ts, out sc_ts, out ms_ts);
					try {
						return (VAL_T)(object)(new TimeSpan(0, hr_ts, mn_ts, sc_ts, ms_ts));
					}
					catch (Exception convEx) {
						throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as TimeSpan", convEx);
					}

				default:
					// Other struct types are parsed by their TypeDescriptor converter using the
					// invariant culture. If a converter cannot take a string it throws, and the
					// catch below returns null.
					System.ComponentModel.TypeConverter conv = System.ComponentModel.TypeDescriptor.GetConverter(typeof(VAL_T));
					return conv == null ? default(VAL_T?) : (VAL_T)conv.ConvertFromInvariantString(str);
				}
			}
			catch(Exception ex) {
				RTLogger.Log(LogLevel.Debug, String.Format("Fail to convert field: \"{0}\" to type: {1}, exception:\n{2}", Value, typeof(VAL_T), ex));
				return default(VAL_T?);
			}
			finally {
				fld.Dispose();
			}
		}

		/// <summary>
		/// Splits HHMMSS or HHMMSSmmm digits by integer division, and six digits give zero
		/// milliseconds. For example, 093015 parses to 93015, giving 9, 30, 15. 093015250 parses to
		/// 93015250, giving hr 9, mn (93015250-90000000)/100000 = 30, sc 15, ms 250. Non-digit text
		/// makes int.Parse throw.
		/// </summary>
		internal void SplitTimeField(string contents, out int hr, out int mn, out int sc, out int ms) {
			int tInt = int.Parse(contents);
			if (contents.Length == 6) {
				hr = tInt / 10000;
				mn = (tInt - hr * 10000) / 100;
				sc = tInt - hr * 10000 - mn * 100;
				ms = 0;
			}
			else {
				hr = tInt / 10000000;
				mn = (tInt - hr*10000000)/100000;
				sc = (tInt - hr*10000000-mn*100000)/1000;
				ms = tInt % 1000;
			}
		}

		/// <summary>True iff pimpl Value equals that of the argument</summary>
		public bool Equals(RTFidField other) {
			// Equality is by native handle identity, so two live wrappers are equal only when they
			// share mImpl. Any two disposed instances count as equal.
			if (other == null) { return false; }
			if (other == this) { return true; }
			if (this.disposed != other.disposed) { return false; }
			if (this.disposed) { return true; }
			return this.mImpl == other.mImpl;
		}

		public override bool Equals(object obj) {
			if (obj == null) {
				return false;
			}
			if (obj == this) {
				return true;
			}
			if (obj is RTFidField) {
				return this.Equals((RTFidField)obj);
			}
			return false;
		}

		public override int GetHashCode() {
			unchecked {
				// Combines Id and the Value text with prime multipliers. The unchecked block lets
				// overflow wrap instead of throwing, and both reads go through the native library.
				return 239 + 157*Id + 127*Value.GetHashCode() + 37*disposed.GetHashCode();
			}
		}

		public int CompareTo(RTFidField other) {
			// Orders by Id, then by Value using culture-sensitive comparison. If other is null,
			// this instance is reported as greater.
			if (ReferenceEquals(this, other)) { return 0; }
			if (other == null) { return 1; }
			int result;
			result = Id.CompareTo(other.Id);
			if (result != 0) { return result; }
			return String.Compare(Value, other.Value);
		}

		public bool IsEmpty {
			// Goes through the Value getter instead of RTField.Empty, so it throws once the
			// instance is disposed.
			get { return String.IsNullOrEmpty(Value); }
		}

		public override string ToString() {
			// Checked first so a disposed instance can still be printed without calling the Id and
			// Value getters, which throw.
			if (disposed) {
				return "Disposed RTFidField";
			}
			return String.Format("{0}: {1}", Id, Value);
		}

		//Memory tracking for debugging
		public static volatile uint s_created;
		public static volatile uint s_deleted;
		public volatile bool m_alive;
	}
}
