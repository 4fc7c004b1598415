/*
 * Shared helpers for dialogs built in code. StyleWindow sets size, font and theme brushes, and
 * hooks rounded corners once the window handle exists. The factories return themed roots, lists,
 * hints and buttons, which callers assemble and then pass to ButtonRow or FitToContent. Theme
 * values are bound by resource reference, while Res returns a one-off lookup with a fallback.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace AllaVel
{
    /// <summary>
    /// 代码里拼出来的对话框共用的外观：窗口底色与字体、根网格、按钮、提示文字、列表，
    /// 以及从 App 资源取主题颜色 / 图标。颜色都用资源引用，换主题后跟着变。
    /// </summary>
    internal static class DialogChrome
    {
        /// <summary>
        /// DWMWA_WINDOW_CORNER_PREFERENCE and DWMWCP_ROUND, as passed to DwmSetWindowAttribute.
        /// </summary>
        private const int DwmwaWindowCornerPreference = 33;
        private const int DwmwcpRound = 2;

        /// <summary>对话框窗口的底色、字体、尺寸与位置（有 Owner 时居中于它）。</summary>
        public static void StyleWindow(Window win, int width, int height)
        {
            win.Width = width;
            win.Height = height;
            // CenterOwner centres on Owner; callers without a visible owner switch to CenterScreen
            // themselves.
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            win.ShowInTaskbar = false;
            // A font list with fallback: Segoe UI is used where Microsoft YaHei UI is missing.
            win.FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");
            win.FontSize = 13;
            win.UseLayoutRounding = true;
            win.SetResourceReference(Control.BackgroundProperty, "DialogBgBrush");
            win.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            // Deferred to SourceInitialized because the native handle that DWM needs does not
            // exist before then.
            win.SourceInitialized += (s, e) => ApplyRoundedCorners(win);
        }

        /// <summary>窗口底色与描边取自给定资源键。</summary>
        public static void SetWindowSurface(Window win, string backgroundKey, string borderKey)
        {
            win.SetResourceReference(Control.BackgroundProperty, backgroundKey);
            win.SetResourceReference(Control.BorderBrushProperty, borderKey);
            win.BorderThickness = new Thickness(1);
        }

        /// <summary>对话框内容的根网格（统一内边距）；行由调用方加。</summary>
        public static Grid DialogRoot()
        {
            return new Grid { Margin = new Thickness(20, 18, 20, 18) };
        }

        /// <summary>无边框、透明底的列表，条目样式由调用方设。</summary>
        public static ListBox StyledList()
        {
            var list = new ListBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // Horizontal scrolling is disabled so items are laid out within the list width.
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            list.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            return list;
        }

        /// <summary>靠右排开的一排按钮，按钮之间留 10 的间距。</summary>
        public static UIElement ButtonRow(UIElement[] buttons)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            for (int i = 0; i < buttons.Length; i++)
            {
                // Only buttons after the first get a left margin, replacing any margin they had;
                // three buttons give two gaps of 10.
                if (buttons[i] is FrameworkElement fe && i > 0) fe.Margin = new Thickness(10, 0, 0, 0);
                row.Children.Add(buttons[i]);
            }
            return row;
        }

        /// <summary>对话框顶部的说明文字。</summary>
        public static UIElement Hint(string text)
        {
            var tb = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 0, 14)
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            return tb;
        }

        public static Button PrimaryButton(string text)
        {
            // MinWidth 88 keeps short captions from producing narrow buttons.
            var btn = new Button { Content = text, MinWidth = 88 };
            btn.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
            return btn;
        }

        /// <summary>次要按钮；onClick 可为 null（调用方自己挂 Click）。</summary>
        public static Button SecondaryButton(string text, RoutedEventHandler onClick)
        {
            var btn = new Button { Content = text, MinWidth = 88 };
            btn.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
            if (onClick != null) btn.Click += onClick;
            return btn;
        }

        /// <summary>宽度固定，高度随内容（content 已是窗口内容时调用）。</summary>
        public static void FitToContent(Window win, Grid content, int width)
        {
            win.Width = width;
            // Clearing the fixed height set by StyleWindow leaves the height to SizeToContent.
            win.ClearValue(FrameworkElement.HeightProperty);
            win.SizeToContent = SizeToContent.Height;
        }

        /// <summary>Windows 11 上给窗口加系统圆角；更早的系统不支持，静默忽略。</summary>
        public static void ApplyRoundedCorners(Window win)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(win).Handle;
                // No handle yet means the window has not been created, so nothing is changed.
                if (hwnd == IntPtr.Zero) return;
                int pref = DwmwcpRound;
                // The returned HRESULT is ignored, so systems without this attribute keep their
                // corners and no exception is raised.
                DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref pref, sizeof(int));
            }
            catch { }
        }

        /// <summary>从 App 资源取主题值；没有（或类型不对、没有 Application）时给 fallback。</summary>
        public static T Res<T>(string key, T fallback) where T : class
        {
            try
            {
                // The as operator binds tighter than ??, so a missing key or a value of another
                // type both give null and then the fallback. A null Application.Current does the
                // same.
                return Application.Current?.TryFindResource(key) as T ?? fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// This overload uses a null fallback, so callers must cope with null.
        /// </summary>
        public static T Res<T>(string key) where T : class => Res<T>(key, null);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    }
}
