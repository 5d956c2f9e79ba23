/*
 *  RTFidField is a RT_FidField wrapper class. It is used in RTQuote objects,
 *  since field data lines may contain more than one item (e.g. a BID_ASK quote
 *  is a two fid datafield line)
 *
 *  RTField is the wrapper class for RT_Field. It acts as the data type for 
 *  RT_FidField objects. RT_Fields are more flexible in that they come with
 *  descriptive convenience methods for a lot of numeric types.
 *
 **********************************************************************************/

using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed {
/// <summary>
/// Wraps one native fid field, which pairs a field number with its data. Each instance must be
/// disposed or finalized to release the native object. Comparing s_created with s_deleted shows how
/// many are still alive.
/// </summary>
public class RTFidField: IDisposable, IEquatable<RTFidField>, IComparable<RTFidField> {
    #region "Instance tracking"

    public static volatile uint s_created = 0;
    public static volatile uint s_deleted = 0;
    /// <summary>
    /// True from construction until the first dispose. It guards s_deleted so each instance is
    /// counted as deleted only once.
    /// </summary>
    public volatile bool m_alive;

    #endregion

    /* Constructors and Desctructors ***/
    #region "RTFidField (C#) methods:  constructors & destructors"
    public RTFidField() {
        mImpl = RT_FidField_new();
        if (mImpl == IntPtr.Zero) {
            throw new DatafeedException(ErrorCode.Unknown, "FidField",
                "Failed to create new FidField");
        }
        disposed = false;

        m_alive = true;
        s_created += 1;             // keeping track how many FidFields were created. 
    }

    /// <summary>
    /// Takes ownership of field. It is kept in fld and disposed together with this object, so the
    /// caller must not use or dispose it afterwards.
    /// </summary>
    internal RTFidField(int fid, RTField field) {
        mImpl = RT_FidField_new_from_field(fid, field.mImpl);
        if (mImpl == IntPtr.Zero) {
            throw new DatafeedException(ErrorCode.Unknown, "FidField(args)",
                String.Format("Failed to create new FidField from args, fid: {0} fld: {1}", fid, field));
        }
        this.fld = field; // we need to keep track of updates and a reference assignment cuts down on memory use
        disposed = false;

        m_alive = true;
        s_created += 1;             // keeping track how many FidFields were created. 
    }

    /* IDisposable-related methods */
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs once. The disposed flag makes later calls do nothing, including the finalizer after an
    /// explicit Dispose.
    /// </summary>
    protected void Dispose(bool disposing) {
        if (!this.disposed) {
            if (mImpl != IntPtr.Zero) {
                RT_FidField_delete(mImpl);
            }

            if (fld != null && !fld.disposed) {
                fld.Dispose();
            }

            if (m_alive) {
                s_deleted += 1;                 // keeping track how many FidFields were disposed (deleted). 
                m_alive = false;
            }
            disposed = true;
        } // disposed
    }

    ~RTFidField() {
        Dispose(false);
    }
    #endregion


    /* Data members ***/
    #region "RTFidField (C#) methods:  public data members"
    public int Id {
        get {
            if (disposed) {
                throw new ObjectDisposedException("FidField");
            }

            int temp;
            if (!RT_FidField_fid(mImpl, out temp)) {
                throw new DatafeedException(ErrorCode.Unknown, "Id.get", "Wrapper failure in FidField Id Property");
            }
            return temp;
        }
    }

    public string Value {
        get {
            if (disposed) {
                throw new ObjectDisposedException("FidField");
            }
            // Each read copies the data into a temporary native field. The string must be read
            // before Dispose, because str throws on a disposed field.
            RTField temp_filedfield = new RTField();
            if (!RT_FidField_data(mImpl, temp_filedfield.mImpl)) {
                throw new DatafeedException(ErrorCode.Unknown, "Value.get", "Wrapper failure in FidField Value Property");
            }

            var fieldstring = temp_filedfield.str;
            temp_filedfield.Dispose();
            return fieldstring;
        }
    }
    #endregion


    #region "RTFidField (C#):  public Generic Data member"
    /* T Get<T>
     *
     *  A generic way of getting the contents of the RTFidField. It handles
     *  strings, numbers and DateTime values. More complex types can be 
     *  converted from strings if a proper conversion is defined for the 
     *  converting method.
     * 
     */
    public VAL_T? Get<VAL_T>() where VAL_T : struct {
        if (disposed) {
            throw new ObjectDisposedException("FidField");
        }

        RTField tempField = new RTField();
        if (!RT_FidField_data(mImpl, tempField.mImpl)) {
            throw new DatafeedException(ErrorCode.Unknown, "Get<>", "Wrapper failure in FidField Generic Get");
        }

        string returnedFieldContents;
        returnedFieldContents = tempField.str;
        // An empty value gives null for every non-string type, before any conversion is tried.
        if (returnedFieldContents.Equals("") && !(typeof(VAL_T) == typeof(string))) {
            tempField.Dispose();
            return null;
        }

        // Every conversion error in this block is caught below, logged at Debug level and returned
        // as null. This includes the DatafeedException thrown by the date and time branches.
        try {
            switch (typeof(VAL_T).Name) {
                case "String":
                    return (VAL_T)((object)returnedFieldContents);

                case "Int32":
                    return (VAL_T)((object)tempField.ToInt());

                case "UInt32":
                    return (VAL_T)((object)tempField.ToUint());

                case "Double":
                    return (VAL_T)((object)tempField.ToDouble());

                case "Int64":
                    return (VAL_T)((object)tempField.ToInt64());

                case "UInt64":
                    return (VAL_T)((object)tempField.ToUint64());

                case "DateTime":
                    // Without a valid field map, every 8-character value is treated as a date. The
                    // time branch needs a valid map that marks the field as Time.
                    if ((!RTFieldMap.IsValid) || (RTFieldMap.GetType(Id) == RTFieldType.Date)) {
                        int length;
                        int stringAsInt;
                        int day, month, year;

                        length = returnedFieldContents.Length;
                        if (length != 8) {
                            return null; // Format error: does not have 8 characters
                        }

                        // Contents are the digits yyyyMMdd. A non-digit string makes Parse throw,
                        // which ends up as null.
                        stringAsInt = Int32.Parse(returnedFieldContents);

                        // Integer division splits the number into year (first four digits), month
                        // (next two) and day (last two).
                        year = stringAsInt / 10000;
                        month = (stringAsInt - year * 10000) / 100;
                        day = stringAsInt % 100;

                        try {
                            return (VAL_T)((object)new DateTime(year, month, day));
                        } catch (Exception ex) {
                            throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as DateTime", ex);
                        }
                    } else if ((RTFieldMap.IsValid) && (RTFieldMap.GetType(Id) == RTFieldType.Time)) {
                        int length;
                        int hour, mins, secs, msecs;
                        DateTime dt;

                        length = returnedFieldContents.Length;
                        if ((length != 6) && (length != 9)) {
                            return null; // Format error: does not have 6 or 9 characters
                        }

                        SplitTimeField(returnedFieldContents, out hour, out mins, out secs, out msecs);

                        // Only the time of day comes from the field. The date part is today in
                        // local time, so the same value gives a different result after midnight.
                        dt = DateTime.Now;
                        try {
                            return (VAL_T)((object)new DateTime(dt.Year, dt.Month, dt.Day, hour, mins, secs, msecs));
                        } catch (Exception ex) {
                            throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as DateTime", ex);
                        }
                    } else {
                        return null;
                    }

                case "TimeSpan": {
                    // Without a valid field map, the value is parsed as a time whatever its field
                    // type.
                    if ((RTFieldMap.IsValid) && (RTFieldMap.GetType(this.Id) != RTFieldType.Time)) {
                        return null; // Format error: Not a time field
                    }

                    int hour, mins, secs, msecs;
                    int length;

                    length = returnedFieldContents.Length;
                    if ((length != 6) && (length != 9)) {
                        return null; // Format error: does not have 6 or 9 characters
                    }

                    SplitTimeField(returnedFieldContents, out hour, out mins, out secs, out msecs);

                    try {
                        return (VAL_T)((object)new TimeSpan(0, hour, mins, secs, msecs));
                    } catch (Exception ex) {
                        throw new DatafeedException(ErrorCode.Inval, "Get<>", "Unable to parse field contents as TimeSpan", ex);
                    }
                }

                default:
                    TypeConverter conv;

                    conv = TypeDescriptor.GetConverter(typeof(VAL_T));

                    return (conv == null) ? (VAL_T?)null : (VAL_T)conv.ConvertFromInvariantString(returnedFieldContents);
            }
        } catch (Exception e) {
            // Value reads the native data again for the log message.
            RTLogger.Log(LogLevel.Debug, String.Format("Fail to convert field: \"{0}\" to type: {1}, exception:\n{2}", this.Value, typeof(VAL_T), e));
            return null;
        } finally {
            tempField.Dispose();
        }
    }

    /// <summary>
    /// Splits hhmmss or hhmmssfff digits. Example: "093015250" parses to 93015250, giving hour 9,
    /// minute 30, second 15, millisecond 250. "093015" gives 9, 30, 15, 0. Nine digits stay within
    /// Int32 range.
    /// </summary>
    internal void SplitTimeField(string contents, out int hr, out int mn, out int sc, out int ms) {
        int i;

        i = Int32.Parse(contents);
        if (contents.Length == 6) {
            hr = i / 10000;
            mn = (i - hr * 10000) / 100;
            sc = i - hr * 10000 - mn * 100;
            ms = 0;
        } else { // 9 chars
            hr = i / 10000000;
            mn = (i - hr * 10000000) / 100000;
            sc = (i - hr * 10000000 - mn * 100000) / 1000;
            ms = i % 1000;
        }
    }
    #endregion // RTFidField (C#) methods: Get

    /* IEquatable<RTFidField> methods */
    #region "IEquatable<RTFidField> (C#) methods"
    public bool Equals(RTFidField other) {
        // Equality is identity of the native object, not of the field number or value. Two
        // disposed instances compare equal.
        if (other == null) {
            return false;
        }
        if (ReferenceEquals(other, this)) {
            return true;
        }
        if (this.disposed != other.disposed) {
            return false;
        }
        if (this.disposed) {
            return true;
        }
        return (mImpl == other.mImpl);
    }
    #endregion


    #region "Standard Object (C#) methods"
    public override bool Equals(object obj) {
        if (obj == null) {
            return false;
        }
        if (ReferenceEquals(obj, this)) {
            return true;
        }
        if (obj is RTFidField) {
            return Equals((RTFidField)obj);
        }

        return false;
    }

    public override int GetHashCode() {
        // Reads Id and Value, so this throws ObjectDisposedException once the object is disposed.
        return 239 + (157 * Id) + (127 * Value.GetHashCode()) + (37 * disposed.GetHashCode());
    }

    public override string ToString() {
        if (disposed) {
            return "Disposed RTFidField";
        }
        return String.Format("{0}: {1}", Id, Value);
    }
        #endregion


    /* IComparable<RTFidField> methods */
    #region "IComparsable (RTFidField) methods"
    public int CompareTo(RTFidField other) {
        // Fast exit -- it's itself
        if (ReferenceEquals(this, other)) {
            return 0;
        }

        // Fast exit -- its empty or doesn't exist
        if (other == null || (String.IsNullOrEmpty(other.Value) && !String.IsNullOrEmpty(this.Value))) {
            // A null other, or an empty other against a set this, returns 1; an empty this
            // against a set other returns -1 (below). Two empty values go on to the Id.
            return 1;
        }

        if (String.IsNullOrEmpty(this.Value) && !String.IsNullOrEmpty(other.Value)) {
            return -1;
        }

        // Compare the ID -- usually faster than doing the string compare 
        int comparison;
        // Field number decides first. The string values are compared only when the numbers match.
        comparison = Id.CompareTo(other.Id);
        if (comparison != 0) {
            return comparison;
        }

        // Same field number: values are ordered by culture-sensitive string comparison.
        return String.Compare(Value, other.Value);
    }
#endregion

    public bool IsEmpty {
        get {
            // Reads the native data each time, so it throws ObjectDisposedException after Dispose.
            return string.IsNullOrEmpty(this.Value);
        }
    }

    #region RTFidField Externals
    /* Externs
        * 
        * These provide the interop between the C# definition and the C++
        * RTFidField object.
        */
    [DllImport("fdsrtc_vc141_x86_win32d")]
    private static extern IntPtr RT_FidField_new();
    [DllImport("fdsrtc_vc141_x86_win32d")]
    private static extern IntPtr RT_FidField_new_from_field(int fid, IntPtr fld);
    [DllImport("fdsrtc_vc141_x86_win32d")]
    private static extern void RT_FidField_delete(IntPtr f);
    [DllImport("fdsrtc_vc141_x86_win32d")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FidField_fid(IntPtr f, out int fid);
    [DllImport("fdsrtc_vc141_x86_win32d")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FidField_data(IntPtr f, IntPtr field);
    #endregion // RTFidField Externals

    // Member data
    internal IntPtr mImpl;
    internal Boolean disposed;
    internal RTField fld = null;
} // end class FidField
} // end namespace CyveLia.Datafeed
