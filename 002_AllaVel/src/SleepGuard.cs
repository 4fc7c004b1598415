using System;
using System.Runtime.InteropServices;

namespace AllaVel
{
    /// <summary>有任务在下载时阻止系统睡眠（SetThreadExecutionState），没有任务时放开。只在 UI 线程调用。</summary>
    public static class SleepGuard
    {
        private const uint EsContinuous = 0x80000000;
        private const uint EsSystemRequired = 0x00000001;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        private static bool _held;

        public static Action<string> Log { get; set; }

        /// <summary>keepAwake 与当前状态相同时什么都不做。</summary>
        public static void Set(bool keepAwake)
        {
            if (keepAwake == _held) return;
            try
            {
                SetThreadExecutionState(keepAwake ? EsContinuous | EsSystemRequired : EsContinuous);
                _held = keepAwake;
                Log?.Invoke(keepAwake ? "下载进行中：已阻止系统睡眠。" : "下载已停：允许系统睡眠。");
            }
            catch { }
        }

        public static void Release()
        {
            Set(false);
        }
    }
}
