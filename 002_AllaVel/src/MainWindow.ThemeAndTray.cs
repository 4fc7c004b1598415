/*
 * Tracks the sign-in state of each pan kind for the main window and runs the window's tray, tip
 * and theme behaviour. Credentials come from settings or a live client. ValidatePanSessionsAsync
 * probes the kinds in parallel through ValidateOnePanAsync, and each success feeds
 * PrewarmQuarkClient or PrewarmProvider and then FillPanCapacityAsync, all writing into the shared
 * _panAccount state before the cards and the state list are redrawn. InvalidatePanLive clears that
 * probe state. Empty-state refreshes are merged into one queued dispatcher pass, tips rotate on a
 * 12-second timer, and the close button can hide the window to the tray or exit. Theme changes
 * save settings through a callback that runs at once when the light/dark look does not change, and
 * otherwise when the circular reveal finishes; a sequence counter makes stale reveals do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;

namespace AllaVel
{
    /// <summary>
    /// 网盘登录态、昵称与容量缓存；空状态与提示轮播；托盘与外观：最小化到托盘、恢复窗口、退出；主题切换；托盘图标。
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Returns a new brush, so src itself is never changed. Example: a solid (10,20,30) with
        /// alpha 128 gives ARGB (128,10,20,30); a null or non-solid brush gives (128,136,136,136).
        /// </summary>
        private static SolidColorBrush WithAlpha(Brush src, byte alpha)
        {
            var solid = src as SolidColorBrush;
            Color c = solid != null ? solid.Color : Color.FromRgb(136, 136, 136);
            return new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        }

        // ------------------------------------------------------------------
        // 网盘凭证与登录态
        // ------------------------------------------------------------------

        /// <summary>取某网盘当前可用的凭证文本（Cookie / Token），没有时返回空串。</summary>
        private string PanCredentialFor(PanKind kind)
        {
            // Returns an empty string rather than null for every kind, so callers can test the
            // result with IsNullOrEmpty.
            switch (kind)
            {
                case PanKind.UC:
                    return _settings.UcCookie ?? "";
                case PanKind.Aliyun:
                    // A refresh token that is only whitespace counts as absent and the access
                    // token is used. The access token is returned as stored, even if it is blank.
                    return !string.IsNullOrWhiteSpace(_settings.AliyunRefreshToken)
                        ? _settings.AliyunRefreshToken
                        : (_settings.AliyunAccessToken ?? "");
                case PanKind.Xunlei:
                    return _settings.XunleiPanToken ?? "";
                default:
                    // Quark and any unlisted kind: a non-empty cookie held by the current
                    // _panAccount.Client wins over the saved Cookie. Which kind that client
                    // belongs to is not checked here.
                    if (_panAccount.Client != null && !string.IsNullOrEmpty(_panAccount.Client.CookieStr))
                        return _panAccount.Client.CookieStr;
                    return _settings.Cookie ?? "";
            }
        }

        /// <summary>取指定账号的活 Cookie。账号标记与当前账号不同但可比时，改从账号档案里找；取不到返回 null。</summary>
        private string LiveCookieFor(PanKind kind, string accountKey)
        {
            // Returns null, never an empty string, when nothing is found; any exception also
            // yields null. Kinds outside the Quark channel always get null.
            try
            {
                if (!string.IsNullOrEmpty(accountKey))
                {
                    // The account store is consulted only when the current tag is non-empty,
                    // differs from accountKey and AccountIdentity.Comparable accepts the pair. An
                    // equal, empty or non-comparable tag falls through to the current account's
                    // cookie.
                    string current = ComputeAccountTag((int)kind);
                    if (!string.IsNullOrEmpty(current)
                        && !string.Equals(current, accountKey, StringComparison.Ordinal)
                        && AccountIdentity.Comparable(current, accountKey))
                    {
                        string fromStore = TryCookieFromAccountStore(kind, accountKey);
                        // A miss in the store returns null instead of falling back to the current
                        // cookie, so a key for another account never receives the current
                        // account's cookie.
                        return !string.IsNullOrEmpty(fromStore) ? fromStore : null;
                    }
                }
                if (LinkRoutePolicy.ChannelOf(kind) == LinkChannel.Quark)
                {
                    QuarkClient client = ClientForKind(kind);
                    if (client != null && !string.IsNullOrEmpty(client.CookieStr))
                        return client.CookieStr;
                    // For non-UC kinds in this channel the saved Cookie is returned as is, even
                    // when empty or null; only UC turns an empty cookie into null.
                    if (kind != PanKind.UC)
                        return _settings.Cookie;
                    return string.IsNullOrEmpty(_settings.UcCookie) ? null : _settings.UcCookie;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>按 Cookie 指纹在账号档案里找对应账号的 Cookie。</summary>
        private string TryCookieFromAccountStore(PanKind kind, string accountTag)
        {
            // An empty tag cannot match any fingerprint, so the store is not read.
            if (string.IsNullOrEmpty(accountTag)) return null;
            try
            {
                // The first profile whose StableCookieFingerprint equals the tag (ordinal
                // comparison) wins. Load or fingerprint errors are logged, and the method then
                // returns null.
                foreach (AccountProfile p in AccountStore.LoadAll(kind))
                {
                    if (p != null && !string.IsNullOrEmpty(p.Cookie)
                        && string.Equals(AccountStore.StableCookieFingerprint(p.Cookie), accountTag, StringComparison.Ordinal))
                        return p.Cookie;
                }
            }
            catch (Exception ex)
            {
                LogDetail("按账号档案取 Cookie 失败(" + kind + "): " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Looks only at saved settings, never at live clients, and whitespace-only values count as
        /// missing. A Quark session held only by _panAccount.Client therefore reports false here.
        /// </summary>
        private bool HasPanCredential(PanKind kind)
        {
            switch (kind)
            {
                case PanKind.UC:
                    return !string.IsNullOrWhiteSpace(_settings.UcCookie);
                case PanKind.Aliyun:
                    return !string.IsNullOrWhiteSpace(_settings.AliyunRefreshToken) || !string.IsNullOrWhiteSpace(_settings.AliyunAccessToken);
                case PanKind.Xunlei:
                    return !string.IsNullOrWhiteSpace(_settings.XunleiPanToken);
                default:
                    return !string.IsNullOrWhiteSpace(_settings.Cookie);
            }
        }

        /// <summary>
        /// The active kind counts as live while any login is active, whatever its probe result was.
        /// </summary>
        private bool PanIsLive(PanKind kind)
        {
            if (IsLoggedInAny && _panAccount.ActiveKind == kind) return true;
            bool live;
            // With no entry, TryGetValue leaves live false, so the non-short-circuit & still
            // yields false.
            return _panAccount.PanLive.TryGetValue(kind, out live) & live;
        }

        /// <summary>
        /// Broader than PanIsLive: a cached client or provider for the kind also counts as signed
        /// in, even when the last probe stored false.
        /// </summary>
        private bool PanSignedIn(PanKind kind)
        {
            if (PanIsLive(kind)) return true;
            if (LinkRoutePolicy.ChannelOf(kind) == LinkChannel.Quark)
            {
                QuarkClient qc;
                return _panAccount.QuarkCache.TryGetValue(kind, out qc) && qc != null;
            }
            IPanProvider pr;
            return _panAccount.ProviderCache.TryGetValue(kind, out pr) && pr != null;
        }

        /// <summary>
        /// A saved credential is enough, even after a failed probe, because resolving can still
        /// build a client from it.
        /// </summary>
        private bool PanUsable(PanKind kind)
        {
            return HasPanCredential(kind) || PanIsLive(kind);
        }

        // ------------------------------------------------------------------
        // 网盘昵称（PanLiveNick）与容量缓存（PanUsedOf / Fill / Prewarm）
        // ------------------------------------------------------------------

        /// <summary>当前账号显示名。缓存昵称与账号档案不一致时按档案纠正；没有缓存昵称时返回空串。</summary>
        private string PanLiveNick(PanKind kind)
        {
            // Without a non-empty cached nickname the result is an empty string, and the account
            // store is not read.
            string n;
            if (_panAccount.PanNick.TryGetValue(kind, out n) && !string.IsNullOrEmpty(n))
            {
                try
                {
                    // When the primary profile's DisplayName differs, it replaces the cache, so
                    // the next call matches and does not log again. A store error keeps the cached
                    // name.
                    var p = AccountStore.GetPrimary((int)kind);
                    string pn = p != null ? p.DisplayName : null;
                    if (!string.IsNullOrEmpty(pn) && !string.Equals(pn, n, StringComparison.Ordinal))
                    {
                        LogDetail(PanUrlParser.DisplayNameOf(kind) + " 昵称与账号档案不一致（缓存 " + n + " / 档案 " + pn + "），已按档案纠正。");
                        _panAccount.PanNick[kind] = pn;
                        return pn;
                    }
                }
                catch { }
                return n;
            }
            return "";
        }

        /// <summary>容量未探测时返回 -1。</summary>
        private long PanUsedOf(PanKind kind)
        {
            // -1 is the "not probed" sentinel. FillPanCapacityAsync stores values only when total
            // > 0, so a stored total is always positive.
            long v; if (!_panAccount.PanUsed.TryGetValue(kind, out v)) return -1;
            return v;
        }

        /// <summary>返回 -1 表示尚未探测到容量。</summary>
        private long PanTotalOf(PanKind kind)
        {
            long v; if (!_panAccount.PanTotal.TryGetValue(kind, out v)) return -1;
            return v;
        }

        /// <summary>登录态实测成功后补一次容量查询。允许静默失败（接口没给 total 时上层会显示「—」）。</summary>
        private async Task FillPanCapacityAsync(PanKind kind)
        {
            // Cancellation is swallowed silently and other errors are only logged. Either way the
            // previously stored numbers stay in place.
            try
            {
                long used, total;
                if (LinkRoutePolicy.ChannelOf(kind) == LinkChannel.Quark)
                {
                    // 缓存 → 当前账号活实例 → 跳过
                    QuarkClient qc;
                    // With no cached client, the active account's live client is used only if it
                    // belongs to this kind; otherwise the method returns without touching the
                    // caches.
                    if (!_panAccount.QuarkCache.TryGetValue(kind, out qc) || qc == null)
                    {
                        qc = (IsLoggedInAny && _panAccount.ActiveKind == kind) ? _panAccount.Client : null;
                        if (qc == null) return;
                    }
                    var r = await qc.GetCapacityAsync().ConfigureAwait(true);
                    // For the Quark channel, Item1 is the total and Item2 is the amount used.
                    total = r.Item1; used = r.Item2;
                }
                else
                {
                    IPanProvider pr;
                    if (!_panAccount.ProviderCache.TryGetValue(kind, out pr) || pr == null)
                    {
                        pr = (IsLoggedInAny && _panAccount.ActiveKind == kind) ? _panAccount.OwnProvider : null;
                        if (pr == null) return;
                    }
                    var sp = await pr.GetSpaceAsync().ConfigureAwait(true);
                    // A null space result from a provider leaves the stored capacity unchanged.
                    if (sp == null) return;
                    total = sp.Total; used = sp.Used;
                }
                // A zero or negative total is neither stored nor cleared, so older values, if any,
                // keep showing.
                if (total <= 0)
                {
                    LogDetail(PanUrlParser.DisplayNameOf(kind) + " 容量查询返回 0（接口没给 limit / 凭证不含容量），这一行暂时不显示容量。");
                    return;
                }
                _panAccount.PanUsed[kind] = used;
                _panAccount.PanTotal[kind] = total;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                LogDetail(PanUrlParser.DisplayNameOf(kind) + " 容量查询失败：" + ex.Message);
            }
        }

        /// <summary>把一个已验证成功的 QuarkClient 存进 PanAccount.QuarkCache。若就是当前账号的活实例（IsLoggedInAny && ActiveKind==kind），直接 Dispose 不缓存。异常路径由调者保证不调本方法。</summary>
        private void PrewarmQuarkClient(PanKind kind, QuarkClient client)
        {
            // When this kind is the active one, _panAccount.Client already serves it, so the
            // freshly validated duplicate is disposed instead of cached. Ownership of client
            // passes to this method in every path.
            if (client == null) return;
            if (IsLoggedInAny && _panAccount.ActiveKind == kind)
            {
                try { client.Dispose(); } catch { }
                return;
            }
            QuarkClient old;
            // The old instance is disposed only when it is a different object, so prewarming the
            // same client twice never disposes the instance being stored.
            if (_panAccount.QuarkCache.TryGetValue(kind, out old) && old != null && old != client)
            {
                try { old.Dispose(); } catch { }
            }
            _panAccount.QuarkCache[kind] = client;
        }

        /// <summary>把一个已验证成功的 provider 实例塞进 PanAccount.ProviderCache。当前账号的活实例直接按 IDisposable 释放不缓存；被替换的旧实例同样释放。</summary>
        private void PrewarmProvider(PanKind kind, IPanProvider provider)
        {
            // Mirrors PrewarmQuarkClient: the active kind disposes the new provider, and a
            // different cached provider is disposed before it is replaced.
            if (provider == null) return;
            if (IsLoggedInAny && _panAccount.ActiveKind == kind)
            {
                try { provider.Dispose(); } catch { }
                return;
            }
            IPanProvider old;
            if (_panAccount.ProviderCache.TryGetValue(kind, out old) && old != null && old != provider)
            {
                try { old.Dispose(); } catch { }
            }
            _panAccount.ProviderCache[kind] = provider;
        }

        /// <summary>
        /// Fire-and-forget entry that probes all four kinds, for event handlers that cannot await.
        /// </summary>
        private async void ValidatePanSessionsAsync()
        {
            await ValidatePanSessionsAsync(null).ConfigureAwait(true);
        }

        /// <summary>并行实测各网盘（或只测一个）的登录态，完成后刷新卡片与状态列表。</summary>
        private async Task ValidatePanSessionsAsync(PanKind? onlyKind)
        {
            // Re-entrancy guard. The flag is set before the first await, so a call that arrives
            // while a run is in progress returns at once, and a single-kind request made then is
            // dropped.
            if (_settings == null) return;
            if (_panAccount.PanLiveValidating) return;
            _panAccount.PanLiveValidating = true;
            SetPanStateBusy(true);
            try
            {
                // Without onlyKind, the four kinds are probed together rather than one after
                // another.
                PanKind[] kinds = onlyKind.HasValue
                    ? new[] { onlyKind.Value }
                    : new[] { PanKind.Quark, PanKind.UC, PanKind.Aliyun, PanKind.Xunlei };
                var tasks = new List<Task>();
                foreach (PanKind k in kinds)
                    tasks.Add(ValidateOnePanAsync(k));
                // ValidateOnePanAsync catches its own errors and also awaits the capacity query,
                // so WhenAll finishes only after every probe and its capacity fill.
                await Task.WhenAll(tasks);
            }
            finally
            {
                // The busy flag and spinner are reset in finally; PanLiveDone becomes true even
                // when only one kind was probed.
                _panAccount.PanLiveValidating = false;
                _panAccount.PanLiveDone = true;
                SetPanStateBusy(false);
            }
            // Cards and the state list are redrawn only after the busy state has been cleared.
            RefreshPanCards();
            RefreshPanStateList(true);
        }

        /// <summary>
        /// Probes one kind with a fresh client or provider. On success the instance is cached,
        /// PanLive is set to true and a capacity fill runs; on failure PanLive is set to false.
        /// Exceptions never leave this method except through its own catch logging.
        /// </summary>
        private async Task ValidateOnePanAsync(PanKind kind)
        {
            try
            {
                // With no saved credential nothing is probed, and any earlier PanLive value for
                // this kind stays.
                if (!HasPanCredential(kind)) return;
                bool ok = false;
                string nick = "";
                if (LinkRoutePolicy.ChannelOf(kind) == LinkChannel.Quark)
                {
                    // Quark validates with the saved Cookie and UC with UcCookie, always through a
                    // new client, never the active one.
                    string cookie = kind == PanKind.Quark ? _settings.Cookie : _settings.UcCookie;
                    var client = new QuarkClient(cookie ?? "", kind);
                    try
                    {
                        var r = await client.ValidateAsync().ConfigureAwait(true);
                        ok = r.Item1; nick = r.Item2;
                    }
                    catch
                    {
                        // The client is disposed before rethrowing, so the outer catch only has to
                        // mark the kind as not live.
                        try { client.Dispose(); } catch { }
                        throw;
                    }
                    // On success ownership passes to PrewarmQuarkClient, which caches the client
                    // or disposes it for the active kind.
                    if (ok) PrewarmQuarkClient(kind, client);
                    else { try { client.Dispose(); } catch { } }
                }
                else
                {
                    // The account being logged in, or already in use, is not probed with a second client:
                    // an Aliyun refresh would use up the refresh token that login or client holds.
                    if (kind == _panAccount.ActiveKind && (_panAccount.OwnProvider != null || _panAccount.StartupLoginTask is { IsCompleted: false })) return;
                    IPanProvider provider = CreateProviderFor(kind);
                    // A provider that cannot report a login is disposed. Aliyun and Xunlei then
                    // try an automatic renewal and return without changing PanLive or
                    // PanNeedRenew.
                    if (provider == null || !provider.IsLoggedIn)
                    {
                        if (provider != null)
                        {
                            try { provider.Dispose(); } catch { }
                        }
                        if (kind == PanKind.Aliyun)
                        {
                            TryAutoRenewAliyunCredential("缺少可续期的令牌");
                            return;
                        }
                        if (kind == PanKind.Xunlei)
                            TryAutoRenewXunleiCredential("缺少可用的令牌");
                        return;
                    }
                    try
                    {
                        var r = await provider.ValidateAsync().ConfigureAwait(true);
                        ok = r.Item1; nick = r.Item2;
                    }
                    catch
                    {
                        try { provider.Dispose(); } catch { }
                        throw;
                    }
                    if (ok) PrewarmProvider(kind, provider);
                    else { try { provider.Dispose(); } catch { } }
                    // Tokens are persisted only if the provider actually stayed in the cache. For
                    // the active kind PrewarmProvider disposed it, so ReferenceEquals fails and
                    // nothing is written.
                    if (ok && _panAccount.ProviderCache.TryGetValue(kind, out var kept) && ReferenceEquals(kept, provider)) PersistProviderToken(kind, provider);
                }

                // Success clears the need-renew mark, and clears LoginExpired only when this kind
                // is the active account.
                if (ok)
                {
                    _panAccount.PanLive[kind] = true;
                    _panAccount.PanNeedRenew.Remove(kind);
                    if (kind == _panAccount.ActiveKind) _panAccount.LoginExpired = false;
                    _panAccount.PanNick[kind] = nick ?? "";
                    try
                    {
                        // Quark nicknames are not pushed to the store, and neither is an empty
                        // nickname or FallbackNick. The credential used as the lookup key prefers
                        // the refresh token, as PanCredentialFor does, but here an empty check
                        // replaces the whitespace check.
                        if (kind != PanKind.Quark && !string.IsNullOrEmpty(nick) && !string.Equals(nick, FallbackNick, StringComparison.Ordinal))
                        {
                            string cred = kind == PanKind.UC ? _settings.UcCookie
                                : kind == PanKind.Aliyun
                                    ? (!string.IsNullOrEmpty(_settings.AliyunRefreshToken) ? _settings.AliyunRefreshToken : _settings.AliyunAccessToken)
                                    : _settings.XunleiPanToken;
                            AccountStore.UpdateNickByCookie((int)kind, cred, nick);
                        }
                    }
                    catch { }
                    // Capacity is queried only after a successful probe, inside this kind's task.
                    await FillPanCapacityAsync(kind).ConfigureAwait(true);
                    return;
                }

                _panAccount.PanLive[kind] = false;
                LogDetail(PanUrlParser.DisplayNameOf(kind) + " 登录态实测未通过（凭证可能已过期，解析时会用保存的凭证现建客户端）。");
                // Only Aliyun and Xunlei get a need-renew mark; Quark and UC failures are only
                // logged.
                if (kind == PanKind.Aliyun || kind == PanKind.Xunlei)
                {
                    _panAccount.PanNeedRenew.Add(kind);
                    LogDetail(PanUrlParser.DisplayNameOf(kind) + " 凭证失效，已在「当前状态」标为需续期（点右侧「续期」即可）");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one rethrown after disposal, marks the kind as not
                // live.
                _panAccount.PanLive[kind] = false;
                LogDetail(PanUrlParser.DisplayNameOf(kind) + " 登录态实测出错：" + ex.Message);
            }
        }

        /// <summary>清掉实测结果（可只清一个网盘）。</summary>
        private void InvalidatePanLive(PanKind? onlyKind = null)
        {
            // Clearing one kind leaves PanLiveDone as it was. Neither path touches QuarkCache or
            // ProviderCache, so cached clients survive an invalidation.
            if (onlyKind.HasValue)
            {
                PanKind k = onlyKind.Value;
                _panAccount.PanLive.Remove(k);
                _panAccount.PanNick.Remove(k);
                _panAccount.PanNeedRenew.Remove(k);
                _panAccount.PanUsed.Remove(k);
                _panAccount.PanTotal.Remove(k);
                return;
            }
            _panAccount.PanLive.Clear();
            _panAccount.PanNick.Clear();
            _panAccount.PanNeedRenew.Clear();
            _panAccount.PanUsed.Clear();
            _panAccount.PanTotal.Clear();
            // Only a full clear resets PanLiveDone, marking that no probe round has completed.
            _panAccount.PanLiveDone = false;
        }

        /// <summary>
        /// Creates a new brush on every call; the default colour covers Quark and any unlisted
        /// kind.
        /// </summary>
        private Brush PanTintBrush(PanKind kind)
        {
            Color c;
            switch (kind)
            {
                case PanKind.UC: c = Color.FromRgb(240, 160, 32); break;
                case PanKind.Aliyun: c = Color.FromRgb(255, 122, 69); break;
                case PanKind.Xunlei: c = Color.FromRgb(43, 127, 255); break;
                default: c = Color.FromRgb(79, 107, 237); break;
            }
            return new SolidColorBrush(c);
        }

        /// <summary>
        /// Short labels; the default label covers Quark and any unlisted kind.
        /// </summary>
        private string PanShortName(PanKind kind)
        {
            switch (kind)
            {
                case PanKind.UC: return "UC";
                case PanKind.Aliyun: return "阿";
                case PanKind.Xunlei: return "迅";
                default: return "夸";
            }
        }

        // ------------------------------------------------------------------
        // 空状态 / 下载参数采样
        // ------------------------------------------------------------------

        private void UpdateEmptyStates()
        {
            // Overlay errors are swallowed so a half-built layout cannot break the caller.
            try
            {
                if (FileEmptyState != null)
                {
                    // With a filter, the filtered view is enumerated to count visible rows; if the
                    // view is missing, the raw file count is used.
                    int visibleCount = string.IsNullOrEmpty(_fileFilter)
                        ? _files.Count
                        : (_filesView != null ? _filesView.Cast<object>().Count() : _files.Count);
                    // Example: loading with 0 files and no filter shows the loading overlay and
                    // hides the empty one. The same state with filter "abc" hides the loading
                    // overlay and shows the empty overlay.
                    bool loading = _loadingDir && _files.Count == 0 && string.IsNullOrEmpty(_fileFilter);
                    if (FileLoadingState != null)
                        FileLoadingState.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
                    FileEmptyState.Visibility = !loading && visibleCount == 0 ? Visibility.Visible : Visibility.Collapsed;
                    if (FileEmptyText != null)
                        FileEmptyText.Text = ShareMode ? "还没有内容" : "这个目录是空的";
                }
                if (TaskEmptyState != null)
                    TaskEmptyState.Visibility = _tasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>合并多次请求，在后台优先级下只刷新一次空状态。</summary>
        private void RequestUpdateEmptyStates()
        {
            // Merges repeated requests into one queued pass; the flag stays set until that pass
            // starts.
            if (_emptyStatePending) return;
            _emptyStatePending = true;
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // The flag is cleared before updating, so a request made during the update
                    // queues another pass instead of being lost.
                    _emptyStatePending = false;
                    UpdateEmptyStates();
                }));
            }
            catch
            {
                // If queuing fails, the flag is reset so later requests are not blocked.
                _emptyStatePending = false;
            }
        }

        /// <summary>
        /// Tasks with no pending job are skipped, and so are tasks where both WorkerCount and
        /// PeakBps are zero or less. Example: 0 workers with a peak of 1500 is still recorded.
        /// Recording errors are swallowed.
        /// </summary>
        private void RecordAdvisorSample(TaskItem item, bool completed)
        {
            try
            {
                if (item == null || item.Job == null || item.Job.Pending == null) return;
                if (item.WorkerCount <= 0 && item.PeakBps <= 0) return;
                AdvisorStore.RecordSample(new AdvisorSample
                {
                    PanKind = item.Job.Pending.PanKind,
                    Threads = item.WorkerCount,
                    PeakBps = (long)item.PeakBps,
                    Stalled = item.StalledOnce,
                    Completed = completed,
                    TimeTicks = DateTime.UtcNow.Ticks
                });
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // 提示轮播
        // ------------------------------------------------------------------

        private void InitTips()
        {
            // Without TipHost or TipText nothing is wired, and no timer is started.
            if (TipHost == null || TipText == null) return;
            if (TipDots != null)
            {
                TipDots.Children.Clear();
                for (int i = 0; i < Tips.Length; i++)
                {
                    // One 4×4 dot per tip, rebuilt from scratch; UpdateTipDots sets their colours.
                    TipDots.Children.Add(new Border
                    {
                        Width = 4,
                        Height = 4,
                        CornerRadius = new CornerRadius(2),
                        Margin = new Thickness(0, 0, 4, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                }
            }
            if (Tips.Length != 0)
            {
                // Starts at a random tip; with no tips the text and dots keep their state and the
                // timer's ticks do nothing.
                _tipIndex = new Random().Next(Tips.Length);
                TipText.Text = Tips[_tipIndex];
                UpdateTipDots();
            }
            if (TipNextBtn != null)
            {
                // A manual Next restarts the timer, so the following automatic change comes a full
                // interval after the click.
                TipNextBtn.Click += (s, e) =>
                {
                    ShowNextTip();
                    if (_tipTimer != null)
                    {
                        _tipTimer.Stop();
                        _tipTimer.Start();
                    }
                };
            }
            // Hovering pauses rotation and leaving resumes it.
            TipHost.MouseEnter += (s, e) => { if (_tipTimer != null) _tipTimer.Stop(); };
            TipHost.MouseLeave += (s, e) => { if (_tipTimer != null) _tipTimer.Start(); };
            _tipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            _tipTimer.Tick += (s, e) => ShowNextTip();
            _tipTimer.Start();
        }

        private void ShowNextTip()
        {
            if (TipText == null || Tips.Length == 0) return;
            // Wraps around: with 3 tips, index 2 goes to 0.
            _tipIndex = (_tipIndex + 1) % Tips.Length;
            TipText.Text = Tips[_tipIndex];
            // The running fade is removed first, so rapid changes always fade in again from 0.
            TipText.BeginAnimation(UIElement.OpacityProperty, null);
            TipText.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            UpdateTipDots();
        }

        private void UpdateTipDots()
        {
            if (TipDots == null) return;
            // Assumes the dots were built in tip order. The active dot grows to 14 wide; resource
            // references let both colours follow later theme switches without a redraw.
            for (int i = 0; i < TipDots.Children.Count; i++)
            {
                var dot = TipDots.Children[i] as Border;
                if (dot == null) continue;
                if (i == _tipIndex)
                {
                    dot.Width = 14;
                    dot.Opacity = 1;
                    dot.SetResourceReference(Border.BackgroundProperty, "PrimaryBrush");
                }
                else
                {
                    dot.Width = 4;
                    dot.Opacity = 0.45;
                    dot.SetResourceReference(Border.BackgroundProperty, "TextTertiaryBrush");
                }
            }
        }

        // ------------------------------------------------------------------
        // 托盘
        // ------------------------------------------------------------------

        private void OnThemeChangedRedrawTray(bool isDark)
        {
            try
            {
                // Ignored once the app is exiting.
                if (_exiting) return;
                // May be raised off the UI thread; it then queues itself onto the dispatcher and
                // returns.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke((Action)(() => OnThemeChangedRedrawTray(isDark)));
                    return;
                }
                _tray?.RefreshIcon();
            }
            catch { }
        }

        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Once _exiting is set, closing is not cancelled.
            if (_exiting) return;

            CloseAction act = _settings.OnCloseButton;
            if (act == CloseAction.Ask)
            {
                bool dontAsk;
                var r = AppDialog.ShowWithDontAsk(this,
                    "最小化后仍在后台下载，彻底退出请右键托盘图标选「退出」。\n直接退出会中断下载，已下部分保留，下次可续传。",
                    "关闭窗口", "最小化到托盘", "直接退出",
                    MessageBoxImage.Question, out dontAsk);
                // None means the dialog was dismissed without a choice, so the window stays open.
                if (r == MessageBoxResult.None)
                {
                    e.Cancel = true; return;
                }
                // OK is the "minimize to tray" button; anything else means exit.
                act = (r == MessageBoxResult.OK) ? CloseAction.MinimizeToTray : CloseAction.Exit;
                // A remembered choice is saved and reloaded into the settings page, so the next
                // close skips the dialog.
                if (dontAsk)
                {
                    _settings.OnCloseButton = act;
                    try { SettingsStore.Save(_settings); } catch { }
                    try { LoadSettingsToUi(); } catch { }
                    Log("已记住「关闭按钮」行为：" + (act == CloseAction.MinimizeToTray ? "最小化到托盘" : "直接退出程序") + "（可在设置页修改）");
                }
            }

            if (act == CloseAction.MinimizeToTray)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }

            // While a batch runs, anything but OK on the confirmation cancels the exit.
            if (_batchRunning &&
                AppDialog.Show(this, "还有下载任务正在运行，确定要退出吗？\n（退出会中断本次下载，已下部分会保留，下次可续传。）", "退出确认", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                e.Cancel = true;
                return;
            }
            // The close is cancelled and ExitApp handles shutdown. _exiting makes any later
            // Closing event pass straight through at the top.
            _exiting = true;
            e.Cancel = true;
            ExitApp();
        }

        /// <summary>最小化到托盘（关闭窗口 / 按钮）。下载不停，进度继续写托盘。</summary>
        private void HideToTray()
        {
            try
            {
                Hide();
                // While hidden, logs flush at the slower LogFlushMsHidden interval;
                // RestoreFromTray sets it back.
                if (_logFlushTimer != null) _logFlushTimer.Interval = TimeSpan.FromMilliseconds(LogFlushMsHidden);
                // The balloon appears only on the first hide, since _trayHintShown stays true
                // afterwards.
                if (_tray != null && !_trayHintShown)
                {
                    _trayHintShown = true;
                    _tray.ShowBalloon("鸽子下载仍在后台运行", "下载会继续。双击托盘图标可重新打开窗口，右键可选「退出」。");
                }
                Log("已最小化到托盘，下载继续。右键托盘图标可选「退出」。");
            }
            catch { }
        }

        /// <summary>从托盘恢复窗口（双击托盘图标 / 托盘菜单「打开窗口」）。</summary>
        private void RestoreFromTray()
        {
            try
            {
                // Restores the normal log flush rate that HideToTray lowered.
                if (_logFlushTimer != null) _logFlushTimer.Interval = TimeSpan.FromMilliseconds(LogFlushMs);
                if (!IsVisible) Show();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                // The Win32 restore and foreground calls run only when the window has a handle.
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    NativeMethods.ShowWindow(hwnd, 9); // SW_RESTORE
                    NativeMethods.SetForegroundWindow(hwnd);
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // 外观（Theme）：系统/深/浅 + 圆形扩散切换 + 快照遮罩
        // ------------------------------------------------------------------

        /// <summary>设置里的外观三选一变化 → 若与当前生效主题不同就圆形扩散切过去；相同则直接切换并写配置。</summary>
        private void OnThemeChanged(object sender, RoutedEventArgs e)
        {
            // Ignored while settings are being copied into the UI, so filling the radios does not
            // save or animate.
            if (_applyingSettings) return;
            // Read through a delegate so apply can re-read the radios when it runs later.
            Func<AppTheme> picked = () => ThemeDarkRadio.IsChecked == true ? AppTheme.Dark
                           : ThemeSystemRadio.IsChecked == true ? AppTheme.System : AppTheme.Light;
            AppTheme want = picked();
            try
            {
                Action apply = () =>
                {
                    // A reveal that ends after a later pick leaves that pick's setting in place.
                    if (want != picked()) return;
                    _settings.Theme = want;
                    SettingsStore.Save(_settings);
                    UpdateThemeHint();
                    try { RefreshPanStateList(false); } catch { }
                    try { RefreshPanCards(); } catch { }
                    Log(ThemeLogText(want));
                };
                // Only the effective look matters. Example: picking System on a dark OS while Dark
                // is in effect gives wantDark == IsDarkEffective, so the theme is set and saved at
                // once with no reveal.
                bool wantDark = want == AppTheme.Dark || (want == AppTheme.System && ThemeManager.IsSystemDark());
                if (wantDark == ThemeManager.IsDarkEffective) { ThemeManager.SetTheme(want); apply(); return; }
                PlayThemeReveal(sender as FrameworkElement, want, apply);
            }
            catch (Exception ex) { Log("切换主题失败：" + ex.Message); }
        }

        /// <summary>按 Settings.Theme 把设置页外观单选回填到 RadioButton，并更新说明文字。</summary>
        private void SyncThemeRadios()
        {
            try
            {
                // An unlisted theme value selects the System radio.
                switch (_settings.Theme)
                {
                    case AppTheme.Light: ThemeLightRadio.IsChecked = true; break;
                    case AppTheme.Dark:  ThemeDarkRadio.IsChecked = true;  break;
                    default:             ThemeSystemRadio.IsChecked = true; break;
                }
                UpdateThemeHint();
            }
            catch { }
        }

        /// <summary>按当前选中的外观单选更新说明文字。</summary>
        private void UpdateThemeHint()
        {
            try
            {
                if (ThemeHintText == null) return;
                // Reads the radios rather than _settings, so during a reveal the hint already
                // shows the new pick.
                if (ThemeSystemRadio.IsChecked == true)
                    ThemeHintText.Text = "跟随系统自动切换";
                else if (ThemeDarkRadio.IsChecked == true)
                    ThemeHintText.Text = "始终使用深色界面，不受系统设置影响。";
                else
                    ThemeHintText.Text = "始终使用浅色界面，不受系统设置影响。";
            }
            catch { }
        }

        private static string ThemeLogText(AppTheme t)
        {
            if (t == AppTheme.Dark) return "外观已切换为深色";
            if (t == AppTheme.Light) return "外观已切换为浅色";
            // Reports the OS setting at the moment of logging.
            return "外观已设为跟随系统（当前" + (ThemeManager.IsSystemDark() ? "深色" : "浅色") + "）";
        }

        /// <summary>圆形扩散切主题：旧界面快照盖在上面 → SetTheme → 新界面按圆形 Clip 从点击处扩散 → Completed 时写配置、撤 Clip、隐藏快照。</summary>
        private void PlayThemeReveal(FrameworkElement origin, AppTheme want, Action afterApply)
        {
            FrameworkElement rootEl = RootBorder;
            // Without a root or an origin element the theme is switched at once with no animation;
            // the same happens below for a zero-size root.
            if (rootEl == null || origin == null) { ThemeManager.SetTheme(want); afterApply(); return; }
            double w = rootEl.ActualWidth, h = rootEl.ActualHeight;
            if (w < 1 || h < 1) { ThemeManager.SetTheme(want); afterApply(); return; }
            Point centerInRoot;
            // If the point cannot be translated, the reveal starts from the root's centre.
            try { centerInRoot = origin.TranslatePoint(new Point(origin.ActualWidth / 2, origin.ActualHeight / 2), rootEl); }
            catch { centerInRoot = new Point(w / 2, h / 2); }
            // Distance from the centre to the farthest corner, so the circle finally covers the
            // whole root. Example: root 800×600 and centre (100,50) give sqrt(700² + 550²) ≈
            // 890.2.
            double radius = Math.Sqrt(Math.Pow(Math.Max(centerInRoot.X, w - centerInRoot.X), 2) +
                                      Math.Pow(Math.Max(centerInRoot.Y, h - centerInRoot.Y), 2));
            // Captured before SetTheme, so the snapshot holds the old look.
            ThemeOldSnapshot.Source = CaptureRoot(rootEl, 1);
            ThemeOldSnapshot.Visibility = Visibility.Visible;
            ThemeManager.SetTheme(want);
            UpdateThemeHint();
            // Forces layout with the new theme before clipping starts.
            rootEl.UpdateLayout();
            var geo = new EllipseGeometry(centerInRoot, 0, 0);
            // A zero-radius clip hides the new look until the circle grows.
            rootEl.Clip = geo;
            int revealSeq = ++_themeRevealSeq; // 只有最新一次动画的 Completed 才收尾，旧动画的 Completed 静默丢弃
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
            var dur = TimeSpan.FromMilliseconds(420);
            var radiusXAnim = new DoubleAnimation(0, radius, dur) { EasingFunction = ease };
            var radiusYAnim = new DoubleAnimation(0, radius, dur) { EasingFunction = ease };
            // Only the X animation is watched; both run for the same time with the same easing.
            // The callback saves settings first, then removes the clip and releases the snapshot.
            radiusXAnim.Completed += (s, e) =>
            {
                if (revealSeq != _themeRevealSeq) return;
                try { afterApply(); } catch { }
                rootEl.Clip = null;
                ThemeOldSnapshot.Visibility = Visibility.Collapsed;
                ThemeOldSnapshot.Source = null;
            };
            // Both radii grow from 0 to radius over 420 ms.
            geo.BeginAnimation(EllipseGeometry.RadiusXProperty, radiusXAnim);
            geo.BeginAnimation(EllipseGeometry.RadiusYProperty, radiusYAnim);
        }
    }
}
