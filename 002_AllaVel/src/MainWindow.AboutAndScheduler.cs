/*
 * Gathers several main-window behaviours: key and mouse handling for the task list and panels,
 * removal of finished tasks and of a download's files on disk, player detection, the About page
 * with its update check, share-command parsing, and building the download scheduler from settings.
 * Handlers that run long work share one busy protocol: BusyClock takes a start time, BeginBusy
 * refuses to start a second run, and EndBusyAsync in a finally restores the button. The
 * scheduler's task concurrency comes from settings clamped to 1..3, drops to 1 for HDD targets,
 * and is not rebuilt while a batch is running. A static, locked dictionary records recently
 * deleted destinations so other code can ask about them by path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using AllaVel.Core;
using AllaVel.Core.Api;
using AllaVel.DownloadEngine;
using AllaVel.DownloadEngine.Storage;
using AllaVel.DownloadEngine.Transport;
using AllaVel.Providers.Quark;
using AllaVel.Services;
using Microsoft.Web.WebView2.Core;

namespace AllaVel
{
    public partial class MainWindow : Window, IStoredCleanupHost
    {
        /// <summary>
        /// Passed to MoveFileEx in DeleteRound; with a null new name this Win32 flag asks Windows
        /// to delete the file at the next restart instead of now.
        /// </summary>
        private const int MoveFileDelayUntilReboot = 4;

        /// <summary>
        /// Only Escape is handled, and each press closes at most one thing: an active inline name
        /// edit blocks everything else, then the favourites panel, then the history panel.
        /// </summary>
        private void OnMainKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            // Marking the key handled without closing anything keeps an open panel from closing
            // while a name is being edited.
            if (InlineNameEditor.AnyEditing)
            {
                e.Handled = true;
                return;
            }

            if (FavoriteOpen)
            {
                HideFavoritePanel();
                e.Handled = true;
                return;
            }

            // If nothing is open the event is left unhandled, so other Escape handling can still
            // see it.
            if (HistoryOpen)
            {
                HideHistoryPanel();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs in the preview phase, before the ListBox's own click handling, so setting Handled
        /// replaces its default selection for modified clicks.
        /// </summary>
        private void OnListPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ModifierKeys m = Keyboard.Modifiers;
            ListBoxItem item = FindListBoxItem(e.OriginalSource as DependencyObject);
            // Clicks that land outside any item, such as the empty area below the rows, keep the
            // default behaviour.
            if (item == null)
            {
                return;
            }

            // Shift here toggles only the clicked row, not the usual range selection.
            if ((m & ModifierKeys.Shift) != 0)
            {
                e.Handled = true;
                item.IsSelected = !item.IsSelected;
                // A focus failure is ignored because the selection change has already been made.
                try { item.Focus(); } catch { }
                return;
            }

            // Control selects only the clicked row and clears every other selected row. A click
            // with neither modifier falls through to the ListBox.
            if ((m & ModifierKeys.Control) != 0)
            {
                e.Handled = true;
                ListBox lb = sender as ListBox;
                if (lb != null) lb.SelectedItems.Clear();
                item.IsSelected = true;
                try { item.Focus(); } catch { }
                return;
            }
        }

        /// <summary>
        /// Walks up the visual tree from the element that was hit until it reaches the enclosing
        /// ListBoxItem, returning null at the root.
        /// </summary>
        private static ListBoxItem FindListBoxItem(DependencyObject d)
        {
            while (d != null)
            {
                ListBoxItem item = d as ListBoxItem;
                if (item != null)
                {
                    return item;
                }
                d = VisualTreeHelper.GetParent(d);
            }
            return null;
        }

        /// <summary>
        /// Builds a horizontal pair of a 12x12 stroked icon and a label. If iconKey is missing, the
        /// Path gets no geometry and draws nothing. If TextSecondaryBrush is missing, the stroke
        /// stays unset.
        /// </summary>
        private UIElement BuildToolIconText(string iconKey, string text, double strokeThickness)
        {
            Geometry g = TryFindResource(iconKey) as Geometry;
            System.Windows.Shapes.Path icon = new System.Windows.Shapes.Path
            {
                Data = g,
                Stretch = Stretch.Uniform,
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center,
                StrokeThickness = strokeThickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };

            Brush stroke = TryFindResource("TextSecondaryBrush") as Brush;
            if (stroke != null)
            {
                icon.Stroke = stroke;
            }

            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(icon);
            sp.Children.Add(new TextBlock
            {
                Text = text,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            return sp;
        }

        /// <summary>
        /// Walking from the end keeps the removal of row i from shifting the indices of rows still
        /// to be checked. Rows in Completed, Error, Cancelled, QuarkFailed or UcFailed are removed;
        /// rows that are still queued or running stay.
        /// </summary>
        private void OnClearDone(object sender, RoutedEventArgs e)
        {
            for (int i = _tasks.Count - 1; i >= 0; i--)
            {
                JobState s = _tasks[i].State;
                if (s == JobState.Completed || s == JobState.Error || s == JobState.Cancelled
                    || s == JobState.QuarkFailed || s == JobState.UcFailed)
                {
                    RemoveTaskRowAt(i);
                }
            }
            // Runs once after all removals, not once per row.
            SyncPending();
            UpdatePauseAllButton(true);
        }

        /// <summary>
        /// The list's current selection wins over the row the menu was opened on; the Tag is only
        /// used when nothing is selected. Never returns null: with neither, the list is empty.
        /// </summary>
        private List<TaskItem> TasksFromMenu(object sender)
        {
            List<TaskItem> picked = TaskList.SelectedItems.OfType<TaskItem>().ToList();
            if (picked.Count > 0)
            {
                return picked;
            }
            TaskItem row = (sender as MenuItem)?.Tag as TaskItem;
            return row == null ? new List<TaskItem>() : new List<TaskItem> { row };
        }

        /// <summary>
        /// Single-task variant: takes SelectedItem, which is the first selected row, and falls back
        /// to the menu Tag. May return null.
        /// </summary>
        private TaskItem TaskFromMenu(object sender)
        {
            TaskItem t = TaskList.SelectedItem as TaskItem;
            if (t == null)
            {
                t = (sender as MenuItem)?.Tag as TaskItem;
            }
            return t;
        }

        /// <summary>
        /// Removes everything on disk for one destination: the parts directory, the resume file,
        /// every partial path under all parts roots, and then the file itself. Each removal has its
        /// own try, so one failure does not stop the rest. deleted counts items actually removed,
        /// delayed counts files left for deletion at restart, and failed (owned by the caller, must
        /// not be null) receives one message per failure.
        /// </summary>
        private void DeleteRound(string dest,
            out int deleted, out int delayed, List<string> failed)
        {
            deleted = 0;
            delayed = 0;

            try
            {
                string parts = dest + PartsPaths.PartsSuffix;
                if (Directory.Exists(parts))
                {
                    Directory.Delete(parts, true);
                    deleted++;
                }
            }
            catch (Exception ex)
            {
                failed.Add(dest + " 临时分片目录 — " + ex.Message);
            }

            try
            {
                string res = dest + PartsPaths.ResumeSuffix;
                if (File.Exists(res))
                {
                    File.Delete(res);
                    deleted++;
                }
            }
            catch (Exception ex)
            {
                failed.Add(dest + ".geziresume — " + ex.Message);
            }

            // AllPartsRoots is passed so that partial data kept under other storage roots is found
            // as well as data next to dest. Each entry may be a directory or a file.
            foreach (string partial in DownloadEngine.PartsPaths.EnumeratePartialPaths(dest, AllPartsRoots()))
            {
                try
                {
                    if (Directory.Exists(partial))
                    {
                        Directory.Delete(partial, true);
                        deleted++;
                    }
                    else if (File.Exists(partial))
                    {
                        File.Delete(partial);
                        deleted++;
                    }
                }
                catch (Exception ex)
                {
                    failed.Add(partial + " — " + ex.Message);
                }
            }

            // The finished file is deleted last, after its leftovers.
            try
            {
                if (File.Exists(dest))
                {
                    File.Delete(dest);
                    deleted++;
                }
            }
            catch (IOException)
            {
                if (NativeMethods.MoveFileEx(dest, null,
                        MoveFileDelayUntilReboot))
                {
                    delayed++;
                }
                else
                {
                    failed.Add(dest + " — 被其他程序占用，且登记重启删除失败（可能需要管理员权限）");
                }
            }
            catch (Exception ex)
            {
                failed.Add(dest + " — " + ex.Message);
            }
        }

        /// <summary>
        /// async void because it is a click handler. The click time is captured before BeginBusy
        /// and handed to EndBusyAsync, and BeginBusy returning false means a check is already in
        /// progress.
        /// </summary>
        private async void OnRecheckPlayer(object sender, RoutedEventArgs e)
        {
            long clickT0 = BusyClock();
            if (!BeginBusy(RecheckPlayerBtn, "检测中"))
            {
                return;
            }
            try
            {
                PlayerLocator.Player pl;
                try
                {
                    // Player lookup runs on the thread pool so the window stays responsive while
                    // it searches.
                    pl = await Task.Run(() => PlayerLocator.Find());
                }
                catch (Exception ex)
                {
                    // On failure the status is reset to "no player" and the path text shows the
                    // error. The return still passes through the finally, so the button is always
                    // restored.
                    ApplyPlayerStatus(null);
                    if (PlayerPathText != null)
                    {
                        PlayerPathText.Text = "检测失败：" + ex.Message;
                        PlayerPathText.ToolTip = PlayerPathText.Text;
                    }
                    return;
                }
                ApplyPlayerStatus(pl);
            }
            finally
            {
                await EndBusyAsync(RecheckPlayerBtn, clickT0);
            }
        }

        /// <summary>
        /// Opens the player download page through the shell. If no browser can be started, the
        /// address is logged and shown in a dialog for manual copying.
        /// </summary>
        private void OnGetVlc(object sender, RoutedEventArgs e)
        {
            if (!ShellLaunch.OpenUrl("https://www.videolan.org/vlc/"))
            {
                Log("打不开浏览器，请手动访问：https://www.videolan.org/vlc/");
                AppDialog.Show(this,
                    "无法启动浏览器。\n\n请手动复制下方地址到浏览器打开：\n\nhttps://www.videolan.org/vlc/",
                    "需要手动打开", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Runs once, before the first use of MainWindow. The last entry of ThreadPresets is taken
        /// as the highest preset, and if it differs from ConcurrencyCap the type fails to
        /// initialize, so the window cannot open with presets that do not match the core limit.
        /// </summary>
        static MainWindow()
        {
            int top = ThreadPresets[ThreadPresets.Length - 1];
            if (top != ConcurrencyCap)
            {
                throw new InvalidOperationException(
                    "并发档位与核心层上限不一致：档位最高 " + top + "，核心上限 " + ConcurrencyCap
                    + "。请同步修改 ThreadPresets 与 XAML 的 ComboBoxItem。");
            }
        }

        /// <summary>
        /// Returns the index of the preset closest to threads. Ties keep the earlier index because
        /// only a strictly smaller difference replaces it; for example with presets {1, 2, 4} and
        /// threads = 3, both 2 and 4 are one away and index 1 wins. With no presets the result is
        /// 1.
        /// </summary>
        private static int PresetToIndex(int threads)
        {
            int best = 1;
            int bestDelta = int.MaxValue;
            for (int i = 0; i < ThreadPresets.Length; i++)
            {
                int delta = Math.Abs(ThreadPresets[i] - threads);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Concurrent task count for the scheduler. Settings missing gives 3, and values are
        /// clamped to 1..3, so 0 becomes 1 and 5 becomes 3. An output directory on an HDD forces 1,
        /// and a failure while detecting the disk type also gives 1.
        /// </summary>
        private int EffectiveConcurrentTasks()
        {
            int conc = _settings != null ? _settings.ConcurrentTasks : 3;
            if (conc < 1)
            {
                conc = 1;
            }
            if (conc > 3)
            {
                conc = 3;
            }
            string dir = _settings != null ? _settings.OutDir : null;
            try
            {
                if (!string.IsNullOrEmpty(dir) && DiskMedia.TreatsAsHdd(dir))
                {
                    return 1;
                }
            }
            catch
            {
                return 1;
            }
            return conc;
        }

        /// <summary>
        /// Swaps in a new scheduler built from current settings. While a batch is running it only
        /// logs that the change waits for the next batch and leaves the running scheduler
        /// untouched.
        /// </summary>
        private void RecreateScheduler()
        {
            if (_batchRunning)
            {
                Log("并发数已保存，将在下一批下载生效（当前批次正在运行，不打断）。");
                return;
            }
            try
            {
                // Errors from disposing the old scheduler are ignored so the new one is always
                // created.
                _scheduler?.Dispose();
            }
            catch { }
            _scheduler = new DownloadEngine.DownloadScheduler(
                EffectiveConcurrentTasks(),
                DownloadConnBudget);
            // Logging and diagnostics callbacks are attached before the fusion settings are
            // applied, so anything the scheduler reports from then on reaches them.
            _scheduler.Log = LogFromWorker;
            _scheduler.Diagnostics = OnDiagnostics;
            ApplyFusionSettingsToScheduler();
        }

        /// <summary>
        /// Resets fusion storage to its defaults (no mode, window 0) and copies HddMaxConcurrency.
        /// It does nothing without a scheduler, but once one exists it reads _settings directly.
        /// </summary>
        private void ApplyFusionSettingsToScheduler()
        {
            if (_scheduler == null)
            {
                return;
            }
            _scheduler.FusionStorageMode = null;
            _scheduler.FusionSequentialWindowBytes = 0;
            _scheduler.HddMaxConcurrency = _settings.HddMaxConcurrency;
        }

        /// <summary>
        /// Status -1 is reported as a scan timeout. Any other expired result uses the server's
        /// message when it has one, and a plain expiry text otherwise.
        /// </summary>
        private static string DescribeExpired(AllaVel.Providers.Qr.QrPollResult r)
        {
            if (r.Status == -1)
            {
                return "扫码超时，二维码可能已失效。";
            }
            if (!string.IsNullOrEmpty(r.Message))
            {
                return "二维码已失效（" + r.Message + "）。";
            }
            return "二维码已失效。";
        }

        /// <summary>
        /// Returns whether the cookie is valid, plus a nickname and avatar. A knownValid value
        /// skips the ValidateAsync call and uses knownNick as the nickname. An invalid account
        /// returns (false, null, null).
        /// </summary>
        private async Task<(bool ok, string nick, string avatar)> ResolveAccountInfoAsync(
            QuarkClient client,
            string cookie,
            bool? knownValid = null,
            string knownNick = null,
            bool forceRefresh = false)
        {
            string nick;
            bool ok;
            if (knownValid != null)
            {
                ok = knownValid.Value;
                nick = knownNick;
            }
            else
            {
                var v = await client.ValidateAsync();
                ok = v.Item1;
                nick = v.Item2;
            }
            if (!ok)
            {
                return (false, null, null);
            }

            // Identity check: with an account signature, the stored WhoAccountKey must match it
            // exactly. Without one, the stored cookie must be non-empty and equal to the cookie
            // passed in.
            string sig = client.AccountSig ?? "";
            bool sameAccount = !string.IsNullOrEmpty(sig)
                ? string.Equals(_settings.WhoAccountKey ?? "", sig, StringComparison.Ordinal)
                : (!string.IsNullOrEmpty(_settings.Cookie)
                   && string.Equals(_settings.Cookie, cookie, StringComparison.Ordinal));
            // Cache hit only when not forced, same account, and both a stored avatar and a real
            // (non-fallback) nickname exist. The cached avatar is then applied to the client so
            // later reads of client.AvatarUrl agree.
            if (!forceRefresh && sameAccount
                && !string.IsNullOrEmpty(_settings.AvatarUrl)
                && !string.IsNullOrEmpty(_settings.Who)
                && _settings.Who != FallbackNick)
            {
                client.SetAvatarUrl(_settings.AvatarUrl);
                LogDetail("账号昵称/头像命中本地缓存，跳过账号信息请求");
                return (true, _settings.Who, _settings.AvatarUrl);
            }

            // Extra lookup only for clients whose Kind is not Xunlei, and only when the nickname
            // is the fallback or the client has no avatar. Only non-empty values overwrite what is
            // there.
            if (client.Kind != PanKind.Xunlei && (nick == FallbackNick || string.IsNullOrEmpty(client.AvatarUrl)))
            {
                try
                {
                    var info = await Task.Run(() =>
                        AllaVel.Providers.Shared.PanAccountBridge.FetchAccountInfo(cookie));
                    if (info.HasValue && info.Value.Ok)
                    {
                        if (!string.IsNullOrEmpty(info.Value.Nickname))
                        {
                            nick = info.Value.Nickname;
                        }
                        if (!string.IsNullOrEmpty(info.Value.Avatar))
                        {
                            client.SetAvatarUrl(info.Value.Avatar);
                        }
                    }
                    else if (info.HasValue && !string.IsNullOrEmpty(info.Value.Error))
                    {
                        LogDetail("取账号昵称/头像失败：" + info.Value.Error);
                    }
                }
                catch (Exception ex)
                {
                    LogDetail("取账号昵称/头像出错：" + ex.Message);
                }
            }

            // Only WhoAccountKey is written here; the nickname and avatar are returned and not
            // stored by this method.
            if (!string.IsNullOrEmpty(sig))
            {
                _settings.WhoAccountKey = sig;
            }
            return (true, nick, client.AvatarUrl);
        }

        /// <summary>
        /// Shows the assembly version as "v" and three parts, or "v?" without one, in both the text
        /// and the badge. Any failure leaves the page as it was.
        /// </summary>
        private void RefreshAboutPage()
        {
            try
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string verText = "v" + (v != null ? v.ToString(3) : "?");
                if (AboutVersionText != null)
                {
                    AboutVersionText.Text = verText;
                }
                if (AboutVersionBadge != null)
                {
                    AboutVersionBadge.Text = verText;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A disabled button means a check is already running, so repeat clicks are ignored. The
        /// async check is started without being awaited. It reports its own errors and re-enables
        /// the button in its finally, so this catch only covers failures that happen synchronously.
        /// </summary>
        private void OnAboutCheckUpdate(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null && !btn.IsEnabled)
            {
                return;
            }
            try
            {
                if (btn != null)
                {
                    btn.IsEnabled = false;
                    btn.Content = "检查中…";
                }
                SetAboutUpdateStatus("正在检查更新…", false);
                Log("正在检查更新…");
                CheckUpdateFromAboutAsync(btn);
            }
            catch (Exception ex)
            {
                if (btn != null)
                {
                    btn.IsEnabled = true;
                    btn.Content = "检查更新";
                }
                SetAboutUpdateStatus("检查更新失败：" + ex.Message, true);
                Log("检查更新失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Null or empty text hides the line. SetResourceReference binds the brush by key as a
        /// dynamic resource, so the colour follows later changes to DangerBrush or
        /// TextTertiaryBrush.
        /// </summary>
        private void SetAboutUpdateStatus(string text, bool isError)
        {
            try
            {
                if (AboutUpdateStatusText == null)
                {
                    return;
                }
                AboutUpdateStatusText.Text = text ?? "";
                AboutUpdateStatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
                AboutUpdateStatusText.SetResourceReference(TextBlock.ForegroundProperty,
                    isError ? "DangerBrush" : "TextTertiaryBrush");
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null release means the check itself failed. Otherwise the release is applied to the
        /// update settings first, so that HasUpdate reflects it before it is read below.
        /// </summary>
        private async Task CheckUpdateFromAboutAsync(Button btn)
        {
            try
            {
                GitHubRelease release = await UpdateService.CheckNowAsync();
                if (release == null)
                {
                    SetAboutUpdateStatus("检查失败：网络不通或接口异常，请稍后再试。", true);
                    Log("检查更新失败（网络不通或接口异常），稍后再试。");
                    return;
                }
                if (UpdateService.Settings != null)
                {
                    UpdateService.Apply(UpdateService.Settings, release);
                }
                // The prompt opens whenever the remote version is newer, even for an ignored
                // version. In that case HasUpdate is false, and the status text says so.
                if (release.Version != null && UpdateService.CurrentVersion != null
                    && release.Version.CompareTo(UpdateService.CurrentVersion) > 0)
                {
                    ShowUpdatePrompt(release);
                    if (UpdateService.HasUpdate)
                    {
                        SetAboutUpdateStatus("已打开更新窗口 v" + release.Version + "。", false);
                    }
                    else
                    {
                        SetAboutUpdateStatus(
                            "已打开 v" + release.Version + " 的更新窗口（你之前忽略过这个版本）。",
                            false);
                    }
                }
                else
                {
                    SetAboutUpdateStatus("已是最新版本。", false);
                    Log("已是最新版本。");
                }
            }
            catch (Exception ex)
            {
                SetAboutUpdateStatus("检查更新出错：" + ex.Message, true);
                Log("检查更新出错：" + ex.Message);
            }
            finally
            {
                try
                {
                    if (btn != null)
                    {
                        btn.IsEnabled = true;
                        btn.Content = "检查更新";
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Shows the prompt modally, owned by this window. If the user chooses to ignore the
        /// version, that choice is written to the update settings and saved at once.
        /// </summary>
        private void ShowUpdatePrompt(GitHubRelease release)
        {
            if (release == null)
            {
                return;
            }
            try
            {
                UpdatePromptWindow upd = new UpdatePromptWindow(release);
                upd.Owner = this;
                upd.ShowDialog();
                if (upd.IgnoredByUser && UpdateService.Settings != null)
                {
                    UpdateService.IgnoreCurrent(UpdateService.Settings);
                    SettingsStore.Save(UpdateService.Settings);
                    SetAboutUpdateStatus("已忽略 v" + release.Version + " 的更新提醒。", false);
                }
            }
            catch (Exception ex)
            {
                Log("打开更新窗口失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Opens the reward window; failures are only logged.
        /// </summary>
        private void OnAboutReward(object sender, RoutedEventArgs e)
        {
            try
            {
                AboutWindow.ShowReward(this);
            }
            catch (Exception ex)
            {
                Log("打开赞赏码失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Opens AboutRepoUrl through the shell. If that fails, the address is logged and shown in
        /// a dialog for manual copying.
        /// </summary>
        private void OnAboutGithub(object sender, RoutedEventArgs e)
        {
            if (!ShellLaunch.OpenUrl(AboutRepoUrl))
            {
                Log("打不开浏览器，请手动访问：" + AboutRepoUrl);
                AppDialog.Show(this,
                    "无法启动浏览器。\n\n请手动复制下方地址到浏览器打开：\n\n" + AboutRepoUrl,
                    "需要手动打开", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Same fallback as OnAboutGithub, for AboutBiliUrl.
        /// </summary>
        private void OnAboutBilibili(object sender, RoutedEventArgs e)
        {
            if (!ShellLaunch.OpenUrl(AboutBiliUrl))
            {
                Log("打不开浏览器，请手动访问：" + AboutBiliUrl);
                AppDialog.Show(this,
                    "无法启动浏览器。\n\n请手动复制下方地址到浏览器打开：\n\n" + AboutBiliUrl,
                    "需要手动打开", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Opens the About window modally, owned by this window; a failure is logged at detail
        /// level only.
        /// </summary>
        private void OnAboutClick(object sender, RoutedEventArgs e)
        {
            try
            {
                AboutWindow win = new AboutWindow();
                win.Owner = this;
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                LogDetail("打开「关于」窗口失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Empty messages are dropped. Display goes through RunOnUi, and exceptions from
        /// ShowIslandNotice are swallowed so a notice can never break the parse flow.
        /// </summary>
        private void NoticeParse(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            RunOnUi(() =>
            {
                try
                {
                    ShowIslandNotice(message);
                }
                catch
                {
                }
            });
        }

        private async Task ParseShareCommandAsync(string text)
        {
            // Input that does not look like a command is rejected before any busy state starts, so
            // the button is not touched.
            if (!AllaVel.Providers.Shared.ShareCommandResolver.LooksLikeCommand(text))
            {
                Log("输入的既不是分享链接也不是口令，已忽略。");
                NoticeParse("请输入分享链接或口令");
                return;
            }

            long clickT0 = BusyClock();
            if (!BeginBusy(ParseBtn, "解析口令"))
            {
                return;
            }
            // SetBusy(true) is paired with SetBusy(false) in the outer finally, so every return
            // and exception below restores it.
            SetBusy(true);
            try
            {
                try
                {
                    AllaVel.Providers.Shared.ShareCommandResult result
                        = await AllaVel.Providers.Shared.ShareCommandResolver.ResolveAsync(text);

                    // Three cases count as failure: no result, Success false, or an empty Url. The
                    // log records only the trimmed input length, not the text.
                    if (result == null || !result.Success || string.IsNullOrEmpty(result.Url))
                    {
                        string reason = result != null && !string.IsNullOrEmpty(result.Reason)
                            ? result.Reason
                            : "这条口令没能解析出分享链接";
                        Log("口令解析失败：" + reason
                            + "（口令长度 " + (text ?? "").Trim().Length + " 字）。");
                        NoticeParse(reason);
                        return;
                    }

                    // A missing Kind is shown as the enum's default value.
                    Log("口令已解析成" + AllaVel.Providers.Shared.PanUrlParser.DisplayNameOf(result.Kind.GetValueOrDefault()) + "分享链接。");
                    if (LinkBox != null)
                    {
                        LinkBox.Text = result.Url;
                        LinkBox.CaretIndex = LinkBox.Text.Length;
                    }
                    // A passcode is only written when the resolver returned one, so an existing
                    // value in PassBox is kept otherwise.
                    if (!string.IsNullOrEmpty(result.Passcode) && PassBox != null)
                    {
                        PassBox.Text = result.Passcode;
                    }
                    NoticeParse("口令已解析，正在打开分享");

                    // Awaited inside the busy scope, so the button stays busy until the share is
                    // opened. Exceptions from opening it are caught by the handler below.
                    await ParseShareCoreAsync(true);
                }
                catch (Exception ex)
                {
                    Log("口令解析出错: " + ex.Message);
                    NoticeParse("口令解析失败，请稍后再试");
                }
            }
            finally
            {
                SetBusy(false);
                await EndBusyAsync(ParseBtn, clickT0);
            }
        }

        /// <summary>
        /// Records dest as deleted at the current UTC time; marking the same path again refreshes
        /// its time. The dictionary is static and locked on itself, so callers on any thread see
        /// the same records.
        /// </summary>
        private static void MarkPendingDeleted(string dest)
        {
            if (string.IsNullOrEmpty(dest))
            {
                return;
            }
            lock (_deletedPendingDests)
            {
                DateTime now = DateTime.UtcNow;
                DateTime cutoff = now - TimeSpan.FromSeconds(10);
                // Entries older than 10 seconds are pruned on every mark, so the dictionary only
                // holds recent deletions. ToList snapshots the keys before any removal.
                foreach (string k in _deletedPendingDests
                             .Where(kv => kv.Value < cutoff)
                             .Select(kv => kv.Key)
                             .ToList())
                {
                    _deletedPendingDests.Remove(k);
                }
                _deletedPendingDests[dest] = now;
            }
        }

        /// <summary>
        /// Example: a path marked at 0 s and checked at 30 s with no marks in between returns true.
        /// If another path is marked at 15 s, the first entry is pruned at that mark, and the check
        /// at 30 s returns false.
        /// </summary>
        private static bool WasPendingDeleted(string dest)
        {
            if (string.IsNullOrEmpty(dest))
            {
                return false;
            }
            lock (_deletedPendingDests)
            {
                DateTime t;
                if (!_deletedPendingDests.TryGetValue(dest, out t))
                {
                    return false;
                }
                // The lookup uses a fixed 60 seconds, independent of that pruning. A destination
                // counts as recently deleted only if it is both still stored and at most 60 s old.
                return (DateTime.UtcNow - t).TotalSeconds <= 60;
            }
        }

        /// <summary>
        /// Wraps SyncPendingCore in DiagProbe.Measure under the name "SyncPending", so each sync is
        /// measured by that probe.
        /// </summary>
        private void SyncPending()
        {
            DiagProbe.Measure("SyncPending", SyncPendingCore);
        }
    }
}
