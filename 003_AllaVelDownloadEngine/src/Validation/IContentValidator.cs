using System.Threading;
using System.Threading.Tasks;
using AllaVel.DownloadEngine.Transport;

namespace AllaVel.DownloadEngine.Validation
{
    /// <summary>
    /// Captures a resource identifier, guards ranged requests with it and verifies finished files.
    /// </summary>
    public interface IContentValidator
    {
        string Capture(ChunkResponse response);
        void Guard(ChunkRequest request, string validator);
        ChunkGuardResult GuardChunk(ChunkRequest request, ChunkResponse response);
        Task<VerifyOutcome> VerifyAsync(string path, HashExpectation expect, CancellationToken cancel);
    }

    public enum ChunkGuardResult
    {
        Ok,
        /// <summary>The server sent the whole (changed) file instead of the range.</summary>
        ResourceChanged,
        /// <summary>The range starts somewhere else than asked.</summary>
        StartMismatch
    }
}
