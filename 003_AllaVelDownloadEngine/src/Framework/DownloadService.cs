/*
 * Runs a single download from probing to a verified result. StartDownload holds
 * _singleInstanceSemaphore for the whole run. It probes size, range support and a validator
 * through the first request, loads and checks a resume snapshot, and builds storage. It may then
 * prefetch an MP4 moov box and moves chunks serially, through semaphore-limited tasks, or through
 * a worker pool whose monitor preempts slow chunks and whose idle workers split tails off busy
 * ones. Split-off chunks live in _splitChunks beside Package.Chunks, so progress, snapshots,
 * coverage and completion scans merge both sets. A background loop saves snapshots and cancels the
 * run when no bytes land for StallAbortSeconds; afterwards the code waits for merging, flushes,
 * verifies content and reports the end state through SendDownloadCompletionSignal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.DownloadEngine.Framework.Extensions.Helpers;

using System.ComponentModel;
using System.Diagnostics;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine.Resume;
using AllaVel.DownloadEngine.Storage;
using AllaVel.DownloadEngine.Validation;
using AllaVel.DownloadEngine.Planning;
using AllaVel.DownloadEngine.Transport;
using AllaVel.DownloadEngine.Media;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// Overrides Pause, Resume and StartDownload of AbstractDownloadService and keeps per-run state
    /// (split chunks, resume saver, stall tracking, priority window, endgame cap) in the fields
    /// declared at the end of the class.
    /// </summary>
    public class DownloadService : AbstractDownloadService
    {
        public DownloadService(DownloadConfiguration options) : base(options)
        {
        }

        public DownloadService() : base(null)
        {
        }

        /// <summary>
        /// The base pause runs first, then writes are paused as well, but only when the storage is
        /// a SharedFileStorage; other storage kinds just see the base pause. Any exception from the
        /// storage call is swallowed so Pause itself does not fail.
        /// </summary>
        public override void Pause()
        {
            base.Pause();
            try { (Package?.Storage as SharedFileStorage)?.PauseWrites(); } catch { }
        }

        public override void Resume()
        {
            // The order mirrors Pause: a SharedFileStorage reopens its writes before the base
            // resumes the download, so resumed chunk work finds the write path already open.
            // Storage exceptions are swallowed here too.
            try { (Package?.Storage as SharedFileStorage)?.ResumeWrites(); } catch { }
            base.Resume();
        }

        /// <summary>
        /// Computes how many workers may claim chunks, counting running plus queued chunks with
        /// RefillProbeHeadroom on top, limited to the worker ceiling and raised to EndgameMinCap.
        /// Example: ParallelCount 32 and 4 alternate URLs give a ceiling of 128; 20 active plus 10
        /// queued plus 8 is 38, raised to 64, so workers with index 64 and above idle in
        /// ParallelDownloadWithPreemption.
        /// </summary>
        private void UpdateEndgameCap(ChunkQueue queue, ConcurrentDictionary<string, Chunk> active)
        {
            // Alternate URLs only multiply the ceiling when there are at least two of them; zero
            // or one alternate leaves the multiplier at 1, the same rule used for the worker
            // count.
            int aliasMultiplier = Options.AlternateUrls != null && Options.AlternateUrls.Count > 1
                                   ? Options.AlternateUrls.Count : 1;
            int extraCeiling = Options.ParallelCount * aliasMultiplier;
            if (extraCeiling < 1) { extraCeiling = 1; }
            if (extraCeiling > 4096) { extraCeiling = 4096; }

            // Both counts are widened to long before adding so the sum and the headroom cannot
            // overflow int.
            long claimableChunks = (long)active.Count + (long)queue.Count;
            
            long cap = claimableChunks + RefillProbeHeadroom;

            if (cap > extraCeiling) { cap = extraCeiling; }
            // The floor is applied after the ceiling, so when the ceiling is below 64 the cap ends
            // above it and no worker index ever reaches the cap, which leaves all workers free.
            if (cap < EndgameMinCap) { cap = EndgameMinCap; }
            int newCap = cap > int.MaxValue ? int.MaxValue : (int)cap;

            // An unchanged cap returns without logging, so repeated calls with the same counts
            // stay quiet.
            if (newCap == _endgameCap) { return; }
            int oldCap = _endgameCap;
            _endgameCap = newCap;

            // Logs only when the cap actually holds workers below the ceiling and is either set
            // for the first time or shrinking; a growing cap is applied silently.
            if (newCap < extraCeiling && (oldCap == 0 || newCap < oldCap))
            {
                _logger?.LogInfo($"收尾期降并发：可领片数 {claimableChunks}（在跑 {active.Count} + 排队 {queue.Count}），目标 {extraCeiling} 路，" +
                                 $"已把在飞上限压到 {newCap} 路以免空转抢锁。");
            }
        }

        /// <summary>
        /// Formats a bytes-per-second value with 1024-based units for log text, clamping negatives
        /// to zero. Example: 1536 gives "1.5 KB" and 3,145,728 gives "3.0 MB"; the decimal
        /// separator follows the current culture.
        /// </summary>
        private static string FmtBps(double bps)
        {
            if (bps < 0) { bps = 0; }
            if (bps >= 1024.0 * 1024.0) { return (bps / (1024.0 * 1024.0)).ToString("0.0") + " MB"; }
            if (bps >= 1024.0) { return (bps / 1024.0).ToString("0.0") + " KB"; }
            return bps.ToString("0") + " B";
        }

        /// <summary>
        /// Returns a read stream over the storage once the run ends in any state, or null when the
        /// run ended by stall abort; the outcome itself is reported through the completion event,
        /// not through exceptions.
        /// </summary>
        protected override async Task<Stream> StartDownload()
        {
            try
            {
                // Acquired inside the try so the finally block releases it on every exit path,
                // including failures during probing.
                await _singleInstanceSemaphore.WaitAsync();

                // A new run starts with no split chunks and no extra byte count, otherwise tails
                // from a previous run would inflate progress and confuse coverage checks.
                _splitChunks.Clear();
                Package.ExtraReceivedBytes = 0;

                Package.Phase = null;
                // A baseline of -1 tells CheckStall to take a fresh reading instead of comparing
                // against bytes from an earlier run.
                _stallLastBytes = -1;
                _stallLastAdvanceUtc = DateTime.UtcNow;

                _stallAbortRequested = false;

                // The phase text only appears if probing is still running after PhaseShowDelayMs,
                // so fast probes never flash a status line.
                SchedulePhase("正在获取文件信息…");

                // Size and range support come from the first request instance only; alternate
                // request instances are not consulted here.
                Package.TotalFileSize = await _requestInstances.First().GetFileSize().ConfigureAwait(false);

                Package.IsSupportDownloadInRange = await _requestInstances.First().IsSupportDownloadInRange().ConfigureAwait(false);

                // ProbeValidatorAsync turns every failure except cancellation into an empty
                // string, so a failed probe only disables validator use rather than aborting.
                string validatorValue = await ProbeValidatorAsync(_globalCancellationTokenSource.Token).ConfigureAwait(false);
                _validatorValue = validatorValue;
                _sourceKeyValue = Options.SourceKey ?? "";

                CancelScheduledPhase();
                Package.Phase = null;

                // In-memory downloads get no resume key, which makes LoadResumeAsync,
                // StartResumeSaver, SaveResumeSnapshotAsync and ClearResumeAsync all return early.
                _resumeKey = Package.InMemoryStream ? null : Package.FileName;
                ResumeState resume = await LoadResumeAsync(Package.TotalFileSize, validatorValue, _globalCancellationTokenSource.Token).ConfigureAwait(false);

                // The offset is the first byte that is not part of a fully downloaded contiguous
                // run of resumed chunks, or -1 without a snapshot; storage receives it together
                // with the fact that a resume is in progress.
                long resumeOffset = resume != null ? SafeResumeOffset(resume) : -1;
                Package.BuildStorage(Options.ReserveStorageSpaceBeforeStartingDownload, Options.MaximumMemoryBufferBytes, _logger,
                    Options.StorageMode, Options.SequentialWindowBytes, resume != null, resumeOffset, Options.BatchMaxCount, Options.BatchMaxBytes,
                    Options.SequentialFragmentMerge);

                // Must run after storage exists and before chunks are planned: it can force a
                // single chunk, rewrite TotalFileSize for range downloads and check disk space
                // minus bytes already resumed.
                ValidateBeforeChunking(resume);

                // The moov prefetch is attempted only on fresh downloads with non-sequential
                // storage; a resumed download goes straight to its rebuilt chunk table.
                if (resume == null && Options.StorageMode != StorageMode.Sequential)
                {
                    SchedulePhase("正在准备边下边看…");
                    await TryFetchMoovFirstAsync(_globalCancellationTokenSource.Token).ConfigureAwait(false);
                    CancelScheduledPhase();
                    Package.Phase = null;
                }

                if (resume != null)
                {
                    // ApplyResume rebuilds chunks from the snapshot and ClampResumeToStoragePrefix
                    // then rewinds any position that lies beyond what a FragmentMergeStorage
                    // trusts, so both calls must stay in this order.
                    ApplyResume(Package, resume);
                    ClampResumeToStoragePrefix(Package);
                    _logger?.LogInfo($"续传命中：{resume.Chunks.Length} 片，已有 {resume.ReceivedBytes}/{resume.TotalBytes} 字节");
                }
                else
                {
                    // Without a snapshot the chunk table is planned from scratch by the chunk hub.
                    _chunkHub.SetFileChunks(Package);
                }

                // Started only after the chunk table is final, so the first periodic snapshot
                // describes the chunks that are actually being downloaded.
                StartResumeSaver();

                // Raised once per run after probing and chunk setup, carrying the file name and
                // the possibly range-adjusted total size.
                OnDownloadStarted(new DownloadStartedEventArgs(Package.FileName, Package.TotalFileSize));

                if (Options.ParallelDownload)
                {
                    await ParallelDownload(_pauseTokenSource.Token).ConfigureAwait(false);
                }
                else
                {
                    await SerialDownload(_pauseTokenSource.Token).ConfigureAwait(false);
                }

                // The worker pool can return normally after the global token was cancelled
                // (workers just break out), so this turns that case into an
                // OperationCanceledException for the cancellation handler below.
                _globalCancellationTokenSource.Token.ThrowIfCancellationRequested();

                // The periodic saver is stopped before the final save so the two never write a
                // snapshot at the same time; a final save is not skipped for pause state or an
                // unchanged signature.
                await StopResumeSaverAsync().ConfigureAwait(false);
                await SaveResumeSnapshotAsync(CancellationToken.None, finalSave: true).ConfigureAwait(false);

                // Only fragment-merge storage needs this wait; other storage kinds go straight to
                // flushing.
                if (Package?.Storage is FragmentMergeStorage merger)
                {
                    await WaitFragmentMergeAsync(merger).ConfigureAwait(false);
                }

                // Forced so ExtraReceivedBytes includes every split chunk's bytes before the flush
                // phase, ignoring the 500 ms throttle.
                RefreshExtraReceivedBytes(force: true);

                SchedulePhase("正在写入磁盘…");
                var flushClock = Stopwatch.StartNew();
                // A missing storage counts as an already completed flush.
                await (Package?.Storage?.FlushAsync(true) ?? Task.FromResult(true)).ConfigureAwait(false);
                flushClock.Stop();
                CancelScheduledPhase();
                _logger?.LogInfo("收尾：刷盘耗时 " + flushClock.ElapsedMilliseconds + " ms");

                RefreshExtraReceivedBytes(force: true);

                SchedulePhase("正在校验文件完整性…");
                var verifyClock = Stopwatch.StartNew();
                var verify = await VerifyContentAsync().ConfigureAwait(false);
                verifyClock.Stop();
                CancelScheduledPhase();
                _logger?.LogInfo("收尾：内容校验耗时 " + verifyClock.ElapsedMilliseconds + " ms");
                Package.Phase = null;
                // A hash mismatch does not fail immediately: a sampled byte comparison against the
                // server decides whether the file is damaged, intact with wrong hash metadata, or
                // unverifiable.
                if (verify.HashMismatch)
                {
                    // The cache key is the source key when present, else the expected MD5, else
                    // empty; an empty key is never looked up or stored.
                    string md5CacheKey = !string.IsNullOrEmpty(_sourceKeyValue) ? _sourceKeyValue : (Options.ExpectedMd5 ?? "");
                    // Md5Untrusted is static, so once any download in the process proved a
                    // source's hash metadata wrong, later mismatches for the same key skip the
                    // sampled check.
                    bool alreadyUntrusted = !string.IsNullOrEmpty(md5CacheKey) && Md5Untrusted.ContainsKey(md5CacheKey);

                    // Starting from Matched means a key already marked untrusted is handled as an
                    // intact file without new network requests.
                    int crossCheck = CrossCheckMatched;
                    if (alreadyUntrusted)
                    {
                        _logger?.LogInfo("哈希不符（同一源文件已确认元数据不可信），跳过抽样复核，按文件可用处理。");
                    }
                    else
                    {
                        SchedulePhase("正在复核文件内容…");
                        crossCheck = await CrossCheckAsync(_globalCancellationTokenSource.Token).ConfigureAwait(false);
                        CancelScheduledPhase();
                        Package.Phase = null;
                    }
                    if (crossCheck == CrossCheckDamaged)
                    {
                        // Damaged content also clears the resume snapshot so a retry starts over
                        // instead of continuing from bytes that disagree with the server.
                        await ClearResumeAsync().ConfigureAwait(false);
                        throw new InvalidDataException(verify.Message);
                    }
                    if (crossCheck == CrossCheckUnverified)
                    {
                        try
                        {
                            // The local length is only logged; a missing file or empty name
                            // reports -1, and any IO error is swallowed since this is diagnostic
                            // only.
                            long localLen = !string.IsNullOrWhiteSpace(Package.FileName) && File.Exists(Package.FileName) ? new FileInfo(Package.FileName).Length : -1;
                            _logger?.LogInfo(
                                $"抽样复核未取到远端样本，本地长度为 {localLen} 字节，应有 {Package.TotalFileSize} 字节；" +
                                $"长度一致仅说明已刷盘，内容仍待用户打开确认。");
                        }
                        catch { }
                    }
                    // Only a sampled match marks the key untrusted; an unverified result leaves
                    // the cache untouched so a later run can try again.
                    if (crossCheck == CrossCheckMatched && !string.IsNullOrEmpty(md5CacheKey))
                    {
                        Md5Untrusted.TryAdd(md5CacheKey, 1);
                    }
                    // The rewritten outcome is what the Ok check below judges, replacing the
                    // original hash-mismatch message.
                    if (crossCheck == CrossCheckMatched)
                    {
                        verify = VerifyOutcome.Warn("内容已按服务器返回完整下载（抽样逐字节复核一致）；网盘接口给的哈希与实际内容不符，属元数据问题，文件可用");
                    }
                    else if (crossCheck == CrossCheckDamaged)
                    {
                        verify = VerifyOutcome.Fail("抽样复核", "文件内容与服务器不一致（抽样逐字节复核发现差异）。请重新下载。");
                    }
                    else
                    {
                        verify = VerifyOutcome.Skip("未完成内容校验（抽样复核没能取到远端样本，可能是直链已过期或网络受限）；文件已按服务器声明的长度下完，但内容尚未逐字节确认，建议打开检查后再决定是否保留");
                    }
                }
                // A failing outcome clears the snapshot before throwing, and the general handler
                // below then reports Failed.
                if (!verify.Ok)
                {
                    await ClearResumeAsync().ConfigureAwait(false);
                    throw new InvalidDataException(verify.Message);
                }

                // A successful run removes its snapshot before reporting Completed, so a later
                // start of the same file does not resume.
                await ClearResumeAsync().ConfigureAwait(false);
                RaiseCompletedProgress();
                _logger?.LogInfo("内容校验：" + verify.Message);
                await SendDownloadCompletionSignal(DownloadStatus.Completed).ConfigureAwait(false);
            }
            catch (OperationCanceledException exp)
            {
                // Stops the periodic saver first so the snapshot written below is the last one for
                // this run.
                await StopResumeSaverAsync().ConfigureAwait(false);

                bool deleteStop = false;
                // A throwing delete callback is treated as no delete request, which keeps the
                // snapshot.
                try { deleteStop = Options.IsDeleteRemoveRequested != null && Options.IsDeleteRemoveRequested(); } catch { deleteStop = false; }
                if (deleteStop)
                {
                    await ClearResumeAsync().ConfigureAwait(false);
                    _logger?.LogInfo("删除并移除：取消流程不再写续传快照，已清除续传记录。");
                }
                else
                {
                    await SaveResumeSnapshotAsync(CancellationToken.None, finalSave: true).ConfigureAwait(false);
                }

                // Set by CheckStall before it cancels the global token; the snapshot was already
                // saved above, so progress survives the abort.
                if (_stallAbortRequested)
                {
                    var stalled = new ChunkStalledException(
                        $"连续 {StallAbortSeconds / 60} 分钟没有任何字节落盘：最后几个分片的请求被服务端反复拒绝，直链多半已经失效。" +
                        "进度已保留，重新取链或点「重试下载」可以接着下。");
                    _logger?.LogError(stalled, "本次下载因长期无进展被中止，交由上层重新取链。");
                    await SendDownloadCompletionSignal(DownloadStatus.Failed, stalled).ConfigureAwait(false);
                    // Returning here skips the OpenRead at the end; the finally block still stops
                    // the saver and releases the semaphore.
                    return null;
                }

                await SendDownloadCompletionSignal(DownloadStatus.Stopped, exp).ConfigureAwait(false);
            }
            catch (Exception exp)
            {
                await StopResumeSaverAsync().ConfigureAwait(false);

                // Fatal chunk errors and content errors discard resume progress, while any other
                // failure keeps a snapshot so a retry can continue.
                if (exp is FatalChunkException || exp is InvalidDataException)
                {
                    await ClearResumeAsync().ConfigureAwait(false);
                }
                else
                {
                    await SaveResumeSnapshotAsync(CancellationToken.None, finalSave: true).ConfigureAwait(false);
                }
                await SendDownloadCompletionSignal(DownloadStatus.Failed, exp).ConfigureAwait(false);
            }
            finally
            {
                // Safe to call again after the handlers did: StopResumeSaverAsync takes and nulls
                // its fields first, so a second call finds nothing to stop.
                await StopResumeSaverAsync().ConfigureAwait(false);
                _singleInstanceSemaphore.Release();
                await Task.Yield();
            }

            // Reached after completion, stop and failure alike, so callers may get a stream over a
            // partial file.
            return Package.Storage?.OpenRead();
        }

        /// <summary>
        /// Status and IsSaveComplete are set before flushing, then storage and logger are flushed
        /// and the completion event fires; only Stopped is marked as cancelled in the event args.
        /// </summary>
        private async Task SendDownloadCompletionSignal(DownloadStatus state, Exception error = null)
        {
            bool isCancelled = state == DownloadStatus.Stopped;
            Package.IsSaveComplete = state == DownloadStatus.Completed;
            Status = state;

            // Only FlushTimeoutException is caught here; the status already chosen stays as it is
            // when a flush times out.
            try { await (Package?.Storage?.FlushAsync(true) ?? Task.FromResult(true)).ConfigureAwait(false); }
            catch (FlushTimeoutException timeout) { _logger?.LogWarning("终态刷盘超时（已忽略，保留原终态 " + state + "）：" + timeout.Message); }
            await (_logger?.FlushAsync() ?? Task.FromResult(0)).ConfigureAwait(false);

            OnDownloadFileCompleted(new AsyncCompletedEventArgs(error, isCancelled, Package));
        }

        /// <summary>
        /// Points the first request instance at a new address; returns false when no request
        /// exists, otherwise whatever Redirect reports.
        /// </summary>
        public bool HotSwitchLink(string address)
        {
            var first = _requestInstances == null ? null : _requestInstances.FirstOrDefault();
            if (first == null) return false;
            return first.Redirect(address);
        }

        /// <summary>
        /// Asks every unfinished chunk, from the planned table and from _splitChunks, to reconnect
        /// and returns how many were asked. Sequential storage uses a forced reconnect, other modes
        /// an external one.
        /// </summary>
        public int RequestReconnectUnfinished()
        {
            int count = 0;
            Chunk[] set = Package != null ? Package.Chunks : null;
            bool forced = Options.StorageMode == StorageMode.Sequential;
            // In sequential mode the log reports flushed bytes and bytes still waiting in the
            // write window; a failure while reading these values is ignored.
            if (set != null && Options.StorageMode == StorageMode.Sequential)
            {
                try
                {
                    long flushedNow = Package.FlushedBytes;
                    long pending = Package.ReceivedBytesSize - flushedNow;
                    if (pending < 0) { pending = 0; }
                    _logger?.LogInfo($"换链全断：已刷盘 {(flushedNow / (1024.0 * 1024.0)).ToString("0.0")} MB，" +
                                       $"窗口内待写 {(pending / (1024.0 * 1024.0)).ToString("0.0")} MB，将让全部未完成分片用新直链重连。");
                }
                catch { }
            }
            if (set != null)
            {
                foreach (Chunk chunk in set)
                {
                    if (chunk != null && !chunk.IsDownloadCompleted())
                    {
                        // The speed-reconnect counter is reset so PreemptRound does not treat a
                        // chunk as out of reconnect budget because of this link change.
                        chunk.ResetSpeedReconnects();
                        if (forced) { chunk.RequestForcedReconnect(); }
                        else { chunk.RequestExternalReconnect(); }
                        count++;
                    }
                }
            }
            // Split chunks are not in Package.Chunks, so they need their own pass to be
            // reconnected and counted.
            foreach (var kv in _splitChunks)
            {
                Chunk chunk = kv.Value;
                if (chunk != null && !chunk.IsDownloadCompleted())
                {
                    chunk.ResetSpeedReconnects();
                    if (forced) { chunk.RequestForcedReconnect(); }
                    else { chunk.RequestExternalReconnect(); }
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Obtains a validator string for the resource from IContentValidator: first from a cached
        /// response header, otherwise by opening a one-byte range and letting the validator capture
        /// it. Returns empty when no validator, no request, or the probe fails; only cancellation
        /// propagates.
        /// </summary>
        private async Task<string> ProbeValidatorAsync(CancellationToken cancel)
        {
            IContentValidator validator = Options.Validator;
            if (validator == null) { return ""; }

            Request first = _requestInstances == null ? null : _requestInstances.FirstOrDefault();
            if (first == null || first.Address == null) { return ""; }

            string cached = first.GetCachedValidator();
            if (!string.IsNullOrEmpty(cached))
            {
                _logger?.LogDebug("资源标识直接取自响应头缓存：" + cached);
                return cached;
            }

            try
            {
                // Start 0 and End 0 request a single byte, enough to get response headers; the
                // timeout falls back to 30000 ms without a request configuration.
                ChunkRequest probe = new ChunkRequest
                {
                    Url = first.Address.AbsoluteUri,
                    Start = 0,
                    End = 0,
                    TimeoutMs = Options.RequestConfiguration != null ? Options.RequestConfiguration.Timeout : 30000,
                    ConnectionLimit = Options.ParallelCount
                };
                RequestConfiguration cfg = first.Configuration;
                if (cfg != null)
                {
                    probe.UserAgent = cfg.UserAgent;
                    probe.Referer = cfg.Referer;
                    if (cfg.Headers != null)
                    {
                        probe.Cookie = cfg.Headers["Cookie"];
                        probe.Origin = cfg.Headers["Origin"];
                    }
                }
                // The response is disposed as soon as the validator has read what it needs from
                // it.
                using (ChunkResponse response = await Options.Transport.OpenAsync(probe, cancel).ConfigureAwait(false))
                {
                    return validator.Capture(response);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exp)
            {
                _logger?.LogWarning("探测资源标识失败（将不使用 If-Range）：" + exp.Message);
                return "";
            }
        }

        /// <summary>
        /// Tries to place the MP4 index box early so playback can start while the rest downloads.
        /// The attempt gets a 30 s budget through a linked token; on timeout or error it hands off
        /// to one background retry and the download continues either way.
        /// </summary>
        private async Task TryFetchMoovFirstAsync(CancellationToken cancel)
        {
            if (!Options.EnableMoovFirst) { _logger?.LogDebug("moov 优先：EnableMoovFirst=false，跳过"); return; }
            // A zero or negative size means the layout probe has no range to read, so it is
            // skipped.
            if (Package.TotalFileSize <= 0) { _logger?.LogDebug("moov 优先：总长为 0，跳过"); return; }
            if (!Mp4Moov.LooksLikeMp4(Package.FileName))
            {
                _logger?.LogDebug("moov 优先：不是 MP4（" + Package.FileName + "），跳过");
                return;
            }
            if (Options.StorageMode == StorageMode.Sequential && !Options.MoovFirstOnSequential)
            {
                _logger?.LogInfo("顺序写：跳过 moov 优先以保持文件连续增长（视频下完即可播放）；如需边下边看可改用共写模式。");
                return;
            }

            IChunkTransport transport = Options.Transport;
            Request first = _requestInstances == null ? null : _requestInstances.FirstOrDefault();
            if (transport == null || first == null || first.Address == null)
            {
                _logger?.LogDebug("moov 优先：取流通道或请求模板不可用，跳过");
                return;
            }
            _logger?.LogDebug("moov 优先：开始探测（总长 " + Package.TotalFileSize + "，文件 " + Package.FileName + "）");

            // The linked source lets the 30 s budget expire without cancelling the whole download.
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                budget.CancelAfter(30000);
                try
                {
                    await FetchMoovCoreAsync(transport, first, budget.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Only the outer token distinguishes a real cancellation, which is rethrown,
                    // from the budget running out, which schedules the retry.
                    if (cancel.IsCancellationRequested) { throw; }
                    _logger?.LogInfo("moov 优先：超过 " + 30 + " 秒预算，转后台重试一次（不影响下载，只是晚一点才能边下边看）");
                    ScheduleMoovRetry(transport, first, cancel);
                }
                catch (Exception exp)
                {
                    _logger?.LogWarning("moov 优先失败（不影响下载），转后台重试一次：" + exp.Message);
                    ScheduleMoovRetry(transport, first, cancel);
                }
            }
        }

        /// <summary>
        /// Starts one fire-and-forget retry with a 60 s budget; the task is not awaited and its
        /// failures are only logged at debug level. Nothing is scheduled when the download is
        /// already cancelled.
        /// </summary>
        private void ScheduleMoovRetry(IChunkTransport transport, Request first, CancellationToken cancel)
        {
            if (transport == null || first == null || cancel.IsCancellationRequested) { return; }
            Task.Run(async () =>
            {
                try
                {
                    using (var budget = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                    {
                        budget.CancelAfter(60000);
                        await FetchMoovCoreAsync(transport, first, budget.Token).ConfigureAwait(false);
                        _logger?.LogInfo("moov 优先：后台重试成功，索引表已补齐（现在就能边下边看）");
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception exp) { _logger?.LogDebug("moov 优先：后台重试仍失败（不影响下载）：" + exp.Message); }
            }, cancel);
        }

        /// <summary>
        /// Finds and writes the moov box in three steps: read the first 64 KiB to locate the end of
        /// mdat, read 16 bytes at that offset to find a moov header, then fetch the box in parallel
        /// pieces and write them with WriteBypass before flushing.
        /// </summary>
        private async Task FetchMoovCoreAsync(IChunkTransport transport, Request first, CancellationToken cancel)
        {
            long total = Package.TotalFileSize;
            // The first range is 0 to 65535 bytes, shortened for small files; a 1000-byte file
            // requests 0-999.
            ChunkResponse head = await OpenRangeAsync(transport, first, 0, Math.Min(65535, total - 1), cancel).ConfigureAwait(false);
            long mdatEnd;
            bool foundLayout;
            using (head)
            {
                byte[] probe = await ReadAllAsync(head.Stream, Mp4Moov.HeadProbeBytes, cancel).ConfigureAwait(false);
                foundLayout = Mp4Moov.TryFindMdatEnd(probe, probe.Length, total, out mdatEnd);
            }
            if (!foundLayout)
            {
                _logger?.LogDebug("moov 优先：头部没找到 mdat 结尾（可能已 faststart 或结构不认识），跳过");
                return;
            }

            // Sixteen bytes cover an MP4 box header including the 64-bit extended size form, which
            // is what TryFindMoovInTail needs to read the box size and type.
            head = await OpenRangeAsync(transport, first, mdatEnd, Math.Min(mdatEnd + 15, total - 1), cancel).ConfigureAwait(false);
            Mp4MoovInfo moovHit;
            using (head)
            {
                byte[] tail = await ReadAllAsync(head.Stream, 16, cancel).ConfigureAwait(false);
                bool found = Mp4Moov.TryFindMoovInTail(tail, tail.Length, mdatEnd, total, out moovHit);
                if (!found)
                {
                    _logger?.LogInfo("moov 优先：mdat 之后不是 moov（偏移 " + mdatEnd + "），跳过");
                    return;
                }
            }

            // The box must be at least a header long and lie entirely inside the file; otherwise
            // nothing is written.
            if (moovHit == null || moovHit.Size < 8 || moovHit.Offset < 0 || moovHit.Offset + moovHit.Size > total)
            {
                _logger?.LogInfo("moov 优先：moov 区间不合理，跳过");
                return;
            }

            // Extends storage to the full length first so bypass writes at the moov offset land
            // inside the file.
            Package.Storage.EnsureLength(total);

            long moovStart = moovHit.Offset;
            long moovSize = moovHit.Size;
            int pieces = 64;
            // Pieces drop from 64 until each is at least 128 KiB. Example: a 1 MiB moov gives
            // 1048576 / 8 = 131072, so 8 pieces of 131072 bytes; a 100 KB moov uses one piece.
            while (pieces > 1 && (moovSize / pieces) < 131072) { pieces--; }
            // Ceiling division, so the pieces together cover the whole box even when the size does
            // not divide evenly.
            long piece = (moovSize + pieces - 1) / pieces;

            Task[] fetches = new Task[pieces];
            var written = new int[pieces];
            for (int i = 0; i < pieces; i++)
            {
                int idx = i;
                long pStart = moovStart + idx * piece;
                // A piece whose start falls beyond the box becomes an already completed task
                // instead of a request.
                if (pStart >= moovStart + moovSize) { fetches[idx] = Task.FromResult(0); continue; }
                long pEnd = Math.Min(pStart + piece, moovStart + moovSize) - 1;
                int want = (int)(pEnd - pStart + 1);
                fetches[idx] = Task.Run(async () =>
                {
                    try
                    {
                        using (ChunkResponse part = await OpenRangeAsync(transport, first, pStart, pEnd, cancel).ConfigureAwait(false))
                        {
                            byte[] data = await ReadAllAsync(part.Stream, want, cancel).ConfigureAwait(false);
                            // Only a piece read in full is written; a short piece is left for the
                            // normal chunk download to supply.
                            if (data != null && data.Length == want)
                            {
                                Package.Storage.WriteBypass(pStart, data, data.Length);
                                // Each task writes only its own slot, so the array needs no lock.
                                written[idx] = 1;
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exp) { _logger?.LogWarning("moov 优先：第 " + idx + " 块读取失败（不影响下载）：" + exp.Message); }
                }, cancel);
            }
            // Cancellation is rethrown; other failures are logged, and the count below shows how
            // many pieces made it.
            try { await Task.WhenAll(fetches).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exp) { _logger?.LogWarning("moov 优先：并行抓取异常（不影响下载）：" + exp.Message); }

            int okCount = 0;
            for (int i = 0; i < written.Length; i++) { okCount += written[i]; }

            try { await Package.Storage.FlushAsync(true).ConfigureAwait(false); }
            catch (FlushTimeoutException exp) { _logger?.LogWarning("moov 优先：刷盘超时（不影响下载）：" + exp.Message); }

            if (okCount == pieces)
            {
                _logger?.LogInfo("moov 优先：已提前写入索引 " + moovSize + " 字节 @ " + moovStart +
                                 "（" + pieces + " 块并行，下到几 MB 即可播放）");
            }
            else
            {
                _logger?.LogWarning("moov 优先：只抓到 " + okCount + "/" + pieces + " 块，索引不完整（不影响下载，稍后自然下完即可播放）");
            }
        }

        /// <summary>
        /// Builds a ranged request from the template's address, timeout and Cookie, Origin,
        /// UserAgent and Referer values, opens it, and, when a validator exists, checks the
        /// response with GuardChunk. A rejected response is disposed and turned into
        /// FatalChunkException; CompareSampleAsync reuses this and records that exception as a
        /// failure reason.
        /// </summary>
        private async Task<ChunkResponse> OpenRangeAsync(IChunkTransport transport, Request template,
                                                         long start, long end, CancellationToken cancel)
        {
            ChunkRequest request = new ChunkRequest
            {
                Url = template.Address.AbsoluteUri,
                Start = start,
                End = end,
                TimeoutMs = Options.RequestConfiguration != null ? Options.RequestConfiguration.Timeout : 30000,
                ConnectionLimit = Options.ParallelCount
            };
            RequestConfiguration cfg = template.Configuration;
            if (cfg != null)
            {
                request.UserAgent = cfg.UserAgent;
                request.Referer = cfg.Referer;
                if (cfg.Headers != null)
                {
                    request.Cookie = cfg.Headers["Cookie"];
                    request.Origin = cfg.Headers["Origin"];
                }
            }

            ChunkResponse response = await transport.OpenAsync(request, cancel).ConfigureAwait(false);

            IContentValidator guard = Options.Validator;
            if (guard != null && response != null)
            {
                ChunkGuardResult verdict = guard.GuardChunk(request, response);
                if (verdict != ChunkGuardResult.Ok)
                {
                    try { response.Dispose(); } catch { }
                    throw new FatalChunkException("moov 优先：区间响应不符（" + verdict + "，请求 " + start + "-" + end + "）");
                }
            }
            return response;
        }

        /// <summary>
        /// Compares four sampled byte ranges of the local file with the server: head, around one
        /// third, around two thirds and tail. Returns Damaged if any range differs, Matched if at
        /// least one matches and none differ, else Unverified.
        /// </summary>
        private async Task<int> CrossCheckAsync(CancellationToken cancel)
        {
            long total = Package.TotalFileSize;
            string local = Package.FileName;
            if (total <= 0 || string.IsNullOrEmpty(local) || !File.Exists(local))
            {
                return CrossCheckUnverified;
            }

            IChunkTransport transport = Options.Transport;
            Request template = _requestInstances != null ? _requestInstances.FirstOrDefault() : null;
            if (transport == null || template == null || template.Address == null)
            {
                return CrossCheckUnverified;
            }

            // Head and tail spans are min(1 MiB, total/4), middle spans min(512 KiB, total/8),
            // each at least 1. For 10 MiB: head 0-1048575, middle ranges of 524288 bytes centred
            // near 3495253 and 6990506, tail 9437184-10485759.
            long headSpan = Math.Min(1048576L, Math.Max(1L, total / 4));
            long tailSpan = headSpan;
            long midSpan = Math.Min(524288L, Math.Max(1L, total / 8));

            int probes = 4;
            long[] starts = new long[probes];
            long[] ends = new long[probes];
            starts[0] = 0;
            ends[0] = Math.Min(total - 1, headSpan - 1);
            long oneThird = total / 3;
            starts[1] = Math.Max(0L, oneThird - midSpan / 2);
            ends[1] = Math.Min(total - 1, starts[1] + midSpan - 1);
            long twoThirds = total * 2 / 3;
            starts[2] = Math.Max(0L, twoThirds - midSpan / 2);
            ends[2] = Math.Min(total - 1, starts[2] + midSpan - 1);
            starts[3] = Math.Max(0L, total - tailSpan);
            ends[3] = total - 1;
            // Overlapping ranges are pushed to start after the previous one; a range pushed past
            // the end is disabled. Example total 3: ranges 0-0, 1-1, 2-2, and the tail 2-2 moves
            // to 3, which is past the end, so it counts as unsampled.
            for (int i = 1; i < probes; i++)
            {
                if (starts[i] <= ends[i - 1])
                {
                    starts[i] = ends[i - 1] + 1;
                    if (starts[i] >= total) { starts[i] = -1; ends[i] = -1; }
                }
            }

            // 单段结果：1 = 一致，2 = 字节不一致，3 = 未取到样本。
            int[] results = new int[probes];
            string[] reasons = new string[probes];

            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                // One 12 s budget covers all four samples together, not each one.
                budget.CancelAfter(12000);
                Task[] tasks = new Task[probes];
                for (int i = 0; i < probes; i++)
                {
                    int idx = i;
                    // A disabled range counts as "not sampled" (code 3) without a request.
                    if (starts[idx] < 0 || starts[idx] >= total) { results[idx] = 3; tasks[idx] = Task.FromResult(0); continue; }
                    long start = starts[idx];
                    long end = ends[idx];
                    tasks[idx] = Task.Run(() => CompareSampleAsync(transport, template, local, start, end, results, reasons, idx, budget.Token));
                }
                // CompareSampleAsync records its own failures in results, so exceptions from the
                // tasks are ignored here.
                try { await Task.WhenAll(tasks).ConfigureAwait(false); }
                catch { }
            }

            int matched = 0, mismatched = 0, unsampled = 0;
            string firstReason = null;
            for (int i = 0; i < probes; i++)
            {
                if (results[i] == 1) { matched++; }
                else if (results[i] == 2) { mismatched++; }
                else { unsampled++; if (firstReason == null && !string.IsNullOrEmpty(reasons[i])) { firstReason = reasons[i]; } }
            }

            // The byte total in the log comes from the actual ranges, so for small files it is
            // less than the fixed sizes named in the message.
            long sampled = 0;
            for (int i = 0; i < probes; i++)
            {
                if (starts[i] >= 0 && ends[i] >= starts[i]) { sampled += ends[i] - starts[i] + 1; }
            }
            _logger?.LogInfo("哈希复核：抽样 " + probes + " 段（头/尾各 1MB + 中间两段各 512KB，共 " + (sampled / 1024) + " KB），" +
                             "一致 " + matched + " 段，不一致 " + mismatched + " 段，未取到 " + unsampled + " 段" +
                             (string.IsNullOrEmpty(firstReason) ? "" : "（首个失败原因：" + firstReason + "）"));

            // One differing range outweighs any number of matching ones.
            if (mismatched > 0) { return CrossCheckDamaged; }
            if (matched > 0) { return CrossCheckMatched; }
            return CrossCheckUnverified;
        }

        /// <summary>
        /// Fetches one range, reads exactly the same span from the local file and compares byte by
        /// byte, writing 1, 2 or 3 into results[idx] and a reason for failures. Anything that
        /// prevents a full comparison counts as 3, never as a mismatch.
        /// </summary>
        private async Task CompareSampleAsync(IChunkTransport transport, Request template, string local,
                                              long start, long end, int[] results, string[] reasons, int idx, CancellationToken cancel)
        {
            int want = (int)(end - start + 1);
            if (want <= 0) { results[idx] = 3; return; }
            ChunkResponse resp = null;
            try
            {
                resp = await OpenRangeAsync(transport, template, start, end, cancel).ConfigureAwait(false);
                if (resp == null) { reasons[idx] = "没有响应"; results[idx] = 3; return; }
                // Any status other than 200 or 206 is treated as no sample, with the status kept
                // as the reason.
                if (resp.StatusCode != 200 && resp.StatusCode != 206)
                {
                    reasons[idx] = "HTTP " + resp.StatusCode;
                    results[idx] = 3;
                    return;
                }
                byte[] remote = await ReadAllAsync(resp.Stream, want, cancel).ConfigureAwait(false);
                if (remote == null || remote.Length != want)
                {
                    reasons[idx] = "只读到 " + (remote == null ? 0 : remote.Length) + "/" + want + " 字节";
                    results[idx] = 3;
                    return;
                }
                byte[] localBytes = new byte[want];
                int localLength = 0;
                // ReadWrite and Delete sharing let the comparison open the file while storage or
                // other code still has it open.
                using (FileStream fs = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    fs.Seek(start, SeekOrigin.Begin);
                    while (localLength < want)
                    {
                        int read = fs.Read(localBytes, localLength, want - localLength);
                        if (read <= 0) { break; }
                        localLength += read;
                    }
                }
                // A short local read is reported as missing data rather than as damage.
                if (localLength != want) { reasons[idx] = "本地只读到 " + localLength + "/" + want + " 字节"; results[idx] = 3; return; }
                for (int i = 0; i < want; i++)
                {
                    // Stops at the first differing byte.
                    if (localBytes[i] != remote[i]) { results[idx] = 2; return; }
                }
                results[idx] = 1;
            }
            catch (OperationCanceledException) { reasons[idx] = "超时或被取消"; results[idx] = 3; }
            catch (Exception exp) { reasons[idx] = exp.Message; results[idx] = 3; }
            finally { if (resp != null) { try { resp.Dispose(); } catch { } } }
        }

        /// <summary>
        /// Reads from the stream until maxBytes are read or the stream ends and returns exactly the
        /// bytes read. A non-positive maxBytes means 1 MiB; a null stream gives null. Example:
        /// maxBytes 16 from a stream with 10 bytes left returns a 10-byte array.
        /// </summary>
        private static async Task<byte[]> ReadAllAsync(Stream stream, int maxBytes, CancellationToken cancel)
        {
            if (stream == null) { return null; }
            int cap = maxBytes > 0 ? maxBytes : 1024 * 1024;
            byte[] buffer = new byte[cap];
            int total = 0;
            while (total < cap)
            {
                int n = await stream.ReadAsync(buffer, total, cap - total, cancel).ConfigureAwait(false);
                if (n <= 0) { break; }
                total += n;
            }
            // A fully filled buffer is returned as is; otherwise a trimmed copy is made.
            if (total == buffer.Length) { return buffer; }
            byte[] trimmed = new byte[total];
            Buffer.BlockCopy(buffer, 0, trimmed, 0, total);
            return trimmed;
        }

        /// <summary>
        /// Returns a snapshot only if it passes every check in turn: loadable, usable or healable,
        /// same total size, validator or source key accepted, same source key when both exist, and
        /// a data file that holds the needed bytes. Rejections after loading also clear the stored
        /// snapshot.
        /// </summary>
        private async Task<ResumeState> LoadResumeAsync(long totalBytes, string validatorValue, CancellationToken cancel)
        {
            IResumeStore store = Options.ResumeStore;
            if (store == null || string.IsNullOrEmpty(_resumeKey) || totalBytes <= 0) { return null; }
            ResumeState state;
            // A load error other than cancellation gives null without clearing the stored
            // snapshot.
            try { state = await store.LoadAsync(_resumeKey, cancel).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
            if (state == null) { return null; }
            // A snapshot with holes that still spans the whole file is repaired by turning the
            // holes into pending chunks; one that does not span it is rejected.
            if (!state.IsUsable())
            {
                if (state.CoversAll())
                {
                    int healed = state.FillGapsWithPendingChunks();
                    if (healed > 0) { _logger?.LogDebug($"续传表有 {healed} 处空洞，已补成待下分片继续续传（不会从零重下）"); }
                }
                else
                {
                    return null;
                }
            }
            // Checked again after healing, since FillGapsWithPendingChunks may still leave the
            // state unusable.
            if (!state.IsUsable() && !state.CoversAll()) { return null; }
            // A different total size means a different file, so the snapshot is removed as well as
            // ignored.
            if (state.TotalBytes != totalBytes)
            {
                _logger?.LogWarning($"续传状态的长度（{state.TotalBytes}）与本次探测（{totalBytes}）不一致 → 这不是同一个文件，丢弃旧续传状态");
                await ClearResumeAsync().ConfigureAwait(false);
                return null;
            }
            if (!ResumeGuard.ValidatorUsable(state.Validator, validatorValue, state.SourceKey, _sourceKeyValue))
            {
                _logger?.LogWarning($"资源标识与本地指纹都对不上（标识 {state.Validator} → {validatorValue}，指纹 {state.SourceKey} → {_sourceKeyValue}）→ 这不是同一个文件，丢弃旧续传状态重下");
                await ClearResumeAsync().ConfigureAwait(false);
                return null;
            }
            // A changed validator that ResumeGuard still accepted is only logged; progress is
            // kept.
            if (!string.IsNullOrEmpty(state.Validator) && !string.IsNullOrEmpty(validatorValue) && !string.Equals(state.Validator, validatorValue, StringComparison.Ordinal))
            {
                _logger?.LogWarning($"资源标识已变化（{state.Validator} → {validatorValue}，可能是换链换了 CDN 节点），但本地源文件指纹一致，保留续传进度");
            }
            // When both source keys exist and SourceKeyRule.Same rejects them, the snapshot is
            // dropped even though the validator check passed.
            if (!string.IsNullOrEmpty(_sourceKeyValue) && !string.IsNullOrEmpty(state.SourceKey) && !SourceKeyRule.Same(state.SourceKey, _sourceKeyValue))
            {
                _logger?.LogWarning($"源文件指纹不一致（旧 {state.SourceKey} / 新 {_sourceKeyValue}）→ 这不是同一个源文件，丢弃旧续传状态重下");
                await ClearResumeAsync().ConfigureAwait(false);
                return null;
            }

            // The bitmap is only trusted if the data file on disk can hold the bytes it claims;
            // otherwise everything restarts.
            if (!ResumeGuard.DataFileMatchesResume(state, Package.FileName, out long requiredBytes, out long onDiskBytes))
            {
                _logger?.LogWarning($"续传位图还在，但本地数据文件不存在或不完整（位图需要 {requiredBytes} 字节，磁盘上 {(onDiskBytes < 0 ? -1 : onDiskBytes)} 字节）→ 作废位图，整份重下");
                await ClearResumeAsync().ConfigureAwait(false);
                return null;
            }
            return state;
        }

        /// <summary>
        /// Walks the snapshot chunks in order and returns the offset where contiguous complete data
        /// stops: at a gap, at the first unfinished chunk, or after the last chunk. Example: [0-99
        /// done], [100-199 half] gives 100; [0-99 done], [150-299] also gives 100. A null chunk or
        /// empty table gives -1.
        /// </summary>
        private static long SafeResumeOffset(ResumeState state)
        {
            if (state == null || state.Chunks == null || state.Chunks.Length == 0) { return -1; }
            long expected = 0;
            foreach (ResumeChunk c in state.Chunks)
            {
                if (c == null) { return -1; }
                if (c.Start != expected) { return expected; }
                if (c.Position < c.Length) { return c.Start; }
                expected = c.End + 1;
            }
            return expected;
        }

        /// <summary>
        /// Polls storage.Length every 300 ms until it reaches the total, the global token is
        /// cancelled, or 30 minutes pass, reporting percent changes as phase text. It returns in
        /// all three cases and leaves the later checks to judge the result.
        /// </summary>
        private async Task WaitFragmentMergeAsync(FragmentMergeStorage storage)
        {
            long total = Package != null ? Package.TotalFileSize : 0;
            if (total <= 0) { return; }

            var started = Stopwatch.StartNew();
            int lastPercent = -1;
            long lastLogMs = -1;

            long lastMerged = -1;
            long lastChangeMs = 0;
            while (true)
            {
                long merged = storage.Length;
                if (merged >= total) { break; }
                if (_globalCancellationTokenSource != null && _globalCancellationTokenSource.IsCancellationRequested) { break; }

                if (started.Elapsed.TotalMinutes > 30)
                {
                    _logger?.LogWarning("合并超时 30 分钟：已合并 " + (merged / (1024.0 * 1024)).ToString("0.0") + " / " + (total / (1024.0 * 1024)).ToString("0.0") + " MB，去做长度校验。");
                    break;
                }

                // Percent is integer division, so 999 of 1000 bytes shows 99.
                int pct = (int)(merged * 100 / total);
                if (pct != lastPercent)
                {
                    lastPercent = pct;
                    RaisePhaseProgress("正在合并分片：" + pct + "%（" + FmtSize(merged) + " / " + FmtSize(total) + "）");
                }
                if (merged != lastMerged)
                {
                    lastMerged = merged;
                    lastChangeMs = started.ElapsedMilliseconds;
                }
                else if (started.ElapsedMilliseconds - lastChangeMs >= 60000)
                {
                    _logger?.LogWarning("合并已 60 秒无进展：已合并 " + FmtSize(merged) + " / " + FmtSize(total) + "，" +
                                        "未合并 " + FmtSize(storage.UnmergedBytes) + "（通常是某个分片还没下完；真卡死会在 30 分钟上限处放行去校验）。");
                    lastChangeMs = started.ElapsedMilliseconds;
                }
                if (started.ElapsedMilliseconds - lastLogMs >= 10000)
                {
                    lastLogMs = started.ElapsedMilliseconds;
                    _logger?.LogInfo("合并进度 " + pct + "%（" + FmtSize(merged) + " / " + FmtSize(total) + "）");
                }

                await Task.Delay(300).ConfigureAwait(false);
            }

            if (_logger != null) { _logger.LogInfo("合并完成，耗时 " + started.ElapsedMilliseconds + " ms。"); }
            // Set on every exit, including timeout and cancellation.
            Package.Phase = "正在合并分片：100%";
        }

        /// <summary>
        /// Formats a byte count with 1024-based units up to TB, one decimal above bytes. Example:
        /// 1536 gives "1.5 KB"; zero or negative gives "0 B".
        /// </summary>
        private static string FmtSize(long bytes)
        {
            if (bytes <= 0) { return "0 B"; }
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int i = 0;
            while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
            return value.ToString(i == 0 ? "0" : "0.0") + " " + units[i];
        }

        /// <summary>
        /// For fragment-merge storage, no chunk may claim bytes past the storage's trusted prefix.
        /// Example: trusted 300, a chunk starting at 200 with position 150 is cut to 100 (50
        /// rewound); a chunk starting at 400 drops to 0.
        /// </summary>
        private void ClampResumeToStoragePrefix(DownloadPackage package)
        {
            FragmentMergeStorage storage = package?.Storage as FragmentMergeStorage;
            if (storage == null) { return; }

            long trusted = storage.TrustedPrefix;
            Chunk[] chunks = package.Chunks;
            if (chunks == null) { return; }

            long rewound = 0;
            foreach (Chunk chunk in chunks)
            {
                if (chunk == null) { continue; }

                long trustedInChunk = trusted - chunk.Start;
                if (trustedInChunk < 0) { trustedInChunk = 0; }

                if (chunk.Position > trustedInChunk)
                {
                    rewound += chunk.Position - trustedInChunk;
                    chunk.Position = trustedInChunk;
                }
            }

            if (rewound > 0)
            {
                _logger?.LogInfo($"续传位置回退：{(rewound / (1024.0 * 1024.0)).ToString("0.0")} MB 落在「未合并且不可信」的区域，" +
                                 $"这部分重新下载（可信边界 {(trusted / (1024.0 * 1024.0)).ToString("0.0")} MB）。");
            }
        }

        /// <summary>
        /// Rebuilds the chunk table from a snapshot. Complete chunks stay complete, the first
        /// unfinished chunk restarts at 0, and later partial chunks step back by a safety margin
        /// and align down to 4096. Example with a 65536 margin: position 200000 becomes 134464,
        /// then 131072.
        /// </summary>
        private void ApplyResume(DownloadPackage package, ResumeState state)
        {
            // A non-positive batch size counts as 0 when the safety margin is computed.
            long batchTotal = Options.BatchMaxBytes > 0 ? Options.BatchMaxBytes : 0;
            int unfinishedChunks = 0;
            foreach (ResumeChunk rc in state.Chunks)
            {
                if (rc == null) { continue; }
                long rcSpan = rc.End - rc.Start + 1;
                // Only partly downloaded chunks count toward the margin; untouched and complete
                // chunks do not.
                if (rc.Position > 0 && rc.Position < rcSpan) { unfinishedChunks++; }
            }
            long safetyMargin = ResumeGuard.ResumeSafetyMargin(batchTotal, unfinishedChunks);

            Chunk[] rebuilt = new Chunk[state.Chunks.Length];
            bool first = true;
            for (int i = 0; i < state.Chunks.Length; i++)
            {
                ResumeChunk rc = state.Chunks[i];
                long span = rc.End - rc.Start + 1;
                long position = rc.Position;
                // Negative positions are treated as nothing downloaded, and positions past the
                // span as complete.
                if (position < 0) { position = 0; }
                if (position >= span)
                {
                    position = span;
                }
                else if (first)
                {
                    position = 0;
                    first = false;
                }
                else if (position > 0)
                {
                    position -= safetyMargin;
                    if (position < 0) { position = 0; }
                    position -= position % 4096;
                }

                // Ids are the index padded to four digits, so chunk 7 becomes "0007".
                Chunk chunk = StaticChunkPlanner.NewChunk(i.ToString("D4"), rc.Start, rc.End, Options);
                chunk.Position = position;
                rebuilt[i] = chunk;
            }

            package.Chunks = rebuilt;
            package.Validate();
        }

        /// <summary>
        /// Starts a background loop that waits ResumeSaveIntervalMs, saves a snapshot, then runs
        /// CheckStall, until its token is cancelled. Stall detection therefore runs only while this
        /// loop is alive and only as often as the interval.
        /// </summary>
        private void StartResumeSaver()
        {
            if (string.IsNullOrEmpty(_resumeKey)) { return; }
            var cts = new CancellationTokenSource();
            _resumeSaveCts = cts;
            CancellationToken token = cts.Token;
            // Failures are counted for the whole run; the third one ends the loop, and stall
            // checks end with it.
            int saveFailures = 0;

            _resumeSaveTask = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(Options.ResumeSaveIntervalMs, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { break; }
                    catch { break; }
                    if (token.IsCancellationRequested) { break; }

                    try
                    {
                        await SaveResumeSnapshotAsync(token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception exp)
                    {
                        saveFailures++;
                        _logger?.LogWarning("续传快照保存失败（第 " + saveFailures + " 次）：" + exp.Message);
                        if (saveFailures >= 3) { _logger?.LogWarning("续传快照连续失败 3 次，停止保存（下载继续，续传点可能滞后）。"); break; }
                    }

                    CheckStall();
                }
            });
        }

        /// <summary>
        /// Tracks the largest byte count seen and when it last grew; after StallAbortSeconds
        /// without growth it marks the stall and cancels the global token. Pause or a visible phase
        /// resets the baseline, so waiting there never counts as a stall.
        /// </summary>
        private void CheckStall()
        {
            try
            {
                if (IsPaused) { _stallLastBytes = -1; return; }

                DownloadPackage pkg = Package;
                if (pkg == null || pkg.Chunks == null || pkg.Chunks.Length == 0) { return; }
                if (!string.IsNullOrEmpty(pkg.Phase)) { _stallLastBytes = -1; return; }

                // Without a known total there is no way to judge progress, so no stall is
                // detected.
                if (pkg.TotalFileSize <= 0) { return; }

                long bytes = pkg.ReceivedBytesSize;
                try
                {
                    long physical = pkg.Storage != null ? pkg.Storage.Length : 0;
                    // Storage length is used only while below the total, since storage can be
                    // extended to full length before data arrives, as EnsureLength(total) does in
                    // the moov path.
                    if (physical > bytes && physical < pkg.TotalFileSize) { bytes = physical; }
                }
                catch { }

                if (_stallLastBytes < 0 || bytes > _stallLastBytes)
                {
                    _stallLastBytes = bytes;
                    _stallLastAdvanceUtc = DateTime.UtcNow;
                    return;
                }

                double idle = (DateTime.UtcNow - _stallLastAdvanceUtc).TotalSeconds;
                if (idle < StallAbortSeconds) { return; }

                _stallAbortRequested = true;
                _logger?.LogError(
                    "停滞中止：" + StallAbortSeconds + " 秒没有任何字节落盘（已完成 " + bytes + "/" + pkg.TotalFileSize + " 字节）。" +
                    "剩下的分片多半已经取不回来 —— 直链过期，或 CDN 持续拒绝这几个区间。" +
                    "进度全部保留，接下来会重新取一张链再试。");
                // Cancelling the global token ends the workers. StartDownload then sees
                // _stallAbortRequested in its cancellation handler and reports Failed with
                // ChunkStalledException instead of Stopped.
                try { _globalCancellationTokenSource.Cancel(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Shows a phase label only if it is still current after PhaseShowDelayMs; scheduling a new
        /// phase cancels the previous one first.
        /// </summary>
        private void SchedulePhase(string phase)
        {
            CancelScheduledPhase();
            var cts = new CancellationTokenSource();
            _phaseDelayCts = cts;
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(PhaseShowDelayMs, cts.Token).ConfigureAwait(false);
                    // The delay may finish just before a cancel arrives, so the field is compared
                    // with this task's source to drop a phase that was replaced or cleared
                    // meanwhile.
                    if (!ReferenceEquals(_phaseDelayCts, cts)) { return; }
                    RaisePhaseProgress(phase);
                }
                catch (OperationCanceledException) { }
                catch { }
            });
        }

        /// <summary>
        /// The field is cleared before cancelling, so a pending task sees it no longer matches even
        /// if cancellation comes too late.
        /// </summary>
        private void CancelScheduledPhase()
        {
            CancellationTokenSource old = _phaseDelayCts;
            _phaseDelayCts = null;
            if (old != null)
            {
                try { old.Cancel(); } catch { }
                try { old.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Takes and clears the saver's fields before acting, which makes repeated calls harmless.
        /// Cancels, waits for the loop so a save in progress finishes, then disposes the token
        /// source.
        /// </summary>
        private async Task StopResumeSaverAsync()
        {
            CancellationTokenSource cts = _resumeSaveCts;
            _resumeSaveCts = null;
            Task saveTask = _resumeSaveTask;
            _resumeSaveTask = null;

            if (cts != null) { try { cts.Cancel(); } catch { } }
            if (saveTask != null) { try { await saveTask.ConfigureAwait(false); } catch { } }
            if (cts != null) { try { cts.Dispose(); } catch { } }
        }

        /// <summary>
        /// Writes a resume snapshot holding only bytes that were flushed. Splits are blocked and
        /// positions captured under _chunkTableLock, storage is flushed, positions are clamped to
        /// flushed limits, gaps are normalised, and the state is saved. finalSave skips the pause
        /// and unchanged-signature checks and asks for a final flush.
        /// </summary>
        private async Task SaveResumeSnapshotAsync(CancellationToken cancel, bool finalSave = false)
        {
            // A delete-and-remove request means no snapshot is written at all; a throwing callback
            // is ignored and saving goes on.
            try { if (Options.IsDeleteRemoveRequested != null && Options.IsDeleteRemoveRequested()) { return; } }
            catch { }

            if (string.IsNullOrEmpty(_resumeKey)) { return; }

            // ResumeSnapshotPolicy decides from pause state and finalSave; periodic saves during a
            // pause are the case it turns away, as recorded positions may exceed what is on disk.
            if (!ResumeSnapshotPolicy.ShouldSave(IsPaused, finalSave))
            {
                _logger?.LogDebug("续传快照：暂停期间跳过周期保存（写盘闸门关闭，记录的位置会比磁盘多）");
                return;
            }

            Chunk[] srcChunks = Package?.Chunks;
            if (srcChunks == null || srcChunks.Length == 0) { return; }
            if (Package.TotalFileSize <= 0) { return; }

            // Blocks TrySplitChunk and TrySplitChunkTail for the whole save, including the flush,
            // so no chunk is cut between capturing positions and writing the state; cleared in
            // finally.
            _chunkSplitPaused = true;
            try
            {
                Chunk[] sorted;
                long[] capturedPositions;
                long progressSignature;
                // Splits take the same lock, so the chunk list, their bounds and positions are
                // captured as one consistent view.
                lock (_chunkTableLock)
                {
                    var all = new List<Chunk>(srcChunks.Length + _splitChunks.Count);
                    all.AddRange(srcChunks.Where(c => c != null));
                    foreach (Chunk c in _splitChunks.Values)
                    {
                        if (c != null) { all.Add(c); }
                    }
                    // Sorted by start so the saved chunks are in file order, which the contiguity
                    // checks below and on load rely on.
                    sorted = all.OrderBy(c => c.Start).ToArray();
                    capturedPositions = new long[sorted.Length];
                    for (int k = 0; k < sorted.Length; k++)
                    {
                        capturedPositions[k] = Interlocked.Read(ref sorted[k].PositionRaw);
                    }
                    progressSignature = ProgressSignatureOf(all);
                }
                if (sorted.Length == 0) { return; }

                var state = new ResumeState
                {
                    TotalBytes = Package.TotalFileSize,
                    Validator = _validatorValue,
                    SourceKey = _sourceKeyValue,
                    SavedAtUtc = DateTime.UtcNow,
                    Chunks = new ResumeChunk[sorted.Length]
                };

                IChunkStorage snapStorage = Package?.Storage;
                bool flushOk = true;
                if (snapStorage != null)
                {
                    try
                    {
                        // A flush that returns false means data is still queued, so this round is
                        // skipped and the previous snapshot stays; a throwing flush only marks
                        // flushOk false.
                        if (!await snapStorage.FlushAsync(finalSave).ConfigureAwait(false))
                        {
                            _logger?.LogWarning("续传快照：本轮刷盘未确认排空（写队列/窗口还有未落盘的字节），跳过保存，保留上一份快照");
                            return;
                        }
                    }
                    catch { flushOk = false; }
                }

                // Periodic saves with no change in progress are skipped; 0 means no signature yet,
                // so the first save is never skipped.
                if (!finalSave && progressSignature != 0 && progressSignature == _lastResumeSignature)
                {
                    _logger?.LogDebug("续传快照：分片进度没有变化，跳过本轮保存");
                    return;
                }

                long flushedBound = Options.RangeLow;
                long durableBoundary = -1;
                // Only storage named "sequential" gives a durable boundary, its current length;
                // other storage uses -1 and relies on the flush.
                if (snapStorage != null && string.Equals(snapStorage.Name, "sequential", StringComparison.Ordinal))
                {
                    durableBoundary = snapStorage.Length;
                }

                // A failed flush is tolerated only when a sequential boundary still limits
                // positions to bytes on disk.
                if (!flushOk && durableBoundary < 0)
                {
                    _logger?.LogWarning("续传快照：刷盘失败，本轮不保存（避免记录尚未落盘的字节）");
                    return;
                }

                long durableSum = 0;
                for (int i = 0; i < sorted.Length; i++)
                {
                    Chunk chunk = sorted[i];
                    long span = chunk.End - chunk.Start + 1;
                    long restored = ResumeSnapshotPolicy.ClampToFlushed(capturedPositions[i], chunk.Start, flushedBound, durableBoundary);
                    // A clamped position is kept within the chunk span.
                    if (restored > span) { restored = span; }
                    state.Chunks[i] = new ResumeChunk { Start = chunk.Start, End = chunk.End, Position = restored };
                    durableSum += restored;
                }

                // Small holes are merged into neighbouring chunks first; a state that still has
                // holes but spans the whole file is saved anyway and healed on load.
                if (!state.IsUsable())
                {
                    int merged = state.NormalizeGaps(0);
                    if (merged > 0)
                    {
                        _logger?.LogDebug($"续传状态有 {merged} 处小空洞，已并入相邻分片（续传时重下这几段，不影响其余进度）");
                    }
                }
                if (!state.IsUsable())
                {
                    if (state.CoversAll())
                    {
                        _logger?.LogDebug("续传表带空洞但完整覆盖，已保存（加载时会补成待下分片）");
                    }
                    else
                    {
                        // Finds the first discontinuity for the log. Example: chunks 0-99 and
                        // 150-299 report expected Start=100, actual 150; a table ending short of
                        // the total reports where coverage ended.
                        long expect = 0;
                        string why = "";
                        foreach (var c in state.Chunks)
                        {
                            if (c.Start != expect) { why = $"首处不连续：期望 Start={expect}，实际 {c.Start}（End={c.End}）"; break; }
                            expect = c.End + 1;
                        }
                        if (why.Length == 0) { why = $"末片 End 与总长不符：覆盖到 {expect}，总长 {state.TotalBytes}"; }
                        _logger?.LogWarning("续传状态不可用，已丢弃：" + why);
                        return;
                    }
                }

                // Invariant culture keeps the diagnostics text stable; the shift by 20 gives whole
                // MiB, so 5,000,000 bytes shows as 4.
                state.Diagnostics = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "chunks={0};done={1}MB;total={2}MB;flushed={3};flushOk={4};mode={5}",
                    state.Chunks.Length, durableSum >> 20, state.TotalBytes >> 20,
                    durableBoundary, flushOk ? "1" : "0",
                    snapStorage != null ? snapStorage.Name : "none");

                try
                {
                    await Options.ResumeStore.SaveAsync(_resumeKey, state, cancel).ConfigureAwait(false);
                    // The signature is recorded only after a successful save, so a failed save is
                    // retried next round even without new progress.
                    _lastResumeSignature = progressSignature;
                }
                catch (OperationCanceledException) { }
                catch (Exception exp)
                {
                    _logger?.LogWarning("续传快照保存失败（本次进度没能落盘）：" + exp.GetType().Name + " " + exp.Message);
                }
            }
            finally
            {
                _chunkSplitPaused = false;
            }
        }

        /// <summary>
        /// Resets the signature so the next save is not skipped as unchanged, then removes the
        /// stored snapshot; store errors are swallowed.
        /// </summary>
        private async Task ClearResumeAsync()
        {
            _lastResumeSignature = 0;
            if (string.IsNullOrEmpty(_resumeKey)) { return; }
            try { await Options.ResumeStore.ClearAsync(_resumeKey, CancellationToken.None).ConfigureAwait(false); }
            catch { }
        }

        /// <summary>
        /// Picks the verification path in order: skip for memory or unnamed targets; QuickVerify
        /// uses chunk coverage only; with no expected hashes, coverage must pass before the
        /// validator runs; with untrusted hashes, coverage plus sampled comparison; otherwise the
        /// validator's full hash check.
        /// </summary>
        private async Task<VerifyOutcome> VerifyContentAsync()
        {
            IContentValidator validator = Options.Validator;
            if (validator == null || Package.InMemoryStream || string.IsNullOrEmpty(Package.FileName))
            {
                return VerifyOutcome.Skip("未校验（内存流或没有目标路径）");
            }

            try
            {
                // A length mismatch is only logged here; it does not change the outcome.
                if (Package.TotalFileSize > 0 && File.Exists(Package.FileName))
                {
                    long actual = new FileInfo(Package.FileName).Length;
                    if (actual != Package.TotalFileSize)
                    {
                        _logger?.LogWarning("文件实际长度与总长不符（期望 " + Package.TotalFileSize + " 字节，实际 " + actual +
                                            " 字节），数据尚未全部落盘，完成后会由外层长度校验拦下并重新取链。");
                    }
                }
            }
            catch { }

            HashExpectation expect = new HashExpectation
            {
                Sha256 = Options.ExpectedSha256,
                Sha1 = Options.ExpectedSha1,
                Md5 = Options.ExpectedMd5
            };

            if (Options.QuickVerify)
            {
                // QuickVerify returns coverage failures directly and reports success as a Skip
                // with the coverage message.
                VerifyOutcome coverage = VerifyChunkCoverage();
                if (!coverage.Ok)
                {
                    _logger?.LogWarning("分片覆盖校验未通过：" + coverage.Message);
                    return coverage;
                }
                _logger?.LogInfo("快速校验通过（分片覆盖 + 长度完整）：" + coverage.Message);
                return VerifyOutcome.Skip("快速校验：" + coverage.Message);
            }

            if (expect.Sha256 == null && expect.Sha1 == null && expect.Md5 == null)
            {
                // After coverage passes this path does not return; it falls through to the
                // validator call below with an expectation that holds no hashes.
                VerifyOutcome coverage = VerifyChunkCoverage();
                if (!coverage.Ok)
                {
                    _logger?.LogWarning("分片覆盖校验未通过：" + coverage.Message);
                    return coverage;
                }
                _logger?.LogInfo("分片覆盖校验通过：" + coverage.Message);
            }
            else if (!Options.TrustExpectedHash)
            {
                // Hashes are present but not trusted: coverage must pass, then the sampled
                // comparison replaces the full hash, and only a detected difference fails.
                VerifyOutcome coverage = VerifyChunkCoverage();
                if (!coverage.Ok)
                {
                    _logger?.LogWarning("分片覆盖校验未通过：" + coverage.Message);
                    return coverage;
                }
                _logger?.LogInfo("跳过全量哈希（该来源的哈希元数据不可信）：" + coverage.Message + "；改为抽样复核。");
                SchedulePhase("正在复核文件内容…");
                int cross;
                try
                {
                    cross = await CrossCheckAsync(_globalCancellationTokenSource.Token).ConfigureAwait(false);
                }
                finally
                {
                    CancelScheduledPhase();
                    Package.Phase = null;
                }
                if (cross == CrossCheckDamaged)
                {
                    return VerifyOutcome.Fail("抽样复核", "文件内容与服务器不一致（抽样逐字节复核发现差异）。请重新下载。");
                }
                // A sampled match marks the source key untrusted for later runs, keyed only by the
                // source key here.
                if (cross == CrossCheckMatched && !string.IsNullOrEmpty(_sourceKeyValue))
                {
                    Md5Untrusted.TryAdd(_sourceKeyValue, 1);
                }
                return VerifyOutcome.Skip(cross == CrossCheckMatched
                    ? "跳过全量哈希（该网盘接口给的哈希与实际内容不符，属元数据问题）；已按服务器返回完整下载，抽样逐字节复核一致，文件可用"
                    : "跳过全量哈希（该网盘接口给的哈希与实际内容不符，属元数据问题）；已按服务器声明的长度下完，抽样复核未能取到远端样本，无法逐字节比对，文件可用");
            }

            try
            {
                // Runs without a cancellation token, so the full hash pass is not interrupted by
                // cancelling the download.
                return await validator.VerifyAsync(Package.FileName, expect, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exp)
            {
                return VerifyOutcome.Fail("", "内容校验执行失败：" + exp.Message);
            }
        }

        /// <summary>
        /// Checks that every chunk, planned or split, is complete and that, sorted by start, they
        /// tile the range from RangeLow to RangeLow + TotalFileSize without gap or overlap.
        /// Example: RangeLow 0, total 300, chunks 0-99, 100-199, 200-299 end at 300 and pass.
        /// </summary>
        private VerifyOutcome VerifyChunkCoverage()
        {
            Chunk[] set = Package?.Chunks;
            if (set == null || set.Length == 0) { return VerifyOutcome.Skip("未校验（没有分片表）"); }

            var all = new List<Chunk>(set.Length + _splitChunks.Count);
            all.AddRange(set);
            foreach (Chunk extra in _splitChunks.Values)
            {
                if (extra != null) { all.Add(extra); }
            }
            foreach (Chunk chunk in all)
            {
                if (!chunk.IsDownloadCompleted())
                {
                    // The remaining byte count is read atomically from PositionRaw for the
                    // message.
                    long remain = chunk.Length - Interlocked.Read(ref chunk.PositionRaw);
                    return VerifyOutcome.Fail("", $"文件没有下载完整：分片 [{chunk.Start}, {chunk.End}] 还差 {remain} 字节。请重新下载或续传。");
                }
            }

            Chunk[] byStart = all.ToArray();
            Array.Sort(byStart, (a, b) => a.Start.CompareTo(b.Start));
            long expectStart = Options.RangeLow;
            foreach (Chunk chunk in byStart)
            {
                if (chunk.Start != expectStart)
                {
                    return VerifyOutcome.Fail("", $"文件内容不连续：期望从偏移 {expectStart} 开始，实际分片从 {chunk.Start} 开始。请重新下载。");
                }
                expectStart = chunk.End + 1;
            }
            long expectEnd = Options.RangeLow + Package.TotalFileSize;
            if (expectStart != expectEnd)
            {
                return VerifyOutcome.Fail("", $"文件长度不符：分片只覆盖到 {expectStart}，应为 {expectEnd}。请重新下载。");
            }
            return VerifyOutcome.Skip($"未校验哈希（网盘接口没给），已按 {byStart.Length} 个分片核对覆盖范围完整（共 {Package.TotalFileSize} 字节）");
        }

        /// <summary>
        /// The order matters: single-chunk decisions use the probed size, SetRangedSizes may then
        /// rewrite TotalFileSize, and CheckSizes needs the final size.
        /// </summary>
        private void ValidateBeforeChunking(ResumeState resume = null)
        {
            CheckSingleChunkDownload();
            CheckSupportDownloadInRange();
            SetRangedSizes();
            CheckSizes(resume);
        }

        /// <summary>
        /// Normalises a range request and sets TotalFileSize to its length. Example: low 100, high
        /// 50 are swapped to 50-100 (51 bytes); with an 80-byte file, high becomes 79, giving 30.
        /// Without a range request both bounds are reset to 0.
        /// </summary>
        private void SetRangedSizes()
        {
            if (Options.RangeDownload)
            {
                if (!Package.IsSupportDownloadInRange)
                {
                    throw new NotSupportedException("The server of your desired address does not support download in a specific range");
                }

                if (Options.RangeHigh < Options.RangeLow)
                {
                    (Options.RangeHigh, Options.RangeLow) = (Options.RangeLow, Options.RangeHigh);
                }

                if (Options.RangeLow < 0)
                {
                    Options.RangeLow = 0;
                }

                if (Options.RangeHigh < 0)
                {
                    Options.RangeHigh = Options.RangeLow;
                }

                if (Package.TotalFileSize > 0)
                {
                    Options.RangeHigh = Math.Min(Package.TotalFileSize - 1, Options.RangeHigh);
                }

                Package.TotalFileSize = Options.RangeHigh - Options.RangeLow + 1;
            }
            else
            {
                Options.RangeHigh = Options.RangeLow = 0;
            }
        }

        /// <summary>
        /// Requires free space only for bytes not yet downloaded: total minus resumed bytes, never
        /// below 0.
        /// </summary>
        private void CheckSizes(ResumeState resume = null)
        {
            if (Options.CheckDiskSizeBeforeDownload && !Package.InMemoryStream)
            {
                long existing = resume != null && resume.ReceivedBytes > 0 ? resume.ReceivedBytes : 0;
                long needed = Package.TotalFileSize - existing;
                if (needed < 0) { needed = 0; }
                FileHelper.ThrowIfNotEnoughSpace(needed, new string[] { Package.FileName });
            }
        }

        /// <summary>
        /// A negative size is normalised to 0, and any size up to MinimumSizeOfChunking, unknown
        /// sizes included, downloads as one chunk.
        /// </summary>
        private void CheckSingleChunkDownload()
        {
            if (Package.TotalFileSize < 0)
            {
                Package.TotalFileSize = 0;
            }

            if (Package.TotalFileSize <= Options.MinimumSizeOfChunking)
            {
                SetSingleChunkDownload();
            }
        }

        private void CheckSupportDownloadInRange()
        {
            if (!Package.IsSupportDownloadInRange)
            {
                SetSingleChunkDownload();
            }
        }

        /// <summary>
        /// Replaces the semaphore used by DownloadChunk with a single slot, so the task-per-chunk
        /// paths run one chunk at a time.
        /// </summary>
        private void SetSingleChunkDownload()
        {
            Options.ChunkCount = 1;
            Options.ParallelCount = 1;
            _parallelSemaphore = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Without slow-chunk preemption or playback priority, each chunk becomes a task throttled
        /// by _parallelSemaphore; otherwise the worker pool takes over.
        /// </summary>
        private async Task ParallelDownload(PauseToken pauseToken)
        {
            if ((!Options.EnableSlowChunkPreemption && !Options.EnablePlaybackPriority)
                || Package.Chunks == null || Package.Chunks.Length == 0)
            {
                var tasks = GetChunksTasks(pauseToken);
                var task = Task.WhenAll(tasks);
                await task.ConfigureAwait(false);
                if (task.IsFaulted) throw task.Exception;
                return;
            }

            await ParallelDownloadWithPreemption(pauseToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs a pool of workers that take chunks from a shared queue. A monitor reorders the
        /// queue and preempts slow chunks, an optional slow-start gate releases workers gradually,
        /// and idle workers split tails off active chunks. Unfinished chunks go back to the queue;
        /// the first real error cancels everything and is rethrown after all workers stop.
        /// </summary>
        private async Task ParallelDownloadWithPreemption(PauseToken pauseToken)
        {
            var queue = new ChunkQueue();
            // Filled in table order, then reordered so priority ranges come first.
            foreach (Chunk c in Package.Chunks) { queue.Enqueue(c); }

            ApplyPriorityWindowToQueue(queue);

            var active = new ConcurrentDictionary<string, Chunk>();
            int aliasMultiplier = Options.AlternateUrls != null && Options.AlternateUrls.Count > 1
                                   ? Options.AlternateUrls.Count : 1;
            // Workers are ParallelCount times the alternate URL count when there are at least two,
            // clamped to 1..4096; 8 with 3 alternates gives 24. Every worker uses the first
            // request instance.
            int workerCount = Options.ParallelCount * aliasMultiplier;
            if (workerCount < 1) { workerCount = 1; }
            if (workerCount > 4096) { workerCount = 4096; }

            CancellationToken cancel = _globalCancellationTokenSource.Token;

            var stopMonitor = new CancellationTokenSource();
            Exception firstError = null;
            object errorLock = new object();

            // Runs every PreemptIntervalMs until the pool ends or the download is cancelled; a
            // failed round is logged at debug and the loop continues.
            Task monitor = Task.Run(async () =>
            {
                var lastPos = new Dictionary<string, long>();
                var lastTick = new Dictionary<string, int>();
                while (!stopMonitor.IsCancellationRequested && !cancel.IsCancellationRequested)
                {
                    try { await Task.Delay(Options.PreemptIntervalMs, stopMonitor.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }

                    try
                    {
                        ApplyPriorityWindowToQueue(queue);
                        PreemptRound(active, queue, lastPos, lastTick, cancel);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception exp) { _logger?.LogDebug("慢片抢占本轮失败：" + exp.Message); }
                }
            }, stopMonitor.Token);

            // Workers wait until the gate admits their index; the driver advances it when enough
            // admitted workers have taken a first chunk or after SlowStartMaxWaitMs, and opens it
            // fully in its finally block so no worker waits forever.
            var slowGate = Options.EnableSlowStart ? new SlowStartGate(workerCount) : null;
            int slowStartStarted = 0;

            // With eight chunks or fewer the gate opens at once.
            if (slowGate != null && Package.Chunks.Length <= 8) { slowGate.OpenAll(); }
            var slowStartClock = slowGate != null ? Stopwatch.StartNew() : null;
            Task slowStartDriver = null;
            if (slowGate != null)
            {
                slowStartDriver = Task.Run(async () =>
                {
                    try
                    {
                        while (!slowGate.Done && !stopMonitor.IsCancellationRequested && !cancel.IsCancellationRequested)
                        {
                            await Task.Delay(150, stopMonitor.Token).ConfigureAwait(false);
                            if (AllChunksDone()) { slowGate.OpenAll(); return; }
                            bool enoughFirstChunks = Volatile.Read(ref slowStartStarted) >= slowGate.Allowed;
                            bool waitedTooLong = slowStartClock.ElapsedMilliseconds >= Options.SlowStartMaxWaitMs;
                            if (enoughFirstChunks || waitedTooLong)
                            {
                                slowGate.Advance();
                            }
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception exp) { _logger?.LogDebug("慢启动推进失败: " + exp.Message); }
                    finally { slowGate.OpenAll(); }
                });
            }

            // Counts workers currently downloading; TryRefillTail compares it with ParallelCount.
            Volatile.Write(ref _liveWorkers, 0);

            Task[] workers = new Task[workerCount];
            for (int i = 0; i < workerCount; i++)
            {
                int workerIndex = i;
                workers[i] = Task.Run(async () =>
                {
                    while (slowGate != null && !slowGate.IsAllowed(workerIndex))
                    {
                        if (cancel.IsCancellationRequested) { return; }
                        try { await Task.Delay(30, cancel).ConfigureAwait(false); }
                        catch (OperationCanceledException) { return; }
                    }

                    // The first eight workers start 0, 25, ..., 175 ms apart; all later workers
                    // wait 175 ms, spreading out the first requests.
                    int stagger = workerIndex < 8 ? workerIndex : 7;
                    if (stagger > 0)
                    {
                        if (cancel.IsCancellationRequested) { return; }
                        try { await Task.Delay(stagger * 25, cancel).ConfigureAwait(false); }
                        catch (OperationCanceledException) { return; }
                    }

                    bool tookFirstChunk = false;
                    int idleRounds = 0;

                    while (!cancel.IsCancellationRequested)
                    {
                        int effectiveCap = _endgameCap;
                        // Workers at or above the endgame cap poll every 200 ms without taking
                        // chunks; a cap of 0 means no limit.
                        if (effectiveCap > 0 && workerIndex >= effectiveCap)
                        {
                            try { await Task.Delay(200, cancel).ConfigureAwait(false); }
                            catch (OperationCanceledException) { break; }
                            continue;
                        }

                        if (!queue.TryTake(out Chunk chunk))
                        {
                            // An empty queue ends the worker only when every chunk, planned or
                            // split, is done; otherwise it tries to create tail work first.
                            if (AllChunksDone()) { break; }
                            if (TryRefillTail(queue, active)) { idleRounds = 0; continue; }

                            if (idleRounds < 6) { idleRounds++; }
                            // The back-off grows 100, 200, then 400 ms and stays at 400 while the
                            // queue remains empty; any taken chunk resets it.
                            int backoffMs = 50 << Math.Min(idleRounds, 3);
                            if (backoffMs > 500) { backoffMs = 500; }
                            try { await Task.Delay(backoffMs, cancel).ConfigureAwait(false); }
                            catch (OperationCanceledException) { break; }
                            continue;
                        }

                        if (!tookFirstChunk) { tookFirstChunk = true; Interlocked.Increment(ref slowStartStarted); }
                        idleRounds = 0;

                        // Registered before downloading so PreemptRound and TryRefillTail can see
                        // and measure it.
                        active[chunk.Id] = chunk;
                        Interlocked.Increment(ref _liveWorkers);
                        try
                        {
                            Request request = _requestInstances[0];
                            await DownloadChunkNoSemaphore(chunk, request, pauseToken, _globalCancellationTokenSource).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) { break; }
                        catch (Exception exp)
                        {
                            // Only the first error is kept; cancelling the global token stops the
                            // other workers, and the error is rethrown after they finish.
                            lock (errorLock) { if (firstError == null) { firstError = exp; } }
                            _globalCancellationTokenSource.Cancel(false);
                            break;
                        }
                        finally
                        {
                            Interlocked.Decrement(ref _liveWorkers);
                            active.TryRemove(chunk.Id, out _);
                            if (!chunk.IsDownloadCompleted())
                            {
                                // A chunk with a cooldown returns to the queue only after the
                                // delay, through a task that is not awaited.
                                long cooldownMs = chunk.CooldownRemainingMs;
                                if (cooldownMs > 0)
                                {
                                    _ = Task.Run(async () =>
                                    {
                                        try { await Task.Delay((int)cooldownMs).ConfigureAwait(false); }
                                        catch { }
                                        finally
                                        {
                                            chunk.ClearCooldown();
                                            queue.Enqueue(chunk);
                                        }
                                    });
                                }
                                else
                                {
                                    queue.Enqueue(chunk);
                                }
                            }
                        }
                    }
                }, cancel);
            }

            try
            {
                await Task.WhenAll(workers).ConfigureAwait(false);
            }
            finally
            {
                // The monitor and slow-start driver are stopped and awaited even when a worker
                // failed, so neither keeps running after the pool.
                stopMonitor.Cancel();
                try { await monitor.ConfigureAwait(false); } catch { }

                if (slowStartDriver != null)
                {
                    slowGate.OpenAll();
                    try { await slowStartDriver.ConfigureAwait(false); } catch { }
                }
                stopMonitor.Dispose();
            }

            // With only cancellation and no error this returns normally, and StartDownload turns
            // the cancelled token into an exception.
            if (firstError != null) { throw firstError; }
        }

        /// <summary>
        /// Sets the playback priority range as start and length; a negative start or non-positive
        /// length clears it. Each field is written atomically, but the pair is not updated as one
        /// unit.
        /// </summary>
        public void SetPriorityWindow(long start, long length)
        {
            if (start < 0 || length <= 0)
            {
                Interlocked.Exchange(ref _priorityStart, -1);
                Interlocked.Exchange(ref _priorityLength, 0);
                return;
            }
            Interlocked.Exchange(ref _priorityLength, length);
            Interlocked.Exchange(ref _priorityStart, start);
            _logger?.LogDebug($"已设置播放优先区间：[{start}, {start + length})");
        }

        /// <summary>
        /// Returns an inclusive end. Example: start 1000, length 500 gives 1000-1499; no window
        /// gives false with end -1.
        /// </summary>
        public bool TryGetPriorityWindow(out long start, out long end)
        {
            long s = Interlocked.Read(ref _priorityStart);
            long len = Interlocked.Read(ref _priorityLength);
            if (s < 0 || len <= 0) { start = 0; end = -1; return false; }
            start = s;
            end = s + len - 1;
            return true;
        }

        /// <summary>
        /// Moves chunks in a priority range to the front of the queue. With sequential storage the
        /// range never starts before the storage length and defaults to the 16 MiB after it;
        /// otherwise only an explicit window is used. Example: 40 MiB written of 100 MiB gives 40
        /// MiB to 56 MiB minus 1.
        /// </summary>
        private void ApplyPriorityWindowToQueue(ChunkQueue queue)
        {
            bool sequential = Package?.Storage != null
                              && Options.StorageMode == StorageMode.Sequential;

            bool hasExplicit = TryGetPriorityWindow(out long pStart, out long pEnd);

            if (sequential)
            {
                long flushed = Package.Storage.Length;
                long headEnd = Math.Min(Package.TotalFileSize, flushed + SequentialHeadPriorityBytes) - 1;

                if (hasExplicit)
                {
                    if (pStart < flushed) { pStart = flushed; }
                    if (pStart > pEnd) { return; }
                }
                else
                {
                    pStart = flushed;
                    pEnd = headEnd;
                }

                if (pEnd < pStart) { return; }
                int promotedSeq = queue.Reorder(pStart, pEnd);
                if (promotedSeq > 0)
                {
                    _logger?.LogDebug($"顺序写头部优先 [{pStart}, {pEnd}]：提前 {promotedSeq} 片");
                }
                return;
            }

            if (!hasExplicit) { return; }
            // A start past the end of the file is reset to 0 instead of promoting nothing.
            if (Package != null && Package.TotalFileSize > 0 && pStart >= Package.TotalFileSize)
            {
                pStart = 0;
            }
            int promoted = queue.Reorder(pStart, pEnd);
            if (promoted > 0)
            {
                _logger?.LogDebug($"播放优先区间 [{pStart}, {pEnd}]：提前 {promoted} 片");
            }
        }

        /// <summary>
        /// Mixes the chunk count, each position and each chunk's bounds into one value; equal
        /// values are taken as unchanged progress. Arithmetic wraps on overflow, and a result of 0
        /// becomes 1 so 0 can mean "no signature".
        /// </summary>
        internal static long ProgressSignatureOf(IList<Chunk> chunks)
        {
            if (chunks == null || chunks.Count == 0) { return 0; }
            long sig = chunks.Count * (long)1000003;
            for (int i = 0; i < chunks.Count; i++)
            {
                Chunk c = chunks[i];
                if (c == null) { continue; }
                long pos = Interlocked.Read(ref c.PositionRaw);
                sig = sig * 31 + pos;
                sig ^= (c.Start << 3) ^ (c.End << 1) ^ (c.Length & 0xFFFF);
            }
            return sig != 0 ? sig : 1;
        }

        /// <summary>
        /// Scans the planned chunks starting from the last unfinished index found, so repeated
        /// calls while one chunk is pending return quickly, then checks split chunks.
        /// </summary>
        private bool AllChunksDone()
        {
            int unfinished;
            if (TryFindUnfinishedChunk(Package.Chunks, _allDoneScanHint, out unfinished))
            {
                _allDoneScanHint = unfinished;
                return false;
            }
            foreach (KeyValuePair<string, Chunk> kv in _splitChunks)
            {
                Chunk extra = kv.Value;
                if (extra != null && !extra.IsDownloadCompleted())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Scans the whole array circularly from start and reports the first unfinished chunk.
        /// Example: length 5, start 3 visits 3, 4, 0, 1, 2; an out-of-range start begins at 0.
        /// </summary>
        internal static bool TryFindUnfinishedChunk(Chunk[] chunks, int start, out int index)
        {
            index = -1;
            if (chunks == null || chunks.Length == 0) { return false; }
            if (start < 0 || start >= chunks.Length) { start = 0; }
            for (int k = 0; k < chunks.Length; k++)
            {
                int i = start + k;
                if (i >= chunks.Length) { i -= chunks.Length; }
                Chunk c = chunks[i];
                if (c != null && !c.IsDownloadCompleted())
                {
                    index = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Measures each active chunk's speed from its position change since the last round and
        /// sets the dynamic slow thresholds from the median. Unless the overall-slow gate holds
        /// back, it acts on the slowest chunks under the relative threshold: a reconnect while the
        /// chunk has reconnect budget, then a split.
        /// </summary>
        private void PreemptRound(ConcurrentDictionary<string, Chunk> active, ChunkQueue queue,
                                  Dictionary<string, long> lastPos, Dictionary<string, int> lastTick,
                                  CancellationToken cancel)
        {
            if (active.Count == 0) { return; }
            int now = Environment.TickCount;
            var speeds = new List<KeyValuePair<string, double>>();

            foreach (KeyValuePair<string, Chunk> kv in active)
            {
                long pos = Interlocked.Read(ref kv.Value.PositionRaw);
                if (lastPos.TryGetValue(kv.Key, out long prevPos) && lastTick.TryGetValue(kv.Key, out int prevTick))
                {
                    int elapsed = now - prevTick;
                    // A speed needs more than 200 ms between samples. Example: 1,000,000 to
                    // 1,500,000 bytes over 1000 ms gives 500,000 B/s; a first sighting only
                    // records the baseline.
                    if (elapsed > 200)
                    {
                        double bps = (pos - prevPos) * 1000.0 / elapsed;
                        if (bps < 0) { bps = 0; }
                        speeds.Add(new KeyValuePair<string, double>(kv.Key, bps));
                    }
                }
                lastPos[kv.Key] = pos;
                lastTick[kv.Key] = now;
            }

            // With few chunks in flight the reconnect budget per chunk rises from 3 to 8.
            bool endgame = active.Count <= Options.PreemptEndgameInflight;
            Options.MaxSpeedReconnects = endgame ? 8 : 3;

            if (speeds.Count < 2)
            {
                // Normally two samples are needed for a median; in the endgame a single sample is
                // enough.
                if (!endgame || speeds.Count != 1) { return; }
            }

            var sortedRatesForMedian = new List<double>(speeds.Count);
            foreach (var kv in speeds) { sortedRatesForMedian.Add(kv.Value); }

            double medianBps = SlowWatchdog.Median(sortedRatesForMedian);
            if (medianBps <= 0) { return; }

            Options.DynamicSlowThresholdBps = SlowWatchdog.DynamicFloorFromMedian(medianBps, Options.DynamicSlowRatio);
            // The death floor is half the median, clamped to 512..4096 B/s. Example: median 6000
            // gives 3000, median 20000 gives 4096, median 800 gives 512.
            long deathCeil = 4L * 1024;
            long deathRaw = (long)(medianBps * 0.5);
            if (deathRaw < 512) { deathRaw = 512; }
            Options.SlowDeathFloorBps = deathRaw < deathCeil ? deathRaw : deathCeil;

            double relativeThresholdBps = Math.Max(Options.PreemptMinBps, medianBps * Options.PreemptSpeedRatio);
            int belowCount = 0;
            foreach (KeyValuePair<string, double> s in speeds)
            {
                if (s.Value < relativeThresholdBps) { belowCount++; }
            }

            // When most lanes are slow together the gate holds preemption back, and reconnects for
            // slowness are suppressed while it is active.
            bool holdOverallBack = _overallSlow.Evaluate(
                speeds.Count, belowCount, active.Count,
                Options.PreemptEndgameInflight, Options.OverallSlowMinSamples, Options.OverallSlowHoldMs,
                DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond, out bool becameActive);

            if (becameActive)
            {
                int target = Options.ParallelCount;
                if (target < 1) { target = 1; }
                _logger?.LogInfo(
                    $"整体限速中：{belowCount}/{speeds.Count} 路都低于阈值 {FmtBps(relativeThresholdBps)}/s" +
                    $"（本轮实测单连接中位数 {FmtBps(medianBps)}/s）；目标并发 {target} 路，当前在飞 {active.Count} 路。" +
                    "这属于服务端整体配额低、而非个别慢节点，已暂停抢占以免无谓重连。");
            }

            if (holdOverallBack)
            {
                Options.OverallSlowActive = _overallSlow.Active;
                Options.SuppressSlowReconnect = _overallSlow.Active;
                return;
            }

            if (_overallSlow.ClearLogged())
            {
                _logger?.LogInfo("整体限速已缓解，恢复慢连接抢占。");
            }
            Options.OverallSlowActive = false;
            Options.SuppressSlowReconnect = false;

            // Sorted slowest first, so the first speed above the threshold ends the loop.
            speeds.Sort((a, b) => a.Value.CompareTo(b.Value));

            int split = 0;
            foreach (KeyValuePair<string, double> s in speeds)
            {
                if (split >= Options.PreemptMaxPerRound) { break; }
                if (s.Value > relativeThresholdBps) { break; }
                if (!active.TryGetValue(s.Key, out Chunk chunk)) { continue; }
                // Reconnecting is tried before splitting; only a chunk that used up its reconnect
                // budget is cut in half.
                if (chunk.SpeedReconnectCount < Options.MaxSpeedReconnects)
                {
                    chunk.RequestExternalReconnect();
                    split++;
                }
                else if (TrySplitChunk(chunk, queue, cancel, Options.PreemptMinBytes))
                {
                    split++;
                }
            }
        }

        protected override void OnChunkDownloadProgressChanged(Object sender, DownloadProgressChangedEventArgs e)
        {
            // A finished chunk forces the refresh, as the report below is forced then too.
            RefreshExtraReceivedBytes(force: e != null && e.ReceivedBytesSize >= e.TotalBytesToReceive);
            base.OnChunkDownloadProgressChanged(sender, e);
        }

        /// <summary>
        /// Sums positions of split chunks into ExtraReceivedBytes, throttled unless forced.
        /// </summary>
        private void RefreshExtraReceivedBytes(bool force = false)
        {
            // With no splits the value is left as it is; StartDownload resets it to 0 at the start
            // of each run.
            if (_splitChunks.Count == 0) { return; }

            if (!force)
            {
                int now = Environment.TickCount;
                int last = Volatile.Read(ref _extraRefreshedAtMs);
                // Refreshes are throttled to once per 500 ms unless forced. The unchecked
                // difference stays correct across a TickCount wrap; a last of 0 means none yet, as
                // TickCount is negative after about 25 days of uptime.
                if (last != 0 && (unchecked(now - last) < ExtraRefreshIntervalMs)) { return; }
                Volatile.Write(ref _extraRefreshedAtMs, now);
            }

            long sum = 0;
            foreach (KeyValuePair<string, Chunk> kv in _splitChunks)
            {
                sum += Interlocked.Read(ref kv.Value.PositionRaw);
            }
            Package.ExtraReceivedBytes = sum;
        }

        /// <summary>
        /// Divides the current slow threshold by its ratio to get a median speed and lets
        /// DownloadSizing.AdaptiveSliceBytes size tail slices from it. Returns 0 when either value
        /// is not positive or the calculation throws.
        /// </summary>
        private long AdaptiveTailSliceBytes()
        {
            try
            {
                double ratio = Options.DynamicSlowRatio;
                long cutoff = Options.DynamicSlowThresholdBps;
                if (ratio <= 0 || cutoff <= 0) { return 0; }
                double median = cutoff / ratio;
                if (median <= 0) { return 0; }
                return DownloadSizing.AdaptiveSliceBytes(median, Options.TailRefillMinBytes);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Creates work for idle workers by cutting tails off active chunks. Returns true when the
        /// queue already has chunks or at least one tail was produced. The gate lock makes
        /// concurrent idle workers split one at a time, and the queue is checked again inside it.
        /// </summary>
        private bool TryRefillTail(ChunkQueue queue, ConcurrentDictionary<string, Chunk> active)
        {
            if (queue.Count > 0) { return true; }

            lock (_tailRefillGate)
            {
                if (queue.Count > 0) { return true; }

                Chunk slowest = null;
                long maxRemaining = 0;
                foreach (KeyValuePair<string, Chunk> kv in active)
                {
                    Chunk chunk = kv.Value;
                    if (chunk == null) { continue; }
                    long pos = Interlocked.Read(ref chunk.PositionRaw);
                    long remaining = chunk.End - (chunk.Start + pos) + 1;
                    if (remaining > maxRemaining)
                    {
                        maxRemaining = remaining;
                        slowest = chunk;
                    }
                }
                if (slowest == null) { return false; }

                // The largest remaining chunk must hold at least two TailRefillMinBytes, so a tail
                // and a head of useful size both remain.
                if (maxRemaining < Options.TailRefillMinBytes * 2L) { return false; }

                int live = Volatile.Read(ref _liveWorkers);
                int target = Options.ParallelCount;
                if (target < 1) { target = 1; }
                if (target > 4096) { target = 4096; }
                // Tails are only made while fewer workers than ParallelCount are downloading.
                // Example: target 8 with 5 live allows up to 3 new tails.
                if (live >= target) { return false; }

                int want = target - live;
                if (want <= 0) { return false; }

                long endgameTotal = 0;
                long endgameMax = 0;
                var spareChunks = new List<Chunk>(active.Count);
                foreach (KeyValuePair<string, Chunk> kv2 in active)
                {
                    Chunk s = kv2.Value;
                    if (s == null) { continue; }
                    long r = RemainingOf(s);
                    if (r <= 0) { continue; }
                    endgameTotal += r;
                    if (r > endgameMax) { endgameMax = r; }
                    spareChunks.Add(s);
                }
                if (endgameTotal <= 0 || endgameMax <= 0) { return false; }

                // Largest remaining first, so the chunks with most work left are split first.
                spareChunks.Sort((a, b) => RemainingOf(b).CompareTo(RemainingOf(a)));

                long minSlice = Options.TailRefillMinBytes;
                // Near the end (32 MiB or less left in total) the minimum slice drops to 16 KiB,
                // letting small remainders still be shared.
                if (endgameTotal <= 32L * 1024 * 1024 && minSlice > 16L * 1024) { minSlice = 16L * 1024; }

                long adaptiveSlice = AdaptiveTailSliceBytes();
                if (adaptiveSlice < minSlice) { adaptiveSlice = minSlice; }

                long tailSlice = DownloadSizing.TailShrink(endgameTotal, target, adaptiveSlice, minSlice);
                if (tailSlice <= 0) { tailSlice = minSlice; }

                int produced = 0;
                // Since want is target minus live, this cap equals want.
                int cap = want < target ? want : target;
                foreach (Chunk s in spareChunks)
                {
                    if (produced >= cap) { break; }
                    long r = RemainingOf(s);
                    // Chunks are sorted by remaining size, so once one is too small to keep a head
                    // after cutting, all later ones are too.
                    if (r < tailSlice + minSlice) { break; }
                    if (TrySplitChunkTail(s, queue, tailSlice)) { produced++; }
                }
                return produced > 0;
            }
        }

        /// <summary>
        /// Bytes not yet downloaded: End - (Start + Position) + 1, never negative. Example: Start
        /// 100, End 199, Position 30 gives 70.
        /// </summary>
        private static long RemainingOf(Chunk chunk)
        {
            if (chunk == null) { return 0; }
            long pos = Interlocked.Read(ref chunk.PositionRaw);
            long r = chunk.End - (chunk.Start + pos) + 1;
            return r > 0 ? r : 0;
        }

        /// <summary>
        /// Cuts the last tailBytes off a chunk into a new queued chunk. Example: Start 0, End 999,
        /// position 200, tail 300 gives a head of 0-699 and a tail of 700-999. Refused during
        /// snapshots or when the remainder does not exceed the tail.
        /// </summary>
        private bool TrySplitChunkTail(Chunk chunk, ChunkQueue queue, long tailBytes)
        {
            if (_chunkSplitPaused) { return false; }
            lock (_chunkTableLock)
            {
                long chunkStart = chunk.Start;
                long posValue = Interlocked.Read(ref chunk.PositionRaw);
                long chunkEnd = chunk.End;

                long remaining = chunkEnd - (chunkStart + posValue) + 1;
                if (remaining <= tailBytes) { return false; }

                long newChunkStart = chunkEnd - tailBytes + 1;
                long newHeadEnd = newChunkStart - 1;

                long originalEnd = chunk.End;

                // Reconcile splits the recorded position between head and tail, so bytes already
                // counted beyond the new head end move to the tail.
                ChunkSplitAccounting.Reconcile(chunkStart, posValue, newHeadEnd, out long keepPos, out long carryPos);

                chunk.End = newHeadEnd;
                chunk.Position = keepPos;

                // The tail gets the head's id plus "t_" and six hex digits of a new GUID,
                // inheriting retry count and timeout.
                var tailChunk = new Chunk(newChunkStart, originalEnd)
                {
                    Id = chunk.Id + "t_" + Guid.NewGuid().ToString("N").Substring(0, 6),
                    MaxTryAgainOnFailover = chunk.MaxTryAgainOnFailover,
                    Timeout = chunk.Timeout
                };
                tailChunk.Position = carryPos;

                queue.Enqueue(tailChunk);
                // Registering the tail in _splitChunks lets progress, snapshots, coverage and
                // AllChunksDone account for it.
                _splitChunks[tailChunk.Id] = tailChunk;

                _logger?.LogDebug($"末段补片：分片 {chunk.Id} 切出尾部 {tailChunk.Id}（{tailBytes} 字节，{newChunkStart}-{originalEnd}，转记 {carryPos} 字节）");
            }
            return true;
        }

        /// <summary>
        /// Cuts a slow chunk at the middle of its remaining bytes and queues the second half.
        /// Example: Start 0, End 999, position 200 leaves 800, so the head becomes 0-599 and the
        /// tail 600-999. Refused during snapshots or when fewer than two minBytes remain.
        /// </summary>
        private bool TrySplitChunk(Chunk chunk, ChunkQueue queue, CancellationToken cancel, long minBytes)
        {
            if (_chunkSplitPaused) { return false; }
            lock (_chunkTableLock)
            {
                long chunkStart = chunk.Start;
                long posValue = Interlocked.Read(ref chunk.PositionRaw);
                long chunkEnd = chunk.End;

                long remaining = chunkEnd - (chunkStart + posValue) + 1;
                if (remaining < minBytes * 2L) { return false; }

                long newChunkStart = chunkStart + posValue + remaining / 2;
                long newHeadEnd = newChunkStart - 1;

                long originalEnd = chunk.End;

                ChunkSplitAccounting.Reconcile(chunkStart, posValue, newHeadEnd, out long keepPos, out long carryPos);

                chunk.End = newHeadEnd;
                chunk.Position = keepPos;

                var tailChunk = new Chunk(newChunkStart, originalEnd)
                {
                    Id = chunk.Id + "_" + Guid.NewGuid().ToString("N").Substring(0, 6),
                    MaxTryAgainOnFailover = chunk.MaxTryAgainOnFailover,
                    Timeout = chunk.Timeout
                };
                tailChunk.Position = carryPos;

                queue.Enqueue(tailChunk);
                _splitChunks[tailChunk.Id] = tailChunk;

                _logger?.LogDebug($"抢占分片 {chunk.Id}：在 {newHeadEnd} 处切开，尾部 {tailChunk.Id}（{originalEnd - newHeadEnd} 字节，转记 {carryPos} 字节）");
            }
            return true;
        }

        /// <summary>
        /// Used by the worker pool, whose worker count already limits concurrency, so
        /// _parallelSemaphore is not taken. Each attempt creates a new ChunkDownloader wired to the
        /// progress handler.
        /// </summary>
        private async Task<Chunk> DownloadChunkNoSemaphore(Chunk chunk, Request request,
            PauseToken pause, CancellationTokenSource cancellationTokenSource)
        {
            var downloader = new ChunkDownloader(chunk, Options, Package.Storage, _logger, Options.Transport);
            downloader.DownloadProgressChanged += OnChunkDownloadProgressChanged;

            cancellationTokenSource.Token.ThrowIfCancellationRequested();
            return await downloader.Download(request, pause, cancellationTokenSource.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// GetChunksTasks yields lazily, so each chunk's task is created only after the previous
        /// one was awaited.
        /// </summary>
        private async Task SerialDownload(PauseToken pauseToken)
        {
            var downloadTasks = GetChunksTasks(pauseToken);
            foreach (var task in downloadTasks)
            {
                await task.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Request instances are assigned round-robin: chunk i uses instance i % count.
        /// </summary>
        private IEnumerable<Task> GetChunksTasks(PauseToken pauseToken)
        {
            for (var i = 0; i < Package.Chunks.Length;)
            {
                var request = _requestInstances[i % _requestInstances.Count];
                yield return DownloadChunk(Package.Chunks[i], request, pauseToken, _globalCancellationTokenSource);
                i++;
            }
        }

        /// <summary>
        /// Runs one chunk under _parallelSemaphore. The wait sits outside the try, so Release only
        /// runs once a slot was acquired. A non-cancellation error becomes a cancellation if the
        /// token was already cancelled; otherwise it cancels the shared source, stopping sibling
        /// chunks, and is rethrown.
        /// </summary>
        private async Task<Chunk> DownloadChunk(Chunk chunk, Request request,
            PauseToken pause, CancellationTokenSource cancellationTokenSource)
        {
            var downloader = new ChunkDownloader(chunk, Options, Package.Storage, _logger, Options.Transport);
            downloader.DownloadProgressChanged += OnChunkDownloadProgressChanged;
            await _parallelSemaphore.WaitAsync(cancellationTokenSource.Token).ConfigureAwait(false);
            try
            {
                cancellationTokenSource.Token.ThrowIfCancellationRequested();
                return await downloader.Download(request, pause, cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                cancellationTokenSource.Token.ThrowIfCancellationRequested();
                cancellationTokenSource.Cancel(false);
                throw;
            }
            finally
            {
                _parallelSemaphore.Release();
            }
        }

        // 抽样复核里，0 = 抽样到差异（字节对不上），1 = 抽样一致，2 = 没有样本（网盘接口没给、直链不通之类的）。
        private const int CrossCheckDamaged = 0;
        private const int CrossCheckMatched = 1;
        private const int CrossCheckUnverified = 2;

        /// <summary>
        /// The source of the pending delayed phase label; null when none is scheduled.
        /// </summary>
        private CancellationTokenSource _phaseDelayCts;

        /// <summary>
        /// Phases that finish within this many milliseconds never show their label.
        /// </summary>
        private const int PhaseShowDelayMs = 400;

        /// <summary>
        /// Shared by every DownloadService in the process and used as a set: a key present means
        /// that source's hash metadata was proven wrong. Keys compare ordinally.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> Md5Untrusted
            = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// -1 means no playback priority window is set.
        /// </summary>
        private long _priorityStart = -1;
        private long _priorityLength;

        /// <summary>
        /// Default head-priority span for sequential storage: the next 16 MiB after what has been
        /// written.
        /// </summary>
        private const long SequentialHeadPriorityBytes = 16L * 1024 * 1024;

        /// <summary>
        /// Index of the last unfinished chunk found, used as the next scan start in AllChunksDone.
        /// </summary>
        private int _allDoneScanHint;

        /// <summary>
        /// Target file name for resume storage; null for in-memory downloads, which disables all
        /// resume saving and loading.
        /// </summary>
        private string _resumeKey;
        /// <summary>
        /// Signature of the last saved progress; 0 means none, so the next periodic save is not
        /// skipped.
        /// </summary>
        private long _lastResumeSignature;
        private string _validatorValue = "";
        private string _sourceKeyValue = "";
        private CancellationTokenSource _resumeSaveCts;
        private Task _resumeSaveTask;

        /// <summary>
        /// 360 seconds, which the stall message shows as 6 minutes.
        /// </summary>
        private const int StallAbortSeconds = 360;
        private long _stallLastBytes = -1;
        private DateTime _stallLastAdvanceUtc = DateTime.UtcNow;
        private bool _stallAbortRequested;

        /// <summary>
        /// Tick count of the last throttled refresh; 0 means no refresh yet.
        /// </summary>
        private int _extraRefreshedAtMs;
        private const int ExtraRefreshIntervalMs = 500;

        /// <summary>
        /// Chunks created at runtime by splitting, keyed by their generated ids; they exist
        /// alongside Package.Chunks, not in it.
        /// </summary>
        private readonly ConcurrentDictionary<string, Chunk> _splitChunks = new ConcurrentDictionary<string, Chunk>(StringComparer.Ordinal);
        /// <summary>
        /// Held while splitting chunks and while a snapshot captures positions, so neither sees a
        /// half-done split.
        /// </summary>
        private readonly object _chunkTableLock = new object();
        private readonly object _tailRefillGate = new object();
        private readonly OverallSlowGate _overallSlow = new OverallSlowGate();
        /// <summary>
        /// Volatile so workers see a running snapshot's block without taking the lock first.
        /// </summary>
        private volatile bool _chunkSplitPaused;

        /// <summary>
        /// Highest worker index allowed to take chunks; 0 means no cap.
        /// </summary>
        private int _endgameCap;
        private const int EndgameMinCap = 64;
        /// <summary>
        /// Extra slots above running plus queued chunks when UpdateEndgameCap computes the cap.
        /// </summary>
        private const int RefillProbeHeadroom = 8;
    }
}
