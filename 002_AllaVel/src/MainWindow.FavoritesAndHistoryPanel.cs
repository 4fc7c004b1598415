/*
 * Builds the main window's favorites and parse-history panels and handles the actions on them.
 * Favorites come from the link box or the selected file and are saved through FavoriteStore;
 * clicking one fills the link box, re-parses, and for a file stores a pending directory, name and
 * fid that TryDrillToFavoriteTarget consumes once to walk into the folder and select the file.
 * History rows are read from HistoryStore and added in batches as the list scrolls, with day-group
 * labels. Both row kinds register their "已失效" badge borders in a dictionary so validity results
 * can later show or hide them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AllaVel
{
    public partial class MainWindow
    {
        // ===== 收藏夹项（行 / 重命名 / 菜单） =====
        // 把收藏夹里的一条记录画成一行：
        //   - 左侧 34pt 圆角方块：文件按文件名取图标 FileTypeIconConverter.GeometryFor + BrushKeyFor；
        //     文件夹 → IconFolder + WarningBrush。
        //   - 中间 名字（InlineNameEditor 可改）/ 副标题「网盘名 · 存入时间 · RelDir · /s/分享id 前 8 位」。
        //   - 右侧小「已失效」徽章：Validity==2 时显示。
        //   - 点击整行 → 重新打开这条收藏（OnFavoriteItemClick）。
        private UIElement MakeFavoriteRow(FavoriteEntry it)
        {
            // Pan display name, used both as the fallback row title for share favorites and as the
            // start of the meta line.
            var kindName = AllaVel.Providers.Shared.PanUrlParser.DisplayNameOf((AllaVel.Core.Api.PanKind)it.PanKind);

            // Icon tile; brushes are resource references rather than fixed values so they follow a
            // theme switch.
            var iconBorder = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            iconBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceSunkenBrush");
            iconBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrushSoft");

            // Files get a glyph chosen from the file name's extension; anything that isn't a file
            // is drawn as a folder.
            var glyph = new Path
            {
                Data = it.IsFile
                    ? FileTypeIconConverter.GeometryFor(it.Name ?? "")
                    : (Geometry)FindResource("IconFolder"),
                Stretch = Stretch.Uniform,
                Width = 17,
                Height = 17,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Stroke colour follows the same file-or-folder choice as the geometry above, so glyph
            // and colour always match.
            glyph.SetResourceReference(Shape.StrokeProperty,
                it.IsFile
                    ? FileTypeIconConverter.BrushKeyFor(it.Name ?? "")
                    : "WarningBrush");
            iconBorder.Child = glyph;

            // Column 1 of the row grid: the editable name above the meta line.
            var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // 名字行可就地改名，显示态用 HistoryNameText；改名提交走 FavoriteStore.Rename。
            var nameEditor = InlineNameEditor.Create(
                string.IsNullOrEmpty(it.Name) ? (it.IsFile ? "" : kindName + " 分享") : it.Name!,
                it.Name ?? "",
                "HistoryNameText",
                newName =>
                {
                    // Old name is captured before the entry is changed, so the log can show both
                    // sides.
                    var old = it.Name ?? "";
                    // The store is updated first; if it refuses, the in-memory entry keeps its old
                    // name and false goes back to the editor.
                    if (!FavoriteStore.Rename(it, newName)) return false;
                    it.Name = newName;
                    Log("已重命名收藏：" + old + " → " + newName);
                    NoticeFavorite("已重命名为「" + newName + "」");
                    return true;
                });
            body.Children.Add(nameEditor);
            body.Children.Add(new TextBlock
            {
                Text = FavoriteMetaOf(it),
                Style = (Style)FindResource("HistoryMetaText"),
            });

            var badge = new TextBlock { Text = "已失效", FontSize = 11 };
            badge.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            var badgeBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 2, 7, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 2, 0),
                Visibility = Visibility.Collapsed,
                Child = badge,
            };
            badgeBorder.SetResourceReference(Border.BackgroundProperty, "DangerLightBrush");
            // Only the stored value 2 shows the badge at build time; any other value leaves it
            // collapsed until a later validity update.
            if (it.Validity == 2)
                badgeBorder.Visibility = Visibility.Visible;
            // The badge goes into a list under a key built from pan kind and share id, because a
            // share favorite and file favorites from the same share all share one key and must all
            // change together.
            var vkey = FavoriteStore.ValidityKey(it.PanKind, it.ShareId);
            if (!_favoriteBadges.TryGetValue(vkey, out var bList))
            {
                bList = new List<Border>();
                _favoriteBadges[vkey] = bList;
            }
            // The border is appended even when it is collapsed, so a later validity result can
            // reveal it.
            bList.Add(badgeBorder);

            // Three columns: auto-sized icon, body taking the remaining width, auto-sized badge.
            var rowGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Gap between icon and text is set on the body rather than on the icon.
            body.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(iconBorder, 0);
            Grid.SetColumn(body, 1);
            Grid.SetColumn(badgeBorder, 2);
            rowGrid.Children.Add(iconBorder);
            rowGrid.Children.Add(body);
            rowGrid.Children.Add(badgeBorder);

            // The whole row is a button whose Tag carries the entry, which OnFavoriteItemClick
            // reads back.
            var row = new System.Windows.Controls.Button
            {
                Content = rowGrid,
                Style = (Style)FindResource("HistoryRowButton"),
                Tag = it,
                ToolTip = it.IsFile
                    ? "重新打开并定位到：" + it.Name
                    : "重新打开这个分享",
            };
            row.Click += OnFavoriteItemClick;
            // The context menu gets the same editor instance, so "重命名" starts editing in this row.
            row.ContextMenu = MakeFavoriteMenu(it, nameEditor);
            // The editor is also told the host button and click handler.
            nameEditor.AttachHostButton(row, OnFavoriteItemClick);
            return row;
        }
        /// <summary>
        /// Meta line: pan name, then time, relative folder and a share-id prefix, each joined with
        /// " · " and left out when empty. Example: share id "abcdefghij" (10 chars) becomes " ·
        /// /s/abcdefgh"; ids of 8 or fewer chars are shown whole.
        /// </summary>
        private static string FavoriteMetaOf(FavoriteEntry it)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(AllaVel.Providers.Shared.PanUrlParser.DisplayNameOf((AllaVel.Core.Api.PanKind)it.PanKind));
            if (!string.IsNullOrEmpty(it.Time)) sb.Append(" · ").Append(it.Time);
            if (!string.IsNullOrEmpty(it.RelDir)) sb.Append(" · ").Append(it.RelDir);
            if (!string.IsNullOrEmpty(it.ShareId))
            {
                sb.Append(" · /s/");
                sb.Append(it.ShareId.Length > 8 ? it.ShareId.Substring(0, 8) : it.ShareId);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the right-click menu for one favorite row; both actions log failures instead of
        /// throwing out of the click handler.
        /// </summary>
        private ContextMenu MakeFavoriteMenu(FavoriteEntry it, InlineNameEditor? nameEditor)
        {
            var menu = new ContextMenu();
            var rename = new MenuItem
            {
                Header = "重命名",
                Style = Application.Current.TryFindResource("TrayMenuItem") as Style,
            };
            rename.Click += (_, __) =>
            {
                try
                {
                    // Without an editor, rename does nothing.
                    if (nameEditor == null) { return; }
                    nameEditor.BeginEdit();
                }
                catch (Exception ex) { Log("重命名收藏失败: " + ex.Message); }
            };
            var remove = new MenuItem
            {
                Header = "删除这条收藏",
                Style = Application.Current.TryFindResource("TrayMenuItem") as Style,
            };
            remove.Click += (_, __) =>
            {
                try
                {
                    // After removal the whole panel is rebuilt, so this row and its badge are
                    // replaced.
                    FavoriteStore.Remove(it);
                    RebuildFavoritePanel();
                    Log("已从收藏夹删除：" + (it.IsFile ? it.Name : it.ShareId));
                }
                catch (Exception ex) { Log("删除收藏失败: " + ex.Message); }
            };
            // 改名在前、删除在后。
            menu.Items.Add(rename);
            // Rename first, then delete.
            menu.Items.Add(remove);
            return menu;
        }

        // 收藏输入框里的分享链接：先按各网盘的链接格式认，认不出再按当前网盘的链接格式认。
        private void OnFavoriteLinkClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing LinkBox is treated like empty input.
                var text = LinkBox != null ? LinkBox.Text.Trim() : "";
                if (string.IsNullOrEmpty(text))
                {
                    NoticeFavorite("输入框里没有内容，没法收藏");
                    return;
                }
                AllaVel.Core.Api.PanKind kind;
                string shareId, passcode, startFid;
                // PanUrlParser returns null when no known pan link format matches; only then is
                // the generic ShareUrlParser tried.
                var shareRef = AllaVel.Providers.Shared.PanUrlParser.Parse(text);
                if (shareRef != null)
                {
                    kind = shareRef.Kind;
                    shareId = shareRef.ShareId;
                    passcode = shareRef.Passcode;
                    // An empty start fid is stored as "0", which BuildShareUrl treats as the share
                    // root and leaves out of the URL.
                    startFid = string.IsNullOrEmpty(shareRef.StartFid) ? "0" : shareRef.StartFid;
                }
                else
                {
                    var info = AllaVel.Providers.Shared.ShareUrlParser.Parse(text);
                    // An empty PwdId from the generic parser means nothing was recognized.
                    if (string.IsNullOrEmpty(info.PwdId))
                    {
                        NoticeFavorite("这段文字里没认出分享链接，收藏不了");
                        return;
                    }
                    // The generic parser gives no pan kind, so the pan currently open in the
                    // window is assumed.
                    kind = _share.Kind;
                    shareId = info.PwdId;
                    passcode = info.Passcode;
                    startFid = string.IsNullOrEmpty(info.StartFid) ? "0" : info.StartFid;
                }
                // A link favorite is a share-level entry: not a file, no relative directory, named
                // after its pan.
                var entry = new FavoriteEntry
                {
                    PanKind = (int)kind,
                    ShareId = shareId,
                    Passcode = passcode ?? "",
                    StartFid = startFid,
                    Url = BuildShareUrl(kind, shareId, startFid),
                    Name = AllaVel.Providers.Shared.PanUrlParser.DisplayNameOf(kind),
                    IsFile = false,
                    RelDir = "",
                };
                // Add returning false is reported as a duplicate, and the panel is rebuilt only
                // when something was added.
                if (FavoriteStore.Add(entry))
                {
                    Log("已收藏分享：" + entry.Name + " /s/" + shareId);
                    NoticeFavorite("已收藏这个分享");
                    RebuildFavoritePanel();
                }
                else
                {
                    NoticeFavorite("这个分享已经在收藏夹里了");
                }
            }
            catch (Exception ex)
            {
                Log("收藏链接失败: " + ex.Message);
                NoticeFavorite("收藏失败：" + ex.Message);
            }
        }

        // 收藏文件列表里选中的文件：连同所在目录（RelDir）和 fid 一起记下，重开时再定位过去。
        private void OnFavoriteFileClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only a ShareFileItem selection counts; no list or another type is handled as
                // "nothing selected".
                var item = FileList != null ? FileList.SelectedItem as ShareFileItem : null;
                if (item == null)
                {
                    NoticeFavorite("先选中一个文件再收藏");
                    return;
                }
                // The parsed ShareRef is preferred over the raw PwdId, Kind and Passcode for id,
                // kind and passcode alike.
                var shareId = _share.ShareRef != null ? _share.ShareRef.ShareId : _share.PwdId;
                if (string.IsNullOrEmpty(shareId))
                {
                    NoticeFavorite("还没解析出分享，没法收藏文件");
                    return;
                }
                var kind = _share.ShareRef != null ? _share.ShareRef.Kind : _share.Kind;
                var passcode = _share.ShareRef != null ? (_share.ShareRef.Passcode ?? "") : (_share.Passcode ?? "");
                // Same "0" root convention as for link favorites.
                var startFid = string.IsNullOrEmpty(_share.StartFid) ? "0" : _share.StartFid;
                // Folder path of the currently listed directory inside the share, stored so the
                // drill can walk back to it.
                var relDir = CurrentShareRelDir();
                var entry = new FavoriteEntry
                {
                    PanKind = (int)kind,
                    ShareId = shareId,
                    Passcode = passcode,
                    StartFid = startFid,
                    Url = BuildShareUrl(kind, shareId, startFid),
                    Name = item.Name ?? "",
                    IsFile = true,
                    RelDir = relDir,
                    Fid = item.Fid ?? "",
                };
                // Fid and RelDir are stored alongside the name, so DrillToFavoriteAsync can match
                // by fid first and fall back to name.
                if (FavoriteStore.Add(entry))
                {
                    Log("已收藏文件：" + entry.Name);
                    NoticeFavorite("已收藏这个文件");
                    RebuildFavoritePanel();
                }
                else
                {
                    NoticeFavorite("这个文件已经在收藏夹里了");
                }
            }
            catch (Exception ex)
            {
                Log("收藏文件失败: " + ex.Message);
                NoticeFavorite("收藏失败：" + ex.Message);
            }
        }

        // ===== 打开收藏 / 定位 =====
        // 点击收藏：收起收藏夹，把链接塞进输入框并解析。收藏的是文件时先记下目录/文件名/fid，
        // 解析就绪后由 TryDrillToFavoriteTarget 钻进目录并选中那个文件。
        private void OnFavoriteItemClick(object sender, RoutedEventArgs e)
        {
            // Rows carry their FavoriteEntry in Tag; a click from anything else, or an entry
            // without share id, is ignored.
            var button = sender as System.Windows.Controls.Button;
            var entry = button != null ? button.Tag as FavoriteEntry : null;
            if (entry == null || string.IsNullOrEmpty(entry.ShareId)) return;

            // Panel is hidden before parsing starts.
            HideFavoritePanel();
            var kind = (AllaVel.Core.Api.PanKind)entry.PanKind;
            // A stored URL is used as is; only an entry without one gets a URL rebuilt from kind,
            // share id and start fid.
            var url = string.IsNullOrEmpty(entry.Url) ? BuildShareUrl(kind, entry.ShareId, entry.StartFid) : entry.Url;
            // File favorites leave a pending target for after the parse; share favorites clear it
            // so a target left by an earlier click can't be applied to this share.
            if (entry.IsFile)
            {
                _pendingFavoriteRelDir = entry.RelDir ?? "";
                _pendingFavoriteName = entry.Name ?? "";
                _pendingFavoriteFid = entry.Fid ?? "";
            }
            else
            {
                _pendingFavoriteRelDir = null;
                _pendingFavoriteName = null;
                _pendingFavoriteFid = null;
            }
            LogDetail("从收藏夹打开：「" + (entry.IsFile ? entry.Name : entry.ShareId) + "」");
            // Parsing is started with the stored passcode; locating the file happens separately in
            // TryDrillToFavoriteTarget.
            FillAndParse(url, entry.Passcode);
        }

        /// <summary>
        /// Consumes the pending favorite target at most once; returns without action when neither a
        /// folder nor a name is pending.
        /// </summary>
        internal void TryDrillToFavoriteTarget()
        {
            var relDir = _pendingFavoriteRelDir;
            var name = _pendingFavoriteName;
            var fid = _pendingFavoriteFid;
            if (string.IsNullOrEmpty(relDir) && string.IsNullOrEmpty(name)) return;

            // Pending fields are cleared before the drill starts, so a repeated call does not
            // start a second drill.
            _pendingFavoriteRelDir = null;
            _pendingFavoriteName = null;
            _pendingFavoriteFid = null;
            // Fire-and-forget; DrillToFavoriteAsync catches its own exceptions and logs them.
            _ = DrillToFavoriteAsync(relDir, name, fid);
        }

        // 列表是一批批放出来的：定位前把这一级已取到的条目都放进列表，免得只在第一批里找。
        private void RevealFetchedItems()
        {
            while (_curDir != null && _curDir.RevealCount < _curDir.Items.Count) RevealNextBatch();
        }

        // 按 `/` 或 `\` 分隔的相对路径一段段钻进目录；钻完后在文件列表里按 fid、名称、规整后的名称依次匹配，
        // 选中并滚到可见。
        private async Task DrillToFavoriteAsync(string? relDir, string? fileName, string? fileFid)
        {
            try
            {
                // Both separators are normalised to "\" and empty parts dropped, so "a/b\\c" and
                // "/a//b/c/" both give "a", "b", "c".
                var segs = (relDir ?? "").Replace('/', '\\').Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var seg in segs)
                {
                    // Batches already fetched are revealed first so the folder search sees every
                    // loaded entry of this level.
                    RevealFetchedItems();
                    // A folder matches when its name equals the segment either as is or after
                    // SanitizeFileName.
                    var dir = _files.FirstOrDefault(f => f.IsDir
                        && (f.Name == seg || AllaVel.Core.Support.PathUtil.SanitizeFileName(f.Name ?? "") == seg));
                    if (dir == null)
                    {
                        NoticeFavorite("收藏的文件所在目录找不到了，链接可能已经变了");
                        return;
                    }
                    // The parent fid is pushed onto _fidStack and the name added to _pathList
                    // before loading, the same bookkeeping a manual descent into a folder uses.
                    _fidStack.Push(_curFid);
                    _curFid = dir.Fid;
                    _pathList.Add(dir.Name);
                    UpdatePathText();
                    // Each level is awaited, so the next segment is searched in the freshly loaded
                    // list.
                    await LoadDirAsync(dir.Fid, false);
                }

                RevealFetchedItems();
                ShareFileItem? target = null;
                // File match order: fid when one was stored, then exact name, then sanitized names
                // on both sides; folders never match.
                if (!string.IsNullOrEmpty(fileFid))
                    target = _files.FirstOrDefault(f => !f.IsDir && f.Fid == fileFid);
                if (target == null)
                    target = _files.FirstOrDefault(f => !f.IsDir && f.Name == fileName);
                if (target == null)
                    target = _files.FirstOrDefault(f => !f.IsDir
                        && AllaVel.Core.Support.PathUtil.SanitizeFileName(f.Name ?? "") == AllaVel.Core.Support.PathUtil.SanitizeFileName(fileName ?? ""));
                if (target == null)
                {
                    NoticeFavorite("这个目录里没找到收藏的那个文件");
                    return;
                }
                // Selection or scrolling errors are ignored; the notice below is still shown.
                try
                {
                    FileList.SelectedItem = target;
                    FileList.ScrollIntoView(target);
                }
                catch { }
                NoticeFavorite("已定位到：" + target.Name);
            }
            catch (Exception ex) { LogDetail("定位收藏文件失败: " + ex.Message); }
        }

        internal static string BuildShareUrl(AllaVel.Core.Api.PanKind kind, string shareId, string startFid)
        {
            if (string.IsNullOrEmpty(shareId)) return "";
            string host;
            switch (kind)
            {
                case AllaVel.Core.Api.PanKind.Quark: host = "pan.quark.cn"; break;
                case AllaVel.Core.Api.PanKind.Uc: host = "drive.uc.cn"; break;
                case AllaVel.Core.Api.PanKind.Aliyun: host = "www.aliyundrive.com"; break;
                case AllaVel.Core.Api.PanKind.Xunlei: host = "pan.xunlei.com"; break;
                // Kinds not listed use the Quark host.
                default: host = "pan.quark.cn"; break;
            }
            var url = "https://" + host + "/s/" + shareId;
            // "0" and empty both mean the share root, so no fid segment is added.
            if (!string.IsNullOrEmpty(startFid) && startFid != "0")
                url = url + "/" + startFid;
            return url;
        }

        /// <summary>
        /// Shows a short island notice on the UI thread and swallows any error; the history rename
        /// code uses it too.
        /// </summary>
        private void NoticeFavorite(string message)
        {
            try
            {
                RunOnUi(() => ShowIslandNotice(message));
            }
            catch { }
        }

        // ===== 解析历史 =====
        // 弹出面板：分组名（置顶 / 今天 / 昨天 / 更早）+ 左侧图标 + 中间（名 + 副标题）+ 右侧「已失效」徽章。

        private void ShowHistoryPanel()
        {
            try
            {
                // Rows are rebuilt on every open, so the panel reflects the store at that moment.
                RebuildHistoryPanel();
                if (HistoryOverlay == null) { return; }
                HistoryOverlay.Visibility = Visibility.Visible;
                // The overlay takes keyboard focus once it is visible.
                HistoryOverlay.Focus();
            }
            catch (Exception ex) { LogDetail("打开解析历史失败: " + ex.Message); }
        }
        private void OnHistoryCloseClick(object sender, RoutedEventArgs e) { HideHistoryPanel(); }
        private void HideHistoryPanel()
        {
            try
            {
                if (HistoryOverlay != null) { HistoryOverlay.Visibility = Visibility.Collapsed; }
            }
            catch { }
        }
        private void OnHistoryOverlayClick(object sender, MouseButtonEventArgs e) { HideHistoryPanel(); }

        /// <summary>
        /// Clears the stored history and rebuilds, which leaves only the empty-state hint.
        /// </summary>
        private void OnHistoryClearClick(object sender, RoutedEventArgs e)
        {
            try
            {
                HistoryStore.ClearShareHistory();
                RebuildHistoryPanel();
                Log("已清空解析历史。");
            }
            catch (Exception ex) { Log("清空解析历史失败: " + ex.Message); }
        }

        // 重建面板：先画第一批，其余等滚动到底部附近再补；随后在后台探测各条分享是否还有效。
        private void RebuildHistoryPanel()
        {
            // Badges are cleared together with the rows so stale borders don't stay in
            // _historyBadges.
            if (HistoryListPanel == null) { return; }
            HistoryListPanel.Children.Clear();
            _historyBadges.Clear();
            // Each rebuild takes a new generation number, which is handed to the validity probe
            // started at the end.
            var gen = ++_historyGen;
            var items = HistoryStore.GetShareHistory();
            // The count label stays blank for an empty history and reads "共 N 条" otherwise.
            if (HistoryCountText != null)
                HistoryCountText.Text = items.Count <= 0 ? "" : "共 " + items.Count + " 条";
            if (items.Count == 0)
            {
                HistoryListPanel.Children.Add(new TextBlock
                {
                    Text = "还没有解析记录。\n解析过的分享会留在这里，下次点一下就能重新打开。",
                    Style = (Style)FindResource("HistoryEmptyText"),
                });
                // An empty history shows only the hint text and starts no validity probe. The
                // earlier list is dropped so a later scroll reveals none of its rows.
                _historyItems = items;
                return;
            }
            // Paging state restarts: cursor at the first item and no group label yet.
            _historyItems = items;
            _historyCursor = 0;
            _historyLastGroup = null;
            _historyGen = gen;
            // Only the first batch is drawn here; the rest come from OnHistoryScrollChanged.
            RevealNextHistoryBatch();
            _ = ProbeHistoryValidityAsync(gen);
        }

        /// <summary>
        /// Appends up to HistoryRevealSize rows after the cursor and moves the cursor to the end of
        /// that slice; does nothing once every item is shown.
        /// </summary>
        private void RevealNextHistoryBatch()
        {
            if (HistoryListPanel == null) { return; }
            if (_historyItems == null || _historyCursor >= _historyItems.Count) { return; }
            var start = _historyCursor;
            var end = Math.Min(start + HistoryRevealSize, _historyItems.Count);
            for (var i = start; i < end; i++)
            {
                var it = _historyItems[i];
                // Pinned items are grouped as "置顶" whatever their time; the rest go by the day of
                // their Time.
                var group = it.Pinned ? "置顶" : HistoryGroupOf(it.Time);
                // A label is added only where the group differs from the previous row's, and
                // _historyLastGroup carries over between batches, so a group running across a
                // batch boundary is not labelled twice. Example: pinned, pinned, today gives
                // labels "置顶" and "今天".
                if (!string.Equals(group, _historyLastGroup, StringComparison.Ordinal))
                {
                    HistoryListPanel.Children.Add(new TextBlock
                    {
                        Text = group,
                        Style = (Style)FindResource("HistoryGroupLabel"),
                    });
                    _historyLastGroup = group;
                }
                HistoryListPanel.Children.Add(MakeHistoryRow(it));
            }
            _historyCursor = end;
        }

        // 距离底部 120pt 以内就补下一批；内容还装不满（不可滚动）时直接补。
        private void OnHistoryScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Events with neither a vertical move nor a height change, such as horizontal scrolls,
            // are ignored.
            if (e.VerticalChange == 0 && e.ExtentHeightChange == 0) { return; }
            var viewer = sender as ScrollViewer;
            if (viewer == null) { return; }
            // If content doesn't fill the viewer yet, a batch is added directly; the resulting
            // extent change raises another ScrollChanged, so batches keep coming until the list
            // overflows or items run out.
            if (viewer.ScrollableHeight <= 0)
            {
                RevealNextHistoryBatch();
                return;
            }
            // Remaining distance below the viewport. Example: extent 1000, offset 500, viewport
            // 400 leaves 100, which is within 120, so a batch is added.
            if (viewer.ExtentHeight - (viewer.VerticalOffset + viewer.ViewportHeight) <= 120)
                RevealNextHistoryBatch();
        }

        // 一小时内探测过的结果算新鲜，不再重新探测。
        private static bool FreshEnough(string? at)
        {
            // Empty or unparseable timestamps count as stale.
            if (string.IsNullOrEmpty(at)) return false;
            if (!DateTime.TryParse(at, out var t)) return false;
            // Compared with local now; anything under 60 minutes old is fresh.
            return (DateTime.Now - t).TotalMinutes < 60;
        }

        /// <summary>
        /// Creates a provider for validity probes of one pan kind from saved settings, or null when
        /// that kind has no usable credentials or isn't handled.
        /// </summary>
        private AllaVel.Core.Api.IPanProvider? BuildProbeProvider(AllaVel.Core.Api.PanKind kind)
        {
            switch (kind)
            {
                // Quark and UC share one adapter type and differ only in the cookie and kind
                // passed to the client; they are created even when the cookie is empty.
                case AllaVel.Core.Api.PanKind.Quark:
                    return new AllaVel.Providers.Quark.QuarkProviderAdapter(
                        new AllaVel.Providers.Quark.QuarkClient(_settings.Cookie ?? "", AllaVel.Core.Api.PanKind.Quark), true);
                case AllaVel.Core.Api.PanKind.Uc:
                    return new AllaVel.Providers.Quark.QuarkProviderAdapter(
                        new AllaVel.Providers.Quark.QuarkClient(_settings.UcCookie ?? "", AllaVel.Core.Api.PanKind.Uc), true);
                case AllaVel.Core.Api.PanKind.Aliyun:
                {
                    var accessToken = _settings.AliyunAccessToken ?? "";
                    var refreshToken = _settings.AliyunRefreshToken ?? "";
                    // Aliyun needs at least one token; with neither there is nothing to probe
                    // with.
                    if (string.IsNullOrWhiteSpace(accessToken) && string.IsNullOrWhiteSpace(refreshToken)) return null;
                    // An access token is preferred; the refresh token is used only when no access
                    // token is set.
                    if (!string.IsNullOrWhiteSpace(accessToken))
                        return new AllaVel.Providers.Aliyun.AliyunClient(null, null, null, accessToken,
                            _settings.AliyunDeviceId, _settings.AliyunDevicePrivateKey);
                    return new AllaVel.Providers.Aliyun.AliyunClient(refreshToken, null, null, null,
                        _settings.AliyunDeviceId, _settings.AliyunDevicePrivateKey);
                }
                case AllaVel.Core.Api.PanKind.Xunlei:
                {
                    var token = _settings.XunleiPanToken ?? "";
                    if (string.IsNullOrWhiteSpace(token)) return null;
                    // Xunlei requires a pan token, and the client is passed through
                    // AttachXunleiCaptcha before use.
                    return AttachXunleiCaptcha(new AllaVel.Providers.Xunlei.XunleiClient(
                        token, _settings.XunleiCaptchaToken, null, _settings.XunleiDeviceId, null));
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Day group for a history timestamp: "今天" for today's date, "昨天" for the day before, "更早"
        /// for everything else, including unparseable and future times.
        /// </summary>
        private static string HistoryGroupOf(string? raw)
        {
            if (!DateTime.TryParse(raw, out var t)) return "更早";
            var today = DateTime.Today;
            if (t.Date == today) return "今天";
            if (t.Date == today.AddDays(-1)) return "昨天";
            return "更早";
        }

        /// <summary>
        /// Short display time: today and yesterday show the day word plus hours and minutes (for
        /// example "今天 14:05"); older times show month-day and time; unparseable text is returned
        /// as it was.
        /// </summary>
        private static string FormatHistoryTime(string? raw)
        {
            if (!DateTime.TryParse(raw, out var t)) return raw ?? "";
            var today = DateTime.Today;
            if (t.Date == today) return "今天 " + t.ToString("HH:mm");
            if (t.Date == today.AddDays(-1)) return "昨天 " + t.ToString("HH:mm");
            return t.ToString("MM-dd HH:mm");
        }

        /// <summary>
        /// History meta line: formatted time, then the first 8 chars of the share id and the
        /// passcode, each added only when present.
        /// </summary>
        private static string HistoryMetaOf(ShareHistoryEntry it)
        {
            var sb = new System.Text.StringBuilder(FormatHistoryTime(it.Time));
            if (!string.IsNullOrEmpty(it.PwdId))
            {
                sb.Append(" · /s/");
                sb.Append(it.PwdId.Length > 8 ? it.PwdId.Substring(0, 8) : it.PwdId);
            }
            if (!string.IsNullOrEmpty(it.Passcode)) sb.Append(" · 提取码 ").Append(it.Passcode);
            return sb.ToString();
        }

        // 解析历史的一行：和收藏行同样的布局；点击整行重新解析，徽章按分享 id 记下以便探测后更新。
        private UIElement MakeHistoryRow(ShareHistoryEntry it)
        {
            // Same icon tile as favorite rows, but the choice is driven by IsFolder instead of
            // IsFile.
            var iconBorder = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            iconBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceSunkenBrush");
            iconBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrushSoft");

            var glyph = new Path
            {
                Data = it.IsFolder
                    ? (Geometry)FindResource("IconFolder")
                    : FileTypeIconConverter.GeometryFor(it.Name),
                Stretch = Stretch.Uniform,
                Width = 17,
                Height = 17,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            glyph.SetResourceReference(Shape.StrokeProperty,
                it.IsFolder
                    ? "WarningBrush"
                    : FileTypeIconConverter.BrushKeyFor(it.Name));
            iconBorder.Child = glyph;

            var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Unlike favorites there is no fallback title, so an entry without a name shows an
            // empty name.
            var nameEditor = InlineNameEditor.Create(
                it.Name ?? "",
                it.Name ?? "",
                "HistoryNameText",
                newName =>
                {
                    var old = it.Name ?? "";
                    // Rename is keyed by the share id; the entry is changed only after the store
                    // accepts it.
                    if (!HistoryStore.RenameShareHistory(it.PwdId, newName)) return false;
                    it.Name = newName;
                    Log("已重命名：" + old + " → " + newName);
                    NoticeFavorite("已重命名为「" + newName + "」");
                    return true;
                });
            body.Children.Add(nameEditor);
            body.Children.Add(new TextBlock
            {
                Text = HistoryMetaOf(it),
                Style = (Style)FindResource("HistoryMetaText"),
            });

            var badge = new TextBlock { Text = "已失效", FontSize = 11 };
            badge.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            var badgeBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 2, 7, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 2, 0),
                Visibility = Visibility.Collapsed,
                Child = badge,
            };
            badgeBorder.SetResourceReference(Border.BackgroundProperty, "DangerLightBrush");
            if (it.Validity == 2)
                badgeBorder.Visibility = Visibility.Visible;
            // One badge per share id: a later row with the same id replaces the earlier border in
            // the dictionary, and rows without an id get no tracked badge.
            if (!string.IsNullOrEmpty(it.PwdId))
                _historyBadges[it.PwdId] = badgeBorder;

            // Same three-column grid as favorite rows: icon, stretching body, badge.
            var rowGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(iconBorder, 0);
            Grid.SetColumn(body, 1);
            Grid.SetColumn(badgeBorder, 2);
            rowGrid.Children.Add(iconBorder);
            rowGrid.Children.Add(body);
            rowGrid.Children.Add(badgeBorder);

            // Tag holds the history entry for OnHistoryItemClick.
            var row = new System.Windows.Controls.Button
            {
                Content = rowGrid,
                Style = (Style)FindResource("HistoryRowButton"),
                Tag = it,
                ToolTip = "重新解析：" + it.Name,
            };
            // Click re-parses the entry; the menu and the editor's host button are wired the same
            // way as on favorite rows.
            row.Click += OnHistoryItemClick;
            row.ContextMenu = MakeHistoryMenu(it, nameEditor);
            nameEditor.AttachHostButton(row, OnHistoryItemClick);
            return row;
        }
    }
}
