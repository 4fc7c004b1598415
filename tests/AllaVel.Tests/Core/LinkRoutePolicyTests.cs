/*
 * Table tests for LinkRoutePolicy, which picks how a link is fetched or refreshed from a few flags
 * and pan kinds. Decide checks transit first, then whether the item came from a share while in
 * share mode, and otherwise uses the active kind. DecideRefresh works from the share flag and the
 * stored kind number.
 */
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    public class LinkRoutePolicyTests
    {
        /// <summary>
        /// Transit wins over every other input. A share item in share mode routes by the share's
        /// kind: Xunlei goes to ProviderShare and Uc to QuarkShare. A share item outside share
        /// mode, and a non-share item, both route by the active kind.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, PanKind.Aliyun, PanKind.Quark, LinkFetchRoute.TransitDownloadPage)]
        [InlineData(false, true, true, PanKind.Xunlei, PanKind.Quark, LinkFetchRoute.ProviderShare)]
        [InlineData(false, true, true, PanKind.Uc, PanKind.Aliyun, LinkFetchRoute.QuarkShare)]
        [InlineData(false, true, false, PanKind.Quark, PanKind.Aliyun, LinkFetchRoute.ProviderOwn)]
        [InlineData(false, false, true, PanKind.Quark, PanKind.Uc, LinkFetchRoute.QuarkOwn)]
        public void Decide_TransitThenShareThenOwn(bool transit, bool fromShare, bool shareMode, PanKind shareKind, PanKind activeKind, LinkFetchRoute expected)
        {
            Assert.Equal(expected, LinkRoutePolicy.Decide(transit, fromShare, shareMode, shareKind, activeKind));
        }

        /// <summary>
        /// For share records, kind 3 refreshes through the other pan's share link and kind 1
        /// through re-resolving. For own records, kind 2 uses the own link API directly and kind 0
        /// logs in first.
        /// </summary>
        [Theory]
        [InlineData(true, 3, LinkRefreshRoute.OtherPanShareLink)]
        [InlineData(true, 1, LinkRefreshRoute.ReResolveAndShareLink)]
        [InlineData(false, 2, LinkRefreshRoute.OwnLinkApi)]
        [InlineData(false, 0, LinkRefreshRoute.OwnLinkApiLoginFirst)]
        public void DecideRefresh_BySourceAndStoredKind(bool fromShare, int kind, LinkRefreshRoute expected)
        {
            Assert.Equal(expected, LinkRoutePolicy.DecideRefresh(fromShare, kind));
        }

        /// <summary>
        /// The two answers are independent. Aliyun and Thunder both use the Provider channel, but
        /// only Aliyun supports a direct link without saving. Pan115 sits in the Quark channel
        /// without that support.
        /// </summary>
        [Theory]
        [InlineData(PanKind.Quark, LinkChannel.Quark, true)]
        [InlineData(PanKind.Aliyun, LinkChannel.Provider, true)]
        [InlineData(PanKind.Thunder, LinkChannel.Provider, false)]
        [InlineData(PanKind.Pan115, LinkChannel.Quark, false)]
        public void ChannelAndNoSaveSupport_PerKind(PanKind kind, LinkChannel channel, bool noSave)
        {
            Assert.Equal(channel, LinkRoutePolicy.ChannelOf(kind));
            Assert.Equal(noSave, LinkRoutePolicy.SupportsNoSaveDirectLink(kind));
        }
    }
}
