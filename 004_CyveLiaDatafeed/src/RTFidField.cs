using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace CyveLia.Datafeed
{
	/// <summary>
	/// A RTFidField object contains the Id of a field and its value.  The value can be obtained as a string
	/// value or as a type defined at request time.  The generic Get<>() method will attempt to convert 
	/// the string value of the field to the specified type.  If an internal exception occurs, null will be
	/// returned.
	/// 
	/// A RTFidField object contains unmanaged memory and MUST BE DISPOSED of by the using code.
	/// </summary>
	public class RTFidField : IDisposable, IEquatable<RTFidField>, IComparable<RTFidField>
	{
		/// <summary>
		/// Contains the unmanaged memory's address.
		/// </summary>
		internal IntPtr mImpl;

		/// <summary>
		/// Indicates whether this object has already been disposed of.
		/// </summary>
		internal bool disposed;


		/// <summary>
		/// PInvoke for constructor in native code
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		static extern private IntPtr RT_FidField_new();
	
		/// <summary>
		/// PInvoke for constructor in native code
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		static extern private IntPtr RT_FidField_new_from_field(int fid, IntPtr fld);

		/// <summary>
		/// PInvoke for destructor in native code
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		static extern private void RT_FidField_delete(IntPtr f);

		/// <summary>
		/// PInvoke for getter property method in native code
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		[return: MarshalAs(UnmanagedType.I1)]
		static extern private bool RT_FidField_fid(IntPtr f, out int fid);

		/// <summary>
		/// PInvoke for getter property method in native code
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64d")]
		[return: MarshalAs(UnmanagedType.I1)]
		static private extern bool RT_FidField_data(IntPtr f, IntPtr field);


		/// <summary>
		/// Internal field needed for marshalling
		/// </summary>
		internal RTField fld = null;

	

		/// <summary>
		/// Default constructor for an RTFidField object.  Default constructed FidField objects are not particularly useful and one must be sure that the 
		/// switch back to managed code did not eat the allocated memory.
		/// </summary>
		public RTFidField()
		{
			mImpl = RT_FidField_new();
			if (mImpl == IntPtr.Zero)
			{
				throw new DatafeedException(ErrorCode.Unknown, "FidField", "Failed to create new FidField");
			}
			disposed = false;
			// This is set only after the native allocation succeeds, so a construction that throws
			// is counted neither as created nor as deleted.
			m_alive = true;
			s_created++;
		}

		/// <summary>
		/// Internal use constructor
		/// </summary>
		/// <param name="fid">the fid associated with this FidField</param>
		/// <param name="field">The contents associated with this FidField</param>
		internal RTFidField(int fid, RTField field)
		{
			mImpl = RT_FidField_new_from_field(fid, field.mImpl);
			if (mImpl == IntPtr.Zero)
			{
				throw new DatafeedException(ErrorCode.Unknown, "FidField(args)", string.Format("Failed to create new FidField from args, fid: {0} fld: {1}", fid, field));
			}
			this.fld = field;
			disposed = false;
			m_alive = true;
			s_created++;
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
		/// <param name="disposing">Indicates whether this was user invoked or a finalizer invoked dispose</param>
		protected void Dispose(bool disposing)
		{
			if(!disposed)
			{
				if(mImpl != IntPtr.Zero)
				{
					RT_FidField_delete(mImpl);
				}

				// Also dispose of wrapped rtfield object
				if ((fld != null) && (!fld.disposed))
				{
					// The RTField passed to the internal constructor is owned by this object and
					// is disposed with it, so callers must not use it afterwards. Its own disposed
					// flag keeps it from being released twice.
					fld.Dispose();
				}

				// m_alive makes sure each deletion is counted once.
				if (m_alive)
				{
					s_deleted++;
					m_alive = false;
				}
				disposed = true;
			}
		}

		/// <summary>
		/// Finalizer method, calls dispose
		/// </summary>
		~RTFidField()
		{
			Dispose(false);
		}

		/// <summary>
		/// Created vs. Deleted tracking
		/// </summary>
		public static volatile uint s_created = 0;
		public static volatile uint s_deleted = 0;
		public volatile bool m_alive;
	

		/// <summary>
		/// Property getter for the Id wrapped in the RTFidField
		/// </summary>
		public int Id
		{
			get
			{
				if (disposed)
				{
					throw new ObjectDisposedException("FidField");
				}
				int ret;
				if (!RT_FidField_fid(this.mImpl, out ret) )
				{
					throw new DatafeedException(ErrorCode.Unknown, "Id.get", "Wrapper failure in FidField Id Property");
				}
				return ret;
			}
		}


		/// <summary>
		/// Property getter for the value wrapped in the RTFidField, ret string is the 
		/// value always as a string
		/// </summary>
		public string Value
		{
			get
			{
				if (disposed)
				{
					throw new ObjectDisposedException("FidField");
				}
				RTField fld = new RTField();
				if (!RT_FidField_data(this.mImpl, fld.mImpl))
				{
					throw new DatafeedException(ErrorCode.Unknown, "Value.get", "Wrapper failure in FidField Value Property");
				}
				// The text is copied into a managed string before the temporary field is released.
				string ret = fld.str;
				fld.Dispose();
				return ret;
			}
		}

		/// <summary>
		/// Method to return the string value of the field as the specified type.
		/// </summary>
		/// <returns>value as string</returns>
		/// <typeparam name="VAL_T">The type to convert the value to</typeparam>
		public VAL_T? Get<VAL_T>() where VAL_T : struct
		{
			if (disposed)
			{
				throw new ObjectDisposedException("FidField");
			}
			RTField fld = new RTField();
			if(!RT_FidField_data(this.mImpl, fld.mImpl))
			{
				throw new DatafeedException(ErrorCode.Unknown, "Get<>", "Wrapper failure in FidField Generic Get");
			}
			var fldstring = fld.str;
			// An empty value returns null without attempting any conversion.
			if (fldstring.Equals("") && typeof(VAL_T)!= typeof(string))
			{
				fld.Dispose();
				return null; 
			}
			try
			{
                // Dispatch is by the simple type name. Casting through object then unboxes to
                // VAL_T, which is the type the case names.
                switch (typeof(VAL_T).Name)
				{

					case "String":
						return (VAL_T)(object)fldstring;
					case "Int32":
						return (VAL_T)(object)fld.ToInt();
					case "UInt32":
						return (VAL_T)(object)fld.ToUint();
					case "Double":
						return (VAL_T)(object)fld.ToDouble();
					case "Int64":
						return (VAL_T)(object)fld.ToInt64();
					case "UInt64":
						return (VAL_T)(object)fld.ToUint64();
					case "DateTime":
						// Without a valid field map every DateTime request is read as a yyyyMMdd
						// date. When the map marks the field as Time, the result is today's local
						// date with the field's time of day. Any other mapped type yields null.
						if (!RTFieldMap.IsValid || (RTFieldMap.GetType(this.Id) == RTFieldType.Date)) //If no FieldMap or Field has RTFieldType Date
						{
							// Only an eight-character value is accepted. Other lengths give null
							// rather than an error.
							if (fldstring.Length != 8)
							{
								return null;
							}
							int jdt = int.Parse(fldstring);

							// The year is jdt/10000, the month is the middle two digits, and the
							// day is jdt%100.
							int year = jdt / 10000;
							int month = (jdt - year * 10000) / 100;
							int day = jdt % 100;
							try
							{
                                return ((VAL_T)(object)new DateTime(year, month, day));
							}
							catch (Exception e)
							{
								throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as DateTime", e);
							}
						}
						else if (RTFieldMap.IsValid && (RTFieldMap.GetType(this.Id) == RTFieldType.Time)) //If field has RTFieldType time
						{
							if (!((fldstring.Length == 6) || (fldstring.Length == 9))) //Must be HHmmss or HHmmssttt
							{
								return null;
							}
							int hour, minute, second, milli;
							SplitTimeField(fldstring, out hour, out minute, out second, out milli);

							// Only the time of day comes from the field. The date is today's local
							// date at the moment of the call.
							DateTime now = DateTime.Now;
							try
							{
								return ((VAL_T)(object)new DateTime(now.Year, now.Month, now.Day, hour, minute, second, milli));
							}
							catch (Exception e)
							{
								throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as DateTime", e);
							}
						}
						return null; //return null if field is invalid type
					case "TimeSpan":
						// A TimeSpan is produced for fields mapped as Time, or for any field when
						// no map is loaded.
						if (RTFieldMap.IsValid && (RTFieldMap.GetType(this.Id) != RTFieldType.Time)) //If field is NOT RTFieldType Time, return null
						{
							return null;
						}
						if (!((fldstring.Length == 6) || (fldstring.Length == 9)))
						{
							return null;
						}
						int h, m, s, ms;
						SplitTimeField(fldstring, out h, out m, out s, out ms);
						try
						{
							// Days are fixed at zero, so the span holds only the time of day.
							return ((VAL_T)(object)new TimeSpan(0, h, m, s, ms));
						}
						catch (Exception e)
						{
							throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as TimeSpan", e);
						}
					default:
						// Other value types use their TypeDescriptor converter. A parse failure is
						// caught below and returns null.
						return (TypeDescriptor.GetConverter(typeof(VAL_T)) == null) ? (VAL_T?) null : (VAL_T)TypeDescriptor.GetConverter(typeof(VAL_T)).ConvertFromInvariantString(fldstring);
				}
			}
			catch (Exception e)
			{
				// Every exception from the switch ends here as a null result. This includes the
				// DatafeedException rethrown by the inner catches and any failure in the native
				// conversions, so bad content does not make Get throw.
				RTLogger.Log(LogLevel.Debug, string.Format("Fail to convert field: \"{0}\" to type: {1}, exception:\n{2}",this.Value, typeof(VAL_T), e));
				return null;
			}
			finally
			{
				// This runs on every return from the try, so the temporary field is freed on both
				// success and failure. The early return for an empty value sits outside the try
				// and disposes on its own.
				fld.Dispose();
			}
		}


		/// <summary>
		/// Expects a 6 or 9 character string of digits, and callers check the length first.
		/// Out-of-range parts such as minute 75 are not rejected here; the DateTime or TimeSpan
		/// constructor rejects them.
		/// </summary>
		internal void SplitTimeField(string contents, out int hr, out int mn, out int sc, out int ms)
		{
			int t = int.Parse(contents);
			if (contents.Length == 6)
			{
				// A six-character value is HHmmss with no milliseconds, so "143005" gives 14, 30
				// and 5.
				hr = t / 10000;
				mn = (t - hr * 10000) / 100;
				sc = (t - hr * 10000 - mn * 100);
				ms = 0;
			}
			else
			{
				// A nine-character value is HHmmssttt. For "093015250", t is 93015250, so hr is 9,
				// mn 30, sc 15 and ms 250. int.Parse drops the leading zero, but the length test
				// on the string still picks this branch.
				hr = t / 10000000;
				mn = (t - hr * 10000000) / 100000;
				sc = (t - hr * 10000000 - mn * 100000) / 1000;
				ms = (t % 1000);
			}
		}



		/// <summary>
		/// The current implementation of equals is that the mImpl address and disposed status are the critical areas
		/// to look at, as the other properties cannot change.
		/// </summary>
		/// <param name="other">The object we're comparing for equality</param>
		public bool Equals(RTFidField other)
		{
			if (other == null)
			{
				return false;
			}
			if (other == (RTFidField)this)
			{
				return true;
			}
			// Two disposed wrappers are equal whatever their address. Live ones are equal only
			// when they wrap the same native object.
			if (this.disposed != other.disposed)
			{
				return false;
			}
			if (this.disposed)
			{
				return true;
			}
			return this.mImpl == other.mImpl;
		}

		/// <summary>
		/// Indirect call to the more strongly typed Equals()
		/// </summary>
		/// <param name="obj">The object we're comparing for equality</param>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (obj == (Object)this)
			{
				return true;
			}

			if (obj is RTFidField)
			{
				return Equals((RTFidField)obj);
			}

			return false;
		}

		/// <summary>
		/// override of the GetHashCode method to take into account all the object member variables
		/// </summary>
		/// <returns>Hash code of this object.</returns>
		public override int GetHashCode()
		{
			return 239 + 157*this.Id + 127 * this.Value.GetHashCode() + 37 * this.disposed.GetHashCode();
		}

		/// <summary>
		/// The implementation of IComparable CompareTo
		/// </summary>
		public int CompareTo(RTFidField other)
		{
			if (this == other)
			{
				return 0;
			}
			else if (other == null)
			{
				// A null other always sorts this object after the other.
				return 1;
			}
			else
			{
				// A field with an empty value sorts after one with a value.
				bool thisEmpty = string.IsNullOrEmpty(this.Value);
				bool otherEmpty = string.IsNullOrEmpty(other.Value);
				if (thisEmpty != otherEmpty)
				{
					return thisEmpty ? 1 : -1;
				}
				// Fields are ordered by Id first, then by a culture-sensitive comparison of their
				// text values.
				int ret = this.Id.CompareTo(other.Id);
				if (ret != 0)
				{
					return ret;
				}
				if (thisEmpty)
				{
					return 0;
				}

				return this.Value.CompareTo(other.Value);
			}
		}

		/// <summary>
		/// Processes the value associated with this field and returns true if it's empty, and false if it isn't
		/// </summary>
		/// <value><c>true</c> if is empty; otherwise, <c>false</c>.</value>
		public bool IsEmpty
		{
			get
			{
				return string.IsNullOrEmpty(Value);
			}
		}

		/// <summary>
		/// Gives a string representation of this RTFidField object
		/// </summary>
		public override string ToString()
		{
			if (this.disposed)
			{
				return "Disposed RTFidField";
			}
			return string.Format("{0}: {1}", this.Id, this.Value);
		}

	}

}
