/*
 * Holds one field-map entry (numeric id, name and type). It orders, compares and hashes entries by
 * those three values, so two separately built definitions with equal values count as equal.
 */
using System;

namespace CyveLia.Datafeed
{
    public class FieldDefinition
        : IComparable<FieldDefinition>, IEquatable<FieldDefinition>
    {
        internal FieldDefinition(RTFieldId id, string name, RTFieldType type)
        {
            FieldId = id;
            Name    = name;
            Type    = type;
        }

        public int Id => (int)FieldId;

        public RTFieldId FieldId
        {
            get;
            internal set;
        }

        public string Name
        {
            get;
            internal set;
        }
        
        public RTFieldType Type
        {
            get;
            internal set;
        }
         
        public int CompareTo(FieldDefinition other)
        {
            if (other == null) return 1;
            // Operator == is not overloaded here, so this is a reference check that only
            // short-circuits comparing an entry with itself.
            if (this == other) return 0;

            // Order is id first, then name, then type. For example, ids 5 and 8 give a negative
            // result whatever the names are.
            int result = Id.CompareTo(other.Id);
            if (result == 0)
            {
                result = Name.CompareTo(other.Name);

                if (result == 0)
                {
                    result = Type.CompareTo(other.Type);
                }
            }
            return result;
        }

        public bool Equals(FieldDefinition other)
        {
            if (other == null) return false;
            // Uses the same three values as CompareTo and GetHashCode, so equal definitions also
            // hash alike.
            return Id == other.Id && Type == other.Type && Name == other.Name;
        }

        public override bool Equals(object obj)
        {
            return obj is FieldDefinition && Equals((FieldDefinition)obj);
        }

        public override string ToString()
        {
            // Produces text such as "5: COMPANY (" followed by the type's enum name and ")".
            return ""+Id+": "+Name+" ("+Enum.GetName(typeof(RTFieldType), Type)+")";
        }
         
        public override int GetHashCode()
        {
             // Weighted sum of exactly the values Equals checks, which keeps hashing consistent
             // with equality.
             return 8 + 13*Name.GetHashCode()+7*Id + 23*Type.GetHashCode();
        }
    }

}
