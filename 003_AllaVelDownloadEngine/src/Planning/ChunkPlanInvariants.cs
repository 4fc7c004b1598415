/*
 * Checks that a chunk plan is sorted, gapless, free of overlap and exactly as long as the file,
 * starting at a given offset. Both Validate overloads return a list of readable problem strings,
 * and the Chunk[] overload turns chunks into ranges before calling the tuple version. Both
 * EnsureValid overloads call Validate and throw InvalidOperationException with all issues joined
 * by "；" when the list is not empty.
 */
using System.Collections.Generic;
using System.Diagnostics;
using AllaVel.DownloadEngine.Framework;

namespace AllaVel.DownloadEngine.Planning
{
    /// <summary>
    /// <see cref="IChunkPlanner.Plan"/> 返回的分片表必须满足的完备性不变量：
    /// 范围排好序、互不重叠、完全覆盖、长度总和等于文件总长（带上起始偏移）。
    /// 重叠会让不同分片并发写同一段文件偏移，空洞会让文件缺数据 —— 两者都等于数据损坏。
    /// <para>校验有两个用处：<br/>
    /// ① 排查新的规划方案：把 <see cref="Validate"/> 接到它的测试里；<br/>
    /// ② 运行时护栏：<see cref="EnsureValid"/> 只会在调试版生效
    ///（<c>[Conditional("DEBUG")]</c> —— 正式版里整个方法调用都会被移除）。</para>
    /// </summary>
    public static class ChunkPlanInvariants
    {
        /// <summary>
        /// 返回一份分片不变量被破坏的描述列表；如果分片表是合法的，就返回空列表。
        /// </summary>
        /// <param name="totalFileSize">文件的实际长度。</param>
        /// <param name="startOffset">拉取的起始偏移（大多数默认为 0）。</param>
        /// <param name="ranges">分片范围，参见 <see cref="ChunkSplitter.Split"/>。</param>
        public static List<string> Validate(
            long totalFileSize,
            long startOffset,
            IReadOnlyList<(long Start, long End)> ranges)
        {
            var issues = new List<string>();
            if (totalFileSize <= 0)
            {
                // A plan of zero or negative length is accepted whatever ranges it contains.
                return issues; // 空文件没有分片表可谈。
            }
            if (ranges == null || ranges.Count == 0)
            {
                issues.Add("分片表为空，但计划长度是 " + totalFileSize);
                return issues;
            }
            if (startOffset < 0)
            {
                issues.Add("起始偏移为负：" + startOffset);
                // After reporting a negative offset, checking continues from 0 so that the later
                // issues are still meaningful.
                startOffset = 0;
            }

            long covered = 0;
            long expected = startOffset;
            for (int i = 0; i < ranges.Count; i++)
            {
                long s = ranges[i].Start;
                long e = ranges[i].End;
                if (e < s)
                {
                    issues.Add("第 " + i + " 片是空区间 [" + s + ", " + e + "]");
                    // An inverted range leaves expected unchanged, so the following range is
                    // compared against the previous valid end.
                    continue;
                }

                // 连续、无重叠、无空洞：每一片必须从刚好上一片结束的那个字节接着往下。
                // “重叠”意味着两块有着重叠的区间去并发写盘/记账；
                // “空洞”意味着最终落盘的文件在空洞处是零
                // （磁盘稀疏文件的语义），但清单仍然会声称拉取成功。
                if (s != expected)
                {
                    if (s < expected)
                    {
                        issues.Add("第 " + i + " 片与前一片重叠：前一片到 " + (expected - 1)
                            + "，本片从 " + s + " 开始");
                    }
                    else
                    {
                        issues.Add("第 " + i + " 片之前有空洞：从 " + expected + " 到 " + (s - 1)
                            + " 没有任何分片覆盖");
                    }
                }

                // Example: total 100, start 0, ranges [0,49] and [40,99] report an overlap at
                // index 1, and the lengths add up to 110, which also reports a length mismatch.
                covered += e - s + 1;
                expected = e + 1;
            }

            // The last End must be startOffset + total - 1; for start 10 and total 100, coverage
            // must reach 109.
            long endOfRange = startOffset + totalFileSize;
            if (expected != endOfRange)
            {
                issues.Add("分片总覆盖 [" + startOffset + ", " + (expected - 1)
                    + "]，应为 [" + startOffset + ", " + (endOfRange - 1) + "]");
            }
            if (covered != totalFileSize)
            {
                issues.Add("各片长度之和 " + covered + " != 计划长度 " + totalFileSize);
            }
            return issues;
        }

        /// <summary>
        /// <see cref="Chunk"/> 数组的便捷重载：直接校验分片的范围本身。
        /// </summary>
        public static List<string> Validate(long totalFileSize, long startOffset, Chunk[] chunks)
        {
            if (chunks == null)
            {
                return Validate(totalFileSize, startOffset, (IReadOnlyList<(long, long)>)null);
            }
            var ranges = new List<(long Start, long End)>(chunks.Length);
            foreach (var c in chunks)
            {
                if (c == null)
                {
                    // 故意造一个空区间，让校验把这一片报出来。
                    ranges.Add((startOffset, startOffset - 1));
                    // The chunk is not skipped, so it still occupies its index in the issue
                    // messages.
                    continue;
                }
                ranges.Add((c.Start, c.End));
            }
            return Validate(totalFileSize, startOffset, ranges);
        }

        /// <summary>调试版运行时护栏：违规就抛异常。正式版里这次调用整个都不存在。</summary>
        [Conditional("DEBUG")]
        public static void EnsureValid(string where, long totalFileSize, long startOffset,
            IReadOnlyList<(long Start, long End)> ranges)
        {
            var issues = Validate(totalFileSize, startOffset, ranges);
            if (issues.Count == 0)
            {
                return;
            }
            throw new System.InvalidOperationException("[分片不变量] " + where
                + " 产出了非法的分片表（total=" + totalFileSize + ", start=" + startOffset
                + "，共 " + (ranges != null ? ranges.Count : 0) + " 片）："
                + string.Join("；", issues));
        }

        /// <summary>
        /// Chunk[] counterpart of the tuple overload, with the same DEBUG-only behaviour and the
        /// same message format.
        /// </summary>
        [Conditional("DEBUG")]
        public static void EnsureValid(string where, long totalFileSize, long startOffset, Chunk[] chunks)
        {
            var issues = Validate(totalFileSize, startOffset, chunks);
            if (issues.Count == 0)
            {
                return;
            }
            throw new System.InvalidOperationException("[分片不变量] " + where
                + " 产出了非法的分片表（total=" + totalFileSize + ", start=" + startOffset
                + "，共 " + (chunks != null ? chunks.Length : 0) + " 片）："
                + string.Join("；", issues));
        }
    }
}
