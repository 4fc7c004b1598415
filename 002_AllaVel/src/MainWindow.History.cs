/*
 * Builds the history parts of the main window: a right-click menu for each parsed-share history
 * entry, a click handler that reopens a share from history, a recorder that saves the share just
 * parsed, and a modal download-history dialog. Share entries come from HistoryStore, and their
 * menu and click handlers call HistoryStore, FavoriteStore or FillAndParse. RecordShareHistory
 * reads the window's current _files and _share to build the saved entry. The download-history
 * dialog loads records from HistoryStore.GetHistory and renders them through BuildHistoryRowStyle
 * and BuildHistoryRow. It adds rows in batches of 30 and appends the next batch as the list
 * scrolls near its bottom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using AllaVel.Core;
using AllaVel.DownloadEngine;
using AllaVel.Providers;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace AllaVel
{
    public partial class MainWindow
    {
        // ============== 标题栏解析历史 ==============

        private ContextMenu MakeHistoryMenu(ShareHistoryEntry it, InlineNameEditor nameEditor)
        {
            // Each handler captures the entry it and addresses the store by its PwdId. Every
            // action is wrapped in try/catch, so a store or UI failure is only logged and never
            // escapes the menu click.
            var menu = new ContextMenu();

            // Both the header text and the value sent to SetSharePinned come from it.Pinned as it
            // was when the menu was built, so the click always requests the opposite of the state
            // the header shows.
            var pinItem = new MenuItem { Header = it.Pinned ? "取消置顶" : "置顶", Style = Application.Current.TryFindResource("TrayMenuItem") as Style };
            pinItem.Click += (s, e) =>
            {
                try { HistoryStore.SetSharePinned(it.PwdId, !it.Pinned); RebuildHistoryPanel(); Log(it.Pinned ? "已取消置顶：" + it.Name : "已置顶：" + it.Name); }
                catch (Exception ex) { Log("置顶操作失败: " + ex.Message); }
            };
            // Removal is keyed by PwdId, and the history panel is rebuilt afterwards so it
            // reflects the store.
            var delItem = new MenuItem { Header = "删除这条记录", Style = Application.Current.TryFindResource("TrayMenuItem") as Style };
            delItem.Click += (s, e) =>
            {
                try { HistoryStore.RemoveShareHistory(it.PwdId); RebuildHistoryPanel(); Log("已从解析历史里删除：" + it.Name); }
                catch (Exception ex) { Log("删除记录失败: " + ex.Message); }
            };
            // Renaming is handed to the inline editor passed in by the caller; when no editor was
            // supplied, the item does nothing.
            var renameItem = new MenuItem { Header = "重命名", Style = Application.Current.TryFindResource("TrayMenuItem") as Style };
            renameItem.Click += (s, e) =>
            {
                try { if (nameEditor == null) return; nameEditor.BeginEdit(); }
                catch (Exception ex) { Log("重命名失败: " + ex.Message); }
            };
            var favItem = new MenuItem { Header = "收藏这条分享", Style = Application.Current.TryFindResource("TrayMenuItem") as Style };
            favItem.Click += (s, e) =>
            {
                try
                {
                    // A null id or passcode becomes an empty string and a missing StartFid becomes
                    // "0", so the favorite never carries nulls; for example, an entry with
                    // StartFid null is saved with StartFid "0".
                    string sid = it.PwdId ?? ""; string code = it.Passcode ?? "";
                    string start = string.IsNullOrEmpty(it.StartFid) ? "0" : it.StartFid;
                    // A false result from Add is treated as already favorited. It shows only the
                    // second notice and writes no log line.
                    if (FavoriteStore.Add(new FavoriteEntry
                    {
                        PanKind = it.PanKind, ShareId = sid, Passcode = code,
                        StartFid = start, Url = "", Name = it.Name ?? "",
                        IsFile = false, RelDir = ""
                    }))
                    {
                        NoticeFavorite("已收藏这个分享"); Log("已收藏分享：" + it.Name);
                    }
                    else NoticeFavorite("这个分享已经在收藏夹里了");
                }
                catch (Exception ex) { Log("收藏失败: " + ex.Message); }
            };
            // The insertion order fixes the menu layout: pin, rename, favorite, and delete last.
            menu.Items.Add(pinItem);
            menu.Items.Add(renameItem);
            menu.Items.Add(favItem);
            menu.Items.Add(delItem);
            return menu;
        }

        /// <summary>
        /// The title-bar history button does nothing but open the share-history panel.
        /// </summary>
        private void OnShareHistoryButtonClick(object sender, RoutedEventArgs e)
        {
            ShowHistoryPanel();
        }

        private void OnHistoryItemClick(object sender, RoutedEventArgs e)
        {
            // Each row button carries its ShareHistoryEntry in Tag. Any other sender, a missing
            // Tag or an entry without PwdId is ignored before the panel is hidden, so an invalid
            // click leaves the panel open.
            var btn = sender as Button;
            var entry = btn != null ? btn.Tag as ShareHistoryEntry : null;
            if (entry == null || string.IsNullOrEmpty(entry.PwdId)) return;
            HideHistoryPanel();
            // 用记录里的平台(老记录按 0)重建链接，让主平台识别保持一致
            var kind = (entry.PanKind >= 0 && entry.PanKind <= 3) ? entry.PanKind : 0;
            // 优先用记录里的真实分享链接；没有时才按 ShareId/StartFid 拼平台链接。
            string url = !string.IsNullOrEmpty(entry.Url) ? entry.Url : BuildShareUrl((AllaVel.Core.Api.PanKind)kind, entry.PwdId, entry.StartFid);
            LogDetail("从解析历史打开：「" + (entry.Name ?? entry.PwdId) + "」");
            // The stored passcode travels with the URL, so a protected share reopens without
            // retyping the code.
            FillAndParse(url, entry.Passcode);
        }

        /// <summary>
        /// Reads the window's current _files and _share, so it must run after those hold the parsed
        /// share. When url is omitted, _share.ShareUrl is stored instead.
        /// </summary>
        private void RecordShareHistory(string pwdId, string passcode, string startFid, string url = null)
        {
            // The bare catch means a failing store, or a null _files or _share, silently skips
            // recording instead of interrupting the parse flow.
            try
            {
                // 记录分享名：取文件清单里的第一个目录
                ShareFileItem rootDir = _files.FirstOrDefault(f => f.IsDir);
                // With no directory in the file list, the name becomes a root placeholder with the
                // file count; for example, 3 loose files give "（根目录）· 3 个文件". The boolean passed
                // next records whether a real directory name was used.
                string shareName = rootDir != null ? rootDir.Name : "（根目录）· " + _files.Count + " 个文件";
                HistoryStore.AddShareHistory(pwdId, passcode, startFid, shareName, rootDir != null, (int)_share.Kind,
                    url ?? _share.ShareUrl);
            }
            catch { }
        }

        private Style BuildHistoryRowStyle()
        {
            // 去掉 ListBoxItem 默认的样式（Padding + Hover 高亮 + FocusVisual + 对齐），
            // 改用圆角 Border 模板与自定义的悬停/选中背景。
            var rowStyle = new Style(typeof(ListBoxItem));
            // Zero padding leaves spacing to the row Border's own 16/10/16/11 padding. The 2 px
            // bottom margin separates rows.
            rowStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            rowStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 2)));
            rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            rowStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
            // A null FocusVisualStyle removes WPF's dashed keyboard-focus rectangle from each row.
            rowStyle.Setters.Add(new Setter(FocusVisualStyleProperty, null));
            rowStyle.Setters.Add(new Setter(CursorProperty, System.Windows.Input.Cursors.Hand));

            // The template is only a rounded Border whose Background is bound to the item's own
            // Background. Because of that binding, the setter and triggers below colour the row
            // through it.
            var rowTemplate = new ControlTemplate(typeof(ListBoxItem));
            var rowBorder = new FrameworkElementFactory(typeof(Border));
            rowBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            rowBorder.SetValue(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var rowPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            rowPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
            rowPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            rowBorder.AppendChild(rowPresenter);
            rowTemplate.VisualTree = rowBorder;
            rowStyle.Setters.Add(new Setter(Control.TemplateProperty, rowTemplate));

            // Hover uses SurfaceBrush and selection uses PrimaryLightBrush. A missing SurfaceBrush
            // falls back to transparent, and a missing PrimaryLightBrush falls back to the hover
            // brush, so selection then looks like hover.
            Brush surface = (TryFindResource("SurfaceBrush") as Brush) ?? System.Windows.Media.Brushes.Transparent;
            Brush hi = (TryFindResource("PrimaryLightBrush") as Brush) ?? surface;
            var hoverTrig = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrig.Setters.Add(new Setter(Control.BackgroundProperty, surface));
            rowStyle.Triggers.Add(hoverTrig);
            // The selection trigger is added after the hover trigger, so when a row is both
            // hovered and selected, the selected background wins.
            var selTrig = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selTrig.Setters.Add(new Setter(Control.BackgroundProperty, hi));
            rowStyle.Triggers.Add(selTrig);
            return rowStyle;
        }

        /// <summary>
        /// Builds one download-history row as a four-column grid: type icon, name with time and
        /// size, an optional reveal button, and the status. Brushes are set with
        /// SetResourceReference so they follow theme resource changes.
        /// </summary>
        private Border BuildHistoryRow(HistoryRecord r)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });           // 图标
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 标题与时间/大小
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });           // 定位按钮
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });           // 状态

            // 文件类型图标（复用 FileTypeIconConverter）
            var icon = new System.Windows.Shapes.Path
            {
                Data = FileTypeIconConverter.GeometryFor(r.Name),
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = 17, Height = 17,
                StrokeThickness = 1.7,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // Both the icon geometry and its stroke resource key are chosen from the file name, so
            // shape and colour always match the same type.
            icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty,
                FileTypeIconConverter.BrushKeyFor(r.Name));
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            // 标题 + （时间 · 大小）
            var textPanel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var nameTb = new TextBlock
            {
                Text = string.IsNullOrEmpty(r.Name) ? "(未命名)" : r.Name,
                FontSize = 12.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameTb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            textPanel.Children.Add(nameTb);
            // An empty time or size is skipped, so the separator appears only between present
            // parts. Time alone gives just the time, and both give "time  ·  size".
            var metaParts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(r.Time)) metaParts.Add(r.Time);
            if (!string.IsNullOrEmpty(r.Size)) metaParts.Add(r.Size);
            var metaTb = new TextBlock
            {
                Text = string.Join("  ·  ", metaParts),
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            metaTb.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            textPanel.Children.Add(metaTb);
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            // 状态圆点 + 状态文本；颜色由 Status 文本判断（"下载完成" / "合并失败: ..." 等）
            string st = (r.Status ?? "").Trim();
            string dotKey = "TextTertiaryBrush";
            string statusFg = "TextTertiaryBrush";
            // Matching is by substring, with success words checked first, so a status containing
            // both a success and a failure word is coloured as success. An empty status is
            // displayed as 未知 with the neutral brush.
            if (st.Contains("完成") || st.Contains("成功")) { dotKey = "SuccessBrush"; statusFg = "SuccessBrush"; }
            else if (st.Contains("失败") || st.Contains("错误")) { dotKey = "DangerBrush"; statusFg = "DangerBrush"; }
            else if (st.Length == 0) { st = "未知"; }
            var statusPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 6, Height = 6,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, dotKey);
            statusPanel.Children.Add(dot);
            var statusTb = new TextBlock
            {
                Text = st,
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            statusTb.SetResourceReference(TextBlock.ForegroundProperty, statusFg);
            statusPanel.Children.Add(statusTb);
            // Status takes the last column, so the optional reveal button in column 2 sits between
            // the text and the status.
            Grid.SetColumn(statusPanel, 3);
            grid.Children.Add(statusPanel);

            // "定位"按钮：下载完成时把本地文件在资源管理器里选中
            if ((st.Contains("完成") || st.Contains("成功")) && !string.IsNullOrEmpty(r.Path))
            {
                // The button is only built for a successful status with a stored path. Focusable
                // is false so clicking it does not pull keyboard focus from the list.
                var revealBtn = new Button
                {
                    Content = "定位", Style = TryFindResource("GhostButton") as Style,
                    FontSize = 11, Padding = new Thickness(8, 2, 8, 3),
                    Margin = new Thickness(0, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Focusable = false
                };
                revealBtn.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
                revealBtn.Click += (s2, e2) =>
                {
                    // ShellReveal.Reveal reports failure by returning false. That failure is only
                    // logged with the path.
                    if (!AllaVel.DownloadEngine.ShellReveal.Reveal(r.Path)) Log("定位失败：" + r.Path);
                };
                Grid.SetColumn(revealBtn, 2);
                grid.Children.Add(revealBtn);
            }

            // 整块透明行：双击用默认应用打开
            var rowBg = System.Windows.Media.Brushes.Transparent; // 命中区走 ListBoxItem 的 hover trigger
            // This padding replaces the ListBoxItem padding that BuildHistoryRowStyle sets to
            // zero.
            var item = new Border
            {
                Child = grid,
                Padding = new Thickness(16, 10, 16, 11),
                Background = rowBg
            };
            // Only a click with ClickCount 2 acts, so single and triple clicks are ignored. Rows
            // without a path do nothing, and a path whose file no longer exists is logged instead
            // of opened.
            item.MouseLeftButtonDown += (s2, e2) =>
            {
                if (e2.ClickCount != 2) return;
                if (string.IsNullOrEmpty(r.Path)) return;
                if (!File.Exists(r.Path))
                {
                    Log("文件已不存在：" + r.Path);
                    return;
                }
                OpenTaskFileByPath(r.Path);
            };
            return item;
        }

        /// <summary>
        /// Shows a 760x520 modal dialog owned by the main window. Its three grid rows hold the top
        /// bar, a one-pixel divider and the star-sized list.
        /// </summary>
        private void OnOpenHistory(object sender, RoutedEventArgs e)
        {
            var win = new Window { Title = "下载历史", Owner = this };
            DialogChrome.StyleWindow(win, 760, 520);
            DialogChrome.SetWindowSurface(win, "DialogBgBrush", "BorderBrushStrong");
            var root = DialogChrome.DialogRoot();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // 顶部：条数 + 清空
            var topBar = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var countText = new TextBlock { FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            countText.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            var ghost = TryFindResource("GhostButton") as Style;
            var clearBtn = new Button { Content = "清空记录", Style = ghost };
            var dangerBrush = TryFindResource("DangerBrush") as Brush;
            if (dangerBrush != null) clearBtn.Foreground = dangerBrush;
            Grid.SetColumn(countText, 0);
            Grid.SetColumn(clearBtn, 1);
            topBar.Children.Add(countText);
            topBar.Children.Add(clearBtn);
            Grid.SetRow(topBar, 0);
            root.Children.Add(topBar);

            var divider = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 8) };
            divider.SetResourceReference(Border.BackgroundProperty, "BorderBrushSoft");
            Grid.SetRow(divider, 1);
            root.Children.Add(divider);

            // Rows are Borders added directly as list items, and ItemContainerStyle wraps each one
            // in the restyled ListBoxItem.
            var list = DialogChrome.StyledList();
            list.FontSize = 12;
            list.Padding = new Thickness(0);
            // 去掉 ListBoxItem 自带内边距/背景，保证行级 hover 铺满
            list.ItemContainerStyle = BuildHistoryRowStyle();
            Grid.SetRow(list, 2);
            root.Children.Add(list);

            // 性能：先渲染一批，滚动接近底部再追加下一批，
            // 避免几百行一次性 Add 造成白屏
            var records = new List<HistoryRecord>();
            int revealed = 0;
            Action revealMore = () =>
            {
                // Adds at most 30 rows per call; with 75 records, successive calls add rows 0-29,
                // 30-59 and then 60-74.
                int end = Math.Min(revealed + 30, records.Count);
                for (int i = revealed; i < end; i++) list.Items.Add(BuildHistoryRow(records[i]));
                revealed = end;
            };
            Action reload = () =>
            {
                // Replaces records with a fresh read from the store. When it is empty, a single
                // placeholder TextBlock becomes the only item and no rows are revealed.
                records = HistoryStore.GetHistory();
                countText.Text = "共 " + records.Count + " 条记录";
                list.Items.Clear();
                revealed = 0;
                if (records.Count == 0)
                {
                    var empty = new TextBlock
                    {
                        Text = "还没有下载记录", FontSize = 12,
                        Margin = new Thickness(16, 18, 16, 18), HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                    };
                    empty.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
                    list.Items.Add(empty);
                    return;
                }
                revealMore();
            };
            list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s2, e2) =>
            {
                // Events that change neither offset nor extent are ignored, as is every event once
                // all records are shown.
                if (e2.VerticalChange == 0 && e2.ExtentHeightChange == 0) return;
                if (revealed >= records.Count) return;
                var sv = e2.OriginalSource as ScrollViewer;
                if (sv == null) return;
                // When the first batch does not fill the viewport there is nothing to scroll, so
                // another batch is added at once; each batch grows the extent and raises
                // ScrollChanged again until the list overflows or records run out. Otherwise a
                // batch is added when the bottom is within 90 px; extent 1200, offset 700 and
                // viewport 420 leave 80, which triggers it.
                if (sv.ScrollableHeight <= 0) { revealMore(); return; }
                if (sv.ExtentHeight - (sv.VerticalOffset + sv.ViewportHeight) <= 90) revealMore();
            }));
            // The first load happens before the dialog is shown. Every later batch comes from the
            // scroll handler above.
            reload();

            clearBtn.Click += (s2, e2) =>
            {
                // No is the default button, and only an explicit Yes clears the store and reloads
                // the list from it. Files on disk are left alone.
                if (AppDialog.Show(win, "确定清空全部下载记录吗？（不会删除磁盘上的文件）", "清空记录",
                       MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                HistoryStore.ClearHistory();
                reload();
                Log("已清空下载历史");
            };

            win.Content = root;
            // ShowDialog blocks the caller until the dialog window is closed.
            win.ShowDialog();
        }
    }
}
