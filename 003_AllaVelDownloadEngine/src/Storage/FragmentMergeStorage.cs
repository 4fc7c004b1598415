using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine.Framework;

namespace AllaVel.DownloadEngine.Storage
{
    /// <summary>
    /// Sequential file growth without a bounded window: chunks write their bytes at their offsets
    /// into a fragment file ("{dest}.geziparts"), and a merger copies the covered prefix in order into
    /// the destination, which therefore only ever grows from its start. Length is the merged
    /// prefix; when it reaches the total the fragment file is deleted.
    /// </summary>
    public sealed class FragmentMergeStorage : IChunkStorage, IDisposable
    {
        private const int CopyBlock = 1 << 20;

        private readonly string _path;
        private readonly string _partsPath;
        private readonly long _total;
        private readonly FileStream _dest;
        private readonly FileStream _parts;
        private readonly ChunkWriteLedger _ledger = new ChunkWriteLedger(64 * 1024);
        private readonly object _gate = new object();
        private readonly SemaphoreSlim _mergeLock = new SemaphoreSlim(1, 1);
        private long _merged;
        private bool _disposed;

        /// <summary>
        /// On resume, the destination's bytes up to resumeOffset (and its length) are kept as the
        /// merged prefix; otherwise both files start empty.
        /// </summary>
        public FragmentMergeStorage(string filename, long totalBytes, bool resuming, long resumeOffset)
        {
            _path = filename;
            _partsPath = filename + PartsPaths.PartsSuffix;
            _total = totalBytes > 0 ? totalBytes : 0;
            _dest = SafeFileStream.Open(filename, resuming ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.None);
            _parts = SafeFileStream.Open(_partsPath, resuming ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.RandomAccess);
            long keep = resuming ? Math.Min(_dest.Length, resumeOffset >= 0 ? resumeOffset : 0) : 0;
            if (_dest.Length != keep) _dest.SetLength(keep);
            _merged = keep;
            TrustedPrefix = keep;
            if (keep > 0) _ledger.Record(0, (int)Math.Min(int.MaxValue, keep));
        }

        public string Name => "fragment-merge";

        /// <summary>Bytes merged into the destination, all from offset 0.</summary>
        public long Length => Interlocked.Read(ref _merged);

        /// <summary>The prefix that was already merged when this storage opened.</summary>
        public long TrustedPrefix { get; }

        /// <summary>Bytes written as fragments but not merged yet.</summary>
        public long UnmergedBytes
        {
            get
            {
                long merged = Length, sum = 0;
                foreach (ByteRange r in _ledger.Snapshot())
                {
                    if (r.End < merged) continue;
                    sum += r.End - Math.Max(r.Start, merged) + 1;
                }
                return sum;
            }
        }

        public Task WriteAsync(long position, byte[] bytes, int length, bool fireAndForget = true)
        {
            if (length <= 0) return Task.CompletedTask;
            if (position + length > Length)
            {
                RandomAccess.Write(_parts.SafeFileHandle, new ReadOnlySpan<byte>(bytes, 0, length), position);
                _ledger.Record(position, length);
            }
            return MergeAsync();
        }

        public async Task<bool> FlushAsync(bool force = false)
        {
            await MergeAsync().ConfigureAwait(false);
            lock (_gate) { if (!_disposed) _dest.Flush(force); }
            return true;
        }

        private async Task MergeAsync()
        {
            if (!await _mergeLock.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                long merged = Length;
                long coveredTo = merged;
                foreach (ByteRange r in _ledger.Snapshot())
                {
                    if (r.Start > coveredTo) break;
                    if (r.End + 1 > coveredTo) coveredTo = r.End + 1;
                }
                if (coveredTo <= merged) return;
                byte[] buffer = ByteArrayPool.Rent(CopyBlock);
                try
                {
                    while (merged < coveredTo)
                    {
                        int n = (int)Math.Min(CopyBlock, coveredTo - merged);
                        int read = RandomAccess.Read(_parts.SafeFileHandle, new Span<byte>(buffer, 0, n), merged);
                        if (read <= 0) break;
                        lock (_gate)
                        {
                            if (_disposed) return;
                            RandomAccess.Write(_dest.SafeFileHandle, new ReadOnlySpan<byte>(buffer, 0, read), merged);
                        }
                        merged += read;
                        Interlocked.Exchange(ref _merged, merged);
                    }
                }
                finally
                {
                    ByteArrayPool.Return(buffer);
                }
            }
            finally
            {
                _mergeLock.Release();
            }
        }

        public Stream OpenRead()
        {
            return new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public void EnsureLength(long totalBytes)
        {
            // The destination only grows by merging; preallocating it would hide the merged prefix.
        }

        public void WriteBypass(long position, byte[] bytes, int length)
        {
            WriteAsync(position, bytes, length, false).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                try { _dest.Flush(true); } catch { }
                _dest.Dispose();
                _parts.Dispose();
            }
            if (_total > 0 && Length >= _total)
            {
                try { File.Delete(_partsPath); } catch { }
            }
        }
    }
}
