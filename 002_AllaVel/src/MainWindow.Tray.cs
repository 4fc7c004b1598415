using System;

namespace AllaVel
{
    public partial class MainWindow
    {
        /// <summary>
        /// 主窗口加载完挂上托盘图标：双击 / 「打开窗口」恢复窗口，「退出」直接退出程序
        /// （不走关闭按钮的「最小化到托盘」）。系统外观变了重画图标。
        /// </summary>
        private void InitTray()
        {
            if (_tray != null) return;
            try
            {
                _tray = new TrayIcon(RestoreFromTray, ExitApp);
                ThemeManager.ThemeChanged += OnThemeChangedRedrawTray;
            }
            catch (Exception ex)
            {
                LogDetail("托盘图标初始化失败：" + ex.Message);
            }
        }
    }
}
