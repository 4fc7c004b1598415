/*
 * Scans free text for a share path, a start folder and a passcode, filling a fresh ShareUrlInfo as
 * it goes. When there is no share id, it looks for a share command instead.
 */
using System.Text.RegularExpressions;

namespace AllaVel.Providers.Shared
{
    /// <summary>从一段文字里认出的分享：分享 ID、提取码、起始目录，或一条夸克口令。</summary>
    public sealed class ShareUrlInfo
    {
        public string PwdId { get; set; }
        public string Passcode { get; set; }
        public string StartFid { get; set; }
        /// <summary>没有分享 ID，但有一条 /~口令~:/。</summary>
        public bool IsKouling { get; set; }
        /// <summary>口令本体（两个 ~ 之间的部分）。</summary>
        public string Kouling { get; set; }
    }

    /// <summary>
    /// 分享链接的宽松解析：任何主机的 …/s/ID（可不带 https://）；起始目录取 #/list/share/FID[-名称]、
    /// /s/ID/FID 或 /folder/FID 的最后一段；提取码取 pwd= / passcode= / password= 或「提取码：xxxx」。
    /// 认不出时返回空的 ShareUrlInfo，从不返回 null。
    /// </summary>
    public static class ShareUrlParser
    {
        /// <summary>
        /// Group 1 is the share id. The optional group 2 is a folder id written straight after it
        /// as one more path segment.
        /// </summary>
        private static readonly Regex IdRx = new Regex(@"/s/([A-Za-z0-9_-]+)(?:/([A-Za-z0-9]+))?");
        private static readonly Regex ListRx = new Regex(@"#/list/share/([^\s?]+)");
        private static readonly Regex FolderRx = new Regex(@"/folder/([A-Za-z0-9_-]+)");
        private static readonly Regex QueryPassRx = new Regex(@"[?&#](?:pwd|passcode|password)=([A-Za-z0-9]+)", RegexOptions.IgnoreCase);
        private static readonly Regex TextPassRx = new Regex(@"(?:提取码|访问码|密码)\s*[:：]?\s*([A-Za-z0-9]{4,8})");
        internal static readonly Regex KoulingRx = new Regex(@"/~([A-Za-z0-9]+)~:/");

        public static ShareUrlInfo Parse(string text)
        {
            var info = new ShareUrlInfo();
            if (string.IsNullOrWhiteSpace(text)) return info;
            Match id = IdRx.Match(text);
            if (id.Success)
            {
                info.PwdId = id.Groups[1].Value;
                // Both searches start at the share id, so list or folder fragments that appear
                // only earlier in the text are ignored. The list fragment wins over folder, which
                // wins over the /s/ID/FID form.
                Match list = ListRx.Match(text, id.Index);
                Match folder = FolderRx.Match(text, id.Index);
                if (list.Success)
                {
                    string[] segs = list.Groups[1].Value.TrimEnd('/').Split('/');   // 逐级进入时是 FID1-名称/FID2-名称
                    string last = segs[segs.Length - 1];
                    int dash = last.IndexOf('-');
                    // For #/list/share/aa1-Docs/bb2-Old, the last segment is bb2-Old and dash sits
                    // at 3, so StartFid is bb2. A segment that starts with a dash keeps its whole
                    // text.
                    info.StartFid = dash > 0 ? last.Substring(0, dash) : last;
                }
                else if (folder.Success) info.StartFid = folder.Groups[1].Value;
                else if (id.Groups[2].Success) info.StartFid = id.Groups[2].Value;
            }
            Match pass = QueryPassRx.Match(text);
            // A query parameter is tried before the prose form. The passcode is kept even when no
            // share id was found.
            if (!pass.Success) pass = TextPassRx.Match(text);
            if (pass.Success) info.Passcode = pass.Groups[1].Value;
            if (string.IsNullOrEmpty(info.PwdId))
            {
                Match k = KoulingRx.Match(text);
                if (k.Success) { info.IsKouling = true; info.Kouling = k.Groups[1].Value; }
            }
            return info;
        }
    }
}
