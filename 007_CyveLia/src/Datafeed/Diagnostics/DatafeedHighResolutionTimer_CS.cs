/*
 * Measures elapsed time in microseconds from raw high-resolution tick readings. TickValue holds
 * one reading and gives it value equality, ordering, hashing and subtraction by tick count, plus
 * conversion to long. HighResolutionTimer's static constructor runs once, before any static member
 * is used: it caches the Stopwatch frequency and resolution flag, then times a fixed spin to work
 * out how many Thread.SpinWait iterations fit in a microsecond. DiffMicroseconds turns a tick
 * difference into microseconds using the cached frequency.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace CyveLia.Datafeed.Diagnostics
{
    /// <summary>
    /// Wraps a raw Stopwatch tick count so start and end readings can be compared, subtracted and
    /// hashed. Value equality compares only the tick count; == and != accept null operands, while the
    /// other operators dereference both sides, so a null operand throws there.
    /// </summary>
    public class TickValue : IComparable<TickValue>, IEquatable<TickValue>, IComparable
    {
        /// <summary>
        /// This is the only state, so equality, ordering, hashing and text all come from this one
        /// count.
        /// </summary>
        long ticks_ = 0;
        internal TickValue(long ticks)
        {
            ticks_ = ticks;
        }

        public TickValue(TickValue other)
        {
            ticks_ = other.ticks_;
        }

        public static explicit operator TickValue(long ticks)
        {
            return new TickValue(ticks);
        }

        /// <summary>
        /// The conversion to long is implicit, so a reading can be used in arithmetic directly; a
        /// null operand throws here.
        /// </summary>
        public static implicit operator long(TickValue val)
        {
            return val.ticks_;
        }

        /// <summary>
        /// The difference is in raw ticks and is negative when end comes before start.
        /// </summary>
        public static long operator - (TickValue end, TickValue start)
        {
            return end.ticks_ - start.ticks_;
        }

        /// <summary>
        /// Two nulls are equal and one null is unequal; only two instances reach the tick
        /// comparison.
        /// </summary>
        public static bool operator == (TickValue t1, TickValue t2)
        {
            if ((object)t1 == null || (object)t2 == null)
            {
                return (object)t1 == (object)t2;
            }
            return (t1.ticks_ == t2.ticks_) ? true : false;
        }

        public static bool operator != (TickValue t1, TickValue t2)
        {
            if ((object)t1 == null || (object)t2 == null)
            {
                return (object)t1 != (object)t2;
            }
            return (t1.ticks_ != t2.ticks_) ? true : false;
        }

        public override int GetHashCode()
        {
            int hash = ticks_.GetHashCode();
            GC.KeepAlive(this);
            return hash;
        }

        public virtual bool Equals(TickValue other)
        {
            return (ticks_ == other.ticks_) ? true : false;
        }

        public override bool Equals(Object obj)
        {
            if ((object)this == obj)
            {
                return true;
            }

            if (obj == null)
            {
                return false;
            }

            // Any other exact type, including a subclass, throws here rather than returning false.
            if (obj.GetType() != typeof(TickValue))
            {
                throw new ArgumentNullException("object is not an TickValue");
            }

            TickValue other = obj as TickValue;
            return Equals(other);
        }

        public virtual int CompareTo(TickValue other)
        {
            int cmp = ticks_.CompareTo(other.ticks_);
            GC.KeepAlive(this);
            return cmp;
        }

        public virtual int CompareTo(Object obj)
        {
            if ((object)this == obj)
            {
                return 0;
            }

            // A null argument sorts before every instance.
            if (obj == null)
            {
                return 1;
            }

            if (obj.GetType() != typeof(TickValue))
            {
                throw new ArgumentNullException("object is not a TickValue");
            }

            TickValue other = obj as TickValue;
            return CompareTo(other);
        }

        public static bool operator < (TickValue t1, TickValue t2)
        {
            return (t1.ticks_ < t2.ticks_) ? true : false;
        }

        public static bool operator > (TickValue t1, TickValue t2)
        {
            return (t1.ticks_ > t2.ticks_) ? true : false;
        }

        public override string ToString()
        {
            string val = ticks_.ToString();
            GC.KeepAlive(this);
            return val;
        }
    }

    public partial class HighResolutionTimer
    {
        // frequency of the performance counter
        static long freq_ = 0;

        // is high resolution timer supported
        static bool isPerfCounterSupported_ = false;

        static long SPIN_ITERS = 10000000;

        static double iterationsPerMicrosecond_ = 0.0;

        static HighResolutionTimer()
        {
            // The frequency must be cached before the calibration below, because DiffMicroseconds
            // divides by it.
            freq_ = System.Diagnostics.Stopwatch.Frequency;
            isPerfCounterSupported_ = System.Diagnostics.Stopwatch.IsHighResolution;
	       	TickValue start = Value;
	       	Thread.SpinWait((int)SPIN_ITERS);
	       	long spinTime = DiffMicroseconds(start);
            // If the spin took 20,000 µs, this gives 10,000,000 / 20,000 = 500 iterations per µs;
            // a measured time of 0 gives infinity because the division is done in double.
            iterationsPerMicrosecond_ = (double)SPIN_ITERS / spinTime;
        }

        public static bool IsHighResolution
        {
            get { return isPerfCounterSupported_; }
        }

        public static long Frequency
        {
            get { return freq_; }
        }

        public static double SpinIterationsPerMicrosecond
        {
            get { return iterationsPerMicrosecond_; }
        }

        public static long DiffMicroseconds(TickValue start)
        {
            TickValue now = Value;
            long frequency = freq_;
            // Multiplying before dividing keeps sub-tick precision, and the division truncates.
            // For example, 25,000 ticks at 10,000,000 per second gives 25,000,000,000 / 10,000,000
            // = 2,500 µs.
            return ((now - start) * 1000000) / frequency;
        }

        public static long DiffMicroseconds(TickValue end, TickValue start)
        {
            long frequency = freq_;
            return ((end - start) * 1000000) / frequency;
        }
    }
}
