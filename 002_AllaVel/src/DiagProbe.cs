/*
 * Two probes feed one shared queue holding the 20 most recent slow entries. Measure times a
 * synchronous action. A timer started once by Start posts a ping to the UI dispatcher each second
 * and times how long it waits. Each entry also goes to Sink as it is recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace AllaVel
{
    /// <summary>
    /// 卡顿诊断：Measure 给耗时超过阈值的 UI 操作记一笔；Start 之后每秒往 UI 线程投一个空操作，
    /// UI 线程被堵住超过阈值就报一行。最近的慢操作与进程资源快照写进诊断包。
    /// </summary>
    public static class DiagProbe
    {
        private const int SlowOpMs = 200;
        private const int UiStallMs = 1000;
        private const int KeepSlowOps = 20;

        private static readonly object Gate = new object();
        private static readonly Queue<string> SlowOps = new Queue<string>();
        private static Timer _timer;
        /// <summary>
        /// Holds 1 while a ping is queued and not yet run, 0 otherwise; it is changed only through
        /// Interlocked.
        /// </summary>
        private static int _pingOutstanding;

        public static Action<string> Sink { get; set; }

        public static void Start(Dispatcher dispatcher)
        {
            // A null dispatcher or a second Start call does nothing.
            if (dispatcher == null || _timer != null) return;
            // The first tick comes after one second, then one every second.
            _timer = new Timer(_ =>
            {
                // The previous ping has not come back yet: the UI thread is still busy, so no new
                // one is queued behind it.
                if (Interlocked.CompareExchange(ref _pingOutstanding, 1, 0) != 0) return;
                // Timing runs from queueing to execution. A ping that runs 1500 ms later is
                // recorded as a 1500 ms stall; one that runs in 40 ms is ignored.
                var sw = Stopwatch.StartNew();
                // If BeginInvoke throws, the flag is reset so the next tick can post again.
                try
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        long ms = sw.ElapsedMilliseconds;
                        Interlocked.Exchange(ref _pingOutstanding, 0);
                        if (ms >= UiStallMs) Record("界面线程卡顿", ms);
                    }));
                }
                catch { Interlocked.Exchange(ref _pingOutstanding, 0); }
            }, null, 1000, 1000);
        }

        /// <summary>执行 action 并计时；超过阈值记为慢操作。异常照常抛给调用方。</summary>
        public static void Measure(string name, Action action)
        {
            var sw = Stopwatch.StartNew();
            // Recording happens in finally, so a slow action that throws is still logged.
            try { action(); }
            finally
            {
                long ms = sw.ElapsedMilliseconds;
                if (ms >= SlowOpMs) Record(name, ms);
            }
        }

        private static void Record(string name, long ms)
        {
            string line = name + " " + ms + "ms@" + DateTime.Now.ToString("HH:mm:ss");
            lock (Gate)
            {
                // New lines go to the tail, and the loop after this drops the oldest so at most
                // KeepSlowOps remain.
                SlowOps.Enqueue(line);
                while (SlowOps.Count > KeepSlowOps) SlowOps.Dequeue();
            }
            // Sink is called outside the lock, and its exceptions are swallowed.
            try { Sink?.Invoke("[诊断] 慢操作：" + line); } catch { }
        }

        /// <summary>最近的慢操作，每条前面带一个"；"；没有时返回 ""。</summary>
        public static string DescribeRecentSlowOps()
        {
            var sb = new StringBuilder();
            lock (Gate)
            {
                foreach (var s in SlowOps) sb.Append('；').Append(s);
            }
            return sb.ToString();
        }

        /// <summary>进程资源快照：内存、句柄、线程、GC 堆。</summary>
        public static string DescribeResources()
        {
            try
            {
                using (var p = Process.GetCurrentProcess())
                {
                    // GetTotalMemory(false) reads the heap size without forcing a collection.
                    return string.Format("工作集 {0}，私有内存 {1}，GC 堆 {2}，句柄 {3}，线程 {4}",
                        Util.FormatSize(p.WorkingSet64), Util.FormatSize(p.PrivateMemorySize64),
                        Util.FormatSize(GC.GetTotalMemory(false)), p.HandleCount, p.Threads.Count);
                }
            }
            catch (Exception ex)
            {
                return "(读取失败: " + ex.Message + ")";
            }
        }
    }
}
