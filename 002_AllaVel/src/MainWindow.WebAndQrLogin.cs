/*
 * Extends the main window with a themed pop-up choice menu, embedded WebView2 login and sign-up
 * windows for each cloud drive, and the Quark QR-code login flow. It also holds the directory-size
 * scan queue, two settings toggles, paged directory loading and the building of download items
 * from a share. Captured web credentials are routed either to ApplyLoginAsync or to
 * ApplyProviderLoginAsync. Each QR round owns its own CancellationTokenSource in _qrFlowCts, and
 * starting a new round or closing the window cancels the old one. Directory-size scans carry a
 * generation and context snapshot so results from an outdated view are dropped. Download items
 * come either straight from share links or from a save-to-transit-folder path that falls back to
 * the no-save path for failed batches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Control = System.Windows.Controls.Control;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MouseButtons = System.Windows.Forms.MouseButtons;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using ListBox = System.Windows.Controls.ListBox;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using AllaVel.Core.Models;

namespace AllaVel
{
    public partial class MainWindow : Window, IStoredCleanupHost
    {
        # region 应用内选择菜单（替代系统 ContextMenu，可跟随当前皮肤等级）
        /// <summary>
        /// Builds a Popup anchored under the sender with one button per (label, action) tuple. It
        /// returns without showing anything when the sender is not a FrameworkElement or the item
        /// list is null or empty.
        /// </summary>
        private void ShowChoiceMenu(object sender, params Tuple<string, Action>[] items)
        {
            var anchor = sender as FrameworkElement;
            if (anchor == null || items == null || items.Length == 0) return;

            // StaysOpen = false makes a click outside dismiss the menu. AllowsTransparency lets
            // the rounded card and its drop shadow draw without an opaque popup background.
            var pop = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = anchor,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                VerticalOffset = 6,
                HorizontalOffset = 0
            };

            var panel = new StackPanel();
            foreach (var it in items)
            {
                var btn = new Button
                {
                    Content = it.Item1,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Style = TryFindResource("GhostButton") as Style,
                    Padding = new Thickness(14, 8, 14, 8),
                    FontSize = 12.5,
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // A resource reference rather than a fixed brush, so the text colour follows
                // whichever TextPrimaryBrush the current theme supplies.
                btn.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
                var act = it.Item2;
                // The popup is closed before the action runs, so a dialog opened by the action is
                // not covered by the menu. An exception from the action is logged instead of
                // escaping the click handler.
                btn.Click += (s2, e2) =>
                {
                    try { pop.IsOpen = false; } catch { }
                    try { act(); }
                    catch (Exception ex) { Log("操作失败：" + ex.Message); }
                };
                panel.Children.Add(btn);
            }

            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                Child = panel,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16, ShadowDepth = 2, Direction = 270, Opacity = 0.10
                }
            };
            // Background and border also use resource references, so an already-open menu restyles
            // with the theme.
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "BorderBrushSoft");

            pop.Child = card;
            // Nothing else holds the popup; it lives through its PlacementTarget and the button
            // handlers until it closes.
            pop.IsOpen = true;
        }
        # endregion

        # region 内嵌 Web 登录（各网盘 WebView2 登录 → 抓取当前网盘专属凭证）

        /// <summary>
        /// Sign-up inside an embedded window; without the WebView2 runtime it only shows a notice
        /// pointing to the browser option. The callback receives the captured credential and routes
        /// it by link channel. The login calls are not awaited, so the completion line is logged as
        /// soon as login has been started.
        /// </summary>
        private void OpenWebLoginForRegister(PanKind kind)
        {
            if (!AllaVel.Core.Support.WebView2Runtime.IsInstalled)
            {
                ShowWebView2Missing("可以改用「用浏览器打开注册页」。");
                return;
            }
            try
            {
                var win = new WebLoginWindow(kind,
                    cap =>
                    {
                        // Kinds whose channel is Quark use the cookie login path. Every other kind
                        // goes through provider login with the true flag.
                        if (AllaVel.Core.Support.LinkRoutePolicy.ChannelOf(kind) == AllaVel.Core.Support.LinkChannel.Quark)
                            ApplyLoginAsync(cap, kind);
                        else
                            ApplyProviderLoginAsync(kind, cap, true);
                        Log(PanUrlParser.DisplayNameOf(kind) + " 内嵌注册完成，已自动登录。");
                    },
                    m => LogDetail(m),
                    true,
                    RegisterUrlFor(kind))
                { Owner = this, Title = PanUrlParser.DisplayNameOf(kind) + " 注册" };
                // ShowDialog blocks this handler until the window closes; the capture callback
                // runs while the dialog is still open.
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                Log("打开注册窗口失败: " + ex.Message);
            }
        }

        // 「用浏览器打开注册页」：把注册页 URL 交给系统默认浏览器。
        private void OpenRegisterInBrowser(PanKind kind)
        {
            string url = RegisterUrlFor(kind);
            // OpenUrl reports failure through its return value, and that branch shows the URL so
            // it can be copied by hand.
            if (ShellLaunch.OpenUrl(url))
            {
                Log("已用浏览器打开" + PanUrlParser.DisplayNameOf(kind) + "注册页：" + url);
                AppDialog.Show(this,
                    "已用浏览器打开注册页。\n\n注册并登录后，回到本软件点「登录账号 → 内嵌登录」即可完成绑定。\n（软件不会去读取你浏览器的登录信息。）",
                    "用浏览器注册", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                Log("打不开浏览器，请手动访问：" + url);
                AppDialog.Show(this,
                    "无法启动浏览器。\n\n请手动复制下方地址到浏览器打开：\n\n" + url,
                    "需要手动打开", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // 各网盘的注册 / 官网入口（「用浏览器打开注册页」的目标）。
        internal static string RegisterUrlFor(PanKind kind)
        {
            // Kinds not listed fall back to the Quark home page, so the method never returns null.
            switch (kind)
            {
                case PanKind.Quark:   return "https://pan.quark.cn/s/0000example1";
                case PanKind.UcDrive: return "https://drive.uc.cn/s/0000example2?public=1";
                case PanKind.Xunlei:  return "https://pan.xunlei.com/s/0000example3?pwd=0000#";
                case PanKind.Aliyun:  return "https://www.alipan.com/";
                default:              return "https://pan.quark.cn/";
            }
        }

        /// <summary>
        /// Quark web login passes null where the register path passes a sign-up URL. The captured
        /// string is used directly as the login cookie.
        /// </summary>
        private void OnQuarkWebLogin(object sender, RoutedEventArgs e)
        {
            if (!AllaVel.Core.Support.WebView2Runtime.IsInstalled)
            {
                ShowWebView2Missing("仍然可以用上面的二维码登录。");
                return;
            }
            try
            {
                var win = new WebLoginWindow(PanKind.Quark,
                    cookie =>
                    {
                        // 夸克：抓到 cookie 即登录
                        ApplyLoginAsync(cookie, PanKind.Quark);
                        // ApplyLoginAsync is not awaited, so this success line can appear before
                        // the credential is actually applied.
                        Log("夸克网盘 内嵌登录成功，凭证已保存。");
                    },
                    m => LogDetail(m),
                    true,
                    null);
                win.Owner = this;
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                Log("打开内嵌登录失败: " + ex.Message);
            }
        }

        private void OnAliyunWebLogin(object sender, RoutedEventArgs e)
        {
            OpenProviderWebLogin(PanKind.Aliyun);
        }

        private void OnXunleiWebLogin(object sender, RoutedEventArgs e)
        {
            OpenProviderWebLogin(PanKind.Xunlei);
        }

        /// <summary>
        /// Shared web login for token-based drives. A Xunlei capture is first passed through
        /// ConsumeXunleiRecord and the result is what gets stored. The value is written into the
        /// matching text box before ApplySettings runs, and provider login then starts without
        /// being awaited.
        /// </summary>
        private void OpenProviderWebLogin(PanKind kind)
        {
            if (!AllaVel.Core.Support.WebView2Runtime.IsInstalled)
            {
                ShowWebView2Missing("仍然可以在下方输入框里手动粘贴令牌。");
                return;
            }
            try
            {
                var win = new WebLoginWindow(kind,
                    token =>
                    {
                        var store = kind == PanKind.Xunlei ? ConsumeXunleiRecord(token) : token;
                        // Only Aliyun maps to its own box; any other kind, not just Xunlei, writes
                        // into XunleiTokenBox.
                        var box = kind == PanKind.Aliyun ? AliyunTokenBox : XunleiTokenBox;
                        if (box != null) box.Text = store;
                        ApplySettings();
                        Log(PanUrlParser.DisplayNameOf(kind) + " 内嵌登录成功，凭证已保存。");
                        ApplyProviderLoginAsync(kind, store, false);
                    },
                    m => LogDetail(m),
                    true,
                    null);
                win.Owner = this;
                // _panWebLoginOpen is true only while the dialog is up; the finally block clears
                // it even if ShowDialog throws.
                _panWebLoginOpen = true;
                try { win.ShowDialog(); }
                finally { _panWebLoginOpen = false; }
            }
            catch (Exception ex)
            {
                Log("打开内嵌登录失败: " + ex.Message);
            }
        }
        # endregion
        # region 二维码登录流程

        /// <summary>
        /// Called whenever the listed directories change. Old work is cancelled, the queue emptied,
        /// the request budget refilled and the generation bumped. Any loop still unwinding then
        /// fails the generation check and cannot write sizes into the new view.
        /// </summary>
        private void ResetDirSizeScan()
        {
            // 换一批目录（进入/返回/换分享/换登录）：旧扫描必须立刻收手。
            // 重建 CTS，旧 token 取消。
            try { _dirSizeCts?.Cancel(); } catch { }
            _dirSizeCts = new CancellationTokenSource();
            _dirSizeQueue.Clear();
            _dirSizeBudget = DirSizeRequestBudget;
            _dirSizeGen++;       // 旧 gen 的扫描不得再写回速度列
            _dirSizeCtx = null;
            // Clearing the flag lets the next QueueDirSizeScan start a fresh drain loop at once
            // instead of waiting for the old one to exit.
            _dirSizeRunning = false;   // 旧 loop 即将退出；下面排队时会重新拉起一个
        }

        /// <summary>当前浏览上下文（排队扫描与校验共用）。</summary>
        private DirSizeScanContext CaptureDirSizeContext()
        {
            // In share mode the view is identified by PwdId and Stoken, and the account tag is
            // blank. Outside share mode those two are blank and the account tag is used. Nulls
            // become "" so the ordinal comparisons in IsDirSizeContextCurrent match.
            return new DirSizeScanContext
            {
                Gen = _dirSizeGen,
                ShareMode = ShareMode,
                Kind = _panAccount.ActiveKind,
                PwdId = ShareMode ? (_share.PwdId ?? "") : "",
                Stoken = ShareMode ? (_share.Stoken ?? "") : "",
                AccountTag = ShareMode ? "" : DirCacheAccountTag
            };
        }

        /// <summary>扫描批对得上当前上下文才可写速度列；否则静默丢弃。</summary>
        private bool IsDirSizeContextCurrent(DirSizeScanContext ctx)
        {
            // The generation check alone rejects anything from before the last reset; for example,
            // a ctx.Gen of 4 after one reset made _dirSizeGen 5 returns false.
            if (ctx == null || ctx.Gen != _dirSizeGen) return false;
            if (ctx.ShareMode != ShareMode) return false;
            // In share mode only the share identity is compared; the active drive kind and account
            // tag are ignored there.
            if (ctx.ShareMode)
                return string.Equals(ctx.PwdId, _share.PwdId ?? "", StringComparison.Ordinal)
                    && string.Equals(ctx.Stoken, _share.Stoken ?? "", StringComparison.Ordinal);
            return ctx.Kind == _panAccount.ActiveKind
                && string.Equals(ctx.AccountTag, DirCacheAccountTag, StringComparison.Ordinal);
        }

        /// <summary>
        /// Directories with a cached size get it assigned at once, and the rest are queued once
        /// each, with entries lacking a Fid skipped. A drain loop is started only when none is
        /// running; a running loop takes the newly queued items.
        /// </summary>
        private void QueueDirSizeScan(IList<ShareFileItem> dirs)
        {
            if (dirs == null || dirs.Count == 0) return;
            // 有缓存的直接显示，其余进队列
            foreach (var d in dirs)
            {
                if (d == null || string.IsNullOrEmpty(d.Fid)) continue;
                long cached;
                if (_dirSizeCache.TryGetValue(DirSizeKey(d.Fid), out cached)) d.DirSize = cached;
                else if (!_dirSizeQueue.Contains(d)) _dirSizeQueue.Add(d);
            }
            if (_dirSizeRunning) return;
            var cts = _dirSizeCts;
            if (cts == null) return;
            // The stored context is reused while it still matches the current view and recaptured
            // when it has gone stale.
            if (_dirSizeCtx == null || !IsDirSizeContextCurrent(_dirSizeCtx))
                _dirSizeCtx = CaptureDirSizeContext();
            _dirSizeRunning = true;
            DrainDirSizeQueueAsync(cts.Token, _dirSizeCtx);   // 不 await：在后台把队列扫完
        }

        /// <summary>
        /// Keeps at most one QR window, creating and showing it on first use. On close it forgets
        /// the window only if it is still the current one, and cancels any QR round in progress.
        /// </summary>
        private QrLoginWindow EnsureQrWindow()
        {
            if (_qrWin != null) return _qrWin;
            var win = new QrLoginWindow { Owner = this };
            // The refresh button re-enters OnQrLogin, which starts a new round and cancels the old
            // one.
            win.RefreshBtn.Click += OnQrLogin;
            win.Closed += (s, e) =>
            {
                if (ReferenceEquals(_qrWin, win)) _qrWin = null;
                CancellationTokenSource cts = _qrFlowCts;
                _qrFlowCts = null;
                if (cts != null)
                {
                    try { cts.Cancel(); }
                    catch { }
                }
            };
            _qrWin = win;
            win.Show();
            return win;
        }

        /// <summary>
        /// Each call is a new QR round: it fetches a code, draws it, polls its status, exchanges
        /// the ticket for a cookie, applies the login and then closes the window. The new CTS is
        /// installed before the previous one is cancelled, so the cancelled round's finally block
        /// sees it is no longer current.
        /// </summary>
        private async void OnQrLogin(object sender, RoutedEventArgs e)
        {
            QrLoginWindow win = EnsureQrWindow();
            if (win == null) return;

            var cts = new CancellationTokenSource();
            CancellationTokenSource previousCts = _qrFlowCts;
            _qrFlowCts = cts;
            if (previousCts != null)
            {
                try { previousCts.Cancel(); }
                catch { }
            }

            // Refresh stays disabled while the code is being fetched and is re-enabled once the
            // image is shown, so the code can be refreshed while polling runs.
            win.RefreshBtn.IsEnabled = false;
            SetQrStatus("正在获取二维码…", "#333");
            try
            {
                using (var svc = new AllaVel.Providers.Qr.LoginQrService())
                {
                    var qr = await svc.GetQrCodeAsync();
                    if (!qr.Ok) { SetQrStatus(qr.Message, "#C0392B"); return; }
                    ShowQrImage(qr.QrContent);
                    win.RefreshBtn.IsEnabled = true;

                    // 等待扫码 → 已扫码 → 已确认 / 已过期的实时状态。
                    var prog = new Progress<AllaVel.Providers.Qr.QrPollResult>(r =>
                    {
                        switch (r.Stage)
                        {
                            case AllaVel.Providers.Qr.QrLoginStage.Waiting:
                                SetQrStatus("请用夸克 App 扫描二维码（等待扫码…）", "#333");
                                break;
                            case AllaVel.Providers.Qr.QrLoginStage.Scanned:
                                SetQrStatus("已扫码，请在手机上点击「确认登录」", "#1B6FB8");
                                break;
                            case AllaVel.Providers.Qr.QrLoginStage.Expired:
                                SetQrStatus(DescribeExpired(r), "#C0392B");
                                win.RefreshBtn.Focus();
                                break;
                            case AllaVel.Providers.Qr.QrLoginStage.Confirmed:
                                SetQrStatus("已确认，正在换取登录态…", "#1B6FB8");
                                break;
                        }
                    });
                    // 180 is passed as the polling limit. The round's token lets refresh or
                    // closing the window end the wait with OperationCanceledException.
                    var result = await svc.PollForTicketWithStatusAsync(qr.Key, 180, prog, cts.Token);
                    // Only Expired ends the round here; any other final stage goes on to exchange
                    // result.Ticket.
                    if (result.Stage == AllaVel.Providers.Qr.QrLoginStage.Expired)
                    {
                        HideQrImage();
                        SetQrStatus(DescribeExpired(result) + " 点「刷新二维码」可重新获取。", "#C0392B");
                        return;
                    }
                    var exchange = await svc.ExchangeTicketAsync(result.Ticket);
                    if (!exchange.Ok) { SetQrStatus(exchange.Message, "#C0392B"); return; }

                    // 换得的 Cookie 是网页登录态，同样走 ApplyLoginAsync
                    await ApplyLoginAsync(exchange.Cookie, AllaVel.Core.Api.PanKind.Quark);
                    SetQrStatus("登录成功", "#2E7D32");
                    HideQrImage();
                    // 登录成功即自动关闭窗口，直接进入主界面
                    try
                    {
                        // The 900 ms pause keeps "登录成功" visible. The window is closed only if it
                        // is still the current QR window, because it may already have been closed
                        // by hand.
                        await System.Threading.Tasks.Task.Delay(900);
                        if (ReferenceEquals(_qrWin, win)) win.Close();
                    }
                    catch { }
                }
            }
            catch (OperationCanceledException)
            {
                // 刷新二维码或关闭登录窗口时新开了一轮：旧流程的取消属于预期行为，
                // 不应再把结果误显示为“已取消/已失效”。finally 保持新流程的刷新按钮状态。
                return;
            }
            catch (Exception ex)
            {
                SetQrStatus("登录失败: " + ex.Message, "#C0392B");
            }
            finally
            {
                // Only the round that is still current re-enables the button, so a late-finishing
                // cancelled round does not touch the button state of the round that replaced it.
                if (ReferenceEquals(_qrFlowCts, cts)) win.RefreshBtn.IsEnabled = true;
            }
        }

        /// <summary>二维码弹窗底部状态条：文字 + 对应图标 + 语义色</summary>
        private void SetQrStatus(string text, string colorHex)
        {
            // No-op once the QR window is gone. The icon is chosen from both the text and the
            // colour, and the same brush colours the icon stroke and the text.
            QrLoginWindow win = _qrWin;
            if (win == null) return;
            win.QrStatusBox.Visibility = Visibility.Visible;
            win.QrStatusText.Text = text;
            var brush = ResolveStatusBrush(colorHex);
            Brush bg;
            win.QrStatusIcon.Data = PickStatusIcon(text, colorHex, out bg);
            win.QrStatusIcon.Stroke = brush;
            win.QrStatusText.Foreground = brush;
        }

        /// <summary>
        /// Renders the QR content into the window's image and swaps out the placeholder; any
        /// failure puts the error text in the status line and shows the placeholder again.
        /// </summary>
        private void ShowQrImage(string content)
        {
            QrLoginWindow win = _qrWin;
            if (win == null) return;
            try
            {
                // 像素图绘到约 264 px
                int moduleCount = AllaVel.Providers.Qr.QrEncoder.Encode(content).GetLength(0) + 8;
                // Integer division floors the scale; Math.Max keeps it at least 1 for very dense
                // codes wider than 264 modules.
                int scale = System.Math.Max(1, 264 / moduleCount);

                int px; int h; int stride;
                byte[] bgr = AllaVel.Providers.Qr.QrEncoder.EncodeToBgr(
                    content, scale, 4, out px, out h, out stride);

                using var bmp = new Bitmap(px, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                var bd = bmp.LockBits(
                    new Rectangle(0, 0, px, h),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                try
                {
                    // Copied row by row because the GDI bitmap's Stride can include row padding
                    // that differs from the source stride. Each row moves only px * 3 bytes of
                    // real pixels.
                    for (int y = 0; y < h; y++)
                        Marshal.Copy(bgr, y * stride, bd.Scan0 + y * bd.Stride, px * 3);
                }
                finally
                {
                    bmp.UnlockBits(bd);
                }
                // 中转 PNG 的内存流（不 Dispose）
                var ms = new System.IO.MemoryStream();
                // Saving to PNG and decoding with BitmapFrame turns the GDI bitmap into a WPF
                // image source.
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                // OnLoad decodes all pixels at creation, so the image does not depend on the
                // Bitmap that the using declaration disposes.
                var img = BitmapFrame.Create(ms,
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                win.QrImage.Source = img;
                win.QrImageBox.Visibility = Visibility.Visible;
                win.QrPlaceholderBox.Visibility = Visibility.Collapsed;   // 不叠加占位底色
            }
            catch (Exception ex)
            {
                // The placeholder comes back so a broken or partial code is not shown.
                win.QrStatusText.Text = "二维码绘制失败: " + ex.Message;
                win.QrImageBox.Visibility = Visibility.Collapsed;
                win.QrPlaceholderBox.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Clears the image source as well as hiding the box, so an expired or used code cannot be
        /// scanned.
        /// </summary>
        private void HideQrImage()
        {
            QrLoginWindow win = _qrWin;
            if (win == null) return;
            win.QrImage.Source = null;
            win.QrImageBox.Visibility = Visibility.Collapsed;
            win.QrPlaceholderBox.Visibility = Visibility.Visible;
        }

        /// <summary>窗口圆角统一交给 DialogChrome</summary>
        private void ApplyWindowRoundedCorners()
        {
            DialogChrome.ApplyRoundedCorners(this);
        }
        # endregion
        /// <summary>
        /// Ignored while LoadSettingsToUi is setting the radios, so loading settings does not
        /// re-save them. On stores AltLinks = 3 and off stores 1; LoadSettingsToUi treats 2 or more
        /// as on.
        /// </summary>
        private void OnLinkPoolChanged(object sender, RoutedEventArgs e)
        {
            if (_applyingSettings) return;
            try
            {
                bool on = LinkPoolOnRadio.IsChecked == true;
                _settings.AltLinks = on ? 3 : 1;
                _settings.LinkPoolConfigured = true;
                _altLinksUnavailable = false;   // 换了设置值，可以重新尝试一次
                SettingsStore.Save(_settings);
                Log(on
                    ? "已开启「链接池换链加速下载」：大文件会预取多条直链并分流（下一个任务生效）；直链失效时的自动换链不受影响。"
                    : "已关闭「链接池换链加速下载」：改为单链取链（下一个任务生效）；直链失效时的自动换链仍然有效。");
            }
            catch (Exception ex) { Log("链接池设置保存失败: " + ex.Message); }
        }

        /// <summary>
        /// Saved first and then pushed into the global NetworkOptions, which per the log text only
        /// affects connections created afterwards.
        /// </summary>
        private void OnUseSystemProxyChanged(object sender, RoutedEventArgs e)
        {
            if (_applyingSettings) return;
            try
            {
                bool on = UseSystemProxyCheck.IsChecked == true;
                _settings.UseSystemProxy = on;
                SettingsStore.Save(_settings);
                AllaVel.Core.Support.NetworkOptions.UseSystemProxy = on;
                Log(on
                    ? "已开启「跟随系统代理」：之后新建的连接会走 Windows 系统代理（重新开始下载 / 重新登录后生效）。"
                    : "已关闭「跟随系统代理」：之后的连接一律直连。");
            }
            catch (Exception ex) { Log("代理设置保存失败: " + ex.Message); }
        }

        /// <summary>
        /// Two paths. If more items are already fetched than shown, the next batch is revealed
        /// locally with no request. Otherwise the next page is fetched when HasMore says one
        /// exists. _dirLoadingMore blocks overlapping loads and is cleared in finally on every
        /// exit.
        /// </summary>
        private async void LoadMoreItems()
        {
            if (_dirLoadingMore || _curDir == null) return;
            // 还有上面解析时多取的页没展示出来：直接本地补一批就行（渐进那条路）
            if (_files.Count < _curDir.Items.Count)
            {
                RevealNextBatch();
                UpdateDirMoreHint();
                return;
            }
            if (!_curDir.HasMore) return;
            _dirLoadingMore = true;
            // The load token and fid are captured before the await. If navigation changes
            // _dirLoadToken meanwhile, the fetched page is thrown away instead of being appended
            // to a different folder.
            int token = _dirLoadToken;
            string fid = _curFid;
            try
            {
                QuarkClient.DirPage pg = await FetchDirPageAsync(fid, _curDir.NextPage);
                if (token != _dirLoadToken) return;
                // Only the new page is sorted and then appended, so ordering holds within each
                // page, not across the whole list.
                _curDir.Items.AddRange(SortDirEntries(pg.Items));
                _curDir.NextPage++;
                _curDir.HasMore = pg.HasMore;
                // 只就地补一批
                RevealNextBatch();
                LogDetail("继续加载：本页 " + pg.Items.Count + " 项（已取 " + _curDir.Items.Count + " 项）");
            }
            catch (Exception ex)
            {
                Log("加载更多失败: " + ex.Message);
            }
            finally
            {
                _dirLoadingMore = false;
                UpdateDirMoreHint();
            }
        }

        /// <summary>
        /// Builds download items straight from the share's direct links without saving anything.
        /// Files with no link in the returned map are logged and skipped, so the result can be
        /// shorter than the input. The share's relative folder is read before the await as well.
        /// </summary>
        private async Task<List<DownloadItem>> NoSaveGetItemsAsync(List<ShareFileItem> files, CancellationToken ct = default(CancellationToken))
        {
            ct.ThrowIfCancellationRequested();
            string shareDir = CurrentShareRelDir();
	                // The passcode, start folder and share are read before the link fetch awaits, so
	                // a share opened meanwhile does not mix into these items.
	                string passcode = _share.Passcode;
	                string startFid = _share.StartFid;
	                string shareUrl = _share.ShareUrl, pwdId = _share.PwdId, stoken = _share.Stoken;
	                PanKind kind = _share.Kind;

            // One link target per file, keyed by Fid; the map is looked up by that same Fid below.
            List<LinkTarget> targets = files.Select(f => new LinkTarget
            {
                Fid = f.Fid,
                Token = f.Token,
                Name = f.Name
            }).ToList();
            Dictionary<string, DownloadLink> map = await FetchUrlsWithRetryAsync(targets, true, ct, false);

            var items = new List<DownloadItem>();
            foreach (ShareFileItem f in files)
            {
                DownloadLink link;
                if (map.TryGetValue(f.Fid, out link))
                {
                    var item = new DownloadItem
                    {
                        Name = f.Name,
                        Size = f.Size,
                        Url = link.DownloadUrl,
                        RelDir = f.RelDir,
                        Md5 = link.Md5,
                        Sha1 = link.Sha1,
                        Sha256 = link.Sha256,
                        Fid = f.Fid,
                        Token = f.Token,
                        FromShare = true,
                        ShareUrl = shareUrl,
                        SavedFid = link.StoredId,
                        Passcode = passcode,
                        StartFid = startFid,
                        ShareRelDir = Path.Combine(shareDir, f.RelDir ?? ""),
                        StoredKind = kind,
                        PwdId = pwdId,
                        Stoken = stoken,
                        PanKind = kind,
                        AccountKey = ComputeAccountTag((int)kind)
                    };
                    NoteStored(item, kind, link.StoredId);
                    items.Add(item);
                }
                else
                {
                    LogDetail("跳过（无直链）: " + f.Name);
                }
            }
            return items;
        }

        /// <summary>
        /// Saves share files into an "AllaVel" folder in batches and fetches links for the saved
        /// copies. Without a TransitClient it delegates entirely to the no-save path. A failed
        /// batch is set aside and, where the drive allows, retried with no-save links at the end. A
        /// capacity error instead aborts the whole call, discarding items already built.
        /// </summary>
        private async Task<List<DownloadItem>> SaveAndGetItemsAsync(List<ShareFileItem> files, CancellationToken ct = default(CancellationToken))
        {
            var items = new List<DownloadItem>();
            ct.ThrowIfCancellationRequested();
            // The share is read before the first await, so a share opened meanwhile does not mix
            // into these batches.
            string pwdId = _share.PwdId, stoken = _share.Stoken, shareUrl = _share.ShareUrl;
            PanKind kind = _share.Kind;

            // 目标网盘若不支持转存，直接走免转存
            var transit = TransitClient;
            if (transit == null) { Log("当前分享网盘不支持「转存后下载」，已改走免转存路径。"); return await NoSaveGetItemsAsync(files, ct); }

            // If the transit folder cannot be created, an empty list is returned and no fallback
            // is tried.
            string parent = await EnsureFolderAsync("AllaVel");
            if (string.IsNullOrEmpty(parent)) { Log("无法创建中转文件夹，转存失败"); return items; }

            var failedBatches = new List<List<ShareFileItem>>();
            // Batches of 50: for 120 files, i takes 0, 50 and 100, giving 50, 50 and 20 files.
            for (int i = 0; i < files.Count; i += 50)
            {
                ct.ThrowIfCancellationRequested();
                List<ShareFileItem> batch = files.Skip(i).Take(50).ToList();
                List<string> fids = batch.Select(f => f.Fid).ToList();
                List<string> tokens = batch.Select(f => f.Token).ToList();
                List<string> newFids;
                try
                {
                    newFids = await transit.SaveShareAndGetFidsAsync(fids, tokens, parent, pwdId, stoken, ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (QuarkApiException capEx) when (QuarkClient.IsCapacityMessage(capEx.Message))
                {
                    // The caller catches this type to downgrade; nothing gathered before it is
                    // returned.
                    throw new CapacityDowngradeException();   // 容量不足 → 降级
                }
                catch (Exception ex) { Log("转存失败: " + ex.Message); failedBatches.Add(batch); continue; }

                if (newFids.Count > 0)
                {
                    // The new fids are recorded for cleanup under _cleanupLock before any link
                    // fetch, so saved copies stay tracked even if a later step throws or is
                    // cancelled.
                    lock (_cleanupLock)
                    {
                        _pendingCleanupFids.AddRange(newFids);
                    }

                    ct.ThrowIfCancellationRequested();

                    List<LinkTarget> targets = new List<LinkTarget>();
	                    // Names are paired with saved fids by position. When there are more fids
	                    // than batch entries, the fid itself becomes the name.
	                    for (int i2 = 0; i2 < newFids.Count; i2++)
	                        targets.Add(new LinkTarget { Fid = newFids[i2], Name = i2 < batch.Count ? batch[i2].Name : newFids[i2] });
	                    Dictionary<string, DownloadLink> map = await FetchUrlsWithRetryAsync(targets, false, ct, true);

                    // 取不到直链时，重新在目标目录里解析转存后的 fid，再取一次链。
                    if (map.Count == 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        // When no link came back, the saved files are located again in the transit
                        // folder and links are requested once more for the fids found.
                        newFids = await ResolveSavedFidsAsync(parent, newFids);
                        // This batch goes to failedBatches, so the no-save fallback retries it.
                        if (newFids.Count == 0)
                        {
                            LogDetail("转存后校验：目标目录里找不到刚转存的文件，本批按转存失败处理");
                            failedBatches.Add(batch);
                            continue;
                        }
                        var retry = new List<LinkTarget>();
                        for (int i2 = 0; i2 < newFids.Count; i2++)
                            retry.Add(new LinkTarget { Fid = newFids[i2], Name = i2 < batch.Count ? batch[i2].Name : newFids[i2] });
                        map = await FetchUrlsWithRetryAsync(retry, false, ct, true);
                    }

                    // Saved fid j is paired with source file j by position, and the loop stops at
                    // the shorter list. These items have FromShare false and point at the saved
                    // copy.
                    for (int j = 0; j < newFids.Count && j < batch.Count; j++)
                    {
                        DownloadLink link;
                        if (map.TryGetValue(newFids[j], out link))
                        {
                            items.Add(new DownloadItem
                            {
                                Name = batch[j].Name,
                                Size = batch[j].Size,
                                Url = link.DownloadUrl,
                                RelDir = batch[j].RelDir,
                                Md5 = link.Md5,
                                Sha1 = link.Sha1,
                                Sha256 = link.Sha256,
                                Fid = newFids[j],
                                FromShare = false,
                                ShareUrl = shareUrl,
                                SavedFid = newFids[j],
                                PanKind = kind,
                                AccountKey = ComputeAccountTag((int)kind)
                            });
                        }
                        else
                        {
                            LogDetail("无直链: " + batch[j].Name);
                        }
                    }
                }
            }

            // 转存某些批次失败时,必须把这些文件补回 items;
            // 否则用户以为在下载,实际只下了成功的部分,剩下一声不吭地消失。
            if (failedBatches.Count > 0)
            {
                // Drives that cannot give links without saving only get a report of the failed
                // batches, and those files are left out of the result.
                if (!LinkRoutePolicy.SupportsNoSaveDirectLink(kind))
                {
                    Log("这 " + failedBatches.Count + " 批转存失败："
                        + PanUrlParser.DisplayNameOf(kind)
                        + " 必须先转存才能下载，请检查空间与登录态后重试。");
                }
                else
                {
                    int fallbackOk = 0;
                    foreach (var batch in failedBatches)
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            // Each failed batch is retried on its own. A failure there is logged
                            // and skipped, but cancellation still propagates.
                            var extra = await NoSaveGetItemsAsync(batch, ct).ConfigureAwait(true);
                            if (extra != null && extra.Count > 0)
                            {
                                items.AddRange(extra);
                                fallbackOk += extra.Count;
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { LogDetail("免转存兜底也失败: " + ex.Message); }
                    }
                    Log("转存失败，已改走免转存：" + fallbackOk + " 个文件（共 " + failedBatches.Count + " 批）");
                }
            }
            return items;
        }

        private void LoadSettingsToUi()
        {
            // While _applyingSettings is true, change handlers such as OnLinkPoolChanged and
            // OnUseSystemProxyChanged return early, so filling the controls does not write
            // settings back. The finally block clears the flag even if a refresh throws.
            _applyingSettings = true;
            try
            {
                HddThreadsBox.SelectedIndex = HddPresetToIndex(_settings.HddMaxConcurrency);
                // Called right after the HDD box is set, because the offered concurrency options
                // depend on the disk type of the current download folder.
                RefreshConcurrentBoxForDisk();   // 按当前下载目录的磁盘类型给出并发选项
                OutDirBox.Text = _settings.OutDir;
                _lastDiskHintDir = _settings.OutDir;
                AutoCleanCheck.IsChecked = _settings.AutoClean;
                StrictVerifyCheck.IsChecked = _settings.StrictVerify;
                SyncMaxTotalSpeedBox();
                CloseActionBox.SelectedIndex = (int)_settings.OnCloseButton;
                ClipboardAutoParseCheck.IsChecked = _settings.ClipboardAutoParse;
                UseSystemProxyCheck.IsChecked = _settings.UseSystemProxy;
                // Any AltLinks of 2 or more shows as on; 1, 0 or a negative value shows as off.
                if (_settings.AltLinks >= 2) LinkPoolOnRadio.IsChecked = true;
                else LinkPoolOffRadio.IsChecked = true;
                SyncThemeRadios();
                SyncSpeedTierRadios();
                // Credential boxes are filled inside their own try, so a failure there does not
                // skip the status refreshes that follow.
                try
                {
                    SyncCredentialBox(PanKind.Uc);
                    SyncCredentialBox(PanKind.Aliyun);
                    SyncCredentialBox(PanKind.Xunlei);
                }
                catch { }
                RefreshUcRuntimeStatus();
                RefreshPanCards();
                RefreshPanStateList(false);
            }
            finally
            {
                _applyingSettings = false;
            }
            // 网络选项随设置落地：影响之后新建的所有 HTTP 客户端（重开生效）
            AllaVel.Core.Support.NetworkOptions.UseSystemProxy = _settings.UseSystemProxy;
            // Routes ShellLaunch's messages into this window's log.
            ShellLaunch.Log = new Action<string>(Log);
            RefreshPlayerStatus();
        }
    }
}
