/*
 * Builds the main window at startup and keeps two background chores running. The constructor works
 * in order. It binds the file and task lists to filtered and grouped views, cleans up the account
 * store, and starts the dispatcher timers for logs, sleep guard, stall, retry, progress and
 * capacity. It then loads settings, routes each provider's log sink into the window log, settles
 * on a writable download folder, and builds the scheduler from those settings. Last, it starts a
 * background login for the first netdisk kind that has a saved credential. A 30-second timer
 * re-queues failed tasks through RunAutoRetryPass, and an expired Xunlei token is renewed in the
 * background with a cooldown and a debounce.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine;
using AllaVel.DownloadEngine.Models;
using AllaVel.DownloadEngine.Resume;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Aliyun;
using AllaVel.Providers.Xunlei;
using AllaVel.Services;

namespace AllaVel;

public partial class MainWindow : Window, IStoredCleanupHost
{
    private readonly object _cleanupLock = new();
    private readonly System.Collections.Generic.List<string> _pendingCleanupFids = new();

    // ---- State ----
    private readonly PanAccount _panAccount = new();
    private readonly ShareSession _share = new();
    /// <summary>
    /// With an initial count of one and a maximum of one, this gate admits a single holder at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _panSwitchGate = new(1, 1);
    private string _curFid = "0";
    private SettingsAccess _settings = new();
    private readonly AllaVel.Core.Support.LinkCache _linkCache = new();   // 直链缓存
    /// <summary>取链流水线与换链用的直链缓存就是 _linkCache：换账号、解析新分享时随它一起清空。</summary>
    private AllaVel.Core.Support.LinkCache LinkCacheForAccount => _linkCache;
    /// <summary>
    /// Counts automatic retry rounds already spent per job destination path, compared
    /// case-insensitively; RunAutoRetryPass reads and bumps it, and clears it wholesale once it
    /// passes 500 entries.
    /// </summary>
    private readonly Dictionary<string, int> _autoRetryRoundsByDest =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<LogLine> _logQueue = new();
    private readonly List<LogLine> _logAll = new(); // detail backlog so toggling doesn't lose lines
    private readonly HashSet<Button> _busyButtons = new();
    private readonly Dictionary<string, DirCacheEntry> _dirCache = new();
    private readonly List<ShareFileItem> _dirSizeQueue = new();
    private int _pendingLightSig = -1;
    private readonly Dictionary<DownloadJob, TaskItem> _taskByJob = new();
    private readonly ConcurrentDictionary<string, DiagnosticsSnapshot> _diagLatest = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Generic.Dictionary<PanKind, AccountProfile> _panStateAccountCache = new();
    private DateTime _panStateAccountCacheUtc = DateTime.MinValue;
    private DateTime _aliyunAutoRenewBlockedUntil = DateTime.MinValue;
    private DateTime _aliyunAutoRenewLastTry = DateTime.MinValue;
    private DateTime _xunleiAutoRenewBlockedUntil = DateTime.MinValue;
    private DateTime _xunleiAutoRenewLastTry = DateTime.MinValue;
    private readonly System.Collections.Generic.Dictionary<string, long> _dirSizeCache = new();
    private int _queueLowWater = 6;
    private readonly System.Collections.Generic.HashSet<string> _taskGroupNamesUsed = new();
    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Windows.Controls.Border>> _favoriteBadges = new();
    private System.Collections.Generic.List<ShareHistoryEntry> _historyItems = new();
    private readonly System.Collections.Generic.Dictionary<string, System.Windows.Controls.Border> _historyBadges = new();
    private string _islandChainVerb = "正在准备直链";
    private readonly System.Collections.Generic.Dictionary<string, int> _logDupCount = new();
    private readonly System.Collections.Generic.Dictionary<string, DateTime> _logDupSince = new();
    private readonly object _logDupGate = new();
    private readonly Dictionary<Button, object> _busySavedContent = new();
    private readonly DownloadPolicyProvider _policyProvider = new();
    private string _loginNick = "";

    // ---- 面板状态 性能：节流重建 ----
    private DateTime _panStateLastRebuildUtc = DateTime.MinValue;

    // ---- 面板状态：切 tab 兜底 ----
    private readonly System.Collections.Generic.List<DriveTabEntry> _driveTabs = new();
    private int _tipIndex = -1;
    private readonly ObservableCollection<ShareFileItem> _files = new();
    private readonly ObservableCollection<TaskItem> _tasks = new();
    private string _taskFilter = "all";
    private readonly System.Collections.Generic.List<string> _pathList = new();
    private readonly System.Collections.Generic.Stack<string> _fidStack = new();
    private readonly NavSnapshot _shareNav = new(), _driveNav = new();
    private string _fileFilter = "";

    /// <summary>
    /// Order matters here: the views and their handlers are set up before any data arrives,
    /// settings are loaded before the scheduler is built and before the startup login reads saved
    /// tokens, and the login starts last.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        DiagProbe.Sink = LogDetail;
        DiagProbe.Start(Dispatcher);
        FileList.ItemsSource = _files;
        _filesView = CollectionViewSource.GetDefaultView(_files);
        // An empty filter shows every item; otherwise an item stays when its name contains the
        // filter text, ignoring case in the current culture, and a null name counts as empty, so
        // it is hidden by any non-empty filter.
        _filesView.Filter = o =>
        {
            if (o is not ShareFileItem it) return false;
            var f = _fileFilter ?? "";
            return f.Length == 0 || (it.Name ?? "").IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0;
        };
        _taskView = CollectionViewSource.GetDefaultView(_tasks);
        _taskView.Filter = TaskFilterPredicate;
        // Two group descriptions nest the task list: first by PanGroup, then by TaskGroupName
        // inside each of those groups.
        _taskView.GroupDescriptions.Add(new PropertyGroupDescription("PanGroup"));
        _taskView.GroupDescriptions.Add(new PropertyGroupDescription("TaskGroupName"));
        TaskList.ItemsSource = _taskView;
        ShareModeRadio.IsChecked = true;
        UpdateAccountCard(null);

        // ---- 启动即收敛（不必等手动切网盘）----
        // 1) 保证存在合法主账号。
        // 2) 清理重复的阿里/迅雷档案。
        try { AccountStore.EnsurePrimaryFlags(); } catch { }
        try
        {
            // Returns how many duplicate profiles were removed; a log line is written only when
            // that is above zero, and any failure is swallowed so startup carries on.
            int dedup = AccountStore.DedupeAllProviderAccounts();
            if (dedup > 0) LogDetail("[账号] 启动时收敛了 " + dedup + " 份重复的阿里/迅雷档案");
        }
        catch { }

        NavList.SelectedIndex = 0;
        Tabs.SelectedIndex = 0;
        // The handler is attached after the initial SelectedIndex is set, so that first selection
        // does not run OnTabsSelectionChanged.
        Tabs.SelectionChanged += OnTabsSelectionChanged;
        // Window hooks wait for SourceInitialized because the native window handle exists only
        // from that event on.
        SourceInitialized += (_, _) => AttachWindowHooks();
        _files.CollectionChanged += (_, _) => RequestUpdateEmptyStates();
        // ScrollChanged bubbles up from the list's inner ScrollViewer, so it is caught with
        // AddHandler on the list itself.
        FileList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnFileListScrollChanged));
        _tasks.CollectionChanged += (_, e) =>
        {
            if (_suppressTaskSync) return;   // 批量加载：人工收尾，避免每行一次全量扫描
            UpdateEmptyStates();
            UpdateTaskFilterCounts();
            SyncPending();
        };
        _filesView.CollectionChanged += (_, _) => UpdateEmptyStates();

        // Each DispatcherTimer here is tied to this window's Dispatcher, so its tick runs on the
        // UI thread at Background priority.
        _logFlushTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(LogFlushMs), DispatcherPriority.Background,
            (_, _) => FlushLogs(), Dispatcher);
        _logFlushTimer.Start();
        // Old log files are purged every six hours; a failed purge is ignored and retried on the
        // next tick.
        _logPurgeTimer = new DispatcherTimer(TimeSpan.FromHours(6), DispatcherPriority.Background,
            (_, _) => { try { LogStore.PurgeOldLogs(); } catch { } }, Dispatcher);
        _logPurgeTimer.Start();
        // From here on, app-wide log calls go to EnqueueLog, and the flush timer above drains them
        // on the UI thread.
        App.LogSink = (s, d) => EnqueueLog(s, d);
        RestoreLogFromDisk();

        _sleepGuardTimer = new DispatcherTimer(TimeSpan.FromSeconds(SleepGuardTickSec), DispatcherPriority.Background,
            (_, _) => RefreshSleepGuard(), Dispatcher);
        _sleepGuardTimer.Start();
        _stallTickTimer = new DispatcherTimer(TimeSpan.FromSeconds(StallTickSec), DispatcherPriority.Background,
            (_, _) => RefreshStallIndicators(), Dispatcher);
        _stallTickTimer.Start();
        SleepGuard.Log = Log;

        // Every 30 seconds RunAutoRetryPass looks for failed tasks that are due for another
        // attempt.
        _autoRetryTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
            (_, _) => RunAutoRetryPass(), Dispatcher);
        _autoRetryTimer.Start();
        _progressLogTimer = new DispatcherTimer(TimeSpan.FromSeconds(ProgressLogSec), DispatcherPriority.Background,
            (_, _) => LogAggregateProgress(), Dispatcher);
        _progressLogTimer.Start();
        _capacityTimer = new DispatcherTimer(TimeSpan.FromSeconds(CapacityRefreshSec), DispatcherPriority.Background,
            (_, _) => OnCapacityTick(), Dispatcher);
        _capacityTimer.Start();

        // Everything below reads this loaded settings object; the timers above only tick once the
        // constructor has returned to the dispatcher.
        _settings = SettingsStore.Load();
        InitTips();
        AllaVel.Providers.Quark.QuarkClient.Diag = msg => LogDetail(msg);
        _cleanupService = new StoredCleanupService(this);
        AllaVel.DownloadEngine.Models.H2Switch.ConfiguredDefault = _settings.UseH2;
        // Each sink wraps the window log in try/catch, so a logging failure never escapes into the
        // store or client that raised it.
        HistoryStore.LogSink = msg => { try { Log(msg); } catch { } };
        AdvisorStore.LogSink = msg => { try { Log(msg); } catch { } };
        FavoriteStore.LogSink = msg => { try { Log(msg); } catch { } };
        FileResumeStore.LogSink = msg => { try { LogDetail(msg); } catch { } };
        AllaVel.Providers.Quark.QuarkSession.DiagSink = msg => { try { LogDetail(msg); } catch { } };
        AllaVel.Providers.Aliyun.AliyunClient.DiagSink = msg => { try { LogDetail(msg); } catch { } };
        XunleiClient.DiagSink = msg => { try { LogDetail(msg); } catch { } };
        // ---- 迅雷验证码：宿主提供身份/弹窗协调 ----
        XunleiCaptchaFetcher.IsBlocked = () => _panWebLoginOpen;
        // A reported device id is persisted only when it is non-empty and differs by ordinal
        // comparison from the stored one, so repeated reports of the same id do not rewrite the
        // settings file.
        XunleiCaptchaFetcher.DeviceIdSink = dev =>
        {
            try
            {
                if (string.IsNullOrEmpty(dev) || _settings == null) return;
                if (string.Equals(_settings.XunleiWebDeviceId, dev, StringComparison.Ordinal)) return;
                _settings.XunleiWebDeviceId = dev;
                SettingsStore.Save(_settings);
            }
            catch { }
        };
        // If an earlier start moved downloads to a fallback folder and the original folder is
        // writable again, switch back and clear the marker.
        if (!string.IsNullOrEmpty(_settings.OutDirFallbackFrom) && Util.IsWritable(_settings.OutDirFallbackFrom))
        {
            Log("原下载目录已恢复可写，切回: " + _settings.OutDirFallbackFrom);
            _settings.OutDir = _settings.OutDirFallbackFrom;
            _settings.OutDirFallbackFrom = "";
            SettingsStore.Save(_settings);
        }
        // 按候选顺序挑一个可写的下载目录。
        string? resolvedOut = OutDirFallbackRules.Pick(
            new[] { _settings.OutDir, Path.Combine(Util.GetDownloadsFolder(), "鸽子下载"), Util.GetLocalAppDataDir(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads") },
            c => Util.IsWritable(c),
            c => FreeSpaceOn(c));
        // When Pick finds nothing, the local app-data folder is used regardless.
        if (resolvedOut == null) resolvedOut = Util.GetLocalAppDataDir();   // 兜底
        // The folder is replaced only when the pick differs, ignoring case, from the configured
        // one; a non-empty original is kept in OutDirFallbackFrom, which the check above uses on a
        // later start to switch back.
        if (!string.Equals(resolvedOut, _settings.OutDir, StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(_settings.OutDir)) _settings.OutDirFallbackFrom = _settings.OutDir;  // 原址留着，恢复可写后切回
            _settings.OutDir = resolvedOut;
            SettingsStore.Save(_settings);
            Log("下载目录不可写（可能是 Windows「受控文件夹访问」拦截），已临时改用: " + resolvedOut + "（原目录已保留，恢复可写后下次启动会切回）");
        }
        // The scheduler is built only after settings are loaded and the output folder is settled,
        // using the effective number of concurrent tasks and the connection budget.
        _scheduler = new DownloadScheduler(EffectiveConcurrentTasks(), DownloadConnBudget);
        _scheduler.Log = LogFromWorker;
        _scheduler.Diagnostics = OnDiagnostics;
        ApplyFusionSettingsToScheduler();
        LoadSettingsToUi();
        RebuildPolicy();
        try
        {
            // The tier, its per-task ceiling and the pool budget are worked out only for the
            // startup log line; a budget of zero or less is shown as automatic, and the whole
            // block is guarded so a failure here cannot stop startup.
            int tier = SpeedTier.Normalize(_settings.SpeedTier), ceiling = SpeedTier.Ceiling(tier);
            int budget = ConcurrencyBudget.ForExplicit(ceiling, EffectiveConcurrentTasks());
            LogDetail("启动 AllaVel " + (typeof(MainWindow).Assembly.GetName().Version?.ToString()) + "，档位 "
                      + SpeedTier.Name(tier) + "（单任务 " + ceiling + "），同时下载 " + EffectiveConcurrentTasks()
                      + "，全局并发池 " + (budget > 0 ? budget.ToString() : "自动") + "，日志 " + LogStore.FilePath);
        }
        catch { }
        UpdateService.Attach(_settings);

        // On Loaded the window is fitted and brought forward; slower work is queued at
        // ApplicationIdle so it runs after the first frame is drawn.
        Loaded += (_, _) =>
        {
            try { FitToWorkArea(); } catch { }
            try
            {
                if (!IsVisible) Show();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
            }
            catch { }

            StartPartsSweep();
            // ShowPendingAfterLoginAsync is started without being awaited; it catches its own
            // errors step by step.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() => { _ = ShowPendingAfterLoginAsync(); }));
            try { RefreshPendingEntry(); } catch { }
            // 空闲时再静默查更新，不和首屏抢主线程。
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(async () =>
            {
                try
                {
                    NotifyCachedUpdateIfAny();   // 上次探到的新版在这儿显示
                    await UpdateService.RunStartupCheckAsync(_settings, OnUpdateFound);
                }
                catch (Exception ex) { LogDetail("[更新] 启动检查失败: " + ex.GetType().Name + " " + ex.Message); }
            }));
            ApplyWindowRoundedCorners();
            InitTray();
        };

        // ---- Launch: remembered netdisk + its saved credential → auto login ----
        var startTokens = new System.Collections.Generic.Dictionary<PanKind, string?>
        {
            [PanKind.Quark] = _settings.Cookie,
            [PanKind.UcNetdisk] = _settings.UcCookie,
            [PanKind.Aliyun] = !string.IsNullOrEmpty(_settings.AliyunRefreshToken) ? "rt:" + _settings.AliyunRefreshToken
                : !string.IsNullOrEmpty(_settings.AliyunAccessToken) ? "at:" + _settings.AliyunAccessToken : null,
            [PanKind.Xunlei] = !string.IsNullOrEmpty(_settings.XunleiPanToken)
                ? _settings.XunleiPanToken
                : !string.IsNullOrEmpty(_settings.XunleiWebRefreshToken)
                    ? "xlrt:" + _settings.XunleiWebRefreshToken
                    : !string.IsNullOrEmpty(_settings.XunleiRefreshToken) ? "xlrt:" + _settings.XunleiRefreshToken : null,
        };
        // The remembered kind comes first: LastBrowsePanKind when it is 0 or more, otherwise
        // ActivePanKind when it is 1, 2 or 3, otherwise 0. The four fixed kinds follow as
        // fallbacks. For example, with LastBrowsePanKind -1 and ActivePanKind 2, kind 2 is tried
        // first, then the fixed order with kind 2 skipped.
        var startOrder = new System.Collections.Generic.List<PanKind>
        {
            ((PanKind)(_settings.LastBrowsePanKind >= 0 ? _settings.LastBrowsePanKind
                : _settings.ActivePanKind == 1 ? 1 : _settings.ActivePanKind == 2 ? 2 : _settings.ActivePanKind == 3 ? 3 : 0)),
            PanKind.Quark, PanKind.UcNetdisk, PanKind.Aliyun, PanKind.Xunlei,
        };
        var chosenKind = PanKind.Quark; string? chosenToken = null;
        var seenKinds = new System.Collections.Generic.HashSet<PanKind>();
        foreach (var cand in startOrder)
        {
            // seenKinds skips the fixed entry that repeats the remembered kind.
            if (!seenKinds.Add(cand)) continue;
            // A kind with no entry in startTokens falls back to the Quark cookie.
            string? candToken = startTokens.TryGetValue(cand, out var known) ? known : _settings.Cookie;
            // The first kind with a non-empty token wins; if none has one, chosenToken stays null
            // and the not-logged-in message is shown instead.
            if (candToken is { Length: > 0 } tok) { chosenKind = cand; chosenToken = tok; break; }
        }
        if (chosenToken != null)
        {
            _panAccount.ActiveKind = chosenKind;
            Log("正在自动登录（" + ActivePanDisplayName + "）…");
            UpdateAccountCard(string.IsNullOrEmpty(_settings.Who) ? null : _settings.Who);
            LogDetail("正在校验登录态…");
            // Aliyun and Xunlei log in through ApplyProviderLoginAsync; the other kinds use
            // ApplyLoginAsync. The task is kept on _panAccount so other code can wait on it.
            _panAccount.StartupLoginTask = chosenKind == PanKind.Aliyun || chosenKind == PanKind.Xunlei
                ? ApplyProviderLoginAsync(chosenKind, chosenToken, false)
                : ApplyLoginAsync(chosenToken, chosenKind);
            UpdateLoginPendingUi();
            // 登录在后台跑；结束时再刷新一次登录中的界面状态。
            var startupLogin = _panAccount.StartupLoginTask;
            // The continuation runs on the thread pool whether the login succeeds, faults or is
            // cancelled, and marshals the UI refresh back through the dispatcher.
            if (startupLogin != null)
                startupLogin.ContinueWith(_ =>
                {
                    try { Dispatcher.BeginInvoke((Action)(() => { try { UpdateLoginPendingUi(); } catch { } })); } catch { }
                }, System.Threading.Tasks.TaskScheduler.Default);
        }
        else Log("就绪。未登录：可用「分享链接」模式下载公开分享，或到「登录」页扫码。");
        UpdateEmptyStates();
        UpdatePauseAllButton(force: true);
        try { RefreshAboutPage(); } catch { }
    }

    /// <summary>
    /// The steps run in order: wait for the startup login, show the unfinished-task prompt, then
    /// sweep orphan resume records. Each has its own try so a failure in one still lets the next
    /// run.
    /// </summary>
    private async Task ShowPendingAfterLoginAsync()
    {
        // ConfigureAwait(true) resumes on the dispatcher thread, where the following UI calls must
        // run.
        try { await WaitStartupLoginBeforePendingAsync().ConfigureAwait(true); }
        catch (Exception ex) { LogDetail("等待登录态时出错（不影响弹窗）：" + ex.Message); }
        try { ShowPendingOnStartup(); }
        catch (Exception ex) { Log("未完成任务提示打开失败：" + ex.Message); }
        try { SweepOrphanResumeFiles(); }
        catch (Exception ex) { LogDetail("清理孤儿续传记录未执行：" + ex.Message); }
    }

    // ---- 启动：窗口尺寸 + 屏幕工作区适配（FitToWorkArea）----
    private void FitToWorkArea()
    {
        // The window is capped at the work area minus 32 pixels, but never below 640 by 480, and
        // then centred. For example, a 1366×728 work area gives caps of 1334 and 696; a height of
        // 800 becomes 696, and Top becomes (728 − 696) / 2 = 16.
        Rect wa = SystemParameters.WorkArea;
        // A work area with no size leaves the window untouched.
        if (wa.Width <= 0 || wa.Height <= 0) return;
        double maxW = Math.Max(640, wa.Width - 32);
        double maxH = Math.Max(480, wa.Height - 32);
        if (Width > maxW) Width = maxW;
        if (Height > maxH) Height = maxH;
        this.Left = wa.Left + (wa.Width - Width) / 2;
        this.Top = wa.Top + (wa.Height - Height) / 2;
    }

    private bool HistoryOpen => HistoryOverlay != null && HistoryOverlay.Visibility == Visibility.Visible;

    // ---- 自动重试：失败任务的第 2/3 轮重试 ----
    private void RunAutoRetryPass()
    {
        // Candidates are collected first and retried afterwards, so nothing RetryFailedTask
        // changes can disturb the loop over _tasks.
        try
        {
            if (_tasks.Count == 0) return;  // 快速退出
            var now = DateTime.UtcNow;
            var due = new System.Collections.Generic.List<TaskItem>();
            // 直接迭代 _tasks（仅读）；只挑失败且判定可重试的任务。
            foreach (var task in _tasks)
            {
                // Only failed tasks that have a job and a recorded failure time are considered.
                if (task == null || task.State != JobState.Failed || task.Job == null
                    || task.FailedAtUtc == DateTime.MinValue) continue;
                bool retryable = RetryPolicy.IsRetryableFailure(task.Error);
                var since = now - task.FailedAtUtc;
                // A destination with no entry counts as 0 rounds; a null Dest maps to the empty
                // string, so all such jobs share one counter.
                _autoRetryRoundsByDest.TryGetValue(task.Job.Dest ?? "", out int prevRounds);
                if (AutoRetryPolicy.ShouldRetry(retryable, prevRounds, since)) due.Add(task);
            }

            foreach (var task in due)
            {
                string dest = task.Job.Dest ?? "";
                _autoRetryRoundsByDest.TryGetValue(dest, out int rounds);
                // Clearing the map resets every destination's round count, so a task seen after
                // the reset starts again from round 0.
                if (_autoRetryRoundsByDest.Count > 500) _autoRetryRoundsByDest.Clear();  // 防长跑累积
                _autoRetryRoundsByDest[dest] = rounds + 1;
                // The logged round number is rounds + 1, so the first retry reads 1 of MaxRounds.
                LogDetail($"[自动重试] {task.Name} 第 {rounds + 1}/{AutoRetryPolicy.MaxRounds} 次"
                          + $"（{(int)(now - task.FailedAtUtc).TotalSeconds} 秒前失败：{task.Error ?? "原因未知"}）。进度会从断点继续。");
                RetryFailedTask(task);
            }
        }
        catch (Exception ex)
        {
            // 永不让后台扫描把异常漏到 dispatcher。
            try { LogDetail("[自动重试] 本轮扫描失败: " + ex.GetType().Name + " " + ex.Message); } catch { }
        }
    }

    private static int ConcurrencyCap => DownloadConnBudget;

    /// <summary>
    /// Volatile.Read gives a fresh view of the batch counter when other threads update it.
    /// </summary>
    private bool _batchRunning => Volatile.Read(ref _batchRunningCount) > 0;

    // ---- 迅雷令牌失效：后台自动续期（冷却 + 防抖）----
    private void TryAutoRenewXunleiCredential(string reason)
    {
        // Calls from other threads are re-posted to the dispatcher, so the renew flags and
        // timestamps are only touched on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke((Action)(() => TryAutoRenewXunleiCredential(reason)));
            return;
        }
        if (_settings == null) return;
        // Nothing starts while a renewal is already running or while the web login window is open.
        if (_xunleiAutoRenewing || _panWebLoginOpen) return;
        // At least one refresh token, app or web, is needed to try.
        if (string.IsNullOrWhiteSpace(_settings.XunleiRefreshToken) && string.IsNullOrWhiteSpace(_settings.XunleiWebRefreshToken)) return;
        var now = DateTime.UtcNow;
        // _xunleiAutoRenewBlockedUntil is the in-memory cooldown set after a failed attempt.
        if (now < _xunleiAutoRenewBlockedUntil) return;
        try
        {
            // The persisted failure time keeps the cooldown in force across restarts; the try
            // covers tick values that the DateTime constructor rejects.
            long failedTicks = _settings.XunleiRenewFailedTicks;
            if (failedTicks > 0)
            {
                var failedAt = new DateTime(failedTicks, DateTimeKind.Utc);
                if (now - failedAt < XunleiAutoRenewCooldown) return;
            }
        }
        catch { }
        // The debounce stops repeated triggers in quick succession from starting overlapping
        // attempts.
        if (now - _xunleiAutoRenewLastTry < XunleiAutoRenewDebounce) return;
        // The busy flag is set before the async work starts and is cleared in its finally block.
        _xunleiAutoRenewing = true;
        _xunleiAutoRenewLastTry = now;
        Log("迅雷云盘令牌已失效（" + (string.IsNullOrEmpty(reason) ? "校验未通过" : reason) + "），正在后台自动续期…");
        _ = RunXunleiAutoRenewAsync();
    }

    /// <summary>
    /// Tries the app refresh token first and then the web refresh token, validates the new access
    /// token with a probe client, and then either applies a full login or pre-warms the provider;
    /// any outcome other than a validated token starts the cooldown.
    /// </summary>
    private async Task RunXunleiAutoRenewAsync()
    {
        bool renewed = false;
        string? newToken = null;
        string newNick = "";
        try
        {
            using (var refresher = new XunleiLoginService(_settings.XunleiDeviceId, null))
            {
                XunleiLoginResult? result = null;
                if (!string.IsNullOrEmpty(_settings.XunleiRefreshToken))
                {
                    // Resuming on the UI thread keeps the later settings writes and UI updates
                    // there.
                    result = await refresher.RefreshAsync(_settings.XunleiRefreshToken, default).ConfigureAwait(true);
                    if (result != null && result.Ok)
                    {
                        // A refreshed login may return a new device id and a rotated refresh
                        // token; both are stored so later refreshes use them.
                        if (!string.IsNullOrEmpty(refresher.DeviceId)) _settings.XunleiDeviceId = refresher.DeviceId;
                        if (!string.IsNullOrEmpty(result.RefreshToken)) _settings.XunleiRefreshToken = result.RefreshToken;
                        newToken = result.AccessToken;
                    }
                    else Log("账号登录刷新令牌续期失败：" + refresher.LastError);
                }
                // The web refresh token is tried only when the app token gave no access token.
                if (newToken == null && !string.IsNullOrEmpty(_settings.XunleiWebRefreshToken))
                {
                    result = await refresher.RefreshWebAsync(_settings.XunleiWebRefreshToken, _settings.XunleiWebDeviceId, default).ConfigureAwait(true);
                    if (result != null && result.Ok)
                    {
                        if (!string.IsNullOrEmpty(result.RefreshToken)) _settings.XunleiWebRefreshToken = result.RefreshToken;
                        newToken = result.AccessToken;
                    }
                    else Log("网页登录刷新令牌续期失败：" + refresher.LastError);
                }
                // Whatever was received so far is saved before the new token is validated.
                try { SettingsStore.Save(_settings); } catch { }
            }

            if (newToken != null)
            {
                _settings.XunleiPanToken = newToken;
                // The web device id is preferred, falling back to the app device id.
                string deviceId = !string.IsNullOrEmpty(_settings.XunleiWebDeviceId) ? _settings.XunleiWebDeviceId : _settings.XunleiDeviceId;
                IPanProvider probe = AttachXunleiCaptcha(new XunleiClient(newToken, _settings.XunleiCaptchaToken, null, deviceId, null));
                bool ok; string nick;
                // A validation that throws still releases the probe before the error goes on.
                try { (ok, nick) = await probe.ValidateAsync(default).ConfigureAwait(true); }
                catch { try { probe.Dispose(); } catch { } throw; }
                newNick = nick ?? "";
                if (ok)
                {
                    renewed = true;
                    // When Xunlei is the active netdisk, the probe is disposed and a full login is
                    // applied; otherwise the probe is handed to PrewarmProvider and is not
                    // disposed here.
                    if (_panAccount.ActiveKind == PanKind.Xunlei)
                    {
                        try { probe.Dispose(); } catch { }
                        await ApplyProviderLoginAsync(PanKind.Xunlei, newToken, false).ConfigureAwait(true);
                    }
                    else PrewarmProvider(PanKind.Xunlei, probe);
                    _panAccount.PanLive[PanKind.Xunlei] = true;
                    _panAccount.PanNeedRenew.Remove(PanKind.Xunlei);
                    _panAccount.PanNick[PanKind.Xunlei] = newNick;
                    SyncCredentialBox(PanKind.Xunlei);
                    try
                    {
                        // A success clears the persisted failure time, so a later expiry is not
                        // held back by an old cooldown.
                        _settings.XunleiRenewFailedTicks = 0;
                        SettingsStore.Save(_settings);
                    }
                    catch { }
                    Log("迅雷云盘令牌自动续期成功。");
                }
                else
                {
                    try { probe.Dispose(); } catch { }
                    Log("迅雷云盘令牌续期后仍无效：" + probe.LastError);
                }
            }
        }
        catch (Exception ex)
        {
            Log("迅雷自动续期异常：" + ex.Message);
        }
        finally
        {
            // Clearing the flag in finally lets later calls start again even after an exception.
            _xunleiAutoRenewing = false;
        }

        // Any path without a validated token ends up here: a thrown error, no token from either
        // refresh, or a token that failed validation. Each one blocks retries for the cooldown,
        // saves the failure time and marks Xunlei as not live.
        if (!renewed)
        {
            _xunleiAutoRenewBlockedUntil = DateTime.UtcNow + XunleiAutoRenewCooldown;
            try
            {
                _settings.XunleiRenewFailedTicks = DateTime.UtcNow.Ticks;
                SettingsStore.Save(_settings);
            }
            catch { }
            _panAccount.PanLive[PanKind.Xunlei] = false;
            Log("迅雷云盘自动续期未成功，" + (int)XunleiAutoRenewCooldown.TotalMinutes + " 分钟内不再自动尝试；需要时在设置里重新登录迅雷。");
        }
        // The netdisk cards and state list are refreshed after both success and failure.
        RefreshPanCards();
        RefreshPanStateList(true);
    }
}
