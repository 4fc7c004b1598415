/*
 * Routes UI and worker log messages into one queue, holds back repeats, and draws that queue into
 * the log text box. It also restores the log tail from disk and exports a diagnostics pack. Log
 * and LogFromWorker share _logDupGate and the _logDupSince/_logDupCount maps. The first hit of a
 * key is shown, later hits inside the window only raise a counter, and the first hit after the
 * window is shown again with a merged-count line before it. FlushLogs moves queued lines into
 * _logAll, trims them, and either appends to LogBox or leaves the work to RebuildLogBox, which
 * draws only the newest visible lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine;
using AllaVel.DownloadEngine.Planning;
using AllaVel.Providers.Shared;

namespace AllaVel;

public partial class MainWindow
{
    /// <summary>
    /// UI-side entry point, where every message becomes a non-detail line. Keys get a "ui:" prefix,
    /// which keeps them apart from the unprefixed keys that LogFromWorker records in the same maps.
    /// </summary>
    private void Log(string msg)
    {
        if (IsDuplicateCandidate(msg))
        {
            var dupKey = "ui:" + LogDupKey(msg);
            var emit = false;
            string? merged = null;
            lock (_logDupGate)
            {
                // Once more than MaxDupKeys keys are tracked, both maps are wiped. This bounds
                // their size, but it lets every key show once more.
                if (_logDupSince.Count > MaxDupKeys)
                {
                    _logDupSince.Clear();
                    _logDupCount.Clear();
                }

                var now = DateTime.UtcNow;
                // Example: a key seen at 0s is shown. At 10s and 30s it is only counted (count 2).
                // At 50s it is shown again, after a line saying 2 were merged, and the count goes
                // back to 0.
                if (!_logDupSince.TryGetValue(dupKey, out var since))
                {
                    _logDupSince[dupKey] = now;
                    _logDupCount[dupKey] = 0;
                    emit = true;
                }
                else if (now - since >= TimeSpan.FromSeconds(45))
                {
                    _logDupCount.TryGetValue(dupKey, out var suppressed);
                    _logDupSince[dupKey] = now;
                    _logDupCount[dupKey] = 0;
                    emit = true;
                    if (suppressed > 0)
                        merged = "（同类 " + suppressed + " 条已合并）";
                }
                else
                {
                    _logDupCount.TryGetValue(dupKey, out var suppressed);
                    _logDupCount[dupKey] = suppressed + 1;
                }
            }

            // The merged notice is queued before the message, so it sits between the lines it
            // summarises and the next shown one.
            if (merged is not null)
                EnqueueLog(merged, false);
            if (!emit)
                return;
        }

        EnqueueLog(msg, false);
    }

    /// <summary>
    /// Thin wrappers over LogClassify, UiPolicy and DownloadPolicy. A null or empty message is
    /// never a duplicate candidate, so Log queues it directly.
    /// </summary>
    private static bool IsDiagnosticOnly(string? msg) => LogClassify.IsDiagnosticOnly(msg);
    private static bool IsDuplicateCandidate(string? msg) => !string.IsNullOrEmpty(msg) && !LogDupExempt(msg);
    private void LogDetail(string msg) => EnqueueLog(msg, true);
    private int MaxParallelFor(PanKind kind) => UiPolicy.MaxParallelFor();
    private int ThreadsFor(PanKind kind) => UiPolicy.ThreadsFor(kind);
    private long TotalSpeedCapBytes => UiPolicy.TotalSpeedCapBytes;
    private int DefaultThreadsFor(PanKind kind) => UiPolicy.DefaultThreadsFor(kind);
    private int ThreadsOverrideFor(PanKind kind) => UiPolicy.ThreadsOverrideFor(kind);
    private static long SlowFloorFor(PanKind kind) => DownloadPolicy.SlowFloorFor(kind);

    /// <summary>
    /// Limits engine debug lines to DebugLogPerSecond per whole second of Environment.TickCount.
    /// Lines over the limit are counted in _debugLogDropped, and that total is written as one
    /// verbose line when the next second begins. Example: with a limit of 50 and 70 lines in one
    /// second, 50 are written, 20 are dropped, and the first call of the next second reports 20.
    /// </summary>
    private void AppendEngineDebugToDisk(string msg)
    {
        try
        {
            var sec = Environment.TickCount / 1000;
            if (Volatile.Read(ref _debugLogSecond) != sec)
            {
                Interlocked.Exchange(ref _debugLogSecond, sec);
                Interlocked.Exchange(ref _debugLogCount, 0);
                var dropped = Interlocked.Exchange(ref _debugLogDropped, 0);
                if (dropped > 0)
                    FileLog.Write(LogLevel.Verbose, "（上一秒有 " + dropped + " 条引擎调试日志因限流 " + DebugLogPerSecond + " 条/秒被丢弃）");
            }

            // The counter is raised before the check, so it keeps climbing for dropped lines too;
            // only the new-second reset above brings it back.
            if (Interlocked.Increment(ref _debugLogCount) > DebugLogPerSecond)
            {
                Interlocked.Increment(ref _debugLogDropped);
                return;
            }

            FileLog.Write(LogLevel.Verbose, msg);
        }
        catch
        {
            // 有意的降级：诊断落盘失败不应影响主流程。
        }
    }

    /// <summary>
    /// Worker-side entry point. Lines starting with either debug tag go only to the disk log.
    /// Everything else is queued as a detail line, which the log box hides unless verbose mode is
    /// on.
    /// </summary>
    private void LogFromWorker(string msg)
    {
        if (msg != null && (msg.StartsWith("[调试]", StringComparison.Ordinal) || msg.StartsWith("[debug]", StringComparison.Ordinal)))
        {
            AppendEngineDebugToDisk(msg);
            return;
        }

        // Uses the same suppression scheme as Log, but with the LogDupWindow interval instead of a
        // fixed 45 seconds and without the "ui:" prefix. Merged notices here are also detail
        // lines.
        if (!LogDupExempt(msg))
        {
            var dupKey = LogDupKey(msg);
            var emit = false;
            string merged = null;
            lock (_logDupGate)
            {
                var now = DateTime.UtcNow;
                if (!_logDupSince.TryGetValue(dupKey, out var since))
                {
                    _logDupSince[dupKey] = now;
                    _logDupCount[dupKey] = 0;
                    emit = true;
                }
                else if (now - since >= LogDupWindow)
                {
                    _logDupCount.TryGetValue(dupKey, out var suppressed);
                    _logDupSince[dupKey] = now;
                    _logDupCount[dupKey] = 0;
                    emit = true;
                    if (suppressed > 0)
                        merged = "（同类 " + suppressed + " 条已合并）";
                }
                else
                {
                    _logDupCount.TryGetValue(dupKey, out var suppressed);
                    _logDupCount[dupKey] = suppressed + 1;
                }
            }

            if (merged is not null)
                EnqueueLog(merged, true);
            if (!emit)
                return;
        }

        EnqueueLog(msg, true);
    }

    /// <summary>
    /// Moves at most TrimSweep lines per call from _logQueue into _logAll, and anything beyond that
    /// stays queued for the next call. It also collects the lines that the verbosity setting lets
    /// through, so they can be appended cheaply.
    /// </summary>
    private void FlushLogs()
    {
        if (_logQueue.IsEmpty && !_logViewDirty)
            return;

        var file = new System.Text.StringBuilder();
        var drained = 0;
        while (drained < TrimSweep && _logQueue.TryDequeue(out var line))
        {
            drained++;
            _logAll.Add(line);
            // Trace lines are kept in _logAll, so they appear in exports, but they are never
            // drawn.
            if (line.Trace)
                continue;
            if (_logVerbose || !line.Detail)
                file.Append(line.Text).Append(Environment.NewLine);
        }

        // Trimming drops lines from the front, so the box no longer matches _logAll and has to be
        // rebuilt rather than appended to.
        var trimmed = TrimLogLines();

        // 积压行数较多、或日志面板当前不可见时，不逐条追加——只标脏，
        // 等面板可见时整体重建一次。
        if (!_logViewDirty && _logAll.Count - _logRenderedCount >= 200)
            _logViewDirty = true;
        // While the view is off screen nothing is drawn; the dirty flag makes the next visible
        // flush rebuild from _logAll. The lines collected for appending are dropped, but they are
        // already kept in _logAll.
        var idle = !IsLogViewOnScreen();
        if (idle)
        {
            _logViewDirty = true;
            return;
        }

        // _logRenderedCount only moves forward on a rebuild, so appended lines keep widening the
        // gap. Example: with 1000 rendered and 1200 stored, the 200-line check above marks the box
        // dirty and this branch rebuilds it.
        if (trimmed || _logViewDirty)
        {
            _logViewDirty = false;
            RebuildLogBox();
        }
        else if (file.Length > 0)
        {
            LogBox.AppendText(file.ToString());
            LogBox.ScrollToEnd();
        }
    }

    /// <summary>
    /// 当前窗口与日志内容控件是否可见。
    /// 注意：选项卡切换只是 Visibility 变化、窗口没有隐藏，<see cref="Window.IsVisible"/> 仍为 true，
    /// 所以打开选项卡时的刷新由 <see cref="OnMainTabChanged"/> 显式触发。
    /// </summary>
    private bool IsLogViewOnScreen()
    {
        try
        {
            if (LogBox == null || !LogBox.IsVisible)
                return false;
            if (WindowState == WindowState.Minimized)
                return false;
            return IsVisible;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Once _logAll exceeds LogMaxLines, it is cut to the newest 1500 lines, or to TrimSweep lines
    /// if that is larger. The result tells whether anything was removed. Example: 3200 lines over
    /// the limit lose their oldest 1700.
    /// </summary>
    private bool TrimLogLines()
    {
        try
        {
            if (_logAll.Count <= LogMaxLines)
                return false;

            var keep = 1500;
            if (keep < TrimSweep)
                keep = TrimSweep;
            var excess = _logAll.Count - keep;
            // If LogMaxLines is below keep, the list can be over the limit yet need no cut; this
            // check covers that case.
            if (excess <= 0)
                return false;

            _logAll.RemoveRange(0, excess);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks _logAll from newest to oldest. It keeps up to LogVisibleMaxLines lines that pass the
    /// trace and verbosity filters, counts the older passing ones, then reverses the kept lines
    /// into time order. A non-zero count becomes a leading notice pointing to the full log.
    /// </summary>
    private void RebuildLogBox()
    {
        try
        {
            var visible = new List<LogLine>(LogVisibleMaxLines);
            var skipped = 0;
            for (var i = _logAll.Count - 1; i >= 0; i--)
            {
                var line = _logAll[i];
                if (line.Trace)
                    continue;
                if (!_logVerbose && line.Detail)
                    continue;
                if (visible.Count >= LogVisibleMaxLines)
                    skipped++;
                else
                    visible.Add(line);
            }

            visible.Reverse();
            var sb = new System.Text.StringBuilder();
            if (skipped > 0)
                sb.Append("…（更早的 ").Append(skipped).Append(" 行已省略，完整日志见 AllaVel.log 与诊断包）").Append(Environment.NewLine);
            for (var i = 0; i < visible.Count; i++)
                sb.Append(visible[i].Text).Append(Environment.NewLine);

            var text = sb.ToString();
            // Stores the full _logAll count, not the visible count, because FlushLogs measures its
            // backlog against this value.
            _logRenderedCount = _logAll.Count;
            // Skipping an identical assignment avoids resetting the box text and its scroll
            // position when nothing changed.
            if (!string.Equals(LogBox.Text, text, StringComparison.Ordinal))
            {
                LogBox.Text = text;
                LogBox.ScrollToEnd();
            }
        }
        catch
        {
            // 有意的降级：日志面板重绘失败不影响下载本身。
        }
    }

    /// <summary>
    /// At startup, refills _logAll from the last LogMaxLines stored lines. Lines tagged [诊] are
    /// skipped, and a [详] tag turns back into the Detail flag. Substring(4) strips the
    /// three-character tag and its space, the same prefix the export writes.
    /// </summary>
    private void RestoreLogFromDisk()
    {
        try
        {
            // Purging old logs is best effort, and a failure there does not stop the restore.
            try { LogStore.PurgeOldLogs(); } catch { }
            var tail = LogStore.LoadTail(LogMaxLines);
            if (tail == null || tail.Count == 0)
                return;
            foreach (var raw in tail)
            {
                if (string.IsNullOrEmpty(raw))
                    continue;
                if (raw.StartsWith("[诊] ", StringComparison.Ordinal))
                    continue;
                var detail = raw.StartsWith("[详] ", StringComparison.Ordinal);
                _logAll.Add(new LogLine { Text = detail ? raw.Substring(4) : raw, Detail = detail });
            }

            // _logAll may already hold lines before the restore, so the list is capped again
            // afterwards.
            if (_logAll.Count > LogMaxLines)
                _logAll.RemoveRange(0, _logAll.Count - LogMaxLines);
            RebuildLogBox();
        }
        catch
        {
            // 有意的降级：日志面板重绘失败不影响下载本身。
        }
    }

    /// <summary>
    /// A rebuild happens only on a real change, because RebuildLogBox filters on _logVerbose.
    /// </summary>
    private void OnLogLevelChanged(object sender, RoutedEventArgs e)
    {
        var verbose = LogVerboseRadio is not null && LogVerboseRadio.IsChecked == true;
        if (verbose == _logVerbose)
            return;

        _logVerbose = verbose;
        RebuildLogBox();
    }

    /// <summary>
    /// Builds a ZIP at the chosen path. It contains the in-memory log (detail lines re-tagged as on
    /// disk), the tail of startup-error.log, the assembly version and labelled setting and state
    /// entries. Each optional part has its own guard, so a failure leaves that part out instead of
    /// stopping the export.
    /// </summary>
    private void OnExportDiagnosticsPack(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出诊断包",
                Filter = "ZIP 压缩包|*.zip",
                FileName = "AllaVel-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip",
                AddExtension = true,
                OverwritePrompt = true
            };
            if (dlg.ShowDialog(this) != true)
                return;

            string? currentLog = null;
            try
            {
                var sb = new System.Text.StringBuilder();
                for (var i = 0; i < _logAll.Count; i++)
                {
                    var row = _logAll[i];
                    if (row is null)
                        continue;
                    if (row.Detail)
                        sb.Append("[详] ");
                    sb.Append(row.Text).Append(Environment.NewLine);
                }

                currentLog = sb.ToString();
            }
            catch
            {
                currentLog = null;
            }

            try
            {
                var startupErr = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup-error.log");
                if (File.Exists(startupErr))
                {
                    var tail = File.ReadAllLines(startupErr);
                    // Only the last 400 lines are taken. For example, 1000 lines give indices 600
                    // to 999.
                    var take = Math.Min(tail.Length, 400);
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine();
                    sb.AppendLine("===== startup-error.log（最近 " + take + " 行）=====");
                    for (var i = tail.Length - take; i < tail.Length; i++)
                        sb.AppendLine(tail[i]);
                    // If building the log failed, currentLog is null, and string concatenation
                    // then yields only this section.
                    currentLog += sb.ToString();
                }
            }
            catch
            {
                // 有意的降级：诊断包补充信息读取失败不应中断导出。
            }

            var ver = "";
            try
            {
                ver = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "";
            }
            catch
            {
                // 有意的降级：读取版本号失败不应中断导出。
            }

            var settingsEntries = new List<KeyValuePair<string, string>>
            {
                new("并发连接数（夸克/UC/阿里/迅雷）", string.Format("{0} / {1} / {2} / {3}",
                    ThreadsFor(PanKind.Quark), ThreadsFor(PanKind.Uc), ThreadsFor(PanKind.Ali), ThreadsFor(PanKind.Thunder))),
                new("同时下载任务数", EffectiveConcurrentTasks().ToString()),
                new("全场限速", _settings.MaxTotalSpeedKb <= 0 ? "不限" : _settings.MaxTotalSpeedKb + " KB/s"),
                new("慢连接下限（夸克/UC/阿里/迅雷）", string.Format("{0} / {1} / {2} / {3}",
                    Util.FormatSize(SlowFloorFor(PanKind.Quark)),
                    Util.FormatSize(SlowFloorFor(PanKind.Uc)),
                    Util.FormatSize(SlowFloorFor(PanKind.Ali)),
                    Util.FormatSize(SlowFloorFor(PanKind.Thunder)))),
                new("机械盘并发上限", _settings.HddMaxConcurrency.ToString()),
                new("下载目录", _settings.OutDir ?? ""),
                new("下载目录磁盘介质", DescribeOutDirMedia()),
                new("落盘方式", DescribeStorageModeChoice()),
                new("历史分片残留目录", _settings.PartsDirsKnown is { Count: > 0 } ? string.Join("；", _settings.PartsDirsKnown) : "(无)"),
                new("自动清理", _settings.AutoClean ? "开" : "关"),
                new("使用系统代理", _settings.UseSystemProxy ? "开" : "关"),
                new("主题", _settings.Theme.ToString()),
                new("已登录", string.IsNullOrEmpty(_settings.Who) ? "否" : "是"),
                new("全局连接预算", DownloadConnBudget.ToString())
            };

            settingsEntries.Add(new("当前网盘", IsLoggedInAny ? PanUrlParser.DisplayNameOf(_panAccount.ActiveKind) : "(未登录)"));
            settingsEntries.Add(new("当前模式", ShareMode ? "分享链接" : "我的网盘"));
            // Each pan reports online, has-credential or not-logged-in, plus its stored account
            // count. A failure for one pan becomes that pan's entry text and does not end the
            // loop.
            foreach (var panKind in new[] { PanKind.Quark, PanKind.Uc, PanKind.Ali, PanKind.Thunder })
            {
                string entry;
                try
                {
                    var live = PanIsLive(panKind);
                    var hasCred = HasPanCredential(panKind);
                    var count = AccountStore.LoadAll(panKind).Count;
                    var state = live ? "在线" : hasCred ? "有凭证" : "未登录";
                    entry = state + " · 账号 " + count + " 个";
                }
                catch (Exception ex)
                {
                    entry = "(读取失败: " + ex.Message + ")";
                }

                settingsEntries.Add(new(PanUrlParser.DisplayNameOf(panKind), entry));
            }

            settingsEntries.Add(new("资源快照", DiagProbe.DescribeResources()));
            var slow = DiagProbe.DescribeRecentSlowOps();
            settingsEntries.Add(new("最近慢操作", string.IsNullOrEmpty(slow) ? "(无)" : slow.TrimStart('；')));
            try
            {
                var n = 0;
                foreach (var t in _tasks)
                {
                    if (n >= 30)
                        break;
                    if (t is null)
                        continue;
                    // Reports up to 30 tasks that have an error, are active with a speed below 1,
                    // are paused, or are offline. Other tasks are skipped and do not use up the
                    // count.
                    var interesting = !string.IsNullOrEmpty(t.Error)
                                      || (t.State == JobState.Active && t.Speed < 1)
                                      || t.State == JobState.Paused
                                      || t.State == JobState.Offline;
                    if (!interesting)
                        continue;
                    n++;
                    settingsEntries.Add(new(
                        "任务现场 " + n.ToString("00"),
                        string.Format("{0} | {1} | {2} | {3}/{4} | {5}/s | 连接 {6} | {7}",
                            t.Name, t.PanGroup, t.State, Util.FormatSize(t.Done), Util.FormatSize(t.Total),
                            Util.FormatSize((long)t.Speed), t.ActiveConnections,
                            string.IsNullOrEmpty(t.Error) ? "(无错误)" : t.Error)));
                }
            }
            catch
            {
                // 有意的降级：遍历任务列表失败仍写出其它诊断字段。
            }

            // Create returns the path it wrote, which is logged. Any exception from the dialog or
            // from packing is logged as a detail line.
            var outPath = AllaVel.Services.DiagnosticsPack.Create(
                dlg.FileName,
                "鸽子下载 AllaVel",
                ver,
                currentLog,
                settingsEntries);
            LogDetail("诊断包已导出: " + outPath);
        }
        catch (Exception ex)
        {
            LogDetail("导出诊断包失败: " + ex.Message);
        }
    }

    /// <summary>当前下载目录所在磁盘的介质描述（供诊断包/日志使用，探测失败返回带原因的说明）。</summary>
    private string DescribeOutDirMedia()
    {
        try
        {
            var dir = _settings?.OutDir;
            if (string.IsNullOrEmpty(dir))
                return "(下载目录未设置)";
            // Appends a USB note when the directory's drive is USB-attached.
            var media = DiskMedia.DetectForPath(dir);
            var attached = DiskMedia.IsUsbAttached(dir);
            return DiskMedia.Describe(media) + (attached ? "，走 USB 总线" : "");
        }
        catch (Exception ex)
        {
            return "(探测失败: " + ex.Message + ")";
        }
    }

    /// <summary>描述当前用户的落盘方式选择（供诊断包/日志使用）。</summary>
    private string DescribeStorageModeChoice()
    {
        try
        {
            return "共写（先按大小预分配、分段写入；落盘方式已无其它选项）";
        }
        catch (Exception ex)
        {
            return "(读取失败: " + ex.Message + ")";
        }
    }

}
