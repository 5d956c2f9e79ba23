/*
 * Holds one field's numeric id, name and type as a value that can be sorted and compared, with
 * setters internal to the assembly. Ordering and equality both use all three values.
 */
using System;

namespace CyveLia.Datafeed
{

    public class FieldDefinition : IComparable<FieldDefinition>, IEquatable<FieldDefinition>
    {
        internal FieldDefinition(RTFieldId id, string name, RTFieldType type)
        {
            FieldId = id;
            Name = name;
            Type = type;
        }

        /// <summary>
        /// Numeric form of FieldId; ordering, equality and hashing all read this rather than the
        /// enum.
        /// </summary>
        public int Id { get { return (int)FieldId; } }

        public RTFieldId FieldId { get; internal set; }

        public string Name { get; internal set; }

        public RTFieldType Type { get; internal set; }

        public int CompareTo(FieldDefinition other)
        {
            // A null other sorts before any instance.
            if (other == null) return 1;
            if (this == other) return 0;
            // Id decides first, then the culture-sensitive name comparison, then type; for
            // example, ids 5 and 7 give a negative result whatever the names.
            int diff = Id.CompareTo(other.Id);
            if (diff == 0)
            {
                diff = Name.CompareTo(other.Name);
                if (diff == 0)
                {
                    diff = Type.CompareTo(other.Type);
                }
            }
            return diff;
        }

        public bool Equals(FieldDefinition other)
        {
            if (other == null) return false;
            return Id == other.Id && Type == other.Type && Name == other.Name;
        }

        public override bool Equals(Object obj)
        {
            if (obj is FieldDefinition)
                return Equals((FieldDefinition)obj);
            return false;
        }


        public override string ToString()
        {
            // Enum.GetName gives null for an undefined type value, which formats as empty.
            return string.Format("{0}: {1} ({2})", Id, Name, Enum.GetName(typeof(RTFieldType), Type));
        }

        public override int GetHashCode()
        {
            // Mixes the same three values Equals compares, so equal definitions hash alike.
            return 8 + 13 * Name.GetHashCode() + 7 * Id + 23 * Type.GetHashCode();
        }
    }

    //end FieldDefinition
}
