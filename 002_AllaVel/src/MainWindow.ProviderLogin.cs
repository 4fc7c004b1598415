/*
 * Handles provider sign-in, token renewal, capacity refresh and navigation state for the main
 * window. ApplyProviderLoginAsync takes a raw credential for PanKind.Aliyun or PanKind.Xunlei,
 * turns it into a client and validates it. For Xunlei it first tries refresh tokens. Only on
 * success does it swap the window's active provider, persist settings and the account archive, and
 * reload the directory and capacity. For Aliyun, TryAutoRenewAliyunCredential and
 * RunAliyunAutoRenewAsync capture a fresh token from an off-screen WebLoginWindow and feed it back
 * through the same login routine, with guards against repeated attempts. CaptureNav, ApplyNav and
 * ResetNav snapshot and restore the file list, fid stack and path so switching between share and
 * drive mode returns to the last location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AllaVel.Providers.Quark;
using AllaVel.Core.Api;
using AllaVel.Providers.Aliyun;
using AllaVel.Providers.Xunlei;
using AllaVel.Providers.Shared;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using MessageBox = AllaVel.AppDialog;

namespace AllaVel
{
    public partial class MainWindow : Window
    {
        // ---- 设置 ----

        private async Task ApplyProviderLoginAsync(PanKind kind, string credential, bool notifyFailure = false)
        {
            // kind: 阿里 = AliyunClient，迅雷 = XunleiClient。在自己的客户端里校验账号。
            var swLogin = System.Diagnostics.Stopwatch.StartNew();
            // Only these two kinds are accepted because the client construction below has exactly
            // two branches; any other kind is logged and ignored.
            if (kind != PanKind.Aliyun && kind != PanKind.Xunlei)
            {
                Log("内部错误：ApplyProviderLoginAsync 只处理阿里/迅雷。");
                return;
            }
            // This runs before validation, so even a failed login drops the previous account's
            // live state for this kind.
            InvalidatePanLive(kind); // 换账号后视图会变，上一个账号的"上次状态"不能当还有效的缓存用
            // Keeps the credential exactly as passed in, because credential itself is overwritten
            // with a renewed Xunlei token later; the archive and the account-id fallback both use
            // this original.
            string credentialForArchive = credential;
            string aliyunRt = "";
            string aliyunAt = "";
            if (kind == PanKind.Aliyun)
            {
                string cText = credential ?? "";
                // Prefix rules: "at:abc" gives access token "abc", "rt:xyz" gives refresh token
                // "xyz", and any other text, including empty, is taken whole as the refresh token.
                if (cText.StartsWith("at:", StringComparison.Ordinal)) aliyunAt = cText.Substring(3);
                else if (cText.StartsWith("rt:", StringComparison.Ordinal)) aliyunRt = cText.Substring(3);
                else aliyunRt = cText;
            }
            // Declared outside the try block so the catch block can dispose a provider that was
            // created but not installed.
            IPanProvider provider = null;
            try
            {
                string xunleiToken = credential;
                // The web device id is preferred, and the stored device id is the fallback; a
                // parsed record or a refresh can override this value below.
                string xunleiDeviceId = !string.IsNullOrEmpty(_settings.XunleiWebDeviceId) ? _settings.XunleiWebDeviceId : _settings.XunleiDeviceId;
                string xunleiCaptcha = _settings.XunleiCaptchaToken;
                // 迅雷记录格式 = "TOKEN|refresh_token|DEVICEID|CAPTCHA"（导入/粘贴走这里）。
                if (kind == PanKind.Xunlei)
                {
                    string tokOut, rtOut, uidOut, devOut, capOut;
                    // When parsing succeeds, only the non-empty parts replace the defaults, so a
                    // record without a device id or captcha keeps the values from settings.
                    if (AllaVel.Providers.Xunlei.XunleiProtocol.TryParseRecord(credential ?? "", out tokOut, out rtOut, out uidOut,
                        out devOut, out capOut))
                    {
                        xunleiToken = tokOut;
                        if (!string.IsNullOrEmpty(devOut)) xunleiDeviceId = devOut;
                        if (!string.IsNullOrEmpty(capOut)) xunleiCaptcha = capOut;
                        // A refresh token found in the record is stored as the web refresh token,
                        // which the automatic renewal below can then use.
                        if (!string.IsNullOrEmpty(rtOut)) _settings.XunleiWebRefreshToken = rtOut;
                    }
                }
                // 迅雷扫码种子（xlrt:刷新令牌）：先用刷新令牌换新再校验。
                if (kind == PanKind.Xunlei && !string.IsNullOrEmpty(credential) && credential.StartsWith("xlrt:", StringComparison.Ordinal))
                {
                    // Strips the five-character "xlrt:" prefix to get the refresh token.
                    string seedRt = credential.Substring(5);
                    // Choosing the web or the account refresh endpoint depends only on whether the
                    // seed matches the stored web refresh token exactly.
                    bool isWeb = string.Equals(seedRt, _settings.XunleiWebRefreshToken, StringComparison.Ordinal);
                    try
                    {
                        using (var refresher = new XunleiLoginService(xunleiDeviceId))
                        {
                            var r = isWeb ? await refresher.RefreshWebAsync(seedRt, _settings.XunleiWebDeviceId).ConfigureAwait(true)
                                          : await refresher.RefreshAsync(seedRt).ConfigureAwait(true);
                            // If renewal fails, xunleiToken keeps its earlier value and
                            // ValidateAsync below decides the outcome.
                            if (r != null && r.Ok && !string.IsNullOrEmpty(r.AccessToken))
                            {
                                xunleiToken = r.AccessToken;
                                // The refresher's device id and rotated refresh token are written
                                // back at once, so later renewals use the newest pair.
                                if (!string.IsNullOrEmpty(refresher.DeviceId)) _settings.XunleiDeviceId = refresher.DeviceId;
                                if (!string.IsNullOrEmpty(r.RefreshToken))
                                {
                                    if (isWeb) _settings.XunleiWebRefreshToken = r.RefreshToken;
                                    else _settings.XunleiRefreshToken = r.RefreshToken;
                                }
                                Log("迅雷令牌续期成功（已用刷新令牌换新）。");
                            }
                            else Log("迅雷令牌续期失败：" + (refresher.LastError ?? "需要重新登录。"));
                        }
                    }
                    catch (Exception ex) { Log("迅雷令牌续期异常：" + ex.Message); }
                }
                IPanProvider live;
                if (kind == PanKind.Aliyun)
                {
                    // 有 accessToken 就直接用它；否则用 refresh_token。
                    live = !string.IsNullOrEmpty(aliyunAt)
                        ? new AliyunClient(null, null, null, aliyunAt, _settings.AliyunDeviceId, _settings.AliyunDevicePrivateKey)
                        : new AliyunClient(aliyunRt, null, null, null, _settings.AliyunDeviceId, _settings.AliyunDevicePrivateKey);
                }
                else live = AttachXunleiCaptcha(new XunleiClient(xunleiToken, xunleiCaptcha, null, xunleiDeviceId, null));
                provider = live;
                // Returns whether the credential works and the nickname the provider reports; both
                // drive the branches below.
                var (valid, nick) = await provider.ValidateAsync().ConfigureAwait(true);
                LogDetail("[耗时] provider.校验 " + swLogin.ElapsedMilliseconds + "ms");
                swLogin.Restart();
                // 校验没通过 且 是迅雷：令牌可能过期但手上带着刷新令牌——先自动续期再报失败。
                // 连续两次被服务端拒绝后不再自动续期，避免无限刷。
                if (!valid && kind == PanKind.Xunlei)
                {
                    // Auto-renewal is attempted only if at least one refresh token is stored and
                    // the rejection streak is below two.
                    if (!string.IsNullOrEmpty(_settings.XunleiRefreshToken) || !string.IsNullOrEmpty(_settings.XunleiWebRefreshToken))
                    {
                        // Streak example: the first server rejection raises it from 0 to 1 and
                        // renewal is still tried next time; the second raises it to 2 and renewal
                        // stops until a successful validation resets it.
                        if (_settings.XunleiRefreshFailStreak < 2)
                        {
                            Log("迅雷令牌已过期，正在用刷新令牌自动续期…");
                            try
                            {
                                // This refresher is seeded with the stored device id, not
                                // xunleiDeviceId, which may come from the web device id or the
                                // record.
                                using (var refresher = new XunleiLoginService(_settings.XunleiDeviceId))
                                {
                                    // 账号登录刷新优先；回落网页登录刷新。
                                    XunleiLoginResult r = null;
                                    // The account refresh token is tried first; setting r to null
                                    // on failure is what lets the web refresh token be tried next.
                                    if (!string.IsNullOrEmpty(_settings.XunleiRefreshToken))
                                    {
                                        r = await refresher.RefreshAsync(_settings.XunleiRefreshToken).ConfigureAwait(true);
                                        if (r != null && r.Ok) { if (!string.IsNullOrEmpty(refresher.DeviceId)) _settings.XunleiDeviceId = refresher.DeviceId; if (!string.IsNullOrEmpty(r.RefreshToken)) _settings.XunleiRefreshToken = r.RefreshToken; }
                                        else { Log("账号登录刷新令牌续期失败：" + refresher.LastError); r = null; }
                                    }
                                    if (r == null && !string.IsNullOrEmpty(_settings.XunleiWebRefreshToken))
                                    {
                                        r = await refresher.RefreshWebAsync(_settings.XunleiWebRefreshToken, _settings.XunleiWebDeviceId).ConfigureAwait(true);
                                        if (r != null && r.Ok) { if (!string.IsNullOrEmpty(r.RefreshToken)) _settings.XunleiWebRefreshToken = r.RefreshToken; }
                                        else { Log("网页登录刷新令牌续期失败：" + refresher.LastError); r = null; }
                                    }
                                    if (r != null && r.Ok)
                                    {
                                        // The streak is saved only when it actually changes, which
                                        // avoids an extra write on the usual path.
                                        if (_settings.XunleiRefreshFailStreak != 0)
                                        {
                                            _settings.XunleiRefreshFailStreak = 0;
                                            try { SettingsStore.Save(_settings); } catch { }
                                        }
                                        // From here credential holds the new access token, so the
                                        // success path below stores it as XunleiPanToken.
                                        credential = r.AccessToken;
                                        if (XunleiTokenBox != null) XunleiTokenBox.Text = r.AccessToken;
                                        _settings.XunleiPanToken = r.AccessToken;
                                        // 换一把令牌重新建客户端校验，确保这个新令牌真能用。
                                        try { provider.Dispose(); } catch { }
                                        provider = AttachXunleiCaptcha(new XunleiClient(r.AccessToken, xunleiCaptcha, null, xunleiDeviceId, null));
                                        (valid, nick) = await provider.ValidateAsync().ConfigureAwait(true);
                                        Log(valid ? "迅雷令牌续期成功。" : "迅雷令牌续期后仍无效：" + provider.LastError);
                                    }
                                    else
                                    {
                                        string renewErr = refresher.LastError ?? "";
                                        // Only errors containing "HTTP 400" or "invalid_grant"
                                        // count as rejections; other failures such as network
                                        // errors leave the streak unchanged.
                                        bool renewRejected = renewErr.IndexOf("HTTP 400", StringComparison.OrdinalIgnoreCase) >= 0
                                                          || renewErr.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0;
                                        if (renewRejected) { _settings.XunleiRefreshFailStreak++; try { SettingsStore.Save(_settings); } catch { } }
                                        if (_settings.XunleiRefreshFailStreak >= 2)
                                            Log("迅雷刷新令牌已连续 " + _settings.XunleiRefreshFailStreak + " 次被服务端拒绝（" + renewErr + "），已停止自动续期。请到设置页重新登录迅雷（扫码），登录成功后会自动恢复。");
                                        else Log("迅雷令牌续期失败：需要重新登录。");
                                    }
                                    // Settings are saved here whatever the outcome, so device ids
                                    // and rotated refresh tokens written above are kept even if
                                    // validation still fails.
                                    try { SettingsStore.Save(_settings); } catch { }
                                }
                            }
                            catch (Exception ex) { Log("迅雷令牌续期异常：" + ex.Message); }
                        }
                    }
                }
                // Any successful Xunlei validation clears the rejection streak, even one that
                // needed no renewal, so automatic renewal is enabled again after a manual
                // re-login.
                if (valid && kind == PanKind.Xunlei && _settings.XunleiRefreshFailStreak != 0)
                {
                    _settings.XunleiRefreshFailStreak = 0; try { SettingsStore.Save(_settings); } catch { }
                }
                if (!valid)
                {
                    // The state comes from the provider when it implements IPanLoginStateSource,
                    // otherwise it is an Unknown state built from LastError; NeedsRelogin then
                    // chooses between the invalid and the transient branch.
                    PanLoginState st = (provider as IPanLoginStateSource)?.LoginState
                        ?? PanLoginState.Unknown(provider.LastError);
                    // Provider 的 LastError 通常比 Unknown 标签更具体，保留以便排查。
                    string showReason = string.IsNullOrEmpty(provider.LastError) ? st.Reason : provider.LastError;
                    string panLabel = PanUrlParser.DisplayNameOf(kind);
                    // 失败时销毁本次 provider。
                    try { provider.Dispose(); } catch { }

                    // The credential is treated as invalid: the account card is cleared, and a
                    // dialog is shown only when the caller asked for failure notices.
                    if (st.NeedsRelogin)
                    {
                        string dialogText = string.IsNullOrEmpty(showReason)
                            ? panLabel + " 登录态无效，请重新登录"
                            : panLabel + " 登录态无效：" + showReason;
                        UpdateAccountCard(null, 0, 0);
                        LogDetail(dialogText);
                        Log(panLabel + " 登录校验失败" + (string.IsNullOrEmpty(showReason) ? "" : "：" + showReason));
                        if (notifyFailure)
                            MessageBox.Show(this,
                                dialogText + "\n\n请重新点「登录账号」；手动粘贴的话注意要把整条凭证复制完整。",
                                panLabel + " 登录失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        // 暂时性失败不判为失效。
                        RefreshPanCards();
                        string transientText = panLabel + " 暂时无法确认登录态：" + showReason
                            + "（未判为失效，稍后重试即可）";
                        LogDetail(transientText);
                        Log(panLabel + " 登录校验未完成：" + showReason);
                        if (notifyFailure)
                            MessageBox.Show(this, transientText, panLabel + " 校验未完成", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    // Returning here leaves _panAccount untouched, so the previous provider stays
                    // active; RunAliyunAutoRenewAsync relies on this to detect a failed renewal.
                    return;
                }
                // Account state is switched only after validation has succeeded.
                ParkCurrentPan(kind);
                // Client is cleared because the validated provider becomes the main client;
                // OwnListDirAsync uses Client only when OwnIsQuarkLike is true.
                _panAccount.Client = null;
                _panAccount.OwnProvider = provider;      // 专用 provider = 主客户端
                _panAccount.ActiveKind = kind;
                _panAccount.ProviderCache[kind] = provider; // 这次登录的 provider = 该入口的当前连接
                InvalidateAccountCaches();               // 换了账号：「我的网盘」的缓存不再适用
                if (kind == PanKind.Aliyun)
                {
                    // Both Aliyun fields are written, so logging in with an access token clears
                    // the stored refresh token and the reverse.
                    _settings.AliyunRefreshToken = aliyunRt;
                    _settings.AliyunAccessToken = aliyunAt;
                    // 把绑定下来的设备信息（deviceId/私钥）也一起落盘。
                    var acli = provider as AliyunClient;
                    if (acli != null)
                    {
                        // Device values bound during validation are saved only when non-empty, so
                        // a blank value never erases a stored device id or key.
                        if (!string.IsNullOrEmpty(acli.DeviceId)) _settings.AliyunDeviceId = acli.DeviceId;
                        if (!string.IsNullOrEmpty(acli.DevicePrivateKey)) _settings.AliyunDevicePrivateKey = acli.DevicePrivateKey;
                    }
                }
                else _settings.XunleiPanToken = credential;
                _settings.ActivePanKind = (int)kind;
                _settings.LastBrowsePanKind = (int)kind; // 记下"上次看的是哪个入口"
                // The nickname falls back to the provider's display name, so Who is normally
                // non-empty and can serve as the last-resort archive key.
                _settings.Who = string.IsNullOrEmpty(nick) ? PanUrlParser.DisplayNameOf(kind) : nick;
                _panAccount.PanNick[kind] = _settings.Who;
                _settings.AvatarUrl = provider.AvatarUrl ?? "";
                // 账号用唯一 ID 区分，昵称可以重复。
                string acctId = provider.AccountId;
                // If the provider returns no id, AccountStore derives one from the original
                // credential.
                if (string.IsNullOrEmpty(acctId))
                    // 兜底：从保存的凭证反解
                    acctId = AccountStore.AccountIdOf(credentialForArchive ?? "");
                if (!string.IsNullOrEmpty(acctId))
                {
                    if (kind == PanKind.Aliyun && _settings.AliyunUserId != acctId) _settings.AliyunUserId = acctId;
                    else if (kind == PanKind.Xunlei && _settings.XunleiWebSub != acctId) _settings.XunleiWebSub = acctId;
                }
                // 档案行 key：accountName → 昵称-ID → 昵称-设备ID → 昵称。
                string acctKey = provider.AccountName;
                if (string.IsNullOrEmpty(acctKey))
                {
                    // Example: Who "Alice" with acctId "1234567890ab" gives key "Alice-12345678";
                    // ids shorter than eight characters are used whole.
                    if (!string.IsNullOrEmpty(acctId)) acctKey = _settings.Who + "-" + acctId.Substring(0, Math.Min(8, acctId.Length));
                    else
                    {
                        // With neither an account name nor an id, the device id extracted from the
                        // credential is used, trimmed to eight characters in the same way.
                        string devIdRaw = AccountStore.ExtractDeviceIdForDisplay(credentialForArchive ?? "");
                        acctKey = string.IsNullOrEmpty(devIdRaw) ? _settings.Who
                            : _settings.Who + "-" + devIdRaw.Substring(0, Math.Min(8, devIdRaw.Length));
                    }
                }
                if (string.IsNullOrEmpty(acctKey)) acctKey = _settings.Who;
                _settings.CurrentAccountKey = acctKey;          // 当前账号随设置持久化，下次启动还原
                // Settings are saved before SyncCredentialBox and the archive writes, so the new
                // active kind and key are on disk even if a later step throws.
                SettingsStore.Save(_settings);
                SyncCredentialBox(kind);
                LogDetail("[耗时] provider.写配置 " + swLogin.ElapsedMilliseconds + "ms");
                swLogin.Restart();
                // 本次跑通的账号存进档案（含头像、上次使用时间）
                if (!string.IsNullOrEmpty(acctKey))
                {
                    // The archive row stores the credential as originally passed in, then updates
                    // the avatar and marks the row primary for this kind, in that order.
                    AccountStore.Save(acctKey, _settings.Who, credentialForArchive ?? "", (int)kind, acctId);
                    AccountStore.UpdateAvatar((int)kind, acctKey, provider.AvatarUrl ?? "");
                    AccountStore.SetPrimary((int)kind, acctKey);
                }
                PersistProviderToken();
                UpdateAccountCard(_settings.Who, 0, 0, kind);
                LogDetail("[耗时] provider.刷账号卡(含四卡/状态行) " + swLogin.ElapsedMilliseconds + "ms");
                swLogin.Restart();
                Log("登录成功: " + _settings.Who + "（" + ActivePanDisplayName + "）");
                // A login with only an access token gets a warning, because no refresh token was
                // stored.
                if (kind == PanKind.Aliyun && !string.IsNullOrEmpty(aliyunAt))
                    Log("提示：本次只拿到阿里的短期令牌（无 refresh_token），约两小时后失效，届时需重新登录。");
                // 设备会话没建起来 → 把具体原因亮给用户。
                var sessionClient = provider as AliyunClient;
                // A non-empty DeviceSessionNote means login succeeded but the device session did
                // not; the note is searched for a device phrase or "result" to choose which island
                // notice to show.
                if (sessionClient != null && !string.IsNullOrEmpty(sessionClient.DeviceSessionNote))
                {
                    Log("阿里云盘设备会话未建立：" + sessionClient.DeviceSessionNote);
                    LogDetail("已登录（设备会话未建立，网盘列表可能打不开）");
                    bool loginDevice = sessionClient.DeviceSessionNote.IndexOf("登录设备", StringComparison.Ordinal) >= 0
                        || sessionClient.DeviceSessionNote.IndexOf("result", StringComparison.OrdinalIgnoreCase) >= 0;
                    ShowIslandNotice(loginDevice ? "阿里登录设备已到上限，请清理后再登录使用" : "阿里设备会话未建立，网盘列表可能打不开");
                }
                // In share mode the directory is not reloaded, so the share view the user is
                // browsing stays in place.
                if (!ShareMode)
                {
                    ResetNav();
                    await LoadDirAsync("0", false);
                }
                await RefreshCapacityAsync();
                LogDetail("[耗时] provider.容量+目录 " + swLogin.ElapsedMilliseconds + "ms");
            }
            catch (Exception ex)
            {
                // The catch disposes the new provider only if it was not installed as OwnProvider,
                // so an exception after the swap does not dispose the active client.
                if (provider != null && !ReferenceEquals(provider, _panAccount.OwnProvider)) { try { provider.Dispose(); } catch { } }
                Log("登录出错: " + ex.Message);
                if (notifyFailure)
                    MessageBox.Show(this, PanUrlParser.DisplayNameOf(kind) + " 登录失败：" + ErrorText.Describe(ex) + "。",
                        "登录失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// 登录态失效提醒：写登录页状态 + 日志 + 托盘气泡。
        /// </summary>
        private void ShowLoginExpired(string reason)
        {
            // This flag makes OnCapacityTick return early, stopping periodic drive requests until
            // a login clears it.
            _panAccount.LoginExpired = true;
            try { SyncLoginPageState(null, 0, 0); } catch { }
            Log("登录已过期：" + reason + " 请到「登录」页重新扫码。");
            try { _tray?.ShowBalloon("登录已过期", ActivePanDisplayName + " 登录状态已失效，请打开主窗口到「登录」页重新登录。"); } catch { }
        }

        /// <summary>
        /// Being async void, this method catches everything, because an exception escaping it would
        /// be raised on the dispatcher instead of being handled here.
        /// </summary>
        private async void OnCapacityTick()
        {
            // 登录过期时不发任何网盘请求
            if (_panAccount.LoginExpired) return;
            try
            {
                await RefreshCapacityAsync();
            }
            catch { }
        }

        // 当前激活入口的昵称；取不到时回落到 _settings.Who
        private string ActivePanNick()
        {
            // Uses the live nickname when one is cached for the active kind; otherwise falls back
            // to the saved Who, or an empty string.
            string liveNick = PanLiveNick(_panAccount.ActiveKind);
            if (!string.IsNullOrEmpty(liveNick)) return liveNick;
            return _settings.Who ?? "";
        }

        /// <summary>
        /// 刷新网盘容量/空间占用和账号栏。
        /// </summary>
        private async Task RefreshCapacityAsync()
        {
            try
            {
                // The order fixes the order in which the tasks are started; they then run
                // concurrently and WhenAll waits for all of them.
                PanKind[] order = { PanKind.Quark, PanKind.UC, PanKind.Aliyun, PanKind.Xunlei };
                // 只刷已登录或有凭证的平台。
                var tasks = new List<Task>();
                foreach (PanKind k in order)
                    if (PanSignedIn(k) || HasPanCredential(k)) tasks.Add(FillPanCapacityAsync(k));
                await Task.WhenAll(tasks);

                PanKind active = _panAccount.ActiveKind;
                // If the active total is zero or negative, both used and total are passed as zero,
                // so the card never shows usage without a total.
                long aTot = PanTotalOf(active), aUsed = PanUsedOf(active);
                UpdateAccountCard(ActivePanNick(), aTot > 0 ? aUsed : 0, aTot > 0 ? aTot : 0);
                RefreshPanStateList(true);
            }
            catch (Exception ex) { LogDetail("[账号] 容量刷新失败: " + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>全局账号栏：昵称 + 容量 + 平台。</summary>
        private void UpdateAccountCard(string nick, long used = 0, long total = 0, PanKind? kind = null)
        {
            // A thin wrapper: the account card is drawn by SyncLoginPageState, with the kind
            // passed on as given.
            SyncLoginPageState(nick, used, total, kind);
        }

        // ---- 令牌续期自动化 ----
        // 阿里令牌失效时在屏幕外开一个内嵌登录页，借内嵌浏览器里的登录态拿新令牌。
        // 防风暴：一次续期有超时；失败后进入冷却；同一时刻只跑一个。
        private void TryAutoRenewAliyunCredential(string reason)
        {
            // Callers may be on background threads; the call is queued onto the UI dispatcher
            // because the window, flags and settings below are touched only there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => TryAutoRenewAliyunCredential(reason)));
                return;
            }
            if (_settings == null) return;
            // A run already in progress or an open web login window blocks a new attempt, so only
            // one off-screen login runs at a time.
            if (_aliyunAutoRenewing || _panWebLoginOpen) return;
            if (!WebView2Runtime.IsInstalled) return;
            // Nothing is attempted unless some Aliyun credential is stored.
            if (string.IsNullOrWhiteSpace(_settings.AliyunRefreshToken) && string.IsNullOrWhiteSpace(_settings.AliyunAccessToken)) return;
            DateTime now = DateTime.UtcNow;
            // Two cooldowns are checked: the in-memory block set after the last failure, and the
            // failure time saved in settings, which still applies after a restart.
            if (now < _aliyunAutoRenewBlockedUntil) return;
            try
            {
                long failedTicks = _settings.AliyunRenewFailedTicks;
                if (failedTicks > 0)
                {
                    var failedAt = new DateTime(failedTicks, DateTimeKind.Utc);
                    if (now - failedAt < AliyunAutoRenewCooldown) return;
                }
            }
            catch { }
            // The debounce applies to every attempt, successful or not, and is measured from the
            // last start.
            if (now - _aliyunAutoRenewLastTry < AliyunAutoRenewDebounce) return;
            // The flag is set before the fire-and-forget call, so a second call in the meantime
            // returns at the guard above; RunAliyunAutoRenewAsync clears it in its finally block.
            _aliyunAutoRenewing = true;
            _aliyunAutoRenewLastTry = now;
            Log("阿里云盘令牌已失效（" + (string.IsNullOrEmpty(reason) ? "校验未通过" : reason) + "），正在后台自动续期…");
            _ = RunAliyunAutoRenewAsync();
        }

        private async Task RunAliyunAutoRenewAsync()
        {
            bool captured = false;
            string capturedToken = null;
            WebLoginWindow win = null;
            try
            {
                // The callback records the captured token, and the polling loop below watches that
                // flag.
                win = new WebLoginWindow(PanKind.Aliyun,
                    tok => { captured = true; capturedToken = tok; },
                    msg => LogDetail(msg), false, null);
                // 放到屏幕外，不进任务栏
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                // The window is placed 4000 pixels beyond the top-left of the virtual screen so it
                // is off every monitor but still loads its page.
                win.Left = SystemParameters.VirtualScreenLeft - 4000;
                win.Top = SystemParameters.VirtualScreenTop - 4000;
                win.ShowInTaskbar = false;
                win.Show();
                DateTime deadline = DateTime.UtcNow + AliyunAutoRenewTimeout;
                // Polls every 400 ms until a token is captured, the timeout passes, or the window
                // is closed.
                while (!captured && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(400).ConfigureAwait(true);
                    if (win != null && !win.IsVisible) break;
                }
            }
            catch (Exception ex)
            {
                Log("阿里自动续期出错：" + ex.Message);
            }
            finally
            {
                try { if (win != null && win.IsVisible) win.Close(); } catch { }
                // Cleared in finally so that a failed or thrown attempt never blocks later
                // renewals.
                _aliyunAutoRenewing = false;
            }
            if (captured && !string.IsNullOrWhiteSpace(capturedToken))
            {
                Log("阿里自动续期成功，正在应用新令牌…");
                try
                {
                    // 阿里是当前入口才换号；否则只静默保存新令牌
                    if (_panAccount.ActiveKind == PanKind.Aliyun)
                    {
                        // A failed validation is handled inside the login routine and leaves the
                        // previous provider in place; it is not a successful renewal.
                        var before = _panAccount.OwnProvider;
                        await ApplyProviderLoginAsync(PanKind.Aliyun, capturedToken, false).ConfigureAwait(true);
                        // The throw sends a failed validation to the catch below, which only logs
                        // it; the success bookkeeping is skipped, and no cooldown is set on this
                        // path.
                        if (ReferenceEquals(_panAccount.OwnProvider, before)) throw new InvalidOperationException("新令牌校验未通过");
                    }
                    else
                        SaveAliyunCredentialQuietly(capturedToken);
                    // The state updates below run after both switching and quietly saving, marking
                    // Aliyun live and removing its pending renewal.
                    _panAccount.PanLive[PanKind.Aliyun] = true;
                    _panAccount.PanNeedRenew.Remove(PanKind.Aliyun);
                    if (!_panAccount.PanNick.ContainsKey(PanKind.Aliyun)) _panAccount.PanNick[PanKind.Aliyun] = "";
                    try
                    {
                        // A success clears the saved failure time, so the persisted cooldown no
                        // longer blocks future renewals.
                        _settings.AliyunRenewFailedTicks = 0;
                        SettingsStore.Save(_settings);
                    }
                    catch { }
                    RefreshPanCards();
                    RefreshPanStateList(true);
                }
                catch (Exception ex)
                {
                    Log("阿里自动续期应用失败：" + ex.Message);
                }
            }
            else
            {
                // Failure sets both the in-memory block and the saved timestamp, so the cooldown
                // is enforced in this session and after a restart.
                _aliyunAutoRenewBlockedUntil = DateTime.UtcNow + AliyunAutoRenewCooldown;
                try
                {
                    _settings.AliyunRenewFailedTicks = DateTime.UtcNow.Ticks;
                    SettingsStore.Save(_settings);
                }
                catch { }
                Log("阿里自动续期未成功（内嵌浏览器里的登录态可能也已过期），" + (int)AliyunAutoRenewCooldown.TotalMinutes + " 分钟内不再自动尝试；需要时点阿里卡的「登录账号」重新登录。");
                RefreshPanCards();
                RefreshPanStateList(true);
            }
        }

        private void SaveAliyunCredentialQuietly(string credential)
        {
            string cText = credential ?? "";
            string at = "";
            string rt = "";
            // Same prefix rules as the login routine, but only non-empty values overwrite
            // settings, so saving an "at:" token keeps the stored refresh token.
            if (cText.StartsWith("at:", StringComparison.Ordinal)) at = cText.Substring(3);
            else if (cText.StartsWith("rt:", StringComparison.Ordinal)) rt = cText.Substring(3);
            else rt = cText;
            if (!string.IsNullOrEmpty(at)) _settings.AliyunAccessToken = at;
            if (!string.IsNullOrEmpty(rt)) _settings.AliyunRefreshToken = rt;
            SettingsStore.Save(_settings);
            SyncCredentialBox(PanKind.Aliyun);
            Log("阿里云盘新令牌已保存（当前账号保持不变）。");
        }

        private async Task<IReadOnlyList<QuarkFileEntry>> OwnListDirAsync(string fid)
        {
            // Quark-like accounts list through Client; every other kind goes through OwnProvider,
            // and a missing provider raises an error that asks the user to log in again.
            if (OwnIsQuarkLike)
                return await _panAccount.Client.ListDirAsync(fid, 40).ConfigureAwait(true);
            if (_panAccount.OwnProvider == null)
                throw new InvalidOperationException(ActivePanDisplayName + " 客户端未就绪，请重新登录。");
            return await _panAccount.OwnProvider.ListOwnDirAsync(fid).ConfigureAwait(true);
        }

        private async void OnModeChanged(object sender, RoutedEventArgs e)
        {
            if (SharePanel == null) return;
            bool share = ShareMode;
            // The token is advanced before any panel or list changes, on every mode switch.
            _dirLoadToken++;
            SharePanel.Visibility = share ? Visibility.Visible : Visibility.Collapsed;
            if (DrivePanTabsHost != null)
                DrivePanTabsHost.Visibility = share ? Visibility.Collapsed : Visibility.Visible;
            if (!share) RefreshDrivePanTabs();
            // 记下离开的模式的位置，切回时还原
            CaptureNav(share ? _driveNav : _shareNav);
            NavSnapshot target = share ? _shareNav : _driveNav;
            // A snapshot with files is restored as is; an empty one means a fresh start, which in
            // drive mode needs a login and a root listing.
            if (target.Files.Count > 0)
            {
                ApplyNav(target);
                LogDetail("已切回上次的目录" + (target.PathList.Count > 0 ? "：" + string.Join(" / ", target.PathList) : "（根目录）"));
                return;
            }
            ResetNav();
            if (!share)
            {
                if (!IsLoggedInAny)
                {
                    RequireLogin("浏览我的网盘");
                    return;
                }
                await LoadDirAsync("0", false);
            }
        }

        private void CaptureNav(NavSnapshot into)
        {
            if (into == null) return;
            // Every collection is copied, so later changes to the live lists do not alter the
            // snapshot.
            into.Files = _files.ToList();
            into.CurFid = _curFid;
            into.FidStack = _fidStack.ToList();
            into.PathList = _pathList.ToList();
            into.PwdId = _share.PwdId;
            into.Stoken = _share.Stoken;
            into.StartFid = _share.StartFid;
        }

        private void ApplyNav(NavSnapshot s)
        {
            if (s == null) return;
            // The old ItemsSource is kept so the same binding is restored after the refill; if
            // there was none, _files is bound.
            var prevSource = FileList != null ? FileList.ItemsSource : null;
            // 先解绑再批量填充，避免逐条刷新界面
            try { if (FileList != null) FileList.ItemsSource = null; } catch { }
            _files.Clear();
            foreach (ShareFileItem item in s.Files) _files.Add(item);
            try { if (FileList != null) FileList.ItemsSource = prevSource ?? _files; } catch { }
            _curFid = s.CurFid ?? "0";
            _fidStack.Clear();
            // Pushes from the end of the list back to its start, so the first captured element
            // ends on top again; for a Stack, whose enumeration starts at the top, this rebuilds
            // the captured order.
            for (int i = s.FidStack.Count - 1; i >= 0; i--) _fidStack.Push(s.FidStack[i]);
            _pathList.Clear();
            _pathList.AddRange(s.PathList);
            _share.PwdId = s.PwdId;
            _share.Stoken = s.Stoken;
            _share.StartFid = string.IsNullOrEmpty(s.StartFid) ? "0" : s.StartFid;
            // The restored list counts as one fully shown page: everything is revealed, HasMore is
            // false and paging would continue at page 2.
            _curDir = new DirCacheEntry
            {
                Items = new List<ShareFileItem>(s.Files),
                RevealCount = s.Files.Count,
                HasMore = false,
                NextPage = 2
            };
            ResetDirSizeScan();
            UpdateDirMoreHint();
            UpdatePathText();
            UpdateEmptyStates();
        }

        private void ResetNav()
        {
            // Share fields are left as they were; only the file list, the fid stack, the path and
            // the current fid are reset to the root "0".
            _files.Clear();
            _fidStack.Clear();
            _pathList.Clear();
            _curFid = "0";
            UpdatePathText();
        }

        internal static string KoulingText(string kouling)
        {
            return "这是一条夸克口令，不是分享链接，本工具无法直接解析。\n\n请到夸克 App 里打开它，进入分享页后点「分享」→「复制链接」，再把链接粘回这里。\n（对方同时给了链接和提取码的话，整段粘贴进来也能自动识别。）";
        }

        // 解析按钮：解析进行中再点只提示，不重复触发。
        private async void OnParseClick(object sender, RoutedEventArgs e)
        {
            // A second click during a parse only logs a notice; the finally block clears the flag
            // even when parsing throws, so the button never stays locked.
            if (_parseInFlight)
            {
                Log("正在解析，请稍候…");
                return;
            }
            _parseInFlight = true;
            try
            {
                await ParseShareCoreAsync(false).ConfigureAwait(true);
            }
            finally
            {
                _parseInFlight = false;
            }
        }
    }
}
