/*
 * Persists two newest-first lists in one JSON file: finished downloads and parsed shares. Every
 * public method takes the same static lock, reloads the whole file, changes the lists and writes
 * them back. Nothing is cached in memory between calls, so the file is the only shared state. A
 * file that cannot be read is set aside and treated as empty rather than failing the caller. Share
 * entries are keyed by PwdId, and pinned entries survive trimming and are listed first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace AllaVel
{
    /// <summary>
    /// 下载历史（HistoryRecord）与解析历史（ShareHistoryEntry），存在设置文件同目录的
    /// AllaVel.history.json（拿不到时退到 AppData\Local）。每次操作都重读文件，写入走原子替换。
    /// 两份列表都是新的在前；解析历史同一分享只留一条。
    /// </summary>
    internal static class HistoryStore
    {
        [DataContract]
        private sealed class State
        {
            [DataMember(Order = 1)] public List<HistoryRecord> Downloads { get; set; }
            [DataMember(Order = 2)] public List<ShareHistoryEntry> Shares { get; set; }
        }

        /// <summary>
        /// These caps are checked only on insert. Downloads are cut from the tail. Shares drop
        /// unpinned entries only, so pinned ones can keep the list above MaxShares.
        /// </summary>
        private const int MaxDownloads = 1000;
        private const int MaxShares = 300;
        /// <summary>
        /// One lock guards the whole read-modify-write cycle, so two callers in this process cannot
        /// load the same file and overwrite each other's change.
        /// </summary>
        private static readonly object Gate = new object();

        public static Action<string> LogSink { get; set; }

        private static string StatePath => SettingsStore.BesideSettings("AllaVel.history.json");

        /// <summary>
        /// This fixed, zero-padded format makes an ordinal string comparison match chronological
        /// order, which GetShareHistory relies on when it sorts.
        /// </summary>
        private static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }

        /// <summary>调用方持有 Gate。读不动的文件改名留档后从空列表开始。</summary>
        private static State Load()
        {
            State st = null;
            // A missing file leaves st null, and the code below turns that into empty lists. A
            // parse error also ends up with empty lists, after the broken file is moved aside.
            try
            {
                if (File.Exists(StatePath))
                    using (var fs = File.OpenRead(StatePath))
                        st = new DataContractJsonSerializer(typeof(State)).ReadObject(fs) as State;
            }
            catch (Exception ex)
            {
                try
                {
                    string kept = SettingsStore.SetAsideBroken(StatePath);
                    LogSink?.Invoke("历史记录读不动（" + ex.GetType().Name + "），已留档为 " + kept + "，本次重新开始。");
                }
                catch { }
            }
            st ??= new State();
            st.Downloads ??= new List<HistoryRecord>();
            st.Shares ??= new List<ShareHistoryEntry>();
            // Null elements can come back from hand-edited or partial JSON. Removing them here
            // lets every caller dereference entries without checks.
            st.Downloads.RemoveAll(r => r == null);
            st.Shares.RemoveAll(e => e == null);
            return st;
        }

        private static void Save(State st)
        {
            // The write goes through AtomicFile, so a failed save leaves the previous file in
            // place. The failure is only logged and never thrown to the caller.
            bool ok = AllaVel.Core.Storage.AtomicFile.Write(StatePath, fs =>
                new DataContractJsonSerializer(typeof(State)).WriteObject(fs, st), out var failure);
            if (!ok) LogSink?.Invoke("历史记录保存失败：" + (failure == null ? "未知原因" : failure.Message));
        }

        // ---------- 下载历史 ----------

        public static void AddHistory(string name, string size, string path, string status)
        {
            lock (Gate)
            {
                var st = Load();
                // Inserting at index 0 keeps the list newest-first. With 1001 records the
                // RemoveRange call drops the single oldest one at index 1000.
                st.Downloads.Insert(0, new HistoryRecord { Name = name, Size = size, Path = path, Status = status, Time = Now() });
                if (st.Downloads.Count > MaxDownloads) st.Downloads.RemoveRange(MaxDownloads, st.Downloads.Count - MaxDownloads);
                Save(st);
            }
        }

        public static List<HistoryRecord> GetHistory()
        {
            // Load deserializes a fresh State on every call, so the returned list is not shared
            // with any later load or save.
            lock (Gate) return Load().Downloads;
        }

        public static void ClearHistory()
        {
            lock (Gate)
            {
                var st = Load();
                st.Downloads.Clear();
                Save(st);
            }
        }

        // ---------- 解析历史 ----------

        /// <summary>同一分享（PwdId）再次解析时更新那一条并移到最前，保留置顶和用户改过的名字。</summary>
        public static void AddShareHistory(string pwdId, string passcode, string startFid, string name, bool isFolder, int panKind, string url)
        {
            if (string.IsNullOrEmpty(pwdId)) return;
            lock (Gate)
            {
                var st = Load();
                // An existing entry is taken out here and reinserted at the front below. Its Name,
                // IsFolder and Pinned values stay as they were, so a user's rename and pin survive
                // a re-parse.
                var e = st.Shares.Find(x => x.PwdId == pwdId);
                if (e != null) st.Shares.Remove(e);
                else e = new ShareHistoryEntry { PwdId = pwdId, Name = name, IsFolder = isFolder };
                e.Passcode = passcode;
                e.ValidityAt = null;   // 重新解析过：下次打开面板重新探测
                e.StartFid = startFid;
                e.PanKind = panKind;
                // An empty url leaves the stored link in place instead of clearing it.
                if (!string.IsNullOrEmpty(url)) e.Url = url;
                e.Time = Now();
                st.Shares.Insert(0, e);
                // Over the cap, the oldest unpinned entries go first.
                for (int i = st.Shares.Count - 1; i >= 0 && st.Shares.Count > MaxShares; i--)
                    if (!st.Shares[i].Pinned) st.Shares.RemoveAt(i);
                Save(st);
            }
        }

        /// <summary>置顶的在前，其余按时间新到旧。</summary>
        public static List<ShareHistoryEntry> GetShareHistory()
        {
            lock (Gate)
            {
                var list = Load().Shares;
                var pinned = list.FindAll(e => e.Pinned);
                var rest = list.FindAll(e => !e.Pinned);
                // Time strings compare ordinally (see Now), so b against a gives newest first. A
                // null Time is compared as an empty string and sorts after every dated entry.
                Comparison<ShareHistoryEntry> newestFirst = (a, b) => string.CompareOrdinal(b.Time ?? "", a.Time ?? "");
                pinned.Sort(newestFirst);
                rest.Sort(newestFirst);
                pinned.AddRange(rest);
                return pinned;
            }
        }

        public static void RemoveShareHistory(string pwdId)
        {
            // RemoveAll returns how many entries it removed. Only a non-zero count counts as a
            // change, so removing an unknown PwdId does not rewrite the file.
            Update(pwdId, st => st.Shares.RemoveAll(e => e.PwdId == pwdId) > 0);
        }

        public static void SetSharePinned(string pwdId, bool pinned)
        {
            Update(pwdId, st =>
            {
                var e = st.Shares.Find(x => x.PwdId == pwdId);
                // A missing entry or an unchanged pin state returns false, which skips the save in
                // Update.
                if (e == null || e.Pinned == pinned) return false;
                e.Pinned = pinned;
                return true;
            });
        }

        /// <summary>改名；空名字或找不到这条时返回 false。</summary>
        public static bool RenameShareHistory(string pwdId, string newName)
        {
            if (string.IsNullOrWhiteSpace(newName)) return false;
            return Update(pwdId, st =>
            {
                var e = st.Shares.Find(x => x.PwdId == pwdId);
                if (e == null) return false;
                e.Name = newName;
                return true;
            });
        }

        /// <summary>有效性探测结果（分享 ID → 1 有效 / 2 失效）连同探测时间写回。</summary>
        public static void SetShareValidity(IDictionary<string, int> results, string at)
        {
            if (results == null || results.Count == 0) return;
            lock (Gate)
            {
                var st = Load();
                foreach (var e in st.Shares)
                    if (results.TryGetValue(e.PwdId ?? "", out int v)) { e.Validity = v; e.ValidityAt = at; }
                Save(st);
            }
        }

        public static void ClearShareHistory()
        {
            lock (Gate)
            {
                var st = Load();
                st.Shares.Clear();
                Save(st);
            }
        }

        /// <summary>改动返回 true 时才写回文件。</summary>
        private static bool Update(string pwdId, Func<State, bool> change)
        {
            // An empty pwdId returns false before taking the lock or touching the file.
            if (string.IsNullOrEmpty(pwdId)) return false;
            lock (Gate)
            {
                var st = Load();
                // The change runs on the freshly loaded state while the lock is held. A false
                // result means nothing is written.
                if (!change(st)) return false;
                Save(st);
                return true;
            }
        }
    }
}
