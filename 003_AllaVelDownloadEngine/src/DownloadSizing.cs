using System;
using AllaVel.Core.Api;

namespace AllaVel.DownloadEngine
{
    /// <summary>
    /// 与文件/连接数相关的尺寸规则：顺序写窗口、内存缓冲上限、尾段切片大小、所需磁盘空间，
    /// 以及哪些网盘给的哈希可以直接用来全量校验。
    /// </summary>
    public static class DownloadSizing
    {
        private const long MiB = 1024L * 1024;

        /// <summary>
        /// 4 MiB per connection, kept within 16..512 MiB. For example, 16 connections give a
        /// 64 MiB window, which AdaptiveChunkPlanner splits into 4 MiB segments.
        /// </summary>
        public static long SequentialWindowBytes(int threads)
        {
            if (threads < 1) threads = 1;
            long w = threads * 4 * MiB;
            if (w < 16 * MiB) w = 16 * MiB;
            if (w > 512 * MiB) w = 512 * MiB;
            return w;
        }

        /// <summary>
        /// A hard disk gets the larger buffer, so writes can be batched into long runs instead of
        /// seeking between many small ones.
        /// </summary>
        public static long MemoryBufferBytes(bool hdd)
        {
            return hdd ? 256 * MiB : 64 * MiB;
        }

        /// <summary>
        /// Quark, UC and Aliyun publish the file's own MD5/SHA-1, so a mismatch means damage. Other
        /// drives' hash fields are not plain content hashes, so those files get sample checks.
        /// </summary>
        public static bool TrustsExpectedHash(int panKind)
        {
            return panKind == (int)PanKind.Quark || panKind == (int)PanKind.Uc || panKind == (int)PanKind.Aliyun;
        }

        /// <summary>
        /// A tail slice is what the median connection fetches in 4 seconds, at least minBytes and
        /// at most 64 MiB. A median of 0 or less gives minBytes.
        /// </summary>
        public static long AdaptiveSliceBytes(double medianBps, long minBytes)
        {
            if (minBytes < 1) minBytes = 1;
            if (!(medianBps > 0)) return minBytes;
            double s = medianBps * 4;
            if (s > 64 * MiB) s = 64 * MiB;
            long slice = (long)s;
            return slice < minBytes ? minBytes : slice;
        }

        /// <summary>
        /// In the endgame the slice shrinks so the bytes left spread over all target connections:
        /// at most total / target, never below minSlice. For example, 8 MiB left over 16
        /// connections with a 4 MiB slice gives 512 KiB.
        /// </summary>
        public static long TailShrink(long total, int target, long slice, long minSlice)
        {
            if (target < 1) target = 1;
            long even = total / target;
            long s = Math.Min(slice, even);
            return s < minSlice ? minSlice : s;
        }

        /// <summary>
        /// Free space a batch needs: the bytes still to write plus 1% (at least 64 MiB) of room
        /// for resume records and file-system slack. With merged part files the data is briefly
        /// on disk twice.
        /// </summary>
        public static long RequiredDiskBytes(long bytes, bool mergeParts)
        {
            if (bytes <= 0) return 0;
            long need = mergeParts ? bytes * 2 : bytes;
            return need + Math.Max(64 * MiB, bytes / 100);
        }
    }
}
