/*
 * Manages the multi-drive account area of the main window: the task list filter and its count, the
 * status list on the login page, the top drive tabs with their sliding thumb, and switching the
 * active drive. A tab click goes through OnDrivePanTabClick, which queues attempts behind a gate
 * and drops stale ones by sequence number. It then calls SwitchToPanAsync, which tries, in order,
 * the cached session, the saved credential, the account pool's primary account and the credential
 * in settings. ActivateFromCredentialAsync installs the new client or provider at once and leaves
 * validation to ValidateAfterActivateAsync in the background. State is shared through _panAccount
 * (ActiveKind, Client, OwnProvider, nicknames, renew set), the last login-page figures, and the
 * status list's throttle and cache timestamps.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;

namespace AllaVel;

/// <summary>
/// 多网盘账号管理：顶部网盘切换、每家的账号状态列表、凭证激活与续期。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Turns the checked filter radio into the _taskFilter key; when none of the first three is
    /// checked the filter falls through to "done".
    /// </summary>
    private void OnTaskFilterChanged(object sender, RoutedEventArgs e)
    {
        try
        {
            // Returns while the filter controls are still unassigned, as happens when a checked
            // event fires during InitializeComponent.
            if (TaskFilterActive == null) return;
            // The checks run in order, so "All" wins if several radios report checked.
            if (TaskFilterAll.IsChecked == true) _taskFilter = "all";
            else if (TaskFilterActive.IsChecked == true) _taskFilter = "active";
            else if (TaskFilterFailed.IsChecked == true) _taskFilter = "failed";
            else _taskFilter = "done";
            // The view is refreshed before the count so the list and the count text change
            // together.
            if (_taskView != null) _taskView.Refresh();
            UpdateTaskFilterCounts();
        }
        catch { }
    }

    /// <summary>
    /// Counts tasks that match the current filter by state. Paused counts as active, and Cancelled
    /// and DeferredAuth count as failed. Any other key counts every non-null task. Example: 3
    /// Running, 1 Paused and 2 Done under "active" show "共 4 条".
    /// </summary>
    private void UpdateTaskFilterCounts()
    {
        try
        {
            if (TaskFilterCountText == null) return;
            var visible = 0;
            foreach (var t in _tasks)
            {
                if (t == null) continue;
                bool match = _taskFilter switch
                {
                    "active" => t.State == JobState.Queued || t.State == JobState.Running || t.State == JobState.Paused,
                    "failed" => t.State == JobState.Failed || t.State == JobState.Cancelled || t.State == JobState.DeferredAuth,
                    "done" => t.State == JobState.Done,
                    _ => true
                };
                if (match) visible++;
            }
            // With zero matches the text is cleared instead of showing "共 0 条".
            TaskFilterCountText.Text = visible > 0 ? "共 " + visible + " 条" : "";
        }
        catch { }
    }

    /// <summary>
    /// 登录页状态同步：刷新卡片与标签，必要时延后校验各家会话、清理过期存档，再重建状态列表。
    /// </summary>
    private void SyncLoginPageState(string nick, long used, long total, PanKind? kind = null)
    {
        // Returning here also skips storing nick, used and total, so nothing is recorded while the
        // login page list is not built.
        if (PanStateList == null) return;
        RefreshPanCards();
        RefreshDrivePanTabs();
        // Session validation is scheduled only once: never while it is running or after it has
        // finished. The 300 ms delay inside the posted action makes it start after this method and
        // the list rebuild below.
        if (!_panAccount.PanLiveDone && !_panAccount.PanLiveValidating)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try { await Task.Delay(300); }
                catch { }
                ValidatePanSessionsAsync();
            }));
        }
        // The sweep of stale stored accounts is posted only when at least one drive is logged in.
        if (IsLoggedInAny)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await SweepStaleStoredAsync();
            }));
        }
        _loginNick = nick ?? "";
        // The nickname goes to the explicit kind if one is given, otherwise to the active drive.
        // An empty nick leaves the stored per-drive nickname unchanged.
        if (!string.IsNullOrEmpty(nick) && IsLoggedInAny)
        {
            var target = kind ?? _panAccount.ActiveKind;
            _panAccount.PanNick[target] = nick;
        }
        // These totals back up BuildPanStateRow for the active drive when its own capacity is
        // still unknown.
        _loginUsed = used;
        _loginTotal = total;
        // This is a non-forced rebuild, so it is skipped if the list was rebuilt less than 300 ms
        // ago.
        RefreshPanStateList(false);
    }

    /// <summary>
    /// Shows or hides the busy hint on the status list and runs or stops its rotating spinner.
    /// </summary>
    private void SetPanStateBusy(bool busy)
    {
        // The hint and the spinner element are required. The rotate transform PanStateBusySpin is
        // optional: without it the hint shows without spinning.
        if (PanStateBusyHint == null || PanStateBusySpinner == null) return;
        try
        {
            if (!busy)
            {
                PanStateBusyHint.Visibility = Visibility.Collapsed;
                if (PanStateBusySpin != null)
                    PanStateBusySpin.BeginAnimation(RotateTransform.AngleProperty, null);
                return;
            }
            PanStateBusyHint.Visibility = Visibility.Visible;
            if (PanStateBusySpin == null) return;
            // One full turn per second, repeated until SetPanStateBusy(false) removes it.
            var spin = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = new Duration(TimeSpan.FromSeconds(1)),
                RepeatBehavior = RepeatBehavior.Forever
            };
            PanStateBusySpin.BeginAnimation(RotateTransform.AngleProperty, spin);
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds one row per drive kind. Rebuilds are throttled to one per 300 ms unless forced, and
    /// the account lookup is reused for 5 s.
    /// </summary>
    private void RefreshPanStateList(bool force = false)
    {
        if (PanStateList == null) return;
        var now = DateTime.UtcNow;
        // Example: a rebuild at t=0 runs, a call at 0.2 s returns with nothing changed, and a call
        // at 0.35 s rebuilds. The timestamp is set before the work starts.
        if (!force && (now - _panStateLastRebuildUtc) < TimeSpan.FromMilliseconds(300)) return;
        _panStateLastRebuildUtc = now;
        try
        {
            PanStateList.Children.Clear();
            var accountByKind = new Dictionary<PanKind, AccountProfile>();
            bool useCache;
            // DateTime.MinValue means the cache was never filled. A forced call always reloads
            // from the store.
            if (!force && _panStateAccountCacheUtc != DateTime.MinValue)
            {
                var dt = now - _panStateAccountCacheUtc;
                useCache = dt.TotalSeconds < 5;
            }
            else useCache = false;
            if (useCache)
            {
                foreach (var kv in _panStateAccountCache) accountByKind[kv.Key] = kv.Value;
            }
            else
            {
                // 从账号池读每家的首个账号，5 秒内复用缓存。
                try
                {
                    // Only the first stored account of each kind is used for the row.
                    foreach (var k in new[] { PanKind.Quark, PanKind.Uc, PanKind.Aliyun, PanKind.Xunlei })
                    {
                        var list = AccountStore.LoadAll(k);
                        if (list.Count > 0) accountByKind[k] = list[0];
                    }
                }
                catch { }
                // The cache is replaced as a whole, so a kind that no longer has accounts drops
                // out of it.
                _panStateAccountCache.Clear();
                foreach (var kv in accountByKind) _panStateAccountCache[kv.Key] = kv.Value;
                _panStateAccountCacheUtc = now;
            }

            // Fixed row order. Only the last row is built without a bottom divider.
            var kinds = new[] { PanKind.Quark, PanKind.Uc, PanKind.Aliyun, PanKind.Xunlei };
            for (int i = 0; i < kinds.Length; i++)
            {
                var k = kinds[i];
                // acc stays null for a kind with no stored account, and BuildPanStateRow handles
                // that case.
                accountByKind.TryGetValue(k, out var acc);
                PanStateList.Children.Add(BuildPanStateRow(k, acc, isLast: i == kinds.Length - 1));
            }
        }
        catch { }
    }

    /// <summary>
    /// 顶部网盘标签：数量不变时只更新状态，否则整排重建，最后把滑块移到使用中的那颗底下。
    /// </summary>
    private void RefreshDrivePanTabs()
    {
        if (DrivePanTabs == null) return;
        try
        {
            var kinds = new[] { PanKind.Quark, PanKind.Uc, PanKind.Aliyun, PanKind.Xunlei };
            // The full build runs only when the entry count differs from the four kinds, which in
            // practice means the first call. Later calls update the existing buttons in place.
            if (_driveTabs.Count != kinds.Length)
            {
                DrivePanTabs.Children.Clear();
                _driveTabs.Clear();
                var tabStyle = TryFindResource("DrivePanTabButton") as Style;
                for (int index = 0; index < kinds.Length; index++)
                {
                    var k = kinds[index];
                    // A tab counts as active only while some drive is logged in and it is the
                    // active kind.
                    bool active = IsLoggedInAny && _panAccount.ActiveKind == k;
                    bool loggedIn = PanUsable(k);
                    var stack = new StackPanel { Orientation = Orientation.Vertical };
                    var label = new TextBlock
                    {
                        Text = PanUrlParser.DisplayNameOf(k),
                        FontSize = 12.5,
                        FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
                        HorizontalAlignment = HorizontalAlignment.Center
                    };
                    label.SetResourceReference(TextBlock.ForegroundProperty,
                        active ? "TextPrimaryBrush" : "TextSecondaryBrush");
                    stack.Children.Add(label);
                    var underline = new Border
                    {
                        Height = 2,
                        CornerRadius = new CornerRadius(1),
                        Margin = new Thickness(0, 5, 0, 0),
                        Background = Brushes.Transparent
                    };
                    stack.Children.Add(underline);
                    var btn = new Button
                    {
                        Content = stack,
                        Tag = k.ToString(),
                        Style = tabStyle,
                        Padding = new Thickness(13, 6, 13, 3),
                        Margin = new Thickness(0, 0, 2, 0)
                    };
                    // Tabs for drives that are not logged in are dimmed but left clickable; the
                    // click handler then shows the login prompt.
                    if (!loggedIn && !active) { btn.Opacity = 0.45; btn.ToolTip = "还没登录这家网盘，点了会引导去登录"; }
                    // The entry keeps the button and label so the update branch and the MouseLeave
                    // handler read the current Active value, not the one captured at build time.
                    var entry = new DriveTabEntry { Kind = k, Button = btn, Label = label, Active = active };
                    _driveTabs.Add(entry);
                    // Hover always uses the primary colour; leaving restores the colour that
                    // matches the entry's Active state at that moment.
                    btn.MouseEnter += (_, _) =>
                        label.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                    btn.MouseLeave += (_, _) => label.SetResourceReference(TextBlock.ForegroundProperty,
                        entry.Active ? "TextPrimaryBrush" : "TextSecondaryBrush");
                    btn.Click += OnDrivePanTabClick;
                    DrivePanTabs.Children.Add(btn);
                }
                // 滑块定位要等标签排版出宽度；只挂一次，触发后即摘掉。
                EventHandler? placeThumb = null;
                // The handler removes itself on its first call, so the thumb is placed once, after
                // the new buttons have an ActualWidth. Clearing _panThumbAnimate means only the
                // placement requested by a tab click slides.
                placeThumb = (_, _) =>
                {
                    DrivePanTabs.LayoutUpdated -= placeThumb;
                    PlaceDrivePanThumb(_panThumbAnimate);
                    _panThumbAnimate = false;
                };
                DrivePanTabs.LayoutUpdated += placeThumb;
            }
            else
            {
                foreach (var entry in _driveTabs)
                {
                    bool active = IsLoggedInAny && _panAccount.ActiveKind == entry.Kind;
                    bool loggedIn = PanUsable(entry.Kind);
                    entry.Active = active;
                    entry.Label.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
                    entry.Label.SetResourceReference(TextBlock.ForegroundProperty,
                        active ? "TextPrimaryBrush" : "TextSecondaryBrush");
                    // Example: a tab that is not logged in and not active gets 0.45 opacity and
                    // the tooltip. Logged-in or active tabs get 1 and no tooltip.
                    entry.Button.Opacity = loggedIn || active ? 1 : 0.45;
                    entry.Button.IsEnabled = true;
                    // 未登录不禁用——点了会弹「引导去登录」的提示，禁用反而让用户摸不着头脑。
                    entry.Button.ToolTip = loggedIn || active ? null : "还没登录这家网盘，点了会引导去登录";
                }
                // The existing buttons are already laid out, so the thumb can be placed directly
                // without waiting for LayoutUpdated.
                PlaceDrivePanThumb(_panThumbAnimate);
                _panThumbAnimate = false;
            }

        }
        catch { }
    }

    /// <summary>
    /// 把滑块移到「使用中」那颗标签底下。
    /// 标签是自适应宽度的——滑块取和那颗标签一样的宽度。
    /// </summary>
    private void PlaceDrivePanThumb(bool animate)
    {
        if (DrivePanThumb == null || DrivePanTabs == null) return;
        Button? active = null;
        // Finds the button whose Tag, the enum name set in RefreshDrivePanTabs, parses to the
        // active kind.
        foreach (var child in DrivePanTabs.Children)
            if (child is Button b && Enum.TryParse<PanKind>(b.Tag as string, true, out var k)
                && IsLoggedInAny && _panAccount.ActiveKind == k) { active = b; break; }
        // A width of 0 hides the thumb when no drive is active or the tab has not been measured
        // yet.
        if (active == null || active.ActualWidth <= 0) { DrivePanThumb.Width = 0; return; }

        double x;
        // The X offset is taken relative to DrivePanTabsRoot. TranslatePoint throws when the two
        // elements share no visual ancestor, and then the thumb is left where it is.
        try { x = active.TranslatePoint(new Point(0, 0), DrivePanTabsRoot).X; }
        catch { return; }
        double w = active.ActualWidth;
        DrivePanThumb.Width = w;

        if (!animate)
        {
            // The running or held animation must be removed first; otherwise its value would
            // override the local X set next.
            DrivePanThumbShift.BeginAnimation(TranslateTransform.XProperty, null);
            DrivePanThumbShift.X = x;
            return;
        }
        // With no From, the slide starts from the thumb's current position.
        var anim = new DoubleAnimation
        {
            To = x,
            Duration = TimeSpan.FromMilliseconds(160),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        DrivePanThumbShift.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    /// <summary>
    /// 点上方的网盘标签：已是当前网盘就回首页；否则排队切过去，切不过去就提示先去登录。
    /// </summary>
    private async void OnDrivePanTabClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string s) return;
        if (!Enum.TryParse<PanKind>(s, true, out var kind)) return;

        // Clicking the tab that is already active only returns to the root folder, and does
        // nothing in share mode.
        if (IsLoggedInAny && _panAccount.ActiveKind == kind)
        {
            if (!ShareMode) { ResetNav(); await LoadDirAsync("0", false); }
            return;
        }

        // Each click takes a new sequence number. Example: a click on Uc (seq 5) waits on the gate
        // while a click on Aliyun takes seq 6. When Uc's handler gets the gate it sees 5 ≠ 6 and
        // returns without switching, so only the latest click switches.
        int mySeq = ++_panSwitchSeq;
        _panThumbAnimate = true;
        var btn = sender as Button;
        if (btn != null) { btn.IsEnabled = false; btn.Opacity = 0.5; }
        // The gate lets only one switch run at a time. If waiting fails, the tabs are rebuilt so
        // the disabled button is restored.
        try { await _panSwitchGate.WaitAsync(); }
        catch (Exception ex) { LogDetail($"切换网盘排队失败：{ex.Message}"); RefreshDrivePanTabs(); return; }
        bool ok = false;
        try
        {
            // Returning here still runs the finally block, so the gate is always released.
            if (mySeq != _panSwitchSeq) return;
            ok = await SwitchToPanAsync(kind);
        }
        catch (Exception ex) { Log($"切换网盘失败：{ex.Message}"); }
        finally
        {
            _panSwitchGate.Release();
            if (btn != null) { btn.IsEnabled = true; }
            // Only the latest click refreshes the tabs, so an older click cannot redraw over a
            // newer switch.
            if (mySeq == _panSwitchSeq) RefreshDrivePanTabs();
        }
        if (mySeq != _panSwitchSeq) return;
        if (ok)
        {
            // After a successful switch the drive is remembered. Its capacity is fetched only if
            // still unknown, and the list is refreshed only if no newer click came in meanwhile.
            RememberBrowsePan(kind);
            // 还没取到这家的用量就补取一次。
            if (PanTotalOf(kind) <= 0) { await FillPanCapacityAsync(kind); if (mySeq == _panSwitchSeq) RefreshPanStateList(force: false); }
        }
        else AppDialog.Show(this,
            $"还没有登录 {PanUrlParser.DisplayNameOf(kind)} 账号。\n\n请到「登录」页点该网盘的卡片登录，登录成功后这里就能直接切过来。",
            "还没登录", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// 切到指定网盘：依次尝试内存缓存、已保存凭证、账号池首选账号、设置里的凭证。
    /// </summary>
    private async Task<bool> SwitchToPanAsync(PanKind kind)
    {
        // Each step below re-checks that the requested kind actually became active before it
        // reports success.
        if (IsLoggedInAny && _panAccount.ActiveKind == kind) return true;
        if (await ActivateCachedPanAsync(kind)) return IsLoggedInAny && _panAccount.ActiveKind == kind;
        if (await ActivateFromCredentialAsync(kind)) return IsLoggedInAny && _panAccount.ActiveKind == kind;

        AccountProfile? primary = null;
        try
        {
            // GetPrimary is keyed by the kind's integer value. A profile with a blank Cookie is
            // ignored.
            var profile = AccountStore.GetPrimary((int)kind);
            if (profile != null && !string.IsNullOrWhiteSpace(profile.Cookie)) primary = profile;
        }
        catch { }
        if (primary != null)
        {
            // Aliyun and Xunlei log in through the provider path; the other kinds go through
            // ApplyLoginAsync.
            if (kind == PanKind.Aliyun || kind == PanKind.Xunlei)
                await ApplyProviderLoginAsync(kind, primary.Cookie, false);
            else
                await ApplyLoginAsync(primary.Cookie, kind);
            if (IsLoggedInAny && _panAccount.ActiveKind == kind) return true;
        }

        // Aliyun prefers the refresh token with the "rt:" prefix, then the access token with
        // "at:", otherwise an empty string. Quark and any unlisted kind use _settings.Cookie.
        string credential = kind switch
        {
            PanKind.Uc => _settings.UcCookie,
            PanKind.Aliyun => !string.IsNullOrWhiteSpace(_settings.AliyunRefreshToken) ? "rt:" + _settings.AliyunRefreshToken
                : !string.IsNullOrWhiteSpace(_settings.AliyunAccessToken) ? "at:" + _settings.AliyunAccessToken
                : "",
            PanKind.Xunlei => _settings.XunleiPanToken,
            _ => _settings.Cookie
        };
        if (string.IsNullOrWhiteSpace(credential)) return false;
        if (kind == PanKind.Aliyun || kind == PanKind.Xunlei)
            await ApplyProviderLoginAsync(kind, credential, false);
        else
            await ApplyLoginAsync(credential, kind);
        return IsLoggedInAny && _panAccount.ActiveKind == kind;
    }

    /// <summary>
    /// 按已保存的凭证直接激活网盘，不等校验；校验放到后台去做。
    /// </summary>
    private async Task<bool> ActivateFromCredentialAsync(PanKind kind)
    {
        string credential = PanCredentialFor(kind);
        if (string.IsNullOrWhiteSpace(credential)) return false;
        try
        {
            // Kinds on the Quark channel get a QuarkClient built with their own kind; other kinds
            // get a provider.
            if (LinkRoutePolicy.ChannelOf(kind) == LinkChannel.Quark)
            {
                var client = new QuarkClient(credential, kind);
                // Called before Client, OwnProvider and ActiveKind are overwritten, so it still
                // sees the outgoing drive.
                ParkCurrentPan(null);
                _panAccount.Client = client;
                _panAccount.OwnProvider = null;
                _panAccount.ActiveKind = kind;
                // Removing before adding keeps each handler attached once.
                client.LoginExpired -= _cachedLoginExpiredHandler;
                client.LoginExpired += _cachedLoginExpiredHandler;
                client.CookieChanged -= _cachedCookieChangedHandler;
                client.CookieChanged += _cachedCookieChangedHandler;
                client.StartKeepAlive(5);
                _panAccount.LoginExpired = false;
            }
            else
            {
                var provider = CreateProviderFor(kind);
                // A provider that is missing or not logged in is disposed, and false lets
                // SwitchToPanAsync move on to the next source.
                if (provider == null || !provider.IsLoggedIn)
                {
                    try { provider?.Dispose(); }
                    catch { }
                    return false;
                }
                ParkCurrentPan(null);
                // Exactly one backend is set: OwnProvider here, Client in the Quark branch, and
                // the other is cleared.
                _panAccount.OwnProvider = provider;
                _panAccount.Client = null;
                _panAccount.ActiveKind = kind;
                _panAccount.LoginExpired = false;
            }
            InvalidateAccountCaches();
            // The card starts with zero usage; capacity is filled in later.
            UpdateAccountCard(PanAccountName(kind), 0, 0, kind);
            LogDetail($"已切换到 {PanUrlParser.DisplayNameOf(kind)}（凭证直接激活，不等校验）");
            RememberBrowsePan(kind);
            if (!ShareMode)
            {
                ResetNav();
                await LoadDirAsync("0", false);
            }
            // Validation is started without awaiting it, so the switch reports success before the
            // credential is checked.
            _ = ValidateAfterActivateAsync(kind);
            return true;
        }
        catch (Exception ex)
        {
            LogDetail($"按凭证激活 {PanUrlParser.DisplayNameOf(kind)} 失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Checks the freshly activated credential. It snapshots the client or provider and returns
    /// early if the user has already switched to another kind.
    /// </summary>
    private async Task ValidateAfterActivateAsync(PanKind kind)
    {
        try
        {
            var client = _panAccount.Client;
            var provider = _panAccount.OwnProvider;
            bool valid;
            string nick = "";
            if (client != null && _panAccount.ActiveKind == kind)
                (valid, nick) = await client.ValidateAsync();
            else if (provider != null && _panAccount.ActiveKind == kind)
                (valid, nick) = await provider.ValidateAsync(default);
            else
                return;

            // An invalid credential raises the expiry notice on the UI thread and leaves the drive
            // active.
            if (!valid)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowLoginExpired(PanUrlParser.DisplayNameOf(kind) + " 凭证可能已过期")));
                return;
            }
            // A returned nickname is stored for this kind and the cards are redrawn on the UI
            // thread.
            if (!string.IsNullOrEmpty(nick))
            {
                _panAccount.PanNick[kind] = nick;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { RefreshPanCards(); }
                    catch { }
                }));
            }
        }
        catch (Exception ex)
        {
            LogDetail($"切换后校验失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 账号状态列表的一行：色点 + 网盘名 + 状态胶囊 + 账号/用量说明 + 「续期」「切换」按钮。
    /// </summary>
    private Border BuildPanStateRow(PanKind kind, AccountProfile? acc, bool isLast)
    {
        bool active = IsLoggedInAny && _panAccount.ActiveKind == kind;
        bool signedIn = PanSignedIn(kind);
        bool expired = active && _panAccount.LoginExpired;
        bool needRenew = _panAccount.PanNeedRenew.Contains(kind);
        bool renewable = kind == PanKind.Aliyun || kind == PanKind.Xunlei;
        string? nick = PanLiveNick(kind);
        // Nickname fallback order: the live nickname, then the stored account's display name, then
        // the last login nick when this drive is active.
        if (string.IsNullOrEmpty(nick) && acc != null) nick = acc.DisplayName;
        if (string.IsNullOrEmpty(nick) && active) nick = _loginNick;
        bool hasCredential = acc != null || HasPanCredential(kind);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var dot = new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Background = PanTintBrush(kind),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 12, 0)
        };
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        titleRow.Children.Add(new TextBlock
        {
            Text = PanUrlParser.DisplayNameOf(kind),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("TextPrimaryBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(28, 28, 28)),
            VerticalAlignment = VerticalAlignment.Center
        });

        // Status precedence is expired, then needs renewal, active, signed in, credential saved,
        // not logged in. Example: an active drive that is in PanNeedRenew shows 需续期, not 使用中.
        string status, statusBrushKey;
        if (expired) { status = "登录已过期"; statusBrushKey = "DangerBrush"; }
        else if (needRenew) { status = "需续期"; statusBrushKey = "CapacityMidBrush"; }
        else if (active) { status = "使用中"; statusBrushKey = "PrimaryBrush"; }
        else if (signedIn) { status = "已登录"; statusBrushKey = "SuccessBrush"; }
        else if (hasCredential) { status = "凭证已保存"; statusBrushKey = "CapacityMidBrush"; }
        else { status = "未登录"; statusBrushKey = "TextTertiaryBrush"; }
        var statusBrush = TryFindResource(statusBrushKey) as Brush ?? new SolidColorBrush(Color.FromRgb(136, 136, 136));
        // The pill background is the status colour with alpha 31, and the text uses the full
        // colour.
        titleRow.Children.Add(new Border
        {
            Background = WithAlpha(statusBrush, 31),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 2),
            Margin = new Thickness(7, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = status,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = statusBrush
            }
        });

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(titleRow);

        string detail;
        if (expired)
        {
            detail = "请到上方卡片重新登录";
        }
        else if (needRenew)
        {
            detail = "登录已过期，点右侧「续期」自动重新登录";
        }
        else if (signedIn)
        {
            detail = nick ?? "";
            long used = PanUsedOf(kind);
            long total = PanTotalOf(kind);
            // For the active drive with no capacity of its own, the figures from the last
            // SyncLoginPageState are used.
            if (total <= 0 && active && _loginTotal > 0)
            {
                used = _loginUsed;
                total = _loginTotal;
            }
            // Example: nick "A" with a known total gives "A  ·  已用 x / 共 y". With an empty nick
            // the separator is dropped.
            if (total > 0)
                detail += (detail.Length > 0 ? "  ·  " : "") + "已用 " + Util.FormatSize(used) + " / 共 " + Util.FormatSize(total);
        }
        else if (hasCredential)
        {
            detail = string.IsNullOrEmpty(nick) ? "可直接使用" : nick!;
        }
        else
        {
            detail = "还没有登录，点上方卡片登录或右侧「切换」";
        }
        if (!string.IsNullOrEmpty(detail))
        {
            info.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 11,
                Margin = new Thickness(0, 3, 0, 0),
                Foreground = TryFindResource("TextSecondaryBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(102, 102, 102)),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The renew button appears only for Aliyun or Xunlei while that kind is in the renew set.
        if (needRenew && renewable)
        {
            var renewStyle = TryFindResource("GhostButton") as Style;
            var renewBtn = new Button
            {
                Content = "续期",
                Padding = new Thickness(10, 3, 10, 3),
                MinWidth = 48,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = kind.ToString()
            };
            if (renewStyle != null) renewBtn.Style = renewStyle;
            renewBtn.Click += OnPanRenewClick;
            actions.Children.Add(renewBtn);
        }
        var switchBtn = new Button
        {
            Content = "切换",
            Padding = new Thickness(12, 3, 12, 3),
            MinWidth = 54,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            Tag = kind.ToString()
        };
        var switchStyle = TryFindResource("GhostButton") as Style;
        if (switchStyle != null) switchBtn.Style = switchStyle;
        // The switch button carries the kind in its Tag and opens the accounts view through
        // OnOpenAccounts.
        switchBtn.Click += OnOpenAccounts;
        actions.Children.Add(switchBtn);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        return new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = TryFindResource("BorderBrushSoft") as Brush ?? new SolidColorBrush(Color.FromRgb(238, 238, 240)),
            BorderThickness = new Thickness(0, 0, 0, isLast ? 0 : 1),
            Padding = new Thickness(2, 9, 2, 9),
            Child = grid
        };
    }

    /// <summary>
    /// Only Aliyun and Xunlei start a renewal. Any other kind returns before the notice is shown.
    /// </summary>
    private void OnPanRenewClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || !Enum.TryParse<PanKind>(fe.Tag as string, true, out var kind)) return;
        LogDetail($"用户手动点了「续期」：{PanUrlParser.DisplayNameOf(kind)}");
        if (kind == PanKind.Aliyun) TryAutoRenewAliyunCredential("用户点了续期");
        else if (kind == PanKind.Xunlei) TryAutoRenewXunleiCredential("用户点了续期");
        else return;
        try { ShowIslandNotice($"正在为 {PanUrlParser.DisplayNameOf(kind)} 续期，请稍候…"); }
        catch { }
    }
}
