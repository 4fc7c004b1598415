/*
 * Tests SpeedTier: each tier's thread ceiling, name and hint, capping a thread count at the
 * ceiling, and filtering a preset list to what a tier allows.
 */
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    public class SpeedTierTests
    {
        /// <summary>
        /// Tiers below 0 act as 0 and tiers above 2 act as 2. The hint text always contains the
        /// ceiling number.
        /// </summary>
        [Theory]
        [InlineData(-5, 512, "标准")]
        [InlineData(0, 512, "标准")]
        [InlineData(1, 1024, "输出")]
        [InlineData(2, 3000, "超载")]
        [InlineData(9, 3000, "超载")]
        public void OutOfRangeTiers_ClampToNearest(int tier, int ceiling, string name)
        {
            Assert.Equal(ceiling, SpeedTier.Ceiling(tier));
            Assert.Equal(name, SpeedTier.Name(tier));
            Assert.Contains(ceiling.ToString(), SpeedTier.Hint(tier));
        }

        [Theory]
        [InlineData(2000, SpeedTier.Boost, 1024)]
        [InlineData(800, SpeedTier.Boost, 800)]
        [InlineData(0, SpeedTier.Standard, 0)]
        [InlineData(-3, SpeedTier.Standard, -3)]
        public void Clamp_CapsAtCeiling_LeavesNonPositiveAlone(int threads, int tier, int expected)
        {
            // Only positive counts are capped, so 2000 under Boost becomes 1024. 0 and negative
            // counts come back as given.
            Assert.Equal(expected, SpeedTier.Clamp(threads, tier));
        }

        [Fact]
        public void VisiblePresets_KeepsOrder_FallsBackToSmallest()
        {
            // Presets above the ceiling are removed and list order is kept. When none fit, only
            // the smallest remains, here 4000 against Overload's ceiling of 3000. A null list
            // gives an empty result.
            Assert.Equal(new[] { 256, 64, 512 }, SpeedTier.VisiblePresets(new[] { 256, 1024, 64, 512, 3000 }, SpeedTier.Standard));
            Assert.Equal(new[] { 4000 }, SpeedTier.VisiblePresets(new[] { 5000, 4000 }, SpeedTier.Overload));
            Assert.Empty(SpeedTier.VisiblePresets(null, SpeedTier.Standard));
        }
    }
}
