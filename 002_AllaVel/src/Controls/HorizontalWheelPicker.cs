/*
 * A horizontal snap-to-item number wheel. A hidden-scrollbar ScrollViewer holds a StackPanel of
 * fixed-width capsules between two spacers, each half a viewport wide less half a Step, so a
 * horizontal offset of index × Step centres that item. Drags, clicks, wheel notches, keys and the
 * idle timer all end in AnimateTo, which moves the offset frame by frame from
 * CompositionTarget.Rendering and then calls SetSelected to commit the index and raise
 * SelectedIndexChanged. Every scroll change restyles items by their distance from the centre, and
 * plays a synthesized click when the nearest index changes. The _programScroll flag marks offsets
 * set by code so they do not restart the idle snap timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using AllaVel.Core.Support;

namespace AllaVel.Controls
{
    /// <summary>
    /// 横向数字选择器（参考 iOS 日期滚轴）：水平滚动 + 按距离缩放淡出 + 居中放大。
    /// 数字始终是固定字号；选中项略放大并用主色显示，其余项用次级灰色。
    /// 吸附是真正的离散吸附（中间没有任何中间态停留）。
    /// 每跨过一项用 winmm PlaySound 播放一枚内存里合成的咔哒声；
    /// 控件加载期间另有一个几乎无声的循环播放器让音频设备保持唤醒。
    ///
    /// 每一项是固定宽度的胶囊，吸附步长 = 项宽 + 项距。
    /// 布局：内嵌一个横向 ScrollViewer，panel 首尾各放一个"半屏宽"的占位块，
    /// 让第一项/最后一项也能滚到中心。指示线是两条竖线（中间的数字不会被遮住）。
    /// </summary>
    public sealed class HorizontalWheelPicker : Grid
    {
        private const double ItemWidth = 76;     // 每项宽度
        private const double ItemGap = 8;        // item 间的透明间距
        private const double Step = ItemWidth + ItemGap;    // 吸附步长 = 每项占用的宽度
        private const double ItemHeight = 44;    // 每项（胶囊）高度
        private const double ViewHeight = 56;    // 控件总高度（留一点点上下边距，让胶囊 + 指示线不贴边）
        private const double BaseFontSize = 15;  // 数字字号（全局固定，不随选中变化，避免抖动）
        /// <summary>
        /// Length of every snap animation; OnSnapFrame divides elapsed time by this to get progress
        /// from 0 to 1.
        /// </summary>
        private const double SnapDurationMs = 220;
        private const double DragThreshold = 4;  // 超过这个位移才算拖动
        private const int IdleSnapDelayMs = 120; // 滚动停下多久后自动吸附

        private readonly ScrollViewer _scroll;
        private readonly StackPanel _panel;
        /// <summary>
        /// Both spacers are reused across SetItems calls and resized by UpdateSpacers, which is
        /// what keeps offset i × Step centred on item i.
        /// </summary>
        private readonly Border _headSpacer;
        private readonly Border _tailSpacer;
        /// <summary>
        /// Parallel lists: index i in both refers to the same capsule, and their count is the item
        /// count used by every clamp in the class.
        /// </summary>
        private readonly List<Border> _itemBorders = new List<Border>();
        private readonly List<TextBlock> _itemTexts = new List<TextBlock>();
        /// <summary>
        /// Debounces scrolling: OnScrollChanged restarts it, so SnapToNearest runs only after 120
        /// ms without a qualifying scroll change, and the tick skips snapping while a mouse drag is
        /// live.
        /// </summary>
        private readonly DispatcherTimer _idleTimer;

        /// <summary>
        /// Raised only from SetSelected, and only when the committed index differs from the
        /// previous one.
        /// </summary>
        public event EventHandler SelectedIndexChanged;

        /// <summary>
        /// Stays -1 until SetItems runs; SetItems then clamps it to at least 0, even for an empty
        /// list.
        /// </summary>
        private int _selected = -1;
        /// <summary>
        /// Index whose click was played last. SetItems seeds it with the selection so the first
        /// programmatic scroll does not click.
        /// </summary>
        private int _lastTickedIndex = -1;

        /// <summary>上一次播放咔哒声的时间（UTC），用于限频。</summary>
        private DateTime _lastTickAt = DateTime.MinValue;

        /// <summary>是否播放滚动咔哒声。</summary>
        public bool SoundEnabled { get; set; } = true;

        public HorizontalWheelPicker()
        {
            // Clipping keeps capsules scaled up to 1.45× (about 64 px tall) inside the 56 px band;
            // focusability lets the Grid receive PreviewKeyDown.
            ClipToBounds = true;
            Height = ViewHeight;
            Focusable = true;
            FocusVisualStyle = null;

            AutomationProperties.SetName(this, "连接数选择器");

            _scroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                CanContentScroll = false,       // 像素级平滑滚动（true 会按 item 粒度跳变）
                PanningMode = PanningMode.HorizontalOnly,
                Focusable = false,              // 键盘由外层 Grid 接管，避免文字被选中高亮
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            _panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            _headSpacer = new Border();
            _tailSpacer = new Border();

            _scroll.Content = _panel;
            Children.Add(_scroll);
            // Added after the scroll viewer so the indicator lines draw above the items.
            Children.Add(BuildIndicatorLayer());

            // Background priority lets pending input and layout run before the snap.
            _idleTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(IdleSnapDelayMs) };
            _idleTimer.Tick += (s, e) =>
            {
                _idleTimer.Stop();
                if (_dragging) return;
                SnapToNearest();
            };

            _scroll.ScrollChanged += OnScrollChanged;
            // Preview events let the picker handle mouse input before the ScrollViewer's own
            // handling.
            _scroll.PreviewMouseLeftButtonDown += OnMouseDown;
            _scroll.PreviewMouseMove += OnMouseMove;
            _scroll.PreviewMouseLeftButtonUp += OnMouseUp;
            _scroll.PreviewMouseWheel += OnWheel;
            PreviewKeyDown += OnKeyDown;
            // A width change alters the spacer widths and therefore the centring offset.
            SizeChanged += (s, e) => UpdateSpacers();
            // Brushes, spacers and visuals are refreshed each time the control is loaded, and the
            // keep-alive player is started; Unloaded stops it again.
            Loaded += (s, e) =>
            {
                RefreshBrushes();
                UpdateSpacers();
                UpdateVisuals();
                Focus();
                StartAudioKeepAlive();
            };
            Unloaded += (s, e) => StopAudioKeepAlive();
        }

        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                // With no items the value is stored unclamped, with no animation and no event.
                if (_itemBorders.Count == 0) { _selected = value; return; }
                // Example: with 5 items, a value of 9 becomes 4 and -2 becomes 0.
                int v = Math.Max(0, Math.Min(_itemBorders.Count - 1, value));
                // Compares against the committed index, not the current scroll position.
                if (v == _selected) return;
                // The event fires only after the animation ends and SetSelected runs.
                AnimateTo(v * Step, () => SetSelected(v, true));
            }
        }

        /// <summary>用一组文本重建这一列数字，并把选中项定到指定下标。</summary>
        public void SetItems(IList<string> labels, int selectedIndex)
        {
            // A null list is treated as empty, leaving only the two spacers in the panel.
            if (labels == null) labels = new string[0];

            // The spacers are removed too and re-added around the new items.
            _panel.Children.Clear();
            _itemBorders.Clear();
            _itemTexts.Clear();

            _panel.Children.Add(_headSpacer);
            for (int i = 0; i < labels.Count; i++)
            {
                var txt = new TextBlock
                {
                    Text = labels[i] ?? "",
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = BaseFontSize,
                    SnapsToDevicePixels = true
                };

                var item = new Border
                {
                    Width = ItemWidth,
                    Height = ItemHeight,
                    Margin = new Thickness(ItemGap / 2, 0, ItemGap / 2, 0),
                    Background = Brushes.Transparent,
                    VerticalAlignment = VerticalAlignment.Center,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new ScaleTransform(1, 1),
                    Child = txt
                };

                _panel.Children.Add(item);
                _itemBorders.Add(item);
                _itemTexts.Add(txt);
            }
            _panel.Children.Add(_tailSpacer);

            // Example: with an empty list Math.Min gives -1 and Math.Max lifts it to 0, so
            // _selected is 0 with no items.
            _selected = Math.Max(0, Math.Min(_itemBorders.Count - 1, selectedIndex));
            if (_itemTexts.Count > 0) _itemTexts[_selected].FontWeight = FontWeights.SemiBold;
            _lastTickedIndex = _selected;

            RefreshBrushes();
            UpdateSpacers();

            // 等布局算出来再滚到当前选中项（不触发滚动事件引发的吸附逻辑）
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // Repeated because ViewportWidth may still have been 0 during the synchronous call
                // above.
                UpdateSpacers();
                // The flag stops this scroll from restarting the idle snap timer.
                _programScroll = true;
                try { _scroll.ScrollToHorizontalOffset(_selected * Step); } finally { _programScroll = false; }
                UpdateVisuals();
                UpdateAutomationValue();
            }), DispatcherPriority.Loaded);
        }

        // ---------------- 指示线 ----------------
        // 一共 2 条（左右两条）间距 88px 的实线，中间不填充，
        // 起到标记中心区域且不挡住数字的作用。
        private Grid BuildIndicatorLayer()
        {
            // 中间列宽 88px 放两条竖线，左右两列留白，
            // 整层不参与命中测试，避免挡住下面的滚动区。
            var wrapper = new Grid { IsHitTestVisible = false };
            wrapper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Both lines sit at the edges of this fixed middle column, so they frame the centre
            // capsule without covering its text.
            wrapper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
            wrapper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var lines = new Grid();
            lines.Children.Add(new Border { Width = 1.5, Height = 28, CornerRadius = new CornerRadius(1), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
            lines.Children.Add(new Border { Width = 1.5, Height = 28, CornerRadius = new CornerRadius(1), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
            foreach (var child in lines.Children)
            {
                var line = child as Border;
                if (line != null)
                {
                    // A line that loads after RefreshBrushes has run picks up the resolved brush
                    // here; a null brush leaves it unpainted until RefreshBrushes runs.
                    line.Loaded += (s, e) => { if (_indicatorBrush != null) line.Background = _indicatorBrush; };
                }
            }
            Grid.SetColumn(lines, 1);
            wrapper.Children.Add(lines);
            return wrapper;
        }

        // ---------------- 视觉 ----------------
        private Brush _primaryBrush, _secondaryBrush, _indicatorBrush;

        /// <summary>
        /// Resolves theme brushes with fallbacks, then repaints the indicator lines; item text
        /// brushes are applied later by UpdateVisuals.
        /// </summary>
        private void RefreshBrushes()
        {
            _primaryBrush = TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
            _secondaryBrush = TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            _indicatorBrush = TryFindResource("BorderBrush") as Brush ?? TryFindResource("TextTertiaryBrush") as Brush ?? Brushes.LightGray;

            foreach (var child in Children)
            {
                var g = child as Grid;
                // Only the indicator wrapper matches here; its inner lines Grid holds the two
                // Border lines that get repainted.
                if (g == null || (object)g == _scroll) continue;
                foreach (var col in g.Children)
                {
                    var cg = col as Grid;
                    if (cg == null) continue;
                    foreach (var c in cg.Children)
                    {
                        var b = c as Border;
                        if (b != null) b.Background = _indicatorBrush;
                    }
                }
            }
        }

        private void UpdateSpacers()
        {
            // Before layout the viewport width is 0, so the control width is used; with neither
            // known the spacers stay as they are.
            double vp = _scroll.ViewportWidth;
            if (vp <= 0) vp = ActualWidth;
            if (vp <= 0) return;

            // Example: vp = 400 gives pad = (400 − 84) / 2 = 158, so item 0's centre at 158 + 42 =
            // 200 matches the viewport centre at offset 0.
            double pad = Math.Max(0, (vp - Step) / 2);
            // Skips changes under half a pixel so repeated SizeChanged events do not keep
            // re-scrolling.
            if (Math.Abs(_headSpacer.Width - pad) < 0.5) return;
            _headSpacer.Width = pad;
            _tailSpacer.Width = pad;

            // New spacer widths shift every item, so the offset is reset to keep the selection
            // centred.
            if (_selected >= 0)
            {
                _programScroll = true;
                try { _scroll.ScrollToHorizontalOffset(_selected * Step); } finally { _programScroll = false; }
                UpdateVisuals();
            }
        }

        /// <summary>
        /// Restyles every item from its distance to the viewport centre at the current offset;
        /// called on each scroll change and animation frame.
        /// </summary>
        private void UpdateVisuals()
        {
            if (_itemTexts.Count == 0) return;

            double vp = _scroll.ViewportWidth;
            if (vp <= 0) vp = ActualWidth;
            if (vp <= 0) return;

            double center = vp / 2;
            // Falls back to the computed pad when the spacer has no width yet, matching what
            // UpdateSpacers would set.
            double pad = _headSpacer.Width > 0 ? _headSpacer.Width : Math.Max(0, (vp - Step) / 2);
            double offset = _scroll.HorizontalOffset;

            for (int i = 0; i < _itemTexts.Count; i++)
            {
                double cx = pad + i * Step + Step / 2;     // 该项中心（content 坐标）
                double dist = Math.Abs(cx - offset - center) / Step; // 距离视口中心的"格数"
                // Worked values: dist 0 gives opacity 1 and scale 1.45; dist 1 gives 0.6 and 1.15;
                // dist 1.9 gives 0.24 and 0.88; dist 2 gives 0.2 and 0.85; from 2.5 the item is
                // hidden.
                double op = dist >= 2.5 ? 0 : Math.Max(0, 1 - 0.4 * dist);  // 相邻 1 格为 60% 不透明度，再远逐渐淡出
                double sc = dist >= 2 ? 0.85 : 1.45 - 0.3 * dist;    // 相邻 1.15，向外渐变为 0.85

                var item = _itemBorders[i];

                // 过滤掉微乎其微的变化
                if (Math.Abs(item.Opacity - op) > 0.005) item.Opacity = op;

                // Small tolerances skip property sets that would only re-render.
                if (item.RenderTransform is ScaleTransform st && Math.Abs(st.ScaleX - sc) > 0.002)
                {
                    st.ScaleX = sc;
                    st.ScaleY = sc;
                }

                // 仅在离中心 < 0.5 格时显示主色文本，否则用次级灰度
                Brush want = dist < 0.5 ? _primaryBrush : _secondaryBrush;
                var tb = _itemTexts[i];
                // Reference comparison means that after RefreshBrushes swaps brushes, every item
                // receives the new one on the next pass.
                if (!ReferenceEquals(tb.Foreground, want)) tb.Foreground = want;
            }
        }

        /// <summary>
        /// Publishes the selected label plus a unit suffix as HelpText; out-of-range or empty
        /// labels clear it.
        /// </summary>
        private void UpdateAutomationValue()
        {
            // 无障碍辅助工具可以通过 HelpText 读取可读文字
            string value = (_selected >= 0 && _selected < _itemTexts.Count)
                ? _itemTexts[_selected].Text
                : "";
            AutomationProperties.SetHelpText(this,
                string.IsNullOrEmpty(value) ? "" : value + " 条");
        }

        // ---------------- 滚动 / 吸附 ----------------
        private int NearestIndex()
        {
            // Returns 0 for an empty list; callers that act on the result check the count first.
            if (_itemBorders.Count == 0) return 0;
            // Example: offset 130 gives 130 / 84 ≈ 1.55, which rounds to item 2; the clamp keeps
            // overscroll on the first or last item.
            int i = (int)Math.Round(_scroll.HorizontalOffset / Step);
            return Math.Max(0, Math.Min(_itemBorders.Count - 1, i));
        }

        private void SnapToNearest()
        {
            // Without items there is nothing to snap to.
            if (_itemBorders.Count == 0) return;
            int idx = NearestIndex();
            AnimateTo(idx * Step, () => SetSelected(idx, true));
        }

        /// <summary>
        /// Commits an index after an animation; the raise flag is true at every call shown here.
        /// </summary>
        private void SetSelected(int index, bool raise)
        {
            bool changed = index != _selected;
            _selected = index;

            // 只在真的换了选中项时才更新字重，
            // 避免每次都触发整列文字布局
            if (changed)
            {
                for (int i = 0; i < _itemTexts.Count; i++)
                {
                    var want = i == index ? FontWeights.SemiBold : FontWeights.Normal;
                    if (!Equals(_itemTexts[i].FontWeight, want)) _itemTexts[i].FontWeight = want;
                }
            }

            // Visuals and automation text refresh even when the index is unchanged, since the
            // offset may have moved.
            UpdateVisuals();
            UpdateAutomationValue();

            if (raise && changed)
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }

        // ---------------- 吸附动画（Rendering 逐帧驱动 ScrollViewer.HorizontalOffset）----------------
        // 用 CompositionTarget.Rendering 而不是 DependencyProperty 动画：
        //   · 后者只改 ScrollViewer 的逻辑属性，对可见滚动无影响 → 会弹回 0
        //   · 前者逐帧直接调 ScrollToHorizontalOffset（公开 API，对视觉树的 ScrollViewer 生效）
        private double _snapFrom, _snapTo;
        /// <summary>
        /// Start time of the current snap; progress is measured in wall-clock time, so frame drops
        /// shorten the animation rather than lengthening it.
        /// </summary>
        private DateTime _snapStart;
        /// <summary>
        /// Completion callback, cleared before it runs and whenever a new animation starts, so a
        /// superseded target is never committed.
        /// </summary>
        private Action _snapDone;
        /// <summary>
        /// Keeps OnSnapFrame subscribed to Rendering at most once.
        /// </summary>
        private bool _snapTicking;

        // ---------------- 声音 ----------------
        private MediaPlayer _keepAlive;
        /// <summary>
        /// Static, so the path is computed and the file checked once per process and shared by
        /// every picker.
        /// </summary>
        private static string _silencePath;

        /// <summary>合成好的"咔哒" WAV 所在的非托管内存（进程内一次性分配）。</summary>
        private static readonly nint TickWavPtr = AllocTickWav();

        /// <summary>合成"咔哒" WAV 并复制到非托管内存，失败返回 0。</summary>
        private static nint AllocTickWav()
        {
            // Any failure yields a zero pointer; PlayTick and SelfTestSound check for zero and
            // stay silent.
            try
            {
                byte[] wav = BuildTickWav();
                if (wav == null || wav.Length == 0) return IntPtr.Zero;
                // Unmanaged memory because SND_MEMORY plays from a raw pointer; it is allocated
                // once during type initialization and reused by every call.
                nint ptr = Marshal.AllocHGlobal(wav.Length);
                Marshal.Copy(wav, 0, ptr, wav.Length);
                return ptr;
            }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Plays the click for an index crossing, subject to SoundEnabled and a rate limit shared
        /// by this instance's clicks.
        /// </summary>
        private void PlayTick()
        {
            if (!SoundEnabled) return;

            // 限频：45ms 内只响一次
            DateTime now = DateTime.UtcNow;
            // Example: two crossings 30 ms apart during a fast drag produce one click.
            if ((now - _lastTickAt).TotalMilliseconds < 45) return;
            _lastTickAt = now;

            if (TickWavPtr == IntPtr.Zero) return;

            // Without SND_ASYNC, PlaySound returns only after the sound ends, so it runs on a pool
            // thread to keep the UI thread free.
            Task.Run(() => 
            {
                try
                {
                    // A failure is logged through LogSoundProblem, which writes only the first
                    // problem per process.
                    if (!PlaySound(TickWavPtr, IntPtr.Zero, SndNoDefault | SndMemory))
                    {
                        int err = Marshal.GetLastWin32Error();
                        LogSoundProblem("同步播放失败 win32=" + err);
                    }
                }
                catch (Exception ex)
                {
                    LogSoundProblem("播放异常 " + ex.GetType().Name + " " + ex.Message);
                }
            });
        }

        /// <summary>控件加载期间循环播放一段几乎无声的音频，让音频设备保持唤醒。</summary>
        private void StartAudioKeepAlive()
        {
            try
            {
                // Repeated Loaded events must not start a second player.
                if (_keepAlive != null) return;
                // Rebuilds the file when it is missing or shorter than 1024 bytes; a complete file
                // is 88,244 bytes.
                if (string.IsNullOrEmpty(_silencePath))
                {
                    _silencePath = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(), "allavel-picker-silence.wav");
                    var needRebuild = !System.IO.File.Exists(_silencePath)
                        || new System.IO.FileInfo(_silencePath).Length < 1024;
                    if (needRebuild) System.IO.File.WriteAllBytes(_silencePath, BuildSilenceWav());
                }

                // Very low volume on top of the near-zero samples.
                var mp = new MediaPlayer { Volume = 0.01 };
                // Restarting from zero on each end loops the second of audio for as long as the
                // control stays loaded.
                mp.MediaEnded += (s, e2) => { try { mp.Position = TimeSpan.Zero; mp.Play(); } catch { } };
                mp.MediaFailed += (s, e2) => { };
                mp.Open(new Uri(_silencePath, UriKind.Absolute));
                mp.Play();
                _keepAlive = mp;
            }
            catch { /* 保活失败不能影响 picker 本身 */ }
        }

        private void StopAudioKeepAlive()
        {
            try
            {
                if (_keepAlive == null) return;
                _keepAlive.Stop();
                _keepAlive.Close();
                // Cleared so the next Loaded can create a fresh player.
                _keepAlive = null;
            }
            catch { }
        }

        /// <summary>1 秒近乎静音的 WAV（每个采样值为 1），供保活播放器循环播放。</summary>
        private static byte[] BuildSilenceWav()
        {
            const int rate = 44100;
            // 44,100 samples at 44.1 kHz is one second, or 88,200 data bytes.
            var samples = new short[rate]; // 1 秒
            for (int i = 0; i < samples.Length; i++) samples[i] = 1;
            var ms = new System.IO.MemoryStream();
            var bw = new System.IO.BinaryWriter(ms);
            int dataSize = samples.Length * 2;
            bw.Write(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
            // RIFF size counts everything after this field: 36 header bytes plus the data.
            bw.Write(36 + dataSize);
            bw.Write(new byte[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
            bw.Write(new byte[] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            // Same format as the click: fmt size 16, PCM, mono, then 44,100 Hz, byte rate 88,200,
            // block align 2 and 16 bits.
            bw.Write(16); bw.Write((short)1); bw.Write((short)1);
            bw.Write(rate); bw.Write(rate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write(new byte[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
            bw.Write(dataSize);
            foreach (var s in samples) bw.Write(s);
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>声音出问题时只写一条日志，避免日志被刷爆。</summary>
        private static bool _soundErrorLogged;

        /// <summary>
        /// The static flag is shared by all pickers, so only the first sound problem in the process
        /// is written.
        /// </summary>
        private static void LogSoundProblem(string detail)
        {
            try
            {
                if (_soundErrorLogged) return;
                _soundErrorLogged = true;
                FileLog.Write(LogLevel.Info, "[picker] " + detail);
            }
            catch { }
        }

        /// <summary>自测：手动播一声，返回是否成功。</summary>
        /// <param name="error">失败时的 Win32 错误码或异常 HResult</param>
        public static bool SelfTestSound(out int error)
        {
            // Plays on the caller's thread, ignoring SoundEnabled and the 45 ms limit.
            error = 0;
            try
            {
                var ptr = TickWavPtr;
                if (ptr == IntPtr.Zero) return false;
                if (!PlaySound(ptr, IntPtr.Zero, SndNoDefault | SndMemory))
                {
                    error = Marshal.GetLastWin32Error();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.HResult;
                return false;
            }
        }

        /// <summary>合成一枚短促的"咔哒"WAV（16-bit 单声道 PCM）。</summary>
        private static byte[] BuildTickWav()
        {
            const int rate = 44100;
            const int count = 352; // ~8 ms
            var samples = new short[count];

            // 确定性白噪声：固定种子，每次合成结果一致
            var rnd = new Random(26469);

            double lp1 = 0, lp2 = 0;
            for (int i = 0; i < count; i++)
            {
                // The envelope reaches about exp(−4.46) ≈ 0.012 by the last sample, 351 / 44100 ≈
                // 7.96 ms in.
                double t = i / (double)rate;
                double envTick = Math.Exp(-t * 560);            // 快速指数衰减
                // Gain is 0 at sample 0, 1/3 at sample 1 and full from sample 3.
                double envFade = Math.Min(1.0, i / 3.0);        // 3 个采样点的入场斜率，不会出爆破感
                double noise = (rnd.NextDouble() * 2 - 1);
                // Each one-pole stage moves 16% of the way toward its input per sample; two stages
                // in series smooth the noise further.
                lp1 += (noise - lp1) * 0.16;                    // 一级低通：轻度滤掉噪声
                lp2 += (lp1 - lp2) * 0.16;                      // 二级低通

                // The filtered noise is small, so a large gain is applied and any peak beyond the
                // 16-bit range is clamped below.
                double amp = lp2 * envTick * envFade * 60000;    // 放大到合适音量

                // 限幅，防止溢出
                if (amp > 32767) amp = 32767;
                else if (amp < -32767) amp = -32767;
                // The cast truncates toward zero.
                samples[i] = (short)amp;
            }

            // 16-bit PCM 序列化（小端）
            var ms = new System.IO.MemoryStream();
            var bw = new System.IO.BinaryWriter(ms);
            // 352 samples × 2 bytes = 704 data bytes, so the RIFF size is 740 and the whole buffer
            // is 748 bytes.
            int dataSize = samples.Length * 2;
            bw.Write(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
            bw.Write(36 + dataSize);
            bw.Write(new byte[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
            bw.Write(new byte[] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            bw.Write(16);           // fmt chunk size
            bw.Write((short)1);     // PCM
            bw.Write((short)1);     // mono
            bw.Write(rate);         // sample rate
            bw.Write(rate * 2);     // byte rate
            bw.Write((short)2);     // block align
            bw.Write((short)16);    // bits per sample
            bw.Write(new byte[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
            bw.Write(dataSize);
            foreach (var s in samples) bw.Write(s);
            bw.Flush();
            return ms.ToArray();
        }

        // ---------------- Win32 PlaySound ----------------
        [DllImport("winmm.dll", EntryPoint = "PlaySoundW", SetLastError = true)]
        private static extern bool PlaySound(nint data, nint hmod, uint flags);

        private const uint SndAsync = 0x00000001;   // 异步
        private const uint SndNoDefault = 0x00000002; // 失败时静音（不回退播放系统默认声音）
        private const uint SndMemory = 0x00000004;  // data 指向内存里的 WAV

        // ---------------- 动画 ----------------
        private void AnimateTo(double target, Action done)
        {
            // A non-finite target finishes at once without moving.
            if (double.IsNaN(target) || double.IsInfinity(target)) { done?.Invoke(); return; }
            // Cancels any running animation and drops its pending callback before the new one is
            // set up.
            StopSnapTicking();
            _snapDone = null;

            _snapFrom = _scroll.HorizontalOffset;
            _snapTo = target;
            _snapStart = DateTime.UtcNow;
            _snapDone = done;

            // Targets within half a pixel jump straight there and complete synchronously, skipping
            // the frame loop.
            if (Math.Abs(_snapTo - _snapFrom) < 0.5)
            {
                _programScroll = true;
                try { _scroll.ScrollToHorizontalOffset(_snapTo); } finally { _programScroll = false; }
                // The callback is cleared before it runs, so a callback that starts a new
                // animation keeps its own.
                var d = _snapDone; _snapDone = null; d?.Invoke();
                UpdateVisuals();
                return;
            }

            StartSnapTicking();
        }

        private void StartSnapTicking()
        {
            // The guard prevents adding OnSnapFrame to Rendering twice.
            if (_snapTicking) return;
            _snapTicking = true;
            CompositionTarget.Rendering += OnSnapFrame;
        }

        private void StopSnapTicking()
        {
            if (!_snapTicking) return;
            _snapTicking = false;
            CompositionTarget.Rendering -= OnSnapFrame;
        }

        private void OnSnapFrame(object sender, EventArgs e)
        {
            // Example: from 0 to 168, at 110 ms p = 0.5, eased = 1 − 0.125 = 0.875, giving offset
            // 147.
            double p = (DateTime.UtcNow - _snapStart).TotalMilliseconds / SnapDurationMs;
            if (p >= 1) p = 1;
            // easeOutCubic：开始快、末尾缓停（iOS 滚轴的感觉）
            double eased = 1 - Math.Pow(1 - p, 3);
            double offset = _snapFrom + (_snapTo - _snapFrom) * eased;

            _programScroll = true;
            try { _scroll.ScrollToHorizontalOffset(offset); }
            finally { _programScroll = false; }

            UpdateVisuals();

            if (p >= 1)
            {
                // Unsubscribing before the callback lets the callback start another animation
                // without being stopped by this frame.
                StopSnapTicking();
                var d = _snapDone;
                _snapDone = null;
                d?.Invoke();
            }
        }

        // ---------------- 交互 ----------------
        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Runs for every offset change, user- or code-driven, so visuals and clicks follow
            // animations as well.
            UpdateVisuals();

            // Example: while scrolling from item 1 to item 3, the nearest index moves 1 → 2 → 3,
            // giving two clicks if they are at least 45 ms apart.
            int idx = NearestIndex();
            if (idx != _lastTickedIndex)
            {
                _lastTickedIndex = idx;
                PlayTick();
            }

            // Code-driven scrolls and live drags are excluded so only other scrolling, such as
            // panning, triggers the idle snap.
            if (_programScroll || _dragging) return;

            // 滚动停下后再自动吸附到最近的一项
            _idleTimer.Stop();
            _idleTimer.Start();
        }

        /// <summary>
        /// Pointer X and scroll offset captured on mouse down; drag offsets are computed from
        /// these, not incrementally.
        /// </summary>
        private double _dragStartX, _dragStartOffset;
        private bool _dragging;
        /// <summary>
        /// Set around each ScrollToHorizontalOffset call made by the code so OnScrollChanged does
        /// not restart the idle timer for them.
        /// </summary>
        private bool _programScroll;

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // 触摸/手写笔输入不走这里的鼠标拖动逻辑
            if (e.StylusDevice != null) return;
            // Stops any snap and pending idle snap so the press holds the wheel where it is.
            StopSnapTicking();
            _idleTimer.Stop();
            _dragStartX = e.GetPosition(_scroll).X;
            _dragStartOffset = _scroll.HorizontalOffset;
            _dragging = false; // 等阈值过后才算拖动
            // Capture keeps move and up events coming when the pointer leaves the control during a
            // drag.
            _scroll.CaptureMouse();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_scroll.IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed) return;
            double dx = e.GetPosition(_scroll).X - _dragStartX;
            // Movement of more than 4 px in either direction turns the press into a drag; below
            // that, release counts as a click.
            if (!_dragging && Math.Abs(dx) > DragThreshold) { _dragging = true; StopSnapTicking(); }
            if (!_dragging) return;
            _programScroll = true;
            // Example: a drag starting at offset 168 with the pointer 50 px to the right sets
            // offset 118, so content follows the pointer.
            try { _scroll.ScrollToHorizontalOffset(_dragStartOffset - dx); }
            finally { _programScroll = false; }
            // Marking the event handled keeps the ScrollViewer from applying its own handling to
            // the same move.
            e.Handled = true;
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ignores releases that did not start with OnMouseDown's capture, such as stylus
            // input.
            if (!_scroll.IsMouseCaptured) return;
            _scroll.ReleaseMouseCapture();

            if (_dragging)
            {
                _dragging = false;
                SnapToNearest();
            }
            else
            {
                // 简单点击：命中了哪一项就滚到它那里
                int idx = HitTestIndex(e.GetPosition(_panel).X);
                // A click on a spacer has stopped any running snap, so it settles on the nearest item.
                if (idx >= 0) AnimateTo(idx * Step, () => SetSelected(idx, true));
                else SnapToNearest();
            }
        }

        private int HitTestIndex(double contentX)
        {
            if (_itemBorders.Count == 0) return -1;
            // 每项占 Step 宽；减去左侧占位和半个 Step 后按 Step 取整
            double pad = _headSpacer.Width;
            // Panel coordinates move with the content, so the scroll offset is not needed.
            // Example: pad 158 and x = 300 give (300 − 158 − 42) / 84 ≈ 1.19, which is item 1. A
            // click on a spacer gives −1, and the caller snaps to the nearest item instead.
            double rel = (contentX - pad - Step / 2) / Step;
            int idx = (int)Math.Round(rel);
            // A click on the tail spacer rounds past the last item and returns -1, just as the
            // head spacer gives a negative index.
            if (idx < 0 || idx >= _itemBorders.Count) return -1;
            return idx;
        }

        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            if (_itemBorders.Count == 0) return;
            // Handled so the ScrollViewer does not also apply its own pixel scroll.
            e.Handled = true;
            // Wheel up (positive delta) moves to the previous item, wheel down to the next.
            int dir = e.Delta > 0 ? -1 : 1;
            // Steps from the item nearest the current offset, so a notch during a snap continues
            // from where the wheel is.
            int target = Math.Max(0, Math.Min(_itemBorders.Count - 1, NearestIndex() + dir));
            AnimateTo(target * Step, () => SetSelected(target, true));
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (HandleNavigationKey(e.Key)) e.Handled = true;
        }

        /// <summary>
        /// Public so a host can forward keys; returns whether the key was used so the caller can
        /// mark it handled.
        /// </summary>
        public bool HandleNavigationKey(Key key)
        {
            if (_itemBorders.Count == 0) return false;
            // The current item comes from the scroll position, not _selected, so keys pressed
            // mid-animation step from what is visible.
            int cur = NearestIndex(), target;
            switch (key)
            {
                case Key.Left: case Key.Up: target = cur - 1; break;
                case Key.Right: case Key.Down: target = cur + 1; break;
                case Key.Home: target = 0; break;
                case Key.End: target = _itemBorders.Count - 1; break;
                case Key.PageUp: target = cur - 5; break;
                case Key.PageDown: target = cur + 5; break;
                default: return false;
            }
            // Example: item 2 with PageUp gives -3, clamped to 0; End on an 8-item list gives 7.
            target = Math.Max(0, Math.Min(_itemBorders.Count - 1, target));
            AnimateTo(target * Step, () => SetSelected(target, true));
            return true;
        }
    }
}
