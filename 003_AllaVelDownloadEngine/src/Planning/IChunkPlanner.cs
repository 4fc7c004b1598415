/*
 * Contract for splitting a total file size into chunks under a configuration.
 */
using AllaVel.DownloadEngine.Framework;

namespace AllaVel.DownloadEngine.Planning
{
    public interface IChunkPlanner
    {
        Chunk[] Plan(long totalFileSize, DownloadConfiguration config);
    }
}
