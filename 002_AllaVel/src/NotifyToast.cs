/*
 * Shows one small topmost card at the bottom-right of the work area. The card does not take focus.
 * Show first moves itself onto the application dispatcher, so callers on any thread can use it.
 * The static _current field holds the one card on screen. Each new Show closes that card, and the
 * card's Closed handler clears the field only if it still points to that same window. A
 * DispatcherTimer closes the card after Lifetime, and a left click closes it before running
 * onClick.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace AllaVel
{
    /// <summary>
    /// 屏幕右下角的小提示卡：不抢焦点，8 秒后自己消失；点一下执行 onClick（可为 null）并关闭。
    /// 可从任意线程调用。
    /// </summary>
    internal static class NotifyToast
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Read and written only on the UI thread, because Show re-posts itself there before
        /// touching it.
        /// </summary>
        private static Window _current;

        public static void Show(string title, string body, Action onClick)
        {
            var app = Application.Current;
            // Without an application there is no dispatcher or resource dictionary, so the card is
            // silently dropped.
            if (app == null) return;
            if (!app.Dispatcher.CheckAccess())
            {
                // Re-enters Show on the UI thread with the same arguments; this call returns
                // before the card exists.
                app.Dispatcher.BeginInvoke((Action)(() => Show(title, body, onClick)));
                return;
            }

            // 同一时间只留一张，新的顶掉旧的。
            try { _current?.Close(); } catch { }

            var win = new Window
            {
                Title = title ?? "",
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowActivated = false,
                ShowInTaskbar = false,
                Width = 340,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Cursor = onClick != null ? Cursors.Hand : null
            };
            // A resource reference, unlike a fixed brush, picks up theme brushes that are replaced
            // while the app runs.
            win.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");

            var panel = new StackPanel { Margin = new Thickness(16, 12, 16, 14) };
            var head = new TextBlock { Text = title ?? "", FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            head.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            var text = new TextBlock { Text = body ?? "", FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            panel.Children.Add(head);
            panel.Children.Add(text);
            win.Content = panel;

            var timer = new DispatcherTimer { Interval = Lifetime };
            // Stopping the timer inside Tick keeps it from firing again against a window that is
            // already closed.
            timer.Tick += (s, e) => { timer.Stop(); win.Close(); };
            win.MouseLeftButtonUp += (s, e) =>
            {
                // Closing first means onClick cannot keep the card on screen, whether it throws or
                // opens something long-running; any exception from the callback is swallowed.
                win.Close();
                try { onClick?.Invoke(); } catch { }
            };
            win.Closed += (s, e) =>
            {
                timer.Stop();
                // Compares against win so that closing an older card leaves _current on the newer
                // one; when Show closes the previous card, this clears the field just before it is
                // set to the new window.
                if (_current == win) _current = null;
            };
            // 尺寸按内容算好之后再贴到工作区右下角。
            win.Loaded += (s, e) =>
            {
                // Runs after layout, when ActualWidth and ActualHeight reflect SizeToContent. For
                // example, a 340-wide card on a work area whose right edge is 1920 gets Left =
                // 1920 - 340 - 12 = 1568.
                Rect area = SystemParameters.WorkArea;
                win.Left = area.Right - win.ActualWidth - 12;
                win.Top = area.Bottom - win.ActualHeight - 12;
            };
            // Parked off-screen so the first frame never appears at a default spot before Loaded
            // moves it.
            win.Left = -10000;
            win.Top = -10000;
            _current = win;
            win.Show();
            // The countdown starts only after Show, so the eight seconds run from when the card
            // appears.
            timer.Start();
        }
    }
}
