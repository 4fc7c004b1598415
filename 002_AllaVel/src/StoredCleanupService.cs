using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AllaVel.Core.Api;

namespace AllaVel
{
    internal interface IStoredCleanupHost
    {
        AllaVel.Core.Api.IPanProvider ResolveProvider(AllaVel.Core.Api.PanKind kind);
        bool IsLoggedInAny { get; }
        bool AutoClean { get; }
        void LogDetail(string msg);
    }

    /// <summary>
    /// 取直链时网盘为此转存进自己网盘的文件（DownloadLink.StoredId）：下载结束后按目标路径删掉；
    /// 取了链却没落成下载任务的，登录后由 SweepStaleStoredAsync 补删。设置里关掉「自动清理」就只记不删。
    /// </summary>
    internal sealed class StoredCleanupService
    {
        private sealed class StoredEntry
        {
            public PanKind Kind;
            public string StoredId;
            public DownloadItem Item;
            public DateTime NotedUtc;
        }

        /// <summary>记下不到这么久的转存可能马上就会挂到一个任务上，Sweep 不动它。</summary>
        private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);

        private readonly IStoredCleanupHost _host;
        private readonly object _gate = new object();
        private readonly List<StoredEntry> _stored = new List<StoredEntry>();
        private readonly Dictionary<string, List<DownloadItem>> _itemsByDest = new Dictionary<string, List<DownloadItem>>(StringComparer.OrdinalIgnoreCase);

        public StoredCleanupService(IStoredCleanupHost host)
        {
            _host = host;
        }

        /// <summary>这个目标路径的下载用的是哪个条目。</summary>
        public void TrackItemForDest(string dest, DownloadItem item)
        {
            if (string.IsNullOrEmpty(dest) || item == null) return;
            lock (_gate)
            {
                if (!_itemsByDest.TryGetValue(dest, out var list)) _itemsByDest[dest] = list = new List<DownloadItem>();
                if (!list.Contains(item)) list.Add(item);
            }
        }

        /// <summary>取链时转存了一份（storedId 为空表示没转存，忽略）。</summary>
        public void NoteStored(DownloadItem item, PanKind kind, string storedId)
        {
            if (item == null || string.IsNullOrEmpty(storedId)) return;
            lock (_gate)
            {
                if (_stored.Any(e => e.Kind == kind && e.StoredId == storedId)) return;
                _stored.Add(new StoredEntry { Kind = kind, StoredId = storedId, Item = item, NotedUtc = DateTime.UtcNow });
            }
        }

        /// <summary>这个目标路径的任务结束了（完成 / 失败 / 取消 / 删除）：删掉为它转存的文件。</summary>
        public Task CleanupStoredForDestAsync(string dest)
        {
            if (string.IsNullOrEmpty(dest)) return Task.CompletedTask;
            List<StoredEntry> mine;
            lock (_gate)
            {
                // The destination stays tracked: a retry of the same task stores a fresh copy,
                // which its own end then removes.
                if (!_itemsByDest.TryGetValue(dest, out var items)) return Task.CompletedTask;
                mine = _stored.Where(e => items.Contains(e.Item)).ToList();
            }
            return DeleteAsync(mine, "任务结束");
        }

        /// <summary>补删：记下超过 10 分钟、又没有挂在任何任务上的转存。</summary>
        public Task SweepStaleStoredAsync()
        {
            List<StoredEntry> stale;
            lock (_gate)
            {
                var inUse = new HashSet<DownloadItem>(_itemsByDest.Values.SelectMany(l => l));
                var cutoff = DateTime.UtcNow - StaleAfter;
                stale = _stored.Where(e => e.NotedUtc < cutoff && !inUse.Contains(e.Item)).ToList();
            }
            return DeleteAsync(stale, "补删");
        }

        private async Task DeleteAsync(List<StoredEntry> entries, string why)
        {
            if (entries.Count == 0) return;
            if (!_host.AutoClean)
            {
                // With AutoClean off the copies stay in the drive; they are forgotten so they are
                // not deleted later either.
                lock (_gate) _stored.RemoveAll(entries.Contains);
                _host.LogDetail("[清理] 自动清理已关闭，保留网盘里的 " + entries.Count + " 个转存文件");
                return;
            }
            if (!_host.IsLoggedInAny) return;
            foreach (var group in entries.GroupBy(e => e.Kind))
            {
                var provider = _host.ResolveProvider(group.Key);
                if (provider == null)
                {
                    _host.LogDetail("[清理] 没有可用的网盘会话，转存文件留到下次（" + group.Key + "）");
                    continue;
                }
                var ids = group.Select(e => e.StoredId).ToList();
                try
                {
                    await provider.DeleteFilesAsync(ids).ConfigureAwait(false);
                    lock (_gate) _stored.RemoveAll(group.Contains);
                    _host.LogDetail("[清理] " + why + "：已删除网盘里的 " + ids.Count + " 个转存文件（" + group.Key + "）");
                }
                catch (Exception ex)
                {
                    _host.LogDetail("[清理] 删除转存文件失败（" + group.Key + "）: " + ex.Message);
                }
            }
        }
    }
}
