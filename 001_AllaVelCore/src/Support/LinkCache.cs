using System;
using System.Collections.Concurrent;
using AllaVel.Core.Models;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// 当前账号 / 当前分享取到的直链，按 fid 缓存。换账号、解析新分享时整体 Clear；换链前 Invalidate。
    /// 只交出还够用的链：直链自带过期时刻的，剩余不足 MinRemainingSeconds 就不再交出；
    /// 不带过期时刻的，放进来超过 UndatedTtlSeconds 就不再交出。
    /// </summary>
    public sealed class LinkCache
    {
        public const int MinRemainingSeconds = 120;
        public const int UndatedTtlSeconds = 120;

        private sealed class Entry
        {
            public DownloadLink Link;
            public DateTime PutUtc;
        }

        private readonly ConcurrentDictionary<string, Entry> _map = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);

        public DownloadLink GetLink(string fid)
        {
            if (string.IsNullOrEmpty(fid) || !_map.TryGetValue(fid, out Entry e)) return null;
            DateTime now = DateTime.UtcNow;
            long? exp = LinkQuality.ExpiresUnix(e.Link.DownloadUrl);
            bool fresh = exp.HasValue
                ? exp.Value - new DateTimeOffset(now).ToUnixTimeSeconds() > MinRemainingSeconds
                : (now - e.PutUtc).TotalSeconds < UndatedTtlSeconds;
            if (fresh) return e.Link;
            _map.TryRemove(fid, out _);
            return null;
        }

        public void PutLink(DownloadLink link)
        {
            if (link == null || string.IsNullOrEmpty(link.Fid) || string.IsNullOrEmpty(link.DownloadUrl)) return;
            _map[link.Fid] = new Entry { Link = link, PutUtc = DateTime.UtcNow };
        }

        public void Put(string fid, string url) => PutLink(new DownloadLink { Fid = fid, DownloadUrl = url });

        public void Invalidate(string fid)
        {
            if (!string.IsNullOrEmpty(fid)) _map.TryRemove(fid, out _);
        }

        public void Clear() => _map.Clear();
    }
}
