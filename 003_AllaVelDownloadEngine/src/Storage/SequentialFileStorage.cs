/*
 * Accepts chunk writes arriving out of order and turns them into strictly sequential file writes.
 * Each WriteAsync copies the caller's bytes into a pooled buffer and parks it in _pending, keyed
 * by file offset and limited by a byte window; TryFlushDrain then takes the contiguous run
 * starting exactly at _flushed, writes it at that offset and advances _flushed. _gate guards the
 * map, counters and flags, _fileGate guards the stream position and writes, and the drain writes
 * without holding _gate so producers can keep queueing. Producers refused by the window wait on
 * _spaceSignal, which the drain releases after each batch; FlushAsync polls the drain until the
 * window empties or stalls, and Dispose stops everything and returns the buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine.Framework;

namespace AllaVel.DownloadEngine.Storage
{
    /// <summary>
    /// 顺序落盘存储 / Bandizip/WinArc 核心思想：请求非连续；数据按文件偏移顺序直写。
    /// 它只维护有界的内存乱序窗口，绝不退回 full-file RandomRange。
    /// </summary>
    public sealed class SequentialFileStorage : IChunkStorage, IDisposable
    {
        // 默认窗口：只缓存逻辑落盘点之前的一段字节。它用于吸收调度抖动；只要下一个
        // 偏移已经补齐，后续整段乱序数据会立刻沿文件流顺序 flush，绝不扩展成文件大小。
        public const long DefaultWindowBytes = 32L << 20;

        /// <summary>
        /// Guards _pending, _pendingBytes, _flushed, _flushBusy, _fault and _disposed; when both
        /// locks are needed it is always taken before _fileGate.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>Guards the stream's position and writes; taken inside _gate, never the other way.</summary>
        private readonly object _fileGate = new object();
        /// <summary>
        /// Queued blocks keyed by start offset; sorted keys let the stale scan stop at the first
        /// key at or past _flushed, and each buffer is owned by this map until it is written or
        /// discarded.
        /// </summary>
        private readonly SortedDictionary<long, byte[]> _pending = new SortedDictionary<long, byte[]>();
        /// <summary>
        /// Starts at zero and accumulates releases, so a waiter may wake on an old release;
        /// WriteAsync just re-checks the window in its loop.
        /// </summary>
        private readonly SemaphoreSlim _spaceSignal = new SemaphoreSlim(0, int.MaxValue);
        // 落盘流：只写，按单调递增的偏移顺序写入。
        private readonly FileStream _file;
        private readonly string _path;
        private readonly long _maxWindowBytes;
        private readonly long _totalBytes;
        /// <summary>
        /// Next file offset the drain will write; everything below it is on disk or was kept on
        /// resume. Only the drain and the constructor set it.
        /// </summary>
        private long _flushed;
        /// <summary>
        /// Sum of queued block lengths; capped by _maxWindowBytes except for the blocks the
        /// admission rule always lets in.
        /// </summary>
        private long _pendingBytes;
        // _flushBusy / _fault 由 _gate 保护。
        private bool _disposed;
        private bool _flushBusy;
        private Exception _fault;
        // 一次出队写循环最多摘取连续窗口的这么多字节，然后放开 _gate 再落盘，
        // 让继续入队的请求线程有机会进入。
        private const int FlushBatchBytes = 4 << 20;

        /// <summary>
        /// With a blank filename no stream is opened and TryFlushDrain returns at once, so accepted
        /// data just stays in the window.
        /// </summary>
        public SequentialFileStorage(string filename, long totalBytes, long maxWindowBytes = 0, bool preserveExisting = false, long preserveFromOffset = -1)
        {
            _path = filename;
            // Zero or negative window sizes fall back to the 32 MiB default.
            _maxWindowBytes = maxWindowBytes > 0 ? maxWindowBytes : DefaultWindowBytes;
            _totalBytes = totalBytes > 0 ? totalBytes : 0;
            if (string.IsNullOrWhiteSpace(filename))
            {
                _file = null;
                return;
            }
            if (preserveExisting)
            {
                // 续传：已落盘的前缀原样保留并继续往后写。磁盘长度取"文件实际长度"与
                // 续传时记录的已完成偏移两者较小值：文件被外部缩短过就从实际长度之后补，
                // 文件超长（计划大小变小）则截断多余尾巴。记录的偏移当作"下一个要写的
                // 逻辑起点"，SetLength 只在长度确实不等时执行。
                //
                // preserveFromOffset：preallocation 会提前把 EOF 推到 totalBytes，
                // 实际长度不代表已落盘了多少。真正完成过的范围由调用方传入；
                // 此时以它为准再把文件修剪到该偏移。
                _file = SafeFileStream.Open(filename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read | FileShare.Delete, 1 << 20, FileOptions.SequentialScan);
                // Example: totalBytes 100, file length 120 after an earlier run: the file is cut
                // to 100; with preserveFromOffset 40 it is then trimmed to 40 and writing resumes
                // at 40. An offset at or beyond the actual length is ignored, so _flushed never
                // claims bytes the file lacks.
                long actual = _file.Length;
                if (totalBytes > 0 && actual > totalBytes)
                {
                    _file.SetLength(totalBytes);
                    actual = totalBytes;
                }
                long resumeFrom = actual;
                if (preserveFromOffset >= 0 && preserveFromOffset < resumeFrom)
                {
                    resumeFrom = preserveFromOffset;
                }
                // _flushed is set before trimming, so even if SetLength fails below, the drain
                // still starts writing at resumeFrom.
                _flushed = resumeFrom;
                try
                {
                    if (_file.Length != resumeFrom)
                    {
                        _file.SetLength(resumeFrom);
                    }
                }
                catch (Exception)
                {
                    // 长度修整失败不致命：后续 WriteAsync 会覆盖写回去。
                }
            }
            else
            {
                // FileMode.Create truncates any existing file, and _flushed stays 0.
                _file = SafeFileStream.Open(filename, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete, 1 << 20, FileOptions.SequentialScan);
            }
        }

        public string Name { get { return "sequential"; } }

        /// <summary>
        /// Read without _gate, so the value can be stale by the time a write starts.
        /// </summary>
        public bool CanWrite { get { return !_disposed && _fault == null; } }

        /// <summary>已按文件偏移顺序落盘（flush）到底层流的字节长度。</summary>
        public long Length { get { lock (_gate) { return _flushed; } } }

        /// <summary>待写字节数：请求到达但尚未补齐前缀、暂时留在有界内存窗口里的数据。</summary>
        public long PendingBytes { get { lock (_gate) { return _pendingBytes; } } }

        /// <summary>
        /// Coverage is reported as the single range [0, _flushed-1] because everything below
        /// _flushed was written in order; bytes still in the window and WriteBypass data do not
        /// count.
        /// </summary>
        public CompletionAuditResult BuildCompletionAudit(long plannedBytes, IReadOnlyList<ByteRange> trustedRanges = null)
        {
            long flushed;
            lock (_gate)
            {
                flushed = _flushed;
            }
            // 文件长度以真正的 FileStream 为准（文件被清空/缩短时要能看见）。
            long actualLength = -1;
            try
            {
                lock (_gate)
                {
                    // A Length failure becomes -1 through the catch below, letting the audit see
                    // an unreadable file.
                    if (_file != null) actualLength = _file.Length;
                }
            }
            catch { actualLength = -1; }
            ByteRange[] covered;
            if (flushed > 0)
            {
                covered = new[] { new ByteRange(0L, flushed - 1L) };
            }
            else
            {
                covered = Array.Empty<ByteRange>();
            }
            return CompletionAudit.Evaluate(new CompletionAuditInput
            {
                PlannedBytes = plannedBytes,
                ActualFileLength = actualLength,
                CoverageAvailable = true,
                CoverageOverflowed = false,
                CoveredRanges = covered,
                TrustedRanges = trustedRanges
            });
        }

        public async Task WriteAsync(long position, byte[] bytes, int length, bool fireAndForget = true)
        {
            // 接口契约：bytes/length 归调用方所有，函数返回后即被复用。
            // 本方法会把数据真正落盘（入队写线程），绝不能直接持有调用方的 buffer——
            // 所以先拷进池化缓冲再入队；调用方可以立刻把 buffer 还池或复用。
            // 落盘写线程用完后归还池化缓冲。
            if (length <= 0) return;
            // The caller's buffer may be reused as soon as this returns, so the data is copied
            // into a pooled buffer first.
            byte[] copy = ByteArrayPool.Rent(length);
            bool handedOff = false;
            try
            {
                Buffer.BlockCopy(bytes, 0, copy, 0, length);
                while (true)
                {
                    bool accepted = false;
                    lock (_gate)
                    {
                        if (_disposed) return;
                        if (_fault != null) throw new IOException("顺序落盘已失败：" + _fault.Message, _fault);
                        // A range entirely below _flushed is already on disk and is dropped
                        // without error; the finally returns the copy.
                        if (position + length <= _flushed) return;
                        // Example: _flushed 1000, position 900, length 300: trim is 100, so 200
                        // bytes are queued at 1000.
                        if (position < _flushed)
                        {
                            // 接口契约里虽然暂不支持重叠覆盖，但实现不能因为意外重叠就继续灌入有界窗口；
                            // 只保留落盘点之后的非重叠部分。
                            int trim = (int)(_flushed - position);
                            position += trim;
                            length -= trim;
                            if (length <= 0) return;
                            byte[] trimmed = ByteArrayPool.Rent(length);
                            Buffer.BlockCopy(copy, trim, trimmed, 0, length);
                            ByteArrayPool.Return(copy);
                            copy = trimmed;
                        }
                        // Admitted if it fits the window, if the window is empty (so a block
                        // larger than the window still gets in), or if it starts at _flushed; the
                        // block the drain needs next is never refused, otherwise a window full of
                        // later blocks would wait forever.
                        if (_pendingBytes + length <= _maxWindowBytes || _pendingBytes == 0 || position == _flushed)
                        {
                            // A second block at the same offset replaces the first, whose bytes
                            // and buffer are released.
                            if (_pending.TryGetValue(position, out byte[] replaced))
                            {
                                _pendingBytes -= replaced.Length;
                                ByteArrayPool.Return(replaced);
                            }
                            _pending[position] = copy;
                            _pendingBytes += length;
                            accepted = true;
                            handedOff = true;
                        }
                    }
                    if (accepted) break;

                    // 长时间背压是预期内的（下载比写盘快）：等落盘腾出窗口后重试。
                    await _spaceSignal.WaitAsync(200).ConfigureAwait(false);
                }

                // If another thread is already draining this returns at once; that drainer, or its
                // re-check in finally, picks the block up.
                TryFlushDrain();
                if (!fireAndForget)
                {
                    // FlushAsync can give up after a stall, so this wait does not guarantee the
                    // block was written.
                    await FlushAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                // The copy goes back to the pool only if it never entered _pending: dispose, a
                // fault, an already-flushed range, or an exception.
                if (!handedOff) ByteArrayPool.Return(copy);
            }
        }

        /// <summary>
        /// 出队写线程：持有 _flushBusy 期间把当前逻辑偏移已补齐的连续窗口
        /// 顺序写入底层文件流。落盘本身不持 _gate（状态推进在写完之后一次性
        /// 做），所以不会阻塞继续入队的请求线程；有界水位由 _pendingBytes 在摘取/释放处扣除。
        /// </summary>
        private void TryFlushDrain()
        {
            // No stream (blank filename): nothing is ever drained.
            if (_file == null) return;

            // 出队写线程身份互斥：同一时刻只允许一个线程摘取并落盘，用 _flushBusy 标志实现。
            lock (_gate)
            {
                if (_flushBusy) return;
                // Claimed under _gate so exactly one thread drains; the flag is cleared in
                // finally.
                _flushBusy = true;
            }

            try
            {
                while (true)
                {
                    // 每轮最多摘取 FlushBatchBytes 的连续窗口，然后放开 _gate 再落盘。
                    long start;
                    long total = 0;
                    List<byte[]> flushable = null;
                    lock (_gate)
                    {
                        if (_fault != null || _disposed) return;
                        start = _flushed;
                        long next = _flushed;
                        long budget = FlushBatchBytes;
                        // Example: _flushed 0 and blocks at 0 (1 MiB), 1 MiB (1 MiB) and 3 MiB:
                        // the first two are taken and the gap at 2 MiB stops the batch. The budget
                        // is checked before each block, so a batch can run past 4 MiB by its last
                        // block.
                        while (budget > 0 && _pending.TryGetValue(next, out byte[] buffer))
                        {
                            _pending.Remove(next);
                            _pendingBytes -= buffer.Length;
                            (flushable ?? (flushable = new List<byte[]>(8))).Add(buffer);
                            next += buffer.Length;
                            total += buffer.Length;
                            budget -= buffer.Length;
                        }
                    }
                    // Nothing contiguous at _flushed: stop; finally checks once more for a block
                    // that arrived meanwhile.
                    if (flushable == null) return;

                    // 逻辑偏移必须严格单调：每个窗口只能落在 start 锁定的逻辑偏移处。
                    try
                    {
                        lock (_fileGate)
                        {
                            // Seeks every batch because EnsureLength and WriteBypass move the
                            // shared stream position.
                            _file.Seek(start, SeekOrigin.Begin);
                            for (int i = 0; i < flushable.Count; i++)
                            {
                                _file.Write(flushable[i], 0, flushable[i].Length);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The recorded fault makes CanWrite false and every later WriteAsync
                        // throw; the exception itself propagates to whoever called the drain.
                        lock (_gate) { _fault = ex; }
                        throw new IOException("顺序落盘写盘失败：" + ex.Message, ex);
                    }

                    // 推进 _flushed，丢弃已被落盘覆盖的待写块，并把写完的缓冲归还内存池。
                    lock (_gate)
                    {
                        // Advanced only after the batch is fully written, so Length never reports
                        // bytes that are not yet in the stream.
                        _flushed = start + total;
                        // Blocks starting below the new flush point can never be reached by the
                        // drain. They are dropped so they stop holding window space.
                        if (_pending.Count > 0)
                        {
                            List<long> stale = null;
                            foreach (KeyValuePair<long, byte[]> item in _pending)
                            {
                                if (item.Key >= _flushed) break;   // 按键有序，后面的都在落盘点之后
                                if (stale == null) stale = new List<long>();
                                stale.Add(item.Key);
                            }
                            if (stale != null)
                            {
                                for (int i = 0; i < stale.Count; i++)
                                {
                                    if (_pending.TryGetValue(stale[i], out byte[] buffer))
                                    {
                                        _pending.Remove(stale[i]);
                                        _pendingBytes -= buffer.Length;
                                        // A block that straddles _flushed keeps its part past it, queued at
                                        // _flushed, unless the block already there reaches as far.
                                        int keep = (int)(stale[i] + buffer.Length - _flushed);
                                        if (keep > 0 && (!_pending.TryGetValue(_flushed, out byte[] have) || have.Length < keep))
                                        {
                                            byte[] rest = ByteArrayPool.Rent(keep);
                                            Buffer.BlockCopy(buffer, buffer.Length - keep, rest, 0, keep);
                                            if (have != null) { _pendingBytes -= have.Length; ByteArrayPool.Return(have); }
                                            _pending[_flushed] = rest;
                                            _pendingBytes += keep;
                                        }
                                        ByteArrayPool.Return(buffer);
                                    }
                                }
                            }
                        }
                        // Written buffers are returned only after the batch, since the stream
                        // write used them outside the lock.
                        for (int i = 0; i < flushable.Count; i++)
                        {
                            ByteArrayPool.Return(flushable[i]);
                        }
                    }

                    // 通知被背压阻塞的请求线程：水位下降了。计数已满时忽略。
                    try
                    {
                        // One release per batch wakes at most one waiting producer; more wake on
                        // later batches or their 200 ms timeout.
                        _spaceSignal.Release();
                    }
                    catch (SemaphoreFullException) { }
                }
            }
            finally
            {
                bool more;
                lock (_gate)
                {
                    _flushBusy = false;
                    // A block queued at _flushed after the last look found nothing was turned away
                    // by the flag, so this drainer takes it.
                    more = _fault == null && !_disposed && _pending.ContainsKey(_flushed);
                }
                // 落盘线程退出后再通知一次，让等待窗口的请求线程尽快重新检查。
                try
                {
                    _spaceSignal.Release();
                }
                catch (SemaphoreFullException) { }
                // Recursion only happens when a block at _flushed is waiting, and each call either
                // writes it or finds it gone.
                if (more) TryFlushDrain();
            }
        }

        /// <summary>把底层流长度预分配到 totalBytes（保留断点文件为[0,totalBytes)）。</summary>
        public void EnsureLength(long totalBytes)
        {
            // Only grows the file; a stream already at least totalBytes long is left alone.
            if (totalBytes <= 0) return;
            lock (_gate) lock (_fileGate)
            {
                if (_disposed || _file == null) return;
                if (_file.Length >= totalBytes) return;
                try
                {
                    _file.SetLength(totalBytes);
                    // SetLength can leave the position elsewhere, so it is moved back to _flushed.
                    _file.Seek(_flushed, SeekOrigin.Begin);
                }
                catch (Exception ex)
                {
                    // A failed preallocation faults the whole storage, not just this call.
                    _fault = ex;
                    throw new IOException("预分配文件长度失败：" + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// 旁路写：在指定偏移同步写入并 flush，不推进 _flushed；写完后把流位置
        /// 恢复到写游标处。整段都在写游标之前（已落盘）的区间直接忽略。
        /// </summary>
        public void WriteBypass(long position, byte[] bytes, int length)
        {
            // Holds both locks for the whole write, so it never interleaves with a drain batch.
            if (length <= 0 || bytes == null) return;
            lock (_gate) lock (_fileGate)
            {
                if (_disposed || _file == null) return;
                if (_fault != null) return;
                if (position < 0) return;
                // A range only partly below _flushed is still written whole, including its
                // already-flushed prefix; _flushed is not moved, so queued blocks covering the
                // same bytes later overwrite it.
                if (position + length <= _flushed) return;  // 已经落盘的区间：忽略
                long saved = _flushed;
                try
                {
                    _file.Seek(position, SeekOrigin.Begin);
                    _file.Write(bytes, 0, length);
                    _file.Flush();
                }
                catch (Exception ex)
                {
                    _fault = ex;
                    throw new IOException("旁路写盘失败：" + ex.Message, ex);
                }
                finally
                {
                    // Puts the position back at _flushed; seek errors here are ignored.
                    try { _file.Seek(saved, SeekOrigin.Begin); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns true only if the window is empty afterwards; e.g. with 4 MiB stuck because the
        /// block at _flushed never arrives, pending stays equal for 20 rounds of 5 ms and the
        /// method returns false after about 100 ms.
        /// </summary>
        public async Task<bool> FlushAsync(bool force = false)
        {
            // force 参数保持接口兼容：没有落盘微批可强制，语义等同于等机会落盘。
            long lastPending = -1;
            int idleRounds = 0;
            while (true)
            {
                TryFlushDrain();
                long pending;
                lock (_gate) { pending = _pendingBytes; }
                if (pending == 0) break;
                // 有界回退：水位长时间卡住时别永远等，最多等约 100ms
                // 后交由上层判定（Dispose 仍会在 _disposed 后清空窗口）。
                if (pending == lastPending)
                {
                    idleRounds++;
                    if (idleRounds >= 20) break;   // 5ms * 20 = 100ms
                }
                else
                {
                    idleRounds = 0;
                    lastPending = pending;
                }
                await Task.Delay(5).ConfigureAwait(false);
            }
            // Flush(true) pushes what the drain has written to disk, even when the window is not
            // empty.
            if (_file != null) lock (_fileGate) _file.Flush(true);
            lock (_gate)
            {
                return _pendingBytes == 0;
            }
        }

        /// <summary>
        /// Opens a separate read stream whose share flags allow this instance's writer to keep the
        /// file open; a missing file reads as empty.
        /// </summary>
        public Stream OpenRead()
        {
            // 校验读的是落盘后的真实文件流（支持 sparse 洞位 = 0）。
            if (string.IsNullOrWhiteSpace(_path) || !File.Exists(_path))
            {
                return new MemoryStream(Array.Empty<byte>(), false);
            }
            return SafeFileStream.Open(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20, FileOptions.SequentialScan);
        }

        public void Dispose()
        {
            // 先标记 _disposed（新的写入与落盘循环随之退出），再关流并归还窗口里的缓冲。
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            // With _disposed already set, the drain returns at its first check without writing, so
            // data still in the window is never written; it is only returned to the pool below.
            try { TryFlushDrain(); } catch { }
            if (_file != null)
            {
                try { _file.Flush(true); } catch { }
                try { _file.Dispose(); } catch { }
            }
            lock (_gate)
            {
                foreach (KeyValuePair<long, byte[]> item in _pending)
                {
                    ByteArrayPool.Return(item.Value);
                }
                _pending.Clear();
                _pendingBytes = 0;
            }
        }
    }
}
