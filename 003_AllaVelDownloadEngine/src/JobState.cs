/*
 * Task states in which several names share one underlying value, so comparisons, switches and
 * stored numbers treat aliases as one state; the distinct states run from 0 to 8, and a new alias
 * must reuse an existing number.
 */
namespace AllaVel.DownloadEngine
{
    /// <summary>
    /// 任务状态。界面代码对同一状态用过几种写法，这里写成同值的别名，
    /// 这样调度器、取消、清除已完成和筛选看到的是同一个状态。
    /// </summary>
    public enum JobState
    {
        /// <summary>排队，还没拿到下载名额。</summary>
        Pending = 0,
        Queued = Pending,

        Running = 1,
        Downloading = Running,
        Active = Running,

        Paused = 2,

        Complete = 3,
        Completed = Complete,
        Done = Complete,

        Failed = 4,
        Error = Failed,
        QuarkFailed = Failed,
        UcFailed = Failed,

        Cancelled = 5,
        Canceled = Cancelled,

        /// <summary>同一目标文件已有任务在下载，这一条不再重复下。</summary>
        Skipped = 6,
        DeferredAuth = Skipped,

        /// <summary>已发出删除，等下载停下后移除任务行。</summary>
        DeletePending = 7,

        Offline = 8,
    }
}
