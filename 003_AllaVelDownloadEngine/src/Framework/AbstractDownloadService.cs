/*
 * Holds the state of one download run and turns chunk progress into throttled, smoothed progress
 * reports. DownloadFileTaskAsync resets the per-run fields and then awaits the derived
 * StartDownload. Those fields are the package, a single request, a linked cancellation source, the
 * chunk hub, the parallel semaphore and the report baseline. Pause and Resume drive one shared
 * PauseTokenSource and move Status between Running and Paused. CancelAsync and Dispose cancel the
 * run and then resume, so paused workers are not left waiting. Chunk progress, phase changes and
 * completion all go through RaiseProgress, which computes speed under a lock and raises the event
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.DownloadEngine.Framework.Extensions.Logging;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// Shared machinery of a download service: options, package, request list, cancellation,
    /// pause, and the progress and completion events. The derived class does the work in
    /// StartDownload. Neither completion nor Dispose touches Package.Storage or the chunk table;
    /// the caller reads and disposes the package.
    /// </summary>
    public abstract class AbstractDownloadService : IDisposable
    {
        private const int ProgressIntervalMs = 200;
        /// <summary>
        /// Weight of the newest speed sample in the displayed speed; for example, a display of 1000
        /// B/s and a sample of 2000 B/s gives 1000 + (2000 - 1000) * 0.3 = 1300 B/s.
        /// </summary>
        private const double DisplaySmoothing = 0.3;

        protected DownloadConfiguration Options;
        protected ILogger _logger;
        protected List<Request> _requestInstances;
        protected CancellationTokenSource _globalCancellationTokenSource;
        /// <summary>
        /// Read with Volatile in RaiseProgress; when it is 0 or less, the active count is taken
        /// from the semaphore instead.
        /// </summary>
        protected int _liveWorkers;
        protected SemaphoreSlim _parallelSemaphore;
        protected SemaphoreSlim _singleInstanceSemaphore = new SemaphoreSlim(1, 1);
        protected PauseTokenSource _pauseTokenSource = new PauseTokenSource();
        protected ChunkHub _chunkHub;

        /// <summary>
        /// Progress can arrive from several chunk threads at once, so the report baseline and the
        /// smoothed speed below change only under this lock.
        /// </summary>
        private readonly object _progressGate = new object();
        private long _lastReportTicks;
        private long _lastReportBytes;
        private double _displaySpeed;

        protected AbstractDownloadService(DownloadConfiguration options)
        {
            Options = options ?? new DownloadConfiguration();
            Package = new DownloadPackage();
        }

        public DownloadPackage Package { get; set; }

        public DownloadStatus Status { get; set; }

        public bool IsPaused => _pauseTokenSource.IsPaused;

        public event EventHandler<AsyncCompletedEventArgs> DownloadFileCompleted;

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;

        public event EventHandler<DownloadStartedEventArgs> DownloadStarted;

        public void AddLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Downloads url into package.FileName (or memory when it is empty). Errors are reported
        /// through DownloadFileCompleted; the returned stream reads the result.
        /// </summary>
        public async Task<Stream> DownloadFileTaskAsync(DownloadPackage package, string address, CancellationToken cancellationToken = default)
        {
            Package = package ?? new DownloadPackage();
            _requestInstances = new List<Request> { new Request(address, Options.RequestConfiguration, Options.Transport) };
            // Linked, so both the caller's token and CancelAsync or Dispose stop the run.
            _globalCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _chunkHub = new ChunkHub(Options);
            // SemaphoreSlim rejects a maximum of 0, so a ParallelCount of 0 or less still allows
            // one worker.
            int parallel = Options.ParallelCount > 0 ? Options.ParallelCount : 1;
            _parallelSemaphore = new SemaphoreSlim(parallel, parallel);
            // A fresh baseline keeps time and bytes from a previous run out of the first speed
            // sample.
            _lastReportTicks = Environment.TickCount64;
            _lastReportBytes = 0;
            _displaySpeed = 0;
            Status = DownloadStatus.Running;
            return await StartDownload().ConfigureAwait(false);
        }

        protected abstract Task<Stream> StartDownload();

        public virtual void Pause()
        {
            _pauseTokenSource.Pause();
            // Only a Running status becomes Paused; any other status is left as it is.
            if (Status == DownloadStatus.Running) Status = DownloadStatus.Paused;
        }

        public virtual void Resume()
        {
            _pauseTokenSource.Resume();
            if (Status == DownloadStatus.Paused) Status = DownloadStatus.Running;
        }

        /// <summary>Stops the download. A paused download is resumed so its workers can leave.</summary>
        public virtual void CancelAsync()
        {
            try { _globalCancellationTokenSource?.Cancel(false); } catch (ObjectDisposedException) { }
            // Resuming lets a paused run go on far enough to see the cancelled token.
            Resume();
        }

        protected void OnDownloadStarted(DownloadStartedEventArgs e)
        {
            Status = DownloadStatus.Running;
            DownloadStarted?.Invoke(this, e);
        }

        protected void OnDownloadFileCompleted(AsyncCompletedEventArgs e)
        {
            DownloadFileCompleted?.Invoke(this, e);
        }

        /// <summary>
        /// A chunk made progress: reports the whole download, at most every 200 ms and always when
        /// a chunk finishes.
        /// </summary>
        protected virtual void OnChunkDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Forced when the chunk's received bytes reach its total, so a chunk's last bytes are
            // reported even within 200 ms of the previous report.
            RaiseProgress(e != null && e.ReceivedBytesSize >= e.TotalBytesToReceive);
        }

        /// <summary>Shows a step (probe, merge, flush, verify) in the progress.</summary>
        protected void RaisePhaseProgress(string phase)
        {
            if (Package != null) Package.Phase = phase;
            RaiseProgress(true);
        }

        /// <summary>The last report of a finished download: all bytes, no phase.</summary>
        protected void RaiseCompletedProgress()
        {
            if (Package != null) Package.Phase = null;
            RaiseProgress(true);
        }

        private void RaiseProgress(bool force)
        {
            DownloadPackage pkg = Package;
            if (pkg == null) return;
            DownloadProgressChangedEventArgs args;
            lock (_progressGate)
            {
                long now = Environment.TickCount64;
                long elapsed = now - _lastReportTicks;
                // Unforced reports that come sooner than 200 ms after the last one are dropped.
                if (!force && elapsed < ProgressIntervalMs) return;
                long received = pkg.ReceivedBytesSize;
                // Bytes since the last report over the elapsed time; for example, 3 MiB in 300 ms
                // gives 10 MiB/s. A received count lower than the baseline gives 0, not a negative
                // speed.
                double speed = elapsed > 0 ? Math.Max(0, received - _lastReportBytes) * 1000.0 / elapsed : 0;
                // With no elapsed time (two forced reports in one tick), the baseline and display
                // speed stay as they are, so the next sample still covers the full interval.
                if (elapsed > 0)
                {
                    // The first sample, while the display is still 0, is taken as is.
                    _displaySpeed = _displaySpeed <= 0 ? speed : _displaySpeed + (speed - _displaySpeed) * DisplaySmoothing;
                    _lastReportTicks = now;
                    _lastReportBytes = received;
                }
                int live = Volatile.Read(ref _liveWorkers);
                // The fallback counts the semaphore permits currently taken.
                if (live <= 0 && _parallelSemaphore != null)
                    live = Math.Max(0, Options.ParallelCount - _parallelSemaphore.CurrentCount);
                args = new DownloadProgressChangedEventArgs
                {
                    TotalBytesToReceive = pkg.TotalFileSize,
                    ReceivedBytesSize = received,
                    BytesPerSecondSpeed = speed,
                    DisplaySpeed = _displaySpeed,
                    Phase = pkg.Phase,
                    ActiveChunks = live
                };
            }
            // Raised after the lock is released, so a slow handler does not hold up other threads'
            // progress calculations.
            DownloadProgressChanged?.Invoke(this, args);
        }

        public virtual void Dispose()
        {
            try { _globalCancellationTokenSource?.Cancel(false); } catch (ObjectDisposedException) { }
            // Same wake-up as CancelAsync, but Status is left untouched.
            _pauseTokenSource.Resume();
        }
    }
}
