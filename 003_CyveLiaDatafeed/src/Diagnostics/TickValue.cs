using System;

namespace CyveLia.Datafeed.Diagnostics
{
    /// <summary>
    /// A representation of a unit of high-resolution clock time in tick value, along
    /// with basic operations defined on tick values.
    /// </summary>
    public class TickValue : IComparable<TickValue>, IEquatable<TickValue>, IComparable
    {
        #region Implementation

        /// <summary>
        /// Wraps a raw tick count as is, with no range check. Only code in this assembly can call
        /// it; outside callers go through the explicit cast from long.
        /// </summary>
        internal TickValue( long ticks )
        {
            this.ticks_ = ticks;
        }

        #endregion

        #region Copy

        /// <summary>
        /// Copies only the tick count. A null argument throws a NullReferenceException.
        /// </summary>
        public TickValue( TickValue other )
        {
            ticks_ = other.ticks_;
        }

        #endregion

        #region Casting

        /// <summary>
        /// This is explicit so that a plain long never turns into a tick value by accident. The
        /// reverse cast below is implicit because it loses nothing.
        /// </summary>
        public static explicit operator TickValue( long ticks )
        {
            return new TickValue( ticks );
        }

        /// <summary>
        /// A null TickValue throws a NullReferenceException here. It is not converted to zero.
        /// </summary>
        public static implicit operator long( TickValue val )
        {
            return val.ticks_;
        }

        #endregion

        #region Subtraction

        /// <summary>
        /// Returns a signed long tick count, not a TickValue. The result is negative when end is
        /// before start, and it can overflow for operands far apart.
        /// </summary>
        public static long operator -( TickValue end, TickValue start )
        {
            return end.ticks_ - start.ticks_;
        }

        #endregion

        #region Less-than comparison

        /// <summary>
        /// The ordering operators do not check for null. Comparing with a null operand throws,
        /// because the comparison reaches ticks_. Only == and != accept null.
        /// </summary>
        public static bool operator <( TickValue t1, TickValue t2 )
        {
            return t1.ticks_ < t2.ticks_;
        }

        #endregion

        #region Greater-than comparison

        public static bool operator >( TickValue t1, TickValue t2 )
        {
            return t1.ticks_ > t2.ticks_;
        }

        #endregion

        #region Equality comparison

        public static bool operator ==( TickValue t1, TickValue t2 )
        {
            if( object.ReferenceEquals( t1, null ) || object.ReferenceEquals( t2, null ) )
            {
                return object.ReferenceEquals( t1, t2 );
            }
            return t1.ticks_ == t2.ticks_;
        }

        public static bool operator !=( TickValue t1, TickValue t2 )
        {
            return !( t1 == t2 );
        }

        /// <summary>
        /// Returns the hash function value for consumption by hash-based collections.
        /// </summary>
        /// <returns>A hash code, a numeric value calculated to help quickly find objects in a hash-based collection.</returns>
        public override int GetHashCode()
        {
            // Hashes the tick count alone, so that equal tick values land in the same bucket. This
            // matches Equals.
            return ticks_.GetHashCode();
        }

        /// <summary>
        /// Tests for equality between this and another tick instance.
        /// </summary>
        /// <param name="other">Another tick instance to compare to.</param>
        /// <returns>True if the tick intervals are the same, false otherwise.</returns>
        public virtual bool Equals( TickValue other )
        {
            // Compares by value only. A null argument throws here, unlike Equals(object), which
            // returns false for null.
            return ticks_ == other.ticks_;
        }

        /// <summary>
        /// Tests this for equality against another generic object.
        /// </summary>
        /// <param name="obj">Another object to compare to.</param>
        /// <returns>True if the tick objects are equivalent (by value), false otherwise.</returns>
        public override bool Equals( object obj )
        {
            bool ret = false;

            // this is the same object
            if( object.ReferenceEquals( this, obj ) )
            {
                ret = true;
            }
            else if( obj == null )
            {
                ret = false;
            }
            else
            {
                // different types cannot be equal
                if( obj.GetType() != typeof( TickValue ) )
                {
                    throw new ArgumentNullException( "object is not an TickValue" );
                }
                TickValue tick = obj as TickValue;
                ret = Equals( tick );
            }
            return ret;
        }

        #endregion

        #region IComparable interface

        /// <summary>
        /// A null argument throws. Only the CompareTo(object) overload ranks null below every
        /// instance.
        /// </summary>
        public virtual int CompareTo( TickValue other )
        {
            return ticks_.CompareTo( other.ticks_ );
        }

        public virtual int CompareTo( object obj )
        {
            // this is *this
            if( object.ReferenceEquals( this, obj ) )
            {
                return 0;
            }
            // *this is greater than nullptr
            if( obj == null )
            {
                return 1;
            }

            // different types cannot be equal
            if( obj.GetType() != typeof( TickValue ) )
            {
                throw new ArgumentNullException( "object is not a TickValue" );
            }
            TickValue tick = obj as TickValue;
            return CompareTo( tick );
        }

        #endregion

        #region Text population

        public override string ToString()
        {
            return ticks_.ToString();
        }

        #endregion

        #region Data fields

        private long ticks_;
        #endregion
    }
}
