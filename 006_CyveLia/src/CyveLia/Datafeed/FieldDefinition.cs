/*
 * Identifies a feed field by its id and value type. Two definitions are equal when both match, and
 * they order by id and then by type. They hash by id alone, so definitions that differ only in
 * type share a hash. The name is looked up through FieldMap on each access.
 */
using System;
using msclr.interop;
namespace CyveLia.Datafeed
{
    public class FieldDefinition : IComparable<FieldDefinition>, IEquatable<FieldDefinition>
    {
        internal FieldDefinition(RTFieldId id, RTFieldType type)
        {
            Id = id;
            ValueType = type;
        }
        /// <summary>
        /// Placeholder used when a field map entry has no valid id or type.
        /// </summary>
        internal FieldDefinition()
        {
            Id = RTFieldId.RESERVED;
            ValueType = RTFieldType.Reserved;
        }

        public RTFieldId Id { get; set; }

        public string Name { get { return FieldMap.GetFieldName(Id); } }

        public RTFieldType ValueType { get; set; }

        public override string ToString()
        {
            return String.Format("{0}[{1}], Type = {2}",
                Id, ((int)Id), ValueType);
        }

        public override int GetHashCode()
        {
            return ((int)Id);
        }

        public virtual bool Equals(FieldDefinition other)
        {
            if (other == null)
                return false;
            if (other == this)
                return true;
            return (this.Id == other.Id && this.ValueType == other.ValueType);
        }

        public override bool Equals(Object obj)
        {
            if (this == obj)
                return true;

            // The as-cast accepts subclasses, unlike FidField.Equals(Object), which requires the
            // exact type.
            FieldDefinition fDef = obj as FieldDefinition;
            if (fDef == null)
                return false;

            return (this.Id == fDef.Id && this.ValueType == fDef.ValueType);
        }

        public virtual int CompareTo(FieldDefinition other)
        {
            if (this == other)
                return 0;
            if (other == null)
                return 1;

            int cmp = Id.CompareTo(other.Id);
            if (cmp != 0)
                return cmp;

            return ValueType.CompareTo(other.ValueType);
        }
    };
}
