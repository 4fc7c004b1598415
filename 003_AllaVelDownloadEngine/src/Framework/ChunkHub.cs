using AllaVel.DownloadEngine.Planning;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// Plans <see cref="DownloadPackage.Chunks"/> from <see cref="DownloadConfiguration.Planner"/>.
    /// Falls back to <see cref="StaticChunkPlanner"/> when no planner is configured.
    /// </summary>
    public class ChunkHub
    {
        private readonly DownloadConfiguration _config;

        public ChunkHub(DownloadConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Falls back when either the config or its planner is null, so Planner never returns null.
        /// </summary>
        public IChunkPlanner Planner => _config?.Planner ?? StaticChunkPlanner.Instance;

        /// <summary>
        /// Fills <see cref="DownloadPackage.Chunks"/> when the caller did not supply an explicit plan.
        /// Call once after <see cref="DownloadPackage.TotalFileSize"/> is known.
        /// </summary>
        public void SetFileChunks(DownloadPackage package)
        {
            // A plan supplied by the caller is only validated and never replaced.
            if (package.Chunks == null)
            {
                package.Chunks = Planner.Plan(package.TotalFileSize, _config);
            }
            else
            {
                package.Validate();
            }
        }
    }
}
