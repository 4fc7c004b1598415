using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace AllaVel
{
    /// <summary>按钮忙碌态的内容：转圈图标 + 文字，颜色跟按钮前景一致。</summary>
    internal static class UiBusy
    {
        public static object BuildContent(string text, Button btn)
        {
            var spinner = MakeSpinner();
            var label = new TextBlock { Text = text ?? "", VerticalAlignment = VerticalAlignment.Center };
            if (btn != null)
            {
                spinner.Stroke = btn.Foreground;
                label.Foreground = btn.Foreground;
            }
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(spinner);
            panel.Children.Add(label);
            return panel;
        }

        /// <summary>一段 3/4 圆弧，绕中心一直转（0.9 秒一圈）。</summary>
        public static Path MakeSpinner()
        {
            var path = new Path
            {
                Data = Geometry.Parse("M8,1 A7,7 0 1 1 1,8"),
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            path.SetResourceReference(Shape.StrokeProperty, "PrimaryBrush");
            var rotate = new RotateTransform();
            path.RenderTransform = rotate;
            rotate.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(900)) { RepeatBehavior = RepeatBehavior.Forever });
            return path;
        }
    }
}
