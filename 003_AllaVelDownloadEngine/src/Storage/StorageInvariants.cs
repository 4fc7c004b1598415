/*
 * Validate methods return human-readable failure messages, empty when everything holds, and work
 * in every build. Ensure methods wrap them and throw InvalidOperationException with the messages
 * joined, but [Conditional("DEBUG")] removes their call sites, argument evaluation included, from
 * non-DEBUG builds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AllaVel.DownloadEngine.Storage
{
    /// <summary>
    /// 落盘相关不变量校验（Ensure* 只在 DEBUG 下启用）。
    /// 只检查"绝不能发生"的越界与负数，不干预正常逻辑。
    /// </summary>
    public static class StorageInvariants
    {
        /// <summary>写校验：position/length 合法且不超出 totalBytes（totalBytes==0 跳过上界检查）。</summary>
        public static List<string> ValidateWrite(long position, int length, long totalBytes)
        {
            List<string> failures = new List<string>(2);
            if (position < 0) failures.Add("写入偏移为负：" + position);
            if (length <= 0) failures.Add("写入长度为 " + length + "（应大于 0）");
            // The upper bound is checked only when position and length are themselves valid; e.g.
            // position 90, length 20, total 100 reports "[90, 109]" past 100.
            if (totalBytes > 0 && position >= 0 && length > 0 && position + length > totalBytes)
            {
                failures.Add("写入越界：[" + position + ", " + (position + length - 1) + "] 超出文件长度 " + totalBytes);
            }
            return failures;
        }

        /// <summary>顺序落盘/共享存储一致性：已刷盘偏移与待写字节数不越界。</summary>
        public static List<string> ValidateProgress(long flushed, long pendingBytes, long totalBytes)
        {
            List<string> failures = new List<string>(2);
            if (flushed < 0) failures.Add("已刷盘偏移为负：" + flushed);
            if (pendingBytes < 0) failures.Add("待写字节数为负：" + pendingBytes);
            // flushed equal to totalBytes is allowed: it marks a complete file.
            if (totalBytes > 0 && flushed > totalBytes)
            {
                failures.Add("已刷盘偏移 " + flushed + " 越过文件总长 " + totalBytes);
            }
            return failures;
        }

        /// <summary>读写安全网：DEBUG 下失败即抛 InvalidOperationException。</summary>
        [Conditional("DEBUG")]
        public static void EnsureWriteInRange(string where, long position, int length, long totalBytes)
        {
            List<string> failures = ValidateWrite(position, length, totalBytes);
            if (failures.Count > 0)
            {
                // where names the calling site, and all failures appear in one message, not just
                // the first.
                throw new InvalidOperationException("[落盘不变量] " + where + "：" + string.Join("；", failures));
            }
        }

        /// <summary>读写安全网：顺序落盘/共享存储水位不变量。</summary>
        [Conditional("DEBUG")]
        public static void EnsureProgress(string where, long flushed, long pendingBytes, long totalBytes)
        {
            List<string> failures = ValidateProgress(flushed, pendingBytes, totalBytes);
            if (failures.Count > 0)
            {
                throw new InvalidOperationException("[落盘不变量] " + where + "：" + string.Join("；", failures));
            }
        }
    }
}
