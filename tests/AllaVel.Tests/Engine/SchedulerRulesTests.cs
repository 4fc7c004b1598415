/*
 * Checks DownloadSizing's two size rules, and PartsPaths' sweep of leftover resume and parts files
 * under a root folder. The sweep keeps a download's files while its main file exists and deletes
 * them once it is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AllaVel.DownloadEngine;
using Xunit;

namespace AllaVel.Tests.Engine
{
    /// <summary>Rules the scheduler's types decide: sizing, leftovers on disk.</summary>
    public sealed class SchedulerRulesTests
    {
        /// <summary>
        /// Worked: 8 MiB / 16 = 512 KiB, inside the bounds. 100 MiB / 16 = 6.25 MiB, held to the 4
        /// MiB slice. 256 KiB / 16 = 16 KiB, raised to the 64 KiB minimum.
        /// </summary>
        [Theory]
        [InlineData(8L << 20, 16, 4L << 20, 64L << 10, 512L << 10)]   // spread over all connections
        [InlineData(100L << 20, 16, 4L << 20, 64L << 10, 4L << 20)]   // never above the slice
        [InlineData(256L << 10, 16, 4L << 20, 64L << 10, 64L << 10)]  // never below the minimum
        public void TailShrink_SpreadsTheRestWithinSliceAndMinimum(long total, int target, long slice, long min, long expected)
        {
            Assert.Equal(expected, DownloadSizing.TailShrink(total, target, slice, min));
        }

        /// <summary>
        /// The extra room grows with size: 64 MiB on 1 GiB and 1 GiB on 100 GiB. Merging parts
        /// doubles the bytes before the room is added, so 1 GiB becomes 2 GiB plus 64 MiB. Zero
        /// bytes needs no room at all.
        /// </summary>
        [Theory]
        [InlineData(0L, false, 0L)]
        [InlineData(1L << 30, false, (1L << 30) + (64L << 20))]
        [InlineData(100L << 30, false, (100L << 30) + (1L << 30))]
        [InlineData(1L << 30, true, (2L << 30) + (64L << 20))]
        public void RequiredDiskBytes_AddsRoomToTheBytesToWrite(long bytes, bool mergeParts, long expected)
        {
            Assert.Equal(expected, DownloadSizing.RequiredDiskBytes(bytes, mergeParts));
        }

        [Fact]
        public void SweepPendingDeletes_RemovesLeftoversOfGoneDownloadsOnly()
        {
            string root = Path.Combine(Path.GetTempPath(), "allavel-parts-" + Guid.NewGuid().ToString("N"));
            // The gone download sits in a subfolder, so the sweep must search below the root, not
            // just in it.
            string sub = Directory.CreateDirectory(Path.Combine(root, "dir")).FullName;
            try
            {
                string gone = Path.Combine(sub, "gone.mp4"), live = Path.Combine(root, "live.mp4");
                File.WriteAllText(gone + PartsPaths.ResumeSuffix, "x");
                File.WriteAllText(gone + PartsPaths.PartsSuffix, "x");
                File.WriteAllText(live, "x");
                File.WriteAllText(live + PartsPaths.ResumeSuffix, "x");
                File.WriteAllText(live + PartsPaths.PartsSuffix, "x");

                int removed = PartsPaths.SweepPendingDeletes(new List<string> { root });

                // Exactly the two files of the missing download are removed.
                Assert.Equal(2, removed);
                Assert.False(File.Exists(gone + PartsPaths.ResumeSuffix) || File.Exists(gone + PartsPaths.PartsSuffix));
                Assert.True(File.Exists(live + PartsPaths.ResumeSuffix));
                Assert.True(File.Exists(live + PartsPaths.PartsSuffix));
                // The parts path is still listed after it is deleted, and with an empty folder
                // list, so the listing comes from the path itself.
                Assert.Contains(gone + PartsPaths.PartsSuffix, PartsPaths.EnumeratePartialPaths(gone, new List<string>()));
            }
            finally { try { Directory.Delete(root, true); } catch { } }
        }
    }
}
