/*
 * Two plain state holders read and written directly by the UI: PanAccount for the user's own
 * signed-in drive, and ShareSession for the share link currently open. Neither type has logic or
 * locking. The per-kind dictionaries and the set are created once with their owner and are only
 * changed in place, never reassigned.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;

namespace AllaVel
{
    /// <summary>
    /// 「我的网盘」这一侧的登录状态：当前网盘与它的客户端，各网盘缓存着的活客户端，
    /// 以及「当前状态」面板要显示的每家网盘的在线 / 昵称 / 容量 / 需续期标记。
    /// </summary>
    public sealed class PanAccount
    {
        /// <summary>
        /// Defaults to PanKind.Quark, so a fresh account state points at that kind until something
        /// sets it.
        /// </summary>
        public PanKind ActiveKind { get; set; } = PanKind.Quark;
        /// <summary>夸克 / UC 的当前客户端。</summary>
        public QuarkClient Client { get; set; }
        /// <summary>阿里 / 迅雷的当前客户端。</summary>
        public IPanProvider OwnProvider { get; set; }
        public bool LoginExpired { get; set; }
        /// <summary>启动时自动登录的任务（没有自动登录时为 null）。</summary>
        public Task StartupLoginTask { get; set; }

        /// <summary>
        /// Both caches are keyed by PanKind. QuarkCache holds QuarkClient instances and
        /// ProviderCache holds IPanProvider ones, following the same split as Client and
        /// OwnProvider.
        /// </summary>
        public Dictionary<PanKind, QuarkClient> QuarkCache { get; } = new Dictionary<PanKind, QuarkClient>();
        public Dictionary<PanKind, IPanProvider> ProviderCache { get; } = new Dictionary<PanKind, IPanProvider>();

        /// <summary>各网盘登录态实测结果（true = 在线）；没测过的不在表里。</summary>
        public Dictionary<PanKind, bool> PanLive { get; } = new Dictionary<PanKind, bool>();
        /// <summary>
        /// Two separate flags let a check in progress be told apart from a finished one, and both
        /// apart from a check that never ran.
        /// </summary>
        public bool PanLiveValidating { get; set; }
        public bool PanLiveDone { get; set; }
        /// <summary>
        /// These are keyed by PanKind like PanLive; a kind missing from a map simply has no value
        /// recorded.
        /// </summary>
        public HashSet<PanKind> PanNeedRenew { get; } = new HashSet<PanKind>();
        public Dictionary<PanKind, string> PanNick { get; } = new Dictionary<PanKind, string>();
        public Dictionary<PanKind, long> PanTotal { get; } = new Dictionary<PanKind, long>();
        public Dictionary<PanKind, long> PanUsed { get; } = new Dictionary<PanKind, long>();
    }

    /// <summary>「分享链接」这一侧当前打开的分享：链接、凭证、取它用的客户端，以及转存用的中转文件夹。</summary>
    public sealed class ShareSession
    {
        /// <summary>
        /// Kind decides which of the two groups below applies: Client, or ShareRef with Provider.
        /// </summary>
        public PanKind Kind { get; set; } = PanKind.Quark;
        public string ShareUrl { get; set; }
        public string PwdId { get; set; }
        public string Passcode { get; set; }
        public string Stoken { get; set; }
        public string StartFid { get; set; }
        /// <summary>夸克 / UC 分享用的客户端。</summary>
        public QuarkClient Client { get; set; }
        /// <summary>其它网盘的分享：分享引用和对应的 provider。</summary>
        public PanShareRef ShareRef { get; set; }
        public IPanProvider Provider { get; set; }
        /// <summary>中转文件夹 fid 及它属于哪个账号（按 Cookie 串区分）。</summary>
        public string TransitFolderFid { get; set; }
        public string TransitFolderOwner { get; set; }
    }
}
