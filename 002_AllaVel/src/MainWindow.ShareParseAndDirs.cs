/*
 * Parses a pasted share link or share command and lets the user browse and act on the files in it.
 * Quark and UC links, and input no parser recognises, go through the stoken path in
 * ParseShareCoreAsync; other recognised services go to ParseOtherPanAsync. Both reset the share
 * state, clear the link, directory and size caches, wrap the work in BeginBusy/SetBusy, and then
 * call LoadDirAsync. EnterFolder, OnUp and the breadcrumb handlers share _curFid, _fidStack and
 * _pathList: each one first changes that navigation state and then loads the directory. Directory
 * listings are cached per key and guarded by _dirLoadToken, and folder sizes are filled in by a
 * background queue with a budget.
 */
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.Providers;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;

using AllaVel.Services;
using System;
using AllaVel.Core.Api;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using LinkTarget = AllaVel.Core.Models.LinkTarget;

namespace AllaVel
{
    public partial class MainWindow : Window, IStoredCleanupHost
    {
        // 分享模式：解析一个分享链接，进子目录浏览、选文件下载。
        #region 分享模式：解析分享链接、浏览目录
        private async System.Threading.Tasks.Task ParseShareCoreAsync(bool alreadyBusy = false)
        {
            string raw = LinkBox.Text.Trim();
            // Empty input returns before any share state is touched, so the previous share and its
            // caches stay as they were.
            if (string.IsNullOrEmpty(raw)) { Log("请先粘贴分享链接"); NoticeParse("请输入分享链接或口令"); return; }
            if (ShareModeRadio != null && ShareModeRadio.IsChecked != true) ShareModeRadio.IsChecked = true;
            PanShareRef linkRef = PanUrlParser.Parse(raw);
            // A null result from PanUrlParser falls through to the Quark/UC path together with
            // Quark and UC links; only other recognised services take the provider route.
            if (linkRef != null && linkRef.Kind != PanKind.Quark && linkRef.Kind != PanKind.Uc)
            {
                await ParseOtherPanAsync(linkRef, alreadyBusy);
                return;
            }
            // Unrecognised input is treated as Quark. For example, a bare share command with no
            // URL reaches the command handling below with Kind set to Quark.
            PanKind shareKind = linkRef != null ? linkRef.Kind : PanKind.Quark;
            _share.Kind = shareKind;
            _share.ShareRef = null;
            // The provider left over from a non-Quark share is dropped here, and any exception
            // from Dispose is ignored so it cannot stop the new parse.
            if (_share.Provider != null)
            {
                try { _share.Provider.Dispose(); } catch { }
                _share.Provider = null;
            }
            ShareUrlInfo info = ShareUrlParser.Parse(raw);
            // Both a share command and input with no share ID are handed to
            // ParseShareCommandAsync, and this method then returns without entering the busy
            // section.
            if (info.IsKouling) { Log("识别到夸克口令（/~" + info.Kouling + "~:/），正在换成分享链接…"); await ParseShareCommandAsync(raw); return; }
            if (string.IsNullOrEmpty(info.PwdId))
            { Log("没能从输入里认出分享 ID，按口令处理。"); await ParseShareCommandAsync(raw); return; }
            // The passcode typed in the box wins over the one carried in the link. For example, an
            // empty box and a link passcode of "ab12" give pc = "ab12".
            string pc = string.IsNullOrEmpty(PassBox.Text.Trim()) ? info.Passcode : PassBox.Text.Trim();
            if (!string.IsNullOrEmpty(info.Passcode) && PassBox.Text.Trim() != info.Passcode) PassBox.Text = info.Passcode; // 链接里带的提取码回填框里
            _share.PwdId = info.PwdId;
            _share.ShareUrl = LinkBox != null ? LinkBox.Text.Trim() : null;
            _share.Passcode = pc;
            // 解析新的分享时，作废上一份分享的各种缓存
            _linkCache.Clear(); _dirCache.Clear(); _dirSizeCache.Clear();
            // A dedicated client is built only when the logged-in account client is missing or
            // belongs to another service. Otherwise _share.Client stays null after being disposed.
            // The cookie is chosen by share kind, and a null cookie becomes "".
            if (_share.Client != null) { try { _share.Client.Dispose(); } catch { } _share.Client = null; }
            if (_panAccount.Client == null || _panAccount.Client.Kind != shareKind)
            {
                string ck = shareKind == PanKind.Uc ? (_settings.UcCookie ?? "") : (_settings.Cookie ?? "");
                _share.Client = new AllaVel.Providers.Quark.QuarkClient(ck, shareKind);
            }
            // 调用方已 BeginBusy 时跳过，由外层统一 EndBusy
            long tk0 = BusyClock();
            bool ownsBusy = !alreadyBusy;
            if (ownsBusy && !BeginBusy(ParseBtn, "解析中")) return;
            SetBusy(true);
            try
            {
                // Without a stoken nothing can be listed. An empty result reports the failure and
                // returns, and finally still clears the busy state.
                _share.Stoken = await ShareClient.GetStokenAsync(info.PwdId, pc);
                if (string.IsNullOrEmpty(_share.Stoken))
                { Log("获取分享凭证失败（可能需登录或提取码错误）"); NoticeParse("链接已失效或网络故障"); NoticeNeedLogin("获取分享凭证失败，可能需要登录或提取码不对"); NotifyIfHidden("自动解析失败", "获取分享凭证失败，可能需要登录，或分享提取码不正确。"); return; }
                ResetNav();
                // _share.StartFid is normalised to "0" when the link has no start folder, while
                // _curFid keeps the raw value from the link.
                _curFid = info.StartFid; _share.StartFid = string.IsNullOrEmpty(info.StartFid) ? "0" : info.StartFid;
                await LoadDirAsync(_curFid);
                Log("解析成功。双击文件夹进入子目录；选中文件后点「下载选中」即可下载（多选用 Shift / Ctrl+点击，或右键该行）。");
                RecordShareHistory(info.PwdId, pc, info.StartFid, null);
                TryDrillToFavoriteTarget();
                // An empty current directory is reported with the same notice as a dead link,
                // although the tray message explains that the files may sit in subfolders.
                if (_files.Count == 0) NoticeParse("链接已失效或网络故障"); else NoticeParse("解析成功，共 " + _files.Count + " 个文件");
                NotifyIfHidden("已解析剪贴板里的分享链接", _files.Count > 0 ? ("共 " + _files.Count + " 个文件。双击托盘图标打开窗口即可下载。") : "该分享的当前目录是空的（文件可能在子目录里）。双击托盘图标打开窗口查看。");
            }
            catch (PasscodeRequiredException pre) { string t = string.IsNullOrEmpty(pre.ShareTitle) ? "" : "：" + pre.ShareTitle; Log("该分享需要提取码" + t + "，请在提取码框填写后重试"); NoticeParse("该分享需要提取码，请在提取码框填写后重试"); try { if (PassBox != null) PassBox.Focus(); } catch { } }
            catch (Exception ex) { Log("解析失败: " + ex.Message); NoticeParse("链接已失效或网络故障"); NotifyIfHidden("自动解析失败", ex.Message); }
            finally { SetBusy(false); if (ownsBusy) await EndBusyAsync(ParseBtn, tk0); }
        }

        // 当前账号网盘之外的分享（阿里云盘等）：走对应客户端解析
        private async System.Threading.Tasks.Task ParseOtherPanAsync(PanShareRef shareRef, bool alreadyBusy = false)
        {
            string panName = PanUrlParser.DisplayNameOf(shareRef.Kind);
            IPanProvider client;
            // If the client cannot be created, the method logs and returns before the busy state
            // or any _share field is changed.
            try { client = CreateProviderFor(shareRef.Kind); }
            catch (Exception ex) { Log(panName + "客户端创建失败: " + ex.Message); return; }
            // The new client is never stored on this path, so it is disposed here. For Aliyun
            // Drive a background token renewal is started and the user must press Parse again
            // afterwards.
            if (!client.IsLoggedIn)
            {
                if (shareRef.Kind == PanKind.Ali)
                {
                    client.Dispose();
                    TryAutoRenewAliyunCredential("解析时缺少可用令牌");
                    Log("阿里云盘令牌已过期，正在后台自动续期；完成后请再点一次「解析」。");
                    return;
                }
                string hint = PanProviderRegistry.CredentialHint(shareRef.Kind);
                Log(panName + "尚未配置登录凭证（需要：" + hint + "）。");
                NoticeNeedLogin("还没登录" + panName + "，已切到登录页", true);
                client.Dispose();
                return;
            }
            // The previous provider is replaced only after the login check passes, so a failed
            // check leaves the earlier share's provider in place.
            _share.Provider?.Dispose();
            _share.Provider = client;
            _share.Kind = shareRef.Kind;
            _share.ShareRef = shareRef;
            // 提取码：输入框的值优先
            string pc = (PassBox?.Text ?? "").Trim();
            if (!string.IsNullOrEmpty(pc)) shareRef.Passcode = pc;
            else if (!string.IsNullOrEmpty(shareRef.Passcode) && PassBox != null) PassBox.Text = shareRef.Passcode;
            _share.Passcode = shareRef.Passcode ?? "";
            _share.PwdId = shareRef.ShareId ?? "";
            _share.ShareUrl = LinkBox != null ? LinkBox.Text.Trim() : null;
            // The stoken is cleared so that a value from an earlier Quark/UC share does not carry
            // over to this provider share.
            _share.Stoken = "";
            _linkCache.Clear(); _dirCache.Clear(); _dirSizeCache.Clear();
            long tk0 = BusyClock();
            bool ownsBusy = !alreadyBusy;
            if (ownsBusy && !BeginBusy(ParseBtn, "解析中")) return;
            SetBusy(true);
            try
            {
                ResetNav();
                // The browsing root depends on the service. Aliyun Drive always starts at "root",
                // and Xunlei starts at "", whatever start folder the link names.
                _curFid = RootShareFidOf(shareRef.Kind, shareRef.StartFid);
                _share.StartFid = _curFid;
                await LoadDirAsync(_curFid);
                bool noSave = LinkRoutePolicy.SupportsNoSaveDirectLink(shareRef.Kind);
                Log("解析成功（" + panName + (noSave ? "，支持免转存" : "，下载时自动转存") + "）。双击文件夹进入子目录；选中文件后点「下载选中」即可下载。");
                // History stores the link's own start folder, or "0" when it has none, and not the
                // root fid used for browsing. For example, an Aliyun Drive share is browsed from
                // "root" but recorded with "0".
                RecordShareHistory(shareRef.ShareId, _share.Passcode, string.IsNullOrEmpty(shareRef.StartFid) ? "0" : shareRef.StartFid, null);
                TryDrillToFavoriteTarget();
                if (_files.Count == 0) NoticeParse("链接已失效或网络故障"); else NoticeParse("解析成功，共 " + _files.Count + " 个文件");
                NotifyIfHidden("已解析 " + panName + " 分享", _files.Count > 0 ? ("共 " + _files.Count + " 个文件。双击托盘图标打开窗口即可下载。") : "该分享的当前目录是空的（文件可能在子目录里）。");
            }
            catch (Exception ex)
            {
                Log(panName + "解析失败: " + ex.Message);
                NoticeParse("链接已失效或网络故障");
                NotifyIfHidden(panName + "解析失败", ex.Message);
                // Any parse failure on Aliyun Drive also triggers a token renewal, in case an
                // expired token was the cause.
                if (shareRef.Kind == PanKind.Ali)
                    TryAutoRenewAliyunCredential("解析失败：" + ex.Message);
            }
            finally { SetBusy(false); if (ownsBusy) await EndBusyAsync(ParseBtn, tk0); }
        }

        /// <summary>分享解析的根 fid：各家格式各不相同。</summary>
        private static string RootShareFidOf(PanKind kind, string startFid)
        {
            // 夸克/UC：根目录 fid "0"，直分享子目录时用其 fid
            if (LinkRoutePolicy.ChannelOf(kind) == LinkChannel.Quark) return string.IsNullOrEmpty(startFid) ? "0" : startFid;
            // Only the Quark channel honours a start folder. Every other kind ignores startFid and
            // maps to a fixed root, with "0" as the fallback for unlisted kinds.
            return kind switch
            {
                // 阿里：根目录用 "root"
                PanKind.Ali => "root",
                // 迅雷：分享根用空
                PanKind.Xunlei => "",
                _ => "0"
            };
        }

        // 在一段文字里找夸克 / UC 的分享链接（剪贴板监听用）：找包含 "/s/" 的 http(s) 地址，截掉后面跟着的文字，
        // 是夸克/UC 官方域名才要。找到就返回链接，没找到返回 null。
        private static string FindQuarkShareUrl(string text)
        {
            // Text longer than MaxClipboardScanChars is rejected as a whole without being scanned,
            // which bounds the regex work on large clipboard contents.
            if (string.IsNullOrEmpty(text) || text.Length > MaxClipboardScanChars) return null;
            foreach (Match m in ClipboardUrlRx.Matches(text))
            {
                string u = m.Value;
                if (u.IndexOf("/s/", StringComparison.OrdinalIgnoreCase) < 0) continue;   // 得含 "/s/"（夸克/UC 分享链接的格式）
                int k = 0; while (k < u.Length && IsUrlChar(u[k])) k++;  // 只保留 URL 常用字符，后面的文字截掉
                // Trailing sentence punctuation is trimmed, so a link that ends a sentence loses
                // its final full stop or comma.
                u = u.Substring(0, k).TrimEnd('.', ',', ';', '!', '?');
                // The first candidate on a Quark/UC host is returned, and any later links in the
                // text are ignored.
                if (IsQuarkHost(u)) return u;
            }
            return null;
        }

        // 进入子文件夹
        private async void EnterFolder(ShareFileItem dir)
        {
            if (_loadingDir) return;   // 目录加载中不导航，免得打乱当前目录
            // The current fid is pushed before it is replaced so that OnUp can pop back to it.
            // Pushing onto _fidStack and adding to _pathList together keeps the two the same
            // length, which BuildCrumbs relies on.
            _fidStack.Push(_curFid); _curFid = dir.Fid; _pathList.Add(dir.Name);
            UpdatePathText();
            await LoadDirAsync(dir.Fid);
        }

        // 双击文件夹行 = 进入子目录；双击文件行无响应
        private async void OnFileListDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var it = FileList.SelectedItem as ShareFileItem;
            if (it == null || !it.IsDir) return;
            // EnterFolder is async void, so this handler returns at once and the directory load
            // runs on its own.
            EnterFolder(it);
        }

        // 目录缓存的键：分享模式按目录编号，网盘模式按账号标识 + 目录编号区分（切账号后不串）
        private string DirCacheKey(string fid) => (ShareMode ? "s:" : "d:" + DirCacheAccountTag + ":") + fid;

        // 目录缓存用的账号标识：网盘类型 + 登录凭证的散列（键里不放凭证本身）
        private string DirCacheAccountTag
        {
            get
            {
                // The tag is computed once and then reused until _dirCacheAccountTag is set back
                // to null.
                if (_dirCacheAccountTag != null) return _dirCacheAccountTag;
                string cred = "";
                if (IsLoggedInAny && _settings != null)
                {
                    switch (_panAccount.ActiveKind)
                    {
                        case PanKind.Uc: cred = _settings.UcCookie ?? ""; break;
                        // Aliyun Drive prefers the refresh token and falls back to the access
                        // token when the refresh token is empty.
                        case PanKind.Ali: cred = string.IsNullOrEmpty(_settings.AliyunRefreshToken) ? (_settings.AliyunAccessToken ?? "") : _settings.AliyunRefreshToken; break;
                        case PanKind.Xunlei: cred = _settings.XunleiPanToken ?? ""; break;
                        default: cred = _settings.Cookie ?? ""; break;
                    }
                }
                // This is 32-bit FNV-1a over the UTF-16 characters of the credential. When nobody
                // is logged in, cred is "" and the hash stays at its offset basis, which gives the
                // tag suffix "811c9dc5".
                uint hash = 2166136261u;
                foreach (char ch in cred) { hash ^= ch; hash *= 16777619u; }
                // The tag combines the numeric service kind, "x", and eight hex digits, so
                // switching between accounts of the same kind still gives different cache keys.
                _dirCacheAccountTag = ((int)_panAccount.ActiveKind).ToString() + "x" + hash.ToString("x8");
                return _dirCacheAccountTag;
            }
        }

        // 目录缓存里的一级目录视图：返回 / 切回（不重读）/ 目录之间跳 共用这一处，免得不同步。
        private void ApplyDirView(DirCacheEntry entry)
        {
            _curDir = entry;
            // Any active filter is dropped when the view is applied, so the new directory is
            // always shown unfiltered.
            if (!string.IsNullOrEmpty(_fileFilter))
            {
                _fileFilter = "";
                try { FileFilterBox.Text = ""; } catch { }
            }
            _files.Clear();
            // Resetting RevealCount to 0 before RevealNextBatch makes every visit, including one
            // served from the cache, start again from the first batch.
            entry.RevealCount = 0;
            ResetDirSizeScan();
            RevealNextBatch();
            UpdateDirMoreHint();
        }

        // 向下滚动时顺带加载下一批，不用等滑到最底。
        private void OnFileListScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                if (e.OriginalSource is not ScrollViewer sv) return;
                if (e.VerticalChange < 0) return;   // 只在「往下滚」时加载。
                // A load happens once the distance left to the bottom is at most one viewport. For
                // example, with ScrollableHeight 2000 and ViewportHeight 600, an offset of 1300
                // leaves 700 and does nothing, while 1450 leaves 550 and loads more.
                if (sv.ScrollableHeight - sv.VerticalOffset > sv.ViewportHeight) return;   // 距离底部还超过一屏就不加载。
                LoadMoreItems();
            }
            catch { }
        }

        /// <summary>
        /// Loads one directory level, from the cache unless forceRefresh is set, or else as the
        /// first page from the server. Each call takes a new token, and only the call holding the
        /// latest token may show results or clear the loading flags.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDirAsync(string fid, bool forceRefresh = false)
        {
            SetBusy(true);
            _loadingDir = true;
            UpdateEmptyStates();
            int token = ++_dirLoadToken;
            try
            {
                // 命中缓存就直接显示（返回上一层时秒开）
                if (!forceRefresh && _dirCache.TryGetValue(DirCacheKey(fid), out DirCacheEntry cached))
                {
                    // A cache hit returns before any await, and finally still runs with the
                    // current token, so the flags are cleared as usual.
                    ApplyDirView(cached);
                    LogDetail("目录来自缓存: 共 " + cached.Items.Count + " 项（未重新请求）");
                    return;
                }
                // 只读第一页；往下滑「加载更多」时再拿下一批。
                var page = await FetchDirPageAsync(fid, 1);
                if (token != _dirLoadToken) return;   // 期间又发起了新的加载：只采纳最新的结果
                // Only page 1 has been read, so NextPage starts at 2 for the later load-more
                // requests.
                var entry = new DirCacheEntry { Items = SortDirEntries(page.Items), NextPage = 2, HasMore = page.HasMore };
                _dirCache[DirCacheKey(fid)] = entry;   // 缓存这一级目录
                ApplyDirView(entry);
                LogDetail("目录加载完成: 本页 " + entry.Items.Count + " 项" + (entry.HasMore ? "，下面还有（往下滑继续加载）" : ""));
            }
            catch (Exception ex) { if (token != _dirLoadToken) return; Log("加载目录失败: " + ex.Message); try { _files.Clear(); if (FileEmptyText != null) FileEmptyText.Text = "目录加载失败：" + ErrorText.Describe(ex) + "，可以点右上角「刷新」重试。"; } catch { } }
            // A superseded load leaves the flags to the newer one.
            finally { if (token == _dirLoadToken) { _loadingDir = false; SetBusy(false); UpdateEmptyStates(); } }
        }

        // 目录大小缓存的键：分享模式带分享 ID（切分享后不串），网盘模式带账号标识 + 目录 ID（切账号后不串）
        private string DirSizeKey(string fid) => (ShareMode ? "s:" + _share.PwdId + ":" : "d:" + DirCacheAccountTag + ":") + fid;

        // 计算文件夹大小的后台队列：逐个累加子文件大小，有预算上限；切目录/切账号后丢弃旧结果。
        private async System.Threading.Tasks.Task DrainDirSizeQueueAsync(CancellationToken ct, DirSizeScanContext ctx)
        {
            try
            {
                // The queue is drained in order by always taking index 0. The context is checked
                // before each item and again after each await, so a directory switch stops the
                // loop and throws away late results.
                while (!ct.IsCancellationRequested && _dirSizeQueue.Count > 0)
                {
                    if (!IsDirSizeContextCurrent(ctx)) return;   // 上下文已过时：不再继续。
                    var it = _dirSizeQueue[0]; _dirSizeQueue.RemoveAt(0);
                    if (it == null || string.IsNullOrEmpty(it.Fid)) continue;
                    // Once the shared budget is used up, each remaining item is marked failed
                    // without being scanned.
                    if (_dirSizeBudget <= 0) { it.DirSizeFailed = true; continue; }
                    try
                    {
                        // The predicate both tests and spends the budget. For example, with a
                        // budget of 1 the first call returns true and leaves 0, and the next call
                        // returns false and leaves -1.
                        long total = await SumDirAsync(it.Fid, ct, () => _dirSizeBudget-- > 0, ctx);
                        if (ct.IsCancellationRequested) return;
                        if (!IsDirSizeContextCurrent(ctx)) return;   // 已切到别的目录，旧结果不采纳。
                        _dirSizeCache[DirSizeKey(it.Fid)] = total;
                        it.DirSize = total;   // ShareFileItem 发出 PropertyChanged → 行上显示大小
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex)
                    {
                        if (ct.IsCancellationRequested) return;
                        if (!IsDirSizeContextCurrent(ctx)) return;   // 上下文已过时：不采纳迟到的结果。
                        // 计算出错就标记失败
                        it.DirSizeFailed = true; LogDetail("计算文件夹大小失败（" + it.Name + "）：" + ex.Message);
                    }
                }
            }
            finally
            {
                // A newer scan round may already have started with its own generation, so only the
                // round that is still current clears the running flag.
                if (ctx != null && ctx.Gen == _dirSizeGen) _dirSizeRunning = false;  // 只有当前这一轮结束时才清运行标记。
            }
        }

        #endregion
        // 刷新当前目录（先丢掉这一目录的缓存再重读）
        private async void OnRefresh(object sender, RoutedEventArgs e) { long tk0 = BusyClock(); if (!BeginBusy(DriveRefreshBtn, "刷新中")) return; try { _dirCache.Remove(DirCacheKey(_curFid)); await LoadDirAsync(_curFid); } finally { await EndBusyAsync(DriveRefreshBtn, tk0); } }

        // 返回上一级目录
        private async void OnUp(object sender, RoutedEventArgs e)
        {
            // An empty stack means the view is at the root, so there is nothing to return to.
            if (_fidStack.Count == 0) { LogDetail("已在根目录"); return; }
            long tk0 = BusyClock();
            if (!BeginBusy(DriveUpBtn, "返回中")) return;
            // Popping the stack and removing the last path entry together mirrors EnterFolder and
            // keeps the two collections the same length.
            try { _curFid = _fidStack.Pop(); if (_pathList.Count > 0) _pathList.RemoveAt(_pathList.Count - 1); UpdatePathText(); await LoadDirAsync(_curFid); }
            finally { await EndBusyAsync(DriveUpBtn, tk0); }
        }

        // 右键在没选中的行上就只选中那一行；右键在已选中的行上保留多选。
        // 从按下的元素往上找所在的 ListBoxItem。
        private void OnFileListRightClick(object sender, MouseButtonEventArgs e)
        {
            DependencyObject? d = e.OriginalSource as DependencyObject;
            while (d != null && !(d is ListBoxItem)) d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            // When the click was not on a row, the walk ends at null and the selection is left
            // unchanged.
            if (d is ListBoxItem li && !li.IsSelected) { FileList.SelectedItems.Clear(); li.IsSelected = true; }
        }

        // 右键菜单打开时按当前模式显示/隐藏菜单项；一个可见项都没有就立刻关掉菜单。
        private void OnFileContextMenuOpened(object sender, RoutedEventArgs e)
        {
            if (NoSaveDownloadMenuItem != null) NoSaveDownloadMenuItem.Visibility = (ShareMode && !UsesProvider) ? Visibility.Visible : Visibility.Collapsed;   // 「免转存下载」只在分享模式且走夸克/UC 客户端时显示（别家需要转存）
            // Deleting is offered only in drive mode with at least one row selected, because files
            // in a share belong to whoever shared them.
            bool delShown = !ShareMode && FileList != null && FileList.SelectedItems != null && FileList.SelectedItems.Count > 0;
            if (DeleteFileMenuItem != null) DeleteFileMenuItem.Visibility = delShown ? Visibility.Visible : Visibility.Collapsed;
            if (DeleteFileSeparator != null) DeleteFileSeparator.Visibility = delShown ? Visibility.Visible : Visibility.Collapsed;   // 分隔线跟「删除网盘文件」一起显示
            // 「收藏」只在分享模式且有选中项时显示
            bool favShown = ShareMode && FileList != null && FileList.SelectedItems != null && FileList.SelectedItems.Count > 0;
            if (FavoriteFileMenuItem != null) FavoriteFileMenuItem.Visibility = favShown ? Visibility.Visible : Visibility.Collapsed;
            var cm = sender as ContextMenu;
            if (cm == null) return;
            bool anyVisible = false;
            // Only MenuItem entries count here, so a menu that holds nothing but separators is
            // still treated as empty.
            foreach (var obj in cm.Items)
            {
                if (obj is MenuItem mi && mi.Visibility == Visibility.Visible) { anyVisible = true; break; }
            }
            if (!anyVisible)
            {
                // 没有可见项：稍后关掉菜单，免得弹出一个空菜单。
                e.Handled = true;
                // The close is deferred at Background priority because the menu is still in the
                // middle of opening when this event fires.
                cm.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { try { cm.IsOpen = false; } catch { } }));
            }
        }
        private void OnFileListSelectAll(object sender, RoutedEventArgs e) => FileList.SelectAll();

        // 右键「删除网盘文件」
        private void OnDeleteSelectedFiles(object sender, RoutedEventArgs e) => OnDeleteCloudSelected(sender, e);
        private async void OnDeleteCloudSelected(object sender, RoutedEventArgs e)
        {
            if (!IsLoggedInAny) { RequireLogin("删除网盘文件"); return; }
            if (ShareMode) { Log("「删除网盘文件」只在「我的网盘」模式下可用（分享里的文件属于分享者）"); return; }
            var files = FileList.SelectedItems.Cast<ShareFileItem>().ToList();
            if (files.Count == 0) { Log("没有选中任何文件"); return; }
            string note = OwnIsQuarkLike ? "删除后会一并清空回收站，无法恢复。" : "删除后文件会移入网盘「回收站」，空间不会立刻释放；要到网盘网页版清空回收站才算彻底删除。";
            // The dialog defaults to No, and the note shown depends on whether the account is
            // Quark-like, since only that path also empties the recycle bin.
            if (AppDialog.Show(this, string.Format("确定从网盘删除选中的 {0} 项吗？\n\n{1}", files.Count, note), "删除网盘文件", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // 没有编号的项跳过
            var fids = files.Select(f => f.Fid).Where(f => !string.IsNullOrEmpty(f)).ToList();
            // If none of the selected items has a Fid, the method returns silently after the user
            // has already confirmed.
            if (fids.Count == 0) return;
            SetBusy(true);
            try
            {
                LogDetail("正在删除网盘文件 " + fids.Count + " 项…");
                if (OwnIsQuarkLike)
                {
                // On the Quark-like path the files are deleted first and then purged from the
                // recycle bin. A failed purge is only logged, because the delete itself has
                // already gone through.
                await _panAccount.Client.DeleteAsync(fids);
                try { await _panAccount.Client.PurgeRecycleAsync(fids); } catch (Exception ex) { LogDetail("清空回收站没成功（文件已在回收站里，不影响删除）: " + ex.Message); }   // 一般不该失败
                }
                else
                {
                    // 别家网盘：用当前账号的客户端删除
                    IPanProvider delProv = _panAccount.OwnProvider ?? CreateProviderFor(_panAccount.ActiveKind);
                    if (delProv is null) throw new InvalidOperationException("这家网盘的客户端未就绪，请重新登录后再试。");
                    await delProv.DeleteFilesAsync(fids);
                }
                Log("已从网盘删除 " + fids.Count + " 项。");
                // The forced reload bypasses the cache, so the check below compares against the
                // server's current listing and not the stale one.
                await LoadDirAsync(_curFid, true);                    // 强制重读当前目录
                var stillThere = new List<string>();                  // 重读后列表里仍存在的名字
                try
                {
                    if (_curDir != null && _curDir.Items != null)
                    {
                        var set = new HashSet<string>(fids, StringComparer.Ordinal);
                        // Items are matched by Fid with ordinal comparison. Up to five of the
                        // names still present are shown in the log and in the dialog.
                        foreach (var it in _curDir.Items) { if (it != null && !string.IsNullOrEmpty(it.Fid) && set.Contains(it.Fid)) stillThere.Add(it.Name); }
                    }
                }
                catch { }
                if (stillThere.Count > 0)
                {
                    Log("删除已提交，但列表里仍显示 " + stillThere.Count + " 项：" + string.Join("、", stillThere.Take(5)));
                    AppDialog.Show(this, "网盘已受理删除，但列表里还有 " + stillThere.Count + " 项没消失：\n\n" + string.Join("、", stillThere.Take(5)) + (stillThere.Count > 5 ? " 等" : "") + "\n\n这些文件多半只是进了网盘的「回收站」，并没有真正删除，所以还会显示、也取不到直链。可以到网盘网页版清空回收站，或者稍后点「刷新」再看一次。", "删除未完全生效", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Capacity is refreshed only when deletion succeeded. The catch block shows a
                // dialog that warns that any items already deleted stay deleted.
                await RefreshCapacityAsync();                         // 刷新网盘容量
            }
            catch (Exception ex) { Log("删除网盘文件失败: " + ex.Message); AppDialog.Show(this, "删除没能完成：" + ex.Message + "\n\n已删掉的部分不会恢复。可以刷新列表看看实际结果，或稍后重试。", "删除失败", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { SetBusy(false); }
        }

        // 路径栏的面包屑：根目录 + 已进入的各级目录，最后一级是当前目录。
        private List<Crumb> BuildCrumbs()
        {
            // Stack.ToList yields the top of the stack first, so reversing it puts the root fid at
            // index 0. At the root the stack is empty and the root crumb falls back to "0".
            var fids = _fidStack.ToList(); fids.Reverse();   // 栈是后进先出，反转成从根到当前的顺序
            var result = new List<Crumb>();
            result.Add(new Crumb { Name = "根目录", Fid = fids.Count > 0 ? fids[0] : "0", IsCurrent = _pathList.Count == 0 });
            for (int i = 0; i < _pathList.Count; i++)
                result.Add(new Crumb { Name = _pathList[i], Fid = (i + 1 < fids.Count) ? fids[i + 1] : _curFid, IsCurrent = i == _pathList.Count - 1 });
            return result;
        }
        private void UpdatePathText()
        {
            try
            {
                if (DrivePathBar == null) return;
                DrivePathBar.Children.Clear();
                var crumbs = BuildCrumbs();
                var sep = (Style)FindResource("TertiaryText");
                for (int i = 0; i < crumbs.Count; i++)
                {
                    if (i > 0) DrivePathBar.Children.Add(new TextBlock { Text = "/", Style = sep, VerticalAlignment = VerticalAlignment.Center });
                    DrivePathBar.Children.Add(MakeCrumbElement(crumbs[i], i));
                }
                // UpdateLayout runs first so that the scroll extent includes the new crumbs before
                // scrolling to the right end, where the current directory is.
                if (DrivePathScroll != null) { DrivePathScroll.UpdateLayout(); DrivePathScroll.ScrollToRightEnd(); }
            }
            catch { }
        }
        private UIElement MakeCrumbElement(Crumb crumb, int level)
        {
            if (crumb.IsCurrent) return new TextBlock { Text = crumb.Name, Style = (Style)FindResource("BreadcrumbCurrent") };
            // Tag holds the crumb's index in BuildCrumbs, which OnBreadcrumbClick uses to rebuild
            // the navigation state.
            var btn = new Button { Content = crumb.Name, Style = (Style)FindResource("BreadcrumbButton"), Tag = level };
            btn.Click += OnBreadcrumbClick;
            return btn;
        }
        private async void OnBreadcrumbClick(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || !(btn.Tag is int)) return;
            if (_loadingDir) return;   // 目录加载中不导航
            int level = (int)btn.Tag;
            if (level < 0) return;
            var crumbs = BuildCrumbs();
            // A button left over from an older path can hold a level that no longer exists, and
            // such a level is ignored.
            if (level >= crumbs.Count) return;   // 路径已变，旧按钮不再有效
            if (crumbs[level].IsCurrent) return;
            _fidStack.Clear();
            // The stack is rebuilt from the fids of crumbs 0 to level-1 and the names from crumbs
            // 1 to level. For example, clicking level 1 of three crumbs gives the stack ["0"], the
            // names [A] and _curFid = A's fid.
            for (int i = 0; i < level; i++) _fidStack.Push(crumbs[i].Fid);
            _pathList.Clear();
            for (int i = 1; i <= level; i++) _pathList.Add(crumbs[i].Name);
            _curFid = crumbs[level].Fid;
            UpdatePathText();
            LogDetail("已跳到目录：" + string.Join(" / ", _pathList));
            await LoadDirAsync(_curFid);
        }
        // 导出格式的显示名
        private static string FormatName(AllaVel.Services.LinkExporter.Format f) => f switch { AllaVel.Services.LinkExporter.Format.Aria2c => "aria2c 命令", AllaVel.Services.LinkExporter.Format.Curl => "curl 命令", AllaVel.Services.LinkExporter.Format.Motrix => "Motrix 界面", _ => "纯直链" };

        // 当前浏览目录相对分享根的路径（不含根目录名）
        private string CurrentShareRelDir()
        {
            var parts = new List<string>();
            foreach (var p in _pathList) if (!string.IsNullOrEmpty(p)) parts.Add(p);
            // Empty names are skipped. The parts are joined with the platform path separator, and
            // at the share root the result is "".
            return parts.Count > 0 ? System.IO.Path.Combine(parts.ToArray()) : "";
        }

        #region 网盘直接下载

        // 网盘模式：按选中文件取直链，转成下载项
        private async System.Threading.Tasks.Task<List<DownloadItem>> DriveGetItemsAsync(List<ShareFileItem> files, CancellationToken ct = default)
        {
            // Cancellation is checked before any link is requested.
            ct.ThrowIfCancellationRequested();
            PanKind driveKind = _panAccount.ActiveKind;
            var targets = files.Select(f => new LinkTarget { Fid = f.Fid, Name = f.Name }).ToList();
            var urls = await FetchUrlsWithRetryAsync(targets, false, ct, false);
            var list = new List<DownloadItem>();
            foreach (var f in files)
            {
                // Links are looked up by Fid, and files without a link are only logged, so the
                // returned list can be shorter than the input.
                if (urls.TryGetValue(f.Fid, out var link))
                {
                    var it = new DownloadItem { Name = f.Name, Size = f.Size, Url = link.DownloadUrl, RelDir = f.RelDir, Md5 = link.Md5, Sha1 = link.Sha1, Sha256 = link.Sha256, Fid = f.Fid, FromShare = false, StoredKind = driveKind, PanKind = driveKind, AccountKey = ComputeAccountTag((int)driveKind) };   // 「网盘直接下载」来自自己网盘里的文件（不是分享）
                    NoteStored(it, driveKind, link.StoredId);
                    list.Add(it);
                }
                else LogDetail("无直链: " + f.Name);
            }
            return list;
        }

        #endregion
    }
}
