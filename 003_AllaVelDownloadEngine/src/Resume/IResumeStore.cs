/*
 * Keyed, cancellable load, save and clear contract for resume state, plus a three-way match result
 * in which Unknown stands beside Same and Different.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AllaVel.DownloadEngine.Resume
{
    public interface IResumeStore
    {
        /// <summary>Null when nothing is stored for the key.</summary>
        Task<ResumeState> LoadAsync(string key, CancellationToken cancel);
        Task SaveAsync(string key, ResumeState state, CancellationToken cancel);
        Task ClearAsync(string key, CancellationToken cancel);
    }

    public enum ResumeSourceMatch
    {
        Same,
        Different,
        Unknown
    }
}
