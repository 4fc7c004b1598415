using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.DownloadEngine.Framework;
using AllaVel.DownloadEngine.Storage;

namespace AllaVel.DownloadEngine
{
    /// <summary>
    /// 批量下载调度：同时最多跑 concurrentTasks 个任务，其余排队；每个任务交给
    /// FusionDownloader.DownloadAsync，并把状态与进度按 JobUpdate 报给界面。
    /// </summary>
    public sealed class DownloadScheduler : IDisposable
    {
        /// <summary>Connection ceiling of the chosen speed tier; 0 means none. Process-wide.</summary>
        public static int ExplicitTier;

        /// <summary>Tasks the policy plans to run at once; the connection budget is shared among them.</summary>
        public static int PlannedTasks = 3;

        public Action<string> Log { get; set; }
        public Action<DiagnosticsSnapshot> Diagnostics { get; set; }
        /// <summary>Null means the engine default (shared storage).</summary>
        public StorageMode? FusionStorageMode { get; set; }
        public long FusionSequentialWindowBytes { get; set; }
        /// <summary>Connections per task when the target is a hard disk; 0 means no extra limit.</summary>
        public int HddMaxConcurrency { get; set; }

        private readonly int _concurrentTasks;
        private readonly int _connBudget;
        private readonly SemaphoreSlim _slots;
        private readonly CancellationTokenSource _disposed = new CancellationTokenSource();
        /// <summary>Jobs queued or running here, by destination, with the task of their run.</summary>
        private readonly ConcurrentDictionary<string, (DownloadJob Job, Task Run)> _active =
            new ConcurrentDictionary<string, (DownloadJob, Task)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The live DownloadService of each destination, replaced every round.</summary>
        private readonly ConcurrentDictionary<string, DownloadService> _services =
            new ConcurrentDictionary<string, DownloadService>(StringComparer.OrdinalIgnoreCase);
        private readonly object _activeGate = new object();

        public DownloadScheduler(int concurrentTasks, int connBudget)
        {
            _concurrentTasks = concurrentTasks < 1 ? 1 : concurrentTasks;
            _connBudget = connBudget < 1 ? ThreadAllocator.DefaultBudget : connBudget;
            _slots = new SemaphoreSlim(_concurrentTasks, _concurrentTasks);
        }

        /// <summary>
        /// Runs the batch and returns when every job has ended. A job whose destination is
        /// already queued or running here as another job is reported Skipped; the same job given
        /// again (a paused one being resumed) is unpaused and its run awaited.
        /// </summary>
        public async Task RunAllAsync(List<DownloadJob> jobs, IProgress<JobUpdate> progress, CancellationToken cancel)
        {
            if (_disposed.IsCancellationRequested) throw new ObjectDisposedException(nameof(DownloadScheduler));
            if (jobs == null || jobs.Count == 0) return;

            var sizes = new List<long>(jobs.Count);
            foreach (var j in jobs) sizes.Add(j?.Pending != null ? j.Pending.Size : 0);
            int[] alloc = ThreadAllocator.Allocate(sizes, ExplicitTier > 0 ? ExplicitTier : FusionDownloader.DefaultThreads,
                _connBudget, ThreadAllocator.MinPerFile, PlannedTasks > 0 ? PlannedTasks : _concurrentTasks);

            var runs = new List<Task>(jobs.Count);
            for (int i = 0; i < jobs.Count; i++)
            {
                var job = jobs[i];
                if (job == null) continue;
                string key = job.Dest ?? "";
                lock (_activeGate)
                {
                    if (_active.TryGetValue(key, out var held))
                    {
                        if (ReferenceEquals(held.Job, job))
                        {
                            job.Unpause();
                            runs.Add(held.Run);
                        }
                        else
                        {
                            Report(progress, job, JobState.Skipped, "同一文件已在下载中");
                        }
                        continue;
                    }
                    job.BeginRun();
                    var gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var run = RunOneAsync(job, ThreadsFor(job, i < alloc.Length ? alloc[i] : 0), progress, cancel, gate.Task);
                    _active[key] = (job, run);
                    gate.SetResult(true);
                    runs.Add(run);
                }
            }
            await Task.WhenAll(runs).ConfigureAwait(false);
        }

        /// <summary>
        /// Moves the download order of a running file to [offset, offset + bytes). False when no
        /// download of that file is live.
        /// </summary>
        public bool SetPlaybackPriority(string path, long offset, long bytes)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (!_services.TryGetValue(path, out var service) || service == null) return false;
            service.SetPriorityWindow(offset, bytes);
            return true;
        }

        /// <summary>Stops every job of this scheduler; their resume records stay.</summary>
        public void Dispose()
        {
            if (_disposed.IsCancellationRequested) return;
            try { _disposed.Cancel(); } catch { }
        }

        /// <summary>
        /// The job's own count, else its share of the budget; then at most MaxParallelCount, the
        /// tier ceiling and, on a hard disk, HddMaxConcurrency.
        /// </summary>
        private int ThreadsFor(DownloadJob job, int allocated)
        {
            int t = job.Threads > 0 ? job.Threads : allocated;
            if (t <= 0) t = FusionDownloader.DefaultThreads;
            if (job.MaxParallelCount > 0 && t > job.MaxParallelCount) t = job.MaxParallelCount;
            if (ExplicitTier > 0 && t > ExplicitTier) t = ExplicitTier;
            if (HddMaxConcurrency > 0 && t > HddMaxConcurrency && DiskMedia.TreatsAsHdd(job.Dest)) t = HddMaxConcurrency;
            return t;
        }

        private async Task RunOneAsync(DownloadJob job, int threads, IProgress<JobUpdate> progress,
            CancellationToken batchCancel, Task registered)
        {
            await registered.ConfigureAwait(false);
            string key = job.Dest ?? "";
            bool slot = false;
            Action onPause = () => Report(progress, job, job.IsPaused ? JobState.Paused : slot ? JobState.Running : JobState.Pending);
            job.PauseChanged += onPause;
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(job.CancelToken, batchCancel, _disposed.Token))
            {
                try
                {
                    Report(progress, job, job.IsPaused ? JobState.Paused : JobState.Pending);
                    // A job paused while queued waits without holding a slot.
                    while (!slot)
                    {
                        while (job.IsPaused) await Task.Delay(100, stop.Token).ConfigureAwait(false);
                        await _slots.WaitAsync(stop.Token).ConfigureAwait(false);
                        if (job.IsPaused) _slots.Release(); else slot = true;
                    }
                    Report(progress, job, JobState.Running);

                    var forward = new Forward<DownloadProgress>(p =>
                        Report(progress, job, job.IsPaused ? JobState.Paused : JobState.Running, null, p));
                    DownloadResult result = await FusionDownloader.DownloadAsync(job, threads, forward, stop.Token, job.PauseToken,
                        FusionStorageMode ?? StorageMode.Shared, FusionSequentialWindowBytes,
                        null, null, null, Log, svc => _services[key] = svc, Diagnostics).ConfigureAwait(false);

                    if (result != null && result.Ok) Report(progress, job, JobState.Complete);
                    else if (stop.IsCancellationRequested) Report(progress, job, JobState.Cancelled, result?.Message);
                    else Report(progress, job, JobState.Failed, result?.Message ?? "下载失败");
                }
                catch (OperationCanceledException)
                {
                    Report(progress, job, JobState.Cancelled);
                }
                catch (Exception ex)
                {
                    Log?.Invoke("[" + job.Name + "] 调度异常：" + ex.Message);
                    Report(progress, job, JobState.Failed, ex.Message);
                }
                finally
                {
                    job.PauseChanged -= onPause;
                    _services.TryRemove(key, out _);
                    lock (_activeGate) _active.TryRemove(key, out _);
                    if (slot) _slots.Release();
                }
            }
        }

        private static void Report(IProgress<JobUpdate> progress, DownloadJob job, JobState state,
            string error = null, DownloadProgress p = null)
        {
            if (progress == null) return;
            try { progress.Report(new JobUpdate { Job = job, State = state, Error = error, Progress = p }); }
            catch { }
        }

        /// <summary>Hands each sample on synchronously, in the order the engine raises them.</summary>
        private sealed class Forward<T> : IProgress<T>
        {
            private readonly Action<T> _on;
            public Forward(Action<T> on) { _on = on; }
            public void Report(T value) { _on(value); }
        }
    }
}
