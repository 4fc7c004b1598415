using System;
using System.Collections.Generic;
using System.Text;
using AllaVel.Core.Api;

namespace AllaVel.Core.Support
{
    /// <summary>失败任务的自动重试（后台每 30 秒扫一次）：可重试的失败最多自动再试 MaxRounds 轮，第 n 轮在失败后 n×RoundDelay 才开始。</summary>
    public static class AutoRetryPolicy
    {
        public const int MaxRounds = 2;
        public static readonly TimeSpan RoundDelay = TimeSpan.FromSeconds(30);

        public static bool ShouldRetry(bool retryable, int previousRounds, TimeSpan sinceFailed)
        {
            if (!retryable || previousRounds < 0 || previousRounds >= MaxRounds) return false;
            return sinceFailed >= TimeSpan.FromTicks(RoundDelay.Ticks * (previousRounds + 1));
        }
    }

    /// <summary>全局连接池：单任务连接上限 × 同时下载的任务数；任一项不是正数时返回 0（自动）。</summary>
    public static class ConcurrencyBudget
    {
        public static int ForExplicit(int perTaskCeiling, int concurrentTasks)
        {
            if (perTaskCeiling <= 0 || concurrentTasks <= 0) return 0;
            long total = (long)perTaskCeiling * concurrentTasks;
            return total > int.MaxValue ? int.MaxValue : (int)total;
        }
    }

    /// <summary>批量续传的收尾规则。</summary>
    public static class ResumeBatchRules
    {
        /// <summary>取链失败的归因：有服务端原因用原因，没有就说没取到；账号错配的提示并在后面。</summary>
        public static string SkipReasonForFetchFailure(string failWhy, string accountHint)
        {
            string why = string.IsNullOrWhiteSpace(failWhy) ? "没取到新直链" : failWhy.Trim();
            return string.IsNullOrWhiteSpace(accountHint) ? why : why + "（" + accountHint.Trim() + "）";
        }

        /// <summary>去重后的前 max 条原因，用「；」连起来；还有更多时加「等」。一条都没有时返回「原因不明」。</summary>
        public static string JoinDistinctReasons(IEnumerable<string> reasons, int max)
        {
            var distinct = new List<string>();
            int more = 0;
            if (reasons != null)
            {
                foreach (string r in reasons)
                {
                    if (string.IsNullOrWhiteSpace(r)) continue;
                    string t = r.Trim();
                    if (distinct.Contains(t)) continue;
                    if (distinct.Count < Math.Max(1, max)) distinct.Add(t); else { more++; break; }
                }
            }
            if (distinct.Count == 0) return "原因不明";
            return string.Join("；", distinct) + (more > 0 ? " 等" : "");
        }

        /// <summary>
        /// 连接数是按计划的任务数预估的：有任务没续上，或取链时拿到了真实大小，就按实际成功的任务重新分配。
        /// 一个作业都没有时不分。
        /// </summary>
        public static bool ShouldReallocateThreads(int jobCount, int plannedTaskCount, int knownSizeCount)
            => jobCount > 0 && (jobCount < plannedTaskCount || knownSizeCount > 0);
    }

    /// <summary>待续传记录的来源（记录里只存了是否来自分享、网盘种类、转存后的 fid）。</summary>
    public static class PendingSourceRules
    {
        /// <summary>
        /// 自有文件（含转存到自己网盘后下载的，记录 FromShare=false、SavedFid 为转存副本）按自有文件续传；
        /// 分享里直接取链的按分享所属网盘走云端盘分享或夸克分享。
        /// </summary>
        public static PendingSource From(bool fromShare, int panKind, string savedFid)
        {
            if (!fromShare) return PendingSource.QuarkOwn;
            return LinkRoutePolicy.IsProviderKind((PanKind)panKind) ? PendingSource.ShareProvider : PendingSource.QuarkShare;
        }
    }
}
