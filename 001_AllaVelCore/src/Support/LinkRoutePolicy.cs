using AllaVel.Core.Api;

namespace AllaVel.Core.Support
{
    /// <summary>取直链的协议通道：夸克协议（夸克与 UC）或网盘自己的 IPanProvider。</summary>
    public enum LinkChannel
    {
        Quark,
        Provider,
    }

    /// <summary>一批取链走哪条路（FetchBatchAsync）。</summary>
    public enum LinkFetchRoute
    {
        /// <summary>自己网盘里的文件，走夸克协议。</summary>
        QuarkOwn,
        /// <summary>自己网盘里的文件，走网盘自己的 IPanProvider。</summary>
        ProviderOwn,
        QuarkShare,
        ProviderShare,
        /// <summary>转存后从中转网盘取链。</summary>
        TransitDownloadPage,
    }

    /// <summary>续传任务的直链过期后，换链走哪条路。</summary>
    public enum LinkRefreshRoute
    {
        /// <summary>云端盘自有文件：按网盘建 IPanProvider 取链。</summary>
        OwnLinkApi,
        /// <summary>夸克/UC 自有文件：先用（或现建）登录着的夸克客户端取链。</summary>
        OwnLinkApiLoginFirst,
        /// <summary>云端盘分享：按分享取链。</summary>
        OtherPanShareLink,
        /// <summary>夸克/UC 分享：凭证过期就重新解析分享，再取分享链。</summary>
        ReResolveAndShareLink,
    }

    /// <summary>取直链走哪条路。</summary>
    public static class LinkRoutePolicy
    {
        /// <summary>云端盘（阿里 / 迅雷）走自己的 IPanProvider；夸克与 UC 走夸克协议。</summary>
        public static bool IsProviderKind(PanKind kind)
        {
            return kind == PanKind.Aliyun || kind == PanKind.Xunlei;
        }

        public static LinkChannel ChannelOf(PanKind kind)
            => IsProviderKind(kind) ? LinkChannel.Provider : LinkChannel.Quark;

        /// <summary>
        /// 转存后的取链走中转；分享态下取分享里的文件按分享所属网盘走分享链；其余按当前账号的网盘取自有文件。
        /// </summary>
        public static LinkFetchRoute Decide(bool transit, bool fromShare, bool shareMode, PanKind shareKind, PanKind activeKind)
        {
            if (transit) return LinkFetchRoute.TransitDownloadPage;
            if (fromShare && shareMode)
                return IsProviderKind(shareKind) ? LinkFetchRoute.ProviderShare : LinkFetchRoute.QuarkShare;
            return IsProviderKind(activeKind) ? LinkFetchRoute.ProviderOwn : LinkFetchRoute.QuarkOwn;
        }

        /// <summary>按续传记录的来源与网盘种类（记录里存的数值）选换链路径。</summary>
        public static LinkRefreshRoute DecideRefresh(bool fromShare, int panKind)
        {
            bool provider = IsProviderKind((PanKind)panKind);
            if (fromShare) return provider ? LinkRefreshRoute.OtherPanShareLink : LinkRefreshRoute.ReResolveAndShareLink;
            return provider ? LinkRefreshRoute.OwnLinkApi : LinkRefreshRoute.OwnLinkApiLoginFirst;
        }

        /// <summary>
        /// 分享里的文件能否不转存、直接从分享取直链。迅雷、115 的分享必须先转存到自己网盘才能下载。
        /// </summary>
        public static bool SupportsNoSaveDirectLink(PanKind kind)
        {
            switch (kind)
            {
                case PanKind.Quark:
                case PanKind.Uc:
                case PanKind.Aliyun:
                case PanKind.Baidu:
                case PanKind.Pan123:
                    return true;
                default:
                    return false;
            }
        }
    }
}
