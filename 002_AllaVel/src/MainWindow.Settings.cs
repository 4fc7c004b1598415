/*
 * Wires the settings panel of the main window to the `_settings` object. Each control handler
 * first checks the shared `_applyingSettings` flag, which is raised whenever code itself moves a
 * control, so programmatic updates never re-enter a save. Guarded handlers refuse changes while
 * tasks are running or queued and put the control back to its saved value. Accepted changes mostly
 * end in `ApplySettings`, which reads every control, writes the settings, saves them and rebuilds
 * the download policy and scheduler. The per-drive thread dialog, the speed-tier switch and the
 * disk-type prompt sit alongside and feed into that same save path.
 */
namespace AllaVel
{
    using AllaVel.Controls;
    using AllaVel.Core.Api;
    using AllaVel.Core.Support;
    using AllaVel.DownloadEngine;
    using AllaVel.DownloadEngine.Storage;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;

    public partial class MainWindow
    {
        /// <summary>网盘连接数单选：点哪家就弹哪家的连接数对话框。</summary>
        private void OnPerPanSegmentChecked(object sender, RoutedEventArgs e)
        {
            // Returning here matters because the dialog's Closed handler unchecks these radios
            // under the guard; without it, that reset could reopen a dialog.
            if (_applyingSettings) return;
            if (BlockSettingsWhenBusy(sender)) return;
            PanKind kind = PanKind.Quark;
            // Any sender that matches none of the other three radios falls back to the
            // `PanKind.Quark` dialog.
            if (sender == PanThreadUcRadio) kind = PanKind.Uc;
            else if (sender == PanThreadAliyunRadio) kind = PanKind.Aliyun;
            else if (sender == PanThreadXunleiRadio) kind = PanKind.Xunlei;
            OpenPerPanThreadsDialog(kind);
        }

        private static string PanThreadsNameOf(PanKind kind)
        {
            // Any `PanKind` without its own case gets the `Quark` label, which matches the
            // fallback in `WritePerPanThreads`.
            switch (kind)
            {
                case PanKind.Uc: return "UC 网盘";
                case PanKind.Aliyun: return "阿里云盘";
                case PanKind.Xunlei: return "迅雷云盘";
                default: return "夸克网盘";
            }
        }

        private static string PanThreadsHintOf(PanKind kind)
        {
            // These hints are display text only; nothing in this file parses them or derives
            // limits from them.
            switch (kind)
            {
                case PanKind.Uc: return "单 IP 总带宽约 7~8 MB/s";
                case PanKind.Aliyun: return "单 IP 约 2.5 MB/s 硬限速";
                case PanKind.Xunlei: return "16 路以上易 503，降到 8 路常常更快";
                default: return "按连接限速，加连接线性有效";
            }
        }

        /// <summary>某一家网盘的连接数对话框：滚轮选档位，选中即写入设置。</summary>
        private void OpenPerPanThreadsDialog(PanKind kind)
        {
            string name = PanThreadsNameOf(kind);
            string hint = PanThreadsHintOf(kind);
            var dlg = new Window
            {
                Owner = this,
                Title = name + "连接数",
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            DialogChrome.StyleWindow(dlg, 420, 268);
            if (TryFindResource("SurfaceBrush") is Brush surface) dlg.Background = surface;

            Grid root = DialogChrome.DialogRoot();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var hintText = new TextBlock { Text = hint, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
            hintText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            Grid.SetRow(hintText, 0);
            root.Children.Add(hintText);

            // The Xunlei drive has its own preset table. Either table is then filtered by the
            // current speed tier, so the wheel only offers counts the tier allows.
            int[] presets = kind == PanKind.Xunlei
                ? SpeedTier.VisiblePresets(XunleiThreadPresets, _settings.SpeedTier)
                : SpeedTier.VisiblePresets(ThreadPresets, _settings.SpeedTier);

            var body = new StackPanel { Margin = new Thickness(0, 20, 0, 0) };
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var caption = new TextBlock { Text = "连接数", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            caption.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            header.Children.Add(caption);
            var valueText = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            valueText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            Grid.SetColumn(valueText, 1);
            header.Children.Add(valueText);
            body.Children.Add(header);

            // The default value is marked in the value label, and the reset button jumps back to
            // it.
            int def = DefaultThreadsFor(kind);
            var items = new List<string>(presets.Length);
            foreach (int preset in presets) items.Add(preset.ToString());
            var picker = new HorizontalWheelPicker { Margin = new Thickness(0, 6, 0, 0) };
            // The wheel starts on the preset closest to the stored count. A stored value missing
            // from the filtered list still lands on a real preset instead of an invalid index.
            picker.SetItems(items, PresetIndexIn(presets, ThreadsFor(kind)));
            body.Children.Add(picker);

            // Keeps the right-hand label in step with the wheel. An index outside the preset array
            // blanks the label instead of throwing.
            Action syncValueText = () =>
            {
                int idx = picker.SelectedIndex;
                if (idx < 0 || idx >= presets.Length)
                {
                    valueText.Text = "";
                    return;
                }
                valueText.Text = presets[idx] + " 条" + (presets[idx] == def ? "  ·  默认" : "");
            };
            syncValueText();

            var note = new TextBlock
            {
                Text = "并非线程越多越快，大多时用默认即可",
                FontSize = 11.5,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            note.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            body.Children.Add(note);
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            // Each wheel step is written and saved at once through `WritePerPanThreads` and
            // `ApplySettings`, so there is no separate confirm step and closing the dialog
            // discards nothing.
            picker.SelectedIndexChanged += (s, args) =>
            {
                syncValueText();
                if (picker.SelectedIndex < 0 || picker.SelectedIndex >= presets.Length) return;
                WritePerPanThreads(kind, presets[picker.SelectedIndex]);
            };

            var footer = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
            var divider = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 14) };
            divider.SetResourceReference(Border.BackgroundProperty, "BorderBrushSoft");
            footer.Children.Add(divider);
            Button resetButton = DialogChrome.SecondaryButton("恢复默认", null);
            resetButton.ToolTip = "恢复成按这家服务端上限取好的默认值";
            var doneButton = new Button { Content = "完成", MinWidth = 88 };
            if (TryFindResource("PrimaryButton") is Style primary) doneButton.Style = primary;
            doneButton.Click += (s, args) => dlg.Close();
            // The reset button only moves the wheel to the default's nearest preset. Any saving
            // goes through the wheel's SelectedIndexChanged handler above.
            resetButton.Click += (s, args) => picker.SelectedIndex = PresetIndexIn(presets, DefaultThreadsFor(kind));
            footer.Children.Add(DialogChrome.ButtonRow(new UIElement[] { resetButton, doneButton }));
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);

            // Unchecks all four radios once the dialog closes, so they work like buttons. A radio
            // only raises Checked when it goes from unchecked to checked, so clicking the same
            // drive again reopens its dialog.
            dlg.Closed += (s, args) =>
            {
                // The previous flag value is restored rather than forced to false, so a caller
                // that already held the guard keeps it.
                bool was = _applyingSettings;
                _applyingSettings = true;
                try
                {
                    PanThreadQuarkRadio.IsChecked = false;
                    PanThreadUcRadio.IsChecked = false;
                    PanThreadAliyunRadio.IsChecked = false;
                    PanThreadXunleiRadio.IsChecked = false;
                }
                finally { _applyingSettings = was; }
            };
            dlg.PreviewKeyDown += (s, args) =>
            {
                // Arrow-style keys anywhere in the dialog are routed to the wheel first. They are
                // marked handled only when the wheel consumed them.
                if (picker.HandleNavigationKey(args.Key)) args.Handled = true;
            };
            dlg.Content = root;
            DialogChrome.FitToContent(dlg, root, 420);
            dlg.ShowDialog();
        }

        /// <summary>一行「网盘名 | 说明 | 连接数下拉」，下拉按网盘登记进 boxes。</summary>
        private void AddPerPanRow(StackPanel parent, Dictionary<PanKind, ComboBox> boxes, int[] presets,
            PanKind kind, string label, string hint)
        {
            // Three columns: a fixed 96-pixel name, a stretching hint and a fixed 132-pixel combo
            // box.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });

            var nameText = new TextBlock
            {
                Text = label,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            Grid.SetColumn(nameText, 0);
            row.Children.Add(nameText);

            var hintText = new TextBlock
            {
                Text = hint,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            hintText.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            Grid.SetColumn(hintText, 1);
            row.Children.Add(hintText);

            var box = new ComboBox
            {
                Height = 34,
                Style = TryFindResource("AppComboBox") as Style,
                ItemContainerStyle = TryFindResource("AppComboBoxItem") as Style,
                ToolTip = hint
            };
            int def = DefaultThreadsFor(kind);
            foreach (int preset in presets)
                box.Items.Add(new ComboBoxItem { Content = preset == def ? preset + " 条 (默认)" : preset + " 条" });
            Grid.SetColumn(box, 2);
            row.Children.Add(box);
            // The dictionary entry for `kind` is replaced, so building a row twice for one drive
            // keeps only the newest combo box.
            boxes[kind] = box;
            parent.Children.Add(row);
        }

        private void WritePerPanThreads(PanKind kind, int value)
        {
            // Kinds without their own case write `ThreadsQuark`. `ApplySettings` then saves and
            // rebuilds the policy and scheduler with the new count.
            switch (kind)
            {
                case PanKind.Uc: _settings.ThreadsUc = value; break;
                case PanKind.Aliyun: _settings.ThreadsAliyun = value; break;
                case PanKind.Xunlei: _settings.ThreadsXunlei = value; break;
                default: _settings.ThreadsQuark = value; break;
            }
            ApplySettings();
        }

        private void SyncSpeedTierRadios()
        {
            // `SpeedTier.Normalize` is used before comparing, so a stored value outside 0, 1 and 2
            // still checks exactly one radio, whichever tier it normalizes to.
            int tier = SpeedTier.Normalize(_settings.SpeedTier);
            bool was = _applyingSettings;
            _applyingSettings = true;
            try
            {
                SpeedStandardRadio.IsChecked = tier == 0;
                SpeedBoostRadio.IsChecked = tier == 1;
                SpeedOverloadRadio.IsChecked = tier == 2;
            }
            finally { _applyingSettings = was; }
            // Passing false sets the thumb colour straight away, with no fade, as fits a sync from
            // stored settings.
            ApplySpeedTierVisual(false);
        }

        private void OnMaxTotalSpeedChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_applyingSettings) return;
            int idx = MaxTotalSpeedBox.SelectedIndex;
            // An unselected or out-of-range index is treated as preset 0.
            if (idx < 0 || idx >= MaxTotalSpeedPresets.Length) idx = 0;
            _settings.MaxTotalSpeedKb = MaxTotalSpeedPresets[idx];
            try
            {
                // Only the total speed limit is saved here; `ApplySettings` is not called, so
                // other pending control edits are not read in.
                SettingsStore.Save(_settings);
                RebuildPolicy();
                // A preset of 0 or below is logged as unlimited, and the message notes that the
                // limit applies to the next batch of tasks.
                LogDetail("全局限速已保存："
                    + (MaxTotalSpeedPresets[idx] > 0 ? MaxTotalSpeedPresets[idx] + " KB/s" : "不限")
                    + "（对下一批任务生效）");
            }
            catch (Exception ex) { LogDetail("保存全局限速失败: " + ex.Message); }
        }

        /// <summary>把全局限速下拉对到最接近设置值的档位，不触发事件。</summary>
        private void SyncMaxTotalSpeedBox()
        {
            int settingKb = _settings.MaxTotalSpeedKb;
            int bestIdx = 0;
            int bestDiff = int.MaxValue;
            // Picks the preset nearest the stored value. Because the test is a strict "<", ties
            // keep the earlier index: with presets {0, 512, 1024} and a setting of 768, indexes 1
            // and 2 are both 256 away and index 1 wins.
            for (int i = 0; i < MaxTotalSpeedPresets.Length; i++)
            {
                int d = Math.Abs(MaxTotalSpeedPresets[i] - settingKb);
                if (d < bestDiff) { bestDiff = d; bestIdx = i; }
            }
            bool was = _applyingSettings;
            _applyingSettings = true;
            try { MaxTotalSpeedBox.SelectedIndex = bestIdx; }
            finally { _applyingSettings = was; }
        }

        /// <summary>下载目录换了（首次记录除外）就弹一次磁盘检测结果。</summary>
        private void HintDiskMediaIfOutDirChanged()
        {
            string outDir = _settings?.OutDir;
            // The comparison ignores case, so switching between "D:\Down" and "d:\down" does not
            // count as a change.
            if (string.Equals(_lastDiskHintDir, outDir, StringComparison.OrdinalIgnoreCase)) return;
            // The very first call only records the directory. Because null is also the "nothing
            // recorded" marker, an out-dir that becomes null resets this, and the next real
            // directory is recorded silently again.
            bool first = _lastDiskHintDir == null;
            _lastDiskHintDir = outDir;
            if (first || string.IsNullOrEmpty(outDir)) return;
            try
            {
                // Disk type and USB detection can throw. Any failure is logged, and the settings
                // change itself is not undone.
                DiskMediaKind media = DiskMedia.DetectForPath(outDir);
                bool usb = DiskMedia.IsUsbAttached(outDir);
                string detected = DiskMedia.Describe(media) + (usb ? "，走 USB 总线" : "");
                AppDialog.Show(this,
                    "下载目录已改为：" + outDir + Environment.NewLine
                    + "检测到：" + detected + Environment.NewLine
                    + "写入方式：自动，按文件大小分段写入（不需要选择模式）。",
                    "磁盘检测", MessageBoxButton.OK);
            }
            catch (Exception ex) { LogDetail("磁盘检测提示失败：" + ex.Message); }
        }

        private void OnSettingChanged(object sender, RoutedEventArgs e)
        {
            // Used for controls with no busy guard; they apply at once even while tasks are
            // running.
            if (_applyingSettings) return;
            ApplySettings();
        }

        /// <summary>把并发任务下拉对齐到当前有效并发，不触发事件；提示随目标盘类型变。</summary>
        private void RefreshConcurrentBoxForDisk()
        {
            bool was = _applyingSettings;
            _applyingSettings = true;
            try
            {
                // The effective value is clamped to 1..3 because the combo box holds exactly those
                // three choices at indexes 0..2.
                int effective = EffectiveConcurrentTasks();
                if (effective < 1) effective = 1;
                if (effective > 3) effective = 3;
                if (ConcurrentBox != null) ConcurrentBox.SelectedIndex = effective - 1;
                bool hdd = false;
                // If disk detection throws, the drive is treated as not a hard disk and gets the
                // solid-state tooltip.
                try { hdd = _settings != null && !string.IsNullOrEmpty(_settings.OutDir) && DiskMedia.TreatsAsHdd(_settings.OutDir); }
                catch { }
                if (ConcurrentBox != null)
                {
                    // The box stays enabled even on a hard disk. The lock to one task is enforced
                    // in `OnGuardedSettingChanged` by snapping the selection back.
                    ConcurrentBox.IsEnabled = true;
                    ConcurrentBox.ToolTip = hdd
                        ? "目标盘是机械硬盘：同时只能跑 1 个任务（磁头在多个文件之间来回寻道，并发越高越慢）。"
                        : "同时跑几个任务。固态盘最多 3 个，再多总速也不会涨。";
                }
            }
            finally { _applyingSettings = was; }
        }

        private bool IsConcurrentLockedToHdd()
        {
            try
            {
                // A detection exception counts as "not locked", so the user can still choose a
                // higher task count.
                return _settings != null && !string.IsNullOrEmpty(_settings.OutDir) && DiskMedia.TreatsAsHdd(_settings.OutDir);
            }
            catch { return false; }
        }

        private static int HddPresetToIndex(int threads)
        {
            // A non-empty array always replaces the starting 3 at i = 0, so 3 is returned only
            // when `HddThreadPresets` is empty. Ties keep the lower index.
            int best = 3, bestDiff = int.MaxValue;
            for (int i = 0; i < HddThreadPresets.Length; i++)
            {
                int d = Math.Abs(HddThreadPresets[i] - threads);
                if (d < bestDiff) { bestDiff = d; best = i; }
            }
            return best;
        }

        private void OnSpeedTierChanged(object sender, RoutedEventArgs e)
        {
            if (_applyingSettings) return;
            // A sender that is none of the three radios keeps the current normalized tier, so the
            // call only refreshes the visual.
            int tier = sender == SpeedBoostRadio ? 1
                : (sender == SpeedOverloadRadio ? 2
                : (sender == SpeedStandardRadio ? 0
                : SpeedTier.Normalize(_settings.SpeedTier)));
            // `changed` is computed before the assignment. The visual is updated either way, but
            // saving, trimming and rebuilding happen only on a real tier change.
            bool changed = SpeedTier.Normalize(_settings.SpeedTier) != tier;
            _settings.SpeedTier = tier;
            ApplySpeedTierVisual(true);
            if (!changed) return;
            int ceiling = SpeedTier.Ceiling(tier);
            bool trimmed = false;
            // Each drive's thread count is capped at the new tier's ceiling. For example, with a
            // ceiling of 16 a stored 32 becomes 16, while a stored 8 is left alone.
            if (_settings.ThreadsQuark > ceiling) { _settings.ThreadsQuark = ceiling; trimmed = true; }
            if (_settings.ThreadsUc > ceiling) { _settings.ThreadsUc = ceiling; trimmed = true; }
            if (_settings.ThreadsAliyun > ceiling) { _settings.ThreadsAliyun = ceiling; trimmed = true; }
            if (_settings.ThreadsXunlei > ceiling) { _settings.ThreadsXunlei = ceiling; trimmed = true; }
            // Saves straight away and then recreates the scheduler, so the new tier and any
            // trimmed counts take effect without `ApplySettings`.
            SettingsStore.Save(_settings);
            RebuildPolicy();
            RecreateScheduler();
            Log($"速度档位：{SpeedTier.Name(tier)}（{SpeedTier.Hint(tier)}）");
            // The notice appears only when at least one count was actually lowered.
            if (trimmed) ShowIslandNotice($"已切到「{SpeedTier.Name(tier)}」，高于 {ceiling} 条连接的网盘设置已自动降下来");
        }

        /// <summary>拇指填色跟档位走；标准档回到主题资源色，其余档位用自建的可写画刷做过渡。</summary>
        private void ApplySpeedTierVisual(bool animate)
        {
            if (SpeedThumb == null) return;
            int tier = SpeedTier.Normalize(_settings.SpeedTier);
            // Any normalized tier other than 1 or 2 is drawn with the standard theme colour.
            if (tier != 1 && tier != 2)
            {
                Color standard = SpeedStandardThumbColor();
                var current = SpeedThumb.Background as SolidColorBrush;
                // A fade back is only possible from a writable brush whose colour still differs.
                // Otherwise the code falls through and restores the resource reference
                // immediately.
                if (animate && current != null && !current.IsFrozen && current.Color != standard)
                {
                    // Clears any fade still running on this brush, so `current.Color` is the base
                    // colour and the new animation starts from it.
                    current.BeginAnimation(SolidColorBrush.ColorProperty, null);
                    var back = new ColorAnimation
                    {
                        From = current.Color,
                        To = standard,
                        Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                        FillBehavior = FillBehavior.Stop
                    };
                    // FillBehavior.Stop drops the animated value when the fade ends. The
                    // completion handler then restores the resource reference so theme changes
                    // apply again, unless another tier has put its own brush on the thumb meanwhile.
                    back.Completed += (s, args) =>
                    {
                        if (!ReferenceEquals(SpeedThumb.Background, current)) return;
                        SpeedThumb.BeginAnimation(Border.BackgroundProperty, null);
                        SpeedThumb.SetResourceReference(Border.BackgroundProperty, "SpeedStandardThumbBrush");
                    };
                    current.BeginAnimation(SolidColorBrush.ColorProperty, back);
                    return;
                }
                // Dropping a Background animation before setting the resource reference keeps an
                // older animation from masking the themed brush.
                SpeedThumb.BeginAnimation(Border.BackgroundProperty, null);
                SpeedThumb.SetResourceReference(Border.BackgroundProperty, "SpeedStandardThumbBrush");
                return;
            }

            Color target = tier == 1 ? SpeedBoostColor : SpeedOverloadColor;
            Color from = SpeedStandardThumbColor();
            // When a writable brush is already on the thumb, its current colour is the starting
            // point. A switch in the middle of a fade then starts from where the thumb is, not
            // from the standard colour.
            if (SpeedThumb.Background is SolidColorBrush existing && !existing.IsFrozen) from = existing.Color;
            if (!animate || from == target)
            {
                SpeedThumb.BeginAnimation(Border.BackgroundProperty, null);
                SpeedThumb.Background = new SolidColorBrush(target);
                return;
            }
            // A new brush is made for every fade, so the theme resource brush, which may be
            // frozen, is never animated.
            var own = new SolidColorBrush(from);
            SpeedThumb.BeginAnimation(Border.BackgroundProperty, null);
            SpeedThumb.Background = own;
            var anim = new ColorAnimation
            {
                From = from,
                To = target,
                Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                FillBehavior = FillBehavior.Stop
            };
            // `FillBehavior.Stop` would drop back to `from` when the fade ends. Writing `target`
            // into the brush's own colour keeps the final colour.
            anim.Completed += (s, args) =>
            {
                own.BeginAnimation(SolidColorBrush.ColorProperty, null);
                own.Color = target;
            };
            own.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        }

        private Color SpeedStandardThumbColor()
        {
            // If the resource is missing or is not a solid colour brush, white is used as the
            // standard colour.
            return TryFindResource("SpeedStandardThumbBrush") is SolidColorBrush brush
                ? brush.Color
                : Color.FromRgb(255, 255, 255);
        }

        private void OnSettingKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter applies. Other keys, including Tab, leave the edit unsaved until another
            // path calls `ApplySettings`.
            if (e.Key != Key.Return) return;
            if (_applyingSettings) return;
            ApplySettings();
            e.Handled = true;
        }

        private void ApplySettings()
        {
            try
            {
                // An unselected box counts as 3 tasks, and the result is clamped to 1..3 to match
                // the box's three entries.
                int selected = ConcurrentBox.SelectedIndex >= 0 ? ConcurrentBox.SelectedIndex + 1 : 3;
                if (selected < 1) selected = 1; if (selected > 3) selected = 3;
                // 目标盘是机械硬盘时不把这个下拉的值写进设置。
                bool hdd = false;
                try
                {
                    // The hard-disk check uses the directory typed in the box right now, not the
                    // saved one. Pointing the box at a hard disk in the same edit is enough to
                    // stop the task count from being written.
                    string normOut = NormalizeDir(OutDirBox.Text);
                    hdd = !string.IsNullOrEmpty(normOut) && DiskMedia.TreatsAsHdd(normOut);
                }
                catch { }
                if (!hdd) _settings.ConcurrentTasks = selected;
                _settings.OutDir = NormalizeDir(OutDirBox.Text);
                if (string.IsNullOrEmpty(_settings.OutDir))
                {
                    // An empty or unusable directory is replaced with a fixed folder under the
                    // user's Downloads folder. It is written back into the box so the UI and the
                    // settings agree.
                    _settings.OutDir = Path.Combine(Util.GetDownloadsFolder(), "鸽子下载");
                    OutDirBox.Text = _settings.OutDir;
                }
                _settings.AutoClean = AutoCleanCheck.IsChecked == true;
                _settings.StrictVerify = StrictVerifyCheck.IsChecked == true;
                int hddIdx = HddThreadsBox.SelectedIndex;
                // An invalid selection falls back to preset index 2, while the speed limit below
                // falls back to index 0.
                if (hddIdx < 0 || hddIdx >= HddThreadPresets.Length) hddIdx = 2;
                _settings.HddMaxConcurrency = HddThreadPresets[hddIdx];
                int speedIdx = MaxTotalSpeedBox.SelectedIndex;
                if (speedIdx < 0 || speedIdx >= MaxTotalSpeedPresets.Length) speedIdx = 0;
                _settings.MaxTotalSpeedKb = MaxTotalSpeedPresets[speedIdx];
                // The combo box index is clamped to 0..2 before the cast, so an unselected box
                // (-1) becomes the first `CloseAction` value.
                _settings.OnCloseButton = (CloseAction)Math.Max(0, Math.Min(2, CloseActionBox.SelectedIndex));

                // 网盘账号字段。阿里云盘的输入带 at: 前缀时按 access token 存，否则按 refresh token（可带 rt: 前缀）。
                try
                {
                    _settings.UcCookie = (UcCookieBox.Text ?? "").Trim();
                    string aliyunToken = (AliyunTokenBox.Text ?? "").Trim();
                    if (aliyunToken.StartsWith("at:", StringComparison.Ordinal))
                    {
                        // Only one of the two token fields keeps a value after saving; the other
                        // is cleared. For example, "rt:abc" and "abc" both store "abc" as the
                        // refresh token.
                        _settings.AliyunAccessToken = aliyunToken.Substring(3);
                        _settings.AliyunRefreshToken = "";
                    }
                    else
                    {
                        _settings.AliyunRefreshToken = aliyunToken.StartsWith("rt:", StringComparison.Ordinal)
                            ? aliyunToken.Substring(3)
                            : aliyunToken;
                        _settings.AliyunAccessToken = "";
                    }
                    _settings.XunleiPanToken = (XunleiTokenBox.Text ?? "").Trim();
                }
                catch { /* 账号字段是手工值，解析失败不该拖垮整个设置保存 */ }
                // Order matters: the settings are saved first, then the policy and scheduler are
                // rebuilt from them, and only then is the task box re-aligned under the guard,
                // which can move it back to the effective value.
                SettingsStore.Save(_settings);
                RebuildPolicy();
                RecreateScheduler();
                RefreshConcurrentBoxForDisk();
                RefreshPlayerHddMask();
                RefreshPanCards();               // 登录态也许换成真令牌了
                // The logged task count is the box value even on a hard disk, where it was not
                // written to the settings.
                Log(string.Format("设置已生效（并发：夸克 {0} / UC {1} / 阿里 {2} / 迅雷 {3} 路，同时下载 {4} 个）",
                    ThreadsFor(PanKind.Quark), ThreadsFor(PanKind.Uc),
                    ThreadsFor(PanKind.Aliyun), ThreadsFor(PanKind.Xunlei), selected));
            }
            catch (Exception ex)
            {
                Log("设置保存失败：" + ex.Message);
            }
        }

        private bool HasRunningTasks()
        {
            try
            {
                // Queued tasks count as busy as well as running ones. If the task collection
                // throws while being read, the panel is treated as idle.
                return _tasks.Any(t => t.State == JobState.Running || t.State == JobState.Queued);
            }
            catch { return false; }
        }

        /// <summary>有任务在跑时拦下设置改动：控件回退并给岛上提示，返回 true 表示拦下了。</summary>
        private bool BlockSettingsWhenBusy(object origin)
        {
            if (!HasRunningTasks()) return false;
            // The control is reverted before the notice, so the user sees the old value at the
            // same moment as the explanation.
            RevertSettingControl(origin);
            ShowIslandNotice(SettingsBusyHint);
            return true;
        }

        private bool IsGuardedSettingControl(object control)
        {
            // Of the four drive radios, only `PanThreadQuarkRadio` is in this list.
            return control == ConcurrentBox
                || control == HddThreadsBox
                || control == OutDirBox
                || control == AutoCleanCheck
                || control == UseSystemProxyCheck
                || control == PanThreadQuarkRadio;
        }

        /// <summary>把被拦下的控件摆回设置里的值，走 _applyingSettings 守卫以免反向触发保存。</summary>
        private void RevertSettingControl(object origin)
        {
            if (origin == null) return;
            bool was = _applyingSettings;
            _applyingSettings = true;
            try
            {
                // Controls with no branch here, such as the drive radios, are left as they are.
                // They are blocked without any value being restored.
                if (origin == ConcurrentBox)
                {
                    int tasks = _settings.ConcurrentTasks;
                    if (tasks < 1) tasks = 1;
                    if (tasks > 3) tasks = 3;
                    ConcurrentBox.SelectedIndex = tasks - 1;
                }
                else if (origin == HddThreadsBox)
                {
                    HddThreadsBox.SelectedIndex = HddPresetToIndex(_settings.HddMaxConcurrency);
                }
                else if (origin == UseSystemProxyCheck)
                {
                    UseSystemProxyCheck.IsChecked = _settings.UseSystemProxy;
                }
                else if (origin == AutoCleanCheck)
                {
                    AutoCleanCheck.IsChecked = _settings.AutoClean;
                }
                else if (origin == OutDirBox)
                {
                    OutDirBox.Text = _settings.OutDir;
                }
            }
            catch { }
            finally { _applyingSettings = was; }
        }

        private void OnGuardedSettingChanged(object sender, RoutedEventArgs e)
        {
            if (_applyingSettings) return;
            if (BlockSettingsWhenBusy(sender)) return;
            // On a hard disk, any task count other than one is snapped back to index 0. The method
            // returns without `ApplySettings`, so nothing is saved.
            if (sender == ConcurrentBox && IsConcurrentLockedToHdd())
            {
                _applyingSettings = true;
                try
                {
                    if (ConcurrentBox.SelectedIndex != 0) ConcurrentBox.SelectedIndex = 0;
                }
                finally { _applyingSettings = false; }
                ShowIslandNotice("机械硬盘只能同时下载一个文件");
                Log("同时下载任务数已改回 1：目标盘是机械硬盘");
                return;
            }
            ApplySettings();
        }

        private void OnGuardedSettingKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            if (_applyingSettings) return;
            if (BlockSettingsWhenBusy(sender)) return;
            ApplySettings();
            // The disk prompt runs after `ApplySettings`, because it compares against
            // `_settings.OutDir`, which only then holds the new directory.
            HintDiskMediaIfOutDirChanged();
            e.Handled = true;
        }

        private void OnGuardedSettingClick(object sender, RoutedEventArgs e)
        {
            if (_applyingSettings) return;
            if (BlockSettingsWhenBusy(sender)) return;
            ApplySettings();
        }

        private void OnGuardedProxyChanged(object sender, RoutedEventArgs e)
        {
            if (_applyingSettings) return;
            if (BlockSettingsWhenBusy(sender)) return;
            // The actual proxy handling lives in `OnUseSystemProxyChanged`; this wrapper only adds
            // the guards.
            OnUseSystemProxyChanged(sender, e);
        }

        private void OnGuardedOutDirLostFocus(object sender, RoutedEventArgs e)
        {
            OnGuardedSettingChanged(sender, e);
            // If the edit was blocked, `_settings.OutDir` is unchanged, so the prompt finds no
            // change and shows nothing.
            HintDiskMediaIfOutDirChanged();
        }

        private void OnGuardedBrowseOutDir(object sender, RoutedEventArgs e)
        {
            // There is no `_applyingSettings` check here; a folder picker only opens from a real
            // click.
            if (BlockSettingsWhenBusy(sender)) return;
            OnBrowseOutDir(sender, e);
            HintDiskMediaIfOutDirChanged();
        }

        /// <summary>取档位数组里离 value 最近的下标。</summary>
        private static int PresetIndexIn(int[] presets, int value)
        {
            // A null or empty array returns 0, so callers must not index an empty array with the
            // result.
            if (presets == null || presets.Length == 0) return 0;
            int best = 0, bestDiff = int.MaxValue;
            // Ties keep the first index. For presets {4, 8, 16, 32} and value 12, the distances
            // are 8, 4, 4 and 20, so index 1 (8) is returned rather than index 2 (16).
            for (int i = 0; i < presets.Length; i++)
            {
                int d = Math.Abs(presets[i] - value);
                if (d < bestDiff) { bestDiff = d; best = i; }
            }
            return best;
        }
    }
}
