/*
 * Wraps one feed field: a shared FieldDefinition giving its id and value type, plus the raw string
 * value. Equality and ordering parse the string by the definition's value type, so numerically
 * equal strings match and numbers sort by size. They fall back to string comparison when parsing
 * fails or the type has no numeric case. The hash comes from the definition alone, and Equals
 * needs the same definition object, so fields that Equals accepts always share a hash. Static
 * counters record deletions made through Dispose or the finalizer.
 */
using System;
using System.Globalization;

namespace CyveLia.Datafeed
{
    public class FidField : System.IComparable<FidField>, System.IEquatable<FidField>, System.IDisposable
    {
        /// <summary>
        /// Compared by reference in Equals, so two fields match only when they point to the same
        /// definition object, not merely an equal one.
        /// </summary>
        FieldDefinition m_fieldDef;
        String m_value = null;

        public bool m_alive = false;
        // statistics
        public static volatile uint s_created = 0;
        public static volatile uint s_deleted = 0;

        /// <summary>
        /// Counts a deletion only while m_alive is set and then clears it, so repeated disposal
        /// adds to s_deleted at most once.
        /// </summary>
        void release()
        {
            if (m_alive)
            {
                s_deleted++;
                m_alive = false;
            }
        }

        ~FidField()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public RTFieldId Id { get { return m_fieldDef.Id; } }
        public Enum ValueType { get { return (Enum)m_fieldDef.ValueType; } }
        public String Name { get { return m_fieldDef.Name; } }
        public String Value {
            get
            {
                return (String)m_value;
            }
            internal set
            {
                m_value = value;
            }
        }

        public override string ToString()
        {
            // Size is the value's character count, or 0 when the value is null.
            return String.Format("{0}[{1}] Val = {2} Size = {3} Type = {4}",
                Name, ((int)Id), Value, Value == null ? 0 : ((String)Value).Length, ValueType);
        }

        public virtual bool Equals(FidField other)
        {
            if (other == null)
                return false;
            if (other == this)
                return true;
            return (m_fieldDef == other.m_fieldDef && is_equal_value(other));
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            if (obj == this)
                return true;

            if (obj.GetType() == typeof(FidField)) 
                return Equals(obj as FidField);

            // Objects of any other type, including subclasses, are not equal.
            return false;
        }

        public override int GetHashCode()
        {
            // Depends only on the definition, so fields with different values under the same
            // definition share a hash.
            return m_fieldDef == null ? 0 : m_fieldDef.GetHashCode();
        }

        
        public virtual int CompareTo(FidField other)
        {
            if (this == other)
                return 0;
            // A null other sorts first; fields with a null or empty value sort before the rest.
            if (other == null)
                return 1;
            bool thisEmpty = String.IsNullOrEmpty(m_value as String);
            bool otherEmpty = String.IsNullOrEmpty(other.m_value as String);
            // Empty fields are ordered among themselves only by definition, and their values are
            // never parsed, so the parsers below never see an empty string.
            if (thisEmpty || otherEmpty)
            {
                if (thisEmpty && otherEmpty)
                    return m_fieldDef.CompareTo(other.m_fieldDef);
                return thisEmpty ? -1 : 1;
            }

            // Non-empty values are compared by value only within one definition; different
            // definitions order by id and then type, whatever the values.
            int cmp = m_fieldDef.CompareTo(other.m_fieldDef);
            if (cmp != 0) return cmp;

            try
            {
                switch (m_fieldDef.ValueType)
                {
                    // These integer-like types parse with the current culture, unlike Price and
                    // Character below, which use the invariant culture.
                    case RTFieldType.Decimal:
                    case RTFieldType.Reserved:
                    case RTFieldType.Deprecated2:
                        {
                            long v1 = long.Parse((String)m_value);
                            return (v1).CompareTo(long.Parse((String)other.m_value));
                        }
                    // Example: Price "10.5" against "9.75" gives 1 here, while the string fallback
                    // would put "10.5" first because '1' sorts before '9'.
                    case RTFieldType.Price:
                        {
                            decimal v2 = decimal.Parse((String)other.m_value, CultureInfo.InvariantCulture);
                            decimal v1 = decimal.Parse((String)m_value, CultureInfo.InvariantCulture);
                            return v1.CompareTo(v2);
                        }
                    case RTFieldType.Character:
                        {
                            double v1 = double.Parse((String)m_value, CultureInfo.InvariantCulture);
                            return v1.CompareTo(double.Parse((String)other.m_value, CultureInfo.InvariantCulture));
                        }
                }
            }
            catch (Exception ex)
            {
                // A parse failure on either side is only traced, and control drops to the string
                // comparison below.
                object[] args = { m_value, other.m_value, m_fieldDef, ex };
                System.Diagnostics.Trace.WriteLineIf(RTLogger.TraceWarning,
                    String.Format("Fail to parse val: {0} and {1} in field: {2}, ex: {3}", args));

            }


            // Reached for value types with no case in the switch and after a parse failure;
            // String.CompareTo is culture-sensitive.
            return ((String)m_value).CompareTo((String)other.m_value);
        }

        public bool IsEmpty { get { return String.IsNullOrEmpty((String)m_value); } }

        private bool is_equal_value(FidField ff)
        {
            // A null value on either side means not equal, so two fields holding null values
            // differ even under the same definition, unless they are the same object.
            if (ff == null || ff.m_value == null || m_value == null)
                return false;

            // Like CompareTo, a parse failure falls back to string comparison.
            try
            {
                switch (m_fieldDef.ValueType)
                {
                    case RTFieldType.Decimal:
                    case RTFieldType.Reserved:
                    case RTFieldType.Deprecated2:
                        return long.Parse((String)m_value) == long.Parse((String)ff.m_value);

                    // Example: "1.50" and "1.5" are equal as decimals although their strings
                    // differ.
                    case RTFieldType.Price:
                        {
                            decimal v2 = decimal.Parse((String)ff.m_value, CultureInfo.InvariantCulture);
                            return decimal.Parse((String)m_value, CultureInfo.InvariantCulture) == v2;
                        }
                    case RTFieldType.Character:
                        return double.Parse((String)m_value, CultureInfo.InvariantCulture) == double.Parse((String)ff.m_value, CultureInfo.InvariantCulture);
                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
            return (String)m_value == (String)ff.m_value;
        }

        // UpdateDate field only (HHMMSS or  HHMMSSmil)
        public unsafe void SplitTimeField(Int32* hr, Int32* mn, Int32* sc, Int32* ms)
        {
            // Parses the whole string first, so a null or non-numeric Value throws before anything
            // is written through the pointers.
            int val = Int32.Parse(Value);
            // Example HHMMSS 143025: hr 14, mn (143025-140000)/100 = 30, sc 25, ms 0. Any other
            // length takes the millisecond layout: 143025123 gives hr 14, mn 3025123/100000 = 30,
            // sc 25123/1000 = 25, ms 123.
            if (Value.Length == 6)
            {
                *hr = val / 10000;
                *mn = (val - *hr * 10000) / 100;
                *sc = val - *hr * 10000 - *mn * (100);
                *ms = 0;
            }
            else // HHMMSSmill
            {
                *hr = val / 10000000;
                *mn = (val - *hr * 10000000) / 100000;
                *sc = (val - *hr * 10000000 - *mn * 100000) / (1000);
                *ms = val % 1000;
            }
        }
    };
}
