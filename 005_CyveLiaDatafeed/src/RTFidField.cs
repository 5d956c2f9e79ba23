using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
	/// <summary>
	/// Wrapper class for RT_FidField, a Real-time field and associated Fid
	/// </summary>
	public class RTFidField : IDisposable, IEquatable<RTFidField>, IComparable<RTFidField>
	{
		internal IntPtr mImpl;
		internal bool disposed;

		#region Unmanaged function declarations
		[DllImport ("fdsrtc_vc143_win64")]
		private static extern IntPtr RT_FidField_new();
		[DllImport ("fdsrtc_vc143_win64")]
		private static extern IntPtr RT_FidField_new_from_field(System.Int32 fid, IntPtr fld);
		[DllImport ("fdsrtc_vc143_win64")]
		private static extern void RT_FidField_delete(IntPtr f);
		[DllImport ("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FidField_fid(IntPtr f, out Int32 fid);
		[DllImport ("fdsrtc_vc143_win64")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FidField_data(IntPtr f, IntPtr field);
		#endregion

		internal RTField fld = null;

		/// <summary>
		/// Default constructs an empty RTFidField
		/// </summary>
		public RTFidField()
		{
			// fld stays null on this path, so Dispose frees only the native FidField.
			mImpl = RT_FidField_new();
			if (mImpl == IntPtr.Zero)
			{
				throw new DatafeedException(ErrorCode.Unknown, "FidField", "Failed to create new FidField");
			}
			disposed = false;
		}

		/// <summary>
		/// Constructs an RTFidField with given id and field. This class is internal, since it is only a
		/// public member of DataResponse. The user should not need to construct one individually
		/// </summary>
		/// <param name="fid">RTFidField fid (field id)</param>
		/// <param name="field">RTField to wrap</param>
		internal RTFidField(Int32 fid, RTField field)
		{
			// The native object is built from the native pointer of field, and field is then owned
			// here, so disposing this object also disposes field.
			mImpl = RT_FidField_new_from_field(fid, field.mImpl);
			if (mImpl == IntPtr.Zero)
			{
				throw new DatafeedException(ErrorCode.Unknown, "FidField(args)",
                    string.Format("Failed to create new FidField from args, fid: {0} fld: {1}", fid, field));
			}
			fld = field;
			disposed = false;
		}

		/// <inheritdoc />
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Internal Dispose method, for managing unmanaged memory
		/// </summary>
		/// <param name="disposing"></param>
		protected void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (mImpl != IntPtr.Zero)
				{
					RT_FidField_delete(mImpl);
				}
				// for the case where an RTFidField is constructed in-place without an RTField, no need to
				// to delete the RTField, since it doesn't even exist
				if (fld != null && !fld.disposed)
				{
					fld.Dispose();
				}
				disposed = true;
			}
		}
		/// <summary>
		/// Class destructor, calls Dispose
		/// </summary>
		~RTFidField()
		{
			Dispose(false);
		}

		/// <summary>
		/// The field id (or ric) of the given class
		/// </summary>
		public Int32 Id
		{
			get
			{
				if (disposed)
				{
					throw new ObjectDisposedException("FidField");
				}
				Int32 ind;
				if (!RT_FidField_fid(mImpl, out ind))
				{
					throw new DatafeedException(ErrorCode.Unknown, "Id.get", "Wrapper failure in FidField Id Property");
				}
				return ind;
			}
		}

		/// <summary>
		/// The string representation of the field
		/// </summary>
		public string Value
		{
			get
			{
				if (disposed)
				{
					throw new ObjectDisposedException("FidField");
				}
				RTField field = new RTField();
				if (!RT_FidField_data(mImpl, field.mImpl))
				{
					throw new DatafeedException(ErrorCode.Unknown, "Value.get", "Wrapper failure in FidField Value Property");
				}
				string val = field.str;
				field.Dispose();
				return val;
			}
		}

		/// <summary>
		/// Gets the FidField as a given Type VAL_T, throws DatafeedException on type conversion error
		/// </summary>
		/// <typeparam name="VAL_T">Desired value type: [UInt32|UInt64|Int32|Int64|Double|DateTime|TimeSpan|String]</typeparam>
		/// <returns>FidField value casted to appropriate type</returns>
        public VAL_T? Get<VAL_T>() where VAL_T : struct
		{
			if (disposed)
			{
				throw new ObjectDisposedException("FidField");
			}
			RTField field = new RTField();
			if (!RT_FidField_data(mImpl, field.mImpl))
			{
				throw new DatafeedException(ErrorCode.Unknown, "Get<>", "Wrapper failure in FidField Generic Get");
			}
			string fieldStr = field.str;
			// Empty text means no value, so every type gets null. This return is outside the
			// try/finally, so the temporary field has to be disposed here.
			if (fieldStr.Equals("") && typeof(VAL_T) != typeof(string))
			{
				field.Dispose();
                return default(VAL_T?);
            }

			try
			{
				switch (typeof(VAL_T).Name)
				{
					case "String":
					{
						return (VAL_T)(object)fieldStr;
					}
					case "UInt32":
					{
						return (VAL_T)(object)field.ToUint();
					}
					case "UInt64":
					{
						return (VAL_T)(object)field.ToUint64();
					}
					case "Int32":
					{
						return (VAL_T)(object)field.ToInt();
					}
					case "Int64":
					{
						return (VAL_T)(object)field.ToInt64();
					}
					case "Double":
					{
						return (VAL_T)(object)field.ToDouble();
					}
					case "DateTime":
					{
						// When the field map is loaded it picks the branch: Date fields go to the
						// YYYYMMDD parse below, Time fields become today's local date at that time
						// of day, and any other type gives null. Without the map the text is
						// always read as YYYYMMDD.
						if (RTFieldMap.IsValid && RTFieldMap.GetType(Id) != RTFieldType.Date)
						{
							// a time field is returned as today's date at that time of day
							if (RTFieldMap.GetType(Id) != RTFieldType.Time)
								return default(VAL_T?);
							if (fieldStr.Length != 6 && fieldStr.Length != 9)
								return default(VAL_T?);
							int th;
							int tm;
							int ts;
							int tms;
							SplitTimeField(fieldStr, out th, out tm, out ts, out tms);
							DateTime now = DateTime.Now;
							try
							{
								return (VAL_T)(object)new DateTime(now.Year, now.Month, now.Day, th, tm, ts, tms);
							}
							catch (Exception e)
							{
								// The outer catch below also catches this exception, so the caller
								// still gets null for a time such as 250000 that DateTime rejects.
								throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as DateTime", e);
							}
						}
						// in this case the format is YYYYMMDD
						if (fieldStr.Length != 8)
                            return default(VAL_T?);
						// int.Parse throws on non-digit text and the outer catch turns that into
						// null. The eight digits split as Y = num / 10000, M = the next two digits
						// and D = the last two.
						int num = int.Parse(fieldStr);
						int Y = num / 10000;
						int M = (num - (Y * 10000)) / 100;
						int D = num % 100;
						try
						{
							return (VAL_T)(object)new DateTime(Y, M, D);
						}
						catch (Exception e)
						{
							throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as DateTime", e);
						}
					}
					case "TimeSpan":
					{
						// Without the field map, any six- or nine-digit text is read as a time of
						// day.
						if (RTFieldMap.IsValid && RTFieldMap.GetType(Id) != RTFieldType.Time)
						{
							return default(VAL_T?);
						}
						// in this case the format is HHMMSS or HHMMSSmmm
						if (fieldStr.Length != 6 && fieldStr.Length != 9)
                            return default(VAL_T?);
						int h;
                        int m;
                        int s;
                        int ms;
						SplitTimeField(fieldStr, out h, out m, out s, out ms);
						try
						{
							// The parts are not range-checked here, so 250000 gives a TimeSpan of
							// 25 hours instead of an error.
							return (VAL_T)(object)new TimeSpan(0, h, m, s, ms);
						}
						catch (Exception e)
						{
							throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as TimeSpan", e);
						}
					}
					default:
					{
						System.ComponentModel.TypeConverter convert = System.ComponentModel.TypeDescriptor.GetConverter(typeof(VAL_T));
                        return convert == null ? default(VAL_T?)
                            : (VAL_T?)convert.ConvertFromInvariantString(fieldStr);
					}
				}
			}
			catch (Exception e)
			{
				// Value reads the native data again through a new temporary field.
				RTLogger.Log(LogLevel.Debug, string.Format("Fail to convert field: \"{0}\" " +
					"to type: {1}, exception:\n{2}", Value, typeof(VAL_T), e));
                return default(VAL_T?);
            }
			finally
			{
				// This runs on every return inside the try, including the conversion failures the
				// catch above turns into null.
				field.Dispose();
			}
		}

		/// <summary>
		/// Callers check the length first, since six digits are split as HHMMSS and any other
		/// length as HHMMSSmmm. 143005 gives 14, 30, 5, 0 and 143005250 gives 14, 30, 5, 250. Nine
		/// digits stay below Int32.MaxValue, so int.Parse cannot overflow here.
		/// </summary>
		internal void SplitTimeField(string contents, out int hr, out int mn, out int sc, out int ms)
		{
			int num = int.Parse(contents);
			if (contents.Length == 6)
			{
				hr = num / 10000;
				mn = (num - (hr * 10000)) / 100;
				sc = num - (hr * 10000) - (mn * 100);
				ms = 0;
			}
			else
			{
				hr = num / 10000000;
				mn = (num - (hr * 10000000)) / 100000;
				sc = (num - (hr * 10000000) - (mn * 100000)) / 1000;
				ms = num % 1000;
			}
		}

		/// <inheritdoc />
		public bool Equals(RTFidField other)
		{
			// Equality means both wrap the same native object. Two wrappers over separate native
			// objects with the same Id and text are unequal.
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
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (obj == this)
				return true;
			if (obj is RTFidField)
				return Equals((RTFidField)obj);
			return false;
		}

		/// <inheritdoc />
		public override int GetHashCode()
		{
			const int baseVal = 239;
			int id = Id;
			string value = Value;
			return baseVal + (157 * id) + (127 * value.GetHashCode()) + (37 * disposed.GetHashCode());
		}

		/// <inheritdoc />
		public int CompareTo(RTFidField other)
		{
			// reflexive comparison check
			if (other == this)
				return 0;
			// if other is null or it is empty, this field is "greater", unless both are empty
            if (other == null || string.IsNullOrEmpty(other.Value))
				return (other != null && string.IsNullOrEmpty(Value)) ? 0 : 1;
			// we don't want empty fids, as it messes up comparisons
			if (string.IsNullOrEmpty(Value))
				return -1;
			// Both sides have non-empty text at this point. Order is by Id first and then by text,
			// using the current culture's string comparison.
			int idComp = Id.CompareTo(other.Id);
			// If ids are unequal the fields are different, so return the result of the id compare
			if (idComp != 0)
				return idComp;
			// otherwise return the str comparison
			return Value.CompareTo(other.Value);
		}

		/// <summary>
		/// Whether or not the given data is valid.
		/// </summary>
		public bool IsEmpty
		{
			get { return string.IsNullOrEmpty(Value); }
		}

		/// <inheritdoc />
		public override string ToString()
		{
			// This check comes first so that ToString never reads Id or Value after Dispose.
			if (disposed)
				return "Disposed RTFidField";
			return string.Format("{0}: {1}", Id, Value);
		}
	}
}
