using System;
using System.IO;
using AllaVel.DownloadEngine.Framework.Extensions.Logging;
using AllaVel.DownloadEngine.Storage;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// What one download produces: the target, its size, the chunk table and the storage the
    /// chunks write into. The caller owns it and disposes it (which disposes the storage).
    /// </summary>
    public class DownloadPackage : IDisposable
    {
        public string FileName { get; set; }
        public long TotalFileSize { get; set; }
        public Chunk[] Chunks { get; set; }
        public IChunkStorage Storage { get; set; }
        public bool IsSupportDownloadInRange { get; set; } = true;
        public bool IsSaveComplete { get; set; }
        /// <summary>Positions of chunks that live outside Chunks (splits), kept by the service.</summary>
        public long ExtraReceivedBytes { get; set; }
        /// <summary>Text of the step in progress (probe, merge, flush, verify), null while downloading.</summary>
        public string Phase { get; set; }

        public bool InMemoryStream => string.IsNullOrWhiteSpace(FileName);

        public long ReceivedBytesSize
        {
            get
            {
                long sum = ExtraReceivedBytes;
                Chunk[] chunks = Chunks;
                if (chunks != null)
                    foreach (Chunk c in chunks)
                        if (c != null) sum += c.Position;
                return sum;
            }
        }

        /// <summary>Bytes the storage has on disk in file order (sequential modes), else its length.</summary>
        public long FlushedBytes => Storage != null ? Storage.Length : 0;

        /// <summary>
        /// Keeps every chunk position within 0..Length.
        /// </summary>
        public void Validate()
        {
            Chunk[] chunks = Chunks;
            if (chunks == null) return;
            foreach (Chunk c in chunks)
            {
                if (c == null) continue;
                if (c.Position < 0) c.Position = 0;
                if (c.Position > c.Length) c.Position = c.Length;
            }
        }

        /// <summary>
        /// Opens the storage for this package. A resumed download keeps the bytes already in the
        /// file; a fresh one starts from an empty (or preallocated) file.
        /// </summary>
        public void BuildStorage(bool reserveStorageSpace, long maxMemoryBufferBytes, ILogger logger,
            StorageMode mode, long sequentialWindowBytes, bool resuming, long resumeOffset,
            int batchMaxCount, long batchMaxBytes, bool fragmentMerge)
        {
            if (InMemoryStream)
            {
                Storage = new SharedFileStorage(maxMemoryBufferBytes, logger);
                return;
            }
            if (mode == StorageMode.Sequential)
            {
                if (fragmentMerge)
                    Storage = new FragmentMergeStorage(FileName, TotalFileSize, resuming, resumeOffset);
                else
                    Storage = new SequentialFileStorage(FileName, TotalFileSize, sequentialWindowBytes, resuming, resuming ? resumeOffset : -1);
                return;
            }
            if (!resuming && File.Exists(FileName) && !reserveStorageSpace)
            {
                // A stale file from an earlier run must not leave bytes past the new end.
                using (var stale = new FileStream(FileName, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { }
            }
            long initSize = reserveStorageSpace || resuming ? TotalFileSize : 0;
            Storage = new SharedFileStorage(FileName, initSize, maxMemoryBufferBytes, logger, batchMaxCount, batchMaxBytes);
        }

        public void Dispose()
        {
            IChunkStorage storage = Storage;
            Storage = null;
            (storage as IDisposable)?.Dispose();
        }
    }
}
