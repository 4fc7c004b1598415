using System;
using System.IO;
using System.Threading;

namespace AllaVel.DownloadEngine.Framework
{
    public enum DownloadStatus
    {
        None = 0,
        Running,
        Paused,
        Stopped,
        Completed,
        Failed
    }

    public class DownloadStartedEventArgs : EventArgs
    {
        public DownloadStartedEventArgs(string fileName, long totalBytes)
        {
            FileName = fileName;
            TotalBytesToReceive = totalBytes;
        }

        public string FileName { get; }
        public long TotalBytesToReceive { get; }
    }

    /// <summary>
    /// Progress of one chunk (raised by ChunkDownloader) or of the whole
    /// download (raised by the service).
    /// </summary>
    public class DownloadProgressChangedEventArgs : EventArgs
    {
        public long TotalBytesToReceive { get; set; }
        public long ReceivedBytesSize { get; set; }
        /// <summary>Bytes per second since the previous report.</summary>
        public double BytesPerSecondSpeed { get; set; }
        /// <summary>Smoothed speed for display.</summary>
        public double DisplaySpeed { get; set; }
        public string Phase { get; set; }
        public int ActiveChunks { get; set; }
    }

    /// <summary>
    /// A flush that could not drain the write queue in time.
    /// </summary>
    public sealed class FlushTimeoutException : IOException
    {
        public FlushTimeoutException(string message) : base(message) { }
    }
}
