/*
 * Sends one ranged HTTP GET per chunk and hands back the response with its body stream still
 * unread. HttpChunkTransport takes a client from its ClientSlot. ChunkHttp builds the request,
 * applies a timeout that covers only the wait for headers, and wraps the result in a
 * ChunkResponse. ClientSlot keeps a single HttpClient and replaces it when the proxy setting or
 * the connection limit changes, so each request uses the settings current when it starts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Support;

namespace AllaVel.DownloadEngine.Transport
{
    /// <summary>
    /// Ranged GETs over HTTP/1.1, one pooled connection per request in flight. No decompression,
    /// so bytes land exactly as served.
    /// </summary>
    public sealed class HttpChunkTransport : IChunkTransport
    {
        /// <summary>
        /// A single shared transport, so all its callers share one connection pool.
        /// </summary>
        public static readonly HttpChunkTransport Instance = new HttpChunkTransport();

        private readonly ClientSlot _client = new ClientSlot(false);

        public Task<ChunkResponse> OpenAsync(ChunkRequest request, CancellationToken cancel)
        {
            // int.MaxValue leaves the per-server connection count effectively unlimited, and no
            // dispose callback is passed.
            return ChunkHttp.SendAsync(_client.Get(int.MaxValue), request, HttpVersion.Version11, null, cancel);
        }
    }

    /// <summary>
    /// One HttpClient, rebuilt when the proxy switch or the connection limit changes.
    /// </summary>
    internal sealed class ClientSlot
    {
        private readonly bool _http2;
        private readonly object _gate = new object();
        private HttpClient _client;
        private bool _proxy;
        private int _limit;

        public ClientSlot(bool http2)
        {
            _http2 = http2;
        }

        public HttpClient Get(int maxConnections)
        {
            if (maxConnections < 1) maxConnections = 1;
            bool proxy = NetworkOptions.UseSystemProxy;
            lock (_gate)
            {
                // The client is rebuilt on first use or when either setting changes; the proxy
                // flag is read once before the lock, so the comparison and the new handler use the
                // same value.
                if (_client == null || _proxy != proxy || _limit != maxConnections)
                {
                    // The old client is left to finish its requests in flight.
                    var handler = new SocketsHttpHandler
                    {
                        AutomaticDecompression = DecompressionMethods.None,
                        AllowAutoRedirect = true,
                        UseCookies = false,
                        UseProxy = proxy,
                        MaxConnectionsPerServer = maxConnections,
                        EnableMultipleHttp2Connections = _http2,
                        ConnectTimeout = TimeSpan.FromSeconds(15),
                        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60)
                    };
                    // The client's own timeout is disabled so long body downloads are not cut off;
                    // ChunkHttp limits only the wait for headers.
                    _client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
                    _proxy = proxy;
                    _limit = maxConnections;
                }
                return _client;
            }
        }
    }

    internal static class ChunkHttp
    {
        public static async Task<ChunkResponse> SendAsync(HttpClient client, ChunkRequest request, Version version,
            Action onDispose, CancellationToken cancel)
        {
            var msg = new HttpRequestMessage(HttpMethod.Get, request.Url)
            {
                Version = version,
                VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
            };
            // A whole-file request (Start 0, End negative) sends no Range header; a negative End
            // means open-ended, so Start 1000 with End -1 asks for bytes=1000-.
            if (request.Start > 0 || request.End >= 0)
                msg.Headers.Range = new RangeHeaderValue(request.Start, request.End >= 0 ? request.End : (long?)null);
            Add(msg, "User-Agent", request.UserAgent);
            Add(msg, "Referer", request.Referer);
            Add(msg, "Cookie", request.Cookie);
            Add(msg, "Origin", request.Origin);
            Add(msg, "If-Range", request.IfRange);
            if (request.ExtraHeaders != null)
                foreach (KeyValuePair<string, string> kv in request.ExtraHeaders)
                    Add(msg, kv.Key, kv.Value);

            // A zero or negative timeout falls back to 30000 ms.
            int timeout = request.TimeoutMs > 0 ? request.TimeoutMs : 30000;
            HttpResponseMessage resp;
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                // The linked source fires on either the caller's token or the timer, and it is
                // disposed once headers arrive, so reading the body is bounded only by the
                // caller's token.
                cts.CancelAfter(timeout);
                try
                {
                    resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException ex) when (!cancel.IsCancellationRequested)
                {
                    // The filter separates a timeout from caller cancellation: only the timer case
                    // becomes HttpRequestException, and the caller's own cancellation propagates
                    // unchanged.
                    msg.Dispose();
                    throw new HttpRequestException("请求超时：" + timeout + " ms 内没有收到响应头", ex);
                }
            }
            try
            {
                var stream = await resp.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
                return new ChunkResponse(resp, stream, onDispose);
            }
            catch
            {
                // If opening the body fails, the response is disposed here, since no ChunkResponse
                // will own it.
                resp.Dispose();
                throw;
            }
        }

        private static void Add(HttpRequestMessage msg, string name, string value)
        {
            // An empty name or value is skipped, so unset request fields add no header;
            // TryAddWithoutValidation skips format checks, and a header it refuses is dropped
            // without an error.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value)) return;
            msg.Headers.TryAddWithoutValidation(name, value);
        }
    }
}
