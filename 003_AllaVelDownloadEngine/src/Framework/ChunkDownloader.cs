/*
 * Downloads one chunk, which it shares with other threads. Download calls ReadOnceAsync until
 * Position covers Length. Each call opens one ranged connection from Start + Position to the
 * current End and checks the answer. ReadBodyAsync then streams blocks into storage at absolute
 * offsets through the global rate limiter and moves Position forward. Through the Chunk, other
 * threads may shrink End, ask for a reconnect or read the cooldown. The failure count resets
 * whenever a pass writes bytes. Retryable statuses past the limit leave the chunk unfinished in a
 * 30-second cooldown; transport errors past the limit are rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine.Framework.Extensions.Logging;
using AllaVel.DownloadEngine.Storage;
using AllaVel.DownloadEngine.Transport;
using AllaVel.DownloadEngine.Validation;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// Downloads one chunk with ranged GETs: writes each block at its absolute offset, never past
    /// the chunk's (possibly shrunk) End, reconnects on request or when too slow, retries broken
    /// connections and 408/429/5xx with back-off, and throws "HTTP nnn" for answers that a new
    /// link may mend (401/403/410/412) or that no retry mends.
    /// </summary>
    public class ChunkDownloader
    {
        /// <summary>
        /// Wait placed on the chunk once retryable statuses exceed MaxTryAgainOnFailover in a row.
        /// </summary>
        private const int CooldownMs = 30000;

        private readonly Chunk _chunk;
        private readonly DownloadConfiguration _options;
        private readonly IChunkStorage _storage;
        private readonly ILogger _logger;
        private readonly IChunkTransport _transport;

        public ChunkDownloader(Chunk chunk, DownloadConfiguration options, IChunkStorage storage, ILogger logger, IChunkTransport transport)
        {
            _chunk = chunk;
            _options = options ?? new DownloadConfiguration();
            _storage = storage;
            _logger = logger;
            _transport = transport ?? HttpChunkTransport.Instance;
        }

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;

        /// <summary>
        /// Carries answers that RetryPolicy.IsRetryableHttpStatus accepts, so Download can back off
        /// and cool down on them instead of failing.
        /// </summary>
        private sealed class RetryableStatusException : Exception
        {
            public RetryableStatusException(int status) : base("HTTP " + status) { }
        }

        public async Task<Chunk> Download(Request request, PauseToken pause, CancellationToken cancel)
        {
            // Counts consecutive failed passes; any pass that writes bytes resets it, so a
            // connection that keeps breaking but keeps progressing is retried without limit.
            int failures = 0;
            while (!_chunk.IsDownloadCompleted())
            {
                cancel.ThrowIfCancellationRequested();
                if (pause != null) await pause.WaitWhilePausedAsync(cancel).ConfigureAwait(false);
                long before = _chunk.Position;
                try
                {
                    await ReadOnceAsync(request, pause, cancel).ConfigureAwait(false);
                    if (_chunk.Position > before) failures = 0;
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    throw;
                }
                catch (RetryableStatusException ex)
                {
                    failures++;
                    // With MaxTryAgainOnFailover 3, the fourth refusal in a row sets the cooldown
                    // and returns the chunk unfinished. The caller tells this apart from success
                    // with IsDownloadCompleted or CooldownRemainingMs.
                    if (failures > _chunk.MaxTryAgainOnFailover)
                    {
                        // The server keeps refusing this range: the chunk waits, the worker moves on.
                        _logger?.LogWarning($"分片 {_chunk.Id} 连续 {failures} 次 {ex.Message}，冷却 {CooldownMs / 1000} 秒后再试");
                        _chunk.SetCooldown(CooldownMs);
                        return _chunk;
                    }
                    await RetryPolicy.BackoffAsync(failures, cancel).ConfigureAwait(false);
                }
                catch (Exception ex) when ((ex is IOException || RetryPolicy.IsTransportIo(ex))
                                           && !(ex is HttpRequestException refused && refused.StatusCode.HasValue))
                {
                    // The break may come after this pass already wrote blocks, which counts as
                    // progress.
                    if (_chunk.Position > before) failures = 0;
                    failures++;
                    if (failures > _chunk.MaxTryAgainOnFailover) throw;
                    _logger?.LogDebug($"分片 {_chunk.Id} 连接中断（第 {failures} 次）：{ex.Message}");
                    await RetryPolicy.BackoffAsync(failures, cancel).ConfigureAwait(false);
                }
            }
            return _chunk;
        }

        /// <summary>
        /// One connection: returns when the chunk is done, the connection should be replaced
        /// (reconnect request, too slow, pause) or throws.
        /// </summary>
        private async Task ReadOnceAsync(Request request, PauseToken pause, CancellationToken cancel)
        {
            long from = _chunk.Start + _chunk.Position;
            long end = _chunk.End;
            // The chunk is already written up to End, or End shrank below the next byte, so there
            // is nothing to request.
            if (from > end) return;
            int timeout = _chunk.Timeout > 0 ? _chunk.Timeout : _options.Timeout;
            // The chunk's own timeout wins over the option; 15 s applies when neither is positive.
            if (timeout <= 0) timeout = 15000;
            // A request to reconnect that arrived before this connection opened is already served.
            _chunk.TakeReconnectRequest();

            ChunkRequest req = request.NewChunkRequest(from, end, timeout, _options.ParallelCount);
            string validator = request.GetCachedValidator();
            _options.Validator?.Guard(req, validator);

            using (ChunkResponse resp = await _transport.OpenAsync(req, cancel).ConfigureAwait(false))
            {
                int status = resp.StatusCode;
                // An empty file has no byte 0 (416, "bytes */0"): the one-byte chunk planned for it shrinks to nothing.
                if (status == 416 && from == 0 && resp.TotalLength == 0) { _chunk.End = from - 1; return; }
                // Checked before the general 300-and-above branch, so these statuses reach the
                // retry path.
                if (RetryPolicy.IsRetryableHttpStatus(status)) throw new RetryableStatusException(status);
                if (status >= 300)
                    throw new HttpRequestException($"HTTP {status}：分片 [{from}, {end}] 请求被拒绝", null, (HttpStatusCode)status);

                // A 200 to a range starting at 0 is used as the body from offset 0. ReadBodyAsync
                // still stops at End, so only this chunk's bytes are written.
                if (status == 200 && req.Start == 0)
                {
                    // The server ignores Range: the plain body from offset 0 serves this chunk.
                    if (_options.RangeDowngrade != null && _options.RangeDowngrade.Downgrade())
                        _logger?.LogWarning("服务器忽略 Range，本轮按整流下载");
                }
                else
                {
                    // Without a validator, a 200 to a range starting past 0 means the body starts
                    // at byte 0, so it cannot fill this chunk at its offset.
                    ChunkGuardResult verdict = _options.Validator != null
                        ? _options.Validator.GuardChunk(req, resp)
                        : (status == 200 ? ChunkGuardResult.ResourceChanged : ChunkGuardResult.Ok);
                    if (verdict != ChunkGuardResult.Ok)
                        throw new FatalChunkException($"分片 [{from}, {end}] 的响应不符（{verdict}，HTTP {status}）：资源已变化或服务器不支持分段");
                }

                await ReadBodyAsync(resp.Stream, from, request, pause, timeout, cancel).ConfigureAwait(false);
            }
        }

        private async Task ReadBodyAsync(Stream stream, long offset, Request request, PauseToken pause, int timeout, CancellationToken cancel)
        {
            int blockSize = _options.BufferBlockSize > 0 ? _options.BufferBlockSize : 64 * 1024;
            byte[] buffer = new byte[blockSize];
            var clock = Stopwatch.StartNew();
            long windowStartMs = 0;
            long windowBytes = 0;
            // Taken once, so every byte of this connection is counted for the link it was opened
            // on.
            int link = request.LinkIndex;

            while (true)
            {
                // Returning drops the connection; Download then waits while paused and reconnects
                // from Position.
                if (pause != null && pause.IsPaused) return;
                // Any request, counted or forced, ends this connection. TakeReconnectRequest
                // itself counts the external kind.
                if (_chunk.TakeReconnectRequest() != 0)
                {
                    _logger?.LogDebug($"分片 {_chunk.Id} 按请求重连");
                    return;
                }
                long room = _chunk.End - offset + 1;
                if (room <= 0) return;

                // Never reads past End; for example, 10000 bytes of room with a 65536-byte buffer
                // asks for 10000.
                int want = (int)Math.Min(buffer.Length, room);
                int n;
                using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                {
                    // A stalled read is cancelled here and rethrown below as an IOException, so
                    // Download retries it. Cancellation of the caller's token passes through
                    // unchanged.
                    readCts.CancelAfter(timeout);
                    try
                    {
                        n = await stream.ReadAsync(buffer, 0, want, readCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                    {
                        throw new IOException($"读取超时：{timeout} ms 没有收到数据");
                    }
                }
                // A stream that ends before End means the server closed the connection early.
                if (n <= 0)
                    throw new IOException($"连接提前结束：分片 {_chunk.Id} 在偏移 {offset} 处还差 {room} 字节");

                await GlobalRateLimiter.Instance.WaitAsync(n, cancel).ConfigureAwait(false);

                // A split may have moved End while the read was in flight.
                room = _chunk.End - offset + 1;
                if (room <= 0) return;
                // Bytes past the new End belong to the chunk that took over the range and are
                // discarded.
                if (n > room) n = (int)room;

                await _storage.WriteAsync(offset, buffer, n).ConfigureAwait(false);
                offset += n;
                // AdvanceTo keeps a position that a split may have set meanwhile from being pulled
                // back.
                AdvanceTo(offset - _chunk.Start);
                _options.LinkCounter?.Add(link, n);
                windowBytes += n;

                DownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs
                {
                    TotalBytesToReceive = _chunk.Length,
                    ReceivedBytesSize = _chunk.Position
                });

                long nowMs = clock.ElapsedMilliseconds;
                // Throughput is measured over windows of LowestSpeedLimitSeconds, at least 1 s;
                // for example, 500 000 bytes in a 5-second window gives 100 000 B/s.
                long windowMs = Math.Max(1, _options.LowestSpeedLimitSeconds) * 1000L;
                if (nowMs - windowStartMs >= windowMs)
                {
                    double bps = windowBytes * 1000.0 / (nowMs - windowStartMs);
                    windowStartMs = nowMs;
                    windowBytes = 0;
                    if (TooSlow(bps, _chunk.End - offset + 1))
                    {
                        // Counted here because this reconnect does not go through
                        // TakeReconnectRequest.
                        _chunk.CountSpeedReconnect();
                        _logger?.LogDebug($"分片 {_chunk.Id} 速度 {bps:0} B/s 低于门槛，换一条连接（第 {_chunk.SpeedReconnectCount} 次）");
                        if (_options.SlowReconnectDelayMs > 0)
                            await Task.Delay(_options.SlowReconnectDelayMs, cancel).ConfigureAwait(false);
                        return;
                    }
                }
            }
        }

        private bool TooSlow(double bps, long remaining)
        {
            // Speed reconnects are off when there is no limit or they are suppressed, and they
            // stop once MaxSpeedReconnects is reached.
            if (_options.LowestSpeedLimit <= 0 || _options.SuppressSlowReconnect) return false;
            if (_chunk.SpeedReconnectCount >= _options.MaxSpeedReconnects) return false;
            long floor = SlowWatchdog.EffectiveFloor(_options.DynamicSlowThresholdBps, _options.LowestSpeedLimit, _options.SlowDeathFloorBps);
            // Both tests must hold: the speed is under the effective floor, and the watchdog
            // agrees given the bytes still left in the chunk.
            return bps < floor && SlowWatchdog.ShouldReconnect(bps, remaining);
        }

        /// <summary>Moves Position forward to pos, never back (a split may have set it meanwhile).</summary>
        private void AdvanceTo(long pos)
        {
            while (true)
            {
                long cur = Interlocked.Read(ref _chunk.PositionRaw);
                if (cur >= pos) return;
                // If another thread changed the position between the read and the exchange, the
                // loop reads it again and stops once it is already at or past pos.
                if (Interlocked.CompareExchange(ref _chunk.PositionRaw, pos, cur) == cur) return;
            }
        }
    }
}
