/*
 * Funnels positional writes from many callers into one file or MemoryStream. A caller either
 * writes at once or enqueues a pooled copy. KickWriter ensures at most one DrainQueue task runs,
 * guarded by _writerRunning under _queueGate. Every actual write goes through WriteAt under
 * _writeGate, which also guards Length, SetLength, the disk flush and closing. The first write
 * failure is stored and rethrown to later callers as IOException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine.Framework.Extensions.Logging;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// Positional writes from many chunks into one file (or one memory buffer). WriteAsync copies
    /// the caller's bytes into a queue that a single writer drains in batches sorted by offset.
    /// The file is opened without truncation, so a resumed download keeps its bytes. PauseWrites
    /// holds the writer; accepted bytes wait in the queue until ResumeWrites.
    /// </summary>
    public class ConcurrentStream : IDisposable
    {
        private const int FlushTimeoutMs = 60000;

        private readonly FileStream _file;
        private readonly MemoryStream _memory;
        private readonly long _maxMemory;
        private readonly ILogger _logger;
        private readonly object _queueGate = new object();
        private readonly object _writeGate = new object();
        private readonly Queue<Pending> _queue = new Queue<Pending>();
        /// <summary>
        /// Counts bytes accepted but not yet written and is compared with _maxMemory for
        /// back-pressure; it is read with Interlocked because the writer lowers it outside
        /// _queueGate.
        /// </summary>
        private long _queuedBytes;
        private bool _writerRunning;
        private volatile bool _paused;
        private volatile bool _disposed;
        /// <summary>
        /// The first write failure; once it is set, CanWrite is false and WriteAsync and FlushAsync
        /// throw.
        /// </summary>
        private Exception _fault;

        private struct Pending
        {
            public long Position;
            public byte[] Bytes;
        }

        /// <summary>In-memory storage.</summary>
        public ConcurrentStream(long maxMemoryBufferBytes, ILogger logger)
        {
            _memory = new MemoryStream();
            _maxMemory = maxMemoryBufferBytes;
            _logger = logger;
        }

        /// <summary>File storage. initSize above 0 sets the file to that length.</summary>
        public ConcurrentStream(string filename, long initSize, long maxMemoryBufferBytes, ILogger logger)
        {
            Path = filename;
            _maxMemory = maxMemoryBufferBytes;
            _logger = logger;
            _file = SafeFileStream.Open(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.Asynchronous | FileOptions.RandomAccess);
            // The length changes only when it differs, so a resumed file of the right size is left
            // alone; an initSize of 0 or less keeps the existing length.
            if (initSize > 0 && _file.Length != initSize) _file.SetLength(initSize);
        }

        public string Path { get; }

        public int BatchMaxCount { get; set; } = 64;

        public long BatchMaxBytes { get; set; } = 16L * 1024 * 1024;

        public bool CanWrite => !_disposed && _fault == null;

        public long Length
        {
            get
            {
                lock (_writeGate)
                {
                    if (_file != null) return _file.Length;
                    return _memory.Length;
                }
            }
        }

        /// <summary>
        /// The caller's bytes are copied before any await, so the caller's buffer may be reused
        /// once this yields. With fireAndForget false the copy is written at once on the caller's
        /// thread and returned to the pool; otherwise the queue owns it until DrainQueue returns
        /// it.
        /// </summary>
        public async Task WriteAsync(long position, byte[] bytes, int length, bool fireAndForget)
        {
            if (length <= 0 || bytes == null) return;
            ThrowIfFaulted();
            if (_disposed) throw new ObjectDisposedException(nameof(ConcurrentStream));
            byte[] copy = ByteArrayPool.Rent(length);
            Buffer.BlockCopy(bytes, 0, copy, 0, length);
            if (!fireAndForget)
            {
                try { WriteAt(position, copy, length); }
                finally { ByteArrayPool.Return(copy); }
                return;
            }
            // Back-pressure: with a memory cap, a writer that outruns the disk waits here.
            while (_maxMemory > 0 && Interlocked.Read(ref _queuedBytes) > _maxMemory && !_paused && !_disposed)
            {
                ThrowIfFaulted();
                await Task.Delay(5).ConfigureAwait(false);
            }
            // While paused or disposed the memory cap is not enforced, so the queue keeps
            // accepting bytes and can grow past _maxMemory.
            lock (_queueGate)
            {
                _queue.Enqueue(new Pending { Position = position, Bytes = copy });
                _queuedBytes += length;
            }
            // Kicking after the enqueue means the item is picked up either by a writer already
            // running or by a new one.
            KickWriter();
        }

        /// <summary>
        /// Waits until the queue is written. False when writes are paused (nothing drains), true
        /// when drained; past the time limit a forced flush throws FlushTimeoutException.
        /// </summary>
        public async Task<bool> FlushAsync(bool force)
        {
            // Polls every 5 ms; the queue counts as drained only when it is empty and no writer is
            // busy, since a writer may still hold a dequeued batch.
            var clock = Stopwatch.StartNew();
            while (true)
            {
                ThrowIfFaulted();
                bool empty;
                lock (_queueGate) { empty = _queue.Count == 0 && !_writerRunning; }
                if (empty) break;
                // Paused writes never drain, so waiting would only run into the timeout.
                if (_paused) return false;
                KickWriter();
                if (clock.ElapsedMilliseconds > FlushTimeoutMs)
                {
                    if (force) throw new FlushTimeoutException("写队列 " + FlushTimeoutMs / 1000 + " 秒内没有排空（剩 " + Interlocked.Read(ref _queuedBytes) + " 字节）");
                    return false;
                }
                await Task.Delay(5).ConfigureAwait(false);
            }
            // Only a forced flush pushes the file through to the disk; an unforced one only waits
            // for the queue.
            if (_file != null && force)
            {
                lock (_writeGate) { _file.Flush(true); }
            }
            return true;
        }

        /// <summary>
        /// Takes effect between items: DrainQueue stops dequeuing, finishes the batch it holds and
        /// exits, leaving the rest queued until ResumeWrites kicks it again.
        /// </summary>
        public void PauseWrites()
        {
            _paused = true;
        }

        public void ResumeWrites()
        {
            _paused = false;
            KickWriter();
        }

        public void SetLength(long length)
        {
            lock (_writeGate)
            {
                if (_file != null) _file.SetLength(length);
                else _memory.SetLength(length);
            }
        }

        public Stream OpenRead()
        {
            if (_file == null)
            {
                // Memory storage is read from a copy taken under the write lock, so later writes
                // do not show in the returned stream.
                lock (_writeGate) { return new MemoryStream(_memory.ToArray(), false); }
            }
            return new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        private void KickWriter()
        {
            lock (_queueGate)
            {
                // The check and the flag are set under one lock, so two callers cannot start two
                // writers.
                if (_writerRunning || _paused || _queue.Count == 0) return;
                _writerRunning = true;
            }
            Task.Run(DrainQueue);
        }

        private void DrainQueue()
        {
            try
            {
                while (true)
                {
                    var batch = new List<Pending>();
                    lock (_queueGate)
                    {
                        long bytes = 0;
                        // Zero or negative settings fall back to 64 items. A BatchMaxBytes of zero
                        // or less removes the byte limit, and because the check runs before adding
                        // an item, a batch can exceed BatchMaxBytes by its last item.
                        int maxCount = BatchMaxCount > 0 ? BatchMaxCount : 64;
                        while (_queue.Count > 0 && !_paused && batch.Count < maxCount
                               && (BatchMaxBytes <= 0 || bytes < BatchMaxBytes))
                        {
                            Pending p = _queue.Dequeue();
                            bytes += p.Bytes.Length;
                            batch.Add(p);
                        }
                        // _writerRunning is cleared under the same lock that guards the queue, so
                        // anything enqueued after this finds no writer and starts a new one.
                        if (batch.Count == 0)
                        {
                            _writerRunning = false;
                            return;
                        }
                    }
                    // Sorted by offset, so a batch goes to disk in one sweep.
                    batch.Sort((a, b) => a.Position.CompareTo(b.Position));
                    foreach (Pending p in batch)
                    {
                        try
                        {
                            // After a fault the remaining items are still dequeued and their
                            // buffers returned, but they are not written.
                            if (_fault == null) WriteAt(p.Position, p.Bytes, p.Bytes.Length);
                        }
                        catch (Exception ex)
                        {
                            _fault = ex;
                            _logger?.LogError(ex, "共享文件写盘失败");
                        }
                        finally
                        {
                            // The queued count is lowered and the buffer returned whether the
                            // write ran, failed or was skipped.
                            Interlocked.Add(ref _queuedBytes, -p.Bytes.Length);
                            ByteArrayPool.Return(p.Bytes);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure outside a single write also ends the writer and faults the stream.
                _fault = ex;
                lock (_queueGate) { _writerRunning = false; }
            }
        }

        private void WriteAt(long position, byte[] bytes, int length)
        {
            lock (_writeGate)
            {
                if (_file != null)
                {
                    // RandomAccess.Write takes the offset itself and leaves the FileStream
                    // position alone, so writes at different offsets need no seek.
                    RandomAccess.Write(_file.SafeFileHandle, new ReadOnlySpan<byte>(bytes, 0, length), position);
                }
                else
                {
                    // Memory writes rely on the shared Position, which is why they stay under
                    // _writeGate; writing past the end grows the stream and fills the hole with
                    // zeros.
                    _memory.Position = position;
                    _memory.Write(bytes, 0, length);
                }
            }
        }

        private void ThrowIfFaulted()
        {
            Exception fault = _fault;
            if (fault != null) throw new IOException("写盘失败：" + fault.Message, fault);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Lifting the pause lets queued bytes drain before closing. The flush is unforced and
            // its errors are swallowed, so Dispose may wait up to FlushTimeoutMs but does not
            // throw from it.
            _paused = false;
            // What was accepted is written before the file closes.
            try { FlushAsync(false).GetAwaiter().GetResult(); } catch { }
            // Set only after the drain, so writes still queued finish against an open file.
            _disposed = true;
            lock (_writeGate)
            {
                try { _file?.Flush(true); } catch { }
                _file?.Dispose();
            }
        }
    }
}
