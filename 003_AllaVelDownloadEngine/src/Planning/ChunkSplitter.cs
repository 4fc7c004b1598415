/*
 * Splits a byte length into contiguous inclusive ranges with no gaps. A segment size is derived
 * from the file size and the thread count and then clamped to size-dependent bounds. The segment
 * count is capped, and a uniform size is computed from it. For files of 8 MiB or more, the first
 * part of the file is usually carved into small equal pieces ahead of the uniform ones, so that
 * the earliest requests are short.
 */
using System;
using System.Collections.Generic;

namespace AllaVel.DownloadEngine.Planning
{
    /// <summary>
    /// 把一个总长度的 [0, total) 区间切成若干闭区间分片 [Start, End]（End 是包含的）。
    /// 开头若干片切得较细，其余按统一块大小切分。
    /// </summary>
    public static class ChunkSplitter
    {
        /// <summary>
        /// 切分时允许的最大并发上限。超过之后分片会变得太小，
        /// 以致于每片的开销（打开文件、发请求、分片激活状态）会大于这片获得的吞吐量。
        /// 线程池与令牌流量控制负责限制真正的实际并发数量；
        /// 这个上限只是用来防止配置文件把数值设置得过大而已。
        /// </summary>
        public const int MaxRealConcurrency = 4096;

        /// <param name="total">文件总长度。0/负数返回空列表。</param>
        /// <param name="threads">并发数，用于推算块大小。</param>
        /// <param name="zoomHead">顺序模式：开头细块的数量随并发数走，并按 <paramref name="seqMaxSegBytes"/> 封顶块大小。</param>
        /// <param name="seqMaxSegBytes">顺序模式下单块的最大字节数；0 表示不限。</param>
        public static List<(long Start, long End)> Split(long total, int threads, bool zoomHead = false, long seqMaxSegBytes = 0)
        {
            if (total <= 0)
            {
                return new List<(long Start, long End)>();
            }

            // Threads at zero or below become 1, and values above 4096 are reduced to 4096.
            int realThreads = threads > 0 ? Math.Min(threads, MaxRealConcurrency) : 1;
            if (realThreads < 1)
            {
                realThreads = 1;
            }

            // 按文件总长选出块大小的上下限。
            long MinSegmentBytes;
            if (total < 8L * 1024 * 1024)
            {
                MinSegmentBytes = 512 * 1024;
            }
            else if (total < 64L * 1024 * 1024)
            {
                MinSegmentBytes = 256 * 1024;
            }
            else
            {
                MinSegmentBytes = 128 * 1024;
            }
            long MaxSegmentBytes;
            if (total < 32L * 1024 * 1024)
            {
                MaxSegmentBytes = 1L * 1024 * 1024;
            }
            else if (total < 256L * 1024 * 1024)
            {
                MaxSegmentBytes = 2L * 1024 * 1024;
            }
            else if (total < 2L * 1024 * 1024 * 1024) // 2GB 以内
            {
                MaxSegmentBytes = 8L * 1024 * 1024;
            }
            else // 2GB 及以上：块大小 16MB，控制分片数量
            {
                MaxSegmentBytes = 16L * 1024 * 1024;
            }

            // 让 total/(8*realThreads) 落在 [MinSegmentBytes, MaxSegmentBytes] 之间。
            long segmentBytes = total / (realThreads * 8L);
            if (segmentBytes < 1)
            {
                segmentBytes = 1;
            }
            if (segmentBytes < MinSegmentBytes)
            {
                segmentBytes = MinSegmentBytes;
            }
            if (segmentBytes > MaxSegmentBytes)
            {
                segmentBytes = MaxSegmentBytes;
            }
            // The sequential cap can only lower the size, and never below the floor; a 4 MiB cap
            // on a 1 GiB file turns 8 MiB segments into 4 MiB.
            if (zoomHead && seqMaxSegBytes > 0 && segmentBytes > seqMaxSegBytes)
            {
                // 顺序模式：块大小不超过 seqMaxSegBytes，但不低于下限。
                segmentBytes = seqMaxSegBytes;
                if (segmentBytes < MinSegmentBytes)
                {
                    segmentBytes = MinSegmentBytes;
                }
            }
            if (segmentBytes < 1)
            {
                segmentBytes = 1;
            }

            // Rounded up so the segments cover the whole file; above 65536 the count is capped,
            // and finalSize then grows to compensate.
            long segmentCount = (total + segmentBytes - 1) / segmentBytes;
            if (segmentCount < 1)
            {
                segmentCount = 1;
            }
            if (segmentCount > 65536)
            {
                segmentCount = 65536;
            }
            if (segmentCount > int.MaxValue)
            {
                segmentCount = int.MaxValue;
            }

            // Recomputed so the count's pieces span total evenly; in the 100 MiB example this
            // gives 64 segments of 1,638,400 bytes.
            long finalSize = (total + segmentCount - 1) / segmentCount;
            if (finalSize < 1)
            {
                finalSize = 1;
            }

            var result = new List<(long Start, long End)>((int)Math.Min(segmentCount, int.MaxValue));
            for (long i = 0; i < segmentCount; i++)
            {
                long start = i * finalSize;
                if (start >= total)
                {
                    break;
                }
                // The last range is cut to total - 1, so it may be shorter than finalSize.
                long end = Math.Min(start + finalSize - 1, total - 1);
                result.Add((start, end));
            }

            // ---- 开头细块：把 min(64MB, total/4) 的额度切成若干等长小块，
            //      让下载尽快出现进度；其余部分按统一块大小切分。 ----
            if (total >= 8L * 1024 * 1024)
            {
                // fineBudget is at most a quarter of the file, and fineCount * fineSize never
                // exceeds it. The fine pieces therefore stay within the first quarter.
                long fineBudget = 64L * 1024 * 1024;
                long quarter = total / 4;
                if (fineBudget > quarter)
                {
                    fineBudget = quarter;
                }
                long fineSize = 1L * 1024 * 1024;
                long fineCount;
                if (zoomHead)
                {
                    long maxFineCount = realThreads;
                    if (maxFineCount > 512)
                    {
                        maxFineCount = 512;
                    }
                    if (maxFineCount < 2)
                    {
                        maxFineCount = 2;
                    }
                    // In sequential mode there is one fine piece per thread (between 2 and 512),
                    // each from 32 KiB to 1 MiB; with 8 threads and a 25 MiB budget, 3.2 MiB per
                    // piece is cut to 1 MiB and the count falls to 8.
                    fineSize = fineBudget / maxFineCount;
                    if (fineSize < 32L * 1024)
                    {
                        fineSize = 32L * 1024;
                    }
                    if (fineSize > 1L * 1024 * 1024)
                    {
                        fineSize = 1L * 1024 * 1024;
                    }
                    fineCount = fineBudget / fineSize;
                    if (fineCount > maxFineCount)
                    {
                        fineCount = maxFineCount;
                    }
                    if (fineCount < 2)
                    {
                        fineCount = 2;
                    }
                }
                else
                {
                    // Otherwise the pieces are always 1 MiB, at most 256 of them; a 100 MiB file
                    // has a 25 MiB budget and gets 25 pieces.
                    fineCount = fineBudget / fineSize;
                    if (fineCount > 256)
                    {
                        fineCount = 256;
                    }
                }
                long restLength = total - fineCount * fineSize;

                // 先放开头的细块（首块 start=0）：
                if (fineCount >= 2 && restLength >= MinSegmentBytes)
                {
                    var refined = new List<(long Start, long End)>(checked((int)(fineCount + segmentCount)));
                    long pos = 0;
                    for (long i = 0; i < fineCount; i++)
                    {
                        refined.Add((pos, pos + fineSize - 1));
                        pos += fineSize;
                    }
                    // 然后是统一大小的块：
                    while (pos < total)
                    {
                        long end = Math.Min(pos + finalSize - 1, total - 1);
                        refined.Add((pos, end));
                        pos = end + 1;
                    }
                    return refined;
                }
            }

            return result;
        }
    }
}
