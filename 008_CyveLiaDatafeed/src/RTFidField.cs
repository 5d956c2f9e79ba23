using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace CyveLia.Datafeed
{
	/// <summary>
	/// This class encapsulates a Realtime Field and its corresponding Fid (field id)
	/// </summary>
    public class RTFidField : IDisposable, IEquatable<RTFidField>, IComparable<RTFidField>
	{
		/// <summary>
		/// Native handle owned by this object. The constructors throw rather than keep a zero
		/// handle, so after construction it is zero only if the native call returned zero.
		/// </summary>
		internal IntPtr mImpl;
		internal bool disposed;
		/// <summary>
		/// Field passed to the internal constructor. Dispose releases it together with this object;
		/// it stays null for the public constructor.
		/// </summary>
		internal RTField fld = null;

		#region C/C++ Interface

		[DllImport("fdsrtc_vc143_win32")]
		private static extern IntPtr RT_FidField_new();

		[DllImport("fdsrtc_vc143_win32")]
		private static extern IntPtr RT_FidField_new_from_field(int fid, IntPtr fld);

		[DllImport("fdsrtc_vc143_win32")]
		private static extern void RT_FidField_delete(IntPtr f);

		[DllImport("fdsrtc_vc143_win32")]
		[return: MarshalAsAttribute(UnmanagedType.I1)]
		private static extern bool RT_FidField_fid(IntPtr f, out int fid);

		[DllImport("fdsrtc_vc143_win32")]
		[return: MarshalAsAttribute(UnmanagedType.I1)]
		private static extern bool RT_FidField_data(IntPtr f, IntPtr field);

		#endregion

		#region Constructors

		/// <summary>
		/// Construct a new, empty FidField
		/// </summary>
		public RTFidField()
		{
			mImpl = RT_FidField_new();
			if (mImpl == IntPtr.Zero)
				throw new DatafeedException(ErrorCode.Unknown, "FidField", "Failed to create new FidField");
			disposed = false;
		}

		/// <summary>
		/// Construct a new FidField with a specified fid and RTField (The constructed FidField will take responsibility for calling Dispose on the passed in RTField)
		/// </summary>
		/// <param name="fid">The field id for this field</param>
		/// <param name="field">An established RTField to store in this FidField</param>
		internal RTFidField(int fid, RTField field)
		{
			// The native call receives only the field's handle. The managed wrapper is kept in fld
			// so that disposing this object also disposes it.
			mImpl = RT_FidField_new_from_field(fid, field.mImpl);
			if (mImpl == IntPtr.Zero)
				throw new DatafeedException(ErrorCode.Unknown, "FidField(args)", string.Format("Failed to create new FidField from args, fid: {0} fld: {1}", fid, field));
			
			fld = field;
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
				// Deletes the native object first, then disposes the owned field if there is one
				// and it is not already disposed.
				if (mImpl != IntPtr.Zero)
					RT_FidField_delete(mImpl);

                // internal field..
                if (fld != null)
                    if (!fld.disposed)
                        fld.Dispose();

				// Set last, so a second Dispose call does nothing.
				disposed = true;
			}
		}

		/// <summary>
		/// Used to destroy the mImpl object when the RTField has not been disposed.  
		/// </summary>
		~RTFidField()
		{
			Dispose(false);
		}
		#endregion

		/// <summary>
		/// The Fid number associated with this object
		/// </summary>
		public int Id
		{
			get
			{
				if (disposed) throw new ObjectDisposedException("FidField");

				int fid;
				if (!RT_FidField_fid(mImpl, out fid))
					throw new DatafeedException(ErrorCode.Unknown, "Id.get", "Wrapper failure in FidField Id Property");
				return fid;
			}
		}

		/// <summary>
		/// The string value of this field, corresponding to the value of this Fid in the subscription
		/// </summary>
		public string Value
		{
			get
			{
				if (disposed) throw new ObjectDisposedException("FidField");

                // Each read creates a temporary native field, has the library fill it, copies the
                // text out and disposes it. Every call is a separate native round trip.
                RTField tmp = new RTField();

                if (!RT_FidField_data(mImpl, tmp.mImpl))
                    throw new DatafeedException(ErrorCode.Unknown, "Value.get", "Wrapper failure in FidField Value Property");

                string ret = tmp.str;
                tmp.Dispose();

                return ret;
			}
		}

		/// <summary>
		/// A generic method for getting this fid with a specific value type. 
		/// </summary>
		/// <typeparam name="VAL_T">The type of value to return</typeparam>
		/// <returns>The value associated with this field's Fid as the type specified</returns>
		public VAL_T? Get<VAL_T>() where VAL_T : struct
		{
			if (disposed) throw new ObjectDisposedException("FidField");

            RTField tmp = new RTField();
            if (!RT_FidField_data(mImpl, tmp.mImpl))
                throw new DatafeedException(ErrorCode.Unknown, "Get<>", "Wrapper failure in FidField Generic Get");

            string value = tmp.str;
            // Empty text yields null for every requested type, never zero or a default date.
            if (value.Equals("") && typeof(VAL_T) != typeof(string))
            {
                tmp.Dispose();
                return null;
            }

			try
			{
				#region HACKFEST
				// Dispatch is on the simple type name. Names not listed fall through to
				// TypeDescriptor. Exceptions from the numeric conversions are caught below, so the
				// caller gets null.
				switch(typeof(VAL_T).Name)
				{
					case "String":
						return (VAL_T)(object)value;
					case "UInt32":
						return (VAL_T)(object)tmp.ToUint();
					case "Double":
						return (VAL_T)(object)tmp.ToDouble();
					case "UInt64":
						return (VAL_T)(object)tmp.ToUint64();
					case "Int32":
						return (VAL_T)(object)tmp.ToInt();
					case "Int64":
						return (VAL_T)(object)tmp.ToInt64();
					case "DateTime":
						// Without a valid field map, DateTime always reads the text as a YYYYMMDD
						// date.
						if(!RTFieldMap.IsValid || RTFieldMap.GetType(this.Id) == RTFieldType.Date)
						{
							if(value.Length != 8) return null;
						
							// Splits YYYYMMDD: raw / 10000 gives the year, the middle two digits
							// the month, the last two the day. A parse failure, or the
							// DatafeedException below, reaches the outer catch, so the caller sees
							// null.
							int raw = int.Parse(value);
							int year =  raw / 10000;
							int month = (raw - (year * 10000))/100;
							int day  = raw % 100;

							try
							{
								return (VAL_T) (object) new DateTime(year, month, day);
							}
							catch(Exception ex)
							{
								throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as DateTime", ex);
							}							
						}
						else if(RTFieldMap.IsValid && RTFieldMap.GetType(this.Id) == RTFieldType.Time)
						{
							// Accepts HHmmss (6 characters) or HHmmssfff (9 characters) only.
							if(value.Length != 6 && value.Length != 9) return null;
							
							int hr, min, sec, ms;
							SplitTimeField(value, out hr, out min, out sec, out ms);
							// The date part comes from the local clock at read time, not from the
							// field.
							DateTime now = DateTime.Now;
							
							try
							{
								return (VAL_T) (object) new DateTime(now.Year, now.Month, now.Day, hr, min, sec, ms);
							}
							catch(Exception ex)
							{
								throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as DateTime", ex);
							}
							
						}

						return null;
					case "TimeSpan":
						// Without a valid field map, TimeSpan always reads the text as a time of
						// day.
						if(!RTFieldMap.IsValid || RTFieldMap.GetType(this.Id) == RTFieldType.Time)
						{
							if(value.Length != 6 && value.Length != 9)
								return null;

							int hr, min, sec, ms;
							SplitTimeField(value, out hr, out min, out sec, out ms);
							try
							{
								return (VAL_T)(object) new TimeSpan(0, hr, min, sec, ms);
							}
							catch(Exception ex)
							{
								throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as TimeSpan", ex);
							}
						}

						return null;

					default:
						// ConvertFromInvariantString reads the text in the invariant culture and throws
						// for unsupported text or types; the catch below turns that into null.
						var conv = TypeDescriptor.GetConverter(typeof(VAL_T));
						return conv == null ? null : (VAL_T?)conv.ConvertFromInvariantString(value);						
				}
				#endregion
			}
			catch(Exception ex)
			{
				// Reading Value here makes another native call.
				RTLogger.Log(LogLevel.Debug, string.Format("Fail to convert field: \"{0}\" to type: {1}, exception:\n{2}", Value, typeof(VAL_T), ex));
				return null;
			}
            finally
            {
                tmp.Dispose();
            }
		}

		/// <summary>
		/// The length decides the layout, so a leading zero matters. "093015" gives 93015, split as
		/// 9:30:15 with ms 0. "093015250" gives 93015250, split as 9:30:15 with ms 250. Non-digit
		/// text throws from Int32.Parse.
		/// </summary>
		internal void SplitTimeField(string contents, out int hr, out int mn, out int sc, out int ms)
		{
			int tf = Int32.Parse(contents);

			if(contents.Length == 6)
			{
				hr = tf / 10000;
				mn = (tf - (hr*10000))/100;
				sc = (tf - (hr*10000) - (mn*100));
				ms = 0;
			}
			else
			{
				hr = tf/10000000;
				mn = (tf - (hr*10000000))/100000;
				sc = (tf - (hr*10000000) - (mn*100000))/1000;
				ms = tf % 1000;
			}
		}

		#region IEquatable<RTFidField>,IComparable<RTFidField> implementation

		/// <summary>
		/// Tests for equality with another RTFidField
		/// </summary>
		/// <param name="other">The other RTFidField object to test</param>
		/// <returns>True if the other object is not null and refers to the same native field, or both are disposed</returns>
		public bool Equals(RTFidField other)
		{
			if (other == null)
				return false;
			
			if (other == this)
				return true;
			
			// Two disposed instances compare equal whatever they held. Otherwise equality is
			// sameness of the native handle, not of Id or Value.
			if (disposed != other.disposed)
				return false;

			if (disposed)
				return true;

			return mImpl == other.mImpl;
		}

		/// <summary>
		/// Tests for equality with another object
		/// </summary>
		/// <param name="obj">The other object to test for equality</param>
		/// <returns>True if the other object is not null and is a RTFidField that is equal to this instance according to RTFidField.Equals(RTFidField)</returns>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			if (obj == this)
				return true;

			if (obj is RTFidField)
				return Equals((RTFidField) obj);

			return false;
		}

		/// <summary>
		/// Return the hash code for this object
		/// </summary>
		/// <returns>The hash code for this object</returns>
		public override int GetHashCode()
		{
			// Reads Id and Value, so hashing calls the native library and throws
			// ObjectDisposedException once this object is disposed.
			return 239 + 157 * Id + 127 * Value.GetHashCode() + 37 * disposed.GetHashCode();
		}

		/// <summary>
		/// Compare another RTFidField to this RTFidField, used in sorting operations, etc
		/// </summary>
		/// <param name="other">The other RTFidField to compare against this one</param>
		/// <returns>
		/// [1] The other RTFidField is null, or only this RTFidField has an empty value
		/// [-1] Only the other RTFidField has an empty value
		/// Otherwise the result of comparing the integer ids of the two items, then their values
		/// </returns>
		public int CompareTo(RTFidField other)
		{
			//this should cover everything
			if (this == other)
				return 0;

			// An empty value sorts after a non-empty one; two empty values fall through to the Id
			// comparison.
			if (other == null)
				return 1;
			bool thisEmpty = string.IsNullOrEmpty(Value);
			if (thisEmpty != string.IsNullOrEmpty(other.Value))
				return thisEmpty ? 1 : -1;

			int comp = Id.CompareTo(other.Id);
			// Orders by Id, then by value using culture-sensitive string comparison.
			return comp != 0 ? comp : string.Compare(Value, other.Value);
		}

		/// <summary>
		/// Test to see if this object is empty, returns the same as string.IsNullOrEmpty(this.Value)
		/// </summary>
		public bool IsEmpty 
		{
			get
			{
				return string.IsNullOrEmpty(Value);
			}
		}

		/// <summary>
		/// Return the string representation of this Field
		/// </summary>
		/// <returns>The string representation</returns>
		public override string ToString()
		{
			if (disposed)
				return "Disposed RTFidField";

			return string.Format("{0}: {1}", Id, Value);
		}

		#endregion
	}
}
