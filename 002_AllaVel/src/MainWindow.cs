/*
 * Turns a selection of share or own-drive entries into queued download jobs. StartDownloadAsync
 * expands folders with CollectFilesAsync, warns about a drive-capacity shortfall and asks before
 * queuing a large count. It then hands off to QueueInChunksAsync, which fetches links chunk by
 * chunk through GetDownloadItemsAsync, turns them into jobs with BuildJobs and starts each chunk
 * without awaiting it. Before each later chunk it waits on a queue watermark that PumpWatermark
 * can release early through the shared _watermarkTcs. StartDownloadFromItems queues items whose
 * links are already fetched as one batch, and task-group names are drawn from the shared
 * _taskGroupSeq and _taskGroupNamesUsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine;
using AllaVel.DownloadEngine.Models;
using AllaVel.DownloadEngine.Planning;
using static AllaVel.Core.Support.ClientIdentity;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;
using Path = System.IO.Path;

namespace AllaVel
{
    public partial class MainWindow : Window, IStoredCleanupHost
    {
        /// <summary>
        /// Queues items that already carry links, all in one batch. An item with an empty Url or an
        /// uncreatable directory is skipped, and the rest still go ahead.
        /// </summary>
        private async Task StartDownloadFromItems(System.Collections.Generic.List<DownloadItem> items)
        {
            var policy = UiPolicy;
            var srcKind = DownloadPanKind;
            // Allocation is computed over every item, including ones skipped later, so alloc[i]
            // stays aligned with items[i] rather than with the jobs list.
            var alloc = AllocateThreads(items.Select(p => p.Size).ToList(), srcKind);
            var jobs = new System.Collections.Generic.List<DownloadJob>();
            // Case-insensitive, so two items whose names differ only by case still get distinct
            // destination files; UniquePath checks against the names already claimed in this
            // batch.
            var takenDests = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (string.IsNullOrEmpty(item.Url)) continue;
                string dir = Path.Combine(EffectiveOutDir(), item.RelDir ?? "");
                // A directory failure affects only this item: it is logged and the loop moves on.
                try { Directory.CreateDirectory(dir); } catch (Exception ex) { Log("创建下载目录失败: " + dir + " — " + ex.Message); continue; }
                string dest = PathUtil.UniquePath(Path.Combine(dir, PathUtil.SanitizeFileName(item.Name)), takenDests);
                // CookieProvider and LinkRefresher capture srcKind and item, so the cookie and
                // link are looked up again when the engine calls them, not frozen here.
                // AlternateUrls is awaited per item in turn with CancellationToken.None, so this
                // loop cannot be cancelled while it resolves them. Pending keeps the share
                // identifiers, hashes and destination the job would need to be rebuilt later.
                jobs.Add(new DownloadJob
                {
                    Name = item.Name, Url = item.Url, Dest = dest,
                    UrlIssuedUtc = DateTime.UtcNow, UrlExpiresUnix = LinkQuality.ExpiresUnix(item.Url),
                    Cookie = DownloadCookie, CookieProvider = () => LiveCookieFor(srcKind, item.AccountKey), Referer = OwnDownloadReferer,
                    UserAgent = OwnDownloadUserAgent, Origin = OwnDownloadOrigin, UseOpenSsl = OwnDownloadUseOpenSsl, UseH2 = H2Switch.Enabled,
                    MaxParallelCount = ThreadsFor(srcKind),
                    MaxTotalSpeedBytes = TotalSpeedCapBytes,
                    SlowFloorBps = SlowFloorFor(srcKind),
                    PanKind = (int)srcKind, StrictVerify = policy.StrictVerify,
                    ExtraHeaders = DownloadExtraHeadersFor(srcKind),
                    Threads = (i < alloc.Length ? alloc[i] : ThreadsFor(srcKind)),
                    Md5 = item.Md5, Sha1 = item.Sha1, Sha256 = item.Sha256,
                    PartsRoot = string.IsNullOrWhiteSpace(policy.PartsRoot) ? null : policy.PartsRoot,
                    SourceKey = BuildSourceKey(item.Size, (int)srcKind, item.Fid),
                    LinkRefresher = async ct => await RefreshLinkAsync(item, ct).ConfigureAwait(false),
                    AlternateUrls = await ResolveAlternateUrlsAsync(item, CancellationToken.None).ConfigureAwait(true),
                    AlternateUrlsRefresher = async ct => await ResolveAlternateUrlsAsync(item, ct).ConfigureAwait(false),
                    ResumeCannotRefresh = item.FromShare,
                    Pending = new PendingInfo
                    {
                        PwdId = _share.PwdId, Stoken = _share.Stoken, Passcode = item.Passcode,
                        Fid = item.Fid, Token = item.Token, FromShare = item.FromShare,
                        ShareUrl = item.ShareUrl ?? _share.ShareUrl, SavedFid = item.SavedFid,
                        RelDir = item.RelDir ?? "", Dest = dest, Size = item.Size,
                        Md5 = item.Md5, Sha1 = item.Sha1, Sha256 = item.Sha256,
                        StartFid = item.StartFid, ShareRelDir = item.ShareRelDir,
                        PanKind = (int)srcKind, AccountTag = ComputeAccountTag((int)srcKind)
                    }
                });
                // Records which item produced this destination, keyed by the uniquified path.
                TrackItemForDest(dest, item);
            }
            // Reached when every item lacked a Url or its directory failed; nothing is shown or
            // started.
            if (jobs.Count == 0) { Log("没有可下载的条目。"); return; }
            LogAllocation(alloc);
            // 新建任务组（同一顶层目录用目录名，单个文件用文件名）。
            var taskGroup = MakeTaskGroupFromItems(items);
            var rows = new System.Collections.Generic.List<TaskItem>(jobs.Count);
            // Each row carries the group id and name so the rows of this batch display together.
            foreach (var job in jobs) rows.Add(new TaskItem(job, job.Name, taskGroup != null ? taskGroup.Id : null, taskGroup != null ? taskGroup.Name : null));
            AddTaskRows(rows);
            Log("已加入下载队列: " + jobs.Count + " 个文件（复用已取链接）");
            ShowIsland(jobs.Count, SumJobBytes(jobs));
            // Jobs are built and their rows added before anything runs, so the list already shows
            // the whole batch when downloads begin.
            RunJobs(jobs);
        }

        // 容量预判：所需空间超过网盘剩余空间时提示。
        private void NoticePanCapacityShortfall(PanKind kind, System.Collections.Generic.List<ShareFileItem> files)
        {
            // A non-positive total or negative used value means the quota is unknown, and the
            // check quietly does nothing. Example: total 100 GB and used 95 GB give free 5 GB;
            // files summing to 8 GB exceed it and trigger the warning. Zero-size and null entries
            // add nothing to the need.
            long cap = PanTotalOf(kind), used = PanUsedOf(kind);
            if (cap <= 0 || used < 0) return;
            long free = cap - used;
            if (free <= 0) return;

            long need = 0L;
            foreach (var f in files) if (f != null && f.Size > 0) need += f.Size;
            if (need <= 0 || need <= free) return;

            Log("网盘剩余空间可能不足：需要 "
                + Util.FormatSize(need) + "，剩余 " + Util.FormatSize(free)
                + "；转存失败时会自动改用「免转存」路径。");
            // Only a notice; the download continues, and a real shortfall is handled later by the
            // no-save fallback.
            ShowIslandNotice("网盘空间可能不足，必要时自动走免转存");
        }

        /// <summary>
        /// Entry point for a user selection. Login is required unless the open share has its own
        /// provider. forceNoSave skips the save-to-drive route for the whole run.
        /// </summary>
        private async Task StartDownloadAsync(System.Collections.Generic.List<ShareFileItem> selected, System.Threading.CancellationToken ct = default, bool forceNoSave = false)
        {
            if (!IsLoggedInAny && _share.Provider == null)
            {
                RequireLogin("下载");
                return;
            }
            if (selected.Count == 0) { Log("没有选中任何文件"); return; }
            LogDetail("下载引擎：融合引擎（多连接并发写入，支持断点续传）");
            // Paired with the finally below, so busy state is cleared on success, cancellation or
            // error.
            SetBusy(true);
            try
            {
                SetIslandStage("正在统计文件…（已找到 0 个）");
                var srcKind = DownloadPanKind;
                ct.ThrowIfCancellationRequested();
                int foundCount = 0;
                // The island label refreshes on the 1st, 6th, 11th and so on file found (count mod
                // 5 equals 1), which limits UI updates while large trees are walked.
                var files = await CollectFilesAsync(selected, "", 0, ct, onFileFound: () =>
                    {
                        foundCount++;
                        if (foundCount % 5 == 1)
                            SetIslandStage("正在统计文件…（已找到 " + foundCount + " 个）");
                    });
                if (files.Count == 0) { Log("没有要下载的文件"); return; }
                LogDetail("共展开 " + files.Count + " 个文件，正在取直链…");
                // Any failure of the capacity check is swallowed because it is advisory only.
                try { NoticePanCapacityShortfall(srcKind, files); } catch { }
                // Above ConfirmThreshold the user must confirm, and the dialog defaults to No; any
                // answer but Yes aborts without queuing.
                if (files.Count > ConfirmThreshold
                    && AppDialog.Show(this,
                        string.Format("本次共展开 {0} 个文件，数量较多。\n\n确认要一次性全部加入下载队列吗？", files.Count),
                        "确认下载", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                { Log(string.Format("已取消（本次 {0} 个文件，用户未确认）", files.Count)); return; }

                ct.ThrowIfCancellationRequested();
                // The task group is named from the original selection, not from the expanded file
                // list.
                await QueueInChunksAsync(files, forceNoSave, srcKind, ct, MakeTaskGroup(selected));
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void ResetQueueWatermark()
        {
            int limit = EffectiveConcurrentTasks();
            // Example: a limit of 4 concurrent tasks gives 6; a limit of 0 or 1 still gives the
            // floor of 3.
            _queueLowWater = Math.Max(3, limit + 2);
        }

        /// <summary>
        /// Decides whether the next chunk of links may be fetched: true when the pending backlog is
        /// small, when nothing is running yet work is pending, or when the running jobs are
        /// estimated to finish within QueueLeadSeconds.
        /// </summary>
        private bool WatermarkSatisfied()
        {
            int active = 0, pending = 0;
            long remainBytes = 0; double spd = 0;
            for (int i = 0; i < _tasks.Count; i++)
            {
                var t = _tasks[i];
                if (t == null) continue;
                // Pending and running tasks are counted; other states count toward nothing.
                if (t.State == JobState.Pending) pending++;
                else if (t.State == JobState.Running)
                {
                    active++;
                    if (t.Speed > 0)
                    {
                        long total = t.Total;
                        // Remaining bytes come from the progress percentage. Example: 1000 MB at
                        // 60% leaves 400 MB; at 20 MB/s that is 20 s, compared against
                        // QueueLeadSeconds below.
                        long done = (long)(total * (t.Percent / 100.0));
                        long rem = total - done;
                        if (rem > 0) remainBytes += rem;
                        spd += t.Speed;
                    }
                }
            }
            if (pending <= active + QueueAheadLimit) return true;
            // With nothing running, waiting on a speed estimate could never succeed, so the next
            // fetch is allowed.
            if (active == 0 && pending > 0) return true;
            // Only running tasks reporting positive speed add to remainBytes and spd, so stalled
            // tasks do not drag the estimate.
            if (spd > 0 && remainBytes / spd <= QueueLeadSeconds) return true;
            return false;
        }

        private void PumpWatermark()
        {
            // Read into a local first, because the waiter clears the field in its finally and may
            // do so between these checks.
            var tcs = _watermarkTcs;
            if (tcs == null || tcs.Task.IsCompleted) return;
            if (!WatermarkSatisfied()) return;
            tcs.TrySetResult(true);
        }

        /// <summary>
        /// Returns as soon as the watermark holds. Each round publishes a fresh completion source
        /// for PumpWatermark and waits up to 2 s; after 5 rounds without a signal, about 10 s, it
        /// logs and returns anyway so the chunk loop cannot stall forever.
        /// </summary>
        private async Task WaitForWatermarkAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (WatermarkSatisfied()) return;
            int idleRounds = 0;
            const int maxIdleRounds = 5;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (WatermarkSatisfied()) return;
                var tcs = new TaskCompletionSource<bool>();
                _watermarkTcs = tcs;
                bool signaled;
                try
                {
                    // Task.Delay is not given ct, so a cancellation is noticed at the next loop
                    // check, up to 2 s later. Resuming on the captured context keeps access to
                    // _watermarkTcs and _tasks on one thread.
                    var winner = await Task.WhenAny(tcs.Task, Task.Delay(2000)).ConfigureAwait(true);
                    signaled = ReferenceEquals(winner, tcs.Task);
                }
                finally
                {
                    // Cleared on every exit so PumpWatermark never completes a source nobody
                    // awaits.
                    _watermarkTcs = null;
                }
                if (signaled) return;
                if (++idleRounds >= maxIdleRounds)
                {
                    Log("取链等待超时（队列长时间没有进度），继续取下一批。");
                    return;
                }
            }
        }

        // 由下载条目新建任务组：同一顶层目录用目录名，单个文件用文件名。
        private TaskGroupRef MakeTaskGroupFromItems(IList<DownloadItem> items)
        {
            // Uses the first path segment of each item's RelDir. Example: "Photos/raw" and
            // "Photos/edited" both give "Photos". A RelDir without a separator yields an empty
            // segment, so a mix of nested and top-level items falls through to a single item's
            // name or to null.
            string groupName = null;
            if (items != null && items.Count > 0)
            {
                string firstSeg = null;
                bool sameTopFolder = true;
                for (int i = 0; i < items.Count; i++)
                {
                    // Null items and null RelDir are read as an empty path.
                    string rel = (items[i] is null ? "" : items[i].RelDir) ?? "";
                    int sep = rel.IndexOfAny(new[] { '/', '\\' });
                    string seg = sep > 0 ? rel.Substring(0, sep) : "";
                    if (i == 0) firstSeg = seg;
                    else if (!string.Equals(firstSeg, seg, StringComparison.Ordinal))
                    {
                        sameTopFolder = false;
                        break;
                    }
                }
                if (sameTopFolder && !string.IsNullOrWhiteSpace(firstSeg))
                    groupName = firstSeg.Trim();
                else if (items.Count == 1 && !string.IsNullOrWhiteSpace(items[0]?.Name))
                    groupName = items[0].Name.Trim();
            }
            // A null groupName becomes the default name in NewTaskGroupRef.
            return NewTaskGroupRef(groupName, DownloadPanKind);
        }

        // 递增 _taskGroupSeq + 组名去重 + 构造 tg: id。
        private TaskGroupRef NewTaskGroupRef(string name, PanKind kind)
        {
            // The sequence increments even when the name is a duplicate, keeping every id
            // distinct.
            int seq = ++_taskGroupSeq;
            if (string.IsNullOrWhiteSpace(name))
                name = "下载任务";
            // Duplicates get a numeric suffix starting at 2. Example: if "Photos" and "Photos (2)"
            // are taken, the new group is "Photos (3)". Each chosen name stays reserved in the
            // set.
            if (!_taskGroupNamesUsed.Add(name))
            {
                int n = 2;
                string cand;
                do { cand = name + " (" + n + ")"; n++; }
                while (!_taskGroupNamesUsed.Add(cand));
                name = cand;
            }
            return new TaskGroupRef
            {
                Id = "tg:" + DateTime.Now.Ticks + ":" + seq,
                Name = name
            };
        }

        /// <summary>
        /// Names the group after the selection. In effect only a single selected item, folder or
        /// file, with a non-blank name supplies the name; any other selection gets the default.
        /// </summary>
        private TaskGroupRef MakeTaskGroup(IList<ShareFileItem> selected)
        {
            string groupName = null;
            if (selected != null && selected.Count > 0)
            {
                ShareFileItem sole = null;
                for (int i = 0; i < selected.Count; i++)
                {
                    var sel = selected[i];
                    // A null entry or any file clears the folder candidate and stops the scan.
                    if (sel == null || !sel.IsDir) { sole = null; break; }
                    if (sole == null) sole = sel;
                }
                if (sole != null && selected.Count == 1 && !string.IsNullOrWhiteSpace(sole.Name))
                    groupName = sole.Name.Trim();
                else if (selected.Count == 1 && selected[0] != null
                         && !selected[0].IsDir && !string.IsNullOrWhiteSpace(selected[0].Name))
                    groupName = selected[0].Name.Trim();
            }
            return NewTaskGroupRef(groupName, DownloadPanKind);
        }

        // 分批取链：首批 8 个尽快开下，其后每批 30 个，等下载队列降到水位再取下一批。
private async Task QueueInChunksAsync(List<ShareFileItem> files, bool forceNoSave, PanKind srcKind, CancellationToken ct, TaskGroupRef taskGroup = null)
        {
            // The first chunk is capped at 8 so downloads start quickly; later chunks take
            // 30 files each. With 70 files, the chunks
            // are 8, 30, 30 and 2.
            var chunks = new List<List<ShareFileItem>>();
            int offset = 0;
            if (files.Count > 0)
            {
                int first = Math.Min(8, files.Count);
                chunks.Add(files.Take(first).ToList());
                offset = first;
            }
            while (offset < files.Count)
            {
                chunks.Add(files.Skip(offset).Take(30).ToList());
                offset += 30;
            }
            // ChainRun tracks the chunk and file counts so the batch can be settled once, whether
            // the chunks finish, are skipped or abort.
            var chain = new ChainRun(chunks.Count, files.Count);

            // Shared by every chunk, so files from later chunks cannot take a destination already
            // given to an earlier chunk.
            var takenDests = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int queued = 0;
            SetIslandChainProgress(0, files.Count, null);
            _pendingSuppress++;           // suppress per-row UI updates during chunk loop
            try
            {
            // Recomputed at the start of each run from the current concurrency setting.
            ResetQueueWatermark();
            for (int ci = 0; ci < chunks.Count; ci++)
            {
                ct.ThrowIfCancellationRequested();
                var chunk = chunks[ci];

                // The first chunk is fetched at once; later chunks wait until the download queue
                // has drained enough.
                if (ci > 0)
                    await WaitForWatermarkAsync(ct);

                ct.ThrowIfCancellationRequested();
                List<DownloadItem> items;
                try
                {
                    items = await GetDownloadItemsAsync(chunk, ct, forceNoSave);
                }
                catch (CapacityDowngradeException) when (!forceNoSave)
                {
                    Log("网盘空间不足，后续文件改为免转存直接下载。");
                    forceNoSave = true;
                    items = await GetDownloadItemsAsync(chunk, ct, forceNoSave: true);
                }

                // BuildJobs throws on cancellation, which reaches the finally below.
                var chunkJobs = await BuildJobs(items, srcKind, ct, takenDests).ConfigureAwait(true);

                // A chunk that yields no jobs is marked skipped so the batch can still be settled.
                if (chunkJobs is null || chunkJobs.Count == 0)
                {
                    chain.SkipChunk();
                    continue;
                }

                var rows = new System.Collections.Generic.List<TaskItem>(chunkJobs.Count);
                foreach (var job in chunkJobs) rows.Add(new TaskItem(job, job.Name, taskGroup != null ? taskGroup.Id : null, taskGroup != null ? taskGroup.Name : null));
                AddTaskRows(rows);
                // AllJobs accumulates across chunks for the settlement in the finally.
                chain.AllJobs.AddRange(chunkJobs);
                queued += chunkJobs.Count;
                if (chunks.Count > 1)
                    Log("已加入下载队列: " + chunkJobs.Count + " 个文件（累计 " + queued + "/" + files.Count + "）");
                else
                    Log("已加入下载队列: " + chunkJobs.Count + " 个文件");
                ShowIsland(chunkJobs.Count, SumJobBytes(chunkJobs));
                SetIslandChainProgress(queued, files.Count, null);
                // Marked started before the jobs run, so the chain counts this chunk when it
                // completes.
                chain.ChunkStarted();
                // Not awaited: the chunk downloads while the loop moves on to fetch the next
                // chunk.
                RunJobsCoreAsync(chunkJobs, chain);
            }
            }
            finally
            {
                _pendingSuppress--;       // release batch suppression
                // Only the outermost suppression level rebuilds; the counter is clamped at 0 and
                // the related cached values are reset first.
                if (_pendingSuppress <= 0)
                {
                    _pendingSuppress = 0;
                    _pendingSkipped = 0;
                    _pendingLightSig = -1;
                    SyncPending();        // single final rebuild
                }
                ClearIslandChainProgress();
                // 批次非正常跑完（中途异常/取消），或末尾的块都被跳过、已没有在跑的块来收尾时，兜底结算剩下的 job。
                if (chain.AbortRemaining())
                    await FinishBatchAsync(chain.AllJobs).ConfigureAwait(true);
            }

            // No chunk produced a job; the message depends on whether this drive type supports
            // direct links from a share without saving.
            if (queued == 0)
            {
                bool noDirectLink = LinkRoutePolicy.SupportsNoSaveDirectLink(srcKind);
                Log(noDirectLink
                    ? "没有取得直链（分享者可能关闭直链或游客额度限制）"
                    : "没有取得直链（" + PanUrlParser.DisplayNameOf(srcKind) + " 需要先转存到自己网盘才能下载，请确认该网盘已登录且空间充足）");
            }
            else LogDetail("取链完成：共 " + queued + " 个文件已加入队列。");
        }

/// <summary>
/// Fetches links for all files in chunks of 30 and returns them as one flat list, with no watermark
/// waiting and no jobs built. Example: 70 files take three calls, of 30, 30 and 10.
/// </summary>
private async Task<List<DownloadItem>> FetchItemsChunkedAsync(
            List<ShareFileItem> files,
            CancellationToken ct,
            bool forceNoSave = false)
        {
            var all = new System.Collections.Generic.List<DownloadItem>();
            int done = 0;
            try {
            for (int i = 0; i < files.Count; i += 30)
            {
                ct.ThrowIfCancellationRequested();
                var chunk = files.Skip(i).Take(30).ToList();

                // 容量不足时，本批及后续改走免转存。
                List<DownloadItem> part;
                try
                {
                    // After a capacity downgrade, forceNoSave stays true for every later chunk.
                    part = await GetDownloadItemsAsync(chunk, ct, forceNoSave);
                }
                catch (CapacityDowngradeException) when (!forceNoSave)
                {
                    Log("网盘空间不足，后续文件改为免转存直接下载。");
                    forceNoSave = true;
                    part = await GetDownloadItemsAsync(chunk, ct, forceNoSave: true);
                }
                // A null or empty result for a chunk adds nothing but still advances the count
                // below.
                if (part != null && part.Count > 0) all.AddRange(part);
                done += chunk.Count;
                // 只有真分批才提示「正在取直链 x/y」。
                if (files.Count > 30)
                {
                    LogDetail("正在取直链 " + done + "/" + files.Count + "…");
                    SetIslandChainProgress(done, files.Count, "正在准备直链");
                }
            }
            }
            finally { ClearIslandChainProgress(); }
            // The island progress is cleared in the finally even on cancellation or error.
            return all;
        }

/// <summary>
/// Builds jobs for one chunk. Unlike StartDownloadFromItems it does not skip items with an empty
/// Url, it checks ct per item and passes ct when resolving alternate URLs.
/// </summary>
private async Task<List<DownloadJob>> BuildJobs(List<DownloadItem> items, PanKind srcKind, CancellationToken ct, System.Collections.Generic.HashSet<string> takenDests)
        {
            var policy = UiPolicy;
            var jobs = new List<DownloadJob>();
            if (items == null || items.Count == 0) return jobs;
            // Thread allocation is computed per chunk from this chunk's sizes, and alloc[i] lines
            // up with items[i].
            var alloc = AllocateThreads(items.Select(x => x.Size).ToList(), srcKind);
            LogAllocation(alloc);
            for (int i = 0; i < items.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var item = items[i];
                string dir = Path.Combine(EffectiveOutDir(), item.RelDir ?? "");
                // A directory that cannot be created skips only this item.
                try { Directory.CreateDirectory(dir); } catch (Exception ex) { Log("创建下载目录失败: " + dir + " — " + ex.Message); continue; }
                string dest = PathUtil.UniquePath(Path.Combine(dir, PathUtil.SanitizeFileName(item.Name)), takenDests);
                jobs.Add(new DownloadJob
                {
                    Name = item.Name, Url = item.Url, Dest = dest,
                    UrlIssuedUtc = DateTime.UtcNow, UrlExpiresUnix = LinkQuality.ExpiresUnix(item.Url),
                    Cookie = DownloadCookie, CookieProvider = () => LiveCookieFor(srcKind, item.AccountKey), Referer = OwnDownloadReferer,
                    UserAgent = OwnDownloadUserAgent, Origin = OwnDownloadOrigin, UseOpenSsl = OwnDownloadUseOpenSsl, UseH2 = H2Switch.Enabled,
                    MaxParallelCount = ThreadsFor(srcKind),
                    MaxTotalSpeedBytes = TotalSpeedCapBytes,
                    SlowFloorBps = SlowFloorFor(srcKind),
                    PanKind = (int)srcKind, StrictVerify = policy.StrictVerify,
                    ExtraHeaders = DownloadExtraHeadersFor(srcKind),
                    Threads = (i < alloc.Length ? alloc[i] : ThreadsFor(srcKind)),
                    Md5 = item.Md5, Sha1 = item.Sha1, Sha256 = item.Sha256,
                    PartsRoot = string.IsNullOrWhiteSpace(policy.PartsRoot) ? null : policy.PartsRoot,
                    SourceKey = BuildSourceKey(item.Size, (int)srcKind, item.Fid),
                    LinkRefresher = async ct2 => await RefreshLinkAsync(item, ct2).ConfigureAwait(false),
                    AlternateUrls = await ResolveAlternateUrlsAsync(item, ct).ConfigureAwait(true),
                    AlternateUrlsRefresher = async c => await ResolveAlternateUrlsAsync(item, c).ConfigureAwait(false),
                    ResumeCannotRefresh = item.FromShare,
                    Pending = new PendingInfo
                    {
                        PwdId = _share.PwdId, Stoken = _share.Stoken, Passcode = item.Passcode,
                        Fid = item.Fid, Token = item.Token, FromShare = item.FromShare,
                        RelDir = item.RelDir ?? "", Dest = dest, Size = item.Size,
                        Md5 = item.Md5, Sha1 = item.Sha1, Sha256 = item.Sha256,
                        StartFid = item.StartFid, ShareRelDir = item.ShareRelDir,
                        PanKind = (int)srcKind, AccountTag = ComputeAccountTag((int)srcKind),
                        ShareUrl = item.ShareUrl ?? _share.ShareUrl, SavedFid = item.SavedFid
                    }
                });
                // Keyed by the uniquified destination, which the shared takenDests keeps unique
                // across the whole run.
                TrackItemForDest(dest, item);
            }
            return jobs;
        }

        /// <summary>
        /// Walks folders depth-first and returns only files, each with RelDir set to the sanitized
        /// folder path from the starting level. Example: file f in folder B inside folder A gets
        /// RelDir "A\B". Folders at depth 40 or deeper are skipped silently.
        /// </summary>
        private async Task<List<ShareFileItem>> CollectFilesAsync(IEnumerable<ShareFileItem> items, string relPrefix, int depth, CancellationToken ct = default, Action onFileFound = null)
        {
            var result = new System.Collections.Generic.List<ShareFileItem>();
            foreach (var it in items)
            {
                ct.ThrowIfCancellationRequested();
                if (it.IsDir)
                {
                    if (depth >= 40) continue;
                    List<QuarkFileEntry> children;
                    try
                    {
                        // The listing source depends on mode: the user's own drive, another
                        // provider's directory page 1, or the share's detail listing.
                        if (!ShareMode) children = new List<QuarkFileEntry>(await OwnListDirAsync(it.Fid).ConfigureAwait(true));
                        else if (UsesProvider) children = (await FetchOtherPanDirPageAsync(it.Fid, 1).ConfigureAwait(true)).Items;
                        else children = await ShareClient.ShareDetailAsync(_share.PwdId, _share.Stoken, it.Fid, default);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Log("列出文件夹失败，已跳过「" + it.Name + "」: " + ex.Message); continue; }
                    ct.ThrowIfCancellationRequested();
                    // Children are copied into new entries with only id, name, size, folder flag
                    // and token; RelDir is set later when a file is reached.
                    var mapped = children.Select(c => new ShareFileItem { Fid = c.Fid, Name = c.Name, Size = c.Size, IsDir = c.IsDir, Token = c.Token }).ToList();
                    // The recursion passes onFileFound down so the progress count covers every
                    // level.
                    var sub = await CollectFilesAsync(mapped, Path.Combine(relPrefix, PathUtil.SanitizeFileName(it.Name)), depth + 1, ct, onFileFound);
                    result.AddRange(sub);
                }
                else
                {
                    result.Add(new ShareFileItem
                    {
                        Fid = it.Fid, Name = it.Name, Size = it.Size, IsDir = false,
                        Token = it.Token, RelDir = relPrefix
                    });
                    // Called once per file found, and not for folders.
                    onFileFound?.Invoke();
                }
            }
            return result;
        }

        /// <summary>
        /// Chooses how links are obtained. Outside share mode the own-drive route is used. In share
        /// mode, Baidu and 123 shares and forceNoSave go straight to no-save fetching; otherwise a
        /// stored cookie for the share's drive selects save-then-link, falling back to no-save on a
        /// capacity shortfall, and no cookie means no-save.
        /// </summary>
        private async Task<List<DownloadItem>> GetDownloadItemsAsync(List<ShareFileItem> files, CancellationToken ct = default, bool forceNoSave = false)
        {
            if (ShareMode)
            {
                // 这两类分享不走转存，直接取链。
                if (_share.Kind == PanKind.Baidu || _share.Kind == PanKind.Pan123)
                {
                    LogDetail("按「" + PanUrlParser.DisplayNameOf(_share.Kind) + "」的取链方式入队。");
                    return await NoSaveGetItemsAsync(files, ct);
                }
                if (forceNoSave)
                {
                    LogDetail("按你的选择走「免转存」路径：不写入网盘，直接从分享取链。");
                    return await NoSaveGetItemsAsync(files, ct);
                }
                // 默认策略：已登录走「转存→取直链」，未登录才用免转存直接取直链。
                var sharedCookie = _share.Kind == PanKind.UC ? _settings.UcCookie : _settings.Cookie;   // UC uses its own cookie jar, not the Quark one.
                if (!string.IsNullOrEmpty(sharedCookie))
                {
                    LogDetail("已登录，走「转存→取直链」路径（更稳定）");
                    try { return await SaveAndGetItemsAsync(files, ct); }
                    catch (OperationCanceledException) { throw; }
                    catch (CapacityDowngradeException)
                    {
                        Log("网盘容量不足，已自动改用「免转存」路径取直链（不写入网盘）。");
                        // Checked again before the retry so a cancellation during the failed save
                        // is not followed by a second fetch.
                        ct.ThrowIfCancellationRequested();
                        return await NoSaveGetItemsAsync(files, ct);
                    }
                }
                // Without a stored cookie for this drive, only the no-save route remains.
                LogDetail("未登录，走「免转存」路径（游客可能受额度限制）");
                return await NoSaveGetItemsAsync(files, ct);
            }
            return await DriveGetItemsAsync(files, ct);
        }
    }
}
