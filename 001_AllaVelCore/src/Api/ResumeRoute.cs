/*
 * Resume route and pending-source kinds. Neither enum sets explicit values, so each member's
 * number is its position: QuarkShare is 0 in ResumeRoute and 1 in PendingSource.
 */
namespace AllaVel.Core.Api
{
    /// <summary>续传时取直链的路由（见 ResumeRoutePolicy.Decide）。</summary>
    public enum ResumeRoute
    {
        QuarkShare,
        /// <summary>云端盘（阿里/迅雷）的分享链接。</summary>
        ProviderShare,
        /// <summary>云端盘（阿里/迅雷）自己网盘里的文件。</summary>
        ProviderOwn,
        QuarkOwn,
    }

    /// <summary>待续传任务的文件来源。</summary>
    public enum PendingSource
    {
        QuarkOwn,
        QuarkShare,
        BuiltInShare,
        ShareProvider,
    }
}
