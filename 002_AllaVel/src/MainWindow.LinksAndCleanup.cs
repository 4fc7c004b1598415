/*
 * Gets, refreshes and caches direct download links, and handles pausing, cancelling and deleting
 * unfinished download data for the main window. Bulk fetches go through LinkFetchPipeline, which
 * uses LinkCacheForAccount for lookups and stores and calls FetchBatchAsync for each batch.
 * FetchBatchAsync picks a route through LinkRoutePolicy. A single-item refresh clears that item's
 * cache entry and then gets a new link through a provider share, a Quark share or the user's own
 * drive. ResolveAlternateUrlsAsync calls that refresh several times to collect distinct URLs for
 * large files. Cancellation cleanup and the parts sweep run on background threads, and they report
 * through LogFromWorker.
 */
using AllaVel.Core.Api;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine;
using AllaVel.DownloadEngine.Planning;
using AllaVel.Providers.Shared;
using AllaVel.Providers.Quark;
using AllaVel.Services;
using Microsoft.Web.WebView2.Wpf;

namespace AllaVel
{
    public partial class MainWindow : Window, IStoredCleanupHost
    {
        /// <summary>
        /// Passes the cache lookup, the cache store, FetchBatchAsync as the batch fetcher and two
        /// log sinks (detail and normal) to LinkFetchPipeline, and returns the pipeline's Links
        /// dictionary.
        /// </summary>
        private async Task<Dictionary<string, DownloadLink>> FetchUrlsWithRetryAsync(List<LinkTarget> targets, bool fromShare, CancellationToken ct = default, bool transit = false)
        {
            LinkFetchResult result = await LinkFetchPipeline.FetchAsync(targets,
                fid => LinkCacheForAccount.GetLink(fid),
                link => LinkCacheForAccount.PutLink(link),
                batch => FetchBatchAsync(batch, fromShare, transit),
                msg => LogDetail(msg),
                msg => Log(msg),
                ct).ConfigureAwait(false);
            return result.Links;
        }

        private async Task<List<DownloadLink>> FetchBatchAsync(IList<LinkTarget> batch, bool fromShare, bool transit = false)
        {
            // The route depends on the transit flag, whether the targets come from a share,
            // ShareMode, the current share's kind and the active account kind.
            LinkFetchRoute route = LinkRoutePolicy.Decide(transit, fromShare, ShareMode, _share.Kind, _panAccount.ActiveKind);
            switch (route)
            {
                case LinkFetchRoute.TransitDownloadPage:
                    {
                        return await LinkFetchGateway.FetchTransitAsync(TransitClient, batch).ConfigureAwait(true);
                    }
                case LinkFetchRoute.ProviderShare:
                    {
                        return await LinkFetchGateway.FetchProviderShareAsync(_share.Provider, _share.ShareRef, batch).ConfigureAwait(true);
                    }
                case LinkFetchRoute.QuarkShare:
                    {
                        return await LinkFetchGateway.FetchQuarkShareAsync(ShareClient, _share.PwdId, _share.Stoken, batch).ConfigureAwait(true);
                    }
                default:
                    {
                        // Own-drive route: each LinkTarget is turned into a PanFileEntry, with a
                        // null Token or Name stored as an empty string.
                        var list = new List<PanFileEntry>(batch.Count);
                        foreach (var t in batch) list.Add(new PanFileEntry { Fid = t.Fid, Token = t.Token ?? "", Name = t.Name ?? "" });
                        var own = await OwnLinksAsync(list).ConfigureAwait(true);
                        // A null result from OwnLinksAsync becomes an empty list, so callers never
                        // get null from this method.
                        return own == null ? new List<DownloadLink>() : new List<DownloadLink>(own);
                    }
            }
        }

        /// <summary>
        /// Returns a list of at least two distinct URLs, or null when the caller should keep a
        /// single link. Once _altLinksUnavailable is set below, every later call returns null at
        /// once.
        /// </summary>
        private async Task<IList<string>> ResolveAlternateUrlsAsync(DownloadItem item, CancellationToken ct)
        {
            if (_altLinksUnavailable) { LogDetail("多直链：本轮已确认拿不到多条不同链，不再重试（换链走单链取链）。"); return null; }

            int want = 1; string raw = null;
            try
            {
                // A numeric ALLAVEL_ALT_LINKS value overrides the AltLinks setting. With "3", want
                // is 3. A non-numeric value falls back to the setting, and want stays 1 when there
                // are no settings.
                raw = Environment.GetEnvironmentVariable("ALLAVEL_ALT_LINKS");
                if (!string.IsNullOrEmpty(raw) && int.TryParse(raw, out int e)) want = e;
                else if (_settings != null) want = _settings.AltLinks;
            }
            catch { want = 1; }
            if (want < 2) { LogDetail("多直链：配置 AltLinks=" + (_settings != null ? _settings.AltLinks.ToString() : "?") + "，环境变量=" + (raw ?? "未设置") + " → 实际 " + want + " 条，走单链。"); return null; }
            // The count is capped at 5. For example, a setting of 8 makes five refresh calls.
            if (want > 5) want = 5;
            // The threshold is 200 * 1024 * 1024 = 209,715,200 bytes, so a file of exactly that
            // size still qualifies. A null item returns null.
            if (item == null || item.Size < 200 * 1024 * 1024L) { LogDetail("多直链：文件小于 200 MB（" + (item == null ? -1 : item.Size) + " 字节），不取多链。"); return null; }

            var collected = new List<string>(want);
            // Each pass calls RefreshLinkAsync, which clears the cache entry first, so every call
            // asks for a new link. Empty results, exact-string duplicates and exceptions use up an
            // attempt without a retry. With want = 3, anywhere from 0 to 3 unique links can come
            // back.
            for (int i = 0; i < want; i++)
            {
                try
                {
                    string u = await RefreshLinkAsync(item, ct).ConfigureAwait(true);
                    if (string.IsNullOrEmpty(u)) { LogDetail("多直链：第 " + (i + 1) + "/" + want + " 次取链返回空。"); continue; }
                    if (collected.Contains(u)) { LogDetail("多直链：第 " + (i + 1) + "/" + want + " 次取到 " + LinkFingerprint(u) + "，与前序重复，丢弃。"); continue; }
                    collected.Add(u);
                    LogDetail("多直链：第 " + (i + 1) + "/" + want + " 次取到 " + LinkFingerprint(u) + "，新链。");
                }
                catch (Exception ex) { LogDetail("多直链：第 " + (i + 1) + "/" + want + " 次取链异常：" + ex.Message); }
            }
            // Fewer than two unique links sets the flag, which disables alternate links for all
            // later calls on this window.
            if (collected.Count < 2) { _altLinksUnavailable = true; LogDetail("多直链：只拿到 " + collected.Count + " 条唯一链（要 ≥2 才建池），退回单链，本轮不再尝试。"); return null; }
            var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Hosts are collected only for the log line, and a URL that fails to parse is skipped
            // here but stays in the returned list.
            foreach (var u in collected) { try { hosts.Add(new Uri(u).Authority); } catch { } }
            LogDetail("多直链分流：已取到 " + collected.Count + " 条直链，分布在 " + hosts.Count + " 个主机（" + string.Join("、", hosts) + "），分片按起点取模分配。");
            return collected;
        }

        /// <summary>
        /// Builds a short log tag: the URL's authority, then "#", then the first 4 bytes of the MD5
        /// of the whole URL as 8 lowercase hex characters. Two links on the same host can be told
        /// apart without printing the URL. An unparsable URL gives a fixed text.
        /// </summary>
        private static string LinkFingerprint(string url)
        {
            try { var u = new Uri(url); using (var md5 = MD5.Create()) { byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(url)); return u.Authority + "#" + BitConverter.ToString(h, 0, 4).Replace("-", "").ToLowerInvariant(); } }
            catch { return "无法解析"; }
        }

        /// <summary>
        /// Returns a new URL for one item, or null. It updates the item and the cache along the
        /// way: stored ids, hashes and refreshed share credentials.
        /// </summary>
        private async Task<string> RefreshLinkAsync(DownloadItem item, CancellationToken ct)
        {
            if (item == null || string.IsNullOrEmpty(item.Fid)) return null;
            PanKind kind = item.PanKind;
            string warn = CheckItemAccountMismatch(item);
            // An account mismatch only logs a warning, and the refresh still goes ahead with the
            // current session.
            if (!string.IsNullOrEmpty(warn)) Log("换链提示「" + item.Name + "」：" + warn);
            // The cache entry is removed before any branch runs, so it stays gone even when every
            // fetch below fails.
            LinkCacheForAccount.Invalidate(item.Fid);
            // Shares from the provider kinds go through an IPanProvider. Other shared items use a
            // QuarkClient below.
            if (item.FromShare && LinkRoutePolicy.IsProviderKind(kind))
            {
                IPanProvider shareProv = ProviderForKind(kind);
                if (shareProv == null) { LogDetail("换链失败：当前没有可用的 " + PanUrlParser.DisplayNameOf(kind) + " 会话（这条任务来自该网盘的分享）"); return null; }
                try
                {
                    var single = new List<LinkTarget> { new LinkTarget { Fid = item.Fid, Name = item.Name, Token = item.Token ?? "" } };
                    // Only the first usable link from the provider is kept. Its StoredId is
                    // recorded, and only the URL is cached under the item's Fid.
                    DownloadLink link = LinkPick.FirstUsable(await LinkFetchGateway.FetchProviderShareAsync(shareProv, BuildShareRefForItem(item), single, ct).ConfigureAwait(false));
                    if (link != null) { NoteStored(item, kind, link.StoredId); LinkCacheForAccount.Put(item.Fid, link.DownloadUrl); return link.DownloadUrl; }
                }
                catch (Exception ex) { LogDetail("刷新直链失败（" + PanUrlParser.DisplayNameOf(kind) + "）: " + ex.Message); }
                return null;
            }
            if (item.FromShare)
            {
                QuarkClient qc = ClientForKind(kind);
                if (qc == null) { LogDetail("换链失败：当前没有可用的 " + PanUrlParser.DisplayNameOf(kind) + " 客户端（这条任务来自该网盘的分享）"); return null; }
                // The callback writes a new stoken and token back into the item when the share is
                // resolved again, so later refreshes use the new credentials.
                string u = await GetShareLinkWithReResolveAsync(qc, item.Fid, item.Token, item.PwdId, item.Stoken, item.Passcode, item.StartFid, item.ShareRelDir, (freshStoken, freshToken) => { item.Stoken = freshStoken; item.Token = freshToken; }, ct).ConfigureAwait(false);
                if (u != null) LinkCacheForAccount.Put(item.Fid, u);
                return u;
            }
            // Own-drive path for items that did not come from a share.
            var files = new List<PanFileEntry> { new PanFileEntry { Fid = item.Fid, Token = item.Token ?? "" } };
            List<DownloadLink> links = (await OwnLinksForKindAsync(kind, files).ConfigureAwait(false)).ToList();
            if (links == null) return null;
            DownloadLink pickRes = LinkPick.FirstUsable(links);
            string urlRes = pickRes?.DownloadUrl;
            if (urlRes != null)
            {
                // The hashes are copied from the chosen link and overwrite whatever the item held,
                // including with null values.
                item.Md5 = pickRes.Md5;
                item.Sha1 = pickRes.Sha1;
                item.Sha256 = pickRes.Sha256;
                if (!string.IsNullOrEmpty(pickRes.StoredId))
                {
                    // When StoredKind is None, the stored id is recorded under the item's own
                    // PanKind.
                    PanKind sk = item.StoredKind == PanKind.None ? item.PanKind : item.StoredKind;
                    NoteStored(item, sk, pickRes.StoredId);
                }
                // Unlike the share branches, this branch caches the whole DownloadLink, not just
                // the URL.
                LinkCacheForAccount.PutLink(pickRes);
            }
            return urlRes;
        }

        /// <summary>
        /// Looks for a cached Quark client for the kind first. If there is none, it uses the active
        /// account's client, but only when the active kind matches. Otherwise it returns null.
        /// </summary>
        private QuarkClient ClientForKind(PanKind kind)
        {
            if (_panAccount.QuarkCache.TryGetValue(kind, out QuarkClient qc) && qc != null) return qc;
            if (_panAccount.ActiveKind == kind && _panAccount.Client != null) return _panAccount.Client;
            return null;
        }

        /// <summary>
        /// Same lookup order as ClientForKind, but for IPanProvider sessions: the cache first, then
        /// the active account's own provider.
        /// </summary>
        private IPanProvider ProviderForKind(PanKind kind)
        {
            if (_panAccount.ProviderCache.TryGetValue(kind, out IPanProvider p) && p != null) return p;
            if (_panAccount.ActiveKind == kind && _panAccount.OwnProvider != null) return _panAccount.OwnProvider;
            return null;
        }

        /// <summary>
        /// Null share fields become empty strings, and an empty StartFid becomes "0".
        /// </summary>
        private PanShareRef BuildShareRefForItem(DownloadItem item) => new PanShareRef
        {
            Kind = item.PanKind,
            ShareId = item.PwdId ?? "",
            Passcode = item.Passcode ?? "",
            StartFid = string.IsNullOrEmpty(item.StartFid) ? "0" : item.StartFid,
            RawUrl = item.ShareUrl ?? ""
        };

        /// <summary>
        /// Returns an empty list, never null, when there are no files or no session. Kinds on the
        /// Quark channel use a QuarkClient, and all other kinds use an IPanProvider.
        /// </summary>
        private async Task<IReadOnlyList<DownloadLink>> OwnLinksForKindAsync(PanKind kind, IList<PanFileEntry> files)
        {
            if (files == null || files.Count == 0) return new List<DownloadLink>();
            if (LinkRoutePolicy.ChannelOf(kind) == LinkChannel.Quark)
            {
                QuarkClient qc = ClientForKind(kind);
                if (qc == null) { LogDetail("换链失败：当前没有可用的 " + PanUrlParser.DisplayNameOf(kind) + " 客户端"); return new List<DownloadLink>(); }
                var targets = new List<LinkTarget>(files.Count);
                foreach (var f in files) targets.Add(new LinkTarget { Fid = f.Fid, Token = f.Token ?? "", Name = f.Name ?? "" });
                return await LinkFetchGateway.FetchQuarkOwnAsync(qc, targets).ConfigureAwait(false);
            }
            IPanProvider p = ProviderForKind(kind);
            if (p == null) { LogDetail("换链失败：当前没有可用的 " + PanUrlParser.DisplayNameOf(kind) + " 会话"); return new List<DownloadLink>(); }
            var ts = new List<LinkTarget>(files.Count);
            foreach (var f in files) ts.Add(new LinkTarget { Fid = f.Fid, Token = f.Token ?? "", Name = f.Name ?? "" });
            return await LinkFetchGateway.FetchProviderOwnAsync(p, ts).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns warning text only when the item recorded an account, the current tag is known,
        /// the tags differ, and AccountIdentity says they can be compared. Otherwise it returns an
        /// empty string. The id is cut to 8 characters plus "…", so "abcdef123456" shows as
        /// "abcdef12…".
        /// </summary>
        private string CheckItemAccountMismatch(DownloadItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.AccountKey)) return "";
            string cur = ComputeAccountTag((int)item.PanKind);
            if (string.IsNullOrEmpty(cur)) return "";
            if (string.Equals(cur, item.AccountKey, StringComparison.Ordinal)) return "";
            if (!AccountIdentity.Comparable(cur, item.AccountKey)) return "";
            string panName = PanUrlParser.DisplayNameOf(item.PanKind);
            string idPrefix = item.AccountKey.Length > 8 ? item.AccountKey.Substring(0, 8) + "…" : item.AccountKey;
            return "这条任务是用另一个 " + panName + " 账号（" + idPrefix + "）创建的，当前主账号不是它。换回原来的账号再继续即可，已下载的部分都在，不会重下。";
        }

        private void UpdatePauseAllButton(bool force = false)
        {
            if (PauseAllBtn == null) return;
            bool anyRunning = _tasks.Any(t => t.State == JobState.Downloading || t.State == JobState.Queued);
            bool anyPaused = _tasks.Any(t => t.State == JobState.Paused);
            // Running (Downloading or Queued) wins over Paused. The result is kept in
            // _pauseAllSig, so the content is rebuilt only when this category changes, unless
            // force is set.
            string sig = anyRunning ? "run" : (anyPaused ? "pause" : "idle");
            if (!force && sig == _pauseAllSig) return;
            _pauseAllSig = sig;
            PauseAllBtn.IsEnabled = anyRunning || anyPaused;
            if (anyRunning)
            {
                PauseAllBtn.Content = BuildToolIconText("IconPause", "暂停全部", 2);
                PauseAllBtn.ToolTip = "暂停所有正在下载 / 排队的任务";
            }
            else if (anyPaused)
            {
                PauseAllBtn.Content = BuildToolIconText("IconPlay", "恢复全部", 1.6);
                PauseAllBtn.ToolTip = "恢复所有已暂停的任务";
            }
            else
            {
                PauseAllBtn.Content = BuildToolIconText("IconPause", "暂停全部", 2);
                PauseAllBtn.ToolTip = "当前没有任务";
            }
        }

        /// <summary>
        /// Only Downloading or Queued tasks can be paused. The state and speed change right away,
        /// without waiting for the job to stop.
        /// </summary>
        private void PauseTask(TaskItem t)
        {
            if (t == null) return;
            if (t.State == JobState.Downloading || t.State == JobState.Queued)
            {
                t.Job.PauseJob();
                t.PauseRequested = true;
                t.State = JobState.Paused;
                t.Speed = 0;
                Log("已暂停: " + t.Name);
            }
            else Log("该任务当前状态不可暂停（" + t.StatusText + "）");
        }

        private void CancelTask(TaskItem t)
        {
            if (t == null) return;
            // Canceled is accepted as well, so cancelling again runs the cleanup again.
            if (t.State == JobState.Downloading || t.State == JobState.Queued || t.State == JobState.Paused || t.State == JobState.Canceled)
            {
                t.Job.CancelJob();
                t.State = JobState.Canceled;
                Log("已请求取消: " + t.Name + "（将清理本地未下完的部分）");
                // The cleanup thread starts right after CancelJob returns, so the first delete
                // attempts may hit files the job still holds open. The retry loop below handles
                // that.
                CleanupCanceledTaskAsync(t.Job.Dest, t.Name);
            }
            else Log("该任务当前状态不可取消（" + t.StatusText + "）");
        }

        /// <summary>
        /// Starts the work on a background thread and returns at once. The roots are read on the
        /// calling thread before the thread starts.
        /// </summary>
        private void CleanupCanceledTaskAsync(string dest, string taskName)
        {
            if (string.IsNullOrEmpty(dest)) return;
            List<string> roots = AllPartsRoots();
            string name = taskName ?? "任务";
            var th = new Thread(() =>
            {
                long freed = 0;
                bool allClear = false;
                // Up to 12 passes with 250 ms between them, so it waits about 2.75 seconds in
                // total before giving up. It stops at the first pass where nothing is left.
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    if (attempt > 0) Thread.Sleep(250);
                    allClear = true;
                    try
                    {
                        foreach (string path in PartsPaths.EnumeratePartialPaths(dest, roots))
                        {
                            freed += PathSizeSafe(path);
                            TryDeletePath(path);
                            // Any path that still exists after the delete marks the pass as not
                            // clear, and the loop runs again.
                            if (Directory.Exists(path) || File.Exists(path)) allClear = false;
                        }
                        // The destination file is deleted along with the part data.
                        if (File.Exists(dest))
                        {
                            freed += PathSizeSafe(dest);
                            try { File.Delete(dest); } catch { }
                            if (File.Exists(dest)) allClear = false;
                        }
                    }
                    catch { allClear = false; }
                    if (allClear) break;
                }
                try
                {
                    // The final message reports the freed size when all data is gone, or says some
                    // files were still locked.
                    LogFromWorker(allClear
                        ? string.Format("已清理「{0}」的本地残留（释放 {1}）。", name, Util.FormatSize(freed))
                        : string.Format("「{0}」的本地残留有文件正被占用，未能全部删除；下次启动的自动清扫会兜底回收。", name));
                }
                catch { }
            })
            { IsBackground = true, Name = "AllaVel-CancelCleanup" };
            th.Start();
        }

        /// <summary>
        /// This is a cheap probe so the full sweep is skipped when no .geziparts entry exists. A
        /// root itself named *.geziparts counts, but only direct entries are searched.
        /// </summary>
        private static bool HasAnyPartsEntries(IList<string> roots, string outDir)
        {
            var probes = new List<string>();
            if (roots != null) probes.AddRange(roots);
            if (!string.IsNullOrWhiteSpace(outDir)) probes.Add(outDir);
            foreach (string raw in probes)
            {
                // Blank roots are skipped. An inaccessible directory is treated as having no
                // entries instead of stopping the probe.
                string d = (raw ?? "").Trim();
                if (d.Length == 0) continue;
                try
                {
                    if (!Directory.Exists(d)) continue;
                    if (d.EndsWith(PartsPaths.PartsSuffix, StringComparison.OrdinalIgnoreCase)) return true;
                    // Only direct children whose names end with PartsSuffix count. A parts folder
                    // nested deeper is not found here.
                    if (Directory.GetFileSystemEntries(d, "*" + PartsPaths.PartsSuffix).Length > 0) return true;
                }
                catch { }
            }
            return false;
        }

        private void StartPartsSweep()
        {
            // The roots and the output directory are read on the calling thread, then passed to
            // the worker.
            List<string> roots = AllPartsRoots();
            string outDir = EffectiveOutDir();
            var th = new Thread(() =>
            {
                try
                {
                    if (!HasAnyPartsEntries(roots, outDir)) return;
                    // First sweeps the known parts roots, then the default sweep over the output
                    // directory, or null when it is blank, and adds up the counts of both.
                    PartsSweeper.SweepResult a = PartsSweeper.Sweep(roots, 1, null);
                    PartsSweeper.SweepResult b = PartsSweeper.SweepDefault(string.IsNullOrWhiteSpace(outDir) ? null : new[] { outDir }, 1, null);
                    int removed = a.Removed + b.Removed, skipped = a.Skipped + b.Skipped;
                    long freed = a.FreedBytes + b.FreedBytes;
                    // Nothing is logged when nothing was removed, even if entries were skipped.
                    if (removed > 0) LogFromWorker(string.Format("已清理历史遗留的临时下载文件 {0} 个（{1}），跳过 {2} 个被占用的。", removed, Util.FormatSize(freed), skipped));
                    var cleanupRoots = new List<string>(roots);
                    if (!string.IsNullOrWhiteSpace(outDir)) cleanupRoots.Add(outDir);
                    // Pending deletes are retried across all parts roots plus the output
                    // directory.
                    int pendingCleaned = PartsPaths.SweepPendingDeletes(cleanupRoots);
                    if (pendingCleaned > 0) LogFromWorker(string.Format("残留清理：删除了 {0} 个上次未能删除的半成品文件。", pendingCleaned));
                }
                catch (Exception ex)
                {
                    // Sweep errors are logged and otherwise ignored, so a failure never ends the
                    // process from this background thread.
                    try { LogFromWorker("临时下载文件清扫失败（已忽略）: " + ex.Message); } catch { }
                }
            })
            { IsBackground = true, Name = "AllaVel-PartsSweep" };
            th.Start();
        }

        private async Task<string> GetShareLinkWithReResolveAsync(QuarkClient client, string fid, string token, string pwdId, string stoken, string passcode, string startFid, string shareRelDir, Action<string, string> onReResolved, CancellationToken ct)
        {
            // A missing client, fid or share id returns null before any request is made.
            if (client == null || string.IsNullOrEmpty(fid) || string.IsNullOrEmpty(pwdId)) return null;
            ShareLinkResolution resolved = await client.ResolveShareLinkAsync(fid, token, pwdId, stoken, passcode, startFid, shareRelDir, onReResolved, m => LogDetail(m), ct).ConfigureAwait(false);
            if (resolved == null || resolved.Url == null)
            {
                // The "re-resolving also failed" message is logged only when a result came back
                // without a URL and without a re-resolve.
                if (resolved != null && !resolved.ReResolved) LogDetail("分享直链获取失败，自动重新解析分享也没有成功（分享可能已被取消、删除或改了提取码）。");
                return null;
            }
            // A URL obtained after re-resolving is returned like any other, with an extra log
            // line.
            if (resolved.ReResolved) LogDetail("分享凭证已过期，已自动重新解析分享并拿到新直链。");
            return resolved.Url;
        }

        /// <summary>
        /// Lists PartsRoot first, then each known parts directory. Blank entries are skipped, and
        /// duplicates are dropped without regard to case, keeping the first spelling.
        /// </summary>
        private List<string> AllPartsRoots()
        {
            DownloadPolicy p = UiPolicy;
            var outList = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string dir)
            {
                if (string.IsNullOrWhiteSpace(dir)) return;
                if (seen.Add(dir)) outList.Add(dir);
            }
            Add(p.PartsRoot); foreach (string d in p.PartsDirsKnown) Add(d);
            return outList;
        }

        private void OnExportCookies(object sender, RoutedEventArgs e)
        {
            // If opening the export dialog fails, the error is logged and shown in a warning box,
            // so it never reaches the event dispatcher.
            try { ShowExportCookieDialog(); }
            catch (Exception ex)
            {
                Log("打开导出 Cookie 窗口失败：" + ex.Message);
                AppDialog.Show(this, "打开导出窗口失败：" + ErrorText.Describe(ex) + "。", "导出 Cookie", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
