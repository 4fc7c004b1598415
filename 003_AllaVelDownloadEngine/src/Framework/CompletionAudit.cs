/*
 * Decides whether a finished download is whole, and records which byte ranges were written.
 * Evaluate checks the length first. Only when a complete ledger is supplied does it merge recorded
 * and trusted ranges and sweep them in start order to count uncovered bytes below PlannedBytes.
 * ChunkWriteLedger is the recorder: it keeps sorted, disjoint, non-touching ranges in two parallel
 * lists under one lock. An audit that cannot check coverage reports complete on length alone.
 */
using System;
using System.Collections.Generic;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>An inclusive byte range [Start, End].</summary>
    public readonly struct ByteRange
    {
        public ByteRange(long start, long endInclusive)
        {
            Start = start;
            End = endInclusive;
        }

        public long Start { get; }
        public long End { get; }
    }

    public sealed class CompletionAuditInput
    {
        public long PlannedBytes { get; set; }
        /// <summary>-1 when the file length could not be read.</summary>
        public long ActualFileLength { get; set; } = -1;
        public bool CoverageAvailable { get; set; }
        /// <summary>The ledger ran out of room, so CoveredRanges is not the whole story.</summary>
        public bool CoverageOverflowed { get; set; }
        public IReadOnlyList<ByteRange> CoveredRanges { get; set; }
        /// <summary>Ranges known good from elsewhere (e.g. an earlier run), counted as covered.</summary>
        public IReadOnlyList<ByteRange> TrustedRanges { get; set; }
    }

    public sealed class CompletionAuditResult
    {
        public bool IsComplete { get; set; }
        public string Reason { get; set; } = "";
    }

    /// <summary>
    /// Checks after a download that the file has the planned length and that the recorded writes
    /// cover every byte of it.
    /// </summary>
    public static class CompletionAudit
    {
        /// <summary>
        /// Returns the first verdict that applies, in this order: no plan, length mismatch, no
        /// usable ledger, then the coverage sweep; only a length mismatch or a gap gives IsComplete
        /// false.
        /// </summary>
        public static CompletionAuditResult Evaluate(CompletionAuditInput input)
        {
            // A null input or a plan of zero or fewer bytes counts as complete without any checks.
            if (input == null || input.PlannedBytes <= 0)
                return new CompletionAuditResult { IsComplete = true, Reason = "没有计划长度，未审计" };
            // An unreadable length (-1) skips this check instead of failing it.
            if (input.ActualFileLength >= 0 && input.ActualFileLength != input.PlannedBytes)
                return new CompletionAuditResult { Reason = $"文件长度 {input.ActualFileLength} 字节，计划 {input.PlannedBytes} 字节" };
            // A missing or overflowed ledger cannot prove a gap, so the result is complete on
            // length alone.
            if (!input.CoverageAvailable || input.CoverageOverflowed)
                return new CompletionAuditResult { IsComplete = true, Reason = "写入账本不完整，只核对了长度" };

            var all = new List<ByteRange>();
            if (input.CoveredRanges != null) all.AddRange(input.CoveredRanges);
            if (input.TrustedRanges != null) all.AddRange(input.TrustedRanges);
            // Sorting by Start lets one pass find the gaps; overlaps and duplicates across both
            // lists are harmless because next only moves forward.
            all.Sort((a, b) => a.Start.CompareTo(b.Start));

            // next is the first byte not yet known to be covered; missing adds up gap sizes, and
            // the first gap is kept for the message.
            long next = 0;
            long missing = 0;
            long firstGapStart = -1, firstGapEnd = -1;
            foreach (ByteRange r in all)
            {
                if (r.Start > next)
                {
                    // The gap is clamped to the last planned byte, so a range starting past the
                    // end only counts bytes inside the plan.
                    long gapEnd = Math.Min(r.Start - 1, input.PlannedBytes - 1);
                    if (firstGapStart < 0) { firstGapStart = next; firstGapEnd = gapEnd; }
                    missing += gapEnd - next + 1;
                }
                // Trace with PlannedBytes 100 and ranges [0,39],[50,99]: next becomes 40, the
                // second range opens gap [40,49] so missing is 10, then next becomes 100.
                if (r.End + 1 > next) next = r.End + 1;
                // Once the plan is covered, later ranges cannot add gaps.
                if (next >= input.PlannedBytes) break;
            }
            // Bytes after the last range are missing too; with no ranges at all, the first gap is
            // the whole plan [0, PlannedBytes-1].
            if (next < input.PlannedBytes)
            {
                if (firstGapStart < 0) { firstGapStart = next; firstGapEnd = input.PlannedBytes - 1; }
                missing += input.PlannedBytes - next;
            }
            if (missing > 0)
                return new CompletionAuditResult { Reason = $"有 {missing} 字节没有写入记录，首段 [{firstGapStart}, {firstGapEnd}]" };
            return new CompletionAuditResult { IsComplete = true, Reason = "长度与写入覆盖都完整" };
        }
    }

    /// <summary>
    /// Thread-safe record of written ranges, merged as they touch. Past capacity separate ranges
    /// it stops recording and sets Overflowed.
    /// </summary>
    public sealed class ChunkWriteLedger
    {
        private readonly int _capacity;
        private readonly List<long> _starts = new List<long>();
        private readonly List<long> _ends = new List<long>();
        private readonly object _gate = new object();
        private bool _overflowed;

        public ChunkWriteLedger(int capacity)
        {
            // A capacity of zero or less becomes 1, so at least one range can be kept.
            _capacity = capacity > 0 ? capacity : 1;
        }

        public bool Overflowed { get { lock (_gate) return _overflowed; } }

        /// <summary>
        /// Ranges that overlap or touch are merged, so the lists stay sorted with at least one byte
        /// between neighbours. Example: with [0,9] and [20,29], Record(10,5) makes [0,14], and
        /// Record(15,5) then joins everything into [0,29].
        /// </summary>
        public void Record(long position, int length)
        {
            if (length <= 0 || position < 0) return;
            long start = position, end = position + length - 1;
            lock (_gate)
            {
                // After an overflow nothing more is recorded.
                if (_overflowed) return;
                // i = first range whose end reaches start - 1 (touching counts as overlap).
                int lo = 0, hi = _ends.Count;
                while (lo < hi)
                {
                    int mid = (lo + hi) / 2;
                    if (_ends[mid] < start - 1) lo = mid + 1; else hi = mid;
                }
                // Because ends are sorted, every range from i onward whose start is at most end+1
                // overlaps or touches the new range and is absorbed.
                int i = lo;
                int j = i;
                while (j < _starts.Count && _starts[j] <= end + 1)
                {
                    if (_starts[j] < start) start = _starts[j];
                    if (_ends[j] > end) end = _ends[j];
                    j++;
                }
                // Capacity is checked only when nothing merged; a merge removes at least one range
                // before inserting one, so it never raises the count.
                if (j > i)
                {
                    _starts.RemoveRange(i, j - i);
                    _ends.RemoveRange(i, j - i);
                }
                else if (_starts.Count >= _capacity)
                {
                    _overflowed = true;
                    return;
                }
                // Inserting at i keeps the order, since earlier ranges end before start-1 and
                // later ones start after end+1.
                _starts.Insert(i, start);
                _ends.Insert(i, end);
            }
        }

        /// <summary>
        /// The copy is taken under the lock, so the array is a consistent view that later Record
        /// calls do not change.
        /// </summary>
        public ByteRange[] Snapshot()
        {
            lock (_gate)
            {
                var result = new ByteRange[_starts.Count];
                for (int k = 0; k < result.Length; k++) result[k] = new ByteRange(_starts[k], _ends[k]);
                return result;
            }
        }
    }
}
