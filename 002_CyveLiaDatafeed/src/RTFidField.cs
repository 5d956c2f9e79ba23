using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Container for a Fid and its associated data.  Users can call Dispose() if they
    /// wish to manually clean up resources, otherwise resources will be freed when
    /// the <see cref="RTFidField"/> falls out of memory.
    /// <para/>
    /// <see cref="RTFidField"/> is a member of the <see cref="IEquatable"/> interface. 
    /// That means you can directly compare 2 <see cref="RTFidField"/> instances using 
    /// the Equals method.
    /// </summary>
    public class RTFidField : IDisposable, IEquatable<RTFidField>, IComparable<RTFidField>
    {
        /// <summary>
        /// Handle to the native fid field. It is owned by this object and deleted in Dispose.
        /// </summary>
        internal IntPtr mImpl;
        internal bool disposed;

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FidField_new")]
        private static extern IntPtr RT_FidField_new();

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FidField_new_from_field")]
        private static extern IntPtr RT_FidField_new_from_field(Int32 fid, IntPtr fld);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FidField_delete")]
        private static extern void RT_FidField_delete(IntPtr f);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FidField_fid")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FidField_fid(IntPtr f, out Int32 fid);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FidField_data")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FidField_data(IntPtr f, IntPtr field);

        /// <summary>
        /// Only the internal constructor sets this. The field is then owned here and disposed
        /// together with this object.
        /// </summary>
        internal RTField fld = null;

        /// <summary>
        /// Create a new empty field
        /// </summary>
        public RTFidField()
        {
            mImpl = RT_FidField_new();
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "FidField",
                    "Failed to create new FidField");
            }
            disposed = false;
        }

        /// <summary>
        /// Create a new field with the given Fid and data
        /// </summary>
        /// <param name="fid">The Fid value</param>
        /// <param name="field">The field containing the data</param>
        internal RTFidField(int fid, RTField field)
        {
            // The passed field is kept in fld below, so its native handle lives as long as this
            // wrapper does.
            mImpl = RT_FidField_new_from_field(fid, field.mImpl);
            if (mImpl == IntPtr.Zero)
            {
                throw new DatafeedException(ErrorCode.Unknown, "FidField(args)",
                    "Failed to create new FidField from args, fid: " + fid + " fld: " + field);
            }
            fld = field;
            disposed = false;
        }

        /// <summary>
        /// Destroys all unmanaged resources (memory, etc.) held by this
        /// <see cref="RTFidField"/> instance.  It is recommended that
        /// user code call <see cref="Dispose"/> manually, however it is
        /// still safe for users to let the <see cref="RTFidField"/>
        /// object go out of scope rather than disposing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already released everything, so the finalizer must not run Dispose
            // again.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Inner Dispose of the unmanaged resources.  Intended as an internal
        /// method only, to be called by <see cref="Dispose()"/>.
        /// </summary>
        /// <param name="disposing">True if OK to dispose of containing objects, false otherwise.</param>
        protected void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls, and a later finalizer run, do nothing.
            if (!disposed)
            {
                if (mImpl != IntPtr.Zero)
                {
                    RT_FidField_delete(mImpl);
                }
                // Skipped if the owned field was already disposed on its own. The disposing
                // argument is not consulted here.
                if (fld != null && !fld.disposed)
                {
                    fld.Dispose();
                }
                disposed = true;
            }
        }

        ~RTFidField()
        {
            Dispose(false);
        }

        /// <summary>
        /// The Fid value
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if this RTFidField has already
        /// been disposed</exception>
        public Int32 Id
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("FidField");
                }
                Int32 value;
                if (!RT_FidField_fid(mImpl, out value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Id.get",
                        "Wrapper failure in FidField Id Property");
                }
                return value;
            }
        }

        /// <summary>
        /// The data in this field, represented as a string
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if this RTFidField has already
        /// been disposed</exception>
        public string Value
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("FidField");
                }
                // A temporary native field receives a copy of the data. The str getter copies it
                // into a managed string, so it can be disposed right away.
                RTField rtf = new RTField();
                if (!RT_FidField_data(mImpl, rtf.mImpl))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Value.get",
                        "Wrapper failure in FidField Value Property");
                }
                string res = rtf.str;
                rtf.Dispose();

                return res;
            }
        }

        /// <summary>
        /// Parse the field's value as the given type
        /// </summary>
        /// <typeparam name="VAL_T">A struct type that should be the parsed value of this field</typeparam>
        /// <returns>If this field contains a value that can be parsed as a given type, that parsed value.
        /// If not, inapplicable, or unsuccessful, returns null</returns>
        public VAL_T? Get<VAL_T>() where VAL_T : struct
        {

            if (disposed)
            {
                throw new ObjectDisposedException("FidField");
            }
            RTField rtf = new RTField();
            if (!RT_FidField_data(mImpl, rtf.mImpl))
            {
                throw new DatafeedException(ErrorCode.Unknown, "Get<>",
                    "Wrapper failure in FidField Generic Get");
            }
            string res = rtf.str;

            // Empty content becomes null instead of a parse attempt. For value types this test is
            // always true.
            if (res.Equals("") && typeof(VAL_T) != typeof(string))
            {
                rtf.Dispose();
                return null;
            }

            try
            {
                // Dispatch is on the simple type name. The (VAL_T)(object) casts box the result
                // first, because the compiler will not convert int and similar types directly to a
                // generic VAL_T.
                switch (typeof(VAL_T).Name)
                {
                    case "String":
                        return (VAL_T)((object)res);
                    case "Int32":
                        // A native conversion failure throws DatafeedException. The outer catch
                        // turns that into null.
                        return (VAL_T)((object)rtf.ToInt());
                    case "UInt32":
                        return (VAL_T)((object)rtf.ToUint());
                    case "Double":
                        return (VAL_T)((object)rtf.ToDouble());
                    case "Int64":
                        return (VAL_T)((object)rtf.ToInt64());
                    case "UInt64":
                        return (VAL_T)((object)rtf.ToUint64());
                    case "DateTime":
                        // When the field map is not valid, the content is treated as a date in
                        // YYYYMMDD form. For example, 12345678 gives year 1234, month 56 and day
                        // 78, which DateTime rejects.
                        if ((!RTFieldMap.IsValid) || RTFieldMap.GetType(Id) == RTFieldType.Date)
                        {
                            if (res.Length != 8)
                            {
                                return null;
                            }
                            // Digits only. Other text makes int.Parse throw, which ends as null in
                            // the outer catch. Eight characters always fit in an int.
                            int value = int.Parse(res);
                            int year = value / 10000,
                                month = (value - (year * 10000)) / 100,
                                day = value % 100;
                            try
                            {
                                return (VAL_T)((object)new DateTime(year, month, day));
                            }
                            catch (Exception ex)
                            {
                                // This exception is caught by the outer catch below, so callers
                                // get null and the error only appears in the debug log.
                                throw new DatafeedException(ErrorCode.Inval, "Get<>",
                                    "Unable to parse field contents as DateTime", ex);
                            }
                        }
                        // Time fields are accepted only when the field map is valid. The date part
                        // is today's local date.
                        if (RTFieldMap.IsValid && RTFieldMap.GetType(Id) == RTFieldType.Time)
                        {
                            // HHMMSS (6 digits) or HHMMSSmmm (9 digits).
                            if (res.Length != 6 && res.Length != 9)
                            {
                                return null;
                            }
                            SplitTimeField(res, out int hr, out int mn, out int sc, out int ms);
                            DateTime now = DateTime.Now;
                            try
                            {
                                return (VAL_T)((object)new DateTime(now.Year, now.Month, now.Day, hr, mn, sc, ms));
                            }
                            catch (Exception ex)
                            {
                                throw new DatafeedException(ErrorCode.Inval, "Get<>",
                                    "Unable to parse field contents as DateTime", ex);
                            }
                        }
                        // The field map is valid and the type is neither Date nor Time.
                        return null;
                    case "TimeSpan":
                        // Without a valid field map, any 6- or 9-digit content is read as a time
                        // of day.
                        if (RTFieldMap.IsValid && RTFieldMap.GetType(Id) != RTFieldType.Time)
                        {
                            return null;
                        }
                        else if (res.Length != 6 && res.Length != 9)
                        {
                            return null;
                        }
                        SplitTimeField(res, out int hrP, out int mnP, out int scP, out int msP);
                        try
                        {
                            // TimeSpan carries over components that are out of range, so 006100
                            // becomes 1:01:00 rather than an error.
                            return (VAL_T)((object)new TimeSpan(0, hrP, mnP, scP, msP));
                        }
                        catch (Exception ex)
                        {
                            throw new DatafeedException(ErrorCode.Inval, "Get<>",
                                "Unable to parse field contents as TimeSpan", ex);
                        }
                    default:
                        // Any other struct goes through its TypeDescriptor converter. A converter
                        // that cannot handle strings throws, and that ends as null.
                        var conv = TypeDescriptor.GetConverter(typeof(VAL_T));
                        return conv == null ? default(VAL_T?) : ((VAL_T)conv.ConvertFromInvariantString(res));
                }
            }
            catch (Exception ex)
            {
                // this.Value makes a second native read of the same data.
                RTLogger.Log(LogLevel.Debug, "Fail to convert field: \"" + this.Value + 
                    "\" to type: " + typeof(VAL_T) + ", exception:\n" + ex);
                return default(VAL_T?);
            }
            finally
            {
                // Runs on every exit from the try block. The empty-content path above disposes rtf
                // itself because it returns before the try.
                rtf.Dispose();
            }
        }

        /// <summary>
        /// Precondition: contents has length 6 or 9. For 093015, value is 93015, giving 9 h, 30 m,
        /// 15 s. For 093015250, value is 93015250, giving 9 h, 30 m, 15 s, 250 ms.
        /// </summary>
        internal void SplitTimeField(string contents, out int hr, out int mn, out int sc, out int ms)
        {
            Int32 value = int.Parse(contents);
            if (contents.Length == 6)
            {
                hr = value / (10000);
                mn = ((value) - (hr * 10000)) / 100;
                sc = value - (hr * 10000) - (mn * 100);
                ms = 0;
            }
            else
            {
                hr = value / 10000000;
                mn = (value - (hr * 10000000)) / 100000;
                sc = ((value - (hr * 10000000)) - (mn * 100000)) / 1000;
                ms = value % 1000;
            }
        }

        /// <summary>
        /// Check result for equality with another RTFidField
        /// </summary>
        /// <param name="other">A possibly-null RTFidField to check against this</param>
        /// <returns>True if these 2 RTFidFields are equal, false otherwise</returns>
        public bool Equals(RTFidField other)
        {
            // Reference comparison, because no == operator is defined. Equality means both wrap
            // the same native handle. Any two disposed instances count as equal.
            if (other == null)
            {
                return false;
            }
            if (other == this)
            {
                return true;
            }
            if (this.disposed != other.disposed)
            {
                return false;
            }
            if (this.disposed)
            {
                return true;
            }
            return mImpl == other.mImpl;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (obj == this)
            {
                return true;
            }
            if (obj is RTFidField)
            {
                return Equals((RTFidField)obj);
            }
            return false;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Reads Id and Value, so this throws ObjectDisposedException once the object is
            // disposed.
            return 239 + 157 * Id + 127 * Value.GetHashCode() + 37 * disposed.GetHashCode();
        }

        /// <summary>
        /// Inner comparision to other <see cref="RTFidField"/>.  Intended for
        /// internal use only.
        /// </summary>
        /// <param name="other">The <see cref="RTFidField"/> to compare to</param>
        /// <returns>An integer: same, negative or positive as other's Id or otherwise
        /// value corresponds to this's Id.  If one Id is the same but the values
        /// differ, returns the difference between the strings' hashcodes.</returns>
        public int CompareTo(RTFidField other)
        {
            if (this == other)
            {
                return 0;
            }
            // A null other sorts this one after. An empty value sorts after a non-empty one, and
            // two empty values are ordered by Id.
            if (other == null)
            {
                return 1;
            }
            bool thisEmpty = string.IsNullOrEmpty(Value);
            bool otherEmpty = string.IsNullOrEmpty(other.Value);
            if (thisEmpty || otherEmpty)
            {
                if (thisEmpty && otherEmpty)
                {
                    return Id.CompareTo(other.Id);
                }
                return thisEmpty ? 1 : -1;
            }
            int comparison = Id.CompareTo(other.Id);
            // Orders by Id first, then by culture-sensitive string comparison of the values.
            return comparison != 0 ? comparison : Value.CompareTo(other.Value);
        }

        /// <summary>
        /// Get whether this <see cref="RTFidField"/> is empty and has 
        /// no data associated with it
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if this RTFidField has 
        /// already been disposed</exception>
        public bool IsEmpty
        {
            get
            {
                // Goes through Value, so it throws after dispose and needs a native read each
                // time.
                return string.IsNullOrEmpty(Value);
            }
        }

        /// <summary>
        /// Get the string representation of this <see cref="RTFidField"/>,
        /// which is the Fid:value pair
        /// </summary>
        /// <returns>The Fid:value pair</returns>
        /// <exception cref="ObjectDisposedException">Thrown if this RTFidField has 
        /// already been disposed</exception>
        public override string ToString()
        {
            // Unlike Id and Value, this does not throw after dispose.
            if (disposed)
            {
                return "Disposed RTFidField";
            }
            return Id + ": " + Value;
        }
    }
}
