/*
 * Builds a fixed-size QR-code login dialog: a hint line, a 264-pixel square stage, a refresh
 * button and a status row. The window holds no login logic. It exposes the image, the three boxes,
 * the status text and icon, and the button as get-only properties, so outside code fills in the QR
 * bitmap, switches between the placeholder and the image, and reports progress. The image box and
 * the status box start collapsed, so a freshly opened window shows only the placeholder and the
 * button. Colors are requested from DialogChrome.Res with a fallback brush passed alongside each
 * key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AllaVel;

internal sealed class QrLoginWindow : Window
{
    /// <summary>
    /// Receives the QR bitmap from the caller; it sits inside QrImageBox, so that box must be made
    /// visible for the image to appear.
    /// </summary>
    public Image QrImage { get; }
    public Border QrImageBox { get; }
    public Border QrPlaceholderBox { get; }
    public Border QrStatusBox { get; }
    public TextBlock QrStatusText { get; }
    public Path QrStatusIcon { get; }
    public Button RefreshBtn { get; }

    public QrLoginWindow()
    {
        Title = "扫码登录 · 夸克网盘";
        ResizeMode = ResizeMode.NoResize;
        DialogChrome.StyleWindow(this, 404, 460);

        var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
        panel.Children.Add(DialogChrome.Hint("用手机「夸克 App」扫描二维码，并在手机上确认。"));

        // Both square boxes go into this grid's single cell and overlap. The placeholder is added
        // later and draws on top, so showing the QR code means collapsing QrPlaceholderBox as well
        // as making QrImageBox visible.
        var stage = new Grid { Height = 264, Margin = new Thickness(0, 0, 0, 14) };
        // With a 264-pixel size, a 1-pixel border and 8-pixel padding, the image gets about 264 -
        // 2 - 16 = 246 pixels on each side.
        QrImageBox = new Border
        {
            Background = Brushes.White,
            BorderThickness = new Thickness(1),
            BorderBrush = DialogChrome.Res<Brush>("BorderBrushStrong", Brushes.Gray),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8),
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 264,
            Height = 264
        };
        QrImage = new Image { Stretch = Stretch.Uniform };
        // Nearest-neighbour scaling keeps the square modules hard-edged when Uniform stretch
        // resizes the bitmap, where smoothing would blur the module edges.
        RenderOptions.SetBitmapScalingMode(QrImage, BitmapScalingMode.NearestNeighbor);
        QrImageBox.Child = QrImage;
        stage.Children.Add(QrImageBox);
        var placeholder = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        placeholder.Children.Add(new Path
        {
            Data = DialogChrome.Res<Geometry>("IconQr"),
            Stretch = Stretch.Uniform,
            Width = 42,
            Height = 42,
            HorizontalAlignment = HorizontalAlignment.Center,
            Stroke = DialogChrome.Res<Brush>("BorderBrushStrong", Brushes.Gray),
            StrokeThickness = 1.4,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });
        placeholder.Children.Add(new TextBlock
        {
            Text = "点下方按钮获取二维码",
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = DialogChrome.Res<Brush>("TextTertiaryBrush", Brushes.Gray),
            FontSize = 11
        });
        QrPlaceholderBox = new Border
        {
            Background = DialogChrome.Res<Brush>("SurfaceSunkenBrush", Brushes.WhiteSmoke),
            BorderThickness = new Thickness(1),
            BorderBrush = DialogChrome.Res<Brush>("BorderBrushSoft", Brushes.LightGray),
            CornerRadius = new CornerRadius(10),
            Child = placeholder,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 264,
            Height = 264
        };
        stage.Children.Add(QrPlaceholderBox);
        panel.Children.Add(stage);

        // No click handler is attached here, so the code that owns the window subscribes to
        // RefreshBtn.Click to fetch or renew the code.
        RefreshBtn = DialogChrome.PrimaryButton("刷新二维码");
        RefreshBtn.HorizontalAlignment = HorizontalAlignment.Center;
        RefreshBtn.MinWidth = 132;
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        btnRow.Children.Add(RefreshBtn);
        panel.Children.Add(btnRow);

        // Starts with the clock geometry. Callers can change its Data or Stroke through
        // QrStatusIcon to show other states.
        QrStatusIcon = new Path
        {
            Data = DialogChrome.Res<Geometry>("IconClock"),
            Stretch = Stretch.Uniform,
            Width = 15,
            Height = 15,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Stroke = DialogChrome.Res<Brush>("TextSecondaryBrush", Brushes.Gray),
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        QrStatusText = new TextBlock
        {
            Text = "",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = DialogChrome.Res<Brush>("TextSecondaryBrush", Brushes.Gray)
        };
        var statusRow = new StackPanel { Orientation = Orientation.Horizontal };
        statusRow.Children.Add(QrStatusIcon);
        statusRow.Children.Add(QrStatusText);
        // Stays collapsed until a caller sets its Visibility along with QrStatusText.
        QrStatusBox = new Border
        {
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(10),
            Visibility = Visibility.Collapsed,
            Background = DialogChrome.Res<Brush>("SurfaceSunkenBrush", Brushes.WhiteSmoke),
            Child = statusRow
        };
        panel.Children.Add(QrStatusBox);

        Content = panel;
    }
}
