/*
 * Builds the About dialog in code from DialogChrome parts and offers a separate static reward
 * dialog. Text colours are bound by resource reference, so they follow a theme switch while the
 * window is open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AllaVel
{
    /// <summary>「关于」小窗：名称、版本、一句说明；ShowReward 打开赞赏码窗口。</summary>
    internal sealed class AboutWindow : Window
    {
        public AboutWindow()
        {
            Title = "关于";
            ResizeMode = ResizeMode.NoResize;
            DialogChrome.StyleWindow(this, 380, 260);

            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var panel = new StackPanel { Margin = new Thickness(24, 22, 24, 20) };
            var name = new TextBlock { Text = "鸽子下载 AllaVel", FontSize = 18, FontWeight = FontWeights.SemiBold };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            var ver = new TextBlock { Text = "v" + (v != null ? v.ToString(3) : "?"), FontSize = 12, Margin = new Thickness(0, 4, 0, 14) };
            ver.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            panel.Children.Add(name);
            panel.Children.Add(ver);
            panel.Children.Add(DialogChrome.Hint("网盘分享与账号文件的多连接下载工具，支持夸克、UC、阿里云盘、迅雷。"));

            var ok = DialogChrome.PrimaryButton("好的");
            // The single button is both default and cancel, so Enter and Esc each close the
            // window.
            ok.IsDefault = true;
            ok.IsCancel = true;
            ok.Click += (s, e) => Close();
            panel.Children.Add(DialogChrome.ButtonRow(new UIElement[] { ok }));
            Content = panel;
        }

        /// <summary>赞赏码窗口。收款码图片不随程序提供，位置留空。</summary>
        public static void ShowReward(Window owner)
        {
            var win = new Window { Title = "赞赏支持", ResizeMode = ResizeMode.NoResize };
            DialogChrome.StyleWindow(win, 340, 380);
            // StyleWindow sets CenterOwner, which has nothing to centre on without a visible
            // owner, so the window centres on the screen instead.
            if (owner != null && owner.IsVisible) win.Owner = owner;
            else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
            panel.Children.Add(DialogChrome.Hint("觉得好用的话，可以扫码请作者喝杯咖啡，谢谢支持！"));
            // The brushes here are looked up once through Res, not bound by reference, so this box
            // keeps the colours of the theme that was active when the window opened.
            panel.Children.Add(new Border
            {
                Width = 220,
                Height = 220,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Background = DialogChrome.Res<Brush>("SurfaceSunkenBrush", Brushes.WhiteSmoke),
                BorderBrush = DialogChrome.Res<Brush>("BorderBrushSoft", Brushes.LightGray)
            });
            var close = DialogChrome.SecondaryButton("关闭", (s, e) => win.Close());
            close.IsCancel = true;
            var row = DialogChrome.ButtonRow(new UIElement[] { close });
            // ButtonRow is typed as UIElement, so the cast is needed to set the extra top spacing.
            if (row is FrameworkElement fe) fe.Margin = new Thickness(0, 16, 0, 0);
            panel.Children.Add(row);
            win.Content = panel;
            // ShowDialog blocks the caller until the reward window closes.
            win.ShowDialog();
        }
    }
}
