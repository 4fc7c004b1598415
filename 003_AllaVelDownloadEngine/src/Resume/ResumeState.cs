/*
 * ResumeState holds a saved download: source identity, total length and per-chunk progress, where
 * Position counts the bytes received from a chunk's Start. NormalizeGaps and
 * FillGapsWithPendingChunks rewrite Chunks in start order, while CoversAll and IsUsable check a
 * state before it is reused. MatchSource compares validators first and source keys second.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AllaVel.DownloadEngine.Resume
{
    /// <summary>续传状态快照。故意只依赖 BCL，和任何 Core 类型都无关。</summary>
    public sealed class ResumeState
    {
        /// <summary>目前的状态格式版本。</summary>
        public const int CurrentVersion = 1;

        /// <summary>默认允许的最大空洞长度：16 MiB。</summary>
        public const long DefaultMaxGapBytes = 16L * 1024 * 1024;

        public int Version { get; set; } = CurrentVersion;

        /// <summary>直链的 ETag，如果有的话。</summary>
        public string Validator { get; set; } = "";

        /// <summary>替身类 URL 的稳定来源键。</summary>
        public string SourceKey { get; set; } = "";

        /// <summary>文件的总长度，单位是字节。</summary>
        public long TotalBytes { get; set; }

        /// <summary>所有的文件分片。</summary>
        public ResumeChunk[] Chunks { get; set; } = new ResumeChunk[0];

        /// <summary>状态保存的时间（UTC）。</summary>
        public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;

        /// <summary>诊断信息。</summary>
        public string Diagnostics { get; set; } = "";

        /// <summary>
        /// 把分片按起始偏移排好序，把太小的空洞填上，把重叠的部分合并到一起。
        /// </summary>
        /// <param name="maxGapBytes">允许的最大空洞长度，小于等于 0 时用默认值。</param>
        /// <returns>合并掉了多少个空洞。</returns>
        public int NormalizeGaps(long maxGapBytes = 0)
        {
            if (maxGapBytes <= 0)
            {
                maxGapBytes = DefaultMaxGapBytes;
            }
            if (Chunks == null || Chunks.Length < 2)
            {
                return 0;
            }

            // Null entries are dropped and the rest are sorted by Start; the chunk objects in
            // Chunks are not modified, because clones are merged.
            var sorted = Chunks
                .Where(c => c != null)
                .OrderBy(c => c.Start)
                .ToArray();
            if (sorted.Length < 2)
            {
                return 0;
            }

            var merged = new List<ResumeChunk>(sorted.Length);
            int filled = 0;
            ResumeChunk cur = null;
            foreach (var c in sorted)
            {
                if (cur == null)
                {
                    // Clones are edited, so the original chunks keep their values even when the
                    // merged array replaces Chunks.
                    cur = CloneChunk(c);
                    merged.Add(cur);
                    continue;
                }

                long next = cur.End + 1;
                // Touching or overlapping chunks are merged; a chunk that lies wholly inside cur
                // is dropped.
                if (c.Start <= next)
                {
                    if (c.End > cur.End)
                    {
                        // 合并相互重叠的两个分片。position 的基准是 Start，
                        // 所以这里要同步移动 position，并且封在长度之内。
                        // c's bytes count only where they continue cur's received prefix.
                        long curPos = cur.Position;
                        // Example: cur [0,99] at position 50 and c [40,149] at position 20 give
                        // 60, since c starts inside the received part; a c starting at 70 would
                        // give 0, and the 50 would be kept.
                        long joinedPos = c.Start <= cur.Start + curPos ? c.Start - cur.Start + c.Position : 0;
                        cur.End = c.End;
                        long npos = Math.Max(curPos, joinedPos);
                        long cap = cur.Length;
                        cur.Position = npos > cap ? cap : npos;
                    }
                    continue;
                }

                // Example: cur [0,99] and c [150,199] give a gap of 50. Under the default limit
                // cur grows to [0,149], keeping its position, and c starts a new entry.
                long gap = c.Start - next;
                if (gap <= maxGapBytes)
                {
                    // The filled bytes are added to cur's length while its position is kept, so
                    // they count as not yet received.
                    cur.End = c.Start - 1;
                    filled++;
                    cur = CloneChunk(c);
                    merged.Add(cur);
                }
                else
                {
                    cur = CloneChunk(c);
                    merged.Add(cur);
                }
            }

            if (filled > 0)
            {
                // Chunks is replaced only when at least one gap was filled; if the only changes
                // were merges, Chunks keeps its original contents and order.
                Chunks = merged.ToArray();
            }
            return filled;
        }

        /// <summary>
        /// 从 0 开始、一直到文件末尾（TotalBytes - 1），
        /// 所有分片的合并是否完整覆盖了这个范围。
        /// </summary>
        public bool CoversAll()
        {
            if (Version != CurrentVersion || TotalBytes <= 0)
            {
                return false;
            }
            if (Chunks == null || Chunks.Length == 0)
            {
                return false;
            }

            long maxEnd = -1;
            foreach (var c in Chunks)
            {
                // Any null, empty or malformed chunk makes the whole state count as not covering
                // the file.
                if (c == null || c.Length <= 0)
                {
                    return false;
                }
                if (c.Start < 0)
                {
                    return false;
                }
                if (c.Position < 0 || c.Position > c.Length)
                {
                    return false;
                }
                if (c.End > maxEnd)
                {
                    maxEnd = c.End;
                }
            }

            long minStart = long.MaxValue;
            foreach (var c in Chunks)
            {
                if (c.Start < minStart)
                {
                    minStart = c.Start;
                }
            }
            // The result depends only on the smallest Start and the largest End, together with the
            // per-chunk checks above.
            return minStart == 0 && maxEnd == TotalBytes - 1;
        }

        /// <summary>
        /// 按起始偏移扫一遍分片，从字节 0 开始，把分片之间任何还没有被覆盖的区域
        /// 直接填上一块新的未下载分片（position 为 0）。
        /// </summary>
        /// <returns>填补的区域有多少段。</returns>
        public int FillGapsWithPendingChunks()
        {
            if (Chunks == null || Chunks.Length == 0)
            {
                return 0;
            }

            var sorted = Chunks
                .Where(c => c != null)
                .OrderBy(c => c.Start)
                .ToArray();
            var merged = new List<ResumeChunk>(sorted.Length + 8);
            int added = 0;
            // Cursor holds the first byte not yet covered; it only moves forward, so an
            // overlapping or enclosed chunk never adds a gap entry.
            long cursor = 0;
            foreach (var c in sorted)
            {
                if (c.Start > cursor)
                {
                    // Example: [0,99] and [200,299] get a new chunk [100,199] at position 0
                    // between them.
                    merged.Add(new ResumeChunk
                    {
                        Start = cursor,
                        End = c.Start - 1,
                        Position = 0,
                    });
                    added++;
                }
                merged.Add(CloneChunk(c));
                long nxt = c.End + 1;
                if (nxt > cursor)
                {
                    cursor = nxt;
                }
            }

            if (added > 0)
            {
                // With no gaps found, Chunks keeps its original order and any null entries.
                Chunks = merged.ToArray();
            }
            return added;
        }

        private static ResumeChunk CloneChunk(ResumeChunk c)
        {
            return new ResumeChunk
            {
                Start = c.Start,
                End = c.End,
                Position = c.Position,
            };
        }

        /// <summary>已经有数据落进文件里的字节数（所有非空分片的 position 相加）。</summary>
        public long ReceivedBytes
        {
            get
            {
                long sum = 0;
                if (Chunks != null)
                {
                    foreach (var c in Chunks)
                    {
                        if (c != null && c.Position > 0)
                        {
                            // Negative positions are skipped, so they cannot lower the total.
                            sum += c.Position;
                        }
                    }
                }
                return sum;
            }
        }

        public ResumeSourceMatch MatchSource(string currentValidator, string currentSourceKey)
        {
            bool hasCurValidator = !string.IsNullOrEmpty(currentValidator);
            bool hasOldValidator = !string.IsNullOrEmpty(Validator);
            if (hasCurValidator && hasOldValidator)
            {
                return string.Equals(Validator, currentValidator, StringComparison.Ordinal)
                    ? ResumeSourceMatch.Same
                    : ResumeSourceMatch.Different;
            }
            // Only the old state has a validator: matching non-empty source keys give Same, and
            // anything else gives Unknown instead of Different.
            if (!hasCurValidator && hasOldValidator)
            {
                bool keyMatch = !string.IsNullOrEmpty(SourceKey)
                    && !string.IsNullOrEmpty(currentSourceKey)
                    && string.Equals(SourceKey, currentSourceKey, StringComparison.Ordinal);
                return keyMatch ? ResumeSourceMatch.Same : ResumeSourceMatch.Unknown;
            }
            // Without an old validator the source counts as the same, whatever is passed in now.
            return ResumeSourceMatch.Same;
        }

        /// <summary>
        /// 这份状态能用吗？这是一条保守的规则：
        /// 只有当分片在文件里互相连续、从 0 一直覆盖到文件末尾时，才允许续传。
        /// 空洞、重叠、重复以及无效分片，一律拒绝。
        /// </summary>
        public bool IsUsable()
        {
            if (Version != CurrentVersion || TotalBytes <= 0)
            {
                return false;
            }
            if (Chunks == null || Chunks.Length == 0)
            {
                return false;
            }

            // Chunks are checked in their array order, not sorted, so an unsorted but complete set
            // is rejected; [0,49] and [50,99] with TotalBytes 100 pass.
            long expectedStart = 0;
            foreach (var c in Chunks)
            {
                if (c == null || c.Length <= 0)
                {
                    return false;
                }
                if (c.Start != expectedStart)
                {
                    return false;
                }
                if (c.Position < 0 || c.Position > c.Length)
                {
                    return false;
                }
                expectedStart = c.End + 1;
            }
            return expectedStart == TotalBytes;
        }
    }
}
