/*
 * Describes one datafeed field as a pair of field id and value type. FieldMap hands these out and
 * FidField compares by them. Equality needs both parts to match, while the hash uses only the id,
 * so equal definitions always hash alike. Ordering is by id first, then by type. The name is not
 * stored but looked up through FieldMap each time it is read.
 */
using System;

namespace CyveLia.Datafeed
{
   // Wrapper class for FIELD ID
   public class FieldDefinition : IComparable<FieldDefinition>, IEquatable<FieldDefinition>
   {
      /// <summary>
      /// property ID
      /// </summary>
      /// 
      private RTFieldId _Id;
      public RTFieldId Id
      {
         get { return _Id; }
         set { this._Id = value; }
      }
      
      /// <summary>
      /// property Name
      /// </summary>
      /// 
      public String Name
      {
         get
         {
            // Returns null when the id is not an enum member and the native map is absent or lacks
            // the id.
            string name = FieldMap.GetFieldName(Id);
            return name;
         }
         
      }

      /// <summary>
      /// property ValueType
      /// </summary>
      /// 
      private RTFieldType _ValueType;
      public RTFieldType ValueType
      {
         get { return _ValueType; }
         set { this._ValueType = value; }
      }
      
      internal FieldDefinition(RTFieldId id, RTFieldType type)
      {
         this.Id = id;
         this.ValueType = type;
      }

      /// <summary>
      /// Placeholder definition, RESERVED with type Reserved, which FieldMap returns when the
      /// native map has no usable entry at an index.
      /// </summary>
      internal FieldDefinition()
      {
         this.Id = RTFieldId.RESERVED;
         this.ValueType = RTFieldType.Reserved;
      }

      public override string ToString()
      {
         string result = String.Format("{0}[{1}], Type = {2}",
                                       this.Id, (int)this.Id, this.ValueType);
         return result;
      }

      #region IEquatable Members
      public override Int32 GetHashCode()
      {
         return (int)this.Id;
      }

      public virtual Boolean Equals(FieldDefinition other)
      {
         if (other == null)
            return false;
         if ((System.Object)other == (System.Object)this)
            return true;
         return this.Id == other.Id && this.ValueType == other.ValueType;
      }

      public override Boolean Equals(Object obj)
      {
         if ((System.Object)this == obj)
         {
            return true;
         }

         // A safe cast, so a null argument or one of another type reaches the null check below.
         FieldDefinition other = obj as FieldDefinition;
         if (other == null)
         {
            return false;
         }

         return this.Id == other.Id && this.ValueType == other.ValueType;
      }
#endregion
#region IComparable Members
      // Implements IComparable<T>
      public virtual int CompareTo(FieldDefinition other)
      {
         if ((System.Object)this == (System.Object)other)
            return 0;
         if (other == null)
            return 1; // Greater in case of String.ComapareTo method
         int idCmp = this.Id.CompareTo(other.Id);
         // Example: ids 5 and 7 give a negative result whatever the types, and two definitions
         // with id 5 are then ordered by type.
         return idCmp != 0 ? idCmp : this.ValueType.CompareTo(other.ValueType);
      }
#endregion
   };
}
