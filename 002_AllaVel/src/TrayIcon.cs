using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AllaVel
{
    /// <summary>
    /// 通知区域图标（WinForms NotifyIcon）：双击或菜单「打开窗口」恢复主窗口，菜单「退出」退出程序；
    /// 最小化到托盘时用气泡提示。图标是代码画的：蓝底圆角方块上一个白色向下箭头。
    /// </summary>
    internal sealed class TrayIcon : IDisposable
    {
        private readonly NotifyIcon _icon;
        private IntPtr _hIcon;

        public TrayIcon(Action onRestore, Action onExit)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("打开窗口", null, (s, e) => onRestore());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, (s, e) => onExit());
            _icon = new NotifyIcon
            {
                Text = "鸽子下载",
                ContextMenuStrip = menu
            };
            _icon.DoubleClick += (s, e) => onRestore();
            RefreshIcon();
            _icon.Visible = true;
        }

        public void ShowBalloon(string title, string text)
        {
            _icon.ShowBalloonTip(4000, title ?? "", string.IsNullOrEmpty(text) ? " " : text, ToolTipIcon.Info);
        }

        /// <summary>重画并重新挂上图标（系统外观或缩放变了之后调用）。</summary>
        public void RefreshIcon()
        {
            IntPtr old = _hIcon;
            using (var bmp = new Bitmap(32, 32))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var bg = new SolidBrush(Color.FromArgb(0x4F, 0x6B, 0xED)))
                using (var pen = new Pen(Color.White, 3.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                using (var path = new GraphicsPath())
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    path.AddArc(1, 1, 12, 12, 180, 90);
                    path.AddArc(19, 1, 12, 12, 270, 90);
                    path.AddArc(19, 19, 12, 12, 0, 90);
                    path.AddArc(1, 19, 12, 12, 90, 90);
                    path.CloseFigure();
                    g.FillPath(bg, path);
                    g.DrawLine(pen, 16, 8, 16, 22);
                    g.DrawLines(pen, new[] { new PointF(10, 16.5f), new PointF(16, 22.5f), new PointF(22, 16.5f) });
                    g.DrawLine(pen, 9, 26, 23, 26);
                }
                _hIcon = bmp.GetHicon();
            }
            _icon.Icon = Icon.FromHandle(_hIcon);
            if (old != IntPtr.Zero) DestroyIcon(old);
        }

        public void Dispose()
        {
            _icon.Visible = false;
            _icon.ContextMenuStrip?.Dispose();
            _icon.Dispose();
            if (_hIcon != IntPtr.Zero)
            {
                DestroyIcon(_hIcon);
                _hIcon = IntPtr.Zero;
            }
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyIcon(IntPtr hIcon);
    }
}
