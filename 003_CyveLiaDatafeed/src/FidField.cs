using System;
using System.Diagnostics;
using System.Globalization;

namespace CyveLia.Datafeed
{
   public class FidField : IComparable<FidField>, IEquatable<FidField>, IDisposable
   {
      public static volatile uint s_created = 0;
      public static volatile uint s_deleted = 0;
      FieldDefinition m_fieldDef;
      string m_value;
      public bool m_alive;

      // Property: Fld ID
      public RTFieldId Id
      {
         get { return m_fieldDef.FieldId; }
      }

      // Property: Field's type
      public Enum ValueType
      {
         get { return m_fieldDef.Type; }
      }

      // Property: Name
      public string Name
      {
         get { return m_fieldDef.Name; }
      }

      // Property: Field value as string
      public string Value
      {
         get { return m_value; }
         internal set { m_value = value; }
      }

      public override string ToString()
      {
         // A field that was never set has a null Value, shown with size 0.
         return string.Format("{0}[{1}] Val = {2} Size = {3} Type = {4}",
                              Name, (int)Id, Value, Value == null ? 0 : Value.Length, ValueType);
      }

#region IEquatable Members        
      public virtual bool Equals(FidField other)
      {
         if (other == null)
            return false;
         if (other == this)
            return true;
         return m_fieldDef == other.m_fieldDef && is_equal_value(other);
      }

      public override bool Equals(Object obj)
      {
         if (obj == null)
            return false;
         if (obj == this)
            return true;

         // Only the exact type FidField is accepted, not subclasses. Any other non-null type is
         // not equal.
         if (obj.GetType() == typeof(FidField))
         {
            FidField ff = obj as FidField;
            return this.Equals(ff);
         }
         else
            return false;
      }

      public override int GetHashCode()
      {
         return m_fieldDef == null ? 0 : m_fieldDef.GetHashCode();
      }
#endregion
#region IComparable Members
      public virtual int CompareTo(FidField other)
      {
         if (this == other)
            return 0;
         // A null other ranks this instance greater. A missing or empty value sorts before a set
         // one, and two such fields are ordered by their definitions.
         if (other == null)
            return 1;
         bool thisEmpty = string.IsNullOrEmpty(m_value);
         if (thisEmpty != string.IsNullOrEmpty(other.m_value))
            return thisEmpty ? -1 : 1;
         if (thisEmpty)
            return m_fieldDef.CompareTo(other.m_fieldDef);

         // Definitions are ordered first (by id, then type), so values are only compared within
         // the same field and type.
         int cmp = m_fieldDef.CompareTo(other.m_fieldDef);
         if (cmp != 0)
            return cmp;

         try
         {
            // The type is shifted down by 3 before the switch, so each case label matches the
            // stored type minus 3. Numeric kinds compare as long, decimal or double values. Any
            // other kind falls through to ordinal-style string comparison.
            switch (m_fieldDef.Type - 3)
            {
               case RTFieldType.Reserved:
               case RTFieldType.Decimal:
               case (RTFieldType)6:
                  long currentVal = long.Parse(m_value);
                  return currentVal.CompareTo(long.Parse(other.m_value));
               case RTFieldType.Character:
                  // The operands are parsed in swapped order and the comparison reversed back, so
                  // the sign still means this instance against other.
                  decimal lhs = decimal.Parse(other.m_value, CultureInfo.InvariantCulture);
                  decimal rhs = decimal.Parse(m_value, CultureInfo.InvariantCulture);
                  return rhs.CompareTo(lhs);
               case RTFieldType.String:
                  double doubleVal = double.Parse(m_value, CultureInfo.InvariantCulture);
                  return doubleVal.CompareTo(double.Parse(other.m_value, CultureInfo.InvariantCulture));
               default:
                  break;
            }
         }
         catch (Exception ex)
         {
            // A parse failure is only traced, and execution falls back to comparing the raw
            // strings.
            Trace.WriteLineIf(RTLogger.TraceWarning, string.Format("Fail to parse val: {0} and {1} in field: {2}, ex: {3}", m_value, other.m_value, m_fieldDef, ex));
         }
         // When the type isn't numeric, or parsing failed, this is a culture-sensitive string
         // comparison of the raw text.
         return m_value.CompareTo(other.m_value);
      }
#endregion

#region Other Members
      public bool IsEmpty
      {
         get { return string.IsNullOrEmpty(m_value); }
      }

      private bool is_equal_value(FidField ff)
      {
         // Null on either side is never equal, even when both values are null.
         if (ff == null || ff.m_value == null || m_value == null)
            return false;
         // Uses the same shifted-type mapping as CompareTo. Numeric values compare by parsed
         // value, so "007" equals "7" for long-typed fields. Like CompareTo, text that does not
         // parse, such as an empty value, is compared as it stands.
         try
         {
            switch (m_fieldDef.Type - 3)
            {
               case RTFieldType.Reserved:
               case RTFieldType.Decimal:
               case (RTFieldType)6:
                  return long.Parse(m_value) == long.Parse(ff.m_value);
               case RTFieldType.Character:
                  decimal rhs = decimal.Parse(ff.m_value, CultureInfo.InvariantCulture);
                  return decimal.Parse(m_value, CultureInfo.InvariantCulture) == rhs;
               case RTFieldType.String:
                  return double.Parse(m_value, CultureInfo.InvariantCulture) == double.Parse(ff.m_value, CultureInfo.InvariantCulture);
            }
         }
         catch (FormatException)
         {
         }
         return this.m_value == ff.m_value;
      }

      public unsafe void SplitTimeField(int* hr, int* mn, int* sc, int* ms)
      {
         // A six-digit value is HHMMSS, for example 143025 gives 14:30:25. Any other length is
         // read as HHMMSSmmm, for example 143025123 gives 14:30:25.123. ms is left untouched in
         // the six-digit case.
         int val = int.Parse(m_value);
         if (m_value.Length == 6)
         {
            *hr = val / 10000;         // Hour
            *mn = (val - (*hr * 10000)) / 100;
            *sc = val - (*hr * 10000) - (*mn * 100); // Seconds
         }
         else
         {
            // For MS, need one more for mili-s
            *hr = val / 10000000;         // Hour
            *mn = (val - (*hr * 10000000)) / 100000;
            *sc = (val - (*hr * 10000000) - (*mn * 100000)) / 1000; // Seconds
            *ms = val % 1000;
         }
      }

      ~FidField()
      {
         Dispose(false);
      }

      [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
      protected virtual void Dispose(bool manual)
      {
         // m_alive guards against counting a field twice in s_deleted. The field is only counted
         // if something set m_alive first.
         if (m_alive)
         {
            s_deleted++;
            m_alive = false;
         }
      }
      #endregion

      #region IDisposable Members
      public void Dispose()
      {
         Dispose(true);
         System.GC.SuppressFinalize(this);
      }
#endregion
   }
}
