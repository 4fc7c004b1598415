using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.DownloadEngine.Transport;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// The URL of a download with its headers. The first call of GetFileSize or
    /// IsSupportDownloadInRange sends one GET for byte 0 and keeps what the answer says (size,
    /// range support, ETag/Last-Modified).
    /// </summary>
    public class Request
    {
        private readonly IChunkTransport _transport;
        private readonly SemaphoreSlim _probeGate = new SemaphoreSlim(1, 1);
        private bool _probed;
        private long _size = -1;
        private bool _ranges;
        private string _validator = "";
        private Uri _address;

        public Request(string address, RequestConfiguration configuration, IChunkTransport transport = null)
        {
            _address = new Uri(address);
            Configuration = configuration ?? new RequestConfiguration();
            _transport = transport ?? HttpChunkTransport.Instance;
        }

        public Uri Address => Volatile.Read(ref _address);

        public RequestConfiguration Configuration { get; }

        /// <summary>Which link of the download this is: 0 for the first, +1 per Redirect.</summary>
        public int LinkIndex { get; private set; }

        public async Task<long> GetFileSize()
        {
            await ProbeAsync().ConfigureAwait(false);
            return _size;
        }

        public async Task<bool> IsSupportDownloadInRange()
        {
            await ProbeAsync().ConfigureAwait(false);
            return _ranges;
        }

        /// <summary>Strong ETag, else Last-Modified, seen by the probe; empty when none.</summary>
        public string GetCachedValidator()
        {
            return _validator;
        }

        /// <summary>
        /// Swaps the live URL (hot link switch). Requests opened afterwards use it. False for a
        /// URL that is not absolute http(s).
        /// </summary>
        public bool Redirect(string address)
        {
            if (!Uri.TryCreate(address, UriKind.Absolute, out Uri uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
            Volatile.Write(ref _address, uri);
            LinkIndex++;
            return true;
        }

        /// <summary>
        /// Fills a chunk request with this URL and the configured headers.
        /// </summary>
        public ChunkRequest NewChunkRequest(long start, long end, int timeoutMs, int connectionLimit)
        {
            var req = new ChunkRequest
            {
                Url = Address.AbsoluteUri,
                Start = start,
                End = end,
                TimeoutMs = timeoutMs,
                ConnectionLimit = connectionLimit,
                UserAgent = Configuration.UserAgent,
                Referer = Configuration.Referer
            };
            var extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in Configuration.Headers.AllKeys)
            {
                string value = Configuration.Headers[key];
                if (string.Equals(key, "Cookie", StringComparison.OrdinalIgnoreCase)) req.Cookie = value;
                else if (string.Equals(key, "Origin", StringComparison.OrdinalIgnoreCase)) req.Origin = value;
                else extra[key] = value;
            }
            if (!string.IsNullOrEmpty(Configuration.Accept)) extra["Accept"] = Configuration.Accept;
            if (extra.Count > 0) req.ExtraHeaders = extra;
            return req;
        }

        private async Task ProbeAsync()
        {
            if (_probed) return;
            await _probeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_probed) return;
                ChunkRequest probe = NewChunkRequest(0, 0, Configuration.Timeout, 1);
                using (ChunkResponse resp = await _transport.OpenAsync(probe, CancellationToken.None).ConfigureAwait(false))
                {
                    // An empty file has no byte 0: its range is refused (416, "bytes */0"); it is size 0.
                    if (resp.StatusCode == 416 && resp.TotalLength == 0)
                        _size = 0;
                    // Link problems surface as "HTTP nnn" so the caller can refresh the link.
                    else if (resp.StatusCode >= 400)
                        throw new HttpRequestException("HTTP " + resp.StatusCode + "：获取文件信息失败", null, (System.Net.HttpStatusCode)resp.StatusCode);
                    else if (resp.StatusCode == 206)
                    {
                        _ranges = true;
                        _size = resp.TotalLength;
                    }
                    else
                    {
                        _ranges = false;
                        _size = resp.ContentLength;
                    }
                    string etag = resp.ETag;
                    if (!string.IsNullOrEmpty(etag) && !etag.StartsWith("W/", StringComparison.OrdinalIgnoreCase)) _validator = etag;
                    else if (!string.IsNullOrEmpty(resp.LastModified)) _validator = resp.LastModified;
                }
                _probed = true;
            }
            finally
            {
                _probeGate.Release();
            }
        }
    }
}
