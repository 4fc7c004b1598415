/*
 * Builds a themed modal message box in code. Show and ShowWithDontAsk turn their arguments into an
 * ordered list of choices plus a result for closing without a button. Run then lays out the icon,
 * message, optional checkbox and buttons, and blocks in ShowDialog until a button or the close box
 * settles the result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AllaVel
{
    /// <summary>
    /// 跟主题走的消息框，用法同 MessageBox.Show（MainWindow.ProviderLogin.cs 直接把 MessageBox 指到这里）。
    /// </summary>
    internal static class AppDialog
    {
        /// <summary>
        /// One button: its caption, the result it returns, and whether it gets the primary style.
        /// </summary>
        private sealed class Choice
        {
            public string Text;
            public MessageBoxResult Result;
            public bool Primary;
        }

        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton buttons,
            MessageBoxImage image = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            // Choices are listed left to right with the primary one last, so it ends up rightmost.
            var choices = new List<Choice>();
            // This result is returned when the window is closed without a button; the button
            // carrying the same result also answers Esc.
            MessageBoxResult dismissed;
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    choices.Add(new Choice { Text = "取消", Result = MessageBoxResult.Cancel });
                    choices.Add(new Choice { Text = "确定", Result = MessageBoxResult.OK, Primary = true });
                    dismissed = MessageBoxResult.Cancel;
                    break;
                case MessageBoxButton.YesNo:
                    choices.Add(new Choice { Text = "否", Result = MessageBoxResult.No });
                    choices.Add(new Choice { Text = "是", Result = MessageBoxResult.Yes, Primary = true });
                    dismissed = MessageBoxResult.No;
                    break;
                case MessageBoxButton.YesNoCancel:
                    choices.Add(new Choice { Text = "取消", Result = MessageBoxResult.Cancel });
                    choices.Add(new Choice { Text = "否", Result = MessageBoxResult.No });
                    choices.Add(new Choice { Text = "是", Result = MessageBoxResult.Yes, Primary = true });
                    dismissed = MessageBoxResult.Cancel;
                    break;
                // OK and any other button set fall back to a single OK button.
                default:
                    choices.Add(new Choice { Text = "确定", Result = MessageBoxResult.OK, Primary = true });
                    dismissed = MessageBoxResult.OK;
                    break;
            }
            return Run(owner, text, caption, image, choices, defaultResult, dismissed, null);
        }

        /// <summary>
        /// 两个自定按钮加「不再询问」勾选：第一个按钮返回 OK，第二个返回 No，直接关掉窗口返回 None。
        /// </summary>
        public static MessageBoxResult ShowWithDontAsk(Window owner, string text, string caption, string okText,
            string otherText, MessageBoxImage image, out bool dontAsk)
        {
            var choices = new List<Choice>
            {
                new Choice { Text = otherText, Result = MessageBoxResult.No },
                new Choice { Text = okText, Result = MessageBoxResult.OK, Primary = true }
            };
            var check = new CheckBox { Content = "不再询问（可在设置页修改）", VerticalAlignment = VerticalAlignment.Center };
            check.SetResourceReference(FrameworkElement.StyleProperty, "AppCheckBox");
            // Passing None as the dismissed result means no button is marked cancel, and closing
            // the window returns None.
            var r = Run(owner, text, caption, image, choices, MessageBoxResult.OK, MessageBoxResult.None, check);
            // The checkbox counts only when a button was pressed; closing the window reports
            // dontAsk as false even if it was ticked.
            dontAsk = r != MessageBoxResult.None && check.IsChecked == true;
            return r;
        }

        private static MessageBoxResult Run(Window owner, string text, string caption, MessageBoxImage image,
            List<Choice> choices, MessageBoxResult defaultResult, MessageBoxResult dismissed, CheckBox extra)
        {
            var win = new Window { Title = caption ?? "", ResizeMode = ResizeMode.NoResize };
            // The height of 200 is only a starting value; FitToContent later lets the content
            // decide the height.
            DialogChrome.StyleWindow(win, 420, 200);
            if (owner != null && owner.IsVisible) win.Owner = owner;
            else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var root = DialogChrome.DialogRoot();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var body = new DockPanel();
            string iconKey = null, brushKey = null;
            switch (image)
            {
                case MessageBoxImage.Error: iconKey = "IconXCircle"; brushKey = "DangerBrush"; break;
                case MessageBoxImage.Warning: iconKey = "IconInfo"; brushKey = "WarningBrush"; break;
                // Question and Information share the info icon in the primary colour. None and
                // other values show no icon.
                case MessageBoxImage.Question:
                case MessageBoxImage.Information: iconKey = "IconInfo"; brushKey = "PrimaryBrush"; break;
            }
            if (iconKey != null)
            {
                var icon = new Path
                {
                    Data = DialogChrome.Res<Geometry>(iconKey),
                    Stretch = Stretch.Uniform,
                    Width = 22,
                    Height = 22,
                    StrokeThickness = 1.8,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 14, 0)
                };
                icon.SetResourceReference(Shape.StrokeProperty, brushKey);
                DockPanel.SetDock(icon, Dock.Left);
                body.Children.Add(icon);
            }
            var message = new TextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 20 };
            message.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            body.Children.Add(message);
            Grid.SetRow(body, 0);
            root.Children.Add(body);

            // Starts as the dismissed result, so closing via the title bar returns it. A button
            // click overwrites it before closing the window.
            MessageBoxResult result = dismissed;
            // LastChildFill is off so the button row stays docked right at its natural width
            // instead of stretching.
            var footer = new DockPanel { Margin = new Thickness(0, 22, 0, 0), LastChildFill = false };
            if (extra != null)
            {
                DockPanel.SetDock(extra, Dock.Left);
                footer.Children.Add(extra);
            }
            // If defaultResult matches no choice, for example None, the primary button becomes the
            // Enter default instead. With YesNo and defaultResult No, Enter returns No.
            bool hasDefault = choices.Exists(c => c.Result == defaultResult);
            var buttons = new List<UIElement>();
            foreach (var c in choices)
            {
                var choice = c;
                Button btn = choice.Primary ? DialogChrome.PrimaryButton(choice.Text) : DialogChrome.SecondaryButton(choice.Text, null);
                btn.IsDefault = hasDefault ? choice.Result == defaultResult : choice.Primary;
                btn.IsCancel = choice.Result == dismissed;
                btn.Click += (s, e) => { result = choice.Result; win.Close(); };
                buttons.Add(btn);
            }
            var row = DialogChrome.ButtonRow(buttons.ToArray());
            DockPanel.SetDock(row, Dock.Right);
            footer.Children.Add(row);
            Grid.SetRow(footer, 1);
            root.Children.Add(footer);

            win.Content = root;
            // This is called after Content is set, as FitToContent expects. The width stays at 420
            // and the height follows the message length.
            DialogChrome.FitToContent(win, root, 420);
            win.ShowDialog();
            return result;
        }
    }
}
