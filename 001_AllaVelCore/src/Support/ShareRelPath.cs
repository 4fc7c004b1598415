/*
 * Splits a share-relative directory into path segments.
 */
using System;
using System.Collections.Generic;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// 从分享文件条目的 ShareRelPath（相对分享根目录）拆段，正斜杠统一按反斜杠处理，空段丢弃。
    /// </summary>
    public static class ShareRelPath
    {
        public static string[] Segments(string shareRelDir)
        {
            // A null input gives an empty array. For example, "/a//b/" becomes a\\b after
            // normalizing and trimming, splits into "a", "" and "b", and the empty part is
            // dropped.
            string n = (shareRelDir ?? "").Replace('/', '\\').Trim('\\');
            if (n.Length == 0) return new string[0];
            List<string> segs = new List<string>();
            foreach (string part in n.Split(new[] { '\\' }))
                if (part.Length > 0) segs.Add(part);
            return segs.ToArray();
        }
    }
}
