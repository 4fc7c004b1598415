/*
 * Builds a diagnostics zip. Create assembles a summary: product, version, local export time with
 * offset, OS, runtime, and then the caller's key/value pairs. It writes that summary and the
 * redacted log as two UTF-8 entries. Write owns each entry's stream, so each entry is flushed and
 * closed before the next one is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using AllaVel.Core.Support;

namespace AllaVel.Services
{
    /// <summary>
    /// 诊断包：把调用方交来的日志和「键 = 值」诊断项打成一个 zip（summary.txt + log.txt），
    /// 日志里的凭证按写日志文件时的同一规则打码。
    /// </summary>
    public static class DiagnosticsPack
    {
        /// <summary>写出 zip 并返回它的完整路径；已有同名文件时覆盖。</summary>
        public static string Create(string path, string product, string version, string log, List<KeyValuePair<string, string>> entries)
        {
            string full = Path.GetFullPath(path);
            string dir = Path.GetDirectoryName(full);
            // The folder is created first because FileMode.Create does not create missing
            // directories; GetDirectoryName returns null for a root path, hence the check.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var summary = new StringBuilder();
            summary.AppendLine(product + " 诊断包");
            summary.AppendLine("版本: " + (string.IsNullOrEmpty(version) ? "(未知)" : version));
            summary.AppendLine("导出时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            summary.AppendLine("系统: " + RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture);
            summary.AppendLine("运行时: " + RuntimeInformation.FrameworkDescription);
            summary.AppendLine();
            if (entries != null)
                foreach (var kv in entries) summary.AppendLine(kv.Key + ": " + kv.Value);

            // The archive is disposed before the file stream, which lets it finish writing its
            // directory into the still-open file. FileShare.None blocks other opens of the file
            // while it is being written.
            using (var fs = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                Write(zip, "summary.txt", summary.ToString());
                Write(zip, "log.txt", LogRedactor.Redact(log ?? ""));
            }
            return full;
        }

        private static void Write(ZipArchive zip, string name, string text)
        {
            var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            // new UTF8Encoding(true) writes a byte-order mark at the start of each entry.
            using (var w = new StreamWriter(entry.Open(), new UTF8Encoding(true)))
                w.Write(text);
        }
    }
}
