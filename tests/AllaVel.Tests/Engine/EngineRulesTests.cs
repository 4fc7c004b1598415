/*
 * Pins the pure decisions the download engine rests on. AdaptiveChunkPlanner and ChunkSplitter
 * turn a size into ranges. ResumeGuard and ResumeState decide whether saved progress can be
 * reused. VerifyDecision settles the hash check, and FusionDownloader.NeedsLinkRefresh judges link
 * expiry. Two tests drive SequentialFileStorage with out-of-order and concurrent writes and then
 * compare the file with the source bytes. The last test opens real ranged responses through
 * HttpChunkTransport and feeds them to IfRangeValidator, so it needs the host behind
 * StandIn.Server.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using AllaVel.DownloadEngine;
using AllaVel.DownloadEngine.Framework;
using AllaVel.DownloadEngine.Planning;
using AllaVel.DownloadEngine.Resume;
using AllaVel.DownloadEngine.Storage;
using AllaVel.DownloadEngine.Transport;
using AllaVel.DownloadEngine.Validation;
using Xunit;

namespace AllaVel.Tests.Engine
{
    /// <summary>The rules the downloads rest on: planning, splitting, resume guard, verify decision.</summary>
    public class EngineRulesTests
    {
        /// <summary>
        /// Sizes run from one byte through an odd size just over 100 MiB to zero. This checks that
        /// the planner covers the file exactly however the thread count and size relate.
        /// </summary>
        [Theory]
        [InlineData(1L, 4)]
        [InlineData(3L * 1024 * 1024, 2)]
        [InlineData(100L * 1024 * 1024 + 7, 16)]
        [InlineData(0L, 8)]
        public void AdaptivePlan_TilesTheWholeFileWithoutGapOrOverlap(long total, int threads)
        {
            var config = new DownloadConfiguration { ChunkCount = threads };

            // The planner reads the thread count only through DownloadConfiguration.ChunkCount.
            Chunk[] chunks = AdaptiveChunkPlanner.Instance.Plan(total, config);

            // An empty file still gets the one chunk [0, 0].
            Assert.Empty(ChunkPlanInvariants.Validate(Math.Max(total, 1), 0, chunks));
        }

        /// <summary>
        /// Worked counts: 5 MiB at the 512 KiB floor gives 10 pieces. For 300 MiB, 64 pieces of 1
        /// MiB cover the first 64 MiB, and the remaining 236 MiB at 8 MiB each round up to 30,
        /// giving 94. For 40 MiB with two threads, the four head pieces leave 150 pieces at the 256
        /// KiB cap.
        /// </summary>
        [Theory]
        [InlineData(5L * 1024 * 1024, 8, false, 0L, 10)]          // 512 KiB floor
        [InlineData(300L * 1024 * 1024, 4, false, 0L, 94)]        // 64 fine 1 MiB head pieces, then 8 MiB ceiling
        [InlineData(40L * 1024 * 1024, 2, true, 256L * 1024, 154)] // 2 head pieces per thread, then sequential cap
        [InlineData(0L, 4, false, 0L, 0)]
        public void Split_SegmentCountFollowsSizeBounds(long total, int threads, bool sequential, long seqCap, int expected)
        {
            var ranges = ChunkSplitter.Split(total, threads, sequential, seqCap);

            Assert.Equal(expected, ranges.Count);
            // The last range must end at the file's final byte index, so no tail is dropped. This
            // is only checked when ranges exist, because zero size yields none.
            if (expected > 0) Assert.Equal(total - 1, ranges[ranges.Count - 1].End);
        }

        /// <summary>
        /// The keys are pipe-separated, and only the first field differs in the tolerated case. A
        /// change in a later field counts as another source, so a new validator is not accepted
        /// there.
        /// </summary>
        [Theory]
        [InlineData("", "\"b\"", "", "", true)]                      // nothing stored to compare
        [InlineData("\"a\"", "\"a\"", "k1", "k2", true)]              // same validator
        [InlineData("\"a\"", "\"b\"", "9|x|y", "?|x|y", true)]        // new CDN node, same source
        [InlineData("\"a\"", "\"b\"", "9|x|y", "9|x|z", false)]       // other source
        [InlineData("\"a\"", "", "", "", false)]                     // validator lost, no key
        public void ValidatorUsable_ToleratesANewNodeOnlyForTheSameSource(string oldV, string nowV, string oldKey, string nowKey, bool usable)
        {
            Assert.Equal(usable, ResumeGuard.ValidatorUsable(oldV, nowV, oldKey, nowKey));
        }

        [Theory]
        [InlineData(-1L, false)]   // data file gone
        [InlineData(1000L, false)] // shorter than the recorded progress
        [InlineData(1500L, true)]
        public void DataFileMatchesResume_NeedsTheRecordedBytesOnDisk(long fileLength, bool matches)
        {
            // A fresh GUID name keeps parallel runs from touching the same temp file.
            string path = Path.Combine(Path.GetTempPath(), "allavel-guard-" + Guid.NewGuid().ToString("N"));
            try
            {
                // A negative length means the file is never created, standing for a data file that
                // is missing.
                if (fileLength >= 0) File.WriteAllBytes(path, new byte[fileLength]);
                // Position counts the bytes received inside a chunk, measured from its Start. The
                // first chunk is therefore complete (1000 of 1000), and the second has 200 bytes.
                var state = new ResumeState
                {
                    TotalBytes = 2000,
                    Chunks = new[]
                    {
                        new ResumeChunk { Start = 0, End = 999, Position = 1000 },
                        new ResumeChunk { Start = 1000, End = 1999, Position = 200 }
                    }
                };

                Assert.Equal(matches, ResumeGuard.DataFileMatchesResume(state, path, out long needed, out _));
                // The bytes needed are the end of the furthest received data: second chunk Start
                // 1000 plus Position 200 gives 1200. A 1000-byte file falls short, and a 1500-byte
                // file covers it. The value is reported even when the file does not exist.
                Assert.Equal(1200, needed);
            }
            finally
            {
                // File.Delete does not throw for a missing file, so cleanup also works in the case
                // where no file was written.
                File.Delete(path);
            }
        }

        [Fact]
        public void ResumeState_WithAHole_IsNotUsableUntilTheHoleBecomesAPendingChunk()
        {
            var state = new ResumeState
            {
                TotalBytes = 300,
                Chunks = new[]
                {
                    new ResumeChunk { Start = 0, End = 99, Position = 100 },
                    new ResumeChunk { Start = 200, End = 299, Position = 50 }
                }
            };
            // Bytes 100 to 199 belong to no chunk, so the state cannot describe the whole file.
            Assert.False(state.IsUsable());

            // One gap gives exactly one new chunk [100, 199] with nothing received.
            Assert.Equal(1, state.FillGapsWithPendingChunks());

            Assert.True(state.IsUsable());
            // ReceivedBytes sums each chunk's Position: 100 + 0 + 50 = 150.
            Assert.Equal(150, state.ReceivedBytes);
        }

        [Theory]
        [InlineData("0-99@100 150-199@20 200-299@30", "0-149@100 150-299@20")] // the next chunk's bytes lie past a partial prefix
        [InlineData("0-99@50 150-299@0", "0-149@50 150-299@0")]                 // a partial chunk grown over a gap
        public void NormalizeGaps_KeepsEachChunksReceivedPrefix(string before, string after)
        {
            // Each token reads Start-End@Position, which is also the format ChunkResource.ToString
            // must produce for the comparison below.
            var state = new ResumeState
            {
                TotalBytes = 300,
                Chunks = before.Split(' ').Select(c => c.Split('-', '@').Select(long.Parse).ToArray())
                    .Select(n => new ResumeChunk { Start = n[0], End = n[1], Position = n[2] }).ToArray()
            };

            state.NormalizeGaps();

            // In the first case the 0-99 chunk grows over the gap to 149 and keeps its 100 bytes.
            // The 150-199 chunk has only 20 bytes, so bytes 170 to 199 are missing. The third
            // chunk's 30 bytes cannot be counted as a continuous prefix, so the partial chunk
            // absorbs that range and its 30 bytes are dropped.
            Assert.Equal(after, string.Join(" ", state.Chunks.Select(c => c.ToString())));
        }

        [Fact]
        public async System.Threading.Tasks.Task SequentialStorage_BypassWritesDuringDrains_LeaveTheDrainedBytesInPlace()
        {
            string path = Path.Combine(Path.GetTempPath(), "allavel-seq-" + Guid.NewGuid().ToString("N"));
            // 32 MiB split into 64 KiB blocks makes 512 blocks, in eight 4 MiB groups of 64
            // blocks.
            byte[] data = StandIn.Generate(32 << 20);
            const int block = 64 * 1024;
            // tail is the offset of the very last block, the one the bypass writer keeps
            // rewriting.
            int tail = data.Length - block, spins = 0;
            byte[] end = data[tail..];
            try
            {
                using (var storage = new SequentialFileStorage(path, data.Length, data.Length))
                using (var stop = new CancellationTokenSource())
                {
                    // A moov-style bypass write at the end keeps running while the window drains.
                    var bypass = System.Threading.Tasks.Task.Run(() =>
                    {
                        // Each pass writes identical bytes at the same offset, so any number of
                        // repeats must leave the same file content.
                        while (!stop.IsCancellationRequested) { storage.WriteBypass(tail, end, block); Interlocked.Increment(ref spins); }
                    });
                    // Ordered writes start only after at least one bypass write has landed, so the
                    // two really overlap.
                    SpinWait.SpinUntil(() => Volatile.Read(ref spins) > 0);
                    // Each 4 MiB group arrives last block first, so its first block releases one full drain batch.
                    for (int p = 0; p < data.Length; p += block)
                    {
                        // 63 × 64 KiB sets the six block-index bits inside a 4 MiB group, and XOR
                        // reverses the order within each group. Example: p = 0 gives q = 63 blocks
                        // in, p = 64 KiB gives 62 blocks in, and p = 63 blocks gives q = 0. The
                        // group's first block therefore arrives last.
                        int q = p ^ (63 * block);
                        await storage.WriteAsync(q, data[q..(q + block)], block);
                    }
                    stop.Cancel();
                    await bypass;
                    // FlushAsync(true) must report success before the file is read back.
                    Assert.True(await storage.FlushAsync(true));
                }
                // A byte-for-byte match proves the drains never overwrote the bypass bytes and
                // never skipped a block.
                Assert.True(data.AsSpan().SequenceEqual(File.ReadAllBytes(path)));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task SequentialStorage_BlockOverlappingTheFlushPoint_IsDrainedPastIt()
        {
            string path = Path.Combine(Path.GetTempPath(), "allavel-seq-" + Guid.NewGuid().ToString("N"));
            byte[] data = StandIn.Generate(300);
            try
            {
                using (var storage = new SequentialFileStorage(path, data.Length))
                {
                    // Bytes 150 to 299 arrive first, ahead of the flush point at 0, so they wait.
                    await storage.WriteAsync(150, data[150..], 150);
                    // This block covers 0 to 199 and overlaps the waiting block at 150 to 199.
                    // Draining must carry on past 199 to 299 rather than stop at the end of this
                    // write.
                    await storage.WriteAsync(0, data[..200], 200);
                    Assert.True(await storage.FlushAsync(true));
                }
                Assert.Equal(data, File.ReadAllBytes(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SharedStorage_BypassWriteThatCannotLand_Throws()
        {
            // A memory storage holds nothing past 2 GiB, as a full disk holds nothing more.
            using (var storage = new SharedFileStorage())
            {
                // 3L << 30 is a 3 GiB offset, beyond what this storage can hold, so the write must
                // fail loudly instead of being lost.
                Assert.Throws<IOException>(() => storage.WriteBypass(3L << 30, new byte[16], 16));
            }
        }

        /// <summary>
        /// The expected length is fixed at 100 below, so an actual length of 90 means a short file.
        /// </summary>
        public static TheoryData<long, string[], bool, bool, bool> VerifyCases => new TheoryData<long, string[], bool, bool, bool>
        {
            // actual length, probes as "algo:expected:actual" (actual "-" = not computed), Ok, Skipped, HashMismatch
            { 90, new[] { "MD5:aa:aa" }, false, false, false },                     // short file fails before hashing
            { 100, new[] { "SHA-256:aa:AA", "MD5:bb:cc" }, true, false, false },    // first computed probe decides
            { 100, new[] { "SHA-256:aa:bb", "MD5:cc:cc" }, true, false, true },     // strong mismatch is not rescued
            { 100, new[] { "SHA-256:aa:-", "MD5:cc:cc" }, true, false, false },     // uncomputable probe passed over
            { 100, new[] { "MD5:aa:-" }, true, true, false },                       // nothing computed: skip
        };

        [Theory]
        [MemberData(nameof(VerifyCases))]
        public void VerifyDecision_LengthFirstThenFirstComputedHash(long actual, string[] probes, bool ok, bool skipped, bool mismatch)
        {
            var facts = new VerifyFacts { ActualLength = actual, ExpectedLength = 100 };
            foreach (string p in probes)
            {
                string[] f = p.Split(':');
                // A "-" in the actual field becomes null, which marks a hash that could not be
                // computed.
                facts.Probes.Add(new HashProbe { Algorithm = f[0], Expected = f[1], Actual = f[2] == "-" ? null : f[2] });
            }

            // In the second case, "aa" and "AA" count as equal, which shows the hex comparison
            // ignores case.
            VerifyOutcome outcome = VerifyDecision.Decide(facts);

            Assert.Equal(ok, outcome.Ok);
            Assert.Equal(skipped, outcome.Skipped);
            Assert.Equal(mismatch, outcome.HashMismatch);
        }

        /// <summary>
        /// Worked: with a 3600 s life, age 3560 leaves 40 s, under 60. Age 2800 leaves 800 s, under
        /// 900 (a quarter), and age 1000 leaves 2600, so no refresh. With no expiry and a 300 s
        /// TTL, the threshold is 225 s: age 200 is below it and age 240 above it.
        /// </summary>
        [Theory]
        [InlineData(3560, 0, 3600, true)]   // within 60 s of the expiry
        [InlineData(2800, 0, 3600, true)]   // under a quarter of the lifetime left
        [InlineData(1000, 0, 3600, false)]
        [InlineData(200, 300, 0, false)]    // no expiry: under 75 % of the TTL
        [InlineData(240, 300, 0, true)]
        [InlineData(0, 300, 60, false)]     // an issue time not in the past never refreshes
        public void NeedsLinkRefresh_BeforeTheLinkRunsOut(int ageSeconds, int ttl, int lifeSeconds, bool expected)
        {
            DateTime issued = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // A non-positive life means no expiry timestamp, leaving the TTL as the only measure.
            // Otherwise the expiry is issue time plus life, in Unix seconds.
            long? expires = lifeSeconds > 0 ? new DateTimeOffset(issued).ToUnixTimeSeconds() + lifeSeconds : (long?)null;

            Assert.Equal(expected, FusionDownloader.NeedsLinkRefresh(issued, issued.AddSeconds(ageSeconds), ttl, expires));
        }

        [Theory]
        [InlineData(-1L, -1L, ChunkGuardResult.ResourceChanged)] // whole file instead of the range
        [InlineData(150L, 199L, ChunkGuardResult.StartMismatch)]
        [InlineData(100L, 199L, ChunkGuardResult.Ok)]
        public async System.Threading.Tasks.Task GuardChunk_RejectsBodiesThatWouldLandAtTheWrongOffset(long servedStart, long servedEnd, ChunkGuardResult expected)
        {
            string url = StandIn.Server.Publish("guard.bin", new byte[1000]);
            var asked = new ChunkRequest { Url = url, Start = 100, End = 199 };
            // Math.Max turns the -1 start into 0 for the request actually sent, while the guard
            // still compares against the asked range 100 to 199.
            var sent = new ChunkRequest { Url = url, Start = Math.Max(0, servedStart), End = servedEnd };

            using (ChunkResponse response = await HttpChunkTransport.Instance.OpenAsync(sent, default))
            {
                // Only a response starting exactly at the asked offset passes. A shifted start or
                // an unranged body would write bytes into the wrong place.
                Assert.Equal(expected, IfRangeValidator.Instance.GuardChunk(asked, response));
            }
        }
    }
}
