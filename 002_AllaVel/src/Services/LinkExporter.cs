/*
 * Turns download items into text for external tools, one line per item that has a URL. The two
 * command formats quote every argument with Q. They add only the non-empty header values passed
 * in, and those values are the same for every item. The other formats emit just the URL.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AllaVel.Services
{
    /// <summary>
    /// 把取到的直链导出成外部下载器能用的文本：aria2c 命令、curl 命令、Motrix「新建任务」里粘贴的链接，
    /// 或纯直链。直链要带的请求头（UA / Referer / Cookie）写进命令；Motrix 和纯直链只有链接本身。
    /// </summary>
    public static class LinkExporter
    {
        public enum Format { Aria2c, Curl, Motrix, Plain }

        /// <summary>每个有直链的条目一行；没有直链的跳过。headers 里为空的项不写。</summary>
        public static string Export(IEnumerable<DownloadItem> items, Format format, string outDir, string userAgent, string referer, string cookie)
        {
            var sb = new StringBuilder();
            foreach (var it in items)
            {
                if (it == null || string.IsNullOrEmpty(it.Url)) continue;
                // Target folder is outDir joined with the item's RelDir when it has one; for
                // example, outDir D:\dl and RelDir show\s1 give D:\dl\show\s1.
                string dir = string.IsNullOrEmpty(it.RelDir) ? (outDir ?? "") : Path.Combine(outDir ?? "", it.RelDir);
                string name = it.Name ?? "";
                switch (format)
                {
                    case Format.Aria2c:
                        // -c continues a partial file, and -x and -s allow 16 connections and 16
                        // splits per download. -d and -o are added only when non-empty, so the
                        // tool falls back to its own defaults.
                        sb.Append("aria2c -c -x 16 -s 16");
                        if (!string.IsNullOrEmpty(userAgent)) sb.Append(" --header=").Append(Q("User-Agent: " + userAgent));
                        if (!string.IsNullOrEmpty(referer)) sb.Append(" --header=").Append(Q("Referer: " + referer));
                        if (!string.IsNullOrEmpty(cookie)) sb.Append(" --header=").Append(Q("Cookie: " + cookie));
                        if (dir.Length > 0) sb.Append(" -d ").Append(Q(dir));
                        if (name.Length > 0) sb.Append(" -o ").Append(Q(name));
                        sb.Append(' ').Append(Q(it.Url)).AppendLine();
                        break;
                    case Format.Curl:
                        // -L follows redirects and -C - resumes from the size of the existing
                        // file.
                        sb.Append("curl -L -C -");
                        if (!string.IsNullOrEmpty(userAgent)) sb.Append(" -A ").Append(Q(userAgent));
                        if (!string.IsNullOrEmpty(referer)) sb.Append(" -e ").Append(Q(referer));
                        if (!string.IsNullOrEmpty(cookie)) sb.Append(" -H ").Append(Q("Cookie: " + cookie));
                        // An output path is always given here: without a name the file is called
                        // download inside dir, and with an empty dir the path is relative to the
                        // working directory.
                        sb.Append(" -o ").Append(Q(name.Length > 0 ? Path.Combine(dir, name) : Path.Combine(dir, "download")));
                        sb.Append(' ').Append(Q(it.Url)).AppendLine();
                        break;
                    default:
                        // Motrix and plain: one link per line.
                        sb.AppendLine(it.Url);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes any quotes inside it; null
        /// becomes an empty quoted string.
        /// </summary>
        private static string Q(string s) { return "\"" + (s ?? "").Replace("\"", "\\\"") + "\""; }
    }
}
