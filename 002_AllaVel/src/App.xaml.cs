/*
 * Runs startup in a fixed order: the benchmark mode check, then a named mutex for single instance,
 * then the UI exception handler, the theme and the main window. A second copy posts a registered
 * broadcast message and exits. The first copy holds the mutex until exit. Errors that occur before
 * a log sink exists go to a timestamped file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace AllaVel
{
    /// <summary>
    /// 程序入口：隐藏的 --h2bench 命令行模式 → 单实例（再次启动只把已运行的窗口叫到前台）→
    /// 按设置套外观 → 打开主窗口。启动中的异常写进程序目录下的 startup-error.log（诊断包从那里取）。
    /// </summary>
    public partial class App : Application
    {
        private const string InstanceMutexName = "AllaVel.SingleInstance";
        /// <summary>
        /// HWND_BROADCAST: a message posted here goes to every top-level window.
        /// </summary>
        private static readonly IntPtr HwndBroadcast = new IntPtr(0xffff);
        private Mutex _instanceMutex;

        /// <summary>第二个实例广播这条注册消息，主窗口的 WndProc 收到后从托盘恢复。</summary>
        public static int WmActivateMain { get; } = RegisterWindowMessage("AllaVel.ActivateMain");

        /// <summary>主窗口日志入口（文本, 是否详细）。主窗口建好后挂上；界面线程未处理的异常从这里进日志。</summary>
        public static Action<string, bool> LogSink { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                // This is checked before the mutex, so a benchmark run neither needs nor takes the
                // single-instance slot.
                if (H2Bench.TryRun(e.Args))
                {
                    Shutdown(0);
                    return;
                }

                // With initiallyOwned set to true, the first instance owns the mutex on this
                // thread until OnExit releases it.
                _instanceMutex = new Mutex(true, InstanceMutexName, out bool createdNew);
                if (!createdNew)
                {
                    // 已有实例在跑：叫它出来，自己退出。
                    PostMessage(HwndBroadcast, WmActivateMain, IntPtr.Zero, IntPtr.Zero);
                    _instanceMutex.Dispose();
                    // Cleared so OnExit does not try to release a mutex this instance never owned.
                    _instanceMutex = null;
                    Shutdown(0);
                    return;
                }

                DispatcherUnhandledException += OnDispatcherUnhandledException;
                // A theme failure is written to the file and startup continues without it.
                try { ThemeManager.SetTheme(SettingsStore.Load().Theme); }
                catch (Exception ex) { WriteStartupError("套用外观失败", ex); }

                var win = new MainWindow();
                MainWindow = win;
                win.Show();
            }
            catch (Exception ex)
            {
                WriteStartupError("启动失败", ex);
                MessageBox.Show("程序启动失败：" + ex.Message + "\n\n详情已写入 startup-error.log。", "鸽子下载",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code 1 marks a failed start; the benchmark and second-instance paths exit
                // with 0.
                Shutdown(1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // Release and dispose run inside a swallowing try, so a failure here cannot break
                // shutdown.
                _instanceMutex?.ReleaseMutex();
                _instanceMutex?.Dispose();
            }
            catch { }
            base.OnExit(e);
        }

        /// <summary>窗口起来之后，界面线程上漏掉的异常只记日志，不让整个程序退出。</summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var sink = LogSink;
            if (sink == null)
            {
                // Without a sink, the exception is only written to the file and is not marked
                // handled, so WPF's default handling still ends the program.
                WriteStartupError("未处理的异常", e.Exception);
                return;
            }
            try
            {
                sink("程序内部错误：" + e.Exception.Message, false);
                sink(e.Exception.ToString(), true);
            }
            catch { }
            e.Handled = true;
        }

        private static void WriteStartupError(string what, Exception ex)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup-error.log");
                File.AppendAllText(path,
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + what + ": " + ex + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, which is
        /// how both instances agree on WmActivateMain.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
