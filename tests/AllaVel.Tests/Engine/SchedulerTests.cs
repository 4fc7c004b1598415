/*
 * Drives DownloadScheduler.RunAllAsync with batches of 1 MiB files served by StandIn.Server. Every
 * JobUpdate is recorded into one shared list, and tests reason about each job's sequence of
 * states. Recorder callbacks can also act on the running batch, pausing or cancelling a job or
 * changing playback priority, while the test polls the recorded states. Each instance works in its
 * own temp folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.DownloadEngine;
using AllaVel.Stubs;
using Xunit;

namespace AllaVel.Tests.Engine
{
    /// <summary>
    /// Batches through DownloadScheduler as the app drives it, against the stand-in download host.
    /// In the downloads collection, so the runs (which share the process-wide rate limiter) never
    /// overlap with other download tests.
    /// </summary>
    [Collection("EngineDownloads")]
    public sealed class SchedulerTests : IDisposable
    {
        private const int Size = 1024 * 1024;
        /// <summary>
        /// A 4 MiB/s cap on a 1 MiB file keeps each job running long enough for several progress
        /// reports.
        /// </summary>
        private const long Rate = 4 * 1024 * 1024;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "allavel-sched-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Shared by every job's reports, so every read and write of it locks on the list itself.
        /// </summary>
        private readonly List<JobUpdate> _updates = new List<JobUpdate>();

        public SchedulerTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>Records each update on the reporting thread, in order.</summary>
        private sealed class Recorder : IProgress<JobUpdate>
        {
            private readonly SchedulerTests _t;
            private readonly Action<JobUpdate> _also;
            public Recorder(SchedulerTests t, Action<JobUpdate> also = null) { _t = t; _also = also; }
            public void Report(JobUpdate u)
            {
                // Updates from concurrent jobs can arrive on different threads, so the add is
                // locked.
                lock (_t._updates) _t._updates.Add(u);
                _also?.Invoke(u);
            }
        }

        private (DownloadJob job, byte[] data) NewJob(int seed)
        {
            byte[] data = StandIn.Generate(Size, seed);
            string name = "s" + seed + ".bin";
            string url = StandIn.Server.Publish(name, data);
            var job = new DownloadJob
            {
                Name = name, Url = url, Dest = Path.Combine(_dir, name), Threads = 2, MaxTotalSpeedBytes = Rate,
                Pending = new PendingInfo { Size = Size }
            };
            return (job, data);
        }

        private List<JobState> StatesOf(DownloadJob job)
        {
            // The list is copied under the lock so callers get a stable snapshot while jobs keep
            // reporting.
            lock (_updates) return _updates.Where(u => u.Job == job).Select(u => u.State).ToList();
        }

        [Fact]
        public async Task RunAll_Batch_RunsAtMostTheConfiguredNumberAndCompletesEveryJob()
        {
            var jobs = Enumerable.Range(31, 4).Select(NewJob).ToList();
            var running = new HashSet<DownloadJob>();
            int maxRunning = 0;
            var progress = new Recorder(this, u =>
            {
                lock (running)
                {
                    // Any state other than Running, whether complete, paused or failed, frees a
                    // slot in the count.
                    if (u.State == JobState.Running) running.Add(u.Job); else running.Remove(u.Job);
                    maxRunning = Math.Max(maxRunning, running.Count);
                }
            });
            // The first argument caps concurrent jobs, as the maximum of two observed below shows.
            using var sched = new DownloadScheduler(2, 4096);

            await sched.RunAllAsync(jobs.Select(j => j.job).ToList(), progress, CancellationToken.None);

            // Exactly two proves both slots were used and never exceeded across four jobs.
            Assert.Equal(2, maxRunning);
            foreach (var (job, data) in jobs)
            {
                Assert.Equal(JobState.Complete, StatesOf(job).Last());
                Assert.Equal(data, File.ReadAllBytes(job.Dest));
            }
        }

        [Fact]
        public async Task RunAll_PauseAndCancelOneJobEach_ReportedAndPausedJobResumesOnRerun()
        {
            var (paused, pausedData) = NewJob(41);
            var (cancelled, _) = NewJob(42);
            var (other, otherData) = NewJob(43);
            int pausedOnce = 0;
            var progress = new Recorder(this, u =>
            {
                // Acts only on mid-download reports, so a job is never paused or cancelled before
                // its first byte or after its last.
                if (u.Progress == null || u.Progress.Done <= 0 || u.Progress.Done >= Size) return;
                // The exchange limits the pause to the first eligible report, so the rerun below
                // is not paused again.
                if (u.Job == paused && u.State == JobState.Running && Interlocked.Exchange(ref pausedOnce, 1) == 0) paused.PauseJob();
                if (u.Job == cancelled && u.State == JobState.Running) cancelled.CancelJob();
            });
            using var sched = new DownloadScheduler(3, 4096);

            // The batch is not awaited here, because it stays open while the paused job is held.
            Task batch = sched.RunAllAsync(new List<DownloadJob> { paused, cancelled, other }, progress, CancellationToken.None);
            var until = DateTime.UtcNow.AddSeconds(20);
            // Polls for up to 20 seconds until the other two jobs reach their final states.
            while (!(StatesOf(other).Contains(JobState.Complete) && StatesOf(cancelled).Contains(JobState.Cancelled))
                   && DateTime.UtcNow < until)
                await Task.Delay(50);

            Assert.Equal(JobState.Cancelled, StatesOf(cancelled).Last());
            Assert.Equal(JobState.Complete, StatesOf(other).Last());
            Assert.Contains(JobState.Paused, StatesOf(paused));
            Assert.DoesNotContain(JobState.Complete, StatesOf(paused));
            // The batch is still pending while one of its jobs sits paused.
            Assert.False(batch.IsCompleted);

            // The app resumes a paused task by running it again.
            await sched.RunAllAsync(new List<DownloadJob> { paused }, progress, CancellationToken.None);
            await batch;

            Assert.Equal(JobState.Complete, StatesOf(paused).Last());
            Assert.Equal(pausedData, File.ReadAllBytes(paused.Dest));
            Assert.Equal(otherData, File.ReadAllBytes(other.Dest));
        }

        [Fact]
        public async Task SetPlaybackPriority_ReachesTheRunningDownloadOnly()
        {
            var (job, data) = NewJob(51);
            using var sched = new DownloadScheduler(1, 4096);
            bool? whileRunning = null;
            var progress = new Recorder(this, u =>
            {
                if (whileRunning == null && u.State == JobState.Running && u.Progress != null && u.Progress.Done > 0)
                    whileRunning = sched.SetPlaybackPriority(job.Dest.ToUpperInvariant(), Size / 2, 64 * 1024);
            });

            await sched.RunAllAsync(new List<DownloadJob> { job }, progress, CancellationToken.None);

            Assert.True(whileRunning);
            // Once the job has finished, no running download matches, so the call reports false.
            Assert.False(sched.SetPlaybackPriority(job.Dest, 0, 64 * 1024));
            Assert.Equal(data, File.ReadAllBytes(job.Dest));
        }
    }
}
