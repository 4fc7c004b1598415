/*
 * Keeps the user's saved share links in a JSON file beside the settings file. The list operations
 * take the Gate lock and, except Clear, reload the whole file through Load, change the list in
 * memory and write it all back through Save; nothing is cached between calls. Load repairs entries
 * with SanitizeItems and moves an unreadable file aside, so that read and later ones start from an
 * empty list. Entries are identified by PanKind, ShareId, IsFile, RelDir and Name, and Add caps
 * the list at MaxFavorites by dropping the oldest TimeTicks. FileLog prefixes and redacts shell
 * log lines before handing them to LogStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using AllaVel.Core.Api;
using AllaVel.Core.Support;

namespace AllaVel
{
    /// <summary>
    /// One saved favourite. Add, Remove and Rename treat entries as the same when PanKind, ShareId,
    /// IsFile, RelDir and Name all match ordinally, with null counted as empty. Time is a local
    /// display string, while TimeTicks holds UTC ticks used for sorting and trimming.
    /// </summary>
    [DataContract]
    public sealed class FavoriteEntry
    {
        /// <summary>
        /// Stored as an int and cast to the PanKind enum when the share URL is rebuilt; KindOfHost
        /// may overwrite it during load.
        /// </summary>
        [DataMember(Order = 1)] public int PanKind { get; set; }
        [DataMember(Order = 2)] public string ShareId { get; set; }
        [DataMember(Order = 3)] public string Passcode { get; set; }
        [DataMember(Order = 4)] public string StartFid { get; set; }
        [DataMember(Order = 5)] public string Url { get; set; }
        [DataMember(Order = 6)] public string Name { get; set; }
        [DataMember(Order = 7)] public bool IsFile { get; set; }
        [DataMember(Order = 8)] public string RelDir { get; set; }
        [DataMember(Order = 9)] public string Time { get; set; }
        [DataMember(Order = 10)] public long TimeTicks { get; set; }
        // 文件入收藏时快照的 fid。
        [DataMember(Order = 11)] public string Fid { get; set; }
        // 有效性核验结果：-1 = 已失效；0 = 未知；1 = 有效。
        [DataMember(Order = 12)] public int Validity { get; set; }
        /// <summary>
        /// Local time text of the last SetValidity write. When it is empty, SetValidity stamps the
        /// entry even if Validity is unchanged.
        /// </summary>
        [DataMember(Order = 13)] public string ValidityAt { get; set; }
    }

    // 收藏：原子替换写入。
    // 数据契约按 Order 序列化：不要修改已发布字段的顺序，旧文件向后兼容。
    internal static class FavoriteStore
    {
        [DataContract]
        private sealed class State
        {
            [DataMember(Order = 1)] public List<FavoriteEntry> Items { get; set; }
        }

        private const int MaxFavorites = 200;
        /// <summary>
        /// Serialises each load-change-save cycle, so two concurrent Adds in this process can't
        /// both load the old list and overwrite each other's entry.
        /// </summary>
        private static readonly object Gate = new object();

        // 收藏损坏/不可读的提示回调（收藏是用户积累的真实数据）
        public static Action<string> LogSink { get; set; }

        /// <summary>
        /// Recomputed on every access. If the settings path yields no directory (Path.Combine then
        /// throws), the local app data directory is used instead.
        /// </summary>
        private static string StatePath
        {
            get
            {
                try
                {
                    return Path.Combine(Path.GetDirectoryName(SettingsStore.FilePath), "AllaVel.favorites.json");
                }
                catch
                {
                    return Path.Combine(Util.GetLocalAppDataDir(), "AllaVel.favorites.json");
                }
            }
        }

        /// <summary>
        /// Never returns null or a null Items. A missing file gives an empty list without touching
        /// disk. A read or deserialise failure is handled in the catch, after the using block has
        /// closed the stream, so the file can be moved aside. Repairs made by SanitizeItems stay in
        /// memory until a later Save.
        /// </summary>
        private static State Load()
        {
            try
            {
                if (File.Exists(StatePath))
                {
                    using (var fs = File.OpenRead(StatePath))
                    {
                        var ser = new DataContractJsonSerializer(typeof(State));
                        var st = ser.ReadObject(fs) as State;
                        if (st != null)
                        {
                            if (st.Items == null) st.Items = new List<FavoriteEntry>();
                            SanitizeItems(st.Items);
                            return st;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                QuarantineBroken(ex);
            }
            return new State { Items = new List<FavoriteEntry>() };
        }

        // 清理存量收藏里的脏数据：
        // 去掉空条目；ShareId 里残留的 url 尾巴截掉；按 PanKind+ShareId+IsFile+RelDir+Name 去重；
        // Url 能解析出分享 id 时以 Url 为准（按域名纠正 PanKind、回填 ShareId/Passcode），
        // 否则按 PanKind+ShareId 重新生成 Url。
        private static void SanitizeItems(List<FavoriteEntry> items)
        {
            if (items == null) return;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Walks backwards so RemoveAt doesn't shift items not yet visited. The highest index
            // is seen first, so among duplicates the last one in the file is kept. Entries with an
            // empty ShareId are never deduplicated.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var e = items[i];
                if (e == null) { items.RemoveAt(i); continue; }
                if (!string.IsNullOrEmpty(e.ShareId))
                {
                    var cut = e.ShareId.IndexOf("http", StringComparison.OrdinalIgnoreCase);
                    if (cut > 0) e.ShareId = e.ShareId.Substring(0, cut);
                    string key = e.PanKind + "|" + e.ShareId + "|" + e.IsFile + "|" + e.RelDir + "|" + e.Name;
                    if (!seen.Add(key)) items.RemoveAt(i);
                }
            }
            foreach (var e in items)
            {
                if (e == null) continue;
                if (!string.IsNullOrEmpty(e.Url))
                {
                    int kind = KindOfHost(e.Url);
                    var u = AllaVel.Providers.Shared.ShareUrlParser.Parse(e.Url);
                    // When the URL yields a share id, the URL wins: ShareId is replaced, PanKind
                    // follows the host if KindOfHost knows it, and Passcode is overwritten only by
                    // a non-empty value. The continue keeps the stored Url instead of rebuilding
                    // it.
                    if (!string.IsNullOrEmpty(u.PwdId))
                    {
                        if (kind >= 0) e.PanKind = kind;
                        e.ShareId = u.PwdId;
                        if (!string.IsNullOrEmpty(u.Passcode)) e.Passcode = u.Passcode;
                        continue;
                    }
                    // With no id in the URL, a known host still corrects PanKind, and the Url is
                    // then rebuilt from ShareId below.
                    if (kind >= 0 && kind != e.PanKind) e.PanKind = kind;
                }
                if (!string.IsNullOrEmpty(e.ShareId))
                {
                    int cut = e.ShareId.IndexOf("http", StringComparison.OrdinalIgnoreCase);
                    if (cut > 0) e.ShareId = e.ShareId.Substring(0, cut);
                    var built = MainWindow.BuildShareUrl((PanKind)e.PanKind, e.ShareId, e.StartFid);
                    // An empty result from BuildShareUrl keeps the existing Url.
                    if (!string.IsNullOrEmpty(built)) e.Url = built;
                }
            }
        }

        /// <summary>
        /// Substring match on the lower-cased URL, and the first hit wins; -1 means an unknown host
        /// and leaves PanKind unchanged.
        /// </summary>
        private static int KindOfHost(string url)
        {
            if (string.IsNullOrEmpty(url)) return -1;
            var u = url.ToLowerInvariant();
            if (u.Contains("alipan.com") || u.Contains("aliyundrive.com")) return (int)PanKind.Ali;
            if (u.Contains("xunlei.com")) return (int)PanKind.Xunlei;
            if (u.Contains("drive.uc.cn")) return (int)PanKind.Uc;
            if (u.Contains("pan.quark.cn")) return (int)PanKind.Quark;
            return -1;
        }

        /// <summary>
        /// Renames the file to "&lt;name&gt;.broken-yyyyMMddHHmmss", adding "-1", "-2"… while that
        /// name exists, so the bad data is kept and the next Load finds no file. LogSink is told
        /// only after a successful move, and any failure here is swallowed.
        /// </summary>
        private static void QuarantineBroken(Exception cause)
        {
            try
            {
                var src = StatePath;
                if (!File.Exists(src)) return;
                var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                var dest = src + ".broken-" + stamp;
                int n = 1;
                while (File.Exists(dest)) { dest = src + ".broken-" + stamp + "-" + n; n++; }
                File.Move(src, dest);
                LogSink?.Invoke("收藏数据读不动（" + cause.GetType().Name + "），已留档为 " + Path.GetFileName(dest) + "，本次重新开始。");
            }
            catch { /* 兜底失败也不要影响收藏使用 */ }
        }

        /// <summary>
        /// Serialises the whole State inside AtomicFile.Write's stream callback. A false result is
        /// logged as a warning with the exception type and message and is returned; only Add turns
        /// it into an exception.
        /// </summary>
        private static bool Save(State s)
        {
            bool ok = AllaVel.Core.Storage.AtomicFile.Write(StatePath, fs =>
            {
                var ser = new DataContractJsonSerializer(typeof(State));
                ser.WriteObject(fs, s);
            }, out var failure);
            if (!ok)
            {
                try { FileLog.Write(LogLevel.Warn, "[favorite] 保存失败: " + (failure == null ? "未知原因" : failure.GetType().Name + " " + failure.Message)); } catch { }
            }
            return ok;
        }

        /// <summary>
        /// Reads the file on every call and returns a new list sorted oldest first; entries with 0
        /// ticks come first. The entries come from this load, so changing them doesn't change the
        /// file.
        /// </summary>
        public static List<FavoriteEntry> GetAll()
        {
            lock (Gate)
            {
                var st = Load();
                var items = st.Items;
                items.Sort((a, b) => a.TimeTicks.CompareTo(b.TimeTicks));
                return new List<FavoriteEntry>(items);
            }
        }

        /// <summary>
        /// Returns false, without writing, for a null entry, an empty ShareId or an existing entry
        /// with the same key. The current time overwrites Time and TimeTicks, so the new entry is
        /// the newest and survives Trim.
        /// </summary>
        public static bool Add(FavoriteEntry entry)
        {
            if (entry == null) return false;
            if (string.IsNullOrEmpty(entry.ShareId)) return false;
            lock (Gate)
            {
                var st = Load();
                foreach (var e in st.Items)
                {
                    if (e == null) continue;
                    if (e.PanKind != entry.PanKind) continue;
                    if (string.Equals(e.ShareId ?? "", entry.ShareId ?? "", StringComparison.Ordinal)
                        && e.IsFile == entry.IsFile
                        && string.Equals(e.RelDir ?? "", entry.RelDir ?? "", StringComparison.Ordinal)
                        && string.Equals(e.Name ?? "", entry.Name ?? "", StringComparison.Ordinal))
                        return false;
                }
                entry.TimeTicks = DateTime.UtcNow.Ticks;
                entry.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                st.Items.Add(entry);
                Trim(st);
                // A failed save throws, so the caller reports the favourite as not stored.
                if (!Save(st)) throw new IOException("收藏夹写入失败");
                return true;
            }
        }

        /// <summary>
        /// Removes every entry that matches the key and writes nothing when none matched.
        /// </summary>
        public static bool Remove(FavoriteEntry entry)
        {
            if (entry == null) return false;
            lock (Gate)
            {
                var st = Load();
                var n = 0;
                for (int i = st.Items.Count - 1; i >= 0; i--)
                {
                    var e = st.Items[i];
                    if (e == null) continue;
                    if (e.PanKind != entry.PanKind) continue;
                    if (!(string.Equals(e.ShareId ?? "", entry.ShareId ?? "", StringComparison.Ordinal)
                        && e.IsFile == entry.IsFile
                        && string.Equals(e.RelDir ?? "", entry.RelDir ?? "", StringComparison.Ordinal)
                        && string.Equals(e.Name ?? "", entry.Name ?? "", StringComparison.Ordinal)))
                        continue;
                    st.Items.RemoveAt(i);
                    n++;
                }
                if (n == 0) return false;
                Save(st);
                return true;
            }
        }

        // 按原始键匹配收藏，改成新名字并持久化（与 Remove 同一把键）。名字为空或未匹配到返回 false。
        public static bool Rename(FavoriteEntry entry, string newName)
        {
            if (entry == null) return false;
            // Leading and trailing spaces are trimmed, so "  Movies " is stored as "Movies", and a
            // blank name is rejected.
            var n = (newName ?? "").Trim();
            if (n.Length == 0) return false;
            lock (Gate)
            {
                var st = Load();
                var changed = false;
                foreach (var e in st.Items)
                {
                    if (e == null) continue;
                    if (e.PanKind != entry.PanKind) continue;
                    if (!(string.Equals(e.ShareId ?? "", entry.ShareId ?? "", StringComparison.Ordinal)
                        && e.IsFile == entry.IsFile
                        && string.Equals(e.RelDir ?? "", entry.RelDir ?? "", StringComparison.Ordinal)
                        && string.Equals(e.Name ?? "", entry.Name ?? "", StringComparison.Ordinal)))
                        continue;
                    // Matching uses entry.Name, so the caller must pass the entry with its current
                    // name; every entry with that key is renamed.
                    e.Name = n;
                    changed = true;
                }
                if (!changed) return false;
                Save(st);
                return true;
            }
        }

        // 有效性核验：结果按「网盘类型|分享ID」键写回，同一分享的多条收藏共用一个结果。
        // 值含义：-1 已失效 / 0 未知 / 1 有效。
        public static string ValidityKey(int panKind, string shareId)
        {
            // For panKind 2 and "abc" the key is "2|abc", and a null shareId gives "2|". Files and
            // folders of one share all get the same key.
            return panKind + "|" + shareId;
        }

        public static void SetValidity(System.Collections.Generic.IDictionary<string, int> results)
        {
            if (results == null || results.Count == 0) return;
            try
            {
                lock (Gate)
                {
                    var st = Load();
                    var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    bool changed = false;
                    foreach (var e in st.Items)
                    {
                        if (e == null) continue;
                        int rv;
                        if (!results.TryGetValue(ValidityKey(e.PanKind, e.ShareId), out rv)) continue;
                        // Skips entries whose value is unchanged and already stamped, so the file
                        // is written only when at least one entry really changed.
                        if (e.Validity == rv && !string.IsNullOrEmpty(e.ValidityAt)) continue;
                        e.Validity = rv;
                        e.ValidityAt = now;
                        changed = true;
                    }
                    if (changed) Save(st);
                }
            }
            catch { /* 写失败不影响收藏本身 */ }
        }

        // 清空收藏夹
        public static void Clear()
        {
            lock (Gate)
            {
                // Writes an empty list without loading first, so an unreadable file is replaced
                // rather than moved aside.
                Save(new State { Items = new List<FavoriteEntry>() });
            }
        }

        public static int Count()
        {
            lock (Gate)
            {
                // Counts after Load's dedup; an unreadable file is moved aside and counts as 0.
                var st = Load();
                return st.Items.Count;
            }
        }

        private static void Trim(State st)
        {
            if (st.Items.Count <= MaxFavorites) return;
            // Sorts oldest first and drops the surplus from the front. With 201 items,
            // RemoveRange(0, 1) keeps the newest 200. The sort also reorders the saved file by
            // age.
            st.Items.Sort((a, b) => a.TimeTicks.CompareTo(b.TimeTicks));
            st.Items.RemoveRange(0, st.Items.Count - MaxFavorites);
        }
    }

    // 外壳的事件日志入口：加级别前缀、脱敏后写入 LogStore；日志永不抛。
    internal static class FileLog
    {
        public static void Write(AllaVel.Core.Support.LogLevel level, string msg)
        {
            // Null or empty messages are dropped. The level prefix is added before redaction, and
            // any exception from redaction or LogStore is swallowed.
            if (string.IsNullOrEmpty(msg)) return;
            try
            {
                LogStore.Append(AllaVel.Core.Support.LogRedactor.Redact(AllaVel.Core.Support.LogClassify.PrefixOf(level) + msg));
            }
            catch { /* 日志永不抛 */ }
        }
    }
}
