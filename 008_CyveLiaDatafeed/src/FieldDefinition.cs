using System;

namespace CyveLia.Datafeed
{
  /// <summary>
  /// A basic structure to define fields within a fieldmap. This has a an
  /// ID, a name, and a type which is a <c>CyveLia.Datafeed.RTFieldType</c>
  /// value.
  /// </summary>
  public class FieldDefinition : IComparable<FieldDefinition>, IEquatable<FieldDefinition>
  {
    internal FieldDefinition(RTFieldId id, String name, RTFieldType type)
    {
      FieldId = id;
      Name = name;
      Type = type;
    }

    /// <summary>
    /// The ID, or the FieldId property cast to an int
    /// </summary>
    public Int32 Id
    {
      get { return (Int32)FieldId; }
    }

    /// <summary>
    /// The ID of the field
    /// </summary>
    public RTFieldId FieldId { get; internal set; }

    /// <summary>
    /// The name of the field
    /// </summary>
    public String Name { get; internal set; }

    /// <summary>
    /// The type of data represented by this field
    /// </summary>
    public RTFieldType Type { get; internal set; }

    /// <summary>
    /// Compare this field definition with another and return the result.
    /// </summary>
    /// <returns>0 - if this field definition has all the same values as <c>other</c>, otherwise a negative value if this field orders before <c>other</c> (by id, name, then type) or a positive value if it orders after <c>other</c></returns>
    /// <param name="other">The other field definition</param>
    public Int32 CompareTo(FieldDefinition other)
    {
      // A null other orders before this one. Identical references short-circuit to 0.
      if (other == null) {
        return 1;
      } else if (this == other) {
        return 0;
      } else {
        Int32 result = Id.CompareTo(other.Id);
        if (result == 0) {
          // String.CompareTo compares names culture-sensitively, while Equals compares them
          // ordinally.
          result = Name.CompareTo(other.Name);
          if (result == 0) {
            result = Type.CompareTo(other.Type);
          }
        }
        return result;
      }
    }

    /// <summary>
    /// Returns if <c>other</c> === this
    /// </summary>
    /// <returns><c>true</c> if the fields are the same by FieldId, Type, and Name</returns>
    public Boolean Equals(FieldDefinition other)
    {
      if (other == null) {
        return false;
      }

      // Uses the same three values as GetHashCode, so equal definitions hash alike.
      return ((Id == other.Id) &&
              (Type == other.Type) &&
              (Name == other.Name));
    }

    /// <summary>
    /// Returns if <c>obj</c> == this by properly casting to a
    /// FieldDefinition and internally calling the strongly typed Equals
    /// functions.
    /// </summary>
    /// <returns><c>true</c> if the FieldDefintions are indistinguishable</returns>
    /// <param name="obj">Other field definition represented as an Object</param>
    public override Boolean Equals(Object obj)
    {
      return (obj is FieldDefinition) && Equals((FieldDefinition)obj);
    }

    /// <summary>
    /// A string representation of this FieldDefinition that can be used
    /// for logging or other purposes.
    /// </summary>
    /// <returns>A <c>String</c> that represents the content.</returns>
    public override String ToString()
    {
      // A Type value with no enum name prints as empty between the parentheses.
      return string.Format("{0}: {1} ({2})",
                           Id,
                           Name,
                           Enum.GetName(typeof(RTFieldType), Type));
    }

    /// <summary>
    /// Calculate the hash code for this FieldDefinition based on the Name, ID,
    /// and field Type.
    /// </summary>
    /// <returns>The hash code.</returns>
    public override Int32 GetHashCode()
    {
      // Example: with Id 5, a Type hash of 2 and a name hash h, the result is 8 + 13h + 35 + 46 =
      // 89 + 13h. Overflow wraps in the default unchecked context. Name must not be null.
      return (8 +
              (13 * Name.GetHashCode()) +
              (7 * Id) + (23 * Type.GetHashCode()));
    }
  }
}
