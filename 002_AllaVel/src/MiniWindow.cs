using System.Windows;

namespace AllaVel
{
    /// <summary>
    /// 迷你进度窗；程序退出时由主窗口调 Shutdown 关掉。
    /// </summary>
    internal sealed class MiniWindow : Window
    {
        public void Shutdown()
        {
            Close();
        }
    }
}
