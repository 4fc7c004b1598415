/*
 * Routes a batch of link targets to the matching client call and returns whatever download links
 * that client produces, without retrying or filtering. Quark and UC targets go straight to
 * QuarkClient: from the transit or own drive by Fid, or from a share by stoken plus a per-file
 * token. Other drives go through IPanProvider after each target is turned into a PanFileEntry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Providers.Quark;

namespace AllaVel.Providers.Shared
{
    /// <summary>各取链路由的出口：把一批 LinkTarget 交给对应客户端换成 DownloadLink。</summary>
    public static class LinkFetchGateway
    {
        /// <summary>转存后的副本（已在中转账号自己的网盘里）。不在这里重试：取不到时调用方会先核对转存结果再取。</summary>
        public static Task<List<DownloadLink>> FetchTransitAsync(QuarkClient transit, IList<LinkTarget> targets, CancellationToken ct = default)
        {
            return transit.GetDownloadAsync(targets.Select(t => t.Fid), false, ct);
        }

        /// <summary>夸克 / UC 分享，不转存：凭 stoken 与各文件的 token 取链。</summary>
        public static Task<List<DownloadLink>> FetchQuarkShareAsync(QuarkClient share, string pwdId, string stoken, IList<LinkTarget> targets, CancellationToken ct = default)
        {
            // The fid list and the token list are built from the same targets in the same order,
            // so they pair up by index. A missing token becomes an empty string instead of being
            // dropped, because dropping it would shift every later pairing.
            return share.GetShareDownloadAsync(pwdId, stoken, targets.Select(t => t.Fid).ToList(), targets.Select(t => t.Token ?? "").ToList(), ct);
        }

        /// <summary>夸克 / UC 自己网盘里的文件。</summary>
        public static Task<List<DownloadLink>> FetchQuarkOwnAsync(QuarkClient client, IList<LinkTarget> targets, CancellationToken ct = default)
        {
            return client.GetDownloadAsync(targets.Select(t => t.Fid), true, ct);
        }

        /// <summary>云端盘（阿里 / 迅雷等）的分享。</summary>
        public static Task<List<DownloadLink>> FetchProviderShareAsync(IPanProvider provider, PanShareRef share, IList<LinkTarget> targets, CancellationToken ct = default)
        {
            return provider.GetShareDownloadLinksAsync(share, Files(targets), ct);
        }

        /// <summary>云端盘自己网盘里的文件。</summary>
        public static Task<List<DownloadLink>> FetchProviderOwnAsync(IPanProvider provider, IList<LinkTarget> targets, CancellationToken ct = default)
        {
            return provider.GetOwnDownloadLinksAsync(Files(targets), ct);
        }

        /// <summary>
        /// Copies only Fid, Name and Token into each entry, in target order. Providers therefore
        /// see no size or folder flag.
        /// </summary>
        private static List<PanFileEntry> Files(IList<LinkTarget> targets)
        {
            return targets.Select(t => new PanFileEntry { Fid = t.Fid, Name = t.Name, Token = t.Token }).ToList();
        }
    }
}
