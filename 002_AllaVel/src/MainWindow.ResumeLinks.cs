/*
 * Re-fetches download links for interrupted downloads and turns the resumed jobs into running
 * tasks; it also holds the window's UI plumbing around that flow. A refresh is routed by
 * LinkRoutePolicy to the pan's own-file API, its share API, a share re-resolve, or a login-first
 * attempt through a Quark-type client, and every failure comes back as null or as a RefreshedLink
 * carrying an error. After a resume batch, jobs that got links may have their thread counts
 * recomputed from their sizes. They are then added as task rows and started on the UI thread,
 * while the skipped ones are summarised for the user. The rest copies settings into a download
 * policy and engine-wide statics, handles QR scan results, and opens login and register menus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AllaVel.DownloadEngine;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine.Planning;
using AllaVel.DownloadEngine.Transport;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;

namespace AllaVel
{
    public partial class MainWindow : Window, IStoredCleanupHost
    {
        /// <summary>续传后有失败、会上报「n 个重新取链失败」时：把没重新取到直链的任务原因汇总上报。</summary>
        private void ReportNothingResumed(List<SkippedResume> skipped)
        {
            // This line is written before the empty check, so it is logged even when no skipped
            // entries are passed in.
            Log("没有任务成功取到直链。");
            if (skipped.Count <= 0)
            {
                return;
            }
            var n = skipped.Count;
            // A single skipped task that needs a login is enough to switch the whole report to the
            // login notice.
            var needsLogin = skipped.Any(s => s.NeedLogin);
            var why = ResumeBatchRules.JoinDistinctReasons(
                skipped.Select(s => s.Reason), 3);
            // The login notice takes precedence over the reason summary, so in this case the
            // joined reasons are neither logged nor shown.
            if (needsLogin)
            {
                NoticeNeedLogin(
                    "这 " + n + " 个任务需要登录对应网盘才能续传，记录和进度都在，登录后可再试一次",
                    true);
                return;
            }
            Log("重新取直链失败的原因：" + why);
            // The toast goes through RunOnUi because the caller may be on a download or async
            // continuation thread.
            RunOnUi(delegate
            {
                NotifyToast.Show(
                    "这次没能续传",
                    "这 " + n + " 个任务这次没重新取到直链：" + why
                    + "。进度和记录都在，稍后再点「继续下载」就行；一直不行就回「下载」页重新解析这个分享，已下载的部分不会重下",
                    null);
            });
        }

        /// <summary>按实际成功续传的任务数重新分配连接数：并发任务有失败的话补回原本的上限。</summary>
        private void ReallocateResumeThreads(List<DownloadJob> jobs, IDictionary<PendingTask, long> knownSizes, int taskCount)
        {
            // The three counts passed here are the jobs that got a link, the original batch size
            // (which includes failed tasks), and the number of known sizes. Whether anything is
            // recomputed is left entirely to ResumeBatchRules.
            if (ResumeBatchRules.ShouldReallocateThreads(jobs.Count, taskCount, knownSizes.Count))
            {
                var resumeSizes = new List<long>(jobs.Count);
                foreach (var job in jobs)
                {
                    // The size starts at 0 for a job without Pending. Otherwise it is
                    // Pending.Size, replaced by the first positive known size whose task has the
                    // same Fid. For example, a Pending.Size of 0 with a known entry of 524288000
                    // for that Fid yields 524288000.
                    long size = 0;
                    if (job.Pending != null)
                    {
                        size = job.Pending.Size;
                        // Entries are matched by Fid rather than by PendingTask reference, and the
                        // search is a linear scan for each job.
                        foreach (var item in knownSizes)
                        {
                            if (item.Key.Fid == job.Pending.Fid && item.Value > 0)
                            {
                                size = item.Value;
                                break;
                            }
                        }
                    }
                    resumeSizes.Add(size);
                }
                // The size list and the pan-kind list are built in job order, so index i of the
                // allocation belongs to jobs[i].
                var resumeAlloc = AllocateThreadsByPan(
                    resumeSizes,
                    jobs.Select(j => (PanKind)j.PanKind).ToList());
                for (int i = 0; i < jobs.Count; i++)
                {
                    // If the allocation is shorter than the job list, or an entry is 0 or less,
                    // that job keeps the Threads value it already had.
                    if (i < resumeAlloc.Length && resumeAlloc[i] > 0)
                    {
                        jobs[i].Threads = resumeAlloc[i];
                    }
                }
                LogDetail(
                    "按实际成功续传的 " + jobs.Count + " 个任务重新分配连接数：" +
                    string.Join(" / ", resumeAlloc.Select(x => x.ToString()).ToArray()) +
                    "（原预估值是按 " + taskCount + " 个算的，含已失败的）");
            }
        }

        /// <summary>登记续传任务行、写"已续传"日志并启动下载。</summary>
        private void CommitResumedJobs(List<DownloadJob> jobs, int[] alloc)
        {
            // The allocation logged here is the caller's array, not the one
            // ReallocateResumeThreads may have applied to the jobs.
            LogAllocation(alloc);
            var resumedRows = new List<TaskItem>(jobs.Count);
            foreach (var job in jobs)
            {
                // Rows are built on the calling thread and wrap each job under its own name; the
                // two trailing arguments are left null.
                resumedRows.Add(new TaskItem(job, job.Name, null, null));
            }
            // Adding the rows, logging, and starting the jobs happen in one UI callback, so every
            // row exists before RunJobs begins.
            RunOnUi(delegate
            {
                AddTaskRows(resumedRows);
                Log("已续传 " + jobs.Count + " 个任务。");
                RunJobs(jobs);
            });
        }

        /// <summary>
        /// The node itself is checked first, then each visual parent in turn. The nearest CheckBox
        /// is returned, or null once the root is passed.
        /// </summary>
        private static CheckBox FindAncestorCheckBox(DependencyObject node)
        {
            while (node != null)
            {
                var box = node as CheckBox;
                if (box != null)
                {
                    return box;
                }
                node = VisualTreeHelper.GetParent(node);
            }
            return null;
        }

        /// <summary>从 ListBox 的事件源上拿到对应的续传行；点复选框区域时还得沿可视树向上找。</summary>
        private static PendingRow ResolvePendingRow(ListBox box, DependencyObject src)
        {
            // A missing list box or event source yields no row.
            if (box == null || src == null)
            {
                return null;
            }
            // Fast path: the element that raised the event already carries the PendingRow as its
            // DataContext.
            var fe = src as FrameworkElement;
            if (fe != null && fe.DataContext is PendingRow)
            {
                return (PendingRow)fe.DataContext;
            }
            try
            {
                // When the source maps to a ListBoxItem, that item's DataContext decides the
                // result. If it is not a PendingRow, the method returns null without trying the
                // tree walk below.
                var lbi = ItemsControl.ContainerFromElement(box, src) as ListBoxItem;
                if (lbi != null)
                {
                    return lbi.DataContext as PendingRow;
                }
            }
            catch { /* 从控件树断开的源做 ContainerFromElement 会抛 */ }
            // Fallback for sources where no container was found or the lookup threw: climb the
            // visual tree until an element bound to a PendingRow appears.
            var walk = src;
            while (walk != null)
            {
                var wfe = walk as FrameworkElement;
                if (wfe != null && wfe.DataContext is PendingRow)
                {
                    return (PendingRow)wfe.DataContext;
                }
                walk = VisualTreeHelper.GetParent(walk);
            }
            return null;
        }

        /// <summary>强制在 UI 线程上跑（下载线程里直接操作运行时 UI 会崩）。</summary>
        private void RunOnUi(Action action)
        {
            // A null action is a no-op.
            if (action == null)
            {
                return;
            }
            try
            {
                // On the UI thread the action runs inline. Otherwise Dispatcher.Invoke runs it
                // synchronously, and the calling thread waits until it finishes.
                if (Dispatcher.CheckAccess())
                {
                    action();
                }
                else
                {
                    // Because the catch wraps this call, exceptions thrown by the action itself
                    // are swallowed as well, not only dispatcher failures.
                    Dispatcher.Invoke(action);
                }
            }
            catch
            {
                // 窗口正在关闭时 Dispatcher 会抛，忽略
            }
        }

        /// <summary>下载中途链接过期时，按路由调对应网盘接口重新拿链。
        /// 返回 null 表示刷新不出来。</summary>
        private async System.Threading.Tasks.Task<string> RefreshLinkAsyncForPending(DownloadJob job, System.Threading.CancellationToken ct)
        {
            // Without a pending record or a file id there is nothing to ask any API for.
            var p = job.Pending;
            if (p == null || string.IsNullOrEmpty(p.Fid))
            {
                return null;
            }
            try
            {
                // The route depends only on whether the task came from a share and on its pan
                // kind.
                var route = LinkRoutePolicy.DecideRefresh(p.FromShare, p.PanKind);
                if (route == LinkRefreshRoute.OwnLinkApi)
                {
                    return await RefreshOwnLinkForPendingAsync(
                        (PanKind)p.PanKind, p.Fid, p.Token, ct).ConfigureAwait(false);
                }
                if (route == LinkRefreshRoute.OtherPanShareLink)
                {
                    return await RefreshOtherPanLinkForPendingAsync(p, ct).ConfigureAwait(false);
                }
                if (route == LinkRefreshRoute.ReResolveAndShareLink)
                {
                    // The callback writes the freshly resolved share token and file token back
                    // onto the pending record, so later refreshes for this job start from those
                    // values.
                    return await GetShareLinkWithReResolveAsync(
                        ShareClient, p.Fid, p.Token, p.PwdId, p.Stoken, p.Passcode, p.StartFid, p.ShareRelDir,
                        delegate (string fs, string ft) { p.Stoken = fs; p.Token = ft; }, ct).ConfigureAwait(false);
                }

                // This single-file list only feeds the OwnLinksAsync fallback at the end. That
                // fallback is reached for routes not handled above, and for the login-first route
                // when no live client can be obtained.
                var files = new List<PanFileEntry>
                    { new PanFileEntry { Fid = p.Fid, Token = p.Token ?? "" } };
                // The login-first route tries the account's current client first, but only if its
                // Kind matches the task's pan. Errors and empty URLs from it are logged or ignored
                // and fall through to a fresh client.
                if (route == LinkRefreshRoute.OwnLinkApiLoginFirst)
                {
                    var kind = (PanKind)p.PanKind;
                    var client = _panAccount.Client;
                    if (client != null && client.Kind == kind)
                    {
                        // 本机的客户端：先试它，失败了才走下面一步取新客户端。
                        try
                        {
                            var targets = new List<LinkTarget>
                                { new LinkTarget { Fid = p.Fid, Token = p.Token ?? "" } };
                            var first = LinkPick.FirstUsable(
                                await LinkFetchGateway.FetchQuarkOwnAsync(client, targets).ConfigureAwait(false));
                            var viaClient = first?.DownloadUrl;
                            if (!string.IsNullOrEmpty(viaClient))
                            {
                                return viaClient;
                            }
                        }
                        catch (Exception fromClientError)
                        {
                            LogDetail("[续传] 用当前客户端取链失败(" + PanUrlParser.DisplayNameOf(kind) + "): " +
                                      fromClientError.Message);
                        }
                    }
                    // When this returns null, control drops to the generic OwnLinksAsync path
                    // below.
                    var quarkClient = await EnsureLiveQuarkClientAsync(kind, ct).ConfigureAwait(false);
                    if (quarkClient != null)
                    {
                        // Ownership is checked before use so that the finally block only disposes
                        // clients that were created for this call.
                        var borrowed = IsBorrowedQuarkClient(quarkClient);
                        try
                        {
                            var targets = new List<LinkTarget>
                                { new LinkTarget { Fid = p.Fid, Token = p.Token ?? "" } };
                            var link = LinkPick.FirstUsable(
                                await LinkFetchGateway.FetchQuarkOwnAsync(quarkClient, targets).ConfigureAwait(false));
                            // Once a live client is obtained, its result is final even if it is
                            // null; the OwnLinksAsync fallback is not tried.
                            return link?.DownloadUrl;
                        }
                        finally
                        {
                            // 本机复用的客户端归它自己，不在这里释放
                            if (!borrowed)
                            {
                                try
                                {
                                    quarkClient.Dispose();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }

                var links = await OwnLinksAsync(files).ConfigureAwait(false);
                var link2 = LinkPick.FirstUsable(links);
                return link2?.DownloadUrl;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>用对应网盘的分享接口给续传任务重新取链。</summary>
        private async System.Threading.Tasks.Task<string> RefreshOtherPanLinkForPendingAsync(
            PanKind kind, string shareId, string passcode, string startFid, string fid, string token,
            System.Threading.CancellationToken ct)
        {
            // This wrapper discards the size and error details and returns only the URL, or null.
            var refreshed = await FetchShareLinkForPendingAsync(kind, shareId, passcode, startFid, fid, token, ct).ConfigureAwait(false);
            return refreshed?.Url;
        }

        /// <summary>同上；返回值带文件大小与失败原因。</summary>
        private async System.Threading.Tasks.Task<RefreshedLink> FetchShareLinkForPendingAsync(
            PanKind kind, string shareId, string passcode, string startFid, string fid, string token,
            System.Threading.CancellationToken ct)
        {
            IPanProvider provider = null;
            try
            {
                // A provider that is not logged in returns a NeedLogin result without making any
                // network request. That result is the flag ReportNothingResumed later uses to
                // choose the login notice.
                provider = CreateProviderFor(kind);
                if (!provider.IsLoggedIn)
                {
                    LogDetail(PanUrlParser.DisplayNameOf(kind) + " 未配置凭证，无法为续传任务重新取链。请到设置里补上。");
                    return new RefreshedLink { NeedLogin = true, Error = PanUrlParser.DisplayNameOf(kind) + " 没有登录态" };
                }
                var shareRef = new PanShareRef
                {
                    Kind = kind,
                    ShareId = shareId ?? "",
                    Passcode = passcode ?? "",
                    StartFid = string.IsNullOrEmpty(startFid) ? "0" : startFid,
                };
                var files = new List<PanFileEntry>
                {
                    new PanFileEntry { Fid = fid, Token = token ?? "" },
                };
                var links = await provider.GetShareDownloadLinksAsync(shareRef, files, ct).ConfigureAwait(false);
                // A null link list counts as no link. Otherwise the first entry with a non-empty
                // URL is taken.
                var pick = links == null ? null : links.FirstOrDefault(l => !string.IsNullOrEmpty(l.DownloadUrl));
                if (pick == null)
                {
                    // The provider's own LastError is preferred; a generic message is used only
                    // when it is empty.
                    return new RefreshedLink { Error = string.IsNullOrEmpty(provider.LastError) ? "服务端没返回直链" : provider.LastError };
                }
                return new RefreshedLink { Url = pick.DownloadUrl, Size = pick.Size };
            }
            catch (Exception ex)
            {
                // Exceptions become an Error result with NeedLogin left false, so they are
                // reported as ordinary reasons.
                LogDetail("续传取链失败（" + PanUrlParser.DisplayNameOf(kind) + "）: " + ex.Message);
                return new RefreshedLink { Error = ex.Message };
            }
            finally
            {
                // The provider is disposed on every path, and errors from Dispose are ignored. It
                // is still null here if CreateProviderFor threw.
                if (provider != null)
                {
                    try { provider.Dispose(); } catch { }
                }
            }
        }

        /// <summary>续传下载用的 Cookie：夸克/UC 优先用同网盘客户端的，其次用设置里存的；别的网盘返回空。</summary>
        private string PendingDownloadCookie(PanKind kind, QuarkClient quarkClient)
        {
            // Only Quark and UC tasks get a cookie. The client's cookie is used only when that
            // client is for the same pan and the cookie is non-empty. Otherwise the cookie comes
            // from settings (UcCookie for UC, Cookie for Quark), and missing settings or values
            // give "".
            if ((kind == PanKind.Quark) || (kind == PanKind.Uc))
            {
                if ((quarkClient != null) && (quarkClient.Kind == kind) &&
                    !string.IsNullOrEmpty(quarkClient.CookieStr))
                {
                    return quarkClient.CookieStr;
                }
                if (_settings == null)
                {
                    return "";
                }
                return ((kind == PanKind.Uc) ? (_settings.UcCookie ?? "") : (_settings.Cookie ?? ""));
            }
            return "";
        }

        /// <summary>计算当前登录态的账号指纹：迅雷用 web sub，阿里用 user_id，其余用 Cookie 指纹。
        /// 算不出来时返回 ""。</summary>
        private string ComputeAccountTag(int panKind)
        {
            // Xunlei and Aliyun tags come from stored ids with an "aid:" prefix. Other pans use a
            // cookie fingerprint, taken from the live client's cookie when it has one, else from
            // the stored credential. Any exception, such as missing settings, gives "".
            try
            {
                var kind = (PanKind)panKind;
                if (kind == PanKind.Xunlei)
                {
                    var sub = _settings.XunleiWebSub ?? "";
                    return string.IsNullOrEmpty(sub) ? "" : ("aid:" + sub);
                }
                if (kind == PanKind.Aliyun)
                {
                    var uid = _settings.AliyunUserId ?? "";
                    return string.IsNullOrEmpty(uid) ? "" : ("aid:" + uid);
                }
                var client = ClientForKind(kind);
                return AccountStore.StableCookieFingerprint(
                    (client != null && !string.IsNullOrEmpty(client.CookieStr))
                        ? client.CookieStr
                        : PanCredentialFor(kind));
            }
            catch
            {
                // 指纹算不出来时当作无账号令牌，不阻断
            }
            return "";
        }

        /// <summary>续传任务记录的账号指纹和当前登录态对不上时返回提示文字；对得上或无法比较时返回 ""。</summary>
        private string CheckAccountMismatch(PendingTask p)
        {
            // Text is returned only when both tags are known, they differ ordinally, and
            // AccountIdentity says they can be compared. Every other case, including a task saved
            // without a tag, returns "" so the resume is not blocked.
            if (p == null)
            {
                return "";
            }
            if (string.IsNullOrEmpty(p.AccountTag))
            {
                return "";
            }
            var current = ComputeAccountTag(p.PanKindValue);
            if (string.IsNullOrEmpty(current))
            {
                return "";
            }
            if (string.Equals(current, p.AccountTag, StringComparison.Ordinal))
            {
                return "";
            }
            if (!AccountIdentity.Comparable(current, p.AccountTag))
            {
                return "";
            }
            var panName = PanUrlParser.DisplayNameOf((PanKind)p.PanKindValue);
            return "这条任务是「" + panName + "」的另一个登录状态下载的：可能是换了账号，也可能是同一账号重新登录/换了设备。"
                + Environment.NewLine + Environment.NewLine
                + "进度记录都还在，不会从头下。换回原来的账号再试，或直接重新下载都会接着续。";
        }

        /// <summary>用自己网盘的接口给续传任务重新取链。</summary>
        private async System.Threading.Tasks.Task<string> RefreshOwnLinkForPendingAsync(
            PanKind kind, string fid, string token, System.Threading.CancellationToken ct)
        {
            // This wrapper returns only the URL from FetchOwnLinkForPendingAsync and drops the
            // size and error.
            var refreshed = await FetchOwnLinkForPendingAsync(kind, fid, token, ct).ConfigureAwait(false);
            return refreshed?.Url;
        }

        /// <summary>同上；返回值带文件大小与失败原因。</summary>
        private async System.Threading.Tasks.Task<RefreshedLink> FetchOwnLinkForPendingAsync(
            PanKind kind, string fid, string token, System.Threading.CancellationToken ct)
        {
            IPanProvider provider = null;
            try
            {
                // Same flow as the share version: a not-logged-in provider gets a NeedLogin
                // result, the first non-empty URL wins, and the provider is disposed at the end.
                // No share reference is involved here.
                provider = CreateProviderFor(kind);
                if (!provider.IsLoggedIn)
                {
                    LogDetail(PanUrlParser.DisplayNameOf(kind) + " 未配置凭证，无法为续传任务重新取链。请到设置里补上。");
                    return new RefreshedLink { NeedLogin = true, Error = PanUrlParser.DisplayNameOf(kind) + " 没有登录态" };
                }
                var files = new List<PanFileEntry>
                {
                    new PanFileEntry { Fid = fid, Token = token ?? "" },
                };
                var links = await provider.GetOwnDownloadLinksAsync(files, ct).ConfigureAwait(false);
                var pick = links == null ? null : links.FirstOrDefault(l => !string.IsNullOrEmpty(l.DownloadUrl));
                if (pick == null)
                {
                    return new RefreshedLink { Error = string.IsNullOrEmpty(provider.LastError) ? "服务端没返回直链" : provider.LastError };
                }
                return new RefreshedLink { Url = pick.DownloadUrl, Size = pick.Size };
            }
            catch (Exception ex)
            {
                LogDetail("续传取链失败（" + PanUrlParser.DisplayNameOf(kind) + "）: " + ex.Message);
                return new RefreshedLink { Error = ex.Message };
            }
            finally
            {
                if (provider != null)
                {
                    try { provider.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// This overload adapts a PendingInfo to the parameter-list version, passing PwdId as the
        /// share id.
        /// </summary>
        private System.Threading.Tasks.Task<string> RefreshOtherPanLinkForPendingAsync(
            PendingInfo p, System.Threading.CancellationToken ct)
        {
            return RefreshOtherPanLinkForPendingAsync(
                (PanKind)p.PanKind, p.PwdId, p.Passcode, p.StartFid, p.Fid, p.Token, ct);
        }

        private string TryRecoverShareIdForPending(PendingTask p)
        {
            return null;
        }

        /// <summary>
        /// This overload does the same for a PendingTask, taking the pan from PanKindValue instead
        /// of PanKind.
        /// </summary>
        private System.Threading.Tasks.Task<string> RefreshOtherPanLinkForPendingAsync(PendingTask p, System.Threading.CancellationToken ct)
        {
            return RefreshOtherPanLinkForPendingAsync(
                (PanKind)p.PanKindValue, p.PwdId, p.Passcode, p.StartFid, p.Fid, p.Token, ct);
        }

        // ---------------- 运行时方法 ----------------
        /// <summary>按当前设置得到的下载策略。</summary>
        private AllaVel.DownloadEngine.Planning.DownloadPolicy UiPolicy
        {
            // Every read asks the provider for its current policy and passes CapturePolicy as the
            // factory it can call with a revision number.
            get { return _policyProvider.Current(CapturePolicy); }
        }

        private void RebuildPolicy()
        {
            try
            {
                // After rebuilding, engine-wide static values are updated. The H2 connection cap
                // is read straight from settings rather than from the policy. If an exception
                // occurs partway through, only a log line is written and any statics already set
                // keep their new values.
                var policy = _policyProvider.Rebuild(CapturePolicy);
                // 这两项是引擎的进程级静态
                H2ChunkTransport.MaxConnections = _settings.H2MaxConnections;
                DownloadScheduler.ExplicitTier = SpeedTier.Ceiling(SpeedTier.Normalize(policy.SpeedTier));
                // A non-positive concurrent-task count falls back to 3 planned tasks.
                DownloadScheduler.PlannedTasks = policy.ConcurrentTasks > 0 ? policy.ConcurrentTasks : 3;
                LogDetail("策略 v" + policy.Revision + "：并发 夸克 " + policy.ThreadsFor(PanKind.Quark)
                    + " / UC " + policy.ThreadsFor(PanKind.Uc) + " / 阿里 " + policy.ThreadsFor(PanKind.Aliyun)
                    + " / 迅雷 " + policy.ThreadsFor(PanKind.Xunlei) + "，同时下载 " + policy.ConcurrentTasks
                    + "，限速 " + (policy.MaxTotalSpeedKb <= 0 ? "不限" : policy.MaxTotalSpeedKb + " KB/s")
                    + "，档位 " + SpeedTier.Name(policy.SpeedTier));
            }
            catch (Exception ex)
            {
                LogDetail("重建下载策略失败: " + ex.Message);
            }
        }

        private AllaVel.DownloadEngine.Planning.DownloadPolicy CapturePolicy(int revision)
        {
            var s = _settings;
            // Without settings, the defaults follow the settings order used below: 3 concurrent
            // tasks, tier 0, zero threads for all four pans, 32 for HDD concurrency, no speed cap,
            // AltLinks 1, strict verify off, auto clean on, empty folders, and null
            // PartsDirsKnown.
            if (s == null)
            {
                return new AllaVel.DownloadEngine.Planning.DownloadPolicy(revision, 3, 0, 0, 0, 0, 0, 32,
                    0, 1, false, true, "", "", null);
            }
            // Null output and parts folders are stored as empty strings, so policy consumers
            // always get a non-null path string.
            return new AllaVel.DownloadEngine.Planning.DownloadPolicy(revision,
                s.ConcurrentTasks, s.SpeedTier,
                s.ThreadsQuark, s.ThreadsUc, s.ThreadsAliyun, s.ThreadsXunlei, s.HddMaxConcurrency,
                s.MaxTotalSpeedKb, s.AltLinks, s.StrictVerify, s.AutoClean,
                s.OutDir ?? "", s.PartsRoot ?? "", s.PartsDirsKnown);
        }

        private void OnScanQrClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The scan window is modal and owned by this window. It hands any recognised text
                // to ApplyScannedText and uses Log for its messages.
                new ScanQrWindow(
                    ApplyScannedText,
                    Log)
                { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                Log("打开二维码识别窗口失败: " + ex.Message);
            }
        }

        private void ApplyScannedText(string text)
        {
            // Blank results are ignored. Otherwise the trimmed text goes into the link box with
            // the caret at its end before it is parsed.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            text = text.Trim();
            try
            {
                LinkBox.Text = text;
                LinkBox.CaretIndex = text.Length;
                var info = ShareUrlParser.Parse(text);
                // Text without a share id is not parsed. It stays in the link box, and a different
                // dialog is shown depending on whether it was recognised as a Quark share code.
                if (string.IsNullOrEmpty(info.PwdId))
                {
                    LogDetail("二维码识别为：" + text);
                    if (info.IsKouling)
                    {
                        AppDialog.Show(this,
                            "识别出的内容是一条夸克口令：\n\n" + text + "\n\n它不是分享链接，本工具无法直接解析。\n请到夸克 App 里打开它，进入分享页后点「分享」→「复制链接」，再把链接粘进来。",
                            "这是夸克口令", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        AppDialog.Show(this,
                            "二维码识别成功，但内容看起来不是分享链接：\n\n" + text + "\n\n已填进链接框，你可以自己确认一下。",
                            "识别结果", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return;
                }
                // An existing passcode in the box is overwritten only when the scanned link
                // carries one.
                if (!string.IsNullOrEmpty(info.Passcode))
                {
                    PassBox.Text = info.Passcode;
                }
                LogDetail("二维码识别出分享链接，开始解析…");
                // Parsing runs through the normal button handler with null sender and args.
                OnParseClick(null, null);
            }
            catch (Exception ex)
            {
                LogDetail("处理识别结果失败: " + ex.Message);
            }
        }

        /// <summary>迅雷客户端：挂上取验证码令牌的回调。</summary>
        private static IPanProvider AttachXunleiCaptcha(IPanProvider provider)
        {
            // Only Xunlei providers get the captcha refresher. The same instance is returned so
            // the call can wrap CreateProviderFor-style expressions.
            var xunlei = provider as Providers.Xunlei.XunleiClient;
            if (xunlei != null)
            {
                xunlei.CaptchaRefresher = XunleiCaptchaFetcher.FetchAsync;
            }
            return provider;
        }

        private void ShowWebView2Missing(string fallbackHint)
        {
            AppDialog.Show(this,
                "缺少 WebView2 运行时，内嵌登录用不了。\n\n不影响使用 —— " + fallbackHint +
                "\n\n想用内嵌登录的话，装一下 WebView2 运行时即可（约 2 MB）：\n" +
                "https://developer.microsoft.com/microsoft-edge/webview2/consumer/",
                "缺少 WebView2 运行时", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>UC 凭证块自己的内嵌登录（别的网盘的登录走各自的块）。</summary>
        private void OnUcWebLogin(object sender, RoutedEventArgs e)
        {
            // Without the WebView2 runtime the login window is never created, and the user is
            // pointed to pasting the cookie manually.
            if (!WebView2Runtime.IsInstalled)
            {
                ShowWebView2Missing("仍然可以在下方输入框里手动粘贴 Cookie。");
                return;
            }
            try
            {
                // On success the cookie is written into the UC cookie box and persisted through
                // ApplySettings, and the UC status display is refreshed.
                new WebLoginWindow(PanKind.Uc,
                    delegate (string cookie)
                    {
                        if (UcCookieBox != null)
                        {
                            UcCookieBox.Text = cookie;
                        }
                        ApplySettings();
                        Log("UC网盘 内嵌登录成功，凭证已保存。");
                        RefreshUcRuntimeStatus();
                    },
                    delegate (string msg) { LogDetail(msg); },
                    true, null)
                { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                Log("打开内嵌登录失败: " + ex.Message);
            }
        }

        private void OpenWebLoginForNewAccount(PanKind kind)
        {
            // Pan kinds not listed here open nothing.
            switch (kind)
            {
                case PanKind.Quark:
                    OnQuarkWebLogin(this, new RoutedEventArgs());
                    break;
                case PanKind.Uc:
                    OnUcWebLogin(this, new RoutedEventArgs());
                    break;
                case PanKind.Aliyun:
                    OnAliyunWebLogin(this, new RoutedEventArgs());
                    break;
                case PanKind.Xunlei:
                    OnXunleiWebLogin(this, new RoutedEventArgs());
                    break;
            }
        }

        /// <summary>夸克网盘这块专门的登录菜单：扫码 / 内嵌。</summary>
        private void OnQuarkLoginMenu(object sender, RoutedEventArgs e)
        {
            // Each menu entry is a label paired with the action run when it is chosen; the
            // original sender and event args are forwarded to the handler.
            ShowChoiceMenu(sender,
                Tuple.Create<string, Action>("扫码登录", delegate { OnQuarkPanScan(sender, e); }),
                Tuple.Create<string, Action>("内嵌登录", delegate { OnQuarkWebLogin(sender, e); }));
        }

        /// <summary>夸克的「没有账号」菜单：软件内注册 / 浏览器打开。</summary>
        private void OnQuarkRegisterMenu(object sender, RoutedEventArgs e)
        {
            ShowChoiceMenu(sender,
                Tuple.Create<string, Action>("软件内注册", delegate { OpenWebLoginForRegister(PanKind.Quark); }),
                Tuple.Create<string, Action>("浏览器打开", delegate { OpenRegisterInBrowser(PanKind.Quark); }));
        }

        /// <summary>
        /// The pan is read from the sender's Tag string, case-insensitively. A missing or
        /// unparsable tag shows no menu. As with any Enum.TryParse, a numeric string is also
        /// accepted.
        /// </summary>
        private void OnPanRegisterMenu(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            PanKind kind;
            if ((fe == null) || !Enum.TryParse(fe.Tag as string, true, out kind))
            {
                return;
            }
            ShowChoiceMenu(sender,
                Tuple.Create<string, Action>("软件内注册", delegate { OpenWebLoginForRegister(kind); }),
                Tuple.Create<string, Action>("浏览器打开", delegate { OpenRegisterInBrowser(kind); }));
        }
    }
}
