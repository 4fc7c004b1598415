/*
 * Resumes unfinished downloads that were saved as pending tasks. For each batch it first finds a
 * logged-in client, then fetches a fresh direct link for each task. The route for that fetch is
 * chosen from the task's recorded source, and each success becomes a DownloadJob. Client lookup
 * tries live clients first (current account, share login, per-pan cache) and only then builds
 * clients from saved cookies. One ResumeClientRef is shared across the whole batch, so a client
 * swapped in for one task is reused by the tasks after it. Tasks that cannot start are collected
 * as skips or re-parse requests and reported once per batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using static AllaVel.Core.Support.ClientIdentity;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine;
using AllaVel.DownloadEngine.Models;
using AllaVel.DownloadEngine.Planning;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using DragEventArgs = System.Windows.DragEventArgs;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using Thickness = System.Windows.Thickness;

namespace AllaVel
{
    /// <summary>主窗口：本地拿分享链接 → 调 API → 大文件多线程下载到本机</summary>
    public partial class MainWindow : System.Windows.Window, IStoredCleanupHost
    {
        // 待续传任务的行模板：复选框靠左，大小与状态徽章靠右，文件名填满中间。
        private System.Windows.DataTemplate BuildPendingRowTemplate()
        {
            // DockPanel 主容器：复选框靠左，文件名填中后方，尺寸/状态靠右，
            // 用 Dock 而不是 Grid 列宽，窗口变窄时会自动让文件名吸收剩余空间。
            var dock = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.DockPanel));
            // Each row's data item must expose CanResume, IsChecked, SizeText, BadgeText, FileName
            // and TipText, because the template binds all six by name.
            dock.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 2));

            // 复选框：styleKey 优先 Pending，回退 AppCheckBox。
            var chk = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
            // Falls back to AppCheckBox when PendingCheckBox is missing. If neither resource
            // exists, the checkbox keeps the default WPF style.
            var chkStyle = TryFindResource("PendingCheckBox") as System.Windows.Style;
            if (chkStyle != null)
                chk.SetValue(System.Windows.FrameworkElement.StyleProperty, chkStyle);
            else if (TryFindResource("AppCheckBox") is System.Windows.Style chkFallback)
                chk.SetValue(System.Windows.FrameworkElement.StyleProperty, chkFallback);
            chk.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            chk.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
            // OneWay binding to CanResume greys out the checkbox for tasks that cannot be resumed,
            // so the user cannot tick them.
            chk.SetBinding(System.Windows.UIElement.IsEnabledProperty,
                new System.Windows.Data.Binding("CanResume") { Mode = System.Windows.Data.BindingMode.OneWay });
            // TwoWay with the PropertyChanged trigger writes each click straight to the item's
            // IsChecked, rather than waiting for focus to leave the checkbox.
            chk.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding("IsChecked") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            chk.SetValue(System.Windows.Controls.DockPanel.DockProperty, System.Windows.Controls.Dock.Left);
            dock.AppendChild(chk);

            // 右侧尺寸：固定右贴。
            var size = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            size.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 11.5);
            size.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            size.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0));
            size.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            size.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("SizeText"));
            // SetResourceReference is a dynamic lookup, so a theme switch that replaces
            // TextTertiaryBrush recolours rows already on screen.
            size.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextTertiaryBrush");
            size.SetValue(System.Windows.Controls.DockPanel.DockProperty, System.Windows.Controls.Dock.Right);
            dock.AppendChild(size);

            // 状态徽章：与尺寸同贴右，徽章在尺寸左边
            var badge = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            badge.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 11.0);
            badge.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            badge.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0));
            badge.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("BadgeText"));
            badge.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "WarningBrush");
            // Dock.Right children stack from the right edge in append order, so size is placed
            // first and badge second.
            badge.SetValue(System.Windows.Controls.DockPanel.DockProperty, System.Windows.Controls.Dock.Right);
            dock.AppendChild(badge);

            // 文件名：DockPanel 最后放一个 TextBlock，自动填满剩余宽度；
            // TextTrimming=CharacterEllipsis 让超长文件名稳定截断。
            var name = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            name.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 13.0);
            name.SetValue(System.Windows.Controls.TextBlock.FontWeightProperty, System.Windows.FontWeights.Medium);
            name.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            name.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            name.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis);
            name.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("FileName"));
            name.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextPrimaryBrush");
            // Must stay the last child appended. DockPanel's default LastChildFill gives the
            // leftover width to the final child, so anything appended after this TextBlock would
            // take the fill instead.
            dock.AppendChild(name);

            // ToolTip 绑在 DockPanel 根上。
            dock.SetBinding(System.Windows.FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("TipText"));

            // Built in code through FrameworkElementFactory, so every generated row gets its own
            // copy of this visual tree.
            return new System.Windows.DataTemplate { VisualTree = dock };
        }

        /// <summary>启动时的自动登录还在跑就先等它一会儿（最多 20 秒），再询问未完成的任务。</summary>
        private async System.Threading.Tasks.Task WaitStartupLoginBeforePendingAsync()
        {
            // Returns at once when there is no startup login or it has already finished, so
            // nothing is logged and there is no wait.
            var startup = _panAccount.StartupLoginTask;
            if (startup == null || startup.IsCompleted) return;
            LogDetail("正在等登录态就绪，随后再询问未完成的任务…");
            try
            {
                // Races the login task against a delay of StartupLoginWaitMs. The losing delay is
                // not cancelled; it simply runs out later.
                var done = await System.Threading.Tasks.Task
                    .WhenAny(startup, System.Threading.Tasks.Task.Delay(StartupLoginWaitMs)).ConfigureAwait(true);
                if (done == startup)
                {
                    // Awaiting the finished task again rethrows any failure, and that failure is
                    // swallowed, so a failed login still goes on to ask about pending tasks.
                    try { await startup.ConfigureAwait(true); } catch { }
                    return;
                }
                // On timeout the login keeps running in the background. Only this wait ends, and
                // the caller proceeds without a client.
                LogDetail("登录态校验超过 20 秒仍未完成，先询问未完成的任务（稍后可在任务页重试续传）。");
            }
            catch { }
        }

        /// <summary>
        /// 续传要用的客户端：先用登录抽屉/管理账号里现成的；启动时自动登录还在跑就等它跑完，
        /// 它登好了就复用；这一步没有现成客户端时，先找缓存里的活客户端，再按当前网盘探活一次保存的
        /// 登录态；最后才拿设置里保存的登录态建一个临时的（可能空）。
        /// </summary>
        private async System.Threading.Tasks.Task<QuarkClient> EnsureClientForResumeAsync()
        {
            // The share login's client takes priority over the account client when both exist.
            if (_share.Client != null) return _share.Client;
            if (_panAccount.Client != null) return _panAccount.Client;
            LogDetail("续传需要登录态，正在等待自动登录完成…");
            var startup = _panAccount.StartupLoginTask;
            // Unlike WaitStartupLoginBeforePendingAsync this wait has no time limit, so resuming
            // waits for however long the startup login takes.
            if (startup != null && !startup.IsCompleted)
            {
                try
                {
                    await startup.ConfigureAwait(true);
                }
                catch { /* 登不上不影响往下回退 */ }
            }

            if (_panAccount.Client != null)
            {
                LogDetail("自动登录已完成，开始续传。");
                return _panAccount.Client;
            }

            // 自动登录还没写回客户端，但上次会话留在 QuarkCache 的活客户端照样能用——直接拿它续传。
            if (TryGetLiveQuarkClient(_panAccount.ActiveKind) is { } quickCached)
            {
                LogDetail("自动登录尚未完成，已复用缓存里的活客户端开始续传。");
                return quickCached;
            }
            if (OwnIsQuarkLike)
            {
                // EnsureLiveQuarkClientAsync returns a client even when validation fails. A
                // non-null result here therefore only means a saved cookie existed and the client
                // could be constructed; it says nothing about the session being valid.
                var probed = await EnsureLiveQuarkClientAsync(_panAccount.ActiveKind, CancellationToken.None).ConfigureAwait(true);
                if (probed != null)
                {
                    LogDetail("自动登录尚未完成，已按保存的登录态探活后开始续传。");
                    return probed;
                }
            }

            // Reached when probing returned null, for example when the constructor threw or the
            // saved cookie for ActiveKind was blank. This last attempt always uses
            // _settings.Cookie together with ActiveKind.
            if (!string.IsNullOrEmpty(_settings.Cookie) && OwnIsQuarkLike)
            {
                try
                {
                    LogDetail("自动登录尚未完成，已直接用保存的登录态开始续传。");
                    return new QuarkClient(_settings.Cookie, _panAccount.ActiveKind);
                }
                catch (Exception ex)
                {
                    LogDetail("用保存的登录态续传失败: " + ex.Message);
                }
            }
            // Null lets ResumePendingBatchAsync decide between the login notice and continuing,
            // depending on IsLoggedInAny.
            return null;
        }

        /// <summary>按任务所属网盘取用客户端；可以就地为那个网盘的登录态建一个。</summary>
        private QuarkClient TryBuildQuarkClientFor(PanKind kind)
        {
            // Unlike EnsureLiveQuarkClientAsync, a freshly built client here is neither validated
            // nor cached. Any kind other than Uc or Quark ends at the final null.
            var cached = TryGetLiveQuarkClient(kind);
            if (cached != null) return cached;
            try
            {
                if (kind == PanKind.Uc && !string.IsNullOrEmpty(_settings.UcCookie))
                    return new QuarkClient(_settings.UcCookie, PanKind.Uc);
                if (kind == PanKind.Quark && !string.IsNullOrEmpty(_settings.Cookie))
                    return new QuarkClient(_settings.Cookie, PanKind.Quark);
            }
            catch (Exception ex) { LogDetail("按网盘建客户端失败(" + kind + "): " + ex.Message); }
            return null;
        }

        /// <summary>只拿已有的活客户端（不建新的）：当前账号、分享登录态或上次会话留下的缓存。</summary>
        private QuarkClient TryGetLiveQuarkClient(PanKind kind)
        {
            // Only PanKind.Quark and PanKind.Uc use QuarkClient, so every other kind gets null
            // without touching any state.
            if (kind != PanKind.Quark && kind != PanKind.Uc) return null;
            try
            {
                // 先看当前账号 + 分享登录态，再看上次会话留下的各网盘活客户端缓存。
                if (_panAccount.Client != null && _panAccount.Client.Kind == kind) return _panAccount.Client;
                if (_share.Client != null && _share.Client.Kind == kind) return _share.Client;
                // A cache entry that exists but holds null is treated the same as a missing entry.
                if (_panAccount.QuarkCache.TryGetValue(kind, out var cached) && cached != null) return cached;
            }
            catch (Exception ex) { LogDetail("取活客户端失败(" + kind + "): " + ex.Message); }
            return null;
        }

        /// <summary>
        /// 任务属于另一个同族账号（不是本机当前账号）时，
        /// 改采用该账号自己保存的凭据建一个<b>临时</b>
        /// 客户端——否则别人的分享会拿本账号 Cookie 取链，续传全数失败。
        /// 任务属于当前账号、或拿不到他号 Cookie 时返回 null 走原流程。
        /// </summary>
        private QuarkClient TryBuildClientForAccount(PanKind kind, string accountTag)
        {
            if (string.IsNullOrEmpty(accountTag)) return null;
            if (kind != PanKind.Quark && kind != PanKind.Uc) return null;
            // Computes the tag of the account currently live for this pan kind; the cast passes
            // the enum's integer value. Without a current tag there is nothing to compare against,
            // so the normal flow is kept.
            string currentTag = ComputeAccountTag((int)kind);
            if (string.IsNullOrEmpty(currentTag)) return null;
            // 活客户端的标识等于记录标识 = 记录本来就属于当前账号（或同账号重登），
            // 返回 null 让调用方直接用那个客户端——不要自作主张再建临时他号客户端。
            if (string.Equals(currentTag, accountTag, StringComparison.Ordinal)) return null;
            // 两边标识不可比较就不认账，避免误用无关账号续传。
            if (!AccountIdentity.Comparable(currentTag, accountTag)) return null;
            // The stored cookie is looked up by the task's own accountTag, not by the current
            // account.
            var cookie = TryCookieFromAccountStore(kind, accountTag);
            if (string.IsNullOrEmpty(cookie)) return null;
            try
            {
                LogDetail("续传取链：任务属于另一个 " + PanUrlParser.DisplayNameOf(kind)
                    + " 账号，改用该账号自己的凭据建临时客户端");
                // The new client is not placed in any cache, so IsBorrowedQuarkClient returns
                // false for it. FetchResumeUrlAsync may therefore dispose it when a later task
                // swaps in another client.
                return new QuarkClient(cookie, kind);
            }
            catch (Exception ex) { LogDetail("续传取链：按账号建临时客户端失败：" + ex.Message); return null; }
        }

        /// <summary>
        /// 上面那些都拿不到时按这个网盘的登录态保险一次：优先用上次会话里留下的活客户端，
        /// 否则在对应网盘上<b>校验</b>保存的 Cookie，并把建出的客户端缓存起来。
        /// 校验没通过也照样返回，仍继续尝试取链。
        /// </summary>
        private async System.Threading.Tasks.Task<QuarkClient> EnsureLiveQuarkClientAsync(PanKind kind, CancellationToken ct)
        {
            var cached = TryGetLiveQuarkClient(kind);
            if (cached != null) return cached;   // 缓存里就是活的

            // Uc reads UcCookie, and every other kind reads Cookie.
            string saved = kind == PanKind.Uc ? _settings.UcCookie : _settings.Cookie;
            if (string.IsNullOrWhiteSpace(saved)) return null;

            QuarkClient made = null;
            try
            {
                made = new QuarkClient(saved, kind);
                try
                {
                    // ConfigureAwait(false) means the log and cache write below may run on a
                    // thread-pool thread rather than the UI thread.
                    var v = await made.ValidateAsync().ConfigureAwait(false);
                    // Item1 carries the validation verdict. Either verdict falls through to
                    // caching and returning the client.
                    LogDetail("续传前探活 " + PanUrlParser.DisplayNameOf(kind) + "：" + (v.Item1 ? "登录态有效" : "校验未通过（仍继续尝试取链）"));
                }
                catch (Exception ex)
                {
                    LogDetail("续传前探活 " + PanUrlParser.DisplayNameOf(kind) + " 出错（仍继续尝试取链）：" + ex.Message);
                }
                // The first writer wins. If the key already exists, even with a null value, the
                // new client is returned but not cached, and IsBorrowedQuarkClient will not treat
                // it as borrowed.
                if (!_panAccount.QuarkCache.ContainsKey(kind)) _panAccount.QuarkCache[kind] = made;
                return made;
            }
            catch (Exception ex)
            {
                LogDetail("按网盘建客户端失败(" + kind + "): " + ex.Message);
                // made is still null when the constructor itself threw, which is why the
                // null-conditional call is needed.
                try { made?.Dispose(); } catch { }
                return null;
            }
        }

        /// <summary>这个客户端是不是主窗口自己管理的（当前账号、分享登录态 + 账号缓存）——borrowed 的不许 Dispose。</summary>
        private bool IsBorrowedQuarkClient(QuarkClient c)
        {
            // The comparison is by reference: only these exact instances count as owned by the
            // window, and anything else belongs to the caller.
            if (c == null) return false;
            if (c == _panAccount.Client) return true;
            if (c == _share.Client) return true;
            foreach (var kv in _panAccount.QuarkCache)
                if (kv.Value == c) return true;
            return false;
        }

        /// <summary>用设置里保存的登录态临时建一个客户端（不缓存、不改账号状态）；没有就返回 null。</summary>
        private QuarkClient TryBuildQuarkClientFromSettings()
        {
            try
            {
                // Preference order. Uc is used when it is the active kind and has a cookie;
                // otherwise the Quark cookie; otherwise the Uc cookie. With ActiveKind Quark, an
                // empty Cookie and a set UcCookie, this yields a Uc client.
                if (_panAccount.ActiveKind == PanKind.Uc && !string.IsNullOrEmpty(_settings.UcCookie))
                    return new QuarkClient(_settings.UcCookie, PanKind.Uc);
                if (!string.IsNullOrEmpty(_settings.Cookie))
                    return new QuarkClient(_settings.Cookie, PanKind.Quark);
                if (!string.IsNullOrEmpty(_settings.UcCookie))
                    return new QuarkClient(_settings.UcCookie, PanKind.Uc);
            }
            catch (Exception ex) { LogDetail("用保存的登录态建客户端失败: " + ex.Message); }
            return null;
        }

        /// <summary>记录上带着的来源（任务自己的意图）；没有记录就当夸克自有。</summary>
        private static PendingSource ResolvePendingSource(AllaVel.DownloadEngine.PendingInfo pi)
        {
            // A null record falls back to QuarkOwn. All other cases are decided by
            // PendingSourceRules from the share flag, pan kind and saved fid.
            if (pi == null) return PendingSource.QuarkOwn;
            return PendingSourceRules.From(pi.FromShare, pi.PanKind, pi.SavedFid);
        }

        private async System.Threading.Tasks.Task ResumePendingBatchAsync(List<PendingTask> tasks)
        {
            // The UI policy is read once, so every job in this batch uses the same parts root.
            var policy = UiPolicy;
            // The wrapper is passed into every FetchResumeUrlAsync call, so a client built or
            // swapped in for one task carries over to the tasks after it.
            var clients = new ResumeClientRef(await EnsureClientForResumeAsync());
            // A null client is allowed through when some account is logged in, because other
            // routes build their own clients per task.
            if (clients.Value == null && !IsLoggedInAny)
            {
                NoticeNeedLogin("续传需要先登录，进度记录都在，登录后继续即可", true);
                // This return comes before SetBusy(true) and the try block, so the finally below
                // does not run for it.
                return;
            }
            SetBusy(true);
            var jobs = new List<DownloadJob>();
            // 跳过的任务逐条攒起来，最后一次汇总通知。
            var skipped = new List<SkippedResume>();
            // 需要重新解析的（阿里/迅雷没进去的旧任务）也一次性汇总。
            var needReparse = new List<string>();
            // Threads are split up front across all tasks by size and pan kind. alloc[i] belongs
            // to tasks[i].
            var alloc = AllocateThreadsByPan(
                tasks.Select(p => p.Size).ToList(),
                tasks.Select(p => (PanKind)p.PanKindValue).ToList());
            int allocIdx = 0;
            // 取链时拿到的真实大小；没拿到的不记。
            var knownSizes = new Dictionary<PendingTask, long>();
            try
            {
                foreach (var p in tasks)
                {
                    int myAlloc = allocIdx < alloc.Length ? alloc[allocIdx] : ThreadsFor((PanKind)p.PanKindValue);
                    // Incremented before the try block, so a task that is skipped by continue or
                    // an exception still uses up its slot and later tasks keep their matching
                    // allocation.
                    allocIdx++;
                    string continueFailWhy = null;
                    bool continueFailLogin = false;
                    string accHint = null;   // 账号错配提示并进失败归因
                    try
                    {
                        // 账号错配 = 续传会用错账号的登录态取链（大概率全数失败）。
                        string acctNote = CheckAccountMismatch(p);
                        if (!string.IsNullOrEmpty(acctNote))
                        {
                            Log($"[{p.Name ?? "?"}] 提示：{acctNote}");
                            accHint = acctNote;
                        }
                        // Each task gets its own 45-second budget for fetching a link. The using
                        // declaration disposes the source at the end of each iteration, including
                        // on continue.
                        using var linkCts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                        // 取链并拿出响应里的大小，留给后面算 SourceKey 用。
                        var kind = (PanKind)p.PanKindValue;
                        // No ConfigureAwait here, so the loop resumes on the caller's context even
                        // though FetchResumeUrlAsync continues without it internally.
                        var resume = await FetchResumeUrlAsync(p, clients, knownSizes, linkCts.Token);
                        // Skip and NeedsReparse outcomes go into separate lists because they are
                        // reported differently: only re-parse requests raise a toast.
                        if (resume.Skip != null) { skipped.Add(resume.Skip); continue; }
                        if (resume.NeedsReparse) { needReparse.Add(resume.Name ?? "?"); continue; }
                        var url = resume.Url;
                        continueFailWhy = resume.FailWhy;
                        continueFailLogin = resume.FailLogin;
                        // url may still be empty here; BuildResumeJob then tries the saved link
                        // snapshot before giving up.
                        var job = BuildResumeJob(p, url, myAlloc, policy, clients.Value, kind, knownSizes);
                        if (job == null)
                        {
                            Log($"[{p.Name}] 续传取链失败（可能分享已失效或需要重新解析）。");
                            skipped.Add(new SkippedResume
                            {
                                Name = p.Name ?? "?",
                                Reason = ResumeBatchRules.SkipReasonForFetchFailure(continueFailWhy, accHint),
                                NeedLogin = continueFailLogin
                            });
                            continue;
                        }
                        jobs.Add(job);
                    }
                    catch (OperationCanceledException)
                    // 这条取链超时的时候就不会挂在 UI 上了，批量续传剩下还能跑的会正常推进。
                    {
                        Log($"[{p.Name ?? "?"}] 续传取链超时（45 秒无响应），已跳过这条。可稍后重试，进度记录都在，不会重下。");
                        skipped.Add(new SkippedResume { Name = p.Name ?? "?", Reason = "取链超时（45 秒无响应）" });
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Log($"[{p.Name ?? "?"}] 续传失败: {ex.Message}");
                        skipped.Add(new SkippedResume { Name = p.Name ?? "?", Reason = ex.Message });
                    }
                }

                // 跳过的文件（取链失败的）、需要重新解析的（缺分享信息的）都在这一次汇总里说清楚。
                ReportResumeSkips(skipped, needReparse);

                if (jobs.Count == 0)
                {
                    ReportNothingResumed(skipped);
                    return;
                }

                // Runs after all links are fetched, so sizes learned during fetching can change
                // how threads are shared among the jobs that survived.
                ReallocateResumeThreads(jobs, knownSizes, tasks.Count);

                CommitResumedJobs(jobs, alloc);
            }
            finally
            {
                // Also runs on the early return when no jobs were built. RunOnUi is used because
                // this method may resume off the UI thread.
                RunOnUi(() => SetBusy(false));
            }
        }

        /// <summary>为一条续传任务建下载作业：有新直链就用；没有就退回记录里保存的直链快照；
        /// 两者都没有就返回 null，由调用方汇总报"取链失败"。</summary>
        private DownloadJob BuildResumeJob(PendingTask p, string url, int myAlloc,
            DownloadPolicy policy, QuarkClient client, PanKind kind, IDictionary<PendingTask, long> knownSizes)
        {
            // 直链快照里带着的请求上下文；没有就按网盘补默认值。
            string cookieCtx = null, refererCtx = null, uaCtx = null, originCtx = null;
            // 取链失败但记录里带着上次拿到的直链快照——改用这条可能已过期的旧链发起续传，
            // 不行会如实报错。
            if (string.IsNullOrEmpty(url) &&
                LinkSnapshot.TryUnpack(p.LinkSnapshot, out var snapUrl, out var snapCookie,
                    out var snapReferer, out var snapUserAgent, out var snapOrigin) &&
                !string.IsNullOrEmpty(snapUrl))
            {
                // Cookie, referer, user agent and origin are taken from the snapshot only when the
                // fresh fetch produced no URL. A fresh URL always uses the per-pan defaults below.
                cookieCtx = snapCookie;
                refererCtx = snapReferer;
                uaCtx = snapUserAgent;
                originCtx = snapOrigin;
                url = snapUrl;
                Log($"[{p.Name ?? "?"}] 取链失败，改用上次保存的直链继续（可能已过期，不行会如实报错）。");
            }
            // Null tells ResumePendingBatchAsync to record a fetch-failure skip.
            if (string.IsNullOrEmpty(url)) return null;
            var dest = p.Dest;
            // Failures are ignored. A dest with no directory part makes GetDirectoryName return
            // null, CreateDirectory throws, and the exception is swallowed.
            try { Directory.CreateDirectory(Path.GetDirectoryName(dest)); } catch { }
            // Name falls back to the destination's file name when the record has none.
            var job = new DownloadJob
            {
                Name = p.Name ?? Path.GetFileName(dest),
                Url = url,
                UrlIssuedUtc = DateTime.UtcNow,
                UrlExpiresUnix = LinkQuality.ExpiresUnix(url),
                Dest = dest,
                // 过期重取用活着的账号：闭包里读这条任务所属账号的最新 Cookie。
                Cookie = cookieCtx ?? PendingDownloadCookie(kind, client),
                CookieProvider = () => LiveCookieFor(kind, p.AccountTag),
                Referer = refererCtx ?? DownloadRefererFor(kind),
                UserAgent = uaCtx ?? DownloadUserAgentFor(kind),
                Origin = originCtx ?? DownloadOriginFor(kind),
                UseOpenSsl = DownloadUseOpenSslFor(kind),
                UseH2 = H2Switch.Enabled,
                // 这条记录所属网盘的线程上限；限速也按记录所属网盘取。
                MaxParallelCount = ThreadsFor((PanKind)p.PanKindValue),
                SlowFloorBps = SlowFloorFor((PanKind)p.PanKindValue),
                MaxTotalSpeedBytes = TotalSpeedCapBytes,
                PanKind = p.PanKindValue,
                ExtraHeaders = DownloadExtraHeadersFor((PanKind)p.PanKindValue),
                Threads = myAlloc,
                // 校验信息随任务记录恢复。
                Md5 = p.Md5, Sha1 = p.Sha1, Sha256 = p.Sha256,
                // 取链拿到了真实大小就用它算 SourceKey，否则用记录里的大小。
                SourceKey = BuildSourceKey(knownSizes.TryGetValue(p, out var ks) && ks > 0 ? ks : p.Size, p.PanKindValue, p.Fid),
                // 配置里的"下载缓存目录"，空串时用默认。
                PartsRoot = string.IsNullOrWhiteSpace(policy.PartsRoot) ? null : policy.PartsRoot,
                // 把这条任务（分享/自有网盘、目录）存进作业，续传链路才能把记录更新回去。
                Pending = new AllaVel.DownloadEngine.PendingInfo
                {
                    PwdId = p.PwdId,
                    Stoken = p.Stoken,
                    Passcode = p.Passcode,
                    Fid = p.Fid,
                    Token = p.Token,
                    FromShare = p.FromShare,
                    RelDir = p.RelDir ?? "",
                    Dest = dest,
                    Size = p.Size,
                    Md5 = p.Md5,
                    Sha1 = p.Sha1,
                    Sha256 = p.Sha256,
                    StartFid = p.StartFid,
                    ShareRelDir = p.ShareRelDir,
                    PanKind = p.PanKindValue,
                    // 过期重取时活客户端判定用"这条任务属于哪个账号"。
                    AccountTag = p.AccountTag,
                    ShareUrl = p.ShareUrl, SavedFid = p.SavedFid
                }
            };
            // Assigned after construction because the object initializer cannot refer to job
            // itself. The refresher needs the finished job, including its Pending record.
            job.LinkRefresher = ct => RefreshLinkAsyncForPending(job, ct);
            // True only for share tasks of PanKind.Quark. Every other route leaves this false.
            job.ResumeCannotRefresh = p.FromShare && p.PanKindValue == (int)PanKind.Quark;
            return job;
        }

        /// <summary>
        /// 为一条续传任务取新直链：按记录上的来源选取链路径；取链响应带大小时记进 knownSizes，
        /// 记录里还没有大小的顺便补上。
        /// </summary>
        private async System.Threading.Tasks.Task<ResumeFetchOutcome> FetchResumeUrlAsync(PendingTask p, ResumeClientRef clients,
            System.Collections.Generic.IDictionary<PendingTask, long> knownSizes, System.Threading.CancellationToken ct)
        {
            string failWhy = null; bool failLogin = false;
            var kind = (PanKind)p.PanKindValue;
            string url;
            // The route depends on both the recorded source and the pan kind. The four branches
            // below are ProviderShare, ProviderOwn, QuarkShare and everything else.
            var route = ResumeRoutePolicy.Decide(p.ResolveSource(), p.PanKindValue);
            if (route == ResumeRoute.ProviderShare)
            {
                // 分享态：分享 ID 补全 → 取链。
                if (string.IsNullOrEmpty(p.PwdId))
                {
                    // 先从分享历史恢复。
                    var fromHist = TryRecoverShareIdForPending(p);
                    if (!string.IsNullOrEmpty(fromHist))
                    {
                        p.PwdId = fromHist;
                        LogDetail($"[{p.Name ?? "?"}] 记录里缺分享 ID，已从分享历史恢复。");
                    }
                }
                if (string.IsNullOrEmpty(p.PwdId) && !string.IsNullOrEmpty(p.ShareUrl))
                {
                    LogDetail($"[{p.Name ?? "?"}] 记录里缺分享 ID，正用原始分享链接重新解析…");
                    try
                    {
                        var si = Providers.Shared.ShareUrlParser.Parse(p.ShareUrl);
                        if (si != null && !string.IsNullOrEmpty(si.PwdId))
                        {
                            p.PwdId = si.PwdId;
                            // Passcode and StartFid are filled only when blank, so values already
                            // on the record are never overwritten by the parse.
                            if (string.IsNullOrEmpty(p.Passcode)) p.Passcode = si.Passcode;
                            if (string.IsNullOrEmpty(p.StartFid)) p.StartFid = si.StartFid;
                            LogDetail($"[{p.Name ?? "?"}] 已从原始链接重新解析出分享 ID。");
                        }
                    }
                    catch (Exception ex) { LogDetail($"[{p.Name ?? "?"}] 重新解析分享链接失败: {ex.Message}"); }
                }
                if (string.IsNullOrEmpty(p.PwdId))
                {
                    // 既没有分享 ID、也没有原始分享链接——告诉用户怎么接着下。
                    p.ResumeHint = "缺分享 ID 与原始分享链接，无法自动重取直链";
                    LogDetail($"[{p.Name ?? "?"}] 这条记录既没有分享 ID、也没有原始分享链接，无法自动恢复。"
                        + "回「下载」页重新解析这个分享即可接着下（不会重下）。");
                    return new ResumeFetchOutcome { NeedsReparse = true, Name = p.Name };
                }
                // ConfigureAwait(false) means the record changes below may happen off the UI
                // thread.
                var shareLink = await FetchShareLinkForPendingAsync(kind, p.PwdId, p.Passcode, p.StartFid, p.Fid, p.Token, ct).ConfigureAwait(false);
                url = shareLink == null ? null : shareLink.Url;
                // failWhy and failLogin are set only when a response came back without a URL. A
                // null response leaves both unset.
                if (string.IsNullOrEmpty(url) && shareLink != null) { failWhy = shareLink.Error; failLogin = shareLink.NeedLogin; }
                // 取链响应带大小：拿到就记下。
                if (shareLink != null && shareLink.Size > 0)
                {
                    // p.Size is only filled when it was unknown, while knownSizes always takes the
                    // fetched size, so SourceKey uses the fresh value even when the record already
                    // had one.
                    if (p.Size <= 0) p.Size = shareLink.Size;
                    knownSizes[p] = shareLink.Size;
                }
            }
            else if (route == ResumeRoute.ProviderOwn)
            {
                // 自有文件：fid + token 取链。
                var ownLink = await FetchOwnLinkForPendingAsync(kind, p.Fid, p.Token, ct).ConfigureAwait(false);
                url = ownLink == null ? null : ownLink.Url;
                if (string.IsNullOrEmpty(url) && ownLink != null)
                {
                    failWhy = ownLink.Error; failLogin = ownLink.NeedLogin;
                }
                // 自有文件的取链响应带大小，与分享态一样——任务没拿到过大小时用它补进记录。
                if (ownLink != null && ownLink.Size > 0)
                {
                    if (p.Size <= 0) p.Size = ownLink.Size;
                    knownSizes[p] = ownLink.Size;
                }
            }
            else if (route == ResumeRoute.QuarkShare)
            {
                // 夸克分享：分享凭证过期时自动重新解析，并把新的 stoken / token 写回记录。
                if (clients.Value == null)
                    clients.Value = TryBuildQuarkClientFromSettings();
                if (clients.Value == null)
                {
                    Log($"[{p.Name}] 这条是夸克分享，需要夸克登录态才能续传，已跳过。");
                    NoticeNeedLogin("这条是夸克分享，需要夸克登录态才能续传", false);
                    return new ResumeFetchOutcome { Skip = new SkippedResume { Name = p.Name ?? "?", Reason = "需要夸克登录态", NeedLogin = true } };
                }
                url = await GetShareLinkWithReResolveAsync(clients.Value, p.Fid, p.Token, p.PwdId, p.Stoken, p.Passcode,
                    p.StartFid, p.ShareRelDir, (freshStoken, freshToken) =>
                    {
                        Log($"[{p.Name}] 分享凭证已过期，已自动重新解析分享。");
                        p.Stoken = freshStoken;
                        p.Token = freshToken;
                    }, ct).ConfigureAwait(false);
            }
            else
            {
                // 其余：按任务所属网盘（和账号）选客户端，走自有文件取链。
                if (clients.Value == null || clients.Value.Kind != kind)
                {
                    var specific = TryBuildClientForAccount(kind, p.AccountTag)
                        ?? await EnsureLiveQuarkClientAsync(kind, ct).ConfigureAwait(false);
                    if (specific != null)
                    {
                        var prev = clients.Value;
                        clients.Value = specific;
                        // Only clients this method owns are disposed. Borrowed ones stay with the
                        // account, share login or cache. If no replacement was found, a non-null
                        // client of another kind stays in place for this fetch.
                        if (prev != null && !IsBorrowedQuarkClient(prev))
                        {
                            try { prev.Dispose(); } catch { }
                        }
                    }
                }
                if (clients.Value == null)
                {
                    Log($"[{p.Name}] 需要 {PanUrlParser.DisplayNameOf(kind)} 登录态才能续传，已跳过。");
                    NoticeNeedLogin($"需要 {PanUrlParser.DisplayNameOf(kind)} 登录态才能续传", false);
                    return new ResumeFetchOutcome { Skip = new SkippedResume { Name = p.Name ?? "?", Reason = $"需要 {PanUrlParser.DisplayNameOf(kind)} 登录态", NeedLogin = true } };
                }
                var targets = new List<LinkTarget>
                {
                    new LinkTarget { Fid = p.Fid, Token = p.Token ?? "", Name = p.Name }
                };
                var result = await LinkFetchGateway.FetchQuarkOwnAsync(clients.Value, targets, ct);
                // Picks the first usable entry. When none is usable, url stays null and
                // BuildResumeJob falls back to the snapshot.
                var link = LinkPick.FirstUsable(result);
                // url stays null when no usable link came back.
                url = link == null ? null : link.DownloadUrl;
                if (link != null && link.Size > 0)
                {
                    if (p.Size <= 0)
                    {
                        p.Size = link.Size;
                        LogDetail($"[{p.Name ?? "?"}] 取链时拿到真实大小 {Util.FormatSize(link.Size)}，已补进记录。");
                    }
                    knownSizes[p] = link.Size;
                }
            }
            // Only the ProviderShare and ProviderOwn branches set FailWhy and FailLogin. The other
            // routes report a missing URL without a reason.
            return new ResumeFetchOutcome { Url = url, FailWhy = failWhy, FailLogin = failLogin };
        }

        /// <summary>续传的失败/待办汇总弹窗——一趟一通知。</summary>
        private void ReportResumeSkips(List<SkippedResume> skipped, List<string> needReparse)
        {
            // Only logs. With both lists empty this method does nothing.
            if (skipped.Count > 0)
                Log($"有 {skipped.Count} 个任务这次没能开始续传：{string.Join("、", skipped.Select(s => s.Name))}");
            if (needReparse.Count > 0)
            {
                Log($"有 {needReparse.Count} 个阿里/迅雷任务缺分享信息，需要重新解析：{string.Join("、", needReparse)}");
                // The count is copied into a local before the lambda, which posts the toast to the
                // UI thread.
                int rn = needReparse.Count;
                RunOnUi(() => NotifyToast.Show("需要重新解析分享", $"{rn} 个旧任务缺分享信息，回「下载」页重新解析该链接即可接着下（不会重下）", null));
            }
        }
    }
}
