using System.Diagnostics;
using System.Threading;

namespace CyveLia.Datafeed.Diagnostics
{
    /// <summary>
    /// High-resolution clock providing a snapshot of the clock timer value and timer
    /// frequency in ticks per second.
    /// </summary>
    public partial class HighResolutionTimer
    {
        #region Ctors

        /// <summary>
        /// Static constructor.
        /// </summary>
        static HighResolutionTimer()
        {
            // The static constructor runs once, before first use, and it blocks that first use for
            // the length of the spin below.
            TickValue start = null;

            freq_ = Stopwatch.Frequency;
            perf_counter_supported_ = Stopwatch.IsHighResolution;
            microIterations_ = 0;

            // do spin wait to calibrate the system's processor speed
            start = HighResolutionTimer.Value;
            // Calibration: it times a fixed number of spin iterations so that later code can turn
            // a wait in microseconds into a spin count.
            System.Threading.Thread.SpinWait( (int)SPINITERS );

            long usElapsed = HighResolutionTimer.DiffMicroseconds( start );
            // Example: 10,000,000 iterations timed at 20,000 us gives 500 iterations per
            // microsecond. A timing that rounds down to 0 us makes this division come out as
            // infinity.
            microIterations_ = (double)SPINITERS / usElapsed;
        }

        #endregion

        #region Properties accessors

        /// <summary>
        /// Is the processor supporting high resolution realtime clocks?
        /// </summary>
        /// <returns>True if the system supports hi-res clock, false otherwise.</returns>
        public static bool IsHighResolution
        {
            get { return perf_counter_supported_; }
        }

        /// <summary>
        /// Get performance counter frequency, in clock ticks per second.  If frequency
        /// is zero, then this performance counter is invalid.
        /// </summary>
        public static long Frequency
        {
            get { return freq_; }
        }

        /// <summary>
        /// This is the calibration result from the static constructor, in spin iterations per
        /// microsecond.
        /// </summary>
        public static double SpinIterationsPerMicrosecond
        {
            get { return microIterations_; }
        }

        #endregion

        #region API methods

        /// <summary>
        /// Measures from start up to the current clock value.
        /// </summary>
        public static long DiffMicroseconds( TickValue start )
        {
            return DiffMicroseconds( HighResolutionTimer.Value, start );
        }

        public static long DiffMicroseconds( TickValue end, TickValue start )
        {
            // The multiplication comes before the division so that precision is kept. Example:
            // 3,000 ticks at 3,000,000 Hz gives 3,000 * 1,000,000 / 3,000,000 = 1,000 us. A tick
            // difference above about 9.2e12 overflows the multiplication.
            return ( end - start ) * (long)( 1e6 ) / HighResolutionTimer.Frequency;
        }

        #endregion

        #region Data fields

        private static long freq_;
        private static bool perf_counter_supported_;
        static long SPINITERS = 10000000;
        private static double microIterations_;

        #endregion
    };
}
