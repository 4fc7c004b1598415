using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AllaVel.DownloadEngine.Transport
{
    public interface IChunkTransport
    {
        /// <summary>
        /// Sends a ranged GET and returns once the response headers are in. A non-2xx status is
        /// returned in StatusCode, not thrown.
        /// </summary>
        Task<ChunkResponse> OpenAsync(ChunkRequest request, CancellationToken cancel);
    }

    public sealed class ChunkRequest
    {
        public string Url { get; set; }
        public long Start { get; set; }
        /// <summary>Inclusive; below 0 means to the end of the file.</summary>
        public long End { get; set; } = -1;
        public int TimeoutMs { get; set; }
        public int ConnectionLimit { get; set; }
        public string UserAgent { get; set; }
        public string Referer { get; set; }
        public string Cookie { get; set; }
        public string Origin { get; set; }
        public string IfRange { get; set; }
        public IDictionary<string, string> ExtraHeaders { get; set; }
    }

    public sealed class ChunkResponse : IDisposable
    {
        private HttpResponseMessage _message;
        private Action _onDispose;

        internal ChunkResponse(HttpResponseMessage message, Stream stream, Action onDispose)
        {
            _message = message;
            _onDispose = onDispose;
            Stream = stream;
            StatusCode = (int)message.StatusCode;
            ETag = message.Headers.ETag?.ToString();
            LastModified = message.Content.Headers.LastModified?.ToString("R");
            var range = message.Content.Headers.ContentRange;
            ContentRangeStart = range != null && range.From.HasValue ? range.From.Value : -1;
            TotalLength = range != null && range.Length.HasValue ? range.Length.Value : -1;
            ContentLength = message.Content.Headers.ContentLength ?? -1;
        }

        public int StatusCode { get; }
        public Stream Stream { get; }
        public string ETag { get; }
        public string LastModified { get; }
        /// <summary>First byte of a 206 body, -1 when there is no Content-Range.</summary>
        public long ContentRangeStart { get; }
        /// <summary>The file length from Content-Range ("bytes a-b/total"), -1 when absent.</summary>
        public long TotalLength { get; }
        public long ContentLength { get; }

        public void Dispose()
        {
            var message = Interlocked.Exchange(ref _message, null);
            if (message == null) return;
            try { Stream?.Dispose(); } catch { }
            message.Dispose();
            Interlocked.Exchange(ref _onDispose, null)?.Invoke();
        }
    }
}
