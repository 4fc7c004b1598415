using System;
using System.Collections.Generic;
using System.Globalization;
using AllaVel.Core.Models;

namespace AllaVel.Core.Support
{
    /// <summary>签名直链自带的信息。</summary>
    public static class LinkQuality
    {
        /// <summary>
        /// 签名直链查询串里的过期时刻（Unix 秒）：Expires / x-oss-expires 参数；没有或不是数字时返回 null。
        /// </summary>
        public static long? ExpiresUnix(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            int q = url.IndexOf('?');
            if (q < 0) return null;
            string query = url.Substring(q + 1);
            int hash = query.IndexOf('#');
            if (hash >= 0) query = query.Substring(0, hash);
            foreach (string pair in query.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                string key = pair.Substring(0, eq);
                if (!key.Equals("Expires", StringComparison.OrdinalIgnoreCase)
                    && !key.Equals("x-oss-expires", StringComparison.OrdinalIgnoreCase)) continue;
                if (long.TryParse(pair.Substring(eq + 1), NumberStyles.None, CultureInfo.InvariantCulture, out long v) && v > 0)
                    return v;
            }
            return null;
        }
    }

    /// <summary>从取链结果里挑一条能用的。</summary>
    public static class LinkPick
    {
        /// <summary>第一条带下载地址的直链；没有时返回 null。</summary>
        public static DownloadLink FirstUsable(IEnumerable<DownloadLink> links)
        {
            if (links == null) return null;
            foreach (var l in links)
                if (l != null && !string.IsNullOrEmpty(l.DownloadUrl)) return l;
            return null;
        }
    }
}
