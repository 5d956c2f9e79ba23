using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed {

  /// <summary>
  /// Wrapper class representing a FidField
  /// </summary>
  public class RTFidField : IDisposable, IEquatable<RTFidField>, IComparable<RTFidField> {

    /// <summary>
    /// Construct an empty RTFidField object backed by a new native FidField
    /// </summary>
    public RTFidField() {
      // Each instance owns its native FidField. Dispose or the finalizer releases it, so the
      // handle is never shared between wrappers.
      mImpl = RT_FidField_new();
      if (mImpl == System.IntPtr.Zero) {
        throw new DatafeedException(ErrorCode.Unknown, "FidField", "Failed to create new FidField");
      }
      disposed = false;
    }

    /// <summary>
    /// Construct a RTFidFileld object from a field id and RTField value. 
    /// For reading from file / testing
    /// </summary>
    /// <param name="fid">Numerical id</param>
    /// <param name="fld">RTField with the value</param>
    internal RTFidField(int fid, RTField fld) {
      mImpl = RT_FidField_new_from_field(fid, fld.mImpl);
      if (mImpl == System.IntPtr.Zero) {
        throw new DatafeedException(
          ErrorCode.Unknown, 
          "FidField(args)", 
          $"Failed to create new FidField from args, fid: {fid} fld: {fld}");
      }
      // Keeping the source field ties its lifetime to this object, and Dispose releases it
      // together with the native FidField.
      this.fld = fld;
      disposed = false;
    }

    /// <summary>
    /// Explicitly free the object from memory
    /// </summary>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Vanilla implementation of dispose pattern
    /// </summary>
    /// <param name="disposing"></param>
    protected void Dispose(Boolean disposing) {
      // The flag makes Dispose idempotent. The finalizer and an explicit Dispose both take the
      // same path, so native memory is freed at most once.
      if (!disposed) { 
        if (mImpl != System.IntPtr.Zero) { 
          RT_FidField_delete(mImpl);
        }
        if (fld != null && !fld.disposed) { 
          fld.Dispose();
        }
        disposed = true;
      }
    }

    /// <summary>
    /// Destructor
    /// </summary>
    ~RTFidField() {
      Dispose(false);
    }

    /// <summary>
    /// integer representing the field id
    /// </summary>
    public int Id {
      get {
        if (disposed) {
          throw new ObjectDisposedException("FidField");
        }
        int fid;
        if (!RT_FidField_fid(mImpl, out fid)) {
          throw new DatafeedException(ErrorCode.Unknown,
            "Id.get",
            "Wrapper failure in FidField Id Property");
        }
        return fid;
      }
    }

    /// <summary>
    /// string representation of the field value
    /// </summary>
    public string Value {
      get {
        if (disposed) {
          throw new ObjectDisposedException("FidField");
        }
        // A temporary native field receives a copy of the data and is released once the text has
        // been read.
        RTField wrappedField = new RTField();
        if (!RT_FidField_data(mImpl, wrappedField.mImpl)) {
          throw new DatafeedException(ErrorCode.Unknown,
            "Value.get",
            "Wrapper failure in FidField Value Property");
        }
        // The managed string is copied out before the native field is disposed, so the returned
        // value does not depend on native memory.
        string value = wrappedField.str;
        wrappedField.Dispose();
        return value;
      }
    }

    /// <summary>
    /// Attempt to convert the value stored in this fid to another type.
    /// This does not modify the contents of the FidField in any way
    /// </summary>
    /// <typeparam name="VAL_T">A primitive type such as int, bool, double, float, string,
    ///  or DateTime</typeparam>
    /// <returns>A nullable object containing the value stored in this field.  The caller
    /// should check to see if the object is null</returns>
    public VAL_T? Get<VAL_T>() where VAL_T : struct {
      if (disposed) {
        throw new ObjectDisposedException("FidField");
      }

      // Every path after the try below disposes this field in the finally block. The early return
      // for an empty value disposes it here because that return comes before the try.
      RTField outfld = new RTField();
      if (!RT_FidField_data(mImpl, outfld.mImpl)) {
        throw new DatafeedException(ErrorCode.Unknown,
          "Get<>",
          "Wrapper failure in FidField Generic Get");
      }
      string str = outfld.str;
      // An empty value gives null for every target type, without calling any converter.
      if (str.Equals("") && typeof(VAL_T) != typeof(string)) {
        outfld.Dispose();
        return null;
      }
      try {
        switch (typeof(VAL_T).Name) {
          case "String":
            return (VAL_T)(object)str;
          case "Int32":
            return (VAL_T)(object)outfld.ToInt();
          case "UInt32":
            return (VAL_T)(object)outfld.ToUint();
          case "Double":
            return (VAL_T)(object)outfld.ToDouble();
          case "Int64":
            return (VAL_T)(object)outfld.ToInt64();
          case "UInt64":
            return (VAL_T)(object)outfld.ToUint64();
          case "DateTime":
            // Without a valid field map, every DateTime request is read as an eight-digit date.
            // With a valid map, only Date fields are read this way.
            if (!RTFieldMap.IsValid || RTFieldMap.GetType(Id) == RTFieldType.Date) {
              if (str.Length != 8) {
                return null;
              }
              // The first four digits are the year, the next two the month and the last two the
              // day. Non-digit text makes Parse throw, and the outer handler turns that into null.
              int dte = Int32.Parse(str);
              int year = dte / 10000;
              int month = (dte - year * 10000) / 100;
              int day = dte % 100;
              // The DatafeedException thrown here is caught by the outer handler too, so an
              // impossible month or day still ends as null with a debug log.
              try {
                return (VAL_T)(object)new DateTime(year, month, day);
              } catch (Exception ex) {
                throw new DatafeedException(ErrorCode.Inval, "Get<>",
                  "Unable to parse field contents as DateTime", ex);
              }
            } else if (RTFieldMap.IsValid && RTFieldMap.GetType(Id) == RTFieldType.Time) {
              // Six characters mean HHMMSS and nine mean HHMMSSmmm. Any other length gives null.
              if (str.Length != 6 && str.Length != 9) {
                return null;
              }
              int hour, minute, sec, ms;
              this.SplitTimeField(str, out hour, out minute, out sec, out ms);
              // A time-only field is placed on the current local date.
              DateTime now = DateTime.Now;
              try {
                return (VAL_T)(object)new DateTime(now.Year, now.Month, now.Day, hour,
                    minute, sec, ms);
              } catch (Exception ex) {
                throw new DatafeedException(ErrorCode.Inval, "Get<>",
                  "Unable to parse field contents as DateTime", ex);
              }
            } else {
              return null;
            }
          case "TimeSpan":
            // Without a valid field map, any six- or nine-character value is tried as a time of
            // day.
            if (RTFieldMap.IsValid && RTFieldMap.GetType(Id) != RTFieldType.Time) {
              return null;
            } else if (str.Length != 6 && str.Length != 9) {
              return null;
            } else {
              int hour, minute, sec, ms;
              this.SplitTimeField(str, out hour, out minute, out sec, out ms);
              try {
                return (VAL_T)(object)new TimeSpan(0, hour, minute, sec, ms);
              } catch (Exception ex) {
                throw new DatafeedException(ErrorCode.Inval, "Get<>",
                  "Unable to parse field contents as TimeSpan", ex);
              }
            }
          default:
            // Any other struct type, such as bool or float, goes through its TypeConverter. Parse
            // failures are caught below and become null.
            System.ComponentModel.TypeConverter converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(VAL_T));
            if (converter == null) { 
              return null;
            }
            return (VAL_T)converter.ConvertFromInvariantString(str);
        }
      } catch (Exception ex) {

        // Every conversion failure inside the try is logged at debug level and reported as null
        // rather than thrown.
        RTLogger.Log(
          LogLevel.Debug, 
          $"Fail to convert field: \"{Value}\" to type: {typeof(VAL_T)}, exception:\n{ex}",
          "C:\\Perforce\\mainline\\Shared\\Datafeed.NET_wrapper\\CyveLia.Datafeed\\RTFidField.cs", 
          172);

        return null;
      } finally {
        outfld.Dispose();
      }
    }

    /// <summary>
    /// Helper function to split string into date and time
    /// </summary>
    /// <param name="contents">string representation of a time</param>
    /// <param name="hr">Hours will be set here</param>
    /// <param name="mn">Minutes will be set here</param>
    /// <param name="sc">Seconds will be set here</param>
    /// <param name="ms">Milliseconds will be set here</param>
    internal void SplitTimeField(string contents, out int hr, out int mn, 
      out int sc, out int ms) {

      // All nine digits fit in an Int32, and leading zeros are accepted. For example, "093015"
      // gives 9 h 30 min 15 s, and "093015250" gives 9 h 30 min 15 s 250 ms. A length other than 6
      // is split as HHMMSSmmm.
      int val = Int32.Parse(contents);
      if (contents.Length == 6) {
        // HHMMSS
        hr = val / 10000;
        mn = (val - hr * 10000) / 100;
        sc = val - hr * 10000 - mn * 100;
        ms = 0;
      } else {
        // HHMMSSmmm
        hr = val / 10000000;
        mn = (val - hr * 10000000) / 100000;
        sc = (val - hr * 10000000 - mn * 100000) / 1000;
        ms = val % 1000;
      }
    }

    /// <summary>
    /// Check if two objects are equal
    /// </summary>
    /// <param name="other">RTFidField object to compare with</param>
    /// <returns>True if objects are equal</returns>
    public Boolean Equals(RTFidField other) {
      // Equality is identity of the native handle, not comparison of Id and Value. Two disposed
      // wrappers count as equal.
      if (other == null) {
        return false;
      } else if ((object)other == this) {
        return true;
      }
      if (this.disposed != other.disposed) {
        return false;
      } else if (this.disposed) {
        // Both are disposed - thus equal
        return true;
      }
      return this.mImpl == other.mImpl;
    }

    /// <summary>
    /// Check if two objects are equal
    /// </summary>
    /// <param name="obj">Object to compare with</param>
    /// <returns>True if objects are equal</returns>
    public override Boolean Equals(Object obj) {
      if (obj == null) {
        return false;
      } else if (obj == this) {
        return true;
      } else if (obj is RTFidField) { 
        return Equals((RTFidField)obj);
      }
      return false;
    }

    /// <summary>
    /// Get a vanilla hash code representation of this comparable object
    /// </summary>
    /// <returns>An integer to represent possible matches</returns>
    public override int GetHashCode() {
      // Id and Value both check disposal, so hashing a disposed object throws
      // ObjectDisposedException.
      return 239 + 157 * Id + 127 * Value.GetHashCode() + 37 * disposed.GetHashCode();
    }

    /// <summary>
    /// Search for a difference in Id and Value to return an ordering of two Fields.
    /// </summary>
    /// <param name="other">Object to compare with</param>
    /// <returns> An integer comparsion between the lexigraphical order Field text</returns>
    public int CompareTo(RTFidField other) {
      // This is reference comparison, because no operator is defined for this type.
      if (this == other) {
        return 0;
      } else if (other == null || (string.IsNullOrEmpty(other.Value) && !string.IsNullOrEmpty(this.Value))) {
        return 1;
      } else if (string.IsNullOrEmpty(this.Value) && !string.IsNullOrEmpty(other.Value)) {
        return -1;
      }
      int idCmp = this.Id.CompareTo(other.Id);
      if (idCmp != 0) {
        return idCmp;
      }
      // Values are compared with the culture-sensitive string.Compare, which also orders null.
      return string.Compare(this.Value, other.Value);
    }

    /// <summary>
    /// Check if wrapped Value as an empty field
    /// </summary>
    public Boolean IsEmpty {
      // This reads Value, so it throws ObjectDisposedException after disposal.
      get { return String.IsNullOrEmpty(Value); }
    }

    /// <summary>
    /// String REPRESENTATION of this object - to be used for debugging
    /// </summary>
    /// <returns></returns>
    public override string ToString() {
      // Disposal is checked first, so debug output of a disposed object does not reach the native
      // library.
      if (disposed) {
        return $"Disposed RTFidField";
      }
      return $"{Id}: {Value}";
    }

    internal IntPtr mImpl;
    internal Boolean disposed;

    internal RTField fld = null;

    [DllImport("fdsrtc_vc141_x86_win32")]
    private static extern IntPtr RT_FidField_new();

    [DllImport("fdsrtc_vc141_x86_win32")]
    private static extern IntPtr RT_FidField_new_from_field(int fid, IntPtr fld);

    [DllImport("fdsrtc_vc141_x86_win32")]
    private static extern void RT_FidField_delete(IntPtr f);

    [DllImport("fdsrtc_vc141_x86_win32")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FidField_fid(IntPtr f, out int fid);

    [DllImport("fdsrtc_vc141_x86_win32")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FidField_data(IntPtr f, IntPtr field);

  }

}
