using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AllaVel.Core.Support
{
    /// <summary>下载目录不可写时按候选顺序挑一个可写的。</summary>
    public static class OutDirFallbackRules
    {
        /// <summary>可用空间低于这个数的目录只在别无选择时才用。</summary>
        public const long MinFreeBytes = 512L * 1024 * 1024;

        /// <summary>
        /// 第一个可写、且可用空间够（或读不出，freeSpace 返回 0）的候选；都不够时退到第一个可写的；
        /// 一个可写的都没有时返回 null。
        /// </summary>
        public static string Pick(string[] candidates, Func<string, bool> isWritable, Func<string, long> freeSpace)
        {
            if (candidates == null) return null;
            string firstWritable = null;
            foreach (string c in candidates)
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                bool writable;
                try { writable = isWritable(c); } catch { writable = false; }
                if (!writable) continue;
                if (firstWritable == null) firstWritable = c;
                long free;
                try { free = freeSpace == null ? 0 : freeSpace(c); } catch { free = 0; }
                if (free <= 0 || free >= MinFreeBytes) return c;
            }
            return firstWritable;
        }
    }

    /// <summary>
    /// 清扫历史遗留的分片目录（*.qparts，现在的下载用 .geziparts / .geziresume，续传不靠它们）：只看根目录本身和它的直接子目录，
    /// 最后写入早于 olderThanDays 天的才删；keep 里的目录（仍在用的）不动；删不掉的（被占用）计入 Skipped。
    /// </summary>
    public static class PartsSweeper
    {
        public const string PartsSuffix = ".qparts";

        public sealed class SweepResult
        {
            public int Removed { get; set; }
            public int Skipped { get; set; }
            public long FreedBytes { get; set; }
        }

        public static SweepResult Sweep(IEnumerable<string> roots, int olderThanDays, ICollection<string> keep)
        {
            var result = new SweepResult();
            if (roots == null) return result;
            DateTime cutoff = DateTime.UtcNow.AddDays(-Math.Max(0, olderThanDays));
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in roots)
            {
                string root = (raw ?? "").Trim();
                if (root.Length == 0 || !Directory.Exists(root)) continue;
                var dirs = new List<string>();
                if (root.TrimEnd('\\', '/').EndsWith(PartsSuffix, StringComparison.OrdinalIgnoreCase)) dirs.Add(root);
                else
                {
                    try { dirs.AddRange(Directory.GetDirectories(root, "*" + PartsSuffix)); } catch { continue; }
                }
                foreach (string dir in dirs)
                {
                    string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
                    if (!done.Add(full) || IsKept(full, keep)) continue;
                    try { if (Directory.GetLastWriteTimeUtc(full) > cutoff) continue; } catch { continue; }
                    long size = SizeOf(full);
                    try
                    {
                        Directory.Delete(full, true);
                        result.Removed++;
                        result.FreedBytes += size;
                    }
                    catch (IOException) { result.Skipped++; }
                    catch (UnauthorizedAccessException) { result.Skipped++; }
                }
            }
            return result;
        }

        /// <summary>没有配置分片目录时的默认位置：分片目录就在下载目录里、挨着目标文件。</summary>
        public static SweepResult SweepDefault(string[] outDirs, int olderThanDays, ICollection<string> keep)
            => Sweep(outDirs, olderThanDays, keep);

        private static bool IsKept(string full, ICollection<string> keep)
        {
            if (keep == null) return false;
            foreach (string k in keep)
                if (!string.IsNullOrEmpty(k) && string.Equals(Path.GetFullPath(k).TrimEnd('\\', '/'), full, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static long SizeOf(string dir)
        {
            long total = 0;
            try { foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories)) total += f.Length; }
            catch { }
            return total;
        }
    }

    /// <summary>文件名与落盘路径。</summary>
    public static class PathUtil
    {
        private static readonly char[] Invalid = "<>:\"/\\|?*".ToCharArray();

        /// <summary>把 Windows 文件名里不允许的字符换成「_」，去掉尾部的点和空格；剩下空串时用「未命名」。</summary>
        public static string SanitizeFileName(string name)
        {
            var sb = new StringBuilder((name ?? "").Length);
            foreach (char c in name ?? "")
                sb.Append(c < 32 || Array.IndexOf(Invalid, c) >= 0 ? '_' : c);
            string s = sb.ToString().Trim().TrimEnd('.', ' ');
            return s.Length == 0 ? "未命名" : s;
        }

        /// <summary>
        /// 目标路径已存在（磁盘上或本批已占用 taken）时依次试「名 (1).扩展名」「名 (2).扩展名」…；
        /// 选中的路径记进 taken。
        /// </summary>
        public static string UniquePath(string path, HashSet<string> taken)
        {
            string dir = Path.GetDirectoryName(path) ?? "";
            string stem = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            string candidate = path;
            for (int n = 1; IsTaken(candidate, taken); n++)
                candidate = Path.Combine(dir, stem + " (" + n + ")" + ext);
            taken?.Add(candidate);
            return candidate;
        }

        private static bool IsTaken(string p, HashSet<string> taken)
            => (taken != null && taken.Contains(p)) || File.Exists(p) || Directory.Exists(p);
    }
}
