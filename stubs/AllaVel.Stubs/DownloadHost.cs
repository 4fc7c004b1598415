// STAND-IN download host: serves in-memory files with ranged GET (Content-Range, ETag, Last-Modified)
// and refuses (403) a link whose expiry has passed, as the drives' signed download URLs do.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace AllaVel.Stubs
{
    public sealed partial class StandInServer
    {
        /// <summary>A file or folder in the Aliyun or Xunlei stand-in drive.</summary>
        public sealed class DriveItem
        {
            public string Id, ParentId, Name;
            public bool IsDir, Trashed;
            public byte[] Data;
        }

        public sealed class HostedFile
        {
            public string Id;
            public string Name;
            public byte[] Data;
            public string ETag;
            public DateTimeOffset LastModified;
            /// <summary>Number of GET requests served for this file.</summary>
            public int Requests;
            /// <summary>Body bytes sent for this file.</summary>
            public long BytesServed;
        }

        /// <summary>Files by id.</summary>
        public ConcurrentDictionary<string, HostedFile> Files { get; } = new ConcurrentDictionary<string, HostedFile>();

        /// <summary>Keeps a file and returns a download URL; a ttl makes the URL carry an expiry
        /// (Expires=unix seconds) after which the host answers 403.</summary>
        public string Publish(string name, byte[] data, TimeSpan? ttl = null)
        {
            string id = Guid.NewGuid().ToString("N");
            Files[id] = new HostedFile
            {
                Id = id,
                Name = name,
                Data = data,
                ETag = "\"" + Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant() + "\"",
                LastModified = DateTimeOffset.UtcNow.AddMinutes(-5),
            };
            return LinkFor(id, ttl ?? TimeSpan.FromHours(2));
        }

        /// <summary>A fresh signed link for a published file.</summary>
        public string LinkFor(string id, TimeSpan ttl)
        {
            long exp = DateTimeOffset.UtcNow.Add(ttl).ToUnixTimeSeconds();
            var f = Files[id];
            return BaseUrl + "/dl/" + id + "/" + Uri.EscapeDataString(f.Name) + "?Expires=" + exp;
        }

        partial void MapDownloadHost(WebApplication app)
        {
            app.MapMethods("/dl/{id}/{name}", new[] { "GET", "HEAD" }, (Func<HttpContext, string, Task>)ServeFile);
        }

        private async Task ServeFile(HttpContext ctx, string id)
        {
            var req = ctx.Request; var res = ctx.Response;
            if (!Files.TryGetValue(id, out var f)) { res.StatusCode = 404; return; }
            if (long.TryParse(req.Query["Expires"], out long exp) && DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp)
            {
                res.StatusCode = 403; await res.WriteAsync("link expired"); return;
            }
            System.Threading.Interlocked.Increment(ref f.Requests);
            long total = f.Data.LongLength, start = 0, end = total - 1;
            res.Headers["Accept-Ranges"] = "bytes";
            res.Headers["ETag"] = f.ETag;
            res.Headers["Last-Modified"] = f.LastModified.ToString("R", CultureInfo.InvariantCulture);
            res.ContentType = "application/octet-stream";
            string range = req.Headers["Range"];
            string ifRange = req.Headers["If-Range"];
            bool ranged = !string.IsNullOrEmpty(range) && (string.IsNullOrEmpty(ifRange) || ifRange == f.ETag
                || ifRange == f.LastModified.ToString("R", CultureInfo.InvariantCulture));
            if (ranged)
            {
                // bytes=START-[END] or bytes=-SUFFIX
                string spec = range.StartsWith("bytes=", StringComparison.Ordinal) ? range.Substring(6) : "";
                int dash = spec.IndexOf('-');
                if (dash < 0) { res.StatusCode = 416; return; }
                // Only one range is read here, so a list such as bytes=0-9,20-29 is not treated as
                // a list; RFC 9110 allows several ranges in one request, which a real server may
                // answer with a multipart/byteranges body.
                string a = spec.Substring(0, dash), b = spec.Substring(dash + 1);
                if (a.Length == 0) { start = Math.Max(0, total - long.Parse(b)); }
                else { start = long.Parse(a); if (b.Length > 0) end = Math.Min(long.Parse(b), total - 1); }
                if (start >= total || start > end)
                {
                    res.StatusCode = 416; res.Headers["Content-Range"] = "bytes */" + total; return;
                }
                res.StatusCode = 206;
                res.Headers["Content-Range"] = "bytes " + start + "-" + end + "/" + total;
            }
            long len = end - start + 1;
            res.ContentLength = len;
            if (HttpMethods.IsHead(req.Method)) return;
            System.Threading.Interlocked.Add(ref f.BytesServed, len);
            await res.Body.WriteAsync(f.Data.AsMemory((int)start, (int)len), ctx.RequestAborted);
        }
    }
}
