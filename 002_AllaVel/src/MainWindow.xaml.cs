/*
 * Keeps the main window's login state for the PanKind cloud drives in step with the saved settings
 * and the account UI, and declares the window-wide fields and tuning constants. CreateProviderFor
 * packs every saved credential into one PanCredential for the provider registry. After a client
 * has refreshed, PersistProviderToken copies any rotated token back into the settings and saves
 * them. The verify handlers check a pasted cookie or token behind a busy button and pass a good
 * one to the login-apply methods. RefreshPanCards and RefreshUcRuntimeStatus redraw the account
 * cards and web-login buttons from settings, live login state and WebView2 availability.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine;
using AllaVel.Providers;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;
using Microsoft.Win32;

namespace AllaVel
{
    /// <summary>主窗口。</summary>
    public partial class MainWindow : System.Windows.Window, IStoredCleanupHost
    {
        private const string LoginEntryName = "登录账号";
        /// <summary>
        /// Holds the Tag string of the open paste panel. OnTogglePanPaste compares a button's Tag
        /// with it to decide whether a click closes the panel or opens a different one.
        /// </summary>
        private string? _panPasteKind;

        private bool _aliyunAutoRenewing = false;

        private bool _panWebLoginOpen;
        private static readonly TimeSpan AliyunAutoRenewCooldown = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan AliyunAutoRenewDebounce = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan AliyunAutoRenewTimeout = TimeSpan.FromSeconds(25);
        private bool _parseInFlight;

        /// <summary>
        /// Reset to null by InvalidateAccountCaches along with the directory caches, so it must
        /// always be cleared together with them.
        /// </summary>
        private string _dirCacheAccountTag = null;

        private string? _updateNotifiedVersion;
        private readonly StoredCleanupService _cleanupService;

        private const int MaxQueuedLogLines = 20000;
        private const int QueueAheadLimit = 2;
        private const double QueueLeadSeconds = 20;
        private TaskCompletionSource<bool>? _watermarkTcs;
        private int _taskGroupSeq;
        private string? _pendingFavoriteRelDir;
        private string _pendingFavoriteName = "";
        private string _pendingFavoriteFid = "0";
        private int _favoriteGen;
        private const int HistoryRevealSize = 20;
        private int _historyCursor;
        private string? _historyLastGroup;
        private int _historyGen;
        private const int IslandAutoCloseSeconds = 2;
        private int _islandJobs;
        private long _islandBytes;
        private int _islandChainQueued;
        private int _islandChainTotal;
        private string? _islandStage;
        private bool _islandStageTransient;
        private int _islandTargetQueued;
        private int _islandShownQueued;
        private DispatcherTimer? _islandPumpTimer;
        private bool _islandOpen;
        private DispatcherTimer? _islandTimer;
        private bool _islandHover;
        private bool _islandHooked;
        private const int MaxDupKeys = 2048;
        private static readonly TimeSpan LogDupWindow = TimeSpan.FromSeconds(10);
        private const int DebugLogPerSecond = 200;
        private int _debugLogSecond;
        private int _debugLogCount;
        private int _debugLogDropped;
        private const string AboutRepoUrl = "https://code.example/app/downloader";
        private const string AboutBiliUrl = "https://video.example/channel";
        /// <summary>
        /// Static, so every window instance in the process shares this one dictionary. Keys are
        /// compared ignoring case, so two paths that differ only in letter case count as the same
        /// key.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _deletedPendingDests = new(StringComparer.OrdinalIgnoreCase);
        private const int StartupLoginWaitMs = 20000;
        private QrLoginWindow? _qrWin;
        private static readonly System.Windows.Media.Color SpeedBoostColor = System.Windows.Media.Color.FromRgb(0xFF, 0x95, 0x00);
        private static readonly System.Windows.Media.Color SpeedOverloadColor = System.Windows.Media.Color.FromRgb(0xFF, 0x3B, 0x30);
        private string _lastDiskHintDir = "";

        private const string SettingsBusyHint = "有任务正在进行，暂停任务后再改设置";
        private const int DeleteWaitTimeoutMs = 30_000;
        private long _loginUsed;
        private long _loginTotal;
        /// <summary>
        /// Holds eight entries, one sentence each, and the code that shows them must keep its index
        /// in that range.
        /// </summary>
        private static readonly string[] Tips =
        {
            "复制分享链接后会自动识别并解析（设置里可关闭）。",
            "在文件列表里双击文件夹进入，右键可下载、收藏或删除。",
            "标题栏的历史按钮能找回解析过的分享链接。",
            "任务可以暂停，下次启动会提示继续未完成的下载。",
            "下载中的视频可直接播放，会优先下载正在看的部分。",
            "机械硬盘同时只下载一个文件，固态盘最多三个。",
            "速度档位越高连接越多，遇到限流就降回「标准」。",
            "登录后默认先转存到自己网盘再取直链，更稳定。",
        };
        private DispatcherTimer? _tipTimer;
        private string? _webSnapshot;
        private ShareFileItem[]? _webFiles;
        private int _webDirectoryToken;
        private string? _webShareUrl;
        private string? _webPasscode;
        private bool _webWorking;
        private bool _suppressTaskSync;
        private ICollectionView? _taskView;
        private TrayIcon? _tray;
        private MiniWindow? _mini;
        private double _miniLeft = double.NaN;
        private double _miniTop = double.NaN;
        private bool _exiting;
        private bool _trayHintShown;
        private ICollectionView? _filesView;
        private volatile bool _loadingDir;
        private bool _applyingSettings;
        private int _panSwitchSeq;
        private bool _panThumbAnimate;
        private AllaVel.DownloadEngine.DownloadScheduler _scheduler;
        private DispatcherTimer? _autoRetryTimer;
        private bool _altLinksUnavailable;
        private CancellationTokenSource? _enqueueCts;
        private System.Windows.Controls.Button? _enqueueBusyBtn;
        private System.IntPtr _clipboardHookHwnd = IntPtr.Zero;
        private System.IntPtr _hooksOnHwnd = IntPtr.Zero;
        private string _clipboardLastShareKey = "";
        private static readonly System.Text.RegularExpressions.Regex ClipboardUrlRx = new(@"https?://\S+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        private const int MaxClipboardScanChars = 20000;
        /// <summary>批量入队/批量下载的确认门槛。</summary>
        private const int ConfirmThreshold = 100;
        private int _logQueueOverflowNotified;

        /// <summary>简洁/详细二态。</summary>
        private bool _logVerbose;

        private bool _logViewDirty;

        /// <summary>日志渲染定时器。</summary>
        private DispatcherTimer? _logFlushTimer;

        /// <summary>低频清理定时器。</summary>
        private DispatcherTimer? _logPurgeTimer;

        /// <summary>防睡眠守卫定时器。</summary>
        private DispatcherTimer? _sleepGuardTimer;

        /// <summary>任务停滞计时器。</summary>
        private DispatcherTimer? _stallTickTimer;

        /// <summary>停滞计时 tick 间隔（秒）。</summary>
        private const int StallTickSec = 1;

        /// <summary>休眠守卫 tick 间隔（秒）。</summary>
        private const int SleepGuardTickSec = 30;

        /// <summary>停滞判定窗口（分钟）。</summary>
        private const int SleepGuardStaleMinutes = 5;


        /// <summary>日志合批刷新间隔（毫秒，前台）。</summary>
        private const int LogFlushMs = 200;
        /// <summary>窗口隐藏时的合批刷新间隔（毫秒）。</summary>
        private const int LogFlushMsHidden = 2000;
        /// <summary>日志保留的最大行数。</summary>
        private const int LogMaxLines = 2000;

        /// <summary>日志可见行数上限。</summary>
        private const int LogVisibleMaxLines = 800;

        /// <summary>已渲染的日志条数。</summary>
        private int _logRenderedCount;

        private const int TrimSweep = 500;
        private const int CapacityRefreshSec = 300; // 5 分钟一次读容量。
        private DispatcherTimer? _capacityTimer;
        private const int ProgressLogSec = 10; // 10 秒进度诊断日志间隔。
        private DispatcherTimer? _progressLogTimer; // 诊断：低频进度日志定时器。
        private string? _lastProgressLog; // 诊断：低频日志去重——最近发出的行。
        private const int MinBusyMs = 280; // 按钮忙态最小显示时长（毫秒）
        private const string EnqueueBusyText = "入队中"; // 入队中的忙态文本

        private const int DirRevealSize = 10;
        private DirCacheEntry? _curDir;
        private int _dirLoadToken;
        private bool _dirLoadingMore;
        private bool _dirSizeRunning;
        /// <summary>
        /// Starts at DirSizeRequestBudget (300). Because that is a const, it can be used here even
        /// though it is declared a few lines below.
        /// </summary>
        private int _dirSizeBudget = DirSizeRequestBudget;
        private CancellationTokenSource? _dirSizeCts;
        private int _dirSizeGen;
        private DirSizeScanContext? _dirSizeCtx;
        private const int DirSizeRequestBudget = 300;
        /// <summary>
        /// Equals the largest entry in ThreadPresets, so the top connection preset never exceeds
        /// this budget.
        /// </summary>
        private const int DownloadConnBudget = 4096;
        private const int MinThreadsPerFile = 4;
        private string? _pendingSig;
        private int _pendingSuppress;
        private int _pendingSkipped;
        private const int _pendingSkipLimit = 10;
        private string? _pauseAllSig;

        /// <summary>
        /// Ascending from 8 to 4096. The last entry matches DownloadConnBudget, and
        /// HddThreadPresets is the first five entries of this list.
        /// </summary>
        private static readonly int[] ThreadPresets = { 8, 16, 32, 64, 128, 256, 512, 1024, 2048, 3000, 4096 };

        /// <summary>
        /// A much smaller ladder than ThreadPresets, topping out at 64.
        /// </summary>
        private static readonly int[] XunleiThreadPresets = { 1, 2, 4, 8, 16, 32, 64 };
        private static readonly int[] HddThreadPresets = { 8, 16, 32, 64, 128 };

        private static readonly int[] MaxTotalSpeedPresets = { 0, 512, 1024, 2048, 5120, 10240, 20480, 51200 };

        private int _themeRevealSeq;

        private int _batchRunningCount;

        private CancellationTokenSource? _qrFlowCts;

        private const string FallbackNick = "已登录用户";

        private bool _syncingNav;
        private bool _emptyStatePending;

        private bool _xunleiAutoRenewing;
        /// <summary>
        /// The same values as the Aliyun cooldown and debounce above, kept as separate fields so
        /// each kind can be tuned on its own.
        /// </summary>
        private static readonly TimeSpan XunleiAutoRenewCooldown = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan XunleiAutoRenewDebounce = TimeSpan.FromSeconds(8);

        #region
        /// <summary>
        /// Shortcut for the active account: it persists whatever token the currently selected own
        /// provider holds.
        /// </summary>
        private void PersistProviderToken() => PersistProviderToken(_panAccount.ActiveKind, _panAccount.OwnProvider);

        /// <summary>Also for a validated provider kept in the cache: its refresh may have rotated the token the settings hold.</summary>
        private void PersistProviderToken(PanKind kind, IPanProvider provider)
        {
            // This does nothing without a provider. Only the Aliyun and Xunlei
            // clients carry tokens that rotate, so Quark and UC fall through without saving.
            if (provider == null) return;
            // Any exception from reading the client or from saving is swallowed, so the caller
            // never learns whether a save happened.
            try
            {
                if (kind == PanKind.Aliyun && provider is AllaVel.Providers.Aliyun.AliyunClient ali)
                {
                    var currentRefreshToken = ali.RefreshToken ?? "";
                    var changed = false;
                    // A rotated refresh token is taken only when it is non-empty and differs from
                    // the saved one. An empty value from the client never wipes a saved token.
                    if (!string.IsNullOrEmpty(currentRefreshToken) && currentRefreshToken != _settings.AliyunRefreshToken)
                    {
                        _settings.AliyunRefreshToken = currentRefreshToken;
                        // Blanks the saved access token whenever the refresh token changes, so the
                        // settings never pair the new refresh token with the old access token. The
                        // short-lived branch below can still fill it again in the same call.
                        _settings.AliyunAccessToken = "";
                        changed = true;
                        LogDetail("阿里 refresh_token 已轮换，已更新保存。");
                    }
                    // For a client that is not short-lived-only this yields "", so the next
                    // condition fails and no access token is ever persisted for it.
                    var currentAccessToken = ali.IsShortLivedOnly ? (ali.AccessToken ?? "") : "";
                    if (ali.IsShortLivedOnly && !string.IsNullOrEmpty(currentAccessToken) && currentAccessToken != _settings.AliyunAccessToken)
                    {
                        _settings.AliyunAccessToken = currentAccessToken;
                        changed = true;
                    }
                    // Saves at most once per call, even when both the refresh and the access token
                    // changed, and then calls SyncCredentialBox for the Aliyun kind.
                    if (changed) { SettingsStore.Save(_settings); SyncCredentialBox(PanKind.Aliyun); }
                }
                else if (kind == PanKind.Xunlei && provider is AllaVel.Providers.Xunlei.XunleiClient xl)
                {
                    // Same rule as the refresh token: only a non-empty pan token that differs from
                    // the saved one is written, followed immediately by a save and a
                    // credential-box sync.
                    var current = xl.PanToken ?? "";
                    if (!string.IsNullOrEmpty(current) && current != _settings.XunleiPanToken)
                    {
                        _settings.XunleiPanToken = current;
                        SettingsStore.Save(_settings);
                        SyncCredentialBox(PanKind.Xunlei);
                        LogDetail("迅雷 pan_token 已更新，已保存。");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the live rotating token of the active own provider, the refresh token for Aliyun
        /// or the pan token for Xunlei.
        /// </summary>
        private string OwnProviderToken()
        {
            try
            {
                // The is-pattern also checks the provider's concrete type, so an active kind whose
                // provider is some other class falls through to "".
                if (_panAccount.ActiveKind == PanKind.Aliyun && _panAccount.OwnProvider is AllaVel.Providers.Aliyun.AliyunClient ali) return ali.RefreshToken ?? "";
                if (_panAccount.ActiveKind == PanKind.Xunlei && _panAccount.OwnProvider is AllaVel.Providers.Xunlei.XunleiClient xl) return xl.PanToken ?? "";
            }
            catch { }
            // Reached for Quark and UC, for a type mismatch and after any exception, so callers
            // cannot tell "no token" apart from "failed to read".
            return "";
        }

        /// <summary>
        /// Drops every per-account cache and moves drive navigation back to the root folder id "0"
        /// with empty stacks and no share id or stoken.
        /// </summary>
        private void InvalidateAccountCaches()
        {
            _linkCache.Clear();
            _dirCache.Clear();
            _dirSizeCache.Clear();
            _dirCacheAccountTag = null;
            // Assigns new lists rather than clearing the old ones, so code still holding the
            // previous list objects keeps seeing their old contents.
            _driveNav.Files = new List<ShareFileItem>();
            _driveNav.CurFid = "0";
            _driveNav.FidStack = new List<string>();
            _driveNav.PathList = new List<string>();
            _driveNav.PwdId = null;
            _driveNav.Stoken = null;
        }

        private IPanProvider CreateProviderFor(PanKind kind)
        {
            // Every kind's fields are filled no matter which kind is requested, with each null
            // setting turned into "" so the registry never receives a null string.
            var cred = new PanCredential
            {
                QuarkCookie = _settings.Cookie ?? "",
                UcCookie = _settings.UcCookie ?? "",
                RefreshToken = _settings.AliyunRefreshToken ?? "",
                AccessToken = _settings.AliyunAccessToken ?? "",
                AliyunDeviceId = _settings.AliyunDeviceId ?? "",
                AliyunDevicePrivateKey = _settings.AliyunDevicePrivateKey ?? "",
                PanToken = _settings.XunleiPanToken ?? "",
                DeviceId = string.IsNullOrEmpty(_settings.XunleiWebDeviceId) ? (_settings.XunleiDeviceId ?? "") : _settings.XunleiWebDeviceId,
                CaptchaToken = _settings.XunleiCaptchaToken ?? ""
            };
            // Every created provider goes through AttachXunleiCaptcha, whatever kind was
            // requested.
            return AttachXunleiCaptcha(PanProviderRegistry.Create(kind, cred));
        }

        /// <summary>
        /// Turns a validation error string into a user message by ordinal substring checks, and the
        /// first check that matches wins. An error containing both "过期" and "__pus" therefore gets
        /// the missing-token message, because that check runs earlier.
        /// </summary>
        private static string UcCookieReason(string error)
        {
            if (string.IsNullOrEmpty(error)) return "登录态无效，请重新登录。";
            if (error.IndexOf("不完整", StringComparison.Ordinal) >= 0 || error.IndexOf("__pus", StringComparison.Ordinal) >= 0 || error.IndexOf("__puus", StringComparison.Ordinal) >= 0)
                return "缺少登录令牌。请在网页版登录后，用浏览器扩展重新导出整条 Cookie 再粘贴。";
            if (error.IndexOf("为空", StringComparison.Ordinal) >= 0) return "没有填写 Cookie。";
            if (error.IndexOf("过期", StringComparison.Ordinal) >= 0 || error.IndexOf("失效", StringComparison.Ordinal) >= 0 || error.IndexOf("未登录", StringComparison.Ordinal) >= 0)
                return "登录已过期。请重新登录后再导出 Cookie。";
            // Fallback when the error is non-empty but matches none of the known fragments.
            return "请重新登录后再试。";
        }

        /// <summary>
        /// async void event handler: exceptions after the first await cannot reach the caller,
        /// which is why the body catches and logs them itself.
        /// </summary>
        private async void OnUcVerifyLogin(object sender, RoutedEventArgs e)
        {
            var cookie = UcCookieBox == null ? "" : (UcCookieBox.Text ?? "").Trim();
            // An empty or whitespace-only box stops here, before the busy clock starts, so the
            // button is never put into its busy state.
            if (cookie == "")
            {
                AppDialog.Show(this, "请先填入 UC Cookie，或点「登录账号」获取。", "没有凭证", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Taken before BeginBusy so EndBusyAsync can measure how long the busy state was
            // shown.
            var t0 = BusyClock();
            try
            {
                if (!BeginBusy(UcVerifyBtn, "验证中")) return;
                // A throwaway client built just for this check and disposed when the block ends.
                // The logged-in account is set up separately by ApplyLoginAsync.
                using (var uc = new AllaVel.Providers.Uc.UcDriveClient(cookie, null))
                {
                    var (ok, nick, why) = await uc.ValidateCookieAsync(cookie);
                    if (ok)
                    {
                        // Writes the trimmed cookie back into the box before ApplySettings runs.
                        if (UcCookieBox != null) UcCookieBox.Text = cookie;
                        ApplySettings();
                        Log("UC网盘 登录态有效：" + nick);
                        // The account is switched before the success dialog appears, so the dialog
                        // only shows once the login has been applied.
                        await ApplyLoginAsync(cookie, PanKind.Uc);
                        AppDialog.Show(this, "UC网盘 登录态有效，已切换为当前账号。\n\n账号：" + nick, "验证通过", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        Log("UC网盘 登录态无效: " + why);
                        // The raw error goes only to the log. The dialog shows the message chosen
                        // by UcCookieReason.
                        AppDialog.Show(this, "这串 Cookie 不能用来登录 UC网盘：" + UcCookieReason(why), "验证未通过", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex) { Log("验证 UC 登录态失败: " + ex.Message); }
            finally { await EndBusyAsync(UcVerifyBtn, t0); }
        }

        private async void OnAliyunVerifyLogin(object sender, RoutedEventArgs e)
        {
            await VerifyProviderLoginAsync(PanKind.Aliyun);
        }

        private async void OnXunleiVerifyLogin(object sender, RoutedEventArgs e)
        {
            await VerifyProviderLoginAsync(PanKind.Xunlei);
        }

        /// <summary>
        /// Shared path for the token-based kinds. Any kind other than Aliyun uses the Xunlei box
        /// and button.
        /// </summary>
        private async Task VerifyProviderLoginAsync(PanKind kind)
        {
            var src = kind == PanKind.Aliyun ? AliyunTokenBox : XunleiTokenBox;
            var btn = kind == PanKind.Aliyun ? AliyunVerifyBtn : XunleiVerifyBtn;
            var tok = src == null ? "" : (src.Text ?? "").Trim();
            var label = PanUrlParser.DisplayNameOf(kind);
            // An empty token shows an information dialog and returns before any busy state starts.
            if (tok == "")
            {
                AppDialog.Show(this, "请先填入 " + label + " 令牌，或点「登录账号」获取。", "没有凭证", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var t0 = BusyClock();
            try
            {
                if (!BeginBusy(btn, "验证中")) return;
                // Unlike the UC handler there is no catch here, so errors are left to
                // ApplyProviderLoginAsync or surface to the async void caller.
                await ApplyProviderLoginAsync(kind, tok, true);
            }
            finally { await EndBusyAsync(btn, t0); }
        }

        private void RefreshUcRuntimeStatus()
        {
            try
            {
                // The same availability flag gates the UC, Aliyun and Xunlei web-login buttons, so
                // all three are enabled or disabled together.
                var ok = WebView2Runtime.IsInstalled;
                if (UcWebLoginBtn != null)
                {
                    UcWebLoginBtn.IsEnabled = ok;
                    UcWebLoginBtn.ToolTip = ok
                        ? "打开官方登录页，登录成功后自动填入 Cookie"
                        : "需要 WebView2 运行时（Windows 11 预装；Win10 多数已有）。缺失时请用手动粘贴。";
                }
                if (UcRuntimeStatusText != null)
                {
                    var missing = !WebView2Runtime.IsInstalled;
                    // The status line is visible only while the runtime is missing, and its text
                    // comes from WebView2Runtime.DescribeStatus.
                    UcRuntimeStatusText.Text = missing ? WebView2Runtime.DescribeStatus() : "";
                    UcRuntimeStatusText.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
                }
                var webTip = ok ? "打开官方登录页，登录成功后自动填入令牌" : "需要 WebView2 运行时（Windows 11 预装；Win10 多数已有）。缺失时请手动粘贴。";
                if (AliyunWebLoginBtn != null) { AliyunWebLoginBtn.IsEnabled = ok; AliyunWebLoginBtn.ToolTip = webTip; }
                if (XunleiWebLoginBtn != null) { XunleiWebLoginBtn.IsEnabled = ok; XunleiWebLoginBtn.ToolTip = webTip; }
            }
            catch { }
        }

        /// <summary>
        /// Redraws all four account cards. Any exception, including a missing brush resource in
        /// ApplyPanCard, is swallowed and leaves the cards as they were.
        /// </summary>
        private void RefreshPanCards()
        {
            try
            {
                ApplyPanCard(PanKind.Quark, QuarkPanStatusText, QuarkPanHintText,
                    !string.IsNullOrWhiteSpace(_settings.Cookie), PanSignedIn(PanKind.Quark), PanAccountName(PanKind.Quark),
                    "", "点「登录账号」刷新", "扫码或登录账号");
                ApplyPanCard(PanKind.Uc, UcPanStatusText, UcPanHintText,
                    !string.IsNullOrWhiteSpace(_settings.UcCookie), PanSignedIn(PanKind.Uc), PanAccountName(PanKind.Uc),
                    "", "点「登录账号」刷新", "登录账号或粘贴 Cookie");
                // Aliyun counts as having a credential when either the refresh token or the access
                // token is saved.
                ApplyPanCard(PanKind.Aliyun, AliyunPanStatusText, AliyunPanHintText,
                    !string.IsNullOrWhiteSpace(_settings.AliyunRefreshToken) || !string.IsNullOrWhiteSpace(_settings.AliyunAccessToken), PanSignedIn(PanKind.Aliyun), PanAccountName(PanKind.Aliyun),
                    "", "点「登录账号」刷新", "登录账号或粘贴令牌");
                ApplyPanCard(PanKind.Xunlei, XunleiPanStatusText, XunleiPanHintText,
                    !string.IsNullOrWhiteSpace(_settings.XunleiPanToken), PanSignedIn(PanKind.Xunlei), PanAccountName(PanKind.Xunlei),
                    "", "点「登录账号」刷新", "登录账号或粘贴令牌");
            }
            catch { }
        }

        /// <summary>
        /// Prefers the live nickname, then the display name of the primary stored account for this
        /// kind, looked up by the enum's integer value, and otherwise returns "".
        /// </summary>
        private string PanAccountName(PanKind kind)
        {
            var live = PanLiveNick(kind);
            if (!string.IsNullOrWhiteSpace(live)) return live!.Trim();
            try
            {
                var primary = AccountStore.GetPrimary((int)kind);
                if (primary != null)
                {
                    var cap = primary.DisplayName;
                    if (!string.IsNullOrWhiteSpace(cap)) return cap!.Trim();
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Picks one of three states in order: live login first, then a saved credential, then
        /// nothing. It sets the status text, its brush and the hint line, and returns early when
        /// there is no status block.
        /// </summary>
        private void ApplyPanCard(PanKind kind, TextBlock? status, TextBlock? hint, bool hasCredential, bool live, string accountName, string loggedHint, string savedHint, string emptyHint)
        {
            if (status == null) return;
            if (live)
            {
                status.Text = "已登录";
                // FindResource throws if the key is missing. RefreshPanCards catches that.
                status.Foreground = (System.Windows.Media.Brush)FindResource("CapacityLowBrush");
                if (hint != null)
                {
                    // The "使用中" mark appears only when some account is logged in and this card's
                    // kind is the active one.
                    var activeMark = IsLoggedInAny && _panAccount.ActiveKind == kind ? "使用中" : null;
                    if (string.IsNullOrEmpty(loggedHint))
                        loggedHint = activeMark;
                    else if (activeMark != null)
                        loggedHint = activeMark + "  ·  " + loggedHint;
                    // Worked example: with loggedHint "" on the active card, loggedHint becomes
                    // "使用中", so an account name "x" gives "x  ·  使用中". On an inactive card
                    // loggedHint stays null and the hint is just "x".
                    if (string.IsNullOrEmpty(loggedHint))
                        hint.Text = accountName ?? "";
                    else
                        hint.Text = string.IsNullOrEmpty(accountName) ? loggedHint : accountName + "  ·  " + loggedHint;
                }
                return;
            }
            // A saved but unverified credential shows the saved hint, never an account name.
            if (hasCredential)
            {
                status.Text = "凭证已保存";
                status.Foreground = (System.Windows.Media.Brush)FindResource("CapacityMidBrush");
                if (hint != null) hint.Text = savedHint;
                return;
            }
            status.Text = "未登录";
            status.Foreground = (System.Windows.Media.Brush)FindResource("TextTertiaryBrush");
            if (hint != null) hint.Text = emptyHint;
        }

        /// <summary>
        /// The scan button on the Quark card reuses the QR login flow.
        /// </summary>
        private void OnQuarkPanScan(object sender, RoutedEventArgs e) => OnQrLogin(sender, e);

        /// <summary>
        /// Toggles the paste panel named by the clicked button's Tag. A missing Tag or "close"
        /// closes it, and clicking the tag that is already open closes it too.
        /// </summary>
        private void OnTogglePanPaste(object sender, RoutedEventArgs e)
        {
            var tag = (sender as System.Windows.Controls.Button)?.Tag as string;
            if (string.IsNullOrEmpty(tag) || tag == "close") { SetPanPaste(null); return; }
            var wasOpen = tag == _panPasteKind;
            SetPanPaste(wasOpen ? null : tag);
            // Focus moves only when a panel has just been opened, never when one was closed.
            if (wasOpen) return;
            try
            {
                // Only the "Uc", "Aliyun" and "Xunlei" tags have a box to focus. Any other tag
                // opens its panel without moving focus.
                if (tag == "Uc" && UcCookieBox != null) UcCookieBox.Focus();
                else if (tag == "Aliyun" && AliyunTokenBox != null) AliyunTokenBox.Focus();
                else if (tag == "Xunlei" && XunleiTokenBox != null) XunleiTokenBox.Focus();
            }
            catch { }
        }

        #endregion
    }
}
