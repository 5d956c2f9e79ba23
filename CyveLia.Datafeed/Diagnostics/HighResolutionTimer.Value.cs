using System.Diagnostics;

namespace CyveLia.Datafeed.Diagnostics
{
    /// <summary>
    /// The part of HighResolutionTimer (003) that reads the clock.
    /// </summary>
    public partial class HighResolutionTimer
    {
        /// <summary>
        /// The clock's current value, in ticks of <see cref="Frequency"/> per second.
        /// </summary>
        public static TickValue Value
        {
            get { return new TickValue(Stopwatch.GetTimestamp()); }
        }
    }
}
