/*
 * Window helpers for button busy states, status and player indicators, routing of diagnostics
 * callbacks, the capacity query, the native message hook and shutdown cleanup. BeginBusy and
 * EndBusyAsync work as a pair over _busyButtons and _busySavedContent. BeginBusy swaps in busy
 * content and saves the original, EndBusyAsync restores it once MinBusyMs has passed, and SetBusy
 * skips any button in that set. OnDiagnostics moves onto the dispatcher before it touches _tasks.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AllaVel.DownloadEngine;
using System.Windows.Shapes;
using Application = System.Windows.Application;

namespace AllaVel;

public partial class MainWindow
{
    /// <summary>
    /// Enables or disables the shared action buttons together. Any button owned by BeginBusy is
    /// skipped so its busy state is not overwritten.
    /// </summary>
    private void SetBusy(bool busy)
    {
        foreach (var btn in new[] { ParseBtn, DownloadSelBtn, DownloadAllBtn, DriveRefreshBtn, DriveUpBtn, FetchLinksBtn })
            if (btn is not null && !_busyButtons.Contains(btn))
                btn.IsEnabled = !busy;
    }

    private static long BusyClock() => Stopwatch.GetTimestamp();

    private bool BeginBusy(Button? btn, string busyText)
        => BeginBusy(btn, busyText, false);

    /// <summary>
    /// Returns false when the button is already busy, so callers can refuse a second start; a null
    /// button returns true and nothing changes. MinWidth is pinned to the current width so the
    /// swapped content cannot shrink the button. Hit testing stays on only for cancelable
    /// operations.
    /// </summary>
    private bool BeginBusy(Button? btn, string busyText, bool cancelable)
    {
        if (btn is null)
            return true;
        if (_busyButtons.Contains(btn))
            return false;
        _busyButtons.Add(btn);
        _busySavedContent[btn] = btn.Content;
        if (btn.ActualWidth > 0)
            btn.MinWidth = Math.Max(btn.MinWidth, btn.ActualWidth);
        btn.Content = UiBusy.BuildContent(busyText, btn);
        btn.IsHitTestVisible = cancelable;
        return true;
    }

    private async Task EndBusyAsync(Button? btn, long startedTicks)
    {
        if (btn is null)
            return;
        // Converts Stopwatch ticks to milliseconds. For example, if MinBusyMs were 400 and 150 ms
        // had passed, the busy content would stay another 250 ms.
        var elapsedRaw = (Stopwatch.GetTimestamp() - startedTicks) * 1000L / Stopwatch.Frequency;
        var remain = MinBusyMs - (int)elapsedRaw;
        if (remain > 0)
            await Task.Delay(remain);
        // Removal happens after the delay, so BeginBusy keeps rejecting the button until its
        // content is restored.
        if (_busySavedContent.TryGetValue(btn, out var saved))
            btn.Content = saved;
        _busySavedContent.Remove(btn);
        _busyButtons.Remove(btn);
        btn.IsHitTestVisible = true;
    }

    private static System.Windows.Shapes.Path MakeSpinner() => UiBusy.MakeSpinner();

    /// <summary>
    /// Shows a tray balloon only while the window is not visible.
    /// </summary>
    private void NotifyIfHidden(string title, string text)
    {
        try
        {
            if (IsVisible)
                return;
            _tray?.ShowBalloon(title, text);
        }
        catch
        {
            // 有意的降级：托盘气泡失败仅丢失提示，不影响解析/列表展示。
        }
    }

    private void UpdateDirMoreHint()
    {
        if (FileMoreHint is not null)
            FileMoreHint.Visibility = Visibility.Collapsed;
    }

    /// <summary>把按文件分配好的连接数打进日志，便于用户自己核对。</summary>
    private void LogAllocation(int[] threads)
    {
        if (threads is null || threads.Length <= 1)
            return;

        var uniform = true;
        for (var i = 1; i < threads.Length; i++)
        {
            if (threads[i] != threads[0])
            {
                uniform = false;
                break;
            }
        }

        if (uniform)
        {
            LogDetail(string.Format("本批 {0} 个文件，每个 {1} 路并发。", threads.Length, threads[0]));
            return;
        }

        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < threads.Length && i < 12; i++)
        {
            if (i > 0)
                sb.Append('、');
            sb.Append(threads[i]);
        }
        if (threads.Length > 12)
            sb.Append("…");

        LogDetail(string.Format(
            "已按文件大小分配连接数（总预算 {0}）：{1} —— 大文件多分、小文件少分，每文件不低于 {2} 路。",
            DownloadConnBudget, sb, MinThreadsPerFile));
    }

    /// <summary>
    /// When called off the UI thread, it re-posts itself with BeginInvoke, so _diagLatest, _tasks
    /// and task properties are only touched on the dispatcher thread.
    /// </summary>
    private void OnDiagnostics(DiagnosticsSnapshot? snap)
    {
        if (snap is null)
            return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action<DiagnosticsSnapshot>(OnDiagnostics), snap);
            return;
        }

        try
        {
            var key = string.IsNullOrEmpty(snap.Name) ? "(未命名)" : snap.Name;
            // The latest snapshot per name is stored even when no task matches.
            _diagLatest[key] = snap;
            TaskItem? match = null;
            // 回调里带着任务的目标路径，直接对上，避免同名任务张冠李戴
            foreach (var t in _tasks)
            {
                if (t is not null && t.Job is not null && !string.IsNullOrEmpty(snap.Dest)
                    && string.Equals(t.Job.Dest, snap.Dest, StringComparison.OrdinalIgnoreCase))
                {
                    match = t;
                    break;
                }
            }
            // 兜底：按文件名匹配；都对不上就不上报
            if (match is null && !string.IsNullOrEmpty(snap.Name))
            {
                foreach (var t in _tasks)
                    if (t is not null && t.Name == snap.Name) { match = t; break; }
            }
            if (match is not null)
            {
                match.ActiveConnections = snap.ActiveConnections;
                match.WorkerCount = snap.WorkerCount;
                // StalledOnce is sticky: a later snapshot that is not stalled does not clear it.
                if (snap.Stalled)
                    match.StalledOnce = true;
            }
        }
        catch
        {
            // 有意的降级：诊断回调失败不影响下载本身。
        }
    }

    private void RefreshPlayerStatus()
    {
        ApplyPlayerStatus(PlayerLocator.Find());
        RefreshPlayerHddMask();
    }

    /// <summary>设置页的播放器遮罩：下载目录在机械盘上时盖上模糊遮罩并显示提示。</summary>
    private void RefreshPlayerHddMask()
    {
        if (PlayerHddVeil is null || PlayerHddHint is null || PlayerCardContent is null)
            return;
        try
        {
            var dir = (_settings is not null ? _settings.OutDir : "")?.Trim();
            if (string.IsNullOrEmpty(dir))
                dir = EffectiveOutDir();
            var hdd = DiskMedia.DetectForPath(dir) == DiskMediaKind.Hdd;
            PlayerHddVeil.Visibility = hdd ? Visibility.Visible : Visibility.Collapsed;
            PlayerHddHint.Visibility = hdd ? Visibility.Visible : Visibility.Collapsed;
            if (hdd)
            {
                PlayerCardContent.Opacity = 0.35;
                if (PlayerCardContent.Effect is not System.Windows.Media.Effects.BlurEffect blur)
                {
                    blur = new System.Windows.Media.Effects.BlurEffect
                    {
                        KernelType = System.Windows.Media.Effects.KernelType.Gaussian,
                        Radius = 6
                    };
                    PlayerCardContent.Effect = blur;
                }

                blur.Radius = 6;
            }
            else
            {
                PlayerCardContent.Opacity = 1;
                PlayerCardContent.Effect = null;
            }
        }
        catch
        {
            // 有意的降级：遮罩刷新失败仅不显示提示。
        }
    }

    /// <summary>
    /// A null player means VLC was not found, so the fallback text, a warning dot and the get-VLC
    /// button are shown. Dot colours are set as resource references, so they follow theme changes.
    /// </summary>
    private void ApplyPlayerStatus(PlayerLocator.Player? p)
    {
        try
        {
            if (p is null)
            {
                PlayerStatusText.Text = "未检测到 VLC";
                if (PlayerPathText is not null)
                {
                    PlayerPathText.Text = "「打开」将回退到系统默认程序，边下边播未必可用（系统自带播放器通常打不开还没下完的文件）。";
                    PlayerPathText.ToolTip = PlayerPathText.Text;
                }

                if (PlayerStatusDot is not null)
                    PlayerStatusDot.SetResourceReference(Shape.FillProperty, "WarningBrush");
                GetVlcBtn.Visibility = Visibility.Visible;
            }
            else
            {
                PlayerStatusText.Text = "VLC 已就绪";
                if (PlayerPathText is not null)
                {
                    PlayerPathText.Text = p.ExePath ?? "";
                    PlayerPathText.ToolTip = p.ExePath;
                }

                if (PlayerStatusDot is not null)
                    PlayerStatusDot.SetResourceReference(Shape.FillProperty, "SuccessBrush");
                GetVlcBtn.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            if (PlayerStatusText is not null)
                PlayerStatusText.Text = "检测播放器失败";
            if (PlayerPathText is not null)
            {
                PlayerPathText.Text = ex.Message;
                PlayerPathText.ToolTip = ex.Message;
            }

            if (PlayerStatusDot is not null)
                PlayerStatusDot.SetResourceReference(Shape.FillProperty, "DangerBrush");
        }
    }

    /// <summary>
    /// Maps a few known hex codes to theme brush keys; the leading '#' is optional and case does
    /// not matter. Any other code, or a key missing from resources, is parsed as a colour, and a
    /// failed parse falls back to TextPrimaryBrush or black. Example: "#ef4444" becomes EF4444 and
    /// resolves to DangerBrush.
    /// </summary>
    private Brush ResolveStatusBrush(string? colorHex)
    {
        string? resourceKey = null;
        if (!string.IsNullOrEmpty(colorHex))
        {
            var key = colorHex.TrimStart('#').ToUpperInvariant();
            if (key is "333" or "333333" or "1F2430")
                resourceKey = "TextSecondaryBrush";
            else if (key is "1B6FB8" or "4F6BED")
                resourceKey = "PrimaryBrush";
            else if (key is "C0392B" or "EF4444")
                resourceKey = "DangerBrush";
            else if (key is "2E7D32" or "10B981")
                resourceKey = "SuccessBrush";
        }

        if (resourceKey is not null && TryFindResource(resourceKey) is Brush brush)
            return brush;
        try
        {
            return new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex)!);
        }
        catch
        {
            return TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
        }
    }

    /// <summary>
    /// Checks run in order, so an OK colour or 成功 gives the check-circle icon even when the text
    /// also contains failure words. The brush depends only on the colour flags, so failure text
    /// without an error colour still gets the secondary brush.
    /// </summary>
    private static Geometry PickStatusIcon(string text, string? colorHex, out Brush brush)
    {
        text = text ?? "";
        var isErr = colorHex?.IndexOf("C0392B", StringComparison.OrdinalIgnoreCase) >= 0
                    || colorHex?.IndexOf("EF4444", StringComparison.OrdinalIgnoreCase) >= 0;
        var isOk = colorHex?.IndexOf("2E7D32", StringComparison.OrdinalIgnoreCase) >= 0
                   || colorHex?.IndexOf("10B981", StringComparison.OrdinalIgnoreCase) >= 0;
        var isWait = text.Contains("正在") || text.Contains("等待") || text.Contains("请用")
                     || text.Contains("获取二维码");
        string key;
        if (isOk || text.Contains("成功"))
            key = "IconCheckCircle";
        else if (isErr || text.Contains("失败") || text.Contains("失效") || text.Contains("超时"))
            key = "IconXCircle";
        else if (isWait)
            key = "IconClock";
        else if (text.Contains("已扫码") || text.Contains("已确认"))
            key = "IconCheck";
        else
            key = "IconInfo";

        brush = (Brush)Application.Current.FindResource(
            isOk ? "SuccessBrush" : isErr ? "DangerBrush" : "TextSecondaryBrush");
        return (Geometry)Application.Current.FindResource(key);
    }

    /// <summary>查询本机网盘（当前活动网盘）存储空间：夸克走 quark 适配器，其余走 Own 通道。</summary>
    private async Task<(long Total, long Used)> OwnCapacityAsync()
    {
        if (OwnIsQuarkLike)
            return await _panAccount.Client!.GetCapacityAsync().ConfigureAwait(true);
        if (_panAccount.OwnProvider is null)
            return (0L, 0L);
        var info = await _panAccount.OwnProvider.GetSpaceAsync();
        PersistProviderToken();
        return info is null ? (0L, 0L) : (info.Total, info.Used);
    }

    /// <summary>
    /// The activation message restores the window and is marked handled. Clipboard updates call
    /// OnClipboardChanged but are left unhandled. The return value is zero in every case.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == App.WmActivateMain)
        {
            RestoreFromTray();
            handled = true;
        }
        else if (msg == NativeMethods.WmClipboardUpdate)
		{
			OnClipboardChanged();
		}
        return nint.Zero;
    }

    /// <summary>
    /// Each cleanup step has its own try block, so a failure in one cannot skip the later ones, and
    /// base.OnClosed always runs last. The clipboard listener handle is zeroed after removal.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        try
        {
            _logFlushTimer?.Stop();
        }
        catch
        {
            // 有意的降级：停止定时器是清理动作，失败无影响。
        }

        try
        {
            _tipTimer?.Stop();
        }
        catch
        {
            // 有意的降级：停止定时器是清理动作，失败无影响。
        }

        try
        {
            _sleepGuardTimer?.Stop();
        }
        catch
        {
            // 有意的降级：停止定时器是清理动作，失败无影响。
        }

        try
        {
            SleepGuard.Release();
        }
        catch
        {
            // 有意的降级：退出时释放防休眠状态的尽力动作，失败无影响。
        }

        try
        {
            _panAccount.Client?.StopKeepAlive();
        }
        catch
        {
            // 有意的降级：退出时停止心跳的尽力动作，失败无影响。
        }
        try
        {
            _share.Provider?.Dispose();
            _share.Provider = null;
        }
        catch
        {
            // 有意的降级：退出时释放 Provider 的尽力动作，失败无影响。
        }

        try
        {
            _tray?.Dispose();
            _tray = null;
        }
        catch
        {
            // 有意的降级：退出时释放托盘图标的尽力动作，失败无影响。
        }
        try
        {
            _mini?.Shutdown();
        }
        catch
        {
            // 有意的降级：退出时关闭迷你面板的尽力动作，失败无影响。
        }

        try
        {
            if (_clipboardHookHwnd != IntPtr.Zero)
            {
                NativeMethods.RemoveClipboardFormatListener(_clipboardHookHwnd);
                _clipboardHookHwnd = IntPtr.Zero;
            }
        }
        catch
        {
            // 有意的降级：退出时移除剪贴板监听的尽力动作，失败无影响。
        }
        base.OnClosed(e);
    }
}
