/*
 * Plain mutable carrier with no behaviour; Job and Error may also be left unset.
 */
namespace AllaVel.DownloadEngine
{
    /// <summary>调度器上报的一条任务变化：状态、错误原文、进度（可为空）。</summary>
    public sealed class JobUpdate
    {
        public DownloadJob Job { get; set; }
        public JobState State { get; set; }
        public string Error { get; set; }
        public DownloadProgress Progress { get; set; }
    }
}
