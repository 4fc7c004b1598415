/*
 * Maps where a pending download came from, plus the drive kind, to the route used to fetch it
 * after resume or re-parse; only the fallback branch looks at the drive kind.
 */
using AllaVel.Core.Api;

namespace AllaVel.Core.Support
{
    /// <summary>续传/解析后下载时选哪条路由。</summary>
    public static class ResumeRoutePolicy
    {
        public static ResumeRoute Decide(PendingSource source, PanKind kind)
        {
            switch (source)
            {
                case PendingSource.QuarkShare:
                case PendingSource.BuiltInShare:
                    return ResumeRoute.QuarkShare;
                case PendingSource.ShareProvider:
                    return ResumeRoute.ProviderShare;
                // Any source value not listed above lands here as well, not only QuarkOwn.
                default:
                    // QuarkOwn：按实际网盘种类，云端盘走云盘，夸克走夸克
                    return LinkRoutePolicy.IsProviderKind(kind) ? ResumeRoute.ProviderOwn : ResumeRoute.QuarkOwn;
            }
        }

        public static ResumeRoute Decide(PendingSource source, int panKindValue)
        {
            return Decide(source, (PanKind)panKindValue);
        }
    }
}
