/*
 * Runs the download task list behind the main window: it sorts shared-folder entries, starts
 * batches of download jobs, folds their progress into task rows and handles the row context menu
 * (pause, resume, retry, cancel, delete). A batch goes RunJobs → RunJobsCoreAsync, which checks
 * disk space, runs the shared scheduler and routes every JobUpdate through a Progress<T> into
 * OnJobUpdate. OnJobUpdate then changes the matching TaskItem. Rows live in _tasks, with
 * _taskByJob as a Job→row index that AddTaskRow and RemoveTaskRow keep in step. Deleting a live
 * row takes two steps: the row is marked DeletePending and its job cancelled, and FinishDelete
 * later removes it. FinishDelete is reached from a terminal update in OnJobUpdate or from the
 * watchdog timeout, whichever comes first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine;
using AllaVel.Providers;
using Forms = System.Windows.Forms;

namespace AllaVel
{
    // ---- 分享链接 ----
    public partial class MainWindow
    {
        /// <summary>浏览列表 + 已选列表共用的文件名过滤（不区分大小写包含）</summary>
        private void OnFileFilterChanged(object sender, TextChangedEventArgs e)
        {
            // Null text becomes empty and surrounding spaces are dropped before the view is
            // re-filtered; _filesView may not exist yet, and any refresh error is swallowed.
            _fileFilter = (FileFilterBox.Text ?? "").Trim();
            try { _filesView?.Refresh(); } catch { }
        }

        /// <summary>目录视图排序：文件夹优先，同类按名（不区分大小写）</summary>
        private static List<ShareFileItem> SortDirEntries(IList<QuarkFileEntry> items)
        {
            // Folders get key 0 and files key 1, so folders come first, then names in
            // culture-aware, case-insensitive order. For example, file "b.txt", folder "A" and
            // file "a.txt" come out as A, a.txt, b.txt. Each entry is copied into a new
            // ShareFileItem; the input list is not reordered.
            return items
                .OrderBy(it => it.IsDir ? 0 : 1)
                .ThenBy(it => it.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(it => new ShareFileItem
                {
                    Fid = it.Fid,
                    Name = it.Name,
                    Size = it.Size,
                    IsDir = it.IsDir,
                    Token = it.Token,
                }).ToList();
        }
    }

    // ---- 任务调度 ----
    public partial class MainWindow
    {
        /// <summary>
        /// Builds one summary line over every unfinished task and logs it only when the text
        /// differs from the last line logged.
        /// </summary>
        private void LogAggregateProgress()
        {
            try
            {
                var live = _tasks.Where(t => t.State == JobState.Running || t.State == JobState.Pending ||
                                             t.State == JobState.Paused || t.State == JobState.DeletePending).ToList();
                // Clearing the last line once nothing is live means the first summary of the next
                // batch is always logged, even if its text matches the old one.
                if (live.Count == 0) { _lastProgressLog = null; return; }
                // 只有阶段文字的任务（校验中/复制中等）不计入总速度
                double sum = live.Where(t => string.IsNullOrEmpty(t.Phase)).Sum(t => t.DisplaySpeed);
                // Paused and delete-pending rows still count toward done/total, so the overall
                // percentage does not jump when a task is paused.
                long done = live.Sum(t => t.Done);
                long total = live.Sum(t => t.Total);
                int running = live.Count(t => t.State == JobState.Running);
                // Floors to one decimal place: done 1234 of total 10000 gives floor(123.4)/10 =
                // "12.3%". With no known total it shows a dash instead of dividing by zero.
                string pct = total > 0 ? (Math.Floor(done * 1000.0 / total) / 10.0).ToString("F1") + "%" : "—";
                // 各链路速度求和（链 0=服务器，其余=CDN）
                double[] linkSum = null;
                foreach (var t in live)
                {
                    var ls = t.LinkSpeeds;
                    if (ls == null) continue;
                    // The array length comes from the first task that reports link speeds. Later
                    // tasks add only as many entries as both arrays share, so extra links on a
                    // longer array are not counted.
                    if (linkSum == null) linkSum = new double[ls.Length];
                    int n = Math.Min(ls.Length, linkSum.Length);
                    for (int i = 0; i < n; i++) linkSum[i] += ls[i];
                }
                string linkPart = "";
                if (linkSum != null)
                {
                    var parts = new List<string>(linkSum.Length);
                    // 链 0 总是显示；其余链路速度为 0 的不显示，只剩一条时不单列
                    for (int i = 0; i < linkSum.Length; i++)
                    {
                        // Given sums {5 MB/s, 0, 2 MB/s}, parts become "链1 …" and "链3 …". Link 1
                        // always appears, and labels are the 1-based index, so a skipped zero link
                        // leaves a gap in the numbering.
                        if (i > 0 && linkSum[i] <= 0) continue;
                        parts.Add("链" + (i + 1) + " " + Util.FormatSize((long)linkSum[i]) + "/s");
                    }
                    // A lone link-1 entry would just repeat the total speed, so the per-link part
                    // is only shown when two or more links remain; it carries its own trailing
                    // comma.
                    if (parts.Count > 1) linkPart = string.Join(" / ", parts) + "，";
                }
                // Placeholder {4} sits before the total-speed text, so the per-link breakdown,
                // when present, is printed ahead of it.
                string line = string.Format("下载中：{0} 个任务（{1} 个在跑），{4}总速度 {2}/s，总进度 {3}",
                    live.Count, running, Util.FormatSize((long)sum), pct, linkPart);
                if (line == _lastProgressLog) return;
                _lastProgressLog = line;
                LogDetail(line);
            }
            catch { }
        }

        /// <summary>整批开跑前检查目标磁盘空间：未完成量（扣掉已落盘部分）超过目标盘剩余空间就提示一次。
        /// 用户选"是"继续整批；选"否"就把本批任务行全部移除。</summary>
        private bool EnsureDiskSpaceForJobs(List<DownloadJob> jobs)
        {
            // Returns true to let the batch start and false once the user declines. Any exception
            // ends in the catch that returns true, so an error in this check never stops a batch.
            try
            {
                if (jobs == null || jobs.Count == 0) return true;
                long required = 0;
                foreach (var j in jobs)
                {
                    // Jobs whose size is unknown (zero or less) add nothing to the requirement.
                    if (j == null || j.Pending == null || j.Pending.Size <= 0) continue;
                    long done = 0;
                    TaskItem ti = _tasks.FirstOrDefault(t => t != null && t.Job == j);
                    // Bytes already downloaded are subtracted: a 10 GB file with 4 GB done needs 6
                    // GB more.
                    if (ti != null && ti.Done > 0) done = ti.Done;  // 已落盘部分不再需要新空间
                    long remain = j.Pending.Size - done;
                    if (remain > 0) required += remain;
                }
                if (required <= 0) return true;
                // Only the first job whose Dest yields a directory picks the disk that is checked;
                // other jobs' destinations are not looked at.
                string dir = null;
                foreach (var j in jobs)
                {
                    if (j != null && !string.IsNullOrEmpty(j.Dest))
                    {
                        dir = Path.GetDirectoryName(j.Dest);
                        if (!string.IsNullOrEmpty(dir)) break;
                    }
                }
                if (string.IsNullOrEmpty(dir)) return true;
                // need is what free space is compared against and what the shortfall is computed
                // from, while required (the raw remaining bytes) is what the dialog shows as the
                // batch size.
                long need = DownloadSizing.RequiredDiskBytes(required, false);
                long free = FreeSpaceOn(dir);
                // A free value of 0 means FreeSpaceOn could not read the drive, so no prompt is
                // shown in that case.
                if (free <= 0 || free >= need) return true;
                string root = Path.GetPathRoot(dir) ?? dir;
                string brief = "这批文件需要：" + Util.FormatSize(required);
                string body = "目标磁盘空间不足，按现在的空间很可能下到一半就失败。" + System.Environment.NewLine +
                              System.Environment.NewLine +
                              brief + System.Environment.NewLine +
                              "磁盘 " + root + " 剩余：" + Util.FormatSize(free) + System.Environment.NewLine +
                              "还差：" + Util.FormatSize(need - free) + System.Environment.NewLine +
                              System.Environment.NewLine +
                              "建议先清理磁盘，或把下载目录换到空间更大的盘。" + System.Environment.NewLine +
                              "仍然开始下载吗？";
                // The dialog defaults to No, so pressing Enter cancels the batch.
                var res = AppDialog.Show(this, body, "磁盘空间不足",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (res == MessageBoxResult.Yes)
                {
                    Log("磁盘空间不足（需要 " + Util.FormatSize(need) + "，剩余 " + Util.FormatSize(free) + "），用户选择仍然下载。");
                    return true;
                }
                // 取消：把本批任务行移除
                foreach (var j in jobs)
                {
                    // On No, every row of this batch is removed from the list before false is
                    // returned.
                    if (j == null) continue;
                    TaskItem ti = _tasks.FirstOrDefault(t => t != null && t.Job == j);
                    if (ti != null) RemoveTaskRow(ti);
                }
                Log("已取消下载：目标磁盘空间不足（需要 " + Util.FormatSize(required) + "，剩余 " + Util.FormatSize(free) + "）。");
                return false;
            }
            catch { return true; }
        }

        /// <summary>目录所在磁盘的剩余空间（取不到按 0）</summary>
        private static long FreeSpaceOn(string dir)
        {
            try
            {
                // A relative path has an empty root; that, an unready drive or any exception all
                // report 0, which the caller treats as "unknown".
                string root = Path.GetPathRoot(dir);
                if (string.IsNullOrEmpty(root)) return 0L;
                var drive = new DriveInfo(root);
                return drive.IsReady ? drive.AvailableFreeSpace : 0L;
            }
            catch { return 0L; }
        }

        /// <summary>
        /// Fire-and-forget entry for a one-shot batch with no chain; ConfigureAwait(true) keeps the
        /// rest of the run on the UI thread.
        /// </summary>
        private async void RunJobs(List<DownloadJob> jobs)
        {
            await RunJobsCoreAsync(jobs, null).ConfigureAwait(true);
        }

        /// <summary>RunJobs 的链式版本：chain 非空时这一轮跑完只计一次"块"，最后一块跑完才做收尾汇报；
        /// chain 为 null 就是一次性全跑再收尾。</summary>
        private async Task RunJobsCoreAsync(List<DownloadJob> jobs, ChainRun chain)
        {
            // The disk check runs before the batch counter is touched, so a declined batch leaves
            // _batchRunningCount and the pause button as they were.
            if (!EnsureDiskSpaceForJobs(jobs))
            {
                return; // 用户选择"取消"→ 批量未开跑
            }
            // Progress<T> created on the UI thread posts each update back to that thread, so
            // OnJobUpdate can touch rows and controls directly.
            var progress = new Progress<JobUpdate>(OnJobUpdate);
            // The scheduler is read into a local once, so this batch keeps awaiting the instance
            // it started on even if _scheduler is replaced meanwhile.
            var sched = _scheduler;
            Interlocked.Increment(ref _batchRunningCount);   // 进入"一轮"：别人 await 之前先计，免得它清零误判（同步段由单 STA 串行保序）
            UpdatePauseAllButton(true);
            RefreshSleepGuard();
            try { await sched.RunAllAsync(jobs, progress, CancellationToken.None); }
            catch (ObjectDisposedException ex) { LogDetail("下载被中断：下载器被重新初始化（请重新开始该任务，已下载部分会续传）。" + ex.Message); }
            catch (Exception ex) { Log("下载异常: " + ex.Message); }
            finally { Interlocked.Decrement(ref _batchRunningCount); }   // finally 保证每轮都计一次
            LogDetail("本块下载结束");
            try
            {
                // With no chain, the summary covers just this batch. With a chain, only the call
                // for which NotifyChunkDone returns true reports, and it reports over every job in
                // the chain.
                if (chain == null)
                {
                    await FinishBatchAsync(jobs).ConfigureAwait(true);
                }
                else if (chain.NotifyChunkDone())
                {
                    await FinishBatchAsync(chain.AllJobs).ConfigureAwait(true);
                }
            }
            catch (Exception ex) { Log("收尾异常: " + ex.Message); }
        }

        private async Task FinishBatchAsync(List<DownloadJob> jobs)
        {
            try
            {
                // Counts come from the rows, not the jobs: rows already deleted are skipped, and
                // any state other than Complete or Skipped counts as not finished, Cancelled
                // included.
                int ok = 0, fail = 0, dup = 0;
                foreach (var j in jobs)
                {
                    TaskItem ti = FindTaskRow(j);
                    if (ti == null) continue;
                    if (ti.State == JobState.Complete) ok++;
                    else if (ti.State == JobState.Skipped) dup++;
                    else fail++;
                }
                string dupNote = dup > 0 ? $"（另有 {dup} 个重复任务已跳过）" : "";
                // Example: 3 complete, 0 failed, 1 skipped logs "全部完成：3 …" plus the skipped note;
                // 0 complete, 0 failed, 2 skipped logs only the skipped message.
                if (ok + fail + dup == 0) { /* 没有可统计的任务，保持静默 */ }
                else if (ok > 0 && fail == 0) Log($"全部完成：{ok} 个文件已下载完成。" + dupNote);
                else if (ok > 0) Log($"下载结束：{ok} 个完成，{fail} 个未完成。" + dupNote);
                else if (fail > 0) Log($"下载失败：{fail} 个文件未能完成，请查看任务列表。" + dupNote);
                else Log($"已跳过 {dup} 个重复任务（同一文件已在下载中）。");
            }
            catch { }
            // Cleanup runs after the summary even when counting threw, because the catch above
            // swallows it.
            await CleanupTransferredAsync().ConfigureAwait(true);
        }

        private TaskItem AddTaskRow(TaskItem item)
        {
            _tasks.Add(item);
            // _taskByJob 与 _tasks 同步维护
            if (item != null && item.Job != null) _taskByJob[item.Job] = item;
            return item;
        }

        /// <summary>批量添加任务行：逐行添加期间静默调和，整批加完后统一调和一次，
        /// _tasks/_taskByJob 内容与逐行 AddTaskRow 一致（顺序也一致）。</summary>
        private void AddTaskRows(IList<TaskItem> items)
        {
            if (items == null || items.Count == 0) return;
            // A single row skips the suppression, and nothing here calls SyncTaskSideEffects for
            // it.
            if (items.Count == 1) { AddTaskRow(items[0]); return; }   // 单行不值得静默再调和一遍
            bool wasSuppress = _suppressTaskSync;                    // 外层批量操作已自己静默时沿用外层、别抢着调和
            _suppressTaskSync = true;
            try { for (int i = 0; i < items.Count; i++) AddTaskRow(items[i]); }
            finally { _suppressTaskSync = wasSuppress; }
            // When an outer caller had already suppressed syncing, the caller is left to sync, so
            // side effects run once per outer operation.
            if (!wasSuppress) SyncTaskSideEffects();
        }

        /// <summary>任务列表刚改过（增删行）的整套调和：空状态 / 筛选计数 / 待下载记录。</summary>
        private void SyncTaskSideEffects()
        {
            // All three steps share one try, so an exception in an earlier step skips the later
            // ones.
            try { UpdateEmptyStates(); UpdateTaskFilterCounts(); SyncPending(); } catch { }
        }

        private TaskItem FindTaskRow(DownloadJob job)
        {
            if (job == null) return null;
            TaskItem hit;
            if (_taskByJob.TryGetValue(job, out hit)) return hit;
            // Falls back to a linear scan when the index misses and writes the hit back, so the
            // next lookup for that job is a dictionary hit.
            var found = _tasks.FirstOrDefault(t => t.Job == job);   // 字典没覆盖到（极端情况兜底）：线性查找顺手补回
            if (found != null) _taskByJob[job] = found;
            return found;
        }

        /// <summary>删任务行的入口：从 _tasks 删行，顺带把 _taskByJob 里的对应项摘掉。</summary>
        private void RemoveTaskRow(TaskItem item)
        {
            if (item == null) return;
            _tasks.Remove(item);
            if (item.Job != null) _taskByJob.Remove(item.Job);
        }

        /// <summary>按下标删任务行，同样维护 _taskByJob</summary>
        private void RemoveTaskRowAt(int index)
        {
            // Out-of-range indexes are ignored rather than throwing.
            if (index < 0 || index >= _tasks.Count) return;
            TaskItem item = _tasks[index];
            _tasks.RemoveAt(index);
            if (item != null && item.Job != null) _taskByJob.Remove(item.Job);
        }

        private void OnJobUpdate(JobUpdate u)
        {
            string destForCleanup;
            TaskItem ti = FindTaskRow(u.Job);
            // Updates for rows that were already removed (deleted, cancelled batch) are dropped
            // here.
            if (ti == null) return;

            // "删除"已发出 → job 真正停下时移除任务行（状态可能是 Cancelled 或 Failed，各 Worker 不同）
            if (ti.DeletePending && (u.State == JobState.Cancelled || u.State == JobState.Failed
                                     || u.State == JobState.Skipped || u.State == JobState.Complete))
            {
                // Any terminal state ends a pending delete, because different workers report a
                // stopped job as Cancelled, Failed, Skipped or Complete.
                FinishDelete(ti);
                return;
            }

            // 已请求暂停时吞掉仍推上来的 Running，别让任务"自己醒来"
            bool stillPausing = ti.PauseRequested && u.State == JobState.Running;
            if (!stillPausing)
            {
                // The failure time is stamped only on the first move into Failed, so repeated
                // Failed updates keep the original time; every other state resets it to MinValue.
                if (u.State == JobState.Failed && ti.State != JobState.Failed) ti.FailedAtUtc = DateTime.UtcNow;
                else if (u.State != JobState.Failed) ti.FailedAtUtc = DateTime.MinValue;   // 非失败态清掉失败时刻
                ti.State = u.State;
                // PauseRequested stays set until a state other than Paused is accepted, such as
                // Pending, Complete or Failed.
                if (u.State != JobState.Paused) ti.PauseRequested = false;
            }
            // Error 在任何状态下都同步；界面上显示友好描述，原文留在下面的日志里
            string rawErr = u.Error ?? "";
            // The row shows a readable description, while the raw error text is kept for the log
            // line below.
            ti.Error = rawErr.Length == 0 ? "" : ErrorText.DescribeDownloadError(rawErr);
            // 失败或取消原因写一行到日志（原文 + 友好描述）
            if ((u.State == JobState.Failed || u.State == JobState.Cancelled) && rawErr.Length > 0)
            {
                // The log line adds the description in brackets only when it differs from the raw
                // text; failures also get a note that retrying resumes from the last position.
                Log("[" + ti.Name + "] " + (u.State == JobState.Failed ? "失败" : "取消") + ": " + rawErr + (ti.Error != rawErr ? "（" + ti.Error + "）" : "")
                    + (u.State == JobState.Failed ? "（不是终局：右键「重试下载」会重新取链并从断点继续，已下载部分不会重下）" : ""));
            }

            if (u.Progress != null)
            {
                // becameKnown is taken before Total is overwritten, so it marks the first update
                // that brings a real size for this row.
                bool becameKnown = ti.Total <= 0 && u.Progress.Total > 0;
                if (!stillPausing)
                {
                    // Total 为 0 的样本不覆盖进度
                    if (u.Progress.Total > 0) { ti.Percent = u.Progress.Percent; ti.Done = u.Progress.Done; ti.Total = u.Progress.Total; }
                    ti.Speed = u.Progress.Speed;
                    ti.DisplaySpeed = u.Progress.DisplaySpeed;
                    ti.LinkSpeeds = u.Progress.LinkSpeeds;
                    ti.TrackPeak(u.Progress.DisplaySpeed);   // 记录速度峰值
                }
                if (!stillPausing && u.Progress.Total > 0) ti.Total = u.Progress.Total;
                if (becameKnown) _pendingLightSig = -1;
                // Phase is set even while a pause is pending, and cleared for every state except
                // Running.
                ti.Phase = u.State == JobState.Running ? u.Progress.Phase : null;  // 非运行态清掉（比如不再是「修复中…」）
            }

            // Complete forces 100 %, and Done equals Total when the size is known, even if the
            // last progress sample fell short.
            if (u.State == JobState.Complete) { ti.Percent = 100; if (ti.Total > 0) ti.Done = ti.Total; }

            // HistoryRecorded ensures one history entry and one advisor sample per row, even if
            // more terminal updates follow.
            if (!ti.HistoryRecorded && (u.State == JobState.Complete || u.State == JobState.Failed || u.State == JobState.Cancelled || u.State == JobState.Skipped))
            {
                ti.HistoryRecorded = true;
                string st = u.State == JobState.Complete ? "完成" : u.State == JobState.Failed ? "失败" : u.State == JobState.Skipped ? "已跳过" : "已取消";
                // When the total size is unknown, the bytes downloaded are recorded as the size.
                long sz = ti.Total > 0 ? ti.Total : ti.Done;
                HistoryStore.AddHistory(ti.Name, Util.FormatSize(sz), ti.Job.Dest, st);
                // 按结果记一条速度样本
                RecordAdvisorSample(ti, u.State == JobState.Complete);
                // 清理这个目标路径下的存储记录
                destForCleanup = ti.Job.Dest;
                // Dest is copied into a local and cleanup is queued on the dispatcher, not
                // awaited, so this handler returns without waiting for it.
                this.Dispatcher.BeginInvoke(new System.Action(async () => {
                    await CleanupStoredForDestAsync(destForCleanup);
                }));
            }

            // These run for every update that reaches a row, including ones swallowed while
            // pausing.
            SyncPending();
            UpdatePauseAllButton(false);
            PumpWatermark();
        }
    }

    // ---- 任务列表 UI（筛选 / 右键菜单 / 删除） ----
    public partial class MainWindow
    {
        private void OnTaskListRightClick(object sender, MouseButtonEventArgs e)
        {
            // Right-clicking an already selected row keeps the whole multi-selection, so menu
            // actions apply to all selected rows.
            var item = FindListBoxItem(e.OriginalSource as DependencyObject);
            if (item == null) return;   // 点在空白处——不挪选择
            if (item.IsSelected) return;
            TaskList.SelectedItems.Clear();
            item.IsSelected = true;     // 未选中行右键 → 把它设为唯一选中
        }

        /// <summary>右键点在空白处时不弹菜单</summary>
        private void OnTaskListContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Marking the event handled stops the menu from opening when the click hit no row.
            if (FindListBoxItem(e.OriginalSource as DependencyObject) == null) e.Handled = true;
        }

        /// <summary>选中行里尚未结束的（运行、排队、暂停、删除中）：暂停/恢复的文字和动作都只看它们。</summary>
        private static List<TaskItem> LiveRows(List<TaskItem> rows)
            => rows.Where(x => x.State == JobState.Running || x.State == JobState.Pending ||
                               x.State == JobState.Paused || x.State == JobState.DeletePending).ToList();

        /// <summary>菜单弹出时按选中行的状态切换暂停/恢复的文字与图标，并决定各项显隐</summary>
        private void OnTaskContextMenuOpened(object sender, RoutedEventArgs e)
        {
            var rows = TasksFromMenu(sender);
            if (rows.Count == 0) return;
            var live = LiveRows(rows);
            bool anyLive = live.Count > 0;
            // allPaused needs at least one live row. Selecting one Paused and one Complete row
            // gives live = [Paused], so the menu offers "恢复".
            bool allPaused = live.Count > 0 && live.All(x => x.State == JobState.Paused);
            TaskPauseResumeItem.Header = allPaused ? "恢复" : "暂停";
            TaskPauseResumeIcon.Data = allPaused
                ? (Geometry)this.FindResource("IconPlay") : (Geometry)this.FindResource("IconPause");
            TaskPauseResumeItem.Visibility = anyLive ? Visibility.Visible : Visibility.Collapsed;
            TaskCancelItem.Visibility = anyLive ? Visibility.Visible : Visibility.Collapsed;
            bool anyFailed = rows.Any(x => x.State == JobState.Failed);
            TaskRetryItem.Visibility = anyFailed ? Visibility.Visible : Visibility.Collapsed;
            bool anyVideo = rows.Any(x => x.CanPlay);
            TaskPlayItem.Visibility = anyVideo ? Visibility.Visible : Visibility.Collapsed;
            // The separator is hidden when none of the items above it are shown.
            TaskMenuSep1.Visibility = (anyLive || anyFailed || anyVideo) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>右键菜单「重试下载」：对所有选中的失败任务重新跑一次</summary>
        private void OnTaskRetry(object sender, RoutedEventArgs e)
        {
            var rows = TasksFromMenu(sender);
            if (rows.Count == 0) return;
            foreach (var ti in rows)
            {
                // Only Failed rows are resumed; other selected rows are left as they are.
                if (ti.State == JobState.Failed) ResumeTask(ti);
            }
        }

        /// <summary>右键菜单「暂停/恢复」：选中的全部已暂停就恢复，否则暂停尚未结束的任务</summary>
        private void OnTaskPauseResume(object sender, RoutedEventArgs e)
        {
            var rows = TasksFromMenu(sender);
            if (rows.Count == 0) return;
            // The same unfinished rows as the menu label decide, so a finished row in the selection
            // does not turn "恢复" into a pause.
            var live = LiveRows(rows);
            bool allPaused = live.Count > 0 && live.All(x => x.State == JobState.Paused);
            foreach (var ti in rows)
            {
                // In pause mode, every row not in a finished state is paused, Pending rows
                // included. In resume mode, only Paused rows are touched.
                if (allPaused) { if (ti.State == JobState.Paused) ResumeTask(ti); }
                else if (ti.State != JobState.Complete && ti.State != JobState.Failed && ti.State != JobState.Cancelled && ti.State != JobState.Skipped)
                    PauseTask(ti);
            }
        }

        private void OnTaskPause(object sender, RoutedEventArgs e)
        {
            foreach (TaskItem ti in TasksFromMenu(sender))
            {
                PauseTask(ti);
            }
        }

        /// <summary>行末图标按钮入口：已暂停 → 继续；否则 → 暂停。不二次确认</summary>
        private void OnTaskTogglePause(object sender, RoutedEventArgs e)
        {
            // The row arrives through the button's Tag; a button without a TaskItem tag does
            // nothing.
            TaskItem ti = (sender as Button)?.Tag as TaskItem;
            if (ti == null) return;
            if (ti.State == JobState.Paused) { ResumeTask(ti); return; }
            PauseTask(ti);
        }

        private void OnTaskCancel(object sender, RoutedEventArgs e)
        {
            foreach (TaskItem ti in TasksFromMenu(sender))
            {
                CancelTask(ti);
            }
        }

        /// <summary>多选一起删：二次确认一次，随后逐行删本地文件 + 任务行</summary>
        private void OnTaskDeleteLocal(object sender, RoutedEventArgs e)
        {
            // 没有目标路径的行无本地文件可删，过滤掉
            List<TaskItem> rows = TasksFromMenu(sender).Where(x => x != null && x.Job != null && !string.IsNullOrEmpty(x.Job.Dest)).ToList();
            if (rows.Count == 0) return;
            // One row shows its full path; several rows show up to 8 names, then an ellipsis.
            string names = rows.Count == 1 ? rows[0].Job.Dest
                : string.Join("\n", rows.Take(8).Select(x => "· " + x.Name)) + (rows.Count > 8 ? "\n…" : "");
            string body = string.Format("确定删除{0}本地文件吗？\n\n{1}\n\n（正在下载的会先取消；本地进度与续传信息一并清理，不可撤销）",
                rows.Count == 1 ? "以下" : rows.Count + " 个任务的", names);
            // Nothing is cancelled or deleted unless the user confirms this one prompt for the
            // whole selection.
            if (!UiSeams.ConfirmDeleteLocalFiles(this, body)) return;
            foreach (TaskItem li in rows)
            {
                {
                    string destToDelete = li.Job.Dest;
                    string nameToDelete = li.Name;
                    // Passing rows as the ignore list means other rows being deleted in this same
                    // action do not count as users of the path. So two selected rows with the same
                    // Dest both get a full delete.
                    if (HasOtherLiveTaskForDest(destToDelete, li, rows))
                    {
                        // 同一路径下还有别的未完成任务在使用：只把自己这行从列表拿掉，保留文件与续传信息
                        li.KeepLocalFiles = true;
                        Log("同一路径还有别的任务在使用，只移除任务行，本地文件与续传信息保留：「" + nameToDelete + "」");
                        if (li.State == JobState.Running || li.State == JobState.Pending ||
                                         li.State == JobState.Paused || li.State == JobState.DeletePending)
                        {
                            // The job is flagged and cancelled, then the row waits in
                            // DeletePending until a terminal update or the watchdog calls
                            // FinishDelete. KeepLocalFiles set above makes that call skip deleting
                            // files.
                            li.Job.DeleteAndRemoveRequested = true;
                            try { li.Job.CancelJob(); } catch { }
                            li.State = JobState.DeletePending;
                            li.DeletePending = true;
                            ScheduleDeleteWatchdog(li);
                        }
                        else { RemoveTaskRow(li); }
                        continue;
                    }
                    // Only rows whose files are actually deleted get their pending entry marked
                    // here.
                    MarkPendingDeleted(destToDelete);

                    // 仍在跑/暂停中的先发删除请求，等下载器停下再清磁盘
                    if (li.State == JobState.Running || li.State == JobState.Pending ||
                                     li.State == JobState.Paused || li.State == JobState.DeletePending)
                    {
                        li.Job.DeleteAndRemoveRequested = true;
                        try { li.Job.CancelJob(); } catch { }
                        li.State = JobState.DeletePending;
                        li.DeletePending = true;
                        ScheduleDeleteWatchdog(li);
                    }
                    else
                    {
                        RemoveTaskRow(li);   // 未运行的直接移除任务行
                        // The row is removed first, then files are deleted in the background and
                        // stored records are cleared on a later dispatcher turn.
                        DeleteLocalFilesAsync(destToDelete, nameToDelete);
                        // 清理这个路径下的存储记录
                        this.Dispatcher.BeginInvoke(new System.Action(async () => {
                            await CleanupStoredForDestAsync(destToDelete);
                        }));
                    }
                }
            }
            SyncPending();
            RefreshPendingEntry();
        }

        /// <summary>FinishDelete 收口：停稳 / 超时 → 移除行 + 清磁盘</summary>
        private void FinishDelete(TaskItem item)
        {
            // Clearing DeletePending first makes this run once per row, whichever of OnJobUpdate
            // or the watchdog gets here first.
            if (item == null || !item.DeletePending) return;
            item.DeletePending = false;
            string destToDelete = item.Job?.Dest;
            string nameToDelete = item.Name;
            RemoveTaskRow(item);
            this.Dispatcher.BeginInvoke(new System.Action(async () => {
                await CleanupStoredForDestAsync(destToDelete);
            }));
            // Rows flagged KeepLocalFiles lose only their row and stored records; the files stay
            // for the other task that shares the path.
            if (!item.KeepLocalFiles) DeleteLocalFilesAsync(destToDelete, nameToDelete);
            SyncPending();
            RefreshPendingEntry();
        }

        /// <summary>KeepLocalFiles 判据：列表里还另有未完成任务指向这个本地 dest（交给它往后用）=真返回</summary>
        private bool HasOtherLiveTaskForDest(string dest, TaskItem self, List<TaskItem> alsoIgnored)
        {
            if (string.IsNullOrEmpty(dest) || _tasks == null) return false;
            foreach (var t in _tasks)
            {
                if (t == null || object.ReferenceEquals(t, self)) continue;
                if (alsoIgnored != null && alsoIgnored.Contains(t)) continue;
                if (t.Job == null || string.IsNullOrEmpty(t.Job.Dest)) continue;
                // Paths are compared case-insensitively, so "D:\A.mp4" and "d:\a.mp4" count as the
                // same file.
                if (!string.Equals(t.Job.Dest, dest, StringComparison.OrdinalIgnoreCase)) continue;
                if (t.State == JobState.Running || t.State == JobState.Pending ||
                    t.State == JobState.Paused || t.State == JobState.DeletePending) return true;
            }
            return false;
        }

        private void DeleteLocalFilesAsync(string dest, string name)
        {
            if (string.IsNullOrEmpty(dest)) return;
            // File deletion runs on a pool thread; logging and pending sync are posted back to the
            // dispatcher because they touch UI state.
            System.Threading.Tasks.Task.Run(() => {
                try { DeleteLocalFiles(dest, name); }
                catch (Exception ex)
                {
                    try { this.Dispatcher.BeginInvoke(new System.Action(() => { Log("删除本地文件失败: " + ex.Message); })); } catch { }
                }
                // 磁盘清完再调和待下载记录
                try { this.Dispatcher.BeginInvoke(new System.Action(() => { try { SyncPending(); RefreshPendingEntry(); } catch { } })); } catch { }
            });
        }

        /// <summary>删除信号发出后的守护超时：没等到下载器停无所谓（磁盘清理后台继续），
        /// 但别让任务行永远挂在"删除中"状态</summary>
        private void ScheduleDeleteWatchdog(TaskItem item)
        {
            if (item == null) return;
            // The delay runs without a cancellation token; whether it does anything is decided
            // when it fires, by the DeletePending check.
            System.Threading.Tasks.Task.Delay(DeleteWaitTimeoutMs).ContinueWith(_ => {
                try
                {
                    this.Dispatcher.BeginInvoke(new System.Action(() => {
                        // If FinishDelete already ran from a terminal update, the timeout does
                        // nothing.
                        if (!item.DeletePending) return;  // 已被 FinishDelete 收口过
                        Log("删除超时（30 秒没等到下载器停下），任务行已移除，后台收尾与本地清理继续：「" + item.Name + "」");
                        FinishDelete(item);
                    }));
                }
                catch { }
            });
        }

        /// <summary>全部 / 进行中 / 失败 / 已完成 筛选 tab 的过滤谓词</summary>
        private bool TaskFilterPredicate(object o)
        {
            var ti = o as TaskItem;
            if (ti == null) return false;
            // "failed" also shows Cancelled and Skipped rows; DeletePending rows appear only under
            // the default "all" case, as does any unrecognized filter value.
            switch (_taskFilter)
            {
                case "active": return ti.State == JobState.Pending || ti.State == JobState.Running || ti.State == JobState.Paused;
                case "failed": return ti.State == JobState.Failed || ti.State == JobState.Cancelled || ti.State == JobState.Skipped;
                case "done": return ti.State == JobState.Complete;
                default: return true;
            }
        }
    }
}
