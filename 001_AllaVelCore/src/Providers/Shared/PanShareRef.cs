/*
 * Holds one parsed share: which drive it is on, the share id, passcode, start folder and the
 * original link.
 */
using AllaVel.Core.Api;

namespace AllaVel.Providers.Shared
{
    /// <summary>解析出来的一条网盘分享：哪个网盘、分享 ID、提取码、起始目录。</summary>
    public sealed class PanShareRef
    {
        public PanKind Kind { get; set; }
        public string ShareId { get; set; }
        public string Passcode { get; set; }
        public string StartFid { get; set; }
        public string RawUrl { get; set; }
    }
}
