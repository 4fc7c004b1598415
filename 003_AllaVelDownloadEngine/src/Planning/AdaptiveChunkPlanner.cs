/*
 * Turns a file length and a DownloadConfiguration into Chunk objects. ChunkSplitter supplies
 * zero-based ranges, each range is shifted by RangeLow, and StaticChunkPlanner.NewChunk copies the
 * retry and timeout settings into each chunk.
 */
using AllaVel.DownloadEngine.Framework;
using AllaVel.DownloadEngine.Storage;
using AllaVel.Core.Support;

namespace AllaVel.DownloadEngine.Planning
{
    /// <summary>
    /// 同时适用于顺序模式和随机模式的分片规划方案。
    /// </summary>
    public sealed class AdaptiveChunkPlanner : IChunkPlanner
    {
        public static readonly AdaptiveChunkPlanner Instance = new AdaptiveChunkPlanner();

        public string Name { get { return "adaptive"; } }

        /// <summary>
        /// <see cref="AdaptiveChunkPlanner"/> 不支持动态重拆分。
        /// </summary>
        public bool SupportsDynamicResplit { get { return false; } }

        public Chunk[] Plan(long totalFileSize, DownloadConfiguration config)
        {
            if (config == null)
            {
                // A null configuration is replaced by a default one, so Plan never throws for it.
                config = new DownloadConfiguration();
            }

            long rangeLow = config.RangeLow;
            if (rangeLow < 0)
            {
                rangeLow = 0;
            }

            // A ChunkCount of zero or below counts as a single lane, which also keeps the division
            // below from ever dividing by zero.
            int lane = config.ChunkCount > 0 ? config.ChunkCount : 1;
            bool sequential = config.StorageMode == StorageMode.Sequential;

            long seqMaxSegBytes = 0;
            // Segment size is capped only in sequential mode without fragment merge: the window is
            // shared evenly across lanes, for example a 64 MiB window over 16 lanes caps segments
            // at 4 MiB.
            if (sequential && !config.SequentialFragmentMerge)
            {
                long window = config.SequentialWindowBytes;
                if (window <= 0)
                {
                    window = DownloadSizing.SequentialWindowBytes(lane);
                }
                seqMaxSegBytes = window / lane;
            }
            var ranges = ChunkSplitter.Split(
                totalFileSize,
                lane,
                sequential,
                seqMaxSegBytes);
            if (ranges.Count == 0)
            {
                // Split returns no ranges only when totalFileSize is zero or below; the plan then
                // holds a single chunk whose Start and End are both rangeLow.
                return new[] { StaticChunkPlanner.NewChunk("0", rangeLow, rangeLow, config) };
            }

            var chunks = new Chunk[ranges.Count];
            for (int i = 0; i < ranges.Count; i++)
            {
                long start = rangeLow + ranges[i].Start;
                long end = rangeLow + ranges[i].End;
                // Chunk ids are the decimal index, matching the order Split returned.
                chunks[i] = StaticChunkPlanner.NewChunk(i.ToString(), start, end, config);
            }
            return chunks;
        }
    }
}
