using System.IO;
using System.Threading.Tasks;

namespace AllaVel.DownloadEngine.Storage
{
    /// <summary>
    /// Where chunk bytes go. Positions are absolute file offsets; WriteAsync copies the caller's
    /// buffer before it returns.
    /// </summary>
    public interface IChunkStorage
    {
        string Name { get; }
        long Length { get; }
        Task WriteAsync(long position, byte[] bytes, int length, bool fireAndForget = true);
        /// <summary>True when everything accepted so far is written.</summary>
        Task<bool> FlushAsync(bool force = false);
        Stream OpenRead();
        void EnsureLength(long totalBytes);
        void WriteBypass(long position, byte[] bytes, int length);
    }

    public enum StorageMode
    {
        /// <summary>All chunks write into one file at their offsets.</summary>
        Shared = 0,
        /// <summary>Bytes reach the file in offset order through a bounded window.</summary>
        Sequential = 1
    }
}
