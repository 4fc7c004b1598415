using AllaVel.Core.Api;

namespace AllaVel.Core.Support
{
    /// <summary>取直链走哪条路。</summary>
    public static class LinkRoutePolicy
    {
        /// <summary>云端盘（阿里 / 迅雷）走自己的 IPanProvider；夸克与 UC 走夸克协议。</summary>
        public static bool IsProviderKind(PanKind kind)
        {
            return kind == PanKind.Aliyun || kind == PanKind.Xunlei;
        }
    }
}
