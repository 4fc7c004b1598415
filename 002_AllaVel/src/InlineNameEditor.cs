/*
 * Inline rename control for one list row: a TextBlock and a hidden TextBox share one Grid cell,
 * and BeginEdit swaps which one is visible. Enter or losing focus ends the edit through EndEdit
 * and hands the trimmed name to the caller's commit function. Only when that function returns true
 * is the displayed name updated. AttachHostButton must be called before BeginEdit for the row's
 * click handler to be detached while editing and restored afterwards. A static counter lets other
 * code see whether any editor is open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AllaVel
{
    /// <summary>
    /// 收藏 / 解析历史行里的就地改名：平时是一行文字，BeginEdit 换成输入框。
    /// Enter 或失焦提交（交给 commit，返回 false 表示没改成），Esc 放弃。
    /// 编辑期间宿主行按钮的点击暂时摘掉，免得点输入框就打开了这一行。
    /// </summary>
    internal sealed class InlineNameEditor : Grid
    {
        /// <summary>
        /// This count is shared by all instances. It rises once per BeginEdit and falls once per
        /// EndEdit, and the _editing guards keep it from drifting on repeated calls.
        /// </summary>
        private static int _editingCount;

        private readonly TextBlock _display;
        private readonly TextBox _box;
        private readonly Func<string, bool> _commit;
        private string _name;
        private bool _editing;
        private Button _host;
        private RoutedEventHandler _hostClick;

        /// <summary>有任意一个编辑框开着（主窗口的 Esc 先留给它）。</summary>
        public static bool AnyEditing => _editingCount > 0;

        private InlineNameEditor(string displayText, string name, string styleKey, Func<string, bool> commit)
        {
            _name = name ?? "";
            _commit = commit;
            _display = new TextBlock { Text = displayText ?? "" };
            // Resource references are used rather than fixed values, so the control follows theme
            // changes while it is on screen.
            _display.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
            _box = new TextBox
            {
                Visibility = Visibility.Collapsed,
                FontSize = 13,
                Padding = new Thickness(2, 1, 2, 1),
                BorderThickness = new Thickness(1)
            };
            _box.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
            _box.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            _box.SetResourceReference(Control.BorderBrushProperty, "PrimaryBrush");
            _box.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, "TextPrimaryBrush");
            // 主窗口可能在预览阶段就把 Esc 标成已处理，所以连已处理的按键也要收。
            _box.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnBoxKeyDown), true);
            // Clicking elsewhere commits the edit, the same as Enter. Once EndEdit has run,
            // _editing is false, so the focus loss caused by hiding the box does nothing.
            _box.LostKeyboardFocus += (s, e) => { if (_editing) EndEdit(true); };
            Children.Add(_display);
            Children.Add(_box);
        }

        public static InlineNameEditor Create(string displayText, string name, string styleKey, Func<string, bool> commit)
        {
            return new InlineNameEditor(displayText, name, styleKey, commit);
        }

        /// <summary>登记所在的行按钮及其点击处理，编辑期间摘掉、结束后挂回。</summary>
        public void AttachHostButton(Button host, RoutedEventHandler click)
        {
            _host = host;
            _hostClick = click;
        }

        public void BeginEdit()
        {
            if (_editing) return;
            _editing = true;
            _editingCount++;
            // The row button's click handler is removed while typing, so clicks inside the box do
            // not trigger the row action. EndEdit adds the same handler back.
            if (_host != null && _hostClick != null) _host.Click -= _hostClick;
            _box.Text = _name;
            _display.Visibility = Visibility.Collapsed;
            _box.Visibility = Visibility.Visible;
            // 等输入框布局出来再拿焦点。
            Dispatcher.BeginInvoke((Action)(() =>
            {
                _box.Focus();
                Keyboard.Focus(_box);
                _box.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void OnBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (!_editing) return;
            if (e.Key == Key.Enter) { e.Handled = true; EndEdit(true); }
            else if (e.Key == Key.Escape) { e.Handled = true; EndEdit(false); }
        }

        private void EndEdit(bool save)
        {
            // This guard stops a second end, for example Enter followed by the focus loss it
            // causes, from committing twice or lowering the counter again.
            if (!_editing) return;
            _editing = false;
            _editingCount--;
            string newName = (_box.Text ?? "").Trim();
            // 空名字或没变化都当放弃。
            if (save && newName.Length > 0 && newName != _name)
            {
                bool ok = false;
                // An exception from commit is treated like a false return: the display keeps the
                // old name and the edit still closes normally.
                try { ok = _commit != null && _commit(newName); } catch { }
                if (ok)
                {
                    _name = newName;
                    _display.Text = newName;
                }
            }
            _box.Visibility = Visibility.Collapsed;
            _display.Visibility = Visibility.Visible;
            if (_host != null && _hostClick != null) _host.Click += _hostClick;
        }
    }
}
