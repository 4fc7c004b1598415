using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.DownloadEngine.Framework;

namespace AllaVel.DownloadEngine
{
    /// <summary>
    /// 一个下载任务：地址与请求头、取链回调、线程与限速、校验值，以及暂停/取消控制。
    /// 调度器把 PauseToken 与取消令牌交给 FusionDownloader.DownloadAsync。
    /// </summary>
    public sealed class DownloadJob
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string Dest { get; set; }
        public DateTime UrlIssuedUtc { get; set; }
        public long? UrlExpiresUnix { get; set; }

        /// <summary>Other signed links to the same file; the first one is used as the starting link.</summary>
        public IList<string> AlternateUrls { get; set; }
        public Func<CancellationToken, Task<IList<string>>> AlternateUrlsRefresher { get; set; }
        public Func<CancellationToken, Task<string>> LinkRefresher { get; set; }
        public bool ResumeCannotRefresh { get; set; }

        public string UserAgent { get; set; }
        public string Referer { get; set; }
        public string Cookie { get; set; }
        /// <summary>Asked each round for the current cookie; empty or throwing falls back to Cookie.</summary>
        public Func<string> CookieProvider { get; set; }
        public string Origin { get; set; }
        public IEnumerable<KeyValuePair<string, string>> ExtraHeaders { get; set; }
        public bool UseH2 { get; set; }
        public bool UseOpenSsl { get; set; }

        public int PanKind { get; set; }
        /// <summary>Connections for this file; 0 lets the scheduler allocate them.</summary>
        public int Threads { get; set; }
        /// <summary>Upper bound on connections for this file's drive; 0 means none.</summary>
        public int MaxParallelCount { get; set; }
        public long MaxTotalSpeedBytes { get; set; }
        public long SlowFloorBps { get; set; }
        public string PartsRoot { get; set; }

        public bool StrictVerify { get; set; }
        public string SourceKey { get; set; }
        public string Md5 { get; set; }
        public string Sha1 { get; set; }
        public string Sha256 { get; set; }

        public PendingInfo Pending { get; set; }

        /// <summary>Set with CancelJob when the user deletes the task: the resume record is cleared, not kept.</summary>
        public bool DeleteAndRemoveRequested { get; set; }

        private readonly object _gate = new object();
        private CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly PauseTokenSource _pause = new PauseTokenSource();

        /// <summary>Raised when the job is paused or unpaused, so the scheduler can report it.</summary>
        internal event Action PauseChanged;

        internal PauseToken PauseToken { get { return _pause.Token; } }

        internal bool IsPaused { get { return _pause.IsPaused; } }

        internal CancellationToken CancelToken
        {
            get { lock (_gate) return _cancel.Token; }
        }

        /// <summary>
        /// Parks the download in place; a queued job waits without taking a slot. Running the job
        /// again through DownloadScheduler.RunAllAsync resumes it.
        /// </summary>
        public void PauseJob()
        {
            _pause.Pause();
            PauseChanged?.Invoke();
        }

        internal void Unpause()
        {
            _pause.Resume();
            PauseChanged?.Invoke();
        }

        /// <summary>Stops the download; a paused job is released so it can wind down.</summary>
        public void CancelJob()
        {
            lock (_gate) _cancel.Cancel();
            _pause.Resume();
        }

        /// <summary>A new run starts unpaused and with a fresh token when an earlier run was cancelled.</summary>
        internal void BeginRun()
        {
            lock (_gate)
            {
                if (_cancel.IsCancellationRequested)
                {
                    _cancel.Dispose();
                    _cancel = new CancellationTokenSource();
                }
            }
            _pause.Resume();
        }
    }
}
