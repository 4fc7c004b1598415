using System.Windows;

namespace AllaVel
{
    /// <summary>
    /// 迷你进度窗：置顶、不进任务栏的小窗。用户点右上角只是藏起来，
    /// 程序退出时由主窗口调 Shutdown 真正关掉。
    /// </summary>
    internal sealed class MiniWindow : Window
    {
        private bool _shuttingDown;

        public MiniWindow()
        {
            Title = "鸽子下载";
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            DialogChrome.StyleWindow(this, 260, 96);
            Closing += (s, e) =>
            {
                if (_shuttingDown) return;
                e.Cancel = true;
                Hide();
            };
        }

        public void Shutdown()
        {
            _shuttingDown = true;
            Close();
        }
    }
}
