using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Represents a field and the pick list field that it references.
    /// </summary>
    public class RTFidField : IDisposable, IEquatable<RTFidField>, IComparable<RTFidField>
    {
        /// <summary>
        /// Handle to the native field object. Dispose releases it, and every member checks disposed
        /// before passing it to the native library.
        /// </summary>
        internal IntPtr mImpl;
        internal bool disposed;

        /// <summary>
        /// Counters of created and released instances across the whole process. Created minus
        /// deleted gives the number of instances not yet disposed or finalized.
        /// </summary>
        public static volatile uint s_created = 0;
        public static volatile uint s_deleted = 0;
        /// <summary>
        /// Set only after construction succeeds and cleared on the first dispose, so each instance
        /// adds to s_deleted at most once.
        /// </summary>
        public volatile bool m_alive = false;

        /// <summary>
        /// Field this instance took at construction. It is disposed together with this instance.
        /// </summary>
        internal RTField fld = null;


        // Default constructor
        [DllImport("fdsrtc_vc143_win64d")]
        private static extern IntPtr RT_FidField_new();

        /// <summary>
        /// Constructs an RTFidField in an uninitialized state, setting the fid to 0 and field contents to blank.
        /// </summary>
        public RTFidField()
        {
            // If native creation fails, the constructor throws before any counter or flag is set,
            // so failed attempts are never counted.
            mImpl = RT_FidField_new();
            if (mImpl == IntPtr.Zero)
                throw new DatafeedException(ErrorCode.Unknown, "FidField", "Failed to create new FidField");
            disposed = false;
            m_alive = true;
            s_created++;
        }


        // Constructor to use with known args
        [DllImport("fdsrtc_vc143_win64d")]
        private static extern IntPtr RT_FidField_new_from_field(int fid, IntPtr fld);

        /// <summary>
        /// Constructs an RTFidField with the pick list field and contents from args.
        /// </summary>
        /// <param name="fid">The reference fid for the contents.</param>
        /// <param name="field">The field object for this instance.</param>
        internal RTFidField(int fid, RTField field)
        {
            mImpl = RT_FidField_new_from_field(fid, field.mImpl);
            if (mImpl == IntPtr.Zero)
                throw new DatafeedException(ErrorCode.Unknown, "FidField(args)",
                    string.Format("Failed to create new FidField from args, fid: {0} fld: {1}", fid, field));
            // From here on this instance owns the field and disposes it in Dispose(bool), so the
            // caller should not dispose it as well.
            fld = field;
            disposed = false;
            m_alive = true;
            s_created++;
        }


        // Implement IDispose
        /// <summary>
        /// Destroys the native implmentation of this object and cleans up any native memory allocated.
        /// </summary>
        /// <remarks>
        /// This method is provided to faciliate proper garbage collection and object destruction by the C# runtime.
        /// </remarks>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        // Destroys the native implementation of this object.
        [DllImport("fdsrtc_vc143_win64d")]
        private static extern void RT_FidField_delete(IntPtr f);

        /// <summary>
        /// Runs the same steps from Dispose and from the finalizer. Once disposed is set, later
        /// calls do nothing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (mImpl != IntPtr.Zero)
                    RT_FidField_delete(mImpl);
                // Skipped if the owned field was already disposed, so its native object is not
                // released twice through this path.
                if (fld != null && !fld.disposed)
                    fld.Dispose();
                if (m_alive)
                {
                    ++s_deleted;
                    m_alive = false;
                }
                disposed = true;
            }
        }

        ~RTFidField()
        {
            Dispose(false);
        }



        /// <summary>
        /// The id of the reference field used to directly access to the contents of this field.
        /// </summary>
        public int Id
        {
            get
            {
                if (disposed)
                    throw new ObjectDisposedException("FidField");
                int r;
                if (!RT_FidField_fid(mImpl, out r))
                    throw new DatafeedException(ErrorCode.Unknown, "Id.get", "Wrapper failure in FidField Id Property");
                return r;
            }
        }

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FidField_fid(IntPtr f, out int fid);


        /// <summary>
        /// The contents of this instance, as a string.
        /// </summary>
        public string Value
        {
            get
            {
                if (disposed)
                    throw new ObjectDisposedException("FidField");
                // Temporary native field that receives a copy of the data; it is disposed before
                // the text is returned.
                RTField fld = new RTField();
                if (!RT_FidField_data(mImpl, fld.mImpl))
                    throw new DatafeedException(ErrorCode.Unknown, "Value.get", "Wrapper failure in FidField Value Property");
                string ret = fld.str;
                fld.Dispose();
                return ret;
            }
        }

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FidField_data(IntPtr f, IntPtr field);




        /// <summary>
        /// Retrieves the value of this instance as a specific primitive or struct type.
        /// </summary>
        /// <typeparam name="T">The type requested.</typeparam>
        /// <returns>A nullable type containing the value of the data (or null if the contents cannot be cast as the indicated type).</returns>
        /// <remarks>
        /// <para>
        /// Since data from CyveLia may be in various formats, this method provides a simple mechanism to obtain the data as a typed variable, rather than
        /// simply as a string.
        /// </para>
        /// <para>
        /// Although all values from CyveLia can be retrieved as a string, this method allows the user to get a fully typed variable back from a fid,
        /// thus removing the need for calls to parse the string themselves.
        /// </para>
        /// </remarks>
        public T? Get<T>() where T : struct
        {
            if (disposed)
                throw new ObjectDisposedException("FidField");
            RTField fld = new RTField();
            if (!RT_FidField_data(mImpl, fld.mImpl))
                throw new DatafeedException(ErrorCode.Unknown, "Get<>", "Wrapper failure in FidField Generic Get");
            string contents = fld.str;
            // Empty contents give null without any conversion. The temporary field is released
            // here because the finally block below has not been entered yet.
            if (contents.Equals("") && typeof(T) != typeof(string))
            {
                fld.Dispose();
                return null;
            }
            try
            {
                // Dispatch is on the type's simple name. Types without a case here fall through to
                // a TypeConverter.
                switch (typeof(T).Name)
                {
                    case "String":
                        return contents as T?;
                    case "UInt32":
                        return fld.ToUint() as T?;
                    case "Double":
                        return fld.ToDouble() as T?;
                    case "UInt64":
                        return fld.ToUint64() as T?;
                    case "Int32":
                        return fld.ToInt() as T?;
                    case "Int64":
                        return fld.ToInt64() as T?;
                    case "DateTime":
                        // Contents are read as a date when the field map marks this fid as a date,
                        // or when no map is loaded. They are read as a time only when the map says
                        // so; any other type gives null.
                        if ((RTFieldMap.IsValid && RTFieldMap.GetType(Id) == RTFieldType.Date)
                            || !RTFieldMap.IsValid)
                        {
                            // Expects YYYYMMDD. For example, 12345678 splits into year 1234, month
                            // 56 and day 78. The DateTime constructor rejects that, and the outer
                            // catch turns the exception into null.
                            if (contents.Length != 8)
                                return null;
                            int total = int.Parse(contents);
                            int year = total / 10000;
                            int mnth = (total - (year * 10000)) / 100;
                            int dayy = (total % 100);
                            try
                            {
                                return new DateTime(year, mnth, dayy) as T?;
                            }
                            catch (Exception e)
                            {
                                throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as DateTime", e);
                            }
                        }
                        else if (RTFieldMap.IsValid && RTFieldMap.GetType(Id) == RTFieldType.Time)
                        {
                            if (contents.Length != 6 && contents.Length != 9)
                                return null;
                            int hr, mn, sc, ms;
                            SplitTimeField(contents, out hr, out mn, out sc, out ms);
                            // Only the time of day comes from the field. The date part is the
                            // current local date on this machine.
                            DateTime today = DateTime.Now;
                            try
                            {
                                return new DateTime(today.Year, today.Month, today.Day, hr, mn, sc, ms) as T?;
                            }
                            catch (Exception e)
                            {
                                throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as DateTime", e);
                            }
                        }
                        else
                            return null;
                        
                    case "TimeSpan":
                        // Without a field map any fid is accepted. With a map, only fids typed as
                        // Time are accepted.
                        if (RTFieldMap.IsValid && RTFieldMap.GetType(Id) != RTFieldType.Time)
                            return null;
                        if (contents.Length != 6 && contents.Length != 9)
                            return null;
                        int h, m, s, n;
                        SplitTimeField(contents, out h, out m, out s, out n);
                        try
                        {
                            // Days are always 0. The fourth value from SplitTimeField is taken as
                            // milliseconds.
                            return new TimeSpan(0, h, m, s, n) as T?;
                        }
                        catch (Exception e)
                        {
                            throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as TimeSpan", e);
                        }

                    default:
                        TypeConverter conv = TypeDescriptor.GetConverter(typeof(T));
                        // ConvertFromInvariantString throws on text it cannot parse; the catch below turns
                        // that into null.
                        return conv == null ? null : (T?)conv.ConvertFromInvariantString(contents);
                }
            }
            catch (Exception e)
            {
                // Every conversion failure, including the DatafeedExceptions thrown above, ends
                // here, so callers see null rather than an exception. Reading Value here makes a
                // second native read of the field.
                RTLogger.Log(LogLevel.Debug, string.Format("Fail to convert field: \"{0}\" to type: {1}, exception:\n{2}", Value, typeof(T), e));
                return null;
            }
            finally
            {
                // Runs on every path inside the try, including the returns in the switch.
                fld.Dispose();
            }
        }


        // Helper to split a time span field into hh:mm:ss:ms
        internal void SplitTimeField(string contents, out int hr, out int mn, out int sc, out int ms)
        {
            // Accepts 6 digits (HHMMSS) or 9 digits (HHMMSSmmm). Nine digits still fit in an int.
            // For example, 123456 gives 12:34:56 with 0 ms, and 123456789 gives 12:34:56 with 789
            // ms. Non-digit text makes int.Parse throw.
            int i = int.Parse(contents);
            if (contents.Length == 6)
            {
                hr = i / 10000;
                mn = (i - (hr * 10000)) / 100;
                sc = i - (hr * 10000) - (mn * 100);
                ms = 0;
            }
            else
            {
                hr = i / 10000000;
                mn = (i - (hr * 10000000)) / 100000;
                sc = (i - (hr * 10000000) - (mn * 100000)) / 1000;
                ms = i % 1000;
            }
        }

        /// <summary>
        /// Calls IEquatable implementation.
        /// </summary>
        /// <param name="other">The object to compare this instance with.</param>
        /// <returns><c>true</c> if <paramref name="other"/> is not <c>null</c> and <paramref name="other"/> refers to the same native object as this instance.</returns>
        /// <seealso cref="Equals(RTFidField)"/>
        public override bool Equals(object other)
        {
            if (other == null)
                return false;
            if (object.ReferenceEquals(other, this))
                return true;
            if (other is RTFidField)
                return Equals(other as RTFidField);
            return false;
        }

        /// <summary>
        /// Indicates whether the current instance is equal to another instance.
        /// </summary>
        /// <param name="other">The instance to compare this one to.</param>
        /// <returns><c>true</c> if <paramref name="other"/> is not <c>null</c> and refers to the same native object as this instance.</returns>
        /// <remarks>
        /// <para>
        /// This method does not compare the values of two instances to determine equality, but rather simply returns <c>true</c> if both are non-null
        /// and both refer to the same native object constructed by the Datafeed API.  As such, in general this method should only return true if <paramref name="other"/>
        /// was copied from the current instance, rather than separately constructed.
        /// </para>
        /// </remarks>
        public bool Equals(RTFidField other)
        {
            if (other == null)
                return false;
            if (object.ReferenceEquals(other, this))
                return true;
            // Two disposed instances count as equal whatever their former handles were.
            if (this.disposed != other.disposed)
                return false;
            if (this.disposed)
                return true;
            return this.mImpl == other.mImpl;
        }
        /// <summary>
        /// Provides a hash code based on the id, the contents and the disposed state of this instance.
        /// </summary>
        /// <returns>A hash code for the current instance.</returns>
        public override int GetHashCode()
        {
            // Each call reads Id and Value from the native side, so the hash follows the current
            // contents.
            return 0xEF + 0x9D * Id + 0x7F * Value.GetHashCode() + 0x25 * disposed.GetHashCode();
        }


        /// <summary>
        /// Implements <see cref="IComparable&lt;T&gt;"/>.
        /// </summary>
        /// <param name="other">The object to compare this instance to.</param>
        /// <returns>Less than, equal to, or greater than zero.</returns>
        public int CompareTo(RTFidField other)
        {
            if(object.ReferenceEquals(this, other))
                return 0;
            if(other == null)
                return 1;
            if(string.IsNullOrEmpty(Value) || string.IsNullOrEmpty(other.Value))
                return string.IsNullOrEmpty(other.Value).CompareTo(string.IsNullOrEmpty(Value));
            int ival;
            // Ordering is by Id first, then by a culture-sensitive comparison of the text.
            if((ival = Id.CompareTo(other.Id)) != 0)
                return ival;
            return Value.CompareTo(other.Value);
        }

        /// <summary>
        /// Whether or not the current field contains no data.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return string.IsNullOrEmpty(Value);
            }
        }


        /// <summary>
        /// For debugging, gets a string version of the field name and it's contents.
        /// </summary>
        public override string ToString()
        {
            // Checked first because Id and Value throw on a disposed instance.
            if(disposed)
                return "Disposed RTFidField";
            return string.Format("{0}: {1}", Id, Value);
        }
    }
}
