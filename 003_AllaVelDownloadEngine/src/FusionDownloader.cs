/*
 * Runs one download job through a DownloadService and keeps restarting it until the file is
 * complete, the caller cancels, or a failure cannot be cured by a new link. Each pass of the main
 * loop builds fresh options and a fresh service, then downloads from the current URL into a
 * package that resumes earlier progress. A progress handler watches speed every two seconds and
 * can hot-switch to the next link from a pool or a refresher callback when throughput collapses.
 * After each pass, completion events, the on-disk file length and HTTP status classification
 * decide whether to finish, fetch a new link and retry, or give up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine.Framework;
using AllaVel.DownloadEngine.Planning;
using AllaVel.DownloadEngine.Resume;
using AllaVel.DownloadEngine.Storage;
using AllaVel.DownloadEngine.Transport;
using AllaVel.DownloadEngine.Validation;

namespace AllaVel.DownloadEngine
{
    /// <summary>
    /// Stateless entry point; all per-download state lives in locals of DownloadAsync and its local
    /// functions and lambdas.
    /// </summary>
    public static class FusionDownloader
    {
        
        /// <summary>
        /// Raised only from the completion length check, so ClassifyLinkError can map it to
        /// LengthMismatch and a wrong-length file triggers a link refresh like a signature error.
        /// </summary>
        private sealed class LinkLengthMismatchException : Exception
        {
            public LinkLengthMismatchException(string message) : base(message) { }
        }

        
        
        /// <summary>
        /// 2 KiB/s; for HTTP/2 jobs it replaces both the per-chunk slow floor and the preemption
        /// minimum speed in BuildOptions.
        /// </summary>
        private const long H2SlowFloorBps = 2 * 1024;

        /// <summary>
        /// Used when the caller passes a thread count of zero or less.
        /// </summary>
        public const int DefaultThreads = 16;

        /// <summary>
        /// Baseline refresh budget, and also the floor and the zero-size result of
        /// ComputeMaxLinkRefreshes.
        /// </summary>
        private const int MaxLinkRefreshes = 5;

        /// <summary>
        /// Wait applied after a heal whose previous link averaged below the floor, read as the
        /// server throttling regardless of link.
        /// </summary>
        private const int LimitCooldownSeconds = 300;

        /// <summary>
        /// Wait applied after a heal whose previous link had averaged at or above the floor.
        /// </summary>
        private const int MinHealIntervalSeconds = 60;

        /// <summary>
        /// Why a failed pass may earn a new link; None means the failure is not link-related and
        /// the loop stops.
        /// </summary>
        private enum LinkRefreshReason
        {
            None = 0,
            Unauthorized,
            Forbidden,
            Gone,

            PreconditionFailed,

            LengthMismatch,

            Stalled
        }

        /// <summary>
        /// Returns a result object instead of throwing for empty input, preflight failure,
        /// cancellation and final failures; the job's Url and AlternateUrls are mutated as links
        /// are replaced.
        /// </summary>
        public static async Task<DownloadResult> DownloadAsync(
            DownloadJob job,
            int threads,
            IProgress<DownloadProgress> progress,
            CancellationToken cancel,
            PauseToken pause,
            StorageMode storageMode = StorageMode.Shared,
            long sequentialWindowBytes = 0,
            string? expectedMd5 = null,
            string? expectedSha1 = null,
            string? expectedSha256 = null,
            Action<string>? log = null,
            Action<DownloadService>? onServiceReady = null,
            Action<DiagnosticsSnapshot>? diagnostics = null)
        {
            // Input checks come before any network work.
            if (job == null) return new DownloadResult { Ok = false, Message = "任务为空" };
            if (string.IsNullOrWhiteSpace(job.Url)) return new DownloadResult { Ok = false, Message = "下载地址为空" };
            if (string.IsNullOrWhiteSpace(job.Dest)) return new DownloadResult { Ok = false, Message = "目标路径为空" };

            // Replaces a link that is near expiry before the preflight, so the probe checks the
            // URL that will actually be downloaded.
            string? refreshed = await RefreshAgedLinkAsync(job, cancel, log).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(refreshed)) job.Url = refreshed!;

            // A non-null message means the probe judged the URL unusable; nothing is downloaded.
            string? preflightMsg = await PreflightProbe.CheckAsync(job.Url, cancel, log).ConfigureAwait(false);
            if (preflightMsg != null)
            {
                if (log != null) log("下载前预检失败：" + preflightMsg);
                return new DownloadResult { Ok = false, Message = preflightMsg };
            }
            // Clamp to 1..4096: 0 becomes 16, 10000 becomes 4096.
            var eff = threads > 0 ? threads : DefaultThreads;
            if (eff > 4096) eff = 4096;
            if (eff < 1) eff = 1;

            // Refresh budget starts at 5 and is recomputed from file size and speed after the
            // first failing pass.
            int maxLinkRefreshes = MaxLinkRefreshes;
            bool linkRefreshBudgetGrown = false;
            int linkRefreshes = 0;
            // Consecutive passes shorter than QuickFailWindowSeconds; three in a row stop retries.
            int quickFailStreak = 0;
            // Consecutive heals that did not help; raises the number of slow readings needed
            // before the next heal.
            int healFutileStreak = 0;
            int selfHealCount = 0;
            // Stalled chunks earn only one link refresh; a second stall after that ends the
            // download.
            bool stallRefreshedOnce = false;

            string currentUrl = job.Url;
            long lastTotalBytes = 0;
            Exception? lastError = null;
            bool cancelledOut = false;
            var overallClock = Stopwatch.StartNew();
            // Set to 1 by compare-exchange in the progress handler so only one heal is in flight;
            // read and cleared after each pass.
            int selfHealNeeded = 0;
            // Highest instantaneous speed across all passes; a job that never reached the floor is
            // never treated as throttled.
            double globalPeakBps = 0;

            // Link pool with a cursor to the next unused entry, guarded by linkPoolGate because
            // heal tasks read it from the thread pool.
            var linkPool = new List<string>();
            int linkPoolCursor = 0;
            var linkPoolGate = new object();
            if (job.AlternateUrls != null)
            {
                foreach (var a in job.AlternateUrls)
                    if (!string.IsNullOrEmpty(a)) linkPool.Add(a);
            }

            // The first alternate becomes the starting URL and the cursor skips it; clearing
            // job.AlternateUrls means BuildOptions hands the service no alternate list, so link
            // switching is driven from here.
            if (linkPool.Count > 0)
            {

                currentUrl = linkPool[0];
                linkPoolCursor = 1;

                job.AlternateUrls = null;
            }
            // Running average of smoothed speed for the current link, used after a heal to judge
            // whether the previous link was really throttled.
            string? sampleUrl = currentUrl;
            long sampleStartTicks = Environment.TickCount64;
            double sampleSumBps = 0;
            int sampleCount = 0;

            // Per-link byte counting only when more than one link is pooled; otherwise linkCounter
            // is null and no per-link speeds are reported.
            int linkSlots = 0;
            if (linkPool.Count > 1) linkSlots = linkPool.Count;
            var linkCounter = linkSlots > 0 ? new LinkByteCounter() : null;
            var prevBytes = new long[LinkByteCounter.Slots];
            var speeds = new double[LinkByteCounter.Slots];
            long prevTicks = 0;

            // Counts post-pass heals that found no link; three or more raise needStreak to 15.
            int healFailStreak = 0;
            DateTime nextHealAllowedUtc = DateTime.MinValue;

            // Number of pool entries after the cursor; used only in log text.
            int LinkPoolCount()
            {
                lock (linkPoolGate)
                {
                    return Math.Max(0, linkPool.Count - linkPoolCursor);
                }
            }

            // Order of sources: remaining pool entries that differ from currentUrl, then a fresh
            // batch from AlternateUrlsRefresher that replaces the pool, then a single link from
            // LinkRefresher. Cancellation propagates; other refresher errors are logged and the
            // next source is tried. (null, false) means no link was obtained.
            async Task<(string? url, bool fromPool)> NextLinkAsync()
            {
                lock (linkPoolGate)
                {
                    while (linkPoolCursor < linkPool.Count)
                    {
                        var u = linkPool[linkPoolCursor++];
                        if (!string.IsNullOrEmpty(u) && !string.Equals(u, currentUrl, StringComparison.Ordinal))
                            return (u, true);
                    }
                }
                if (job.AlternateUrlsRefresher != null)
                {
                    try
                    {
                        var fresh = await job.AlternateUrlsRefresher(cancel).ConfigureAwait(false);
                        if (fresh != null && fresh.Count > 0)
                        {

                            // A new batch resets the cursor to zero, so its first entry that
                            // differs from the current URL is returned.
                            lock (linkPoolGate)
                            {
                                linkPool.Clear();
                                foreach (var u in fresh)
                                    if (!string.IsNullOrEmpty(u)) linkPool.Add(u);
                                linkPoolCursor = 0;
                                while (linkPoolCursor < linkPool.Count)
                                {
                                    var u = linkPool[linkPoolCursor++];
                                    if (!string.IsNullOrEmpty(u) && !string.Equals(u, currentUrl, StringComparison.Ordinal))
                                        return (u, true);
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception rex) { log?.Invoke("降速自愈重取多链失败：" + rex.Message); }
                }
                if (job.LinkRefresher != null)
                {
                    try
                    {
                        string fresh = await job.LinkRefresher(cancel).ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(fresh))
                        {
                            // Appended without moving the cursor; fromPool is false so the log
                            // says a new link was fetched rather than the next pooled one.
                            lock (linkPoolGate) { linkPool.Add(fresh); }

                            return (fresh, false);
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception rex) { log?.Invoke("降速自愈重新取链失败：" + rex.Message); }
                }
                return (null, false);
            }

            DownloadPackage? package = null;
            // One pass per iteration; leaves by break on success, cancellation, or a failure that
            // is not retried.
            while (true)
            {
                Exception? failure = null;
                bool cancelled = false;

                // Per-pass speed peaks and slow-streak state; a hot switch inside the pass resets
                // them without starting a new pass.
                double peakBps = 0;
                double peakSmoothBps = 0;
                long lastEvalTicks = 0;
                long roundStartTicks = Environment.TickCount64;
                int lowStreak = 0;
                var healAction = PanHealPolicy.ActionFor(job.PanKind);

                // The previous pass's package is released before a new one is created for the same
                // destination.
                try { package?.Dispose(); } catch { }
                package = null;
                var sw = Stopwatch.StartNew();
                // Rebuilt every pass, so a cookie provider is re-read and the global rate limiter
                // and HTTP/2 settings are reapplied.
                var options = BuildOptions(job, eff, storageMode, sequentialWindowBytes, expectedMd5, expectedSha1, expectedSha256, linkCounter);
                var service = new DownloadService(options);
                if (onServiceReady != null)
                {
                    // A throwing callback must not stop the download.
                    try { onServiceReady(service); } catch { }
                }
                if (log != null)
                {
                    service.AddLogger(new ActionLogger(log));
                    if (job.UseH2) H2ChunkTransport.Log = log;
                }
                // Fills the locals checked after the await; an error reported here takes
                // precedence over an exception thrown by the await itself.
                service.DownloadFileCompleted += (sender, e) =>
                {
                    if (e == null) return;
                    if (e.Error != null) failure = e.Error;
                    if (e.Cancelled) cancelled = true;
                };

                // Slow detection and self-heal live inside this handler, so they run only when
                // progress or diagnostics is supplied.
                if (progress != null || diagnostics != null)
                {
                    var diagClock = Stopwatch.StartNew();
                    int workerCount = options.ParallelCount;
                    // Starts far below zero so the first diagnostics report passes the two-second
                    // throttle at once.
                    long lastDiagMs = -4611686018427387904;
                    service.DownloadProgressChanged += (sender, e) =>
                    {
                        if (e == null) return;
                        try
                        {

                            // inst is the raw rate; disp is the smoothed display rate, falling
                            // back to inst when the service gives none.
                            double inst = e.BytesPerSecondSpeed;
                            double disp = e.DisplaySpeed > 0 ? e.DisplaySpeed : inst;
                            if (inst > peakBps) peakBps = inst;
                            if (disp > peakSmoothBps) peakSmoothBps = disp;
                            if (inst > globalPeakBps) globalPeakBps = inst;

                            long nowTicks = Environment.TickCount64;
                            // The evaluation block runs at most once every two seconds; each slow
                            // reading therefore stands for about two seconds.
                            if (nowTicks - lastEvalTicks >= 2000)
                            {
                                lastEvalTicks = nowTicks;

                                if (linkCounter != null)
                                {
                                    // First sample only records a byte baseline; later samples
                                    // turn deltas into rates, e.g. 10 MiB more over 2 s gives 5
                                    // MiB/s for that slot. Gaps under 0.25 s are skipped to avoid
                                    // noisy division.
                                    if (prevTicks > 0)
                                    {
                                        double dt = (nowTicks - prevTicks) / 1000.0;
                                        if (dt >= 0.25)
                                        {
                                            var snap = new long[LinkByteCounter.Slots];
                                            linkCounter.Sample(snap);
                                            for (int li = 0; li < speeds.Length; li++)
                                                speeds[li] = Math.Max(0, (snap[li] - prevBytes[li]) / dt);
                                            Array.Copy(snap, prevBytes, snap.Length);
                                            prevTicks = nowTicks;
                                        }
                                    }
                                    else
                                    {
                                        linkCounter.Sample(prevBytes);
                                        prevTicks = nowTicks;
                                    }
                                }

                                // Speeds of a new link are averaged only after its first five
                                // seconds, leaving out connection warm-up.
                                if (!string.IsNullOrEmpty(sampleUrl) && nowTicks - sampleStartTicks > 5000)
                                {
                                    sampleSumBps += disp;
                                    sampleCount++;
                                }



                                // A reading is low when smoothed speed fell under the per-kind
                                // floor after some pass once exceeded it, or when instantaneous
                                // speed is under 30% of this pass's peak. Readings in the first 12
                                // s of a pass never count.
                                double AbsoluteFloorBps = PanHealPolicy.FloorBpsFor(job.PanKind);
                                bool globalDropped = globalPeakBps >= AbsoluteFloorBps && disp < AbsoluteFloorBps;
                                bool beatenRound = peakBps > 0 && inst < peakBps * 0.30;
                                bool lowEnough = !(nowTicks - roundStartTicks < 12000) && (globalDropped || beatenRound);
                                lowStreak = lowEnough ? lowStreak + 1 : 0;

                                bool limitedRegime = globalPeakBps >= AbsoluteFloorBps;
                                // Required consecutive low readings: 3 (about 6 s) normally, 8
                                // after one futile heal, 15 after three futile heals or three
                                // failed link lookups.
                                int needStreak = 3;
                                if (healFailStreak >= 3 || healFutileStreak >= 3) needStreak = 15;
                                else if (healFutileStreak >= 1) needStreak = 8;
                                bool cooledDown = DateTime.UtcNow >= nextHealAllowedUtc;
                                // The compare-exchange makes this the only place that starts a
                                // heal while the flag is clear.
                                if (lowStreak >= needStreak && limitedRegime && cooledDown
                                    && Interlocked.CompareExchange(ref selfHealNeeded, 1, 0) == 0)
                                {
                                    // Kinds with no heal action only log the slowdown and clear
                                    // the flag, so observation repeats without switching links.
                                    if (healAction == SlowHealAction.None)
                                    {


                                        log?.Invoke("[诊断] 降速观察："
                                            + string.Format("平滑 {0:0.0} MB/s（本轮峰值 {1:0.0}）持续 {2:0} 秒，{3}，不做换链，继续等待服务端配额。",
                                                disp / (1024.0 * 1024.0), peakSmoothBps / (1024.0 * 1024.0),
                                                needStreak * 2.0, PanHealPolicy.ReasonFor(job.PanKind)));
                                        lowStreak = 0;
                                        Interlocked.Exchange(ref selfHealNeeded, 0);
                                    }
                                    else
                                    {
                                    log?.Invoke(string.Format(
                                        "降速自愈：{0}，平滑 {1:0.0} MB/s（本轮峰值 {2:0.0}，全局 {3:0.0}），持续 {4:0} 秒，热切换直链（第 {5} 次，不限次数）…",
                                        globalDropped ? "跌破 " + (AbsoluteFloorBps/(1024.0*1024.0)).ToString("0.0") + " MB/s" : "跌破本轮峰值 40%",
                                        disp / (1024.0 * 1024.0), peakBps / (1024.0 * 1024.0), globalPeakBps / (1024.0 * 1024.0),
                                        needStreak * 2.0, selfHealCount + 1));

                                    // Captured so the background task acts on this pass's service
                                    // even if the loop has moved on.
                                    var healService = service;
                                    int healAttempt = selfHealCount + 1;
                                    // Fire-and-forget so fetching a link never blocks the progress
                                    // callback.
                                    Task.Run(async () =>
                                    {
                                        try
                                        {


                                            var nxt = await NextLinkAsync().ConfigureAwait(false);
                                            string? freshUrl = nxt.url;
                                            bool fromPool = nxt.fromPool;
                                            string? freshHost = HostOf(freshUrl);
                                            bool sameHost = !string.IsNullOrEmpty(freshHost)
                                                && string.Equals(freshHost, HostOf(currentUrl), StringComparison.OrdinalIgnoreCase);



                                            // A successful hot switch keeps the pass running:
                                            // current URL and sample window move to the new link,
                                            // unfinished chunks reconnect, and round peaks and
                                            // timing reset.
                                            if (!string.IsNullOrEmpty(freshUrl)
                                                && healService.HotSwitchLink(freshUrl!))
                                            {
                                                double prevAvg = sampleCount > 0 ? sampleSumBps / sampleCount : 0;
                                                currentUrl = freshUrl!;
                                                sampleUrl = freshUrl!;
                                                sampleStartTicks = Environment.TickCount64;
                                                sampleSumBps = 0; sampleCount = 0;
                                                Interlocked.Increment(ref selfHealCount);

                                                int reconned = healService.RequestReconnectUnfinished();
                                                roundStartTicks = Environment.TickCount64;
                                                peakBps = 0; peakSmoothBps = 0;
                                                lowStreak = 0; lastEvalTicks = 0;

                                                // Example: floor 1 MiB/s and the previous link
                                                // averaged 0.4 MiB/s, so the slowdown is taken as
                                                // throttling: futile streak rises and the next heal
                                                // waits 300 s instead of 60 s.
                                                if (prevAvg >= AbsoluteFloorBps)
                                                {
                                                    healFutileStreak = 0;
                                                    nextHealAllowedUtc = DateTime.UtcNow.AddSeconds(MinHealIntervalSeconds);
                                                }
                                                else
                                                {
                                                    healFutileStreak++;
                                                    nextHealAllowedUtc = DateTime.UtcNow.AddSeconds(LimitCooldownSeconds);
                                                    log?.Invoke("[诊断] 确认限速期：上一条均速 "
                                                        + (prevAvg / (1024.0 * 1024.0)).ToString("0.0")
                                                        + " MB/s 没回到 " + (AbsoluteFloorBps/(1024.0*1024.0)).ToString("0.0")
                                                        + " MB/s，" + 5 + " 分钟后再试一次换链"
                                                        + (sameHost ? "（新链与当前链同一主机）" : "") + "。");
                                                }
                                                healFailStreak = 0;
                                                // Flag cleared only on a successful switch; in the
                                                // other branches it stays set so the post-pass code
                                                // tries a new link again.
                                                Interlocked.Exchange(ref selfHealNeeded, 0);

                                                log?.Invoke(string.Format(
                                                    "降速自愈：{0}，{1} 个分片同时断流、用新链重连（第 {2} 次；上一条均速 {3:0.0} MB/s；池内 {4} 条）",
                                                    fromPool ? "已切池内下一条直链" : "已换新直链",
                                                    reconned,
                                                    healAttempt,
                                                    prevAvg / (1024.0 * 1024.0),
                                                    LinkPoolCount()));
                                                if (sameHost)
                                                    log?.Invoke("[诊断] 新链与当前链同一主机（" + freshHost + "），服务端按 IP 限的总量换签名绕不过去。");
                                            }
                                            else
                                            {



                                                // Without a usable link the pass is cancelled; the
                                                // still-set flag makes the loop treat that as a heal
                                                // and not as a user cancel.
                                                log?.Invoke("降速自愈：没拿到新直链，退回重建本轮。");
                                                try { healService.CancelAsync(); } catch { }
                                            }
                                        }
                                        catch
                                        {
                                            // Any error, including cancellation from the link
                                            // lookup, also ends the pass for the post-pass heal
                                            // path.
                                            try { healService.CancelAsync(); } catch { }
                                        }
                                    });
                                    }
                                }
                            }
                        }
                        catch { }
                        if (progress != null)
                        {
                            try
                            {
                                // LinkSpeeds is a clone so the consumer never sees the array
                                // change under it.
                                progress.Report(new DownloadProgress
                                {
                                    Done = e.ReceivedBytesSize,
                                    Total = e.TotalBytesToReceive,
                                    Speed = e.BytesPerSecondSpeed,
                                    DisplaySpeed = e.DisplaySpeed > 0 ? e.DisplaySpeed : e.BytesPerSecondSpeed,
                                    Phase = e.Phase,
                                    LinkSpeeds = linkCounter != null ? (double[])speeds.Clone() : null,
                                    LinkCount = linkSlots
                                });
                            }
                            catch { }
                        }

                        if (diagnostics != null)
                        {
                            long dms = diagClock.ElapsedMilliseconds;
                            // Diagnostics are throttled to one snapshot per two seconds; return
                            // only leaves this handler invocation.
                            if (dms - lastDiagMs < 2000) return;
                            lastDiagMs = dms;
                            try
                            {
                                diagnostics(new DiagnosticsSnapshot
                                {
                                    Name = Path.GetFileName(job.Dest),
                                    Dest = job.Dest,
                                    Speed = e.BytesPerSecondSpeed,
                                    ActiveConnections = e.ActiveChunks,
                                    WorkerCount = workerCount,
                                    DoneBytes = e.ReceivedBytesSize,
                                    TotalBytes = e.TotalBytesToReceive,
                                    MergeMode = false,
                                    Timestamp = DateTime.Now
                                });
                            }
                            catch { }
                        }
                    };
                }

                var cancelReg = default(CancellationTokenRegistration);
                if (cancel.CanBeCanceled)
                {
                    // Outside cancellation is forwarded to the service as well as passed into the
                    // download call.
                    cancelReg = cancel.Register(() =>
                    {
                        try { service.CancelAsync(); } catch { }
                    });
                }

                var pauseWatchStop = new CancellationTokenSource();
                // Polls the pause token for the lifetime of this pass only.
                var pauseTask = WatchPauseAsync(service, pause, pauseWatchStop.Token);

                package = new DownloadPackage { FileName = job.Dest };
                try
                {
                    try
                    {
                        // Resumes into the package from earlier passes; cancellation marks the
                        // pass cancelled, other exceptions are kept unless the completion event
                        // already gave an error.
                        await service.DownloadFileTaskAsync(package, currentUrl, cancel).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { cancelled = true; }
                    catch (Exception ex) { if (failure == null) failure = ex; }
                }
                finally
                {
                    // Watcher is stopped and awaited before the service is disposed, so no Pause
                    // or Resume reaches a disposed service.
                    try { pauseWatchStop.Cancel(); } catch { }
                    try { await pauseTask.ConfigureAwait(false); } catch { }
                    cancelReg.Dispose();
                    try { service.Dispose(); } catch { }
                    pauseWatchStop.Dispose();
                }
                // A caller cancel ends everything, even if a heal was pending.
                if (cancel.IsCancellationRequested)
                {
                    cancelledOut = true;
                    break;
                }

                // Exchange both reads and clears the pending heal; a new link restarts the pass on
                // that URL with resume, and the self-inflicted cancel is forgotten.
                if (Interlocked.Exchange(ref selfHealNeeded, 0) == 1)
                {
                    selfHealCount++;
                    var nxt = await NextLinkAsync().ConfigureAwait(false);
                    string? freshUrl = nxt.url;
                    bool fromPool = nxt.fromPool;
                    if (!string.IsNullOrEmpty(freshUrl))
                    {
                        currentUrl = freshUrl!;
                        job.AlternateUrls = null;
                        cancelled = false;
                        healFailStreak = 0;

                        // Futile streak resets only if this pass's smoothed peak reached 5 MiB/s.
                        if (peakSmoothBps >= 5.0 * 1024 * 1024) healFutileStreak = 0;
                        else healFutileStreak++;
                        log?.Invoke(string.Format("降速自愈：{0}，继续续传（第 {1} 次，不限次数；池内 {2} 条）",
                            fromPool ? "已切池内下一条直链" : "已换新直链", selfHealCount, LinkPoolCount()));
                        continue;
                    }
                    else
                    {
                        healFailStreak++;
                        log?.Invoke("降速自愈：没拿到新直链，保持原链继续。");
                        // A pass cancelled by the heal task is rerun on the same URL; an
                        // uncancelled pass falls through to normal result handling.
                        if (cancelled) continue;
                    }
                }

                if (cancelled)
                {
                    cancelledOut = true;
                    break;
                }
                // No error reported: the on-disk length is the final arbiter; -1 means the file is
                // missing or unreadable.
                if (failure == null)
                {
                    long actualLength = TryFileLength(job.Dest);
                    if (log != null && package.TotalFileSize > 0)
                        log(string.Format("收尾长度核对：应有 {0} 字节，实际 {1} 字节{2}",
                            package.TotalFileSize, actualLength,
                            actualLength < 0 ? "（读不到长度）" : actualLength == package.TotalFileSize ? "（一致）" : "（不一致，走长度硬校验）"));

                    // Coverage audit only logs gaps and never changes the outcome.
                    if (log != null && package.TotalFileSize > 0)
                    {
                        try
                        {
                            CompletionAuditResult? audit = null;
                            if (package.Storage is SharedFileStorage shared)
                                audit = shared.BuildCompletionAudit(package.TotalFileSize);
                            else if (package.Storage is SequentialFileStorage sequential)
                                audit = sequential.BuildCompletionAudit(package.TotalFileSize);
                            if (audit != null && !audit.IsComplete)
                                log("落盘覆盖审计（不判失败）：" + audit.Reason);
                        }
                        catch (Exception auditEx)
                        {
                            log("落盘覆盖审计失败（不影响结果）：" + auditEx.Message);
                        }
                    }

                    // Missing or wrong-length files become a LengthMismatch failure, which can
                    // earn a link refresh; a zero TotalFileSize skips the check and counts as
                    // success.
                    if (package.TotalFileSize > 0 && actualLength < 0)
                    {
                        failure = new LinkLengthMismatchException("下载完成但目标文件不存在（可能被移动/删除，或磁盘已离线）。");
                    }
                    else if (package.TotalFileSize > 0 && actualLength != package.TotalFileSize)
                    {
                        failure = new LinkLengthMismatchException(string.Format(
                            "下载完成但长度不符（期望 {0} 字节，实际 {1} 字节），疑似直链已过期返回了错误页。",
                            package.TotalFileSize, actualLength));
                    }
                    else
                    {
                        lastTotalBytes = package.TotalFileSize;
                        break;
                    }
                }
                // First failure sizes the budget by file size at an assumed 2 MiB/s; later
                // failures use the observed average, bytes on disk divided by total elapsed time,
                // once over 5 s have passed.
                if (!linkRefreshBudgetGrown)
                {
                    linkRefreshBudgetGrown = true;
                    maxLinkRefreshes = ComputeMaxLinkRefreshes(package.TotalFileSize, 0);
                }
                else
                {
                    double overallElapsed = overallClock.Elapsed.TotalSeconds;
                    long doneBytes = TryFileLength(job.Dest);
                    if (overallElapsed > 5 && doneBytes > 0)
                        maxLinkRefreshes = ComputeMaxLinkRefreshes(package.TotalFileSize, doneBytes / overallElapsed);
                }

                // A pass under 30 s counts as a quick failure; any longer pass resets the streak.
                if (sw.Elapsed.TotalSeconds < QuickFailWindowSeconds) quickFailStreak++;
                else quickFailStreak = 0;

                var reason = ClassifyLinkError(failure);
                bool repeatedStall = failure is ChunkStalledException && stallRefreshedOnce;
                // Retry only a link-related failure, with a refresher, fewer than three quick
                // fails in a row, budget left, and no repeat stall.
                if (reason == LinkRefreshReason.None
                    || job.LinkRefresher == null
                    || quickFailStreak >= MaxQuickFailStreak
                    || linkRefreshes >= maxLinkRefreshes
                    || repeatedStall)
                {
                    lastError = failure;
                    break;
                }

                linkRefreshes++;
                if (failure is ChunkStalledException) stallRefreshedOnce = true;
                if (log != null)
                    log(string.Format("直链{0}，正在重新取链（第 {1}/{2} 次）…",
                        DescribeRefreshReason(reason), linkRefreshes, maxLinkRefreshes));
                string? fresh = null;
                try
                {
                    fresh = await job.LinkRefresher(cancel).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    cancelledOut = true;
                    break;
                }
                catch (Exception rex)
                {
                    if (log != null) log("重新取链失败：" + rex.Message);
                }
                if (!string.IsNullOrEmpty(fresh))
                {
                    currentUrl = fresh!;
                    // After a single-link refresh the pool is emptied, so later heals get links
                    // only from the refresher callbacks.
                    lock (linkPoolGate) { linkPool.Clear(); linkPoolCursor = 0; }
                }
                else
                {
                    // No new link means the last failure is final.
                    if (log != null) log("重新取链没有拿到新地址，放弃自愈。");
                    lastError = failure;
                    break;
                }
            }

            // Package is released once, after the loop, whatever ended it.
            DisposePackageQuietly(package);
            package = null;
            overallClock.Stop();

            if (cancelledOut)
                return new DownloadResult { Ok = false, Message = "已取消" };

            if (lastError != null)
            {
                log?.Invoke("融合引擎失败：" + lastError.Message);
                return new DownloadResult { Ok = false, Message = DescribeFailure(lastError) };
            }
            // Second length check on the real file; an expected size of zero skips it.
            long expected = lastTotalBytes;
            long actual = -1;
            try
            {
                var fi = new FileInfo(job.Dest);
                if (fi.Exists) actual = fi.Length;
            }
            catch (Exception fex)
            {
                log?.Invoke("融合引擎长度校验读文件失败：" + fex.Message);
            }
            if (expected > 0 && actual != expected)
            {
                log?.Invoke(string.Format("融合引擎长度不符：期望 {0}，实际 {1}",
                    expected, actual));
                return new DownloadResult
                {
                    Ok = false,
                    Message = string.Format("下载完成但文件长度不符（期望 {0} 字节，实际 {1} 字节），已保留续传信息，请重试。",
                        expected, actual < 0 ? 0 : actual)
                };
            }

            // Example: 1 GiB in 100 s reports an average of 10.24 MB/s; very short runs or empty
            // files report no speed.
            double elapsed = overallClock.Elapsed.TotalSeconds;
            string msg = elapsed > 0.1 && actual > 0
                ? string.Format("平均 {0:0.00} MB/s", actual / 1048576.0 / elapsed)
                : "";
            return new DownloadResult { Ok = true, Message = msg };
        }

        /// <summary>
        /// Also reconfigures process-wide singletons (global rate limit, HTTP/2 AIMD and stream
        /// target), so each call resets them for every user.
        /// </summary>
        private static DownloadConfiguration BuildOptions(DownloadJob job, int eff, StorageMode storageMode, long sequentialWindowBytes,
            string? expectedMd5, string? expectedSha1, string? expectedSha256, LinkByteCounter? linkCounter)
        {
            GlobalRateLimiter.Instance.SetRate(job.MaxTotalSpeedBytes);
            H2ChunkTransport.EnableAimd(job.UseH2 && job.MaxTotalSpeedBytes > 0);
            if (job.UseH2) H2ChunkTransport.SetTargetStreams(eff);
            var req = new RequestConfiguration();
            if (!string.IsNullOrEmpty(job.UserAgent)) req.UserAgent = job.UserAgent;
            if (!string.IsNullOrEmpty(job.Referer)) req.Referer = job.Referer;
            string? cookie = job.Cookie;
            // The provider's cookie replaces job.Cookie; if it throws or returns empty, the static
            // cookie is kept.
            if (job.CookieProvider != null)
            {
                try
                {
                    var c = job.CookieProvider();
                    if (!string.IsNullOrEmpty(c)) cookie = c;
                }
                catch
                {

                }
            }
            if (!string.IsNullOrEmpty(cookie)) req.Headers["Cookie"] = cookie!;
            if (!string.IsNullOrEmpty(job.Origin)) req.Headers["Origin"] = job.Origin!;
            req.Accept = "*/*";
            // Extra headers cannot override Cookie, User-Agent, Referer, Origin or Accept,
            // compared case-insensitively; those come only from dedicated fields.
            if (job.ExtraHeaders != null)
            {
                foreach (var kv in job.ExtraHeaders)
                {
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    if (string.Equals(kv.Key, "Cookie", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(kv.Key, "User-Agent", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(kv.Key, "Referer", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(kv.Key, "Origin", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(kv.Key, "Accept", StringComparison.OrdinalIgnoreCase)) continue;
                    req.Headers[kv.Key] = kv.Value;
                }
            }
            req.Timeout = 15000;

            // Sequential storage without an explicit window gets a window sized from the thread
            // count.
            long seqWindow = sequentialWindowBytes;
            if (storageMode == StorageMode.Sequential && seqWindow <= 0)
                seqWindow = DownloadSizing.SequentialWindowBytes(eff);

            // Disk type drives the memory buffer cap and write batching, which is enabled only for
            // drives treated as HDD.
            bool hdd = DiskMedia.TreatsAsHdd(job.Dest);
            long bufferCap = DownloadSizing.MemoryBufferBytes(hdd);

            // Chunk count equals parallel count, so each worker starts with one chunk. Transport
            // priority is HTTP/2, then OpenSSL, then plain HTTP.
            return new DownloadConfiguration
            {
                ParallelDownload = true,
                ChunkCount = eff,
                ParallelCount = eff,
                MaximumMemoryBufferBytes = bufferCap,
                MaximumBytesPerSecond = job.MaxTotalSpeedBytes,

                BufferBlockSize = 64 * 1024,
                Timeout = 15000,
                RequestConfiguration = req,
                Transport = job.UseH2
                    ? (IChunkTransport)H2ChunkTransport.Instance
                    : job.UseOpenSsl
                        ? (IChunkTransport)OpenSslChunkTransport.Instance
                        : HttpChunkTransport.Instance,
                Planner = AdaptiveChunkPlanner.Instance,
                StorageMode = storageMode,
                SequentialWindowBytes = seqWindow,
                ReserveStorageSpaceBeforeStartingDownload = true,
                EnableSlowChunkPreemption = true,
                EnablePlaybackPriority = true,
                TailRefillMinBytes = 64 * 1024,
                LowestSpeedLimit = job.UseH2
                    ? H2SlowFloorBps
                    : (job.SlowFloorBps > 0 ? job.SlowFloorBps : 16 * 1024),
                LowestSpeedLimitSeconds = 10,
                MaxSpeedReconnects = 3,
                SlowReconnectDelayMs = 0,
                OverallSlowMinSamples = 4,
                OverallSlowHoldMs = 30000,


                PreemptEndgameInflight = 3,


                PreemptMinBps = job.UseH2 ? H2SlowFloorBps : 12 * 1024,



                PreemptSpeedRatio = job.UseH2 ? 0.01 : 0.34,
                DynamicSlowRatio = job.UseH2 ? 0.0 : 0.50,
                ResumeStore = FileResumeStore.Instance,
                Validator = IfRangeValidator.Instance,

                TrustExpectedHash = DownloadSizing.TrustsExpectedHash(job.PanKind),
                QuickVerify = !job.StrictVerify,
                SourceKey = job.SourceKey ?? "",
                ExpectedMd5 = expectedMd5 ?? job.Md5,
                ExpectedSha1 = expectedSha1 ?? job.Sha1,
                ExpectedSha256 = expectedSha256 ?? job.Sha256,

                BatchMaxCount = hdd ? 512 : 0,
                BatchMaxBytes = hdd ? 64L * 1024 * 1024 : 0,


                IsDeleteRemoveRequested = () => job.DeleteAndRemoveRequested,
                RangeDowngrade = new RangeDowngradeGate(),
                AlternateUrls = job.AlternateUrls,
                LinkCounter = linkCounter,
                LinkRefresher = job.LinkRefresher
            };
        }

        /// <summary>
        /// Polls every 25 ms and calls Pause or Resume only on a change of state; applied starts
        /// false, so a token already paused pauses at once. Ends when stop is cancelled, whose
        /// exception from Task.Delay is swallowed.
        /// </summary>
        private static async Task WatchPauseAsync(DownloadService service, PauseToken? pause, CancellationToken stop)
        {
            if (pause == null) return;
            bool applied = false;
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    bool want = pause.IsPaused;
                    if (want != applied)
                    {
                        try
                        {
                            if (want) service.Pause(); else service.Resume();
                            applied = want;
                        }
                        catch { }
                    }
                    await Task.Delay(25, stop).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Dedicated exception types map directly; otherwise the status comes from a WebException
        /// response or an "HTTP nnn" pattern in the message, e.g. "HTTP 403 Forbidden" gives
        /// Forbidden. 404 and all other codes give None.
        /// </summary>
        private static LinkRefreshReason ClassifyLinkError(Exception? ex)
        {
            if (ex == null) return LinkRefreshReason.None;
            if (ex is LinkLengthMismatchException) return LinkRefreshReason.LengthMismatch;
            if (ex is ChunkStalledException) return LinkRefreshReason.Stalled;

            int status = 0;
            if (ex is WebException we && we.Response is HttpWebResponse hr) status = (int)hr.StatusCode;
            if (status == 0)
            {

                var m = Regex.Match(ex.Message ?? "", @"HTTP\s+(\d{3})");
                if (m.Success) int.TryParse(m.Groups[1].Value, out status);
            }

            switch (status)
            {
                case 401: return LinkRefreshReason.Unauthorized;
                case 403: return LinkRefreshReason.Forbidden;
                case 410: return LinkRefreshReason.Gone;
                case 412: return LinkRefreshReason.PreconditionFailed;
                default: return LinkRefreshReason.None;
            }
        }

        /// <summary>
        /// Log phrase for each refresh reason.
        /// </summary>
        private static string DescribeRefreshReason(LinkRefreshReason reason)
        {
            switch (reason)
            {
                case LinkRefreshReason.Unauthorized: return "HTTP 401 未授权";
                case LinkRefreshReason.Forbidden: return "HTTP 403 签名过期/防盗链";
                case LinkRefreshReason.Gone: return "HTTP 410 直链已失效";
                case LinkRefreshReason.PreconditionFailed: return "HTTP 412 前置条件失败";
                case LinkRefreshReason.LengthMismatch: return "返回内容不是文件（疑似错误页）";
                case LinkRefreshReason.Stalled: return "长时间没有任何数据（直链疑似已失效）";
                default: return "非签名类错误";
            }
        }

        /// <summary>
        /// Returns an empty string for null, empty or unparseable URLs.
        /// </summary>
        private static string HostOf(string? url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            try { return new Uri(url!).Host ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// True when the main URL has a host and every alternate with a parseable host shares it;
        /// unparseable alternates are ignored.
        /// </summary>
        private static bool AllLinksOneHost(DownloadJob? job)
        {
            if (job == null) return false;
            string main = HostOf(job.Url);
            if (string.IsNullOrEmpty(main)) return false;
            if (job.AlternateUrls != null)
                foreach (var a in job.AlternateUrls)
                {
                    string h = HostOf(a);
                    if (!string.IsNullOrEmpty(h) && h != main) return false;
                }
            return true;
        }

        /// <summary>
        /// Never for an unset or future issue time. With an expiry: refresh when 60 s or less
        /// remain, or when under a quarter of a life over 120 s remains; e.g. life 600 s with 140 s
        /// left gives true since 140 &lt; 150. Without one: refresh past 75% of the TTL, 225 s for
        /// 300 s.
        /// </summary>
        public static bool NeedsLinkRefresh(DateTime issuedUtc, DateTime nowUtc,
            int ttlSeconds = 0, long? urlExpiresUnix = null)
        {
            if (issuedUtc == default) return false;
            double age = (nowUtc - issuedUtc).TotalSeconds;
            if (age <= 0) return false;
            if (urlExpiresUnix is long exp)
            {

                long now = new DateTimeOffset(nowUtc, TimeSpan.Zero).ToUnixTimeSeconds();
                long issued = new DateTimeOffset(issuedUtc, TimeSpan.Zero).ToUnixTimeSeconds();
                long remain = exp - now;
                if (remain <= 60) return true;
                long life = exp - issued;
                if (life > 120 && remain < life * 0.25) return true;
                return false;
            }

            if (ttlSeconds <= 0) ttlSeconds = LinkTtlSeconds;
            return age > ttlSeconds * 0.75;
        }

        /// <summary>
        /// Tries a whole batch first and stores it in job.AlternateUrls so DownloadAsync builds its
        /// pool from it, then a single link. Any exception is logged and null returned, meaning
        /// keep the original URL.
        /// </summary>
        private static async Task<string?> RefreshAgedLinkAsync(DownloadJob job,
            CancellationToken cancel, Action<string>? log)
        {
            if (job == null || cancel.IsCancellationRequested) return null;
            DateTime now = DateTime.UtcNow;
            if (!NeedsLinkRefresh(job.UrlIssuedUtc, now, LinkTtlSeconds, job.UrlExpiresUnix)) return null;
            double age = (now - job.UrlIssuedUtc).TotalSeconds;
            string reason;
            if (job.UrlExpiresUnix is long exp)
            {
                long remain = exp - new DateTimeOffset(now, TimeSpan.Zero).ToUnixTimeSeconds();
                reason = $"链龄 {(int)age} 秒，直链只剩 {remain} 秒有效期，开跑前先换链";
            }
            else
            {
                reason = $"链龄 {(int)age} 秒已超过直链有效期（{LinkTtlSeconds} 秒）的 75%，开跑前先换链";
            }

            if (job.AlternateUrlsRefresher != null)
            {
                try
                {
                    var fresh = await job.AlternateUrlsRefresher(cancel).ConfigureAwait(false);
                    if (fresh != null && fresh.Count > 0 && !string.IsNullOrWhiteSpace(fresh[0]))
                    {
                        job.AlternateUrls = fresh;
                        log?.Invoke(reason + $"（整批 {fresh.Count} 条）");
                        return fresh[0];
                    }
                }
                catch (Exception rex) { log?.Invoke("链龄超限，整批换链失败：" + rex.Message); }
            }

            if (job.LinkRefresher == null) return null;
            try
            {
                string? fresh = await job.LinkRefresher(cancel).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(fresh))
                {
                    log?.Invoke(reason);
                    return fresh;
                }
                log?.Invoke("链龄超限，但重新取链没拿到新地址，继续用原链");
            }
            catch (Exception ex) { log?.Invoke("链龄超限，换链失败：" + ex.Message + "，继续用原链"); }
            return null;
        }

        /// <summary>
        /// 2 MiB/s; used by ComputeMaxLinkRefreshes before any speed is measured.
        /// </summary>
        private const double AssumedBytesPerSecond = 2.0 * 1024 * 1024;

        /// <summary>
        /// Upper bound on the link refresh budget.
        /// </summary>
        private const int MaxLinkRefreshesCap = 400;

        private const int MaxQuickFailStreak = 3;

        private const double QuickFailWindowSeconds = 30;

        private const int LinkTtlSeconds = 300;

        /// <summary>
        /// One refresh per 75% of a link's life worth of bytes, plus one, clamped to 5..400. At 2
        /// MiB/s a link covers 471,859,200 bytes, so 10 GiB gives 22 + 1 = 23.
        /// </summary>
        private static int ComputeMaxLinkRefreshes(long totalBytes, double bytesPerSecond)
        {
            if (totalBytes <= 0) return MaxLinkRefreshes;
            double bps = bytesPerSecond > 0 ? bytesPerSecond : AssumedBytesPerSecond;
            double spanSec = bps * LinkTtlSeconds * 0.75;
            if (spanSec < 1) spanSec = 1;
            long n = (long)(totalBytes / spanSec) + 1;
            if (n < MaxLinkRefreshes) n = MaxLinkRefreshes;
            if (n > MaxLinkRefreshesCap) n = MaxLinkRefreshesCap;
            return (int)n;
        }

        /// <summary>
        /// -1 for a missing file or any error reading its metadata.
        /// </summary>
        private static long TryFileLength(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                return fi.Exists ? fi.Length : -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Dispose errors are swallowed so cleanup never masks the result.
        /// </summary>
        private static void DisposePackageQuietly(DownloadPackage? package)
        {
            if (package == null) return;
            try { package.Dispose(); } catch { }
        }

        
        private static bool IsTransportIoError(Exception ex)
        {
            return RetryPolicy.IsTransportIo(ex);
        }

        /// <summary>
        /// FileNotFoundException and FileLoadException derive from IOException, so they are tested
        /// before the IOException branch and reported as missing runtime files. Other IO errors
        /// split into transport drops and disk write failures.
        /// </summary>
        private static string DescribeFailure(Exception ex)
        {
            if (ex is WebException we)
            {
                if (we.Response is HttpWebResponse hr)
                {
                    int code = (int)hr.StatusCode;
                    if (code == 401 || code == 403) return $"HTTP {code}：直链已失效或没有权限，请重新取链。";
                    if (code == 404 || code == 410) return $"HTTP {code}：文件在服务器上已不存在。";
                    return $"HTTP {code}：{hr.StatusDescription}";
                }
                switch (we.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                        return "域名解析失败，请检查网络或代理设置。";
                    case WebExceptionStatus.ConnectFailure:
                        return "无法连接下载服务器，请检查网络或代理设置。";
                    case WebExceptionStatus.Timeout:
                        return "连接下载服务器超时，请稍后重试。";
                    case WebExceptionStatus.TrustFailure:
                        return "HTTPS 证书校验失败，网络可能被劫持。";
                    case WebExceptionStatus.SecureChannelFailure:
                        return "TLS 握手失败，请检查系统时间或代理设置。";
                }
                if (we.InnerException != null && !string.IsNullOrEmpty(we.InnerException.Message))
                    return "下载失败：" + we.InnerException.Message;
                return "下载失败：" + (string.IsNullOrEmpty(we.Message) ? "网络错误" : we.Message);
            }
            if (ex is InvalidDataException) return "内容校验失败：" + ex.Message;
            if (ex is FileNotFoundException || ex is FileLoadException || ex is BadImageFormatException || ex is TypeLoadException)
                return "缺少运行库文件：" + ex.Message + "（安装包可能不完整，请重新解压后重试）";
            if (ex is IOException)
            {
                if (IsTransportIoError(ex))
                    return "下载中断：网络连接被服务端或中间设备断开（" + ex.Message +
                        "）。已下载部分会保留，可直接重试续传。";
                return "写盘失败：" + ex.Message;
            }
            string text = ex.Message;
            if (string.IsNullOrEmpty(text)) return "下载失败（无错误信息）";
            return text;
        }
    }
}
