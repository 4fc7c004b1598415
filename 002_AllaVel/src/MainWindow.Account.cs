/*
 * Manages which pan account is active in the main window. A cookie login builds a QuarkClient and
 * checks it. Only after that check succeeds is the current account parked into a per-kind cache,
 * the new client made active, and its event handlers attached. The settings and the account
 * profile are then saved. Switching back to a parked client or provider skips the network login.
 * The other methods handle the account menu, the login-in-progress UI and exporting the saved
 * cookies to a text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;

namespace AllaVel
{
    /// <summary>
    /// 当前账号：登录（夸克 / UC 的 Cookie 路径）、切换时把旧账号停进缓存、登录中的界面状态、导出 Cookie。
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// These backing fields are filled once by the cached handler properties below and then
        /// reused, so unsubscribing uses the exact delegate that was subscribed.
        /// </summary>
        private Action<string>? _loginExpiredHandler;
        private Action<string>? _cookieChangedHandler;

        /// <summary>有一个网盘账号在用（夸克类客户端或自有 provider）。登录过期不算退出，仍按在用显示「已过期」。</summary>
        private bool IsLoggedInAny => _panAccount.Client != null || _panAccount.OwnProvider != null;

        private string ActivePanDisplayName => PanUrlParser.DisplayNameOf(_panAccount.ActiveKind);

        /// <summary>当前网盘走夸克 / UC 的客户端（而不是 provider）。</summary>
        private bool OwnIsQuarkLike => _panAccount.Client != null;

        /// <summary>夸克 / UC 客户端的登录过期与 Cookie 续期回调：同一个委托实例，才能先摘后挂。</summary>
        private Action<string> _cachedLoginExpiredHandler =>
            _loginExpiredHandler ??= reason => RunOnUi(() => ShowLoginExpired(string.IsNullOrEmpty(reason) ? ActivePanDisplayName + " 登录已失效" : reason));

        private Action<string> _cachedCookieChangedHandler =>
            _cookieChangedHandler ??= cookie => RunOnUi(() => SaveRenewedCookie(cookie));

        /// <summary>
        /// A renewed cookie that matches the stored one returns early, so repeated renewals do not
        /// rewrite the settings file. Save errors are logged, not thrown.
        /// </summary>
        private void SaveRenewedCookie(string cookie)
        {
            if (string.IsNullOrEmpty(cookie) || _panAccount.Client == null) return;
            try
            {
                if (_panAccount.Client.Kind == PanKind.Uc)
                {
                    if (cookie == _settings.UcCookie) return;
                    _settings.UcCookie = cookie;
                }
                else
                {
                    if (cookie == _settings.Cookie) return;
                    _settings.Cookie = cookie;
                }
                SettingsStore.Save(_settings);
                SyncCredentialBox(_panAccount.Client.Kind);
                LogDetail(PanUrlParser.DisplayNameOf(_panAccount.Client.Kind) + " Cookie 已续期，已保存。");
            }
            catch (Exception ex) { LogDetail("保存续期的 Cookie 失败：" + ex.Message); }
        }

        /// <summary>
        /// 登录页的凭证框跟着设置走（设置页载入时也由它填框）：ApplySettings 把框里的文字存回设置，
        /// 框里留着换号或续期前的凭证，下一次改任何设置就会把新凭证盖回旧的。
        /// </summary>
        private void SyncCredentialBox(PanKind kind)
        {
            // The text box is updated after the settings are changed, so a later ApplySettings
            // writes back the new credential instead of the stale one in the box.
            if (kind == PanKind.Uc && UcCookieBox != null) UcCookieBox.Text = _settings.UcCookie ?? "";
            // A refresh token takes precedence. Otherwise the access token is shown with
            // an "at:" prefix, and the box is empty when neither is set.
            else if (kind == PanKind.Aliyun && AliyunTokenBox != null)
                AliyunTokenBox.Text = !string.IsNullOrEmpty(_settings.AliyunRefreshToken) ? _settings.AliyunRefreshToken
                    : !string.IsNullOrEmpty(_settings.AliyunAccessToken) ? "at:" + _settings.AliyunAccessToken : "";
            else if (kind == PanKind.Xunlei && XunleiTokenBox != null) XunleiTokenBox.Text = _settings.XunleiPanToken ?? "";
        }

        private void HookQuarkClient(QuarkClient client)
        {
            // Removing before adding keeps exactly one subscription per event, even when the same
            // client is hooked again after being taken out of the cache.
            client.LoginExpired -= _cachedLoginExpiredHandler;
            client.LoginExpired += _cachedLoginExpiredHandler;
            client.CookieChanged -= _cachedCookieChangedHandler;
            client.CookieChanged += _cachedCookieChangedHandler;
        }

        /// <summary>
        /// 夸克 / UC 按 Cookie 登录：校验、取昵称头像，成功才换成当前账号并写设置和账号档。
        /// 失败时原来的账号不动。
        /// </summary>
        private async Task ApplyLoginAsync(string cookie, PanKind kind)
        {
            // An empty cookie after trimming returns before any client is created, and the current
            // account is left untouched.
            cookie = (cookie ?? "").Trim();
            string label = PanUrlParser.DisplayNameOf(kind);
            if (cookie.Length == 0) { Log(label + " 没有可用的 Cookie，请先登录。"); return; }
            InvalidatePanLive(kind);
            QuarkClient client = null;
            try
            {
                client = new QuarkClient(cookie, kind);
                var (ok, nick, avatar) = await ResolveAccountInfoAsync(client, cookie);
                // A failed check disposes only the new client. The active account and the settings
                // are not changed.
                if (!ok)
                {
                    try { client.Dispose(); } catch { }
                    Log(label + " 登录校验失败，Cookie 无效或已过期，请重新登录。");
                    RefreshPanCards();
                    return;
                }
                // Passing kind means that an existing client of this same kind is disposed, not
                // cached, because the new login replaces it.
                ParkCurrentPan(kind);
                _panAccount.Client = client;
                _panAccount.OwnProvider = null;
                _panAccount.ActiveKind = kind;
                _panAccount.LoginExpired = false;
                // Any parked client of this kind is removed from the cache, so the cache never
                // also holds an entry for the kind that is now active.
                _panAccount.QuarkCache.Remove(kind);
                HookQuarkClient(client);
                client.StartKeepAlive(5);
                InvalidateAccountCaches();

                if (kind == PanKind.Uc) _settings.UcCookie = cookie; else _settings.Cookie = cookie;
                _settings.ActivePanKind = (int)kind;
                _settings.LastBrowsePanKind = (int)kind;
                _settings.Who = string.IsNullOrEmpty(nick) ? FallbackNick : nick;
                _settings.AvatarUrl = avatar ?? "";
                _panAccount.PanNick[kind] = _settings.Who;
                _panAccount.PanLive[kind] = true;
                // 账号档 key 与阿里/迅雷一致：昵称-ID 前 8 位，没有 ID 时用昵称。
                string acctId = AccountStore.AccountIdOf(cookie);
                string acctKey = string.IsNullOrEmpty(acctId) ? _settings.Who
                    : _settings.Who + "-" + acctId.Substring(0, Math.Min(8, acctId.Length));
                _settings.CurrentAccountKey = acctKey;
                SettingsStore.Save(_settings);
                SyncCredentialBox(kind);
                AccountStore.Save(acctKey, _settings.Who, cookie, (int)kind, acctId);
                AccountStore.UpdateAvatar((int)kind, acctKey, avatar ?? "");
                AccountStore.SetPrimary((int)kind, acctKey);

                UpdateAccountCard(_settings.Who, 0, 0, kind);
                Log("登录成功: " + _settings.Who + "（" + label + "）");
                // In share mode the window is not showing the user's own drive, so the root
                // directory is not reloaded. Capacity is still refreshed.
                if (!ShareMode)
                {
                    ResetNav();
                    await LoadDirAsync("0", false);
                }
                await RefreshCapacityAsync();
            }
            catch (Exception ex)
            {
                // If the exception happens after the client became active, it is kept. Only a
                // client that never replaced the current one is disposed.
                if (client != null && !ReferenceEquals(client, _panAccount.Client)) { try { client.Dispose(); } catch { } }
                Log(label + " 登录出错: " + ex.Message);
            }
        }

        /// <summary>
        /// 换账号前把当前账号停进缓存，切回来时不用重新登录。incoming 与当前同一家时旧实例被新登录顶替，直接释放。
        /// </summary>
        private void ParkCurrentPan(PanKind? incoming)
        {
            var kind = _panAccount.ActiveKind;
            var client = _panAccount.Client;
            var provider = _panAccount.OwnProvider;
            // A null incoming never equals the active kind, so a plain switch parks the current
            // account. An expired login is always disposed rather than cached.
            bool drop = incoming == kind || _panAccount.LoginExpired;
            if (client != null)
            {
                // Handlers are removed before parking, so events from a parked client no longer
                // reach this window.
                client.LoginExpired -= _cachedLoginExpiredHandler;
                client.CookieChanged -= _cachedCookieChangedHandler;
                ParkInto(_panAccount.QuarkCache, kind, client, drop);
            }
            if (provider != null) ParkInto(_panAccount.ProviderCache, kind, provider, drop);
        }

        /// <summary>把实例停进它那家的缓存（被顶掉的旧实例释放）；drop 时不停，直接释放（缓存里正是它就一并移除）。</summary>
        private static void ParkInto<T>(Dictionary<PanKind, T> cache, PanKind kind, T current, bool drop) where T : class, IDisposable
        {
            if (drop)
            {
                // The cache entry is removed only if it is this same instance, so a different
                // parked instance of that kind stays in place.
                if (cache.TryGetValue(kind, out var cached) && ReferenceEquals(cached, current)) cache.Remove(kind);
                try { current.Dispose(); } catch { }
            }
            else
            {
                // A different instance already parked for this kind is disposed before being
                // overwritten, so no undisposed instance is left behind.
                if (cache.TryGetValue(kind, out var old) && old != null && !ReferenceEquals(old, current)) { try { old.Dispose(); } catch { } }
                cache[kind] = current;
            }
        }

        /// <summary>缓存里有这家已校验过的客户端就直接换上，不发登录请求。</summary>
        private async Task<bool> ActivateCachedPanAsync(PanKind kind)
        {
            QuarkClient client = null;
            IPanProvider provider = null;
            // Kinds on the Quark link channel are cached as QuarkClient. All others are cached as
            // providers and must still report IsLoggedIn to be reused.
            if (LinkRoutePolicy.ChannelOf(kind) == LinkChannel.Quark)
            {
                if (!_panAccount.QuarkCache.TryGetValue(kind, out client) || client == null) return false;
            }
            else if (!_panAccount.ProviderCache.TryGetValue(kind, out provider) || provider == null || !provider.IsLoggedIn) return false;

            // Null makes the current account be parked, unless its login has expired.
            ParkCurrentPan(null);
            if (client != null)
            {
                // The client comes out of the cache because it becomes the active one. The
                // QuarkCache entry for a kind is cleared whenever that kind goes live.
                _panAccount.QuarkCache.Remove(kind);
                _panAccount.Client = client;
                _panAccount.OwnProvider = null;
                HookQuarkClient(client);
                client.StartKeepAlive(5);
            }
            else
            {
                _panAccount.OwnProvider = provider;
                _panAccount.Client = null;
            }
            _panAccount.ActiveKind = kind;
            _panAccount.LoginExpired = false;
            InvalidateAccountCaches();
            UpdateAccountCard(PanAccountName(kind), 0, 0, kind);
            LogDetail("已切换到 " + PanUrlParser.DisplayNameOf(kind) + "（使用已登录的缓存）");
            if (!ShareMode)
            {
                ResetNav();
                await LoadDirAsync("0", false);
            }
            return true;
        }

        /// <summary>记下「上次看的是哪个网盘」，下次启动先登录它。</summary>
        private void RememberBrowsePan(PanKind kind)
        {
            // If nothing changed, the settings are not saved again. A failed save is ignored
            // because this only affects which pan opens next time.
            if (_settings == null || _settings.LastBrowsePanKind == (int)kind) return;
            _settings.LastBrowsePanKind = (int)kind;
            try { SettingsStore.Save(_settings); } catch { }
        }

        /// <summary>需要登录的操作：提示并切到「登录」页。</summary>
        private void RequireLogin(string action)
        {
            Log("「" + action + "」需要先登录网盘。");
            NoticeNeedLogin("「" + action + "」需要先登录网盘，已切到登录页");
        }

        /// <summary>启动时的自动登录还在跑：登录页显示「正在校验…」。</summary>
        private void UpdateLoginPendingUi()
        {
            var task = _panAccount.StartupLoginTask;
            // A null task counts as finished. The busy state also stays on while PanLiveValidating
            // is true.
            bool pending = task != null && !task.IsCompleted;
            SetPanStateBusy(pending || _panAccount.PanLiveValidating);
            if (!pending)
            {
                // The pan cards and tabs are only redrawn once nothing is pending, so they never
                // show a half-finished login state.
                RefreshPanCards();
                RefreshDrivePanTabs();
            }
        }

        /// <summary>账号状态列表里的「切换」：列出这家网盘存过的账号，点一个就换成它；末项是登录新账号。</summary>
        internal void OnOpenAccounts(object sender, RoutedEventArgs e)
        {
            // The sender's Tag must parse to a PanKind, case-insensitively. If it does not, no
            // menu opens.
            if (sender is not FrameworkElement fe || !Enum.TryParse<PanKind>(fe.Tag as string, true, out var kind)) return;
            var items = new List<Tuple<string, Action>>();
            List<AccountProfile> accounts;
            // A failed load gives an empty list, so the menu still offers logging in a new
            // account.
            try { accounts = AccountStore.LoadAll(kind); }
            catch { accounts = new List<AccountProfile>(); }
            bool activeKind = IsLoggedInAny && _panAccount.ActiveKind == kind;
            foreach (var acc in accounts)
            {
                if (acc == null || string.IsNullOrWhiteSpace(acc.Cookie)) continue;
                string name = string.IsNullOrEmpty(acc.DisplayName) ? acc.Key : acc.DisplayName;
                // The check mark needs both an active login on this kind and the primary profile.
                // The switch runs fire-and-forget, and SwitchToAccountAsync logs its own errors.
                items.Add(Tuple.Create<string, Action>((activeKind && acc.IsPrimary ? "✓ " : "") + name, () => { _ = SwitchToAccountAsync(kind, acc); }));
            }
            items.Add(Tuple.Create<string, Action>("登录新账号", () => OpenWebLoginForNewAccount(kind)));
            ShowChoiceMenu(sender, items.ToArray());
        }

        private async Task SwitchToAccountAsync(PanKind kind, AccountProfile acc)
        {
            // The gate lets only one switch run at a time. If waiting for it fails, the method
            // returns without releasing, because it never entered.
            try { await _panSwitchGate.WaitAsync(); }
            catch (Exception ex) { LogDetail("切换账号排队失败：" + ex.Message); return; }
            try
            {
                LogDetail("切换到 " + PanUrlParser.DisplayNameOf(kind) + " 账号：" + (string.IsNullOrEmpty(acc.DisplayName) ? acc.Key : acc.DisplayName));
                // PanKind.Aliyun and PanKind.Xunlei log in through their provider with the stored
                // credential. Every other kind uses the cookie login above.
                if (kind == PanKind.Aliyun || kind == PanKind.Xunlei)
                    await ApplyProviderLoginAsync(kind, acc.Cookie, true);
                else
                    await ApplyLoginAsync(acc.Cookie, kind);
            }
            catch (Exception ex) { Log("切换账号失败：" + ex.Message); }
            finally
            {
                // Released in finally, so a failed switch does not block later ones. The tabs are
                // redrawn either way.
                _panSwitchGate.Release();
                RefreshDrivePanTabs();
            }
        }

        /// <summary>登录页的粘贴框：tag 为 "Uc" / "Aliyun" / "Xunlei" 时展开对应的一个，null 时全部收起。</summary>
        private void SetPanPaste(string? tag)
        {
            _panPasteKind = tag;
            // Each panel is null-checked, so this also works before those elements exist. Any tag
            // other than the three names hides every panel.
            if (UcPastePanel != null) UcPastePanel.Visibility = tag == "Uc" ? Visibility.Visible : Visibility.Collapsed;
            if (AliyunPastePanel != null) AliyunPastePanel.Visibility = tag == "Aliyun" ? Visibility.Visible : Visibility.Collapsed;
            if (XunleiPastePanel != null) XunleiPastePanel.Visibility = tag == "Xunlei" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>导出 Cookie：按网盘分组勾选账号档，写成一个文本文件。</summary>
        private void ShowExportCookieDialog()
        {
            var groups = new List<ExportPanGroup>();
            // Groups appear in this fixed order. A kind with no saved cookie gets no group at all.
            foreach (var kind in new[] { PanKind.Quark, PanKind.Uc, PanKind.Aliyun, PanKind.Xunlei })
            {
                var g = new ExportPanGroup { Kind = kind, DisplayName = PanUrlParser.DisplayNameOf(kind) };
                foreach (var p in AccountStore.LoadAll(kind))
                {
                    if (p == null || string.IsNullOrEmpty(p.Cookie)) continue;
                    g.Accounts.Add(p);
                    // Every account starts checked. Flags are keyed by Key, and a null key maps to
                    // an empty string, so accounts with the same key share one flag.
                    g.AccountChecked[p.Key ?? ""] = true;
                }
                if (g.Accounts.Count > 0) groups.Add(g);
            }
            if (groups.Count == 0)
            {
                AppDialog.Show(this, "还没有保存过任何网盘账号，没有可导出的 Cookie。", "导出 Cookie", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new Window { Owner = this, Title = "导出 Cookie", ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            DialogChrome.StyleWindow(dlg, 440, 420);
            Grid root = DialogChrome.DialogRoot();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var hint = DialogChrome.Hint("勾选要导出的账号。导出的文件里是明文登录凭证，请妥善保管，不要发给别人。");
            Grid.SetRow(hint, 0);
            root.Children.Add(hint);

            var list = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            foreach (var group in groups)
            {
                group.HeadBox = new CheckBox { Content = group.DisplayName, IsChecked = true, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) };
                group.Body = new StackPanel { Margin = new Thickness(22, 0, 0, 0) };
                foreach (var acc in group.Accounts)
                {
                    var box = new CheckBox { Content = string.IsNullOrEmpty(acc.DisplayName) ? acc.Key : acc.DisplayName, IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
                    box.Checked += (s, args) => group.AccountChecked[acc.Key ?? ""] = true;
                    box.Unchecked += (s, args) => group.AccountChecked[acc.Key ?? ""] = false;
                    group.Body.Children.Add(box);
                }
                // Unchecking a group only disables its rows and leaves the per-account flags
                // alone, so checking the group again restores the earlier choices.
                group.HeadBox.Checked += (s, args) => { group.Checked = true; group.Body.IsEnabled = true; };
                group.HeadBox.Unchecked += (s, args) => { group.Checked = false; group.Body.IsEnabled = false; };
                list.Children.Add(group.HeadBox);
                list.Children.Add(group.Body);
            }
            var scroll = new ScrollViewer { Content = list, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetRow(scroll, 1);
            root.Children.Add(scroll);

            Button exportBtn = DialogChrome.PrimaryButton("导出");
            Button cancelBtn = DialogChrome.SecondaryButton("取消", (s, args) => dlg.Close());
            exportBtn.Click += (s, args) =>
            {
                var sb = new StringBuilder();
                int count = 0;
                foreach (var g in groups)
                {
                    if (!g.Checked) continue;
                    foreach (var a in g.Accounts)
                    {
                        // Only accounts with a stored true flag are written, and only from checked
                        // groups.
                        if (!g.AccountChecked.TryGetValue(a.Key ?? "", out var on) || !on) continue;
                        // Each account is written as a header line "# <pan> · <name>", then the
                        // cookie on its own line, then a blank line.
                        sb.Append("# ").Append(g.DisplayName).Append(" · ").Append(string.IsNullOrEmpty(a.DisplayName) ? a.Key : a.DisplayName).AppendLine();
                        sb.AppendLine(a.Cookie);
                        sb.AppendLine();
                        count++;
                    }
                }
                // If nothing was selected, the save dialog is not opened and the export dialog
                // stays open.
                if (count == 0) { AppDialog.Show(dlg, "没有勾选任何账号。", "导出 Cookie", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                var save = new Microsoft.Win32.SaveFileDialog { Title = "导出 Cookie", FileName = "AllaVel-cookies.txt", Filter = "文本文件 (*.txt)|*.txt" };
                if (save.ShowDialog(dlg) != true) return;
                try
                {
                    // Written as UTF-8 without a byte-order mark. On a write error the dialog
                    // stays open, so the user can choose another path.
                    File.WriteAllText(save.FileName, sb.ToString(), new UTF8Encoding(false));
                    Log("已导出 " + count + " 个账号的 Cookie：" + save.FileName);
                    dlg.Close();
                }
                catch (Exception ex)
                {
                    AppDialog.Show(dlg, "写入文件失败：" + ErrorText.Describe(ex) + "。", "导出 Cookie", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            var footer = DialogChrome.ButtonRow(new UIElement[] { cancelBtn, exportBtn });
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);
            dlg.Content = root;
            DialogChrome.FitToContent(dlg, root, 440);
            dlg.ShowDialog();
        }
    }
}
