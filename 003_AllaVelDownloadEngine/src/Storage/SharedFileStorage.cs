/*
 * Adapts ConcurrentStream to IChunkStorage: most calls forward to _inner, either in memory only or
 * backed by a file. WriteAsync also records each completed write in a ChunkWriteLedger, so
 * BuildCompletionAudit can report the written ranges and whether the ledger overflowed.
 * WriteBypass writes synchronously through the stream and skips the ledger, and EnsureLength
 * swallows its errors.
 */
using System;
using System.IO;
using AllaVel.DownloadEngine.Framework;
using AllaVel.DownloadEngine.Framework.Extensions.Logging;

namespace AllaVel.DownloadEngine.Storage
{
    /// <summary>
    /// 共享文件存储：适配器，把 Framework.ConcurrentStream 包装成 IChunkStorage。
    /// </summary>
    public sealed class SharedFileStorage : IChunkStorage, IDisposable
    {
        private readonly ConcurrentStream _inner;
        private long _totalBytes;
        private bool _disposed;
        private readonly ChunkWriteLedger _ledger = new ChunkWriteLedger(16 * 1024);
        /// <summary>
        /// Serializes EnsureLength calls only; nothing else takes it.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>纯内存兜底：不落盘。</summary>
        public SharedFileStorage(long maxMemoryBufferBytes = 0, ILogger logger = null)
        {
            _inner = new ConcurrentStream(maxMemoryBufferBytes, logger);
            _totalBytes = 0;
        }

        /// <summary>落盘模式（共享文件）。</summary>
        public SharedFileStorage(string filename, long initSize, long maxMemoryBufferBytes = 0, ILogger logger = null, int batchMaxCount = 0, long batchMaxBytes = 0)
        {
            _inner = new ConcurrentStream(filename, initSize, maxMemoryBufferBytes, logger);
            _totalBytes = initSize > 0 ? initSize : 0;
            // Batch limits override the ConcurrentStream defaults only when positive.
            if (batchMaxCount > 0) _inner.BatchMaxCount = batchMaxCount;
            if (batchMaxBytes > 0) _inner.BatchMaxBytes = batchMaxBytes;
        }

        public string Name { get { return "shared"; } }

        public bool CanWrite { get { return !_disposed && _inner.CanWrite; } }

        public long Length { get { return _inner.Length; } }

        public ChunkWriteLedger Ledger { get { return _ledger; } }

        public async System.Threading.Tasks.Task WriteAsync(long position, byte[] bytes, int length, bool fireAndForget = true)
        {
            await _inner.WriteAsync(position, bytes, length, fireAndForget).ConfigureAwait(false);
            // Recorded only after the inner write returns without throwing, so a failed write
            // leaves no ledger entry.
            _ledger.Record(position, length);
        }

        public CompletionAuditResult BuildCompletionAudit(long plannedBytes, System.Collections.Generic.IReadOnlyList<ByteRange> trustedRanges = null)
        {
            long actual = -1;
            // In memory-only mode the stream has no path and the actual length stays -1.
            if (!string.IsNullOrWhiteSpace(_inner.Path))
            {
                try { actual = _inner.Length; } catch { actual = -1; }
            }
            return CompletionAudit.Evaluate(new CompletionAuditInput
            {
                PlannedBytes = plannedBytes,
                ActualFileLength = actual,
                CoverageAvailable = true,
                CoverageOverflowed = _ledger.Overflowed,
                CoveredRanges = _ledger.Snapshot(),
                TrustedRanges = trustedRanges
            });
        }

        public System.Threading.Tasks.Task<bool> FlushAsync(bool force = false)
        {
            return _inner.FlushAsync(force);
        }

        public void PauseWrites()
        {
            _inner.PauseWrites();
        }

        public void ResumeWrites()
        {
            _inner.ResumeWrites();
        }

        public Stream OpenRead()
        {
            return _inner.OpenRead();
        }

        /// <summary>预分配落盘文件长度（保留断点文件为[0,totalBytes)）。</summary>
        public void EnsureLength(long totalBytes)
        {
            if (totalBytes <= 0) return;
            try
            {
                // Check and grow are done under _gate so two concurrent callers do not both call
                // SetLength; any failure is swallowed silently rather than faulting the storage.
                lock (_gate)
                {
                    if (_inner.Length >= totalBytes) return;
                    _inner.SetLength(totalBytes);
                }
            }
            catch { }
        }

        /// <summary>续传校验旁路写：同步等待落盘完成，不记入写入账本。</summary>
        public void WriteBypass(long position, byte[] bytes, int length)
        {
            if (length <= 0 || bytes == null) return;
            try
            {
                // 共享存储的落盘是异步入口；旁路写需同步等待落盘完成。
                _inner.WriteAsync(position, bytes, length, false).GetAwaiter().GetResult();
            }
            catch (Exception ex) { throw new IOException("旁路写盘失败：" + ex.Message, ex); }
        }

        public void Dispose()
        {
            // A second Dispose is a no-op; the flag is not synchronized.
            if (_disposed) return;
            _disposed = true;
            _inner.Dispose();
        }
    }
}
