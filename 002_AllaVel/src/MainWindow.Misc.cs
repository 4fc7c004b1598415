/*
 * Gathers the main window's support routines: waiting on and cleaning up copies saved into the
 * transit drive folder, keeping the system awake and speed text current while tasks run, deleting,
 * opening and revealing local download files, update notices, keeping the navigation list and tab
 * control in step, watching the clipboard for share links, fetching download links for the user's
 * own files, and queueing log lines for the UI. Cleanup of stored copies is passed to
 * _cleanupService, with this window serving as its IStoredCleanupHost. The clipboard listener
 * depends on AttachWindowHooks first installing the message hook on a live window handle. Most UI
 * handlers catch their own exceptions, so a failing step logs or does nothing instead of reaching
 * the dispatcher.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using AllaVel.DownloadEngine;
using AllaVel.Services;

namespace AllaVel
{
    partial class MainWindow
    {
        // ------------------ Transfer ------------------

        private async Task<List<string>> ResolveSavedFidsAsync(string toFid, List<string> fids)
        {
            // Polls the target folder until every requested fid shows up in its listing, for at
            // most six rounds. The extra waits add up to 1000+1500+2000+2500+3000 = 10000 ms.
            // Every path returns the same input list, so callers get back no more than a wait.
            // Without a transit client it returns at once.
            var cli = TransitClient;
            if (cli == null)
            {
                return fids;
            }

            var delays = new[] { 0, 1000, 1500, 2000, 2500, 3000 };
            for (var round = 0; round < delays.Length; round++)
            {
                if (round > 0)
                {
                    await Task.Delay(delays[round]);
                }

                // A failed listing counts as a missed round, so the loop goes on to the next
                // delay.
                try
                {
                    var entries = await cli.ListDirAsync(toFid, 1);
                    var existing = new HashSet<string>(entries.Select(it => it.Fid));
                    if (fids.All(f => existing.Contains(f)))
                    {
                        return fids;
                    }
                }
                catch
                {
                }
            }

            return fids;
        }

        private async Task<string> EnsureFolderAsync(string name)
        {
            // A plain name becomes a root-level path, e.g. "inbox" becomes "/inbox".
            var path = "/" + name;
            try
            {
                var cli = TransitClient;
                if (cli == null)
                {
                    return null;
                }

                // The cached folder fid is tied to the cookie string of the client that created
                // it. After the account changes, the owner no longer matches, and the folder is
                // looked up again instead of reusing a fid from another drive.
                var owner = cli.CookieStr ?? "";
                if (!string.IsNullOrEmpty(_share.TransitFolderFid) && _share.TransitFolderOwner == owner)
                {
                    return _share.TransitFolderFid;
                }

                // Looks the folder up first and creates it only when the lookup returns nothing. A
                // second run therefore reuses the existing folder instead of making a duplicate.
                var fid = await cli.PathFidAsync(path);
                if (string.IsNullOrEmpty(fid))
                {
                    fid = await cli.MkdirAsync(path);
                }

                // Only a non-empty fid is cached, so a failed mkdir leaves no cache entry and the
                // next call tries again.
                if (!string.IsNullOrEmpty(fid))
                {
                    _share.TransitFolderFid = fid;
                    _share.TransitFolderOwner = owner;
                }

                return fid;
            }
            catch (Exception ex)
            {
                LogDetail("中转文件夹处理失败: " + ex.Message);
                return null;
            }
        }

        private async Task CleanupTransferredAsync()
        {
            List<string> fids;
            // The pending list is copied and cleared under the lock, so two overlapping cleanups
            // cannot delete the same fids twice. From here on this call owns the snapshot.
            lock (_cleanupLock)
            {
                if (_pendingCleanupFids.Count == 0)
                {
                    return;
                }

                fids = new List<string>(_pendingCleanupFids);
                _pendingCleanupFids.Clear();
            }

            // When auto-clean is off, the snapshot has already been taken out of the pending list,
            // so those fids are kept on the drive and are not offered for cleanup again.
            if (!_settings.AutoClean)
            {
                LogDetail("已保留网盘转存文件 " + fids.Count + " 个（可在设置里关闭自动清理）");
                return;
            }

            // The copies are in the drive that saved them: the transit client (the share's own
            // client when the active account is another drive).
            var cli = TransitClient ?? _panAccount.Client;
            if (cli == null)
            {
                return;
            }

            try
            {
                // Deletes first and then purges the same fids from the recycle bin, so the copies
                // do not stay there taking up drive space.
                await cli.DeleteAsync(fids);
                await cli.PurgeRecycleAsync(fids);
                LogDetail("已清理网盘转存文件 " + fids.Count + " 个");
            }
            catch (Exception ex)
            {
                LogDetail("清理转存文件失败（不影响下载）: " + ex.Message);
            }
        }

        // ------------------ Task Status ------------------

        private void RefreshSleepGuard()
        {
            try
            {
                // Keeps the machine awake while any task is running or queued and is either in a
                // named phase or made progress within SleepGuardStaleMinutes. Example with a
                // 10-minute limit: a running task with no phase that last moved 12 minutes ago no
                // longer holds the guard.
                var now = DateTime.UtcNow;
                var staleAfter = TimeSpan.FromMinutes(SleepGuardStaleMinutes);
                SleepGuard.Set(_tasks.Any(t =>
                    (t.State == AllaVel.DownloadEngine.JobState.Running || t.State == AllaVel.DownloadEngine.JobState.Queued)
                    && (!string.IsNullOrEmpty(t.Phase) || now - t.LastProgressUtc < staleAfter)));
            }
            catch
            {
            }
        }

        private void RefreshStallIndicators()
        {
            try
            {
                if (_tasks.Count == 0)
                {
                    return;
                }

                // A task counts as stalled when it is running, has no named phase and has made no
                // progress for at least 3 seconds. Its speed text is refreshed even though no
                // progress event arrives to do it.
                var now = DateTime.UtcNow;
                foreach (var task in _tasks)
                {
                    if (task.State == AllaVel.DownloadEngine.JobState.Running && string.IsNullOrEmpty(task.Phase)
                        && (now - task.LastProgressUtc).TotalSeconds >= 3)
                    {
                        task.RefreshSpeedText();
                    }
                }
            }
            catch
            {
            }
        }

        // ------------------ Local Files ------------------

        private static long PathSizeSafe(string path)
        {
            // Returns a file's length, or the recursive total of all files under a directory. A
            // missing path or any outer error gives 0. A single unreadable file inside a directory
            // is skipped, so the total can come out low instead of failing.
            try
            {
                if (File.Exists(path))
                {
                    return new FileInfo(path).Length;
                }

                if (Directory.Exists(path))
                {
                    long total = 0;
                    foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            total += new FileInfo(file).Length;
                        }
                        catch
                        {
                        }
                    }

                    return total;
                }
            }
            catch
            {
            }

            return 0;
        }

        private void DeleteLocalFiles(string dest, string name)
        {
            // Runs up to 20 delete rounds, with 250 ms sleeps between them (at most 19 × 250 =
            // 4750 ms). The loop stops only after two rounds in a row find the destination and its
            // resume file gone, with no failures and nothing deferred to reboot. Any unclean round
            // resets that count, which covers files that a still-closing writer recreates just
            // after a round.
            var pendingReboot = 0;
            var failures = new List<string>();
            var cleanRounds = 0;
            for (var round = 0; round < 20; round++)
            {
                if (round > 0)
                {
                    Thread.Sleep(250);
                }

                // Failures are reset each round, so the final report lists only what the last
                // round could not remove.
                failures = new List<string>();
                DeleteRound(dest, out _, out pendingReboot, failures);
                if (!File.Exists(dest) && !File.Exists(dest + PartsPaths.ResumeSuffix) && failures.Count == 0 && pendingReboot == 0)
                {
                    cleanRounds++;
                    if (cleanRounds < 2)
                    {
                        continue;
                    }

                    break;
                }

                cleanRounds = 0;
            }

            try
            {
                // One last direct attempt at the resume sidecar, in case the rounds ran out while
                // it still existed.
                if (File.Exists(dest + PartsPaths.ResumeSuffix))
                {
                    File.Delete(dest + PartsPaths.ResumeSuffix);
                }
            }
            catch
            {
            }

            if (failures.Count == 0 && pendingReboot == 0)
            {
                LogFromWorker("已成功删除本地文件「" + name + "」");
                return;
            }

            // The message is built from whichever parts apply: how many items were deferred until
            // reboot, and how many failed, with their joined descriptions.
            LogFromWorker(string.Format("已删除本地文件「{0}」{1}{2}",
                name,
                pendingReboot > 0 ? "（" + pendingReboot + " 项正被占用，已登记为重启后删除）" : "",
                failures.Count > 0 ? "，" + failures.Count + " 项失败：" + string.Join("；", failures) : ""));
        }

        private static string NormalizeDir(string dir)
        {
            // Strips whitespace, then surrounding quotes, then whitespace again. For example, `
            // "D:\dl" ` becomes D:\dl before GetFullPath turns it into an absolute path. Text that
            // GetFullPath rejects is returned trimmed but otherwise unchanged.
            dir = (dir ?? "").Trim().Trim('"').Trim();
            if (dir.Length == 0)
            {
                return "";
            }

            try
            {
                return Path.GetFullPath(dir);
            }
            catch
            {
                return dir;
            }
        }

        private void OnOpenTaskFile(object sender, RoutedEventArgs e)
        {
            // The task comes from the row button's Tag, or from the context menu when the sender
            // is not a button.
            var item = (sender as Button)?.Tag as TaskItem ?? TaskFromMenu(sender);
            if (item != null)
            {
                OpenTaskFileCore(item);
            }
        }

        private void OpenTaskFileCore(TaskItem item)
        {
            var path = item?.Job?.Dest;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Two guards come before launching: the file must exist, and it must have at least one
            // byte. A zero-length file gets a dialog instead of being passed to the shell.
            if (!File.Exists(path))
            {
                Log("文件还没写盘，暂时打不开：" + path);
                return;
            }

            long length = 0;
            try
            {
                length = new FileInfo(path).Length;
            }
            catch
            {
            }

            if (length <= 0)
            {
                Log("这个文件目前是 0 字节，还没到能播放的程度：" + path);
                AppDialog.Show(this, "文件还没下到能播放的部分，所以现在打不开。\n等进度涨起来再点「播放」就可以了。", "暂时还播不了", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (item.State != AllaVel.DownloadEngine.JobState.Completed)
            {
                // Falls back to the on-disk length when the task reports no downloaded bytes, so
                // the priority window has a starting offset.
                var done = item.Done;
                if (done <= 0)
                {
                    done = length;
                }

                var sequential = IsSequentialStorageFor(item);
                var storageHint = sequential ? "文件按顺序写入，长度会随下载逐步增长。" : "文件已预分配成完整大小（长度不等于已下进度）。";
                var playHint = sequential ? "顺序写为保证进度真实，不做索引预写入；若视频索引在文件末尾，需等全部下完才能播放。" : "若视频索引（moov）在文件末尾，需要等它被优先写入后才能播 —— 这属于正常现象，稍等再试即可。";
                Log(string.Format("提示: 该文件还没下完（当前已下 {0} / {1}）。{2}{3}", Util.FormatSize(done), Util.FormatSize(item.Total), storageHint, playHint));
                try
                {
                    // Asks the scheduler to fetch the 64 MB (67108864 bytes) after the current
                    // position first, before the player is launched, so playback can read ahead
                    // while the download continues. A failure here is only logged, and the file is
                    // still opened.
                    if (_scheduler != null && _scheduler.SetPlaybackPriority(path, done, 64L * 1024 * 1024))
                    {
                        Log("已把播放位置往后的 64MB 设为最优先下载（边下边看）。");
                    }
                }
                catch (Exception ex)
                {
                    Log("设置播放优先级失败: " + ex.Message);
                }
            }

            try
            {
                if (!ShellLaunch.OpenFile(path))
                {
                    Log("打开失败（文件当前 " + Util.FormatSize(length) + "），请手动到下载目录查看：" + path);
                    AppDialog.Show(this, "无法打开文件，请手动到下载目录查看。\n\n" + path, "需要手动打开", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex)
            {
                Log("打开失败: " + ex.Message);
            }
        }

        private void OnLocateTaskFile(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.Tag as TaskItem ?? TaskFromMenu(sender);
            var path = item?.Job?.Dest;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // On success nothing else happens. On failure the path is copied to the clipboard, and
            // the advice depends on whether the error text contains the permission or denied
            // keywords.
            if (ShellReveal.Reveal(path, out var error))
            {
                return;
            }

            var reason = string.IsNullOrEmpty(error) ? "未知原因" : error;
            Log("定位失败：" + reason + "（" + path + "）");
            var copied = TryCopyToClipboard(path);
            var advice = reason.IndexOf("权限", StringComparison.Ordinal) >= 0 || reason.IndexOf("拒绝", StringComparison.Ordinal) >= 0
                ? "这是 Windows 的权限限制：程序运行在受管目录里，被当作低权限进程。\n把 AllaVel-download.exe 复制到普通目录（例如 D:\\AllaVel）再运行就能正常定位。"
                : "系统拒绝了资源管理器调用，请手动打开文件所在目录。";
            AppDialog.Show(this, "无法在资源管理器中定位该文件。\n\n" + advice + "\n\n文件完整路径（" + (copied ? "已复制到剪贴板" : "请手动复制") + "）：\n" + path, "无法定位文件", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Clipboard.SetText can throw when another process holds the clipboard open. That is
        /// reported as false so the dialog can tell the user to copy the path by hand.
        /// </summary>
        private static bool TryCopyToClipboard(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void OpenTaskFileByPath(string path)
        {
            if (!ShellLaunch.OpenFile(path))
            {
                Log("打开失败，请手动到下载目录查看：" + path);
            }
        }

        // ------------------ Updates ------------------

        private void OnUpdateFound(AllaVel.Services.GitHubRelease release)
        {
            try
            {
                // The release's asset size is passed through so the toast can show the download
                // size.
                if (release == null)
                {
                    return;
                }

                NotifyUpdateToast(release.Version, release.AssetSize);
            }
            catch
            {
            }
        }

        private void NotifyCachedUpdateIfAny()
        {
            try
            {
                // Uses the version cached in settings from an earlier check. The toast appears
                // only when that version parses and is strictly newer than the running one, and
                // the size is passed as 0 because it is not known here.
                if (_settings == null || !UpdateService.HasUpdate)
                {
                    return;
                }

                if (!AllaVel.Services.UpdateVersion.TryParse(_settings.UpdateLatestVersion, out var latest) || latest == null)
                {
                    return;
                }

                if (UpdateService.CurrentVersion != null && latest.CompareTo(UpdateService.CurrentVersion) <= 0)
                {
                    return;
                }

                NotifyUpdateToast(latest, 0);
            }
            catch
            {
            }
        }

        private void NotifyUpdateToast(AllaVel.Services.UpdateVersion version, long assetSize)
        {
            if (version == null)
            {
                return;
            }

            // Each version text is announced once while _updateNotifiedVersion holds it, so the
            // live check and the cached check do not both show a toast for the same release. An
            // empty version text is never treated as already announced.
            var text = version.ToString();
            if (!string.IsNullOrEmpty(text) && text == _updateNotifiedVersion)
            {
                return;
            }

            _updateNotifiedVersion = text;
            // A size of 0 or less leaves the size suffix out of the toast text.
            var sizeText = assetSize > 0 ? "，" + Util.FormatSize(assetSize) : "";
            NotifyToast.Show("发现新版本 v" + text, "打开「关于 → 检查更新」查看更新说明并下载" + sizeText, null);
            Log("发现新版本 v" + text + " — 可在「关于」页点击「检查更新」。");
        }

        private static void TryDeletePath(string path)
        {
            try
            {
                // Directories are removed recursively. Any error, such as a locked file, is
                // swallowed and the path is left as it is.
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        private static RenderTargetBitmap CaptureRoot(FrameworkElement rootEl, double scale = 1d)
        {
            // Renders the element at its physical pixel size. For example, 800×600 DIPs at 150%
            // DPI with scale 1 give a 1200×900 bitmap tagged 144 DPI. Each side is at least 1
            // pixel, because RenderTargetBitmap rejects a zero size, which an element that has not
            // been laid out would produce.
            var dpi = VisualTreeHelper.GetDpi(rootEl);
            var scaleX = dpi.DpiScaleX * scale;
            var scaleY = dpi.DpiScaleY * scale;
            var width = Math.Max(1, (int)Math.Ceiling(rootEl.ActualWidth * scaleX));
            var height = Math.Max(1, (int)Math.Ceiling(rootEl.ActualHeight * scaleY));
            var bitmap = new RenderTargetBitmap(width, height, 96d * scaleX, 96d * scaleY, PixelFormats.Pbgra32);
            bitmap.Render(rootEl);
            return bitmap;
        }

        // ------------------ Output Directory ------------------

        private void OnBrowseOutDir(object sender, RoutedEventArgs e)
        {
            // The dialog starts at the current output directory. On OK, the choice is written into
            // OutDirBox and ApplySettings stores it.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = _settings.OutDir })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    OutDirBox.Text = dialog.SelectedPath;
                    ApplySettings();
                }
            }
        }

        private bool IsSequentialStorageFor(TaskItem item)
        {
            return false;
        }

        private void OnOpenOutDir(object sender, RoutedEventArgs e)
        {
            // Prefers the text box, which may hold an edit not yet applied, and falls back to the
            // saved setting. A missing folder is created before it is opened.
            var dir = (OutDirBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(dir))
            {
                dir = _settings.OutDir;
            }

            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    LogDetail("下载目录不存在，已创建: " + dir);
                }

                if (!ShellLaunch.OpenFolder(dir))
                {
                    Log("打不开下载目录，请手动打开：" + dir);
                    AppDialog.Show(this, "无法打开下载目录。\n\n请手动复制下方路径到资源管理器：\n\n" + dir, "需要手动打开", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex)
            {
                LogDetail("打开下载目录失败: " + ex.Message);
            }
        }

        // ------------------ Navigation ------------------

        private void OnNavSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The two selection handlers mirror each other. Setting the other control's index
            // fires that control's handler, which sees _syncingNav and returns, so the two never
            // bounce back and forth. The flag is cleared in finally, and a return inside the try
            // skips the log refresh, which runs only after an index was actually passed across.
            if (_syncingNav)
            {
                return;
            }

            try
            {
                var idx = NavList.SelectedIndex;
                if (idx < 0 || idx == Tabs.SelectedIndex)
                {
                    return;
                }

                _syncingNav = true;
                Tabs.SelectedIndex = idx;
            }
            catch
            {
                // ignore
            }
            finally
            {
                _syncingNav = false;
            }

            // Log lines that arrived while another tab was showing are flushed when the user
            // switches tabs.
            RefreshLogViewIfStale();
        }

        private void OnTabsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingNav)
            {
                return;
            }

            try
            {
                var idx = Tabs.SelectedIndex;
                if (idx < 0 || idx == NavList.SelectedIndex)
                {
                    return;
                }

                _syncingNav = true;
                NavList.SelectedIndex = idx;
            }
            catch
            {
                // ignore
            }
            finally
            {
                _syncingNav = false;
            }

            RefreshLogViewIfStale();
        }

        private void RefreshLogViewIfStale()
        {
            try
            {
                // Calls FlushLogs only when _logViewDirty is set, so switching tabs with no new
                // log lines does no work.
                if (_logViewDirty)
                {
                    FlushLogs();
                }
            }
            catch
            {
            }
        }

        // ------------------ Stored Cleanup ------------------

        private void TrackItemForDest(string dest, DownloadItem item)
        {
            // The stored-copy helpers below pass straight through to _cleanupService. The explicit
            // IStoredCleanupHost members give that service access to the window's providers, login
            // state, settings and log.
            _cleanupService.TrackItemForDest(dest, item);
        }

        private void NoteStored(DownloadItem item, AllaVel.Core.Api.PanKind kind, string storedId)
        {
            _cleanupService.NoteStored(item, kind, storedId);
        }

        private Task CleanupStoredForDestAsync(string dest)
        {
            return _cleanupService.CleanupStoredForDestAsync(dest);
        }

        private Task SweepStaleStoredAsync()
        {
            return _cleanupService.SweepStaleStoredAsync();
        }

        AllaVel.Core.Api.IPanProvider IStoredCleanupHost.ResolveProvider(AllaVel.Core.Api.PanKind kind)
        {
            return ResolveProviderForCleanup(kind);
        }

        bool IStoredCleanupHost.IsLoggedInAny => IsLoggedInAny;

        /// <summary>
        /// With no settings loaded, cleanup defaults to on.
        /// </summary>
        bool IStoredCleanupHost.AutoClean => _settings == null || _settings.AutoClean;

        void IStoredCleanupHost.LogDetail(string msg)
        {
            LogDetail(msg);
        }

        private AllaVel.Core.Api.IPanProvider ResolveProviderForCleanup(AllaVel.Core.Api.PanKind kind)
        {
            // Prefers the active account's own provider when its kind matches, then a cached
            // provider, and creates a new one only as a last resort. A creation error gives null,
            // so the cleanup service can skip that kind instead of failing.
            if (_panAccount.OwnProvider != null && _panAccount.ActiveKind == kind)
            {
                return _panAccount.OwnProvider;
            }

            if (_panAccount.ProviderCache != null && _panAccount.ProviderCache.TryGetValue(kind, out var cached) && cached != null)
            {
                return cached;
            }

            try
            {
                return CreateProviderFor(kind);
            }
            catch
            {
                return null;
            }
        }

        // ------------------ Window Hooks & Clipboard ------------------

        private void AttachWindowHooks()
        {
            try
            {
                // The handle is zero until the window's native source exists. The hook is
                // installed only once per handle, and _hooksOnHwnd is set only after AddHook
                // succeeds, so a failed attempt or a recreated handle is retried on the next call.
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }

                if (hwnd == _hooksOnHwnd)
                {
                    return;
                }

                var hooked = false;
                try
                {
                    var source = HwndSource.FromHwnd(hwnd);
                    if (source != null)
                    {
                        source.AddHook(WndProc);
                        hooked = true;
                    }
                }
                catch (Exception ex)
                {
                    LogDetail("窗口消息钩子安装失败，句柄重建后重试: " + ex.Message);
                }

                if (!hooked)
                {
                    return;
                }

                _hooksOnHwnd = hwnd;
                // The clipboard listener needs the hooked handle, so it is applied only after the
                // message hook is in place.
                ApplyClipboardListener();
            }
            catch (Exception ex)
            {
                LogDetail("窗口消息钩子安装失败: " + ex.Message);
            }
        }

        private void ApplyClipboardListener()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }

                // Works like a small state machine. If the listener is wanted and already on this
                // handle, or not wanted and not registered, nothing happens. Otherwise any old
                // registration, possibly on an earlier handle, is removed, and a new one is added
                // only when enabled.
                var enabled = _settings.ClipboardAutoParse;
                if (enabled && _clipboardHookHwnd == hwnd)
                {
                    return;
                }

                if (!enabled && _clipboardHookHwnd == IntPtr.Zero)
                {
                    return;
                }

                if (_clipboardHookHwnd != IntPtr.Zero)
                {
                    NativeMethods.RemoveClipboardFormatListener(_clipboardHookHwnd);
                    _clipboardHookHwnd = IntPtr.Zero;
                }

                if (!enabled)
                {
                    return;
                }

                // _clipboardHookHwnd is recorded only on success. A failed registration leaves it
                // at zero, so the next call tries again, and the last Win32 error code is written
                // to the log.
                if (NativeMethods.AddClipboardFormatListener(hwnd))
                {
                    _clipboardHookHwnd = hwnd;
                }
                else
                {
                    LogDetail("剪贴板监听开启失败（Win32 错误码 " + Marshal.GetLastWin32Error() + "），复制分享链接不会自动解析。");
                }
            }
            catch (Exception ex)
            {
                LogDetail("剪贴板监听设置失败: " + ex.Message);
            }
        }

        private void OnClipboardAutoParseChanged(object sender, RoutedEventArgs e)
        {
            // Ignores checkbox changes made while settings are being loaded into the UI, so
            // loading does not save the settings or toggle the listener.
            if (_applyingSettings)
            {
                return;
            }

            try
            {
                var enabled = ClipboardAutoParseCheck.IsChecked.GetValueOrDefault();
                _settings.ClipboardAutoParse = enabled;
                SettingsStore.Save(_settings);
                ApplyClipboardListener();
                Log(enabled ? "已开启剪贴板监听：复制网盘分享链接会自动解析。" : "已关闭剪贴板监听。");
                if (!enabled)
                {
                    // Forgetting the last share key means that after turning the listener back on,
                    // copying the same link again is parsed instead of being skipped as a repeat.
                    _clipboardLastShareKey = null;
                }
            }
            catch (Exception ex)
            {
                LogDetail("剪贴板设置保存失败: " + ex.Message);
            }
        }

        private void OnClipboardChanged()
        {
            try
            {
                // Clipboard events are ignored while the app is exiting or when the setting is
                // off.
                if (_exiting)
                {
                    return;
                }

                if (!_settings.ClipboardAutoParse)
                {
                    return;
                }

                var text = TryReadClipboardText();
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                var shareRef = AllaVel.Providers.Shared.PanUrlParser.Parse(text);
                if (shareRef == null || string.IsNullOrEmpty(shareRef.ShareId))
                {
                    return;
                }

                // Repeat copies are detected by the provider kind plus the share id. Copying the
                // same share a second time, even inside different surrounding text, does not parse
                // it again.
                var key = shareRef.Kind + ":" + shareRef.ShareId;
                if (string.Equals(key, _clipboardLastShareKey, StringComparison.Ordinal))
                {
                    return;
                }

                _clipboardLastShareKey = key;
                FillAndParse(shareRef.RawUrl, shareRef.Passcode);
            }
            catch (Exception ex)
            {
                // Logging is wrapped again so that an error while writing the message cannot
                // escape this handler.
                try
                {
                    Log("剪贴板自动解析失败: " + ex.Message);
                }
                catch
                {
                }
            }
        }

        private static bool IsUrlChar(char c)
        {
            // Accepts only ASCII letters and digits plus the RFC 3986 reserved and unreserved
            // punctuation and '%'. Any non-ASCII character counts as not part of a URL.
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
            {
                return true;
            }

            return "-._~:/?#[]@!$&'()*+,;=%".IndexOf(c) >= 0;
        }

        private static bool IsQuarkHost(string url)
        {
            try
            {
                // Only absolute http or https URLs qualify. The host must be quark.cn itself or
                // end in ".quark.cn", so a host like notquark.cn does not match.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    return false;
                }

                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    return false;
                }

                var host = uri.Host;
                return host.Equals("quark.cn", StringComparison.OrdinalIgnoreCase)
                    || host.EndsWith(".quark.cn", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static string TryReadClipboardText()
        {
            // The clipboard can be briefly held open by another process, which makes these calls
            // throw. Up to six attempts are made, with 20 ms pauses after each failure (at most
            // 120 ms). Content that is not text returns null at once, without retrying.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    if (!Clipboard.ContainsText())
                    {
                        return null;
                    }

                    return Clipboard.GetText();
                }
                catch (Exception)
                {
                    Thread.Sleep(20);
                }
            }

            return null;
        }

        private void FillAndParse(string url, string passcode)
        {
            try
            {
                // Switches to share mode and the first tab before filling in the link. If that
                // switch throws, the link and passcode are still filled in and parsed.
                if (!ShareModeRadio.IsChecked.GetValueOrDefault())
                {
                    ShareModeRadio.IsChecked = true;
                }

                Tabs.SelectedIndex = 0;
            }
            catch
            {
            }

            LinkBox.Text = url;
            // Puts the caret at the end so the whole link is visible. A null passcode clears the
            // passcode box.
            LinkBox.CaretIndex = url.Length;
            PassBox.Text = passcode ?? "";
            LogDetail("剪贴板里发现网盘分享链接，自动解析…");
            // Starts parsing through the same handler as the Parse button, with null sender and
            // event arguments.
            OnParseClick(null, null);
        }

        // ------------------ Own Links ------------------

        private async Task<IReadOnlyList<AllaVel.Core.Models.DownloadLink>> OwnLinksAsync(IList<AllaVel.Core.Api.PanFileEntry> files)
        {
            // An empty or null file list returns an empty result without any network call.
            if (files == null || files.Count == 0)
            {
                return new List<AllaVel.Core.Models.DownloadLink>();
            }

            var targets = new List<AllaVel.Core.Models.LinkTarget>(files.Count);
            foreach (var file in files)
            {
                // A null token or name is sent as an empty string, so the link gateway never
                // receives nulls.
                targets.Add(new AllaVel.Core.Models.LinkTarget { Fid = file.Fid, Token = file.Token ?? "", Name = file.Name ?? "" });
            }

            if (OwnIsQuarkLike)
            {
                // Accounts that work like Quark fetch links through the account's client. All
                // other drives need OwnProvider and throw a readable InvalidOperationException
                // when it is missing.
                return await AllaVel.Providers.Shared.LinkFetchGateway.FetchQuarkOwnAsync(_panAccount.Client, targets, CancellationToken.None).ConfigureAwait(true);
            }

            if (_panAccount.OwnProvider == null)
            {
                throw new InvalidOperationException(ActivePanDisplayName + " 客户端未就绪，请重新登录。");
            }

            var links = await AllaVel.Providers.Shared.LinkFetchGateway.FetchProviderOwnAsync(_panAccount.OwnProvider, targets, CancellationToken.None).ConfigureAwait(true);
            // Runs after the fetch, so whatever token the provider holds after the call is saved.
            // The continuations resume on the captured context because of ConfigureAwait(true).
            PersistProviderToken();
            return links;
        }

        // ------------------ Log Queue ------------------

        private void EnqueueLog(string msg, bool detail)
        {
            try
            {
                var line = DateTime.Now.ToString("HH:mm:ss") + "  " + msg;
                // Lines that start with the repeat-summary prefix are forced to Trace level. Every
                // other line is classified from its text and the detail flag.
                var level = msg != null && msg.StartsWith("（同类", StringComparison.Ordinal)
                    ? AllaVel.Core.Support.LogLevel.Trace
                    : AllaVel.Core.Support.LogClassify.Of(msg, detail);
                var trace = level == AllaVel.Core.Support.LogLevel.Trace;
                // The file log gets every line before the UI queue cap is checked, so the file
                // stays complete even when the screen stops showing new lines.
                FileLog.Write(level, line);
                if (_logQueue.Count >= MaxQueuedLogLines)
                {
                    // Interlocked.Exchange lets only the first caller that finds the queue full
                    // add the warning line, so it appears once. That warning can take the queue
                    // one line past MaxQueuedLogLines.
                    if (Interlocked.Exchange(ref _logQueueOverflowNotified, 1) == 0)
                    {
                        _logQueue.Enqueue(new LogLine
                        {
                            Text = DateTime.Now.ToString("HH:mm:ss") + "  [警告] 界面日志过多，已暂停显示新行（完整日志仍在 AllaVel.log 与诊断包里）",
                            Detail = false,
                            Trace = false
                        });
                    }

                    return;
                }

                _logQueue.Enqueue(new LogLine { Text = line, Detail = detail, Trace = trace });
            }
            catch
            {
            }
        }

        // ------------------ Enqueue ------------------

        private bool BeginEnqueue(Button btn)
        {
            // A second click while an enqueue is running becomes a cancel request, and false tells
            // the caller not to start a new run. A button that is already busy is refused as well.
            // True means the caller owns _enqueueCts and must continue.
            if (_enqueueCts != null)
            {
                RequestCancelEnqueue();
                return false;
            }

            if (btn != null && _busyButtons.Contains(btn))
            {
                return false;
            }

            _enqueueCts = new CancellationTokenSource();
            _enqueueBusyBtn = btn;
            if (btn != null)
            {
                BeginBusy(btn, EnqueueBusyText, true);
            }

            return true;
        }

        private void RequestCancelEnqueue()
        {
            try
            {
                LogDetail("正在终止入队…");
                // Besides cancelling the token, the busy button is relabelled and made
                // click-through. This blocks repeated clicks while the running enqueue winds down.
                _enqueueCts?.Cancel();
                if (_enqueueBusyBtn != null && _busyButtons.Contains(_enqueueBusyBtn))
                {
                    _enqueueBusyBtn.Content = UiBusy.BuildContent("正在终止…", _enqueueBusyBtn);
                    _enqueueBusyBtn.IsHitTestVisible = false;
                }
            }
            catch
            {
            }
        }

        // ------------------ Link Box (Pane) ------------------

        private void OnClearLinkBox(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Focus goes back to the box so the user can paste the next link straight away.
                LinkBox.Clear();
                LinkBox.Focus();
            }
            catch
            {
            }
        }

        private void OnLinkBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                // Replaces the pasted text with just the share URL, so surrounding prose never
                // lands in the link box. If no URL can be found, the paste goes through unchanged.
                if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
                {
                    return;
                }

                var text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                var m = Regex.Match(text, @"https?://[^\s""'<>）】\]]+");
                string? url = null;
                if (m.Success && m.Value.IndexOf("/s/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    url = m.Value;
                }
                else
                {
                    // Otherwise the share parser's PwdId is used to rebuild the standard share
                    // URL.
                    var p = AllaVel.Providers.Shared.ShareUrlParser.Parse(text);
                    if (!string.IsNullOrEmpty(p.PwdId))
                    {
                        url = "https://pan.quark.cn/s/" + p.PwdId;
                    }
                }

                if (string.IsNullOrEmpty(url))
                {
                    return;
                }

                e.DataObject = new DataObject(DataFormats.UnicodeText, url);
                var passcode = "";
                // The passcode is taken from the share parser first, then from the generic pan
                // parser.
                var u = AllaVel.Providers.Shared.ShareUrlParser.Parse(text);
                if (!string.IsNullOrEmpty(u.Passcode))
                {
                    passcode = u.Passcode;
                }
                else
                {
                    var generic = AllaVel.Providers.Shared.PanUrlParser.Parse(text);
                    if (generic != null && !string.IsNullOrEmpty(generic.Passcode))
                    {
                        passcode = generic.Passcode;
                    }
                }

                // Fills the passcode only when the box is empty, so a code the user already typed
                // is not overwritten.
                if (!string.IsNullOrEmpty(passcode) && string.IsNullOrEmpty(PassBox.Text.Trim()))
                {
                    PassBox.Text = passcode;
                }
            }
            catch
            {
            }
        }

        // ------------------ Xunlei Login Record ------------------

        private string ConsumeXunleiRecord(string record)
        {
            // A record that does not parse is returned unchanged, and settings are left alone.
            if (!AllaVel.Providers.Xunlei.XunleiProtocol.TryParseRecord(record, out var cleaned, out var refreshToken, out var sub, out var deviceId, out var captchaToken))
            {
                return record;
            }

            // Each field overwrites its setting only when non-empty, so values stored earlier are
            // kept when this record lacks them. Settings are not saved here.
            if (!string.IsNullOrEmpty(refreshToken))
            {
                _settings.XunleiWebRefreshToken = refreshToken;
            }

            if (!string.IsNullOrEmpty(sub))
            {
                _settings.XunleiWebSub = sub;
            }

            if (!string.IsNullOrEmpty(deviceId))
            {
                _settings.XunleiWebDeviceId = deviceId;
            }

            if (!string.IsNullOrEmpty(captchaToken))
            {
                _settings.XunleiCaptchaToken = captchaToken;
            }

            if (!string.IsNullOrEmpty(refreshToken))
            {
                LogDetail("[登录] 迅雷网页登录已取到 refresh_token，之后可自动续期，无需反复扫码。");
            }
            else
            {
                LogDetail("[登录] 迅雷网页登录未取到 refresh_token（网页可能尚未完成登录），到期后需重新扫码。");
            }

            // The cleaned record is returned to the caller in place of the raw input.
            return cleaned;
        }

        // ------------------ Directory Fetch (selective) ------------------

        /// <summary>
        /// Fetches a directory page (logged-in 'Own' listing or share listing).
        /// Routes to OwnListDirPageAsync, FetchOtherPanDirPageAsync, or ShareClient based on mode.
        /// </summary>
        private Task<AllaVel.Providers.Quark.QuarkClient.DirPage> FetchDirPageAsync(string fid, int page)
        {
            if (!ShareMode)
            {
                return OwnListDirPageAsync(fid, page);
            }

            if (UsesProvider)
            {
                return FetchOtherPanDirPageAsync(fid, page);
            }

            // The share listing reads PwdId and Stoken from _share, so the share must already have
            // been opened before a page is fetched here.
            return ShareClient.ShareDetailPageAsync(_share.PwdId, _share.Stoken, fid, page, CancellationToken.None);
        }

    }
}
