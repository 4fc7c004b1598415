using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine;
using AllaVel.Services;
using static AllaVel.Core.Support.ClientIdentity;

namespace AllaVel
{
    /// <summary>
    /// 下载入口（下载选中 / 全部 / 免转存 / 导出直链）、任务的继续与重试、分配连接数、未完成任务入口、退出。
    /// </summary>
    public partial class MainWindow
    {
        // ===== 下载入口 =====

        private List<ShareFileItem> SelectedFiles() =>
            FileList?.SelectedItems == null ? new List<ShareFileItem>() : FileList.SelectedItems.OfType<ShareFileItem>().ToList();

        /// <summary>当前目录已取到的全部条目（不只是已展示的那一批）。</summary>
        private List<ShareFileItem> CurrentDirFiles() => _curDir != null ? new List<ShareFileItem>(_curDir.Items) : _files.ToList();

        private void OnDownloadSelected(object sender, RoutedEventArgs e) => EnqueueDownload(sender, SelectedFiles(), false);

        private void OnDownloadAll(object sender, RoutedEventArgs e) => EnqueueDownload(sender, CurrentDirFiles(), false);

        private void OnNoSaveDownload(object sender, RoutedEventArgs e) => EnqueueDownload(sender, SelectedFiles(), true);

        /// <summary>入队期间再点一次按钮 = 终止入队（BeginEnqueue 负责）。</summary>
        private async void EnqueueDownload(object sender, List<ShareFileItem> files, bool forceNoSave)
        {
            var btn = sender as Button ?? DownloadSelBtn;
            if (!BeginEnqueue(btn)) return;
            long t0 = BusyClock();
            try
            {
                await StartDownloadAsync(files, _enqueueCts.Token, forceNoSave);
            }
            catch (OperationCanceledException) { Log("已终止入队（已加入队列的任务照常下载）。"); }
            catch (Exception ex) { Log("加入下载失败: " + ex.Message); }
            finally
            {
                _enqueueCts = null;
                _enqueueBusyBtn = null;
                await EndBusyAsync(btn, t0);
            }
        }

        /// <summary>取直链后选一种导出格式复制到剪贴板，或直接用这批直链下载。</summary>
        private async void OnFetchLinks(object sender, RoutedEventArgs e)
        {
            var selected = SelectedFiles();
            if (selected.Count == 0) selected = CurrentDirFiles();
            if (selected.Count == 0) { Log("没有可取直链的文件"); return; }
            if (!IsLoggedInAny && _share.Provider == null) { RequireLogin("取直链"); return; }
            var btn = sender as Button ?? FetchLinksBtn;
            if (!BeginEnqueue(btn)) return;
            long t0 = BusyClock();
            List<DownloadItem> items = null;
            SetBusy(true);
            try
            {
                var ct = _enqueueCts.Token;
                var files = await CollectFilesAsync(selected, "", 0, ct);
                items = await FetchItemsChunkedAsync(files, ct);
            }
            catch (OperationCanceledException) { Log("已终止取直链。"); }
            catch (Exception ex) { Log("取直链失败: " + ex.Message); }
            finally
            {
                SetBusy(false);
                _enqueueCts = null;
                _enqueueBusyBtn = null;
                await EndBusyAsync(btn, t0);
            }
            if (items == null) return;
            items = items.Where(it => it != null && !string.IsNullOrEmpty(it.Url)).ToList();
            if (items.Count == 0) { Log("没有取到直链"); return; }
            Log("已取到 " + items.Count + " 条直链，请选择导出方式。");
            ShowChoiceMenu(btn,
                Tuple.Create<string, Action>(FormatName(LinkExporter.Format.Aria2c), () => ExportLinks(items, LinkExporter.Format.Aria2c)),
                Tuple.Create<string, Action>(FormatName(LinkExporter.Format.Curl), () => ExportLinks(items, LinkExporter.Format.Curl)),
                Tuple.Create<string, Action>(FormatName(LinkExporter.Format.Motrix), () => ExportLinks(items, LinkExporter.Format.Motrix)),
                Tuple.Create<string, Action>(FormatName(LinkExporter.Format.Plain), () => ExportLinks(items, LinkExporter.Format.Plain)),
                Tuple.Create<string, Action>("用这批直链直接下载", () => { _ = StartDownloadFromItems(items); }));
        }

        private void ExportLinks(List<DownloadItem> items, LinkExporter.Format format)
        {
            try
            {
                var kind = DownloadPanKind;
                string text = LinkExporter.Export(items, format, EffectiveOutDir(), DownloadUserAgentFor(kind), DownloadRefererFor(kind), DownloadCookie);
                Clipboard.SetText(text);
                Log("已把 " + items.Count + " 条直链按「" + FormatName(format) + "」复制到剪贴板（直链有时效，请尽快使用）。");
                ShowIslandNotice("直链已复制到剪贴板");
            }
            catch (Exception ex) { Log("导出直链失败: " + ex.Message); }
        }

        // ===== 任务：暂停全部 / 继续 / 重试 =====

        /// <summary>有在下 / 排队的就全部暂停，否则把已暂停的全部恢复（与 UpdatePauseAllButton 的标签一致）。</summary>
        private void OnPauseAllClick(object sender, RoutedEventArgs e)
        {
            var running = _tasks.Where(t => t != null && (t.State == JobState.Downloading || t.State == JobState.Queued)).ToList();
            if (running.Count > 0) foreach (var t in running) PauseTask(t);
            else ResumeTasks(_tasks.Where(t => t != null && t.State == JobState.Paused).ToList());
            UpdatePauseAllButton(true);
        }

        /// <summary>已暂停的接着下，失败的重新取链从断点下。</summary>
        private void ResumeTask(TaskItem t)
        {
            if (t == null) return;
            ResumeTasks(new List<TaskItem> { t });
        }

        private void RetryFailedTask(TaskItem t)
        {
            if (t == null || t.State != JobState.Failed) return;
            ResumeTasks(new List<TaskItem> { t });
        }

        /// <summary>
        /// 同一个 job 再交给调度器：暂停中的就地恢复，已结束（失败）的重新跑一轮，进度从续传记录接上。
        /// 一次点的多行合成一批，只出一次批次汇报。
        /// </summary>
        private void ResumeTasks(List<TaskItem> rows)
        {
            var jobs = new List<DownloadJob>();
            foreach (var t in rows)
            {
                if (t?.Job == null) continue;
                if (t.State != JobState.Paused && t.State != JobState.Failed)
                {
                    Log("该任务当前状态不可继续（" + t.StatusText + "）");
                    continue;
                }
                Log((t.State == JobState.Paused ? "继续下载: " : "重新下载: ") + t.Name);
                t.PauseRequested = false;
                t.FailedAtUtc = DateTime.MinValue;
                t.Error = "";
                t.State = JobState.Queued;
                jobs.Add(t.Job);
            }
            if (jobs.Count == 0) return;
            RunJobs(jobs);
            UpdatePauseAllButton(true);
        }

        // ===== 作业参数 =====

        /// <summary>按网盘分组分配每个文件的连接数：同一家网盘的文件共用一份预算，上限是该网盘的连接数设置。</summary>
        private int[] AllocateThreadsByPan(List<long> sizes, List<PanKind> kinds)
        {
            var result = new int[sizes.Count];
            foreach (var group in Enumerable.Range(0, sizes.Count).GroupBy(i => i < kinds.Count ? kinds[i] : PanKind.Quark))
            {
                var idx = group.ToList();
                int[] part = ThreadAllocator.Allocate(idx.Select(i => sizes[i]).ToList(), ThreadsFor(group.Key),
                    DownloadConnBudget, MinThreadsPerFile, EffectiveConcurrentTasks());
                for (int j = 0; j < idx.Count; j++) result[idx[j]] = part[j];
            }
            return result;
        }

        private static string BuildSourceKey(long size, int panKind, string fid) => SourceKey.Build(size, panKind, fid);

        /// <summary>下载目录：设置里的目录，空时退回「下载\鸽子下载」。</summary>
        private string EffectiveOutDir()
        {
            string dir = _settings?.OutDir;
            return string.IsNullOrWhiteSpace(dir) ? Path.Combine(Util.GetDownloadsFolder(), "鸽子下载") : dir;
        }

        // ===== 未完成任务 =====

        /// <summary>任务页的「未完成的任务」入口：上次留下、还没接着下的记录有几条。</summary>
        private void RefreshPendingEntry()
        {
            if (PendingEntryBtn == null) return;
            int n = PendingStore.Carried().Count;
            PendingEntryBtn.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            PendingEntryBtn.Content = "未完成的任务（" + n + "）";
        }

        private void OnPendingEntryClick(object sender, RoutedEventArgs e)
        {
            try { ShowPendingOnStartup(); }
            catch (Exception ex) { Log("未完成任务列表打开失败：" + ex.Message); }
            RefreshPendingEntry();
        }

        /// <summary>
        /// 清掉下载目录里没人认领的续传记录：既不在任务列表、也不在未完成任务存档里，而且目标文件和分片都已不在（没有可续的东西）。
        /// 在后台线程扫，不挡界面。
        /// </summary>
        private void SweepOrphanResumeFiles()
        {
            string outDir = EffectiveOutDir();
            if (!Directory.Exists(outDir)) return;
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in PendingStore.All()) if (!string.IsNullOrEmpty(p?.Dest)) known.Add(p.Dest);
            foreach (var t in _tasks) if (!string.IsNullOrEmpty(t?.Job?.Dest)) known.Add(t.Job.Dest);
            List<string> roots = AllPartsRoots();
            Task.Run(() =>
            {
                int removed = 0;
                try
                {
                    foreach (string res in Directory.EnumerateFiles(outDir, "*" + PartsPaths.ResumeSuffix, SearchOption.AllDirectories))
                    {
                        string dest = res.Substring(0, res.Length - PartsPaths.ResumeSuffix.Length);
                        if (known.Contains(dest) || File.Exists(dest) || Directory.Exists(dest + PartsPaths.PartsSuffix)) continue;
                        if (PartsPaths.EnumeratePartialPaths(dest, roots).Any(p => File.Exists(p) || Directory.Exists(p))) continue;
                        try { File.Delete(res); removed++; } catch { }
                    }
                }
                catch (Exception ex) { LogFromWorker("清理孤儿续传记录中断：" + ex.Message); }
                if (removed > 0) LogFromWorker("已清理 " + removed + " 个没有对应文件的续传记录。");
            });
        }

        // ===== 退出 =====

        /// <summary>真正退出：记下未完成任务，关窗（OnClosed 收尾）并结束程序。</summary>
        private void ExitApp()
        {
            _exiting = true;
            try { SyncPending(); } catch { }
            // Called from inside Closing, where Close() may not be called again; the close is
            // queued behind it.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try { Close(); } catch { }
                System.Windows.Application.Current?.Shutdown();
            }));
        }
    }
}
