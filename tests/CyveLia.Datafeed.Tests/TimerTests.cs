/*
 * Checks the high-resolution timer around a 20 ms sleep. Tick values compare in time order, and
 * differences come back in microseconds, with the sign following the order of the arguments.
 */
using System.Threading;
using CyveLia.Datafeed.Diagnostics;
using Xunit;

namespace CyveLia.Datafeed.Tests
{
    public class TimerTests
    {
        [Fact]
        public void IntervalAroundASleepIsPositiveAndOrdered()
        {
            TickValue start = HighResolutionTimer.Value;
            Thread.Sleep(20);
            TickValue end = HighResolutionTimer.Value;
            Assert.True(start < end && end > start && start.CompareTo(end) < 0);
            Assert.True(start != null && !(start == null));
            // DiffMicroseconds(end, start) gives end minus start. The range allows sleep overshoot
            // but rejects an interval shorter than 15 ms.
            long us = HighResolutionTimer.DiffMicroseconds(end, start);
            Assert.InRange(us, 15000, 5000000);
            // The one-argument form measures from start to now, so it is at least the earlier
            // interval.
            Assert.True(HighResolutionTimer.DiffMicroseconds(start) >= us);
            Assert.Equal(-us, HighResolutionTimer.DiffMicroseconds(start, end));
        }
    }
}
