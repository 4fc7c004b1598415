/*
 * Adds a click ripple to the items of a ListBox through an attached IsEnabled property. Turning it
 * on subscribes the ListBox to preview left-button presses. OnPreviewMouseDown walks up from the
 * clicked element to its ListBoxItem and looks up a Canvas named RippleHost in the item template
 * and a RippleBrush resource, giving up quietly if any of these is missing. SpawnRipple then adds
 * an ellipse big enough to cover the farthest corner, clips the canvas to the item border's corner
 * radius, and animates scale and opacity together. The ellipse is removed when the fade finishes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace AllaVel
{
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S2743:让静态成员 \"RippleEffect.IsEnabledProperty\" 成为实例字段", Justification = "<挂起>")]
    public static class RippleEffect
    {
        /// <summary>
        /// The ripple lasts 550 ms, starts at 0.90 opacity and fades to 0. Its radius is enlarged
        /// by 1.15 beyond what covers the host.
        /// </summary>
        private const int RippleMs = 550;
        private const double RipplePeak = 0.90;
        private const double RadiusGrow = 1.15;

        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(RippleEffect),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ListBox lb) return;
            // Unsubscribing first means setting true twice does not attach the handler twice, and
            // setting false leaves it detached.
            lb.PreviewMouseLeftButtonDown -= OnPreviewMouseDown;
            if (e.NewValue is bool b && b)
                lb.PreviewMouseLeftButtonDown += OnPreviewMouseDown;
        }

        private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item == null || !item.IsEnabled) return;

            if (item.Template?.FindName("RippleHost", item) is not Canvas host) return;

            // Skips hosts that are not yet laid out or are too small to show anything.
            if (host.ActualWidth < 2 || host.ActualHeight < 2) return;

            var brush = item.TryFindResource("RippleBrush") as Brush;
            if (brush == null) return;

            SpawnRipple(host, e.GetPosition(host), brush, CornerRadiusOf(item));
        }

        private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T t) return t;
                d = VisualTreeHelper.GetParent(d);
            }
            return null;
        }

        private static void SpawnRipple(Canvas host, Point origin, Brush fill, double radius)
        {
            double w = host.ActualWidth;
            double h = host.ActualHeight;

            // maxDist is the distance to the farthest corner. For a 200×40 host clicked at (20,10)
            // it is 182.5, which beats 200 × 0.6 = 120, so the radius is 182.5 × 1.15 ≈ 209.9.
            double maxDist = Math.Max(Math.Max(Len(origin.X, origin.Y), Len(w - origin.X, origin.Y)),
                                      Math.Max(Len(origin.X, h - origin.Y), Len(w - origin.X, h - origin.Y)));
            double rippleRadius = Math.Max(Math.Max(w, h) * 0.6, maxDist) * RadiusGrow;

            // A clip is set only for a positive radius. It reuses that radius for all four
            // corners.
            if (radius > 0)
                host.Clip = new RectangleGeometry(new Rect(0, 0, w, h), radius, radius);

            var ripple = new Ellipse
            {
                Width = rippleRadius * 2,
                Height = rippleRadius * 2,
                Fill = fill,
                Opacity = 0,
                IsHitTestVisible = false,
                RenderTransform = new ScaleTransform(0, 0)
            };

            Canvas.SetLeft(ripple, origin.X - rippleRadius);
            Canvas.SetTop(ripple, origin.Y - rippleRadius);
            host.Children.Add(ripple);

            var dur = TimeSpan.FromMilliseconds(RippleMs);
            var grow = new DoubleAnimation(0, 1, dur) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            var fade = new DoubleAnimation(RipplePeak, 0, dur) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };

            var scale = (ScaleTransform)ripple.RenderTransform;
            // Removing the ellipse and clearing both scale animations stops finished ripples from
            // piling up in the canvas over repeated clicks.
            fade.Completed += (_, _) =>
            {
                host.Children.Remove(ripple);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            ripple.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        private static double Len(double dx, double dy)
        {
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// 从卡片 Bd Border 的圆角推算宿主 Canvas 的 Clip，保证涟漪不溢出圆角
        /// </summary>
        private static double CornerRadiusOf(ListBoxItem item)
        {
            // Only the top-left radius is read. Without a Bd border the result is 0, and no clip
            // is applied.
            if (item.Template?.FindName("Bd", item) is Border bd)
                return bd.CornerRadius.TopLeft;
            return 0;
        }
    }
}
