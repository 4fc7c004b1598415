using System;
using System.Collections.Generic;
using System.IO;

namespace AllaVel.DownloadEngine
{
    /// <summary>
    /// 下载留在磁盘上的半成品：目标文件旁的 .geziresume 续传记录和 .geziparts 分片文件，
    /// 以及放在"下载缓存目录"里的同名分片。
    /// </summary>
    public static class PartsPaths
    {
        public const string ResumeSuffix = ".geziresume";
        public const string PartsSuffix = ".geziparts";

        /// <summary>
        /// Every leftover that may belong to dest, whether or not it exists: the resume record and
        /// parts file beside it, then parts of the same name under each parts root.
        /// </summary>
        public static IEnumerable<string> EnumeratePartialPaths(string dest, List<string> partsRoots)
        {
            if (string.IsNullOrEmpty(dest)) yield break;
            yield return dest + ResumeSuffix;
            yield return dest + PartsSuffix;
            string name = Path.GetFileName(dest);
            if (string.IsNullOrEmpty(name) || partsRoots == null) yield break;
            foreach (string root in partsRoots)
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                yield return Path.Combine(root, name + PartsSuffix);
            }
        }

        /// <summary>
        /// Deletes leftovers whose download is gone: a resume record or parts file (or folder)
        /// whose target file no longer exists (a cancel or delete that could not finish while the
        /// file was held open), searched through each root and its subfolders. Returns how many
        /// were deleted.
        /// </summary>
        public static int SweepPendingDeletes(List<string> roots)
        {
            int removed = 0;
            if (roots == null) return 0;
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            foreach (string root in roots)
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
                try
                {
                    foreach (string res in Directory.EnumerateFiles(root, "*" + ResumeSuffix, opts))
                    {
                        string dest = res.Substring(0, res.Length - ResumeSuffix.Length);
                        if (File.Exists(dest)) continue;
                        try { File.Delete(res); removed++; } catch { }
                    }
                    foreach (string parts in Directory.EnumerateFileSystemEntries(root, "*" + PartsSuffix, opts))
                    {
                        string dest = parts.Substring(0, parts.Length - PartsSuffix.Length);
                        if (File.Exists(dest)) continue;
                        try
                        {
                            if (Directory.Exists(parts)) Directory.Delete(parts, true); else File.Delete(parts);
                            removed++;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return removed;
        }
    }
}
