/*
 * Divides a file into a fixed number of equal chunks taken from config.ChunkCount, shifted by
 * RangeLow, with the remainder added to the last chunk; NewChunk is shared with
 * AdaptiveChunkPlanner.
 */
using AllaVel.DownloadEngine.Framework;

namespace AllaVel.DownloadEngine.Planning
{
    public sealed class StaticChunkPlanner : IChunkPlanner
    {
        public static readonly StaticChunkPlanner Instance = new StaticChunkPlanner();

        public string Name { get { return "static"; } }

        public bool SupportsDynamicResplit { get { return false; } }

        public Chunk[] Plan(long totalFileSize, DownloadConfiguration config)
        {
            if (config == null)
            {
                config = new DownloadConfiguration();
            }

            int chunkCount = config.ChunkCount;
            long rangeLow = config.RangeLow;
            if (rangeLow < 0)
            {
                rangeLow = 0;
            }

            // The count never exceeds the byte count, so every chunk is at least one byte long
            // when the file is not empty.
            if (totalFileSize < chunkCount)
            {
                chunkCount = (int)totalFileSize;
            }
            if (chunkCount < 1)
            {
                chunkCount = 1;
            }

            // Example: 10 bytes in 3 chunks gives a size of 3: [0,2], [3,5], [6,8], and the
            // remainder of 1 stretches the last chunk to [6,9].
            long every = totalFileSize / chunkCount;
            Chunk[] chunks = new Chunk[chunkCount];
            for (int i = 0; i < chunkCount; i++)
            {
                long start = rangeLow + (i * every);
                long end = start + every - 1;
                chunks[i] = NewChunk(i.ToString(), start, end, config);
            }
            // The remainder goes to the last chunk only, so it can be up to chunkCount - 1 bytes
            // longer than the others.
            chunks[chunks.Length - 1].End += totalFileSize % chunkCount;
            return chunks;
        }

        internal static Chunk NewChunk(string id, long start, long end, DownloadConfiguration config)
        {
            return new Chunk(start, end)
            {
                Id = id,
                MaxTryAgainOnFailover = config.MaxTryAgainOnFailover,
                Timeout = config.Timeout,
            };
        }
    }
}
