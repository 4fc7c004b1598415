using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;

namespace AllaVel
{
    /// <summary>
    /// 浏览：分享 / 我的网盘两种模式下的目录来源、分批展示与文件夹大小，收藏夹面板，解析历史的有效性探测。
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>「分享链接」模式（否则是「我的网盘」）。</summary>
        private bool ShareMode => ShareModeRadio != null && ShareModeRadio.IsChecked == true;

        /// <summary>当前分享走别家网盘的 provider（阿里 / 迅雷等），而不是夸克 / UC 的分享客户端。</summary>
        private bool UsesProvider => _share.Provider != null;

        /// <summary>解析夸克 / UC 分享用的客户端：解析时单独建的，否则就是当前账号同一家的客户端。</summary>
        private QuarkClient ShareClient => _share.Client ?? _panAccount.Client;

        /// <summary>
        /// 转存用的客户端：分享所在网盘的已登录客户端。当前账号就是这一家时用它，否则用带着这家 Cookie 建的分享客户端；
        /// 都没有（未登录、或别家网盘的分享）时为 null，调用方改走免转存。
        /// </summary>
        private QuarkClient TransitClient
        {
            get
            {
                if (_share.Provider != null) return null;
                if (_panAccount.Client != null && _panAccount.Client.Kind == _share.Kind) return _panAccount.Client;
                if (_share.Client != null && !string.IsNullOrEmpty(_share.Client.CookieStr)) return _share.Client;
                return null;
            }
        }

        /// <summary>我的网盘一页：自有列表一次取全，只有第 1 页有内容。</summary>
        private async Task<QuarkClient.DirPage> OwnListDirPageAsync(string fid, int page)
        {
            if (page > 1) return new QuarkClient.DirPage();
            var items = await OwnListDirAsync(fid).ConfigureAwait(true);
            return new QuarkClient.DirPage { Items = new List<QuarkFileEntry>(items), HasMore = false };
        }

        /// <summary>别家网盘分享里的一页：provider 一次列全，只有第 1 页有内容。</summary>
        private async Task<QuarkClient.DirPage> FetchOtherPanDirPageAsync(string fid, int page)
        {
            var provider = _share.Provider;
            if (provider == null || _share.ShareRef == null)
                throw new InvalidOperationException("分享还没解析，请先点「解析」。");
            if (page > 1) return new QuarkClient.DirPage();
            var items = await provider.ListShareDirAsync(_share.ShareRef, fid).ConfigureAwait(true);
            PersistProviderToken(_share.Kind, provider);
            return new QuarkClient.DirPage { Items = new List<QuarkFileEntry>(items), HasMore = false };
        }

        /// <summary>当前目录再展示一批（DirRevealSize 条），其中的文件夹排进大小统计。</summary>
        private void RevealNextBatch()
        {
            var entry = _curDir;
            if (entry == null) return;
            int start = Math.Max(entry.RevealCount, _files.Count);
            int end = Math.Min(start + DirRevealSize, entry.Items.Count);
            var dirs = new List<ShareFileItem>();
            for (int i = start; i < end; i++)
            {
                var it = entry.Items[i];
                _files.Add(it);
                if (it.IsDir) dirs.Add(it);
            }
            entry.RevealCount = end;
            QueueDirSizeScan(dirs);
        }

        /// <summary>
        /// 一个文件夹里所有文件大小之和：逐层列目录，每次列目录先花一份预算；预算用完或上下文过时就抛出，由调用方标记失败 / 丢弃。
        /// </summary>
        private async Task<long> SumDirAsync(string fid, CancellationToken ct, Func<bool> takeBudget, DirSizeScanContext ctx)
        {
            long total = 0;
            var pending = new Stack<string>();
            pending.Push(fid);
            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                if (!IsDirSizeContextCurrent(ctx)) throw new OperationCanceledException();
                if (!takeBudget()) throw new InvalidOperationException("文件夹太多，超出统计上限");
                string cur = pending.Pop();
                IReadOnlyList<QuarkFileEntry> children;
                if (!ctx.ShareMode) children = await OwnListDirAsync(cur).ConfigureAwait(true);
                else if (_share.Provider != null) children = await _share.Provider.ListShareDirAsync(_share.ShareRef, cur, ct).ConfigureAwait(true);
                else children = await ShareClient.ShareDetailAsync(ctx.PwdId, ctx.Stoken, cur, ct).ConfigureAwait(true);
                foreach (var c in children)
                {
                    if (c == null) continue;
                    if (c.IsDir) pending.Push(c.Fid);
                    else if (c.Size > 0) total += c.Size;
                }
            }
            return total;
        }

        // ===== 收藏夹面板 =====

        private bool FavoriteOpen => FavoriteOverlay != null && FavoriteOverlay.Visibility == Visibility.Visible;

        private void OnFavoritesButtonClick(object sender, RoutedEventArgs e)
        {
            if (FavoriteOpen) { HideFavoritePanel(); return; }
            try
            {
                HideHistoryPanel();
                RebuildFavoritePanel();
                if (FavoriteOverlay == null) return;
                FavoriteOverlay.Visibility = Visibility.Visible;
                FavoriteOverlay.Focus();
            }
            catch (Exception ex) { LogDetail("打开收藏夹失败: " + ex.Message); }
        }

        private void OnFavoriteOverlayClick(object sender, RoutedEventArgs e) => HideFavoritePanel();

        private void HideFavoritePanel()
        {
            try
            {
                if (FavoriteOverlay != null) FavoriteOverlay.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>按收藏库重画面板，随后在后台探测各分享是否还有效。</summary>
        private void RebuildFavoritePanel()
        {
            if (FavoriteListPanel == null) return;
            FavoriteListPanel.Children.Clear();
            _favoriteBadges.Clear();
            int gen = ++_favoriteGen;
            var items = FavoriteStore.GetAll();
            if (items.Count == 0)
            {
                FavoriteListPanel.Children.Add(new TextBlock
                {
                    Text = "收藏夹是空的。\n在链接框旁点「收藏」，或在文件上右键「收藏」。",
                    Style = (Style)FindResource("HistoryEmptyText"),
                });
                return;
            }
            foreach (var it in items) FavoriteListPanel.Children.Add(MakeFavoriteRow(it));
            _ = ProbeFavoriteValidityAsync(items, gen);
        }

        // ===== 分享有效性探测 =====

        /// <summary>解析历史：一小时内没探测过的分享逐条探测，失效的亮出「已失效」徽章。</summary>
        private async Task ProbeHistoryValidityAsync(int gen)
        {
            var items = new List<ShareHistoryEntry>(_historyItems);
            var providers = new Dictionary<PanKind, IPanProvider?>();
            var results = new Dictionary<string, int>();
            try
            {
                foreach (var it in items)
                {
                    if (gen != _historyGen) return;
                    if (it == null || string.IsNullOrEmpty(it.PwdId) || FreshEnough(it.ValidityAt)) continue;
                    int? v = await ProbeShareAsync((PanKind)it.PanKind, it.PwdId, it.Passcode, it.StartFid, providers).ConfigureAwait(true);
                    if (v == null) continue;
                    it.Validity = v.Value;
                    it.ValidityAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                    results[it.PwdId] = v.Value;
                    if (gen == _historyGen && _historyBadges.TryGetValue(it.PwdId, out var badge))
                        badge.Visibility = v.Value == 2 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception ex) { LogDetail("探测解析历史有效性失败: " + ex.Message); }
            finally
            {
                DisposeProbeProviders(providers);
                try { HistoryStore.SetShareValidity(results, DateTime.Now.ToString("yyyy-MM-dd HH:mm")); } catch { }
            }
        }

        private async Task ProbeFavoriteValidityAsync(List<FavoriteEntry> items, int gen)
        {
            var providers = new Dictionary<PanKind, IPanProvider?>();
            var results = new Dictionary<string, int>();
            try
            {
                foreach (var it in items)
                {
                    if (gen != _favoriteGen) return;
                    if (it == null || string.IsNullOrEmpty(it.ShareId) || FreshEnough(it.ValidityAt)) continue;
                    var key = FavoriteStore.ValidityKey(it.PanKind, it.ShareId);
                    if (results.ContainsKey(key)) continue;
                    int? v = await ProbeShareAsync((PanKind)it.PanKind, it.ShareId, it.Passcode, it.StartFid, providers).ConfigureAwait(true);
                    if (v == null) continue;
                    results[key] = v.Value;
                    if (gen == _favoriteGen && _favoriteBadges.TryGetValue(key, out var badges))
                        foreach (var b in badges) b.Visibility = v.Value == 2 ? Visibility.Visible : Visibility.Collapsed;
                }
                if (results.Count > 0) FavoriteStore.SetValidity(results);
            }
            catch (Exception ex) { LogDetail("探测收藏有效性失败: " + ex.Message); }
            finally { DisposeProbeProviders(providers); }
        }

        private static void DisposeProbeProviders(Dictionary<PanKind, IPanProvider?> providers)
        {
            foreach (var p in providers.Values) { try { p?.Dispose(); } catch { } }
        }

        /// <summary>探测一条分享：1 = 有效，2 = 失效，null = 判断不了（网络、登录态、没有凭证）。</summary>
        private async Task<int?> ProbeShareAsync(PanKind kind, string shareId, string passcode, string startFid, Dictionary<PanKind, IPanProvider?> providers)
        {
            string panName = PanUrlParser.DisplayNameOf(kind);
            try
            {
                if (kind == PanKind.Quark || kind == PanKind.Uc)
                {
                    string cookie = kind == PanKind.Uc ? _settings.UcCookie : _settings.Cookie;
                    using (var qc = new QuarkClient(cookie ?? "", kind))
                    {
                        string stoken = await qc.GetStokenAsync(shareId, passcode ?? "").ConfigureAwait(true);
                        return string.IsNullOrEmpty(stoken) ? (int?)null : 1;
                    }
                }
                if (!providers.TryGetValue(kind, out var provider)) providers[kind] = provider = BuildProbeProvider(kind);
                if (provider == null) return null;
                var shareRef = new PanShareRef { Kind = kind, ShareId = shareId, Passcode = passcode ?? "", StartFid = startFid };
                await provider.ListShareDirAsync(shareRef, RootShareFidOf(kind, startFid == "0" ? "" : startFid)).ConfigureAwait(true);
                return 1;
            }
            catch (PasscodeRequiredException) { return null; }
            catch (QuarkApiException ex)
            {
                var r = ShareProbeClassifier.FromApiException(ex, panName);
                return r.Status == ShareProbeStatus.Invalid ? 2 : (int?)null;
            }
            catch { return null; }
        }
    }
}
