/*
 * Runs complete downloads through FusionDownloader.DownloadAsync against files published on
 * StandIn.Server. It checks the finished file against the source bytes and reads the host's
 * request and byte counters. The tests also steer a run from outside: progress callbacks run on
 * the reporting thread and can pause, throttle the shared GlobalRateLimiter, or swap the hosted
 * data mid-run. Resume state comes in through FileResumeStore, and a LinkRefresher supplies new
 * links when one expires. Each instance works in its own temp folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.DownloadEngine;
using AllaVel.DownloadEngine.Framework;
using AllaVel.DownloadEngine.Resume;
using AllaVel.DownloadEngine.Transport;
using AllaVel.Stubs;
using Xunit;

namespace AllaVel.Tests.Engine
{
    /// <summary>
    /// Downloads through FusionDownloader against the stand-in download host. One collection with
    /// the scheduler's downloads, so runs (which share the process-wide rate limiter) never overlap.
    /// </summary>
    [Collection("EngineDownloads")]
    public sealed class FusionDownloaderTests : IDisposable
    {
        /// <summary>
        /// 3 MiB is enough for several ranged requests per connection, yet small enough to finish
        /// quickly under the rate caps used below.
        /// </summary>
        private const int Size = 3 * 1024 * 1024;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "allavel-engine-" + Guid.NewGuid().ToString("N"));

        public FusionDownloaderTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Cleanup errors are swallowed so a file still held open cannot fail an otherwise
            // passing test.
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>Reports on the calling thread, so a test sees each report as it happens.</summary>
        private sealed class SyncProgress : IProgress<DownloadProgress>
        {
            private readonly Action<DownloadProgress> _onReport;
            public SyncProgress(Action<DownloadProgress> onReport) { _onReport = onReport; }
            public void Report(DownloadProgress value) { _onReport(value); }
        }

        private static StandInServer Host => StandIn.Server;

        /// <summary>
        /// Uri.Segments[0] is the root "/", so index 2 is the second path segment with its trailing
        /// slash trimmed, and that is the key into Host.Files.
        /// </summary>
        private static StandInServer.HostedFile FileOf(string url)
        {
            string id = new Uri(url).Segments[2].TrimEnd('/');
            return Host.Files[id];
        }

        private (string url, byte[] data, string dest) Publish(int seed, TimeSpan? ttl = null)
        {
            byte[] data = StandIn.Generate(Size, seed);
            string name = "f" + seed + ".bin";
            // The seed makes each test's data distinct, and the destination sits in this test's
            // own folder under the same name.
            return (Host.Publish(name, data, ttl), data, Path.Combine(_dir, name));
        }

        private static Task<DownloadResult> Run(DownloadJob job, int threads, IProgress<DownloadProgress> progress = null,
            PauseToken pause = null)
        {
            // A fresh PauseTokenSource is never paused, so runs without a pause argument go
            // straight through.
            return FusionDownloader.DownloadAsync(job, threads, progress, CancellationToken.None, pause ?? new PauseTokenSource().Token);
        }

        [Fact]
        public async Task Download_WithSeveralConnections_FileEqualsSourceAndPassesItsMd5()
        {
            var (url, data, dest) = Publish(11);
            // Convert.ToHexString gives upper-case hex, so the job's MD5 comparison must accept
            // that case.
            string md5 = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(data));
            var log = new System.Collections.Concurrent.ConcurrentQueue<string>();

            DownloadResult result = await FusionDownloader.DownloadAsync(
                new DownloadJob { Url = url, Dest = dest, StrictVerify = true, Md5 = md5 }, 4, null,
                CancellationToken.None, new PauseTokenSource().Token, log: log.Enqueue);

            Assert.True(result.Ok, result.Message);
            Assert.Equal(data, File.ReadAllBytes(dest));
            // More GETs than the four connections shows the file was split into more ranges than
            // threads.
            Assert.True(FileOf(url).Requests > 4, "ranged GETs: " + FileOf(url).Requests);
            Assert.Contains(log, line => line.Contains("MD5 校验通过"));
            // The resume state file is removed once the download succeeds.
            Assert.False(File.Exists(FileResumeStore.StatePathOf(dest)));
        }

        [Fact]
        public async Task Download_PausedThenResumed_StopsWhilePausedAndFinishes()
        {
            var (url, data, dest) = Publish(12);
            var pause = new PauseTokenSource();
            long done = 0;
            int pausedOnce = 0;
            var progress = new SyncProgress(p =>
            {
                Interlocked.Exchange(ref done, p.Done);
                // The exchange makes the pause fire only once, on the first report past a quarter
                // of the file.
                if (p.Done > Size / 4 && Interlocked.Exchange(ref pausedOnce, 1) == 0) pause.Pause();
            });

            // The 2 MiB/s cap stretches the 3 MiB file past a second, leaving time to pause before
            // it finishes.
            Task<DownloadResult> run = Run(new DownloadJob { Url = url, Dest = dest, MaxTotalSpeedBytes = 2 * 1024 * 1024 }, 2, progress, pause: pause.Token);
            while (!pause.IsPaused && !run.IsCompleted) await Task.Delay(20);
            // The 400 ms wait lets in-flight writes settle. After that, the byte count must stay
            // fixed for another 600 ms while paused.
            await Task.Delay(400);
            long atPause = Interlocked.Read(ref done);
            await Task.Delay(600);
            Assert.Equal(atPause, Interlocked.Read(ref done));
            Assert.False(run.IsCompleted);

            pause.Resume();
            DownloadResult result = await run;

            Assert.True(result.Ok, result.Message);
            Assert.Equal(data, File.ReadAllBytes(dest));
        }

        [Fact]
        public async Task Download_SlowdownHealFindsNoNewLink_ResumesTheRoundOnTheSameLink()
        {
            byte[] data = StandIn.Generate(8 * 1024 * 1024, 18);
            string url = Host.Publish("heal.bin", data), dest = Path.Combine(_dir, "heal.bin");
            int slowed = 0;
            // Over the 1 MiB/s floor at first, then a crawl until the heal, finding no link, cancels the round.
            var progress = new SyncProgress(p =>
            {
                // SetRate acts on the process-wide limiter, so it drops below the 1 MiB/s floor
                // named above for the rest of this run. This is also why download tests must never
                // overlap.
                if (p.Done > 3 * 1024 * 1024 && Interlocked.Exchange(ref slowed, 1) == 0) GlobalRateLimiter.Instance.SetRate(200 * 1024);
            });

            // A 1.5 MiB/s cap keeps the first 3 MiB above the floor, before the throttle cuts in.
            DownloadResult result = await Run(new DownloadJob { Url = url, Dest = dest, MaxTotalSpeedBytes = 3 * 512 * 1024 }, 2, progress);

            Assert.True(result.Ok, result.Message);
            Assert.Equal(data, File.ReadAllBytes(dest));
        }

        [Fact]
        public async Task RangeDownload_EndPastTheFile_StopsAtItsLastByte()
        {
            byte[] data = StandIn.Generate(100000, 19);
            string url = Host.Publish("range.bin", data), dest = Path.Combine(_dir, "range.bin");
            // RangeHigh equals data.Length, one past the last byte index of 99999, so the range
            // must be clipped to the file's end.
            var service = new DownloadService(new DownloadConfiguration { RangeDownload = true, RangeLow = 0, RangeHigh = data.Length });
            Exception error = null;
            service.DownloadFileCompleted += (s, e) => error = e.Error;

            using (var package = new DownloadPackage { FileName = dest })
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            using (await service.DownloadFileTaskAsync(package, url, timeout.Token)) { }

            Assert.Null(error);
            Assert.Equal(data, File.ReadAllBytes(dest));
        }

        [Fact]
        public async Task Download_ResumeStateOfAnotherSource_IsDiscardedAndTheFileFetchedWhole()
        {
            var (url, data, dest) = Publish(16);
            // The data file already holds Size zero bytes. If the stale half-complete record were
            // trusted, the first half would stay zero and the comparison would fail.
            File.WriteAllBytes(dest, new byte[Size]);
            var stale = new ResumeState
            {
                TotalBytes = Size,
                Validator = "\"another-file\"",
                SourceKey = "3145728|fid-a|x",
                Chunks = new[]
                {
                    new ResumeChunk { Start = 0, End = Size / 2 - 1, Position = Size / 2 },
                    new ResumeChunk { Start = Size / 2, End = Size - 1, Position = 0 }
                }
            };
            await FileResumeStore.Instance.SaveAsync(dest, stale, CancellationToken.None);

            DownloadResult result = await Run(new DownloadJob { Url = url, Dest = dest, SourceKey = "3145728|fid-b|x" }, 2);

            Assert.True(result.Ok, result.Message);
            Assert.Equal(data, File.ReadAllBytes(dest));
        }

        [Fact]
        public async Task Download_Md5MismatchAndContentDiffersFromServer_ReportsFailure()
        {
            var (url, data, dest) = Publish(14);
            var hosted = FileOf(url);
            // The server's file changes once every byte is in, so the sample check after the
            // mismatch finds the local copy differing from the server.
            var progress = new SyncProgress(p =>
            {
                // Once every byte is counted, the host serves different content. The all-zero MD5
                // then fails, and the follow-up comparison finds the local file no longer matches
                // the server.
                if (p.Total > 0 && p.Done >= p.Total) hosted.Data = StandIn.Generate(Size, 99);
            });

            DownloadResult result = await Run(new DownloadJob
            {
                Url = url, Dest = dest, StrictVerify = true, Md5 = "00000000000000000000000000000000"
            }, 2, progress);

            Assert.False(result.Ok);
            Assert.Contains("不一致", result.Message);
            // A failed verify also leaves no resume state behind.
            Assert.False(File.Exists(FileResumeStore.StatePathOf(dest)));
        }

        [Fact]
        public async Task Download_LinkExpiresMidway_RefreshesAndResumesTheRest()
        {
            // The link published for this file stays valid for only one second.
            var (url, data, dest) = Publish(17, TimeSpan.FromSeconds(1));
            string id = FileOf(url).Id;
            int refreshed = 0;

            // About 3 s at this rate, so the 1 s link runs out while chunks are still being fetched.
            DownloadResult result = await Run(new DownloadJob
            {
                Url = url,
                Dest = dest,
                MaxTotalSpeedBytes = 1024 * 1024,
                LinkRefresher = ct => { Interlocked.Increment(ref refreshed); return Task.FromResult(Host.LinkFor(id, TimeSpan.FromHours(1))); }
            }, 2);

            Assert.True(result.Ok, result.Message);
            Assert.True(refreshed >= 1);
            Assert.Equal(data, File.ReadAllBytes(dest));
            // Fewer than two full copies served shows the refresh resumed the remaining ranges
            // rather than starting over.
            Assert.True(FileOf(url).BytesServed < Size * 2, "served " + FileOf(url).BytesServed);
        }
    }
}
