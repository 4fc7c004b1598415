/*
 * Checks how UpdateAsset picks the Windows update package from release asset names.
 * IsWindowsPackage judges a single name, and PickPackageName applies that test across a list and
 * returns the first name that passes.
 */
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    public class UpdateAssetTests
    {
        /// <summary>
        /// The cases show the match ignores case and accepts both the win-x64 and WIN64 spellings.
        /// The name must also carry the product prefix, and an empty or null name is simply false.
        /// </summary>
        [Theory]
        [InlineData("AllaVel-v1.4.0-win-x64.zip", true)]
        [InlineData("allavel-v1.3.9-WIN64.ZIP", true)]
        [InlineData("AllaVel-v1.4.0-linux-x64.zip", false)]
        [InlineData("Setup-v1.4.0-win-x64.zip", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void IsWindowsPackage_BothNamings(string name, bool expected)
        {
            Assert.Equal(expected, UpdateAsset.IsWindowsPackage(name));
        }

        [Fact]
        public void PickPackageName_FirstPackageOrNull()
        {
            // List order decides the result: the win64 name comes before the win-x64 one, so it is
            // returned although both match.
            Assert.Equal("AllaVel-v2-win64.zip",
                UpdateAsset.PickPackageName(new[] { "notes.txt", "AllaVel-v2-win64.zip", "AllaVel-v2-win-x64.zip" }));
            // A list with no package name, or no list at all, yields null rather than throwing.
            Assert.Null(UpdateAsset.PickPackageName(new[] { "notes.txt" }));
            Assert.Null(UpdateAsset.PickPackageName(null));
        }
    }
}
