/*
 * An IResumeStore that stores nothing: loading always yields a null state, and saving and clearing
 * finish at once without side effects.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AllaVel.DownloadEngine.Resume
{
    public sealed class NullResumeStore : IResumeStore
    {
        public static readonly NullResumeStore Instance = new NullResumeStore();

        public string Name { get { return "null"; } }

        public Task<ResumeState> LoadAsync(string key, CancellationToken cancel)
        {
            // A null state means no saved progress, so the download starts over.
            return Task.FromResult<ResumeState>(null);
        }

        public Task SaveAsync(string key, ResumeState state, CancellationToken cancel)
        {
            return Task.FromResult(0);
        }

        public Task ClearAsync(string key, CancellationToken cancel)
        {
            return Task.FromResult(0);
        }
    }
}
