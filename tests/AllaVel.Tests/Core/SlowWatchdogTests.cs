/*
 * Tests SlowWatchdog's numeric helpers: the median of speed samples, the floor below which a
 * connection counts as slow, a floor derived from the median, and whether reconnecting beats
 * finishing on the current connection.
 */
using System.Collections.Generic;
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    public class SlowWatchdogTests
    {
        [Fact]
        public void Median_ClampsBadSamples_AndLeavesInputUnsorted()
        {
            var values = new List<double> { 7, 1, 5, 3 };
            // The median of 7, 1, 5, 3 averages the middle pair, 3 and 5, to 4, and the caller's
            // list is not reordered. NaN, negative and zero samples give 0, and so does null.
            Assert.Equal(4d, SlowWatchdog.Median(values));
            Assert.Equal(new List<double> { 7, 1, 5, 3 }, values);
            Assert.Equal(0d, SlowWatchdog.Median(new List<double> { double.NaN, -4, 0 }));
            Assert.Equal(0d, SlowWatchdog.Median(null));
        }

        /// <summary>
        /// A positive dynamic floor wins, otherwise the static one is used. The result is then
        /// raised to the death floor, which becomes DeathFloorBps when 0 is passed. For example,
        /// dyn 100 with death 300 gives 300.
        /// </summary>
        [Theory]
        [InlineData(0L, 2000L, 0L, SlowWatchdog.DeathFloorBps)]
        [InlineData(50000L, 2000L, 0L, 50000L)]
        [InlineData(0L, 9000L, 0L, 9000L)]
        [InlineData(100L, 9000L, 300L, 300L)]
        public void EffectiveFloor_DynamicElseStatic_NeverUnderDeathFloor(long dyn, long abs, long death, long expected)
        {
            Assert.Equal(expected, SlowWatchdog.EffectiveFloor(dyn, abs, death));
        }

        /// <summary>
        /// The floor is median × ratio, so 100000 × 0.5 = 50000. A zero median or a negative ratio
        /// gives 0.
        /// </summary>
        [Theory]
        [InlineData(100000d, 0.5d, 50000L)]
        [InlineData(0d, 0.5d, 0L)]
        [InlineData(100000d, -1d, 0L)]
        public void DynamicFloorFromMedian_ZeroWhenUnknown(double median, double ratio, long expected)
        {
            Assert.Equal(expected, SlowWatchdog.DynamicFloorFromMedian(median, ratio));
        }

        /// <summary>
        /// Reconnecting wins when finishing at the current speed takes longer than the reconnect
        /// cost. 1 MiB at 100 KiB/s takes about 10 s, while 1 MiB at 2 MiB/s takes half a second.
        /// 20 MiB at 2 MiB/s takes 10 s, which is beyond EndgameReconnectCostMs. Zero speed with
        /// bytes left always reconnects, and nothing left never does.
        /// </summary>
        [Theory]
        [InlineData(100 * 1024d, 1024 * 1024L, 0L, true)]
        [InlineData(2 * 1024 * 1024d, 1024 * 1024L, 0L, false)]
        [InlineData(2 * 1024 * 1024d, 20 * 1024 * 1024L, SlowWatchdog.EndgameReconnectCostMs, true)]
        [InlineData(0d, 1L, 0L, true)]
        [InlineData(0d, 0L, 0L, false)]
        public void ShouldReconnect_WhenFinishingTakesLongerThanReconnecting(double bps, long remaining, long cost, bool expected)
        {
            Assert.Equal(expected, SlowWatchdog.ShouldReconnect(bps, remaining, cost));
        }
    }
}
