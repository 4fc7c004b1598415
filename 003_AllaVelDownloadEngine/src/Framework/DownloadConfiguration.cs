/*
 * Carries the settings of one download as a plain property bag with defaults and no checks of its
 * own, so callers and the running service may set any value. RequestConfiguration holds the
 * timeout and headers that go with every request of that download.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.DownloadEngine.Planning;
using AllaVel.DownloadEngine.Resume;
using AllaVel.DownloadEngine.Storage;
using AllaVel.DownloadEngine.Transport;
using AllaVel.DownloadEngine.Validation;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// Settings of one download. The service also writes some of them while it runs
    /// (ChunkCount/ParallelCount for single-chunk downloads, the range bounds, the slow-speed
    /// thresholds that PreemptRound measures), and ChunkDownloader reads them live.
    /// </summary>
    public class DownloadConfiguration
    {
        public bool ParallelDownload { get; set; }
        /// <summary>
        /// Both counts start at 1, so a configuration left untouched plans a single chunk on a
        /// single connection.
        /// </summary>
        public int ChunkCount { get; set; } = 1;
        public int ParallelCount { get; set; } = 1;
        public long MaximumMemoryBufferBytes { get; set; }
        /// <summary>0 means unlimited. The chunk readers draw from GlobalRateLimiter, which the
        /// caller sets to the same total.</summary>
        public long MaximumBytesPerSecond { get; set; }
        /// <summary>
        /// 64 * 1024 = 65,536 bytes per block.
        /// </summary>
        public int BufferBlockSize { get; set; } = 64 * 1024;
        /// <summary>Milliseconds a read may wait for data before the connection counts as broken.</summary>
        public int Timeout { get; set; } = 15000;
        public int MaxTryAgainOnFailover { get; set; } = 5;
        public long MinimumSizeOfChunking { get; set; } = 512;
        public bool CheckDiskSizeBeforeDownload { get; set; } = true;
        public bool ReserveStorageSpaceBeforeStartingDownload { get; set; }
        /// <summary>
        /// Each configuration starts with its own RequestConfiguration, so headers added for one
        /// download do not appear on another unless the same instance is assigned to both.
        /// </summary>
        public RequestConfiguration RequestConfiguration { get; set; } = new RequestConfiguration();
        public IChunkTransport Transport { get; set; } = HttpChunkTransport.Instance;
        public IChunkPlanner Planner { get; set; }
        public StorageMode StorageMode { get; set; } = StorageMode.Shared;
        public long SequentialWindowBytes { get; set; }
        public bool SequentialFragmentMerge { get; set; }
        public int BatchMaxCount { get; set; }
        public long BatchMaxBytes { get; set; }

        public bool RangeDownload { get; set; }
        public long RangeLow { get; set; }
        public long RangeHigh { get; set; }

        public bool EnableSlowChunkPreemption { get; set; }
        public bool EnablePlaybackPriority { get; set; }
        public int PreemptIntervalMs { get; set; } = 1000;
        public int PreemptMaxPerRound { get; set; } = 2;
        /// <summary>
        /// 1024 * 1024 = 1 MiB by default.
        /// </summary>
        public long PreemptMinBytes { get; set; } = 1024 * 1024;
        public int PreemptEndgameInflight { get; set; } = 3;
        public long PreemptMinBps { get; set; }
        public double PreemptSpeedRatio { get; set; }
        /// <summary>
        /// 64 KiB by default, one sixteenth of PreemptMinBytes.
        /// </summary>
        public long TailRefillMinBytes { get; set; } = 64 * 1024;
        public bool EnableSlowStart { get; set; }
        public int SlowStartMaxWaitMs { get; set; } = 3000;

        /// <summary>Per-connection floor in bytes/s, measured over LowestSpeedLimitSeconds.</summary>
        public long LowestSpeedLimit { get; set; }
        /// <summary>
        /// With LowestSpeedLimit at its default of 0, this window of 10 has no floor to measure
        /// against.
        /// </summary>
        public int LowestSpeedLimitSeconds { get; set; } = 10;
        public int MaxSpeedReconnects { get; set; } = 3;
        public int SlowReconnectDelayMs { get; set; }
        public double DynamicSlowRatio { get; set; }
        public long DynamicSlowThresholdBps { get; set; }
        public long SlowDeathFloorBps { get; set; }
        public int OverallSlowMinSamples { get; set; } = 4;
        /// <summary>
        /// 30,000 ms, that is 30 seconds.
        /// </summary>
        public long OverallSlowHoldMs { get; set; } = 30000;
        public bool OverallSlowActive { get; set; }
        public bool SuppressSlowReconnect { get; set; }

        public IResumeStore ResumeStore { get; set; }
        /// <summary>
        /// 2,000 ms, so at the default a resume record is written about every 2 seconds.
        /// </summary>
        public int ResumeSaveIntervalMs { get; set; } = 2000;
        public IContentValidator Validator { get; set; }
        /// <summary>
        /// Defaults to true, unlike most flags here, so expected hashes count unless a caller turns
        /// this off.
        /// </summary>
        public bool TrustExpectedHash { get; set; } = true;
        public bool QuickVerify { get; set; }
        public string SourceKey { get; set; }
        public string ExpectedMd5 { get; set; }
        public string ExpectedSha1 { get; set; }
        public string ExpectedSha256 { get; set; }

        public bool EnableMoovFirst { get; set; }
        public bool MoovFirstOnSequential { get; set; }

        public Func<bool> IsDeleteRemoveRequested { get; set; }
        public AllaVel.Core.Support.RangeDowngradeGate RangeDowngrade { get; set; }
        public IList<string> AlternateUrls { get; set; }
        public LinkByteCounter LinkCounter { get; set; }
        public Func<CancellationToken, Task<string>> LinkRefresher { get; set; }
    }

    /// <summary>
    /// Headers of every request of a download. Headers["X"] is null for a header not set.
    /// </summary>
    public class RequestConfiguration
    {
        public string UserAgent { get; set; }
        public string Referer { get; set; }
        public string Accept { get; set; }
        public int Timeout { get; set; } = 30000;
        /// <summary>
        /// Get-only: callers add headers to this collection rather than replacing it, and it lives
        /// as long as its RequestConfiguration.
        /// </summary>
        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();
    }
}
