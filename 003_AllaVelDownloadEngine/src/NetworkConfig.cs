/*
 * Applies process-wide HTTP and thread-pool settings in one call. The connection budget is clamped
 * to 64..8192 and becomes ServicePointManager's default per-host limit, together with fixed DNS
 * refresh and idle timeouts. The thread-pool minimum is then raised. Any exception is swallowed,
 * so settings written before a failure stay in effect.
 */
using System;
using System.Net;
using System.Threading;

namespace AllaVel.DownloadEngine
{
    public static class NetworkConfig
    {

        private const int ThreadPoolMinFloor = 64;

        public static void Apply(int connBudget = 64)
        {
            try
            {
                if (connBudget < ThreadPoolMinFloor) connBudget = ThreadPoolMinFloor;
                if (connBudget > 8192) connBudget = 8192;

                ServicePointManager.DefaultConnectionLimit = connBudget;
                ServicePointManager.DnsRefreshTimeout = 300000;
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.UseNagleAlgorithm = false;
                ServicePointManager.MaxServicePointIdleTime = 120000;

                int target = Math.Max(ThreadPoolMinFloor, Environment.ProcessorCount * 8);
                if (target > 32767) target = 32767;

                int curIO, curWorker;
                ThreadPool.GetMinThreads(out curWorker, out curIO);
                // The worker minimum is set to target even if the current value is higher. The IO
                // minimum only ever rises. Example: 4 cores gives max(64, 32) = 64.
                ThreadPool.SetMinThreads(target, Math.Max(curIO, target));
            }
            catch
            {

            }
        }
    }
}
