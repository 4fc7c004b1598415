/*
 * Finds the first share link on a known drive host inside free text. It lets ShareUrlParser pull
 * the share id and start folder from that link, and tags the result with a PanKind chosen from the
 * host. Text with no such link, or a link with no share id, gives null.
 */
using System.Text.RegularExpressions;
using AllaVel.Core.Api;

namespace AllaVel.Providers.Shared
{
    /// <summary>按分享链接的主机认出是哪家网盘，并给出分享 ID、提取码、起始目录。</summary>
    public static class PanUrlParser
    {
        /// <summary>
        /// Group 1 captures the bare host, matched case-insensitively after any subdomains. The
        /// link ends at whitespace, a quote, an angle bracket or a closing bracket, so trailing
        /// punctuation in pasted text is not taken into the id.
        /// </summary>
        private static readonly Regex UrlRx = new Regex(
            @"(?:https?://)?(?:[A-Za-z0-9-]+\.)*(pan\.quark\.cn|drive\.uc\.cn|alipan\.com|aliyundrive\.com|pan\.xunlei\.com|pan\.baidu\.com|123pan\.com|123pan\.cn|123684\.com|123865\.com|123912\.com|115\.com|115cdn\.com)/s/[^\s""'<>）】\]]+",
            RegexOptions.IgnoreCase);

        /// <summary>认不出的网盘或没有分享 ID 时返回 null。</summary>
        public static PanShareRef Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            Match m = UrlRx.Match(text);
            if (!m.Success) return null;
            ShareUrlInfo info = ShareUrlParser.Parse(m.Value);
            if (string.IsNullOrEmpty(info.PwdId)) return null;
            // 提取码也可能写在链接外面（「提取码：xxxx」）。
            string passcode = info.Passcode ?? ShareUrlParser.Parse(text).Passcode;
            string url = m.Value.StartsWith("http", System.StringComparison.OrdinalIgnoreCase) ? m.Value : "https://" + m.Value;
            return new PanShareRef
            {
                Kind = KindOfHost(m.Groups[1].Value.ToLowerInvariant()),
                ShareId = info.PwdId,
                Passcode = passcode ?? "",
                StartFid = info.StartFid ?? "",
                RawUrl = url,
            };
        }

        private static PanKind KindOfHost(string host)
        {
            switch (host)
            {
                case "pan.quark.cn": return PanKind.Quark;
                case "drive.uc.cn": return PanKind.Uc;
                case "alipan.com":
                case "aliyundrive.com": return PanKind.Aliyun;
                case "pan.xunlei.com": return PanKind.Xunlei;
                case "pan.baidu.com": return PanKind.Baidu;
                case "115.com":
                case "115cdn.com": return PanKind.Pan115;
                // Every host the regex admits that is not listed above is one of the remaining
                // numbered hosts, so default maps them all to Pan123.
                default: return PanKind.Pan123;
            }
        }

        public static string DisplayNameOf(PanKind kind)
        {
            switch (kind)
            {
                case PanKind.Quark: return "夸克网盘";
                case PanKind.Uc: return "UC网盘";
                case PanKind.Aliyun: return "阿里云盘";
                case PanKind.Xunlei: return "迅雷云盘";
                case PanKind.Baidu: return "百度网盘";
                case PanKind.Pan123: return "123云盘";
                case PanKind.Pan115: return "115网盘";
                default: return "网盘";
            }
        }
    }
}
