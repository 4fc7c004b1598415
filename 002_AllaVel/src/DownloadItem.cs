/*
 * Plain data holder for one file to download: the link, where the file came from (a share or the
 * user's own pan), the share credentials needed to fetch a fresh link, and optional checksums,
 * with no behaviour of its own.
 */
using AllaVel.Core.Api;

namespace AllaVel
{
    /// <summary>
    /// 一个要下载的文件：直链 + 文件来源（分享 / 自有网盘）+ 换链要用的分享凭证 + 校验值。
    /// AccountKey 是建任务时的账号指纹（ComputeAccountTag），续传记录里同一个值叫 AccountTag。
    /// </summary>
    public sealed class DownloadItem
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
        /// <summary>相对下载目录的子目录。</summary>
        public string RelDir { get; set; }
        public string Fid { get; set; }
        public string Token { get; set; }
        public bool FromShare { get; set; }
        public PanKind PanKind { get; set; }
        /// <summary>取链时转存进了哪个网盘（None = 没转存，按 PanKind 处理）。</summary>
        public PanKind StoredKind { get; set; } = PanKind.None;
        /// <summary>转存后在自己网盘里的 fid。</summary>
        public string SavedFid { get; set; }
        public string AccountKey { get; set; }

        // 分享凭证（换链时用）
        public string PwdId { get; set; }
        public string Stoken { get; set; }
        public string Passcode { get; set; }
        public string StartFid { get; set; }
        public string ShareRelDir { get; set; }
        public string ShareUrl { get; set; }

        public string Md5 { get; set; }
        public string Sha1 { get; set; }
        public string Sha256 { get; set; }
    }
}
