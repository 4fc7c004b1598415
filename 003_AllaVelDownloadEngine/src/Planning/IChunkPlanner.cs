using AllaVel.DownloadEngine.Framework;

namespace AllaVel.DownloadEngine.Planning
{
    public interface IChunkPlanner
    {
        string Name { get; }
        bool SupportsDynamicResplit { get; }
        Chunk[] Plan(long totalFileSize, DownloadConfiguration config);
    }
}
