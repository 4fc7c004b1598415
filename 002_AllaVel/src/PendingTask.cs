/*
 * Keeps downloads that did not finish, so a later run can offer to resume them. PendingTask.From
 * copies a running DownloadJob's PendingInfo into a data-contract record. Check and ResolveSource
 * decide whether a record can be resumed and by which route, and DateGroupOrder sorts records into
 * buckets by creation day. PendingStore keeps two lists under one lock: _carried holds records
 * loaded from disk that this run has not started again, and _current holds the last full set. Sync
 * merges the live list with _carried and writes the file only when the serialized JSON has
 * changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.Json;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine;

namespace AllaVel
{
    /// <summary>
    /// 一条没下完的任务（续传记录）：下次启动时据此重新取链、从断点接着下。
    /// 字段与作业上的 PendingInfo 一一对应（那边叫 PanKind，这里叫 PanKindValue），另带文件名、
    /// 上次拿到的直链快照、上次失败原因与建档时间。数据契约按 Order 序列化，新字段接着往后编号。
    /// </summary>
    [DataContract]
    public sealed class PendingTask
    {
        /// <summary>
        /// New members continue the numbering. An older file that lacks a member still loads, with
        /// that member left at its default.
        /// </summary>
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public string Dest { get; set; }
        [DataMember(Order = 3)] public long Size { get; set; }
        /// <summary>
        /// Holds the value copied straight from PendingInfo.PanKind in From.
        /// </summary>
        [DataMember(Order = 4)] public int PanKindValue { get; set; }
        [DataMember(Order = 5)] public bool FromShare { get; set; }
        [DataMember(Order = 6)] public string Fid { get; set; }
        [DataMember(Order = 7)] public string Token { get; set; }
        [DataMember(Order = 8)] public string SavedFid { get; set; }
        [DataMember(Order = 9)] public string PwdId { get; set; }
        [DataMember(Order = 10)] public string Stoken { get; set; }
        [DataMember(Order = 11)] public string Passcode { get; set; }
        [DataMember(Order = 12)] public string StartFid { get; set; }
        [DataMember(Order = 13)] public string ShareRelDir { get; set; }
        [DataMember(Order = 14)] public string ShareUrl { get; set; }
        [DataMember(Order = 15)] public string RelDir { get; set; }
        [DataMember(Order = 16)] public string Md5 { get; set; }
        [DataMember(Order = 17)] public string Sha1 { get; set; }
        [DataMember(Order = 18)] public string Sha256 { get; set; }
        /// <summary>建任务时的账号指纹（DownloadItem.AccountKey / PendingInfo.AccountTag）。</summary>
        [DataMember(Order = 19)] public string AccountTag { get; set; }
        /// <summary>上次拿到的直链及其请求头（LinkSnapshot 打包），取不到新链时拿它试。</summary>
        [DataMember(Order = 20)] public string LinkSnapshot { get; set; }
        /// <summary>上次失败的原因（给人看）。</summary>
        [DataMember(Order = 21)] public string ResumeHint { get; set; }
        /// <summary>建档时刻（UTC ticks）。</summary>
        [DataMember(Order = 22)] public long CreatedAtTicks { get; set; }

        /// <summary>能不能续传，不能时的徽章、原因和下一步。</summary>
        public sealed class CheckResult
        {
            /// <summary>
            /// Can is true only in the all-clear case; Badge, Reason and NextAction are filled only
            /// when Can is false.
            /// </summary>
            public bool Can;
            public string Badge;
            public string Reason;
            public string NextAction;
        }

        /// <summary>从正在跑的作业生成记录。</summary>
        public static PendingTask From(DownloadJob job, string resumeHint)
        {
            // job.Pending is used without a null check, so From needs a job that carries
            // PendingInfo. Name falls back to the file name of Dest when the job has none.
            var p = job.Pending;
            // CreatedAtTicks is left at 0 here; PendingStore.Sync stamps it, and keeps the earlier
            // stamp if one exists for the same Dest.
            return new PendingTask
            {
                Name = job.Name ?? Path.GetFileName(job.Dest),
                Dest = job.Dest,
                Size = p.Size,
                PanKindValue = p.PanKind,
                FromShare = p.FromShare,
                Fid = p.Fid,
                Token = p.Token,
                SavedFid = p.SavedFid,
                PwdId = p.PwdId,
                Stoken = p.Stoken,
                Passcode = p.Passcode,
                StartFid = p.StartFid,
                ShareRelDir = p.ShareRelDir,
                ShareUrl = p.ShareUrl,
                RelDir = p.RelDir,
                Md5 = p.Md5,
                Sha1 = p.Sha1,
                Sha256 = p.Sha256,
                AccountTag = p.AccountTag,
                LinkSnapshot = PackSnapshot(job),
                ResumeHint = string.IsNullOrEmpty(resumeHint) ? null : resumeHint,
            };
        }

        /// <summary>
        /// 直链快照：LinkSnapshot.TryUnpack 读的 JSON 对象 {"Url","Referer","UserAgent","Origin"}；没有直链时为 null。
        /// Cookie 不进存档（这个文件不加密）：续传时取当时账号的 Cookie。
        /// </summary>
        private static string PackSnapshot(DownloadJob job)
        {
            // With no URL the record gets null rather than an empty object, so readers can test
            // whether a snapshot exists.
            if (string.IsNullOrEmpty(job.Url)) return null;
            // A string dictionary serializes as a flat JSON object with exactly these four keys; a
            // null header value is written as JSON null.
            return JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["Url"] = job.Url, ["Referer"] = job.Referer, ["UserAgent"] = job.UserAgent, ["Origin"] = job.Origin,
            });
        }

        /// <summary>这条任务的来源（自有 / 分享 / 哪种分享），决定续传走哪条取链路。</summary>
        public PendingSource ResolveSource()
        {
            // The three stored fields go to PendingSourceRules, so the routing rule is kept there
            // and not repeated here.
            return PendingSourceRules.From(FromShare, PanKindValue, SavedFid);
        }

        /// <summary>缺了取链必需的信息就不能续传。</summary>
        public CheckResult Check()
        {
            // The checks run in order and the first missing item decides the result: Dest, then
            // Fid, then, for share records only, both PwdId and ShareUrl. A share record that has
            // either one passes.
            if (string.IsNullOrEmpty(Dest))
                return new CheckResult { Can = false, Badge = "缺保存位置", Reason = "记录里没有保存位置，不知道接着写到哪个文件。", NextAction = "回「下载」页重新下载这个文件。" };
            if (string.IsNullOrEmpty(Fid))
                return new CheckResult { Can = false, Badge = "缺文件 ID", Reason = "记录里没有网盘文件 ID，无法重新取直链。", NextAction = "回「下载」页重新解析并下载，已下载的部分会接着用。" };
            if (FromShare && string.IsNullOrEmpty(PwdId) && string.IsNullOrEmpty(ShareUrl))
                return new CheckResult { Can = false, Badge = "需重新解析", Reason = "这条来自分享，但记录里既没有分享 ID 也没有原始分享链接。", NextAction = "回「下载」页重新解析这个分享即可接着下（不会重下）。" };
            return new CheckResult { Can = true };
        }

        /// <summary>按建档日期分组：今天 / 昨天 / 近 7 天 / 更早。</summary>
        public string DateGroupLabel()
        {
            switch (DateGroupOrder())
            {
                case 0: return "今天";
                case 1: return "昨天";
                case 2: return "近 7 天";
                default: return "更早";
            }
        }

        public int DateGroupOrder()
        {
            // Zero means Sync never stamped the record, so it goes into the oldest bucket.
            if (CreatedAtTicks <= 0) return 3;
            DateTime day;
            // Tick values outside DateTime's range throw here; those records also fall into bucket
            // 3.
            try { day = new DateTime(CreatedAtTicks, DateTimeKind.Utc).ToLocalTime().Date; }
            catch { return 3; }
            // Compares calendar days in local time, not elapsed hours: a record from 23:50
            // yesterday is 1 day old at 00:10 today. A future date gives days <= 0 and counts as
            // today; 2 to 6 days goes into the 7-day bucket.
            int days = (DateTime.Today - day).Days;
            return days <= 0 ? 0 : days == 1 ? 1 : days < 7 ? 2 : 3;
        }
    }

    /// <summary>
    /// 未完成任务的存档：设置文件同目录的 AllaVel.pending.json。任务列表每次变化时（SyncPending）
    /// 写入"还没下完的任务 + 上次留下、这次还没接着下的记录"，内容没变就不写；下次启动读回来问用户。
    /// </summary>
    internal static class PendingStore
    {
        /// <summary>
        /// Gate guards all the static state below; every public method takes it before calling
        /// EnsureLoaded.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly DataContractJsonSerializer Ser = new DataContractJsonSerializer(typeof(List<PendingTask>));
        /// <summary>
        /// Stays null until the first EnsureLoaded; after that it is never null, even when the file
        /// was missing or unreadable.
        /// </summary>
        private static List<PendingTask> _carried;
        private static List<PendingTask> _current = new List<PendingTask>();
        /// <summary>
        /// JSON from the last successful write. It starts null, so the first Sync always writes.
        /// </summary>
        private static string _lastJson;

        private static string StatePath => SettingsStore.BesideSettings("AllaVel.pending.json");

        /// <summary>调用方持有 Gate。第一次用到时读上次留下的记录。</summary>
        private static void EnsureLoaded()
        {
            if (_carried != null) return;
            // Set before the file is read, so a failed read still counts as loaded and is not
            // retried on every call.
            _carried = new List<PendingTask>();
            try
            {
                if (!File.Exists(StatePath)) return;
                // Records without a Dest are dropped, because Sync keys everything by Dest.
                using (var fs = File.OpenRead(StatePath))
                    if (Ser.ReadObject(fs) is List<PendingTask> list)
                        foreach (var p in list)
                            if (p != null && !string.IsNullOrEmpty(p.Dest)) _carried.Add(p);
                // _current starts as a copy of the loaded records so that Sync can reuse their
                // creation times; if the read fails, it stays empty.
                _current = new List<PendingTask>(_carried);
            }
            catch (Exception ex)
            {
                LogStore.Append("[pending] 未完成任务记录读不动（" + ex.GetType().Name + "）: " + ex.Message);
            }
        }

        /// <summary>上次留下、这次还没接着下的记录。</summary>
        public static List<PendingTask> Carried()
        {
            lock (Gate)
            {
                EnsureLoaded();
                // Returns a copy, so callers can iterate it while Sync replaces or edits the lists
                // on another thread. The records themselves are the same objects.
                return new List<PendingTask>(_carried);
            }
        }

        /// <summary>当前存档里的全部记录。</summary>
        public static List<PendingTask> All()
        {
            lock (Gate)
            {
                EnsureLoaded();
                return new List<PendingTask>(_current);
            }
        }

        /// <summary>用户放弃这些记录（不再提示）。</summary>
        public static void Dismiss(IEnumerable<PendingTask> tasks)
        {
            lock (Gate)
            {
                EnsureLoaded();
                // Remove matches by reference, so only records obtained from Carried or All during
                // this load are removed. _current and the file keep them until the next Sync
                // rebuilds the list without them.
                foreach (var t in tasks) _carried.Remove(t);
            }
        }

        /// <summary>
        /// 以正在列表里的未完成任务为准写存档。上次留下的记录，目标路径已经在列表里的（接着下了）就此消掉，
        /// 其余照留。同一路径沿用最早的建档时间。
        /// </summary>
        public static void Sync(List<PendingTask> live)
        {
            lock (Gate)
            {
                EnsureLoaded();
                // Creation times from the previous snapshot, keyed by Dest without regard to case;
                // if two records share a Dest, the later one in _current wins.
                var created = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in _current) if (p.CreatedAtTicks > 0) created[p.Dest] = p.CreatedAtTicks;
                var liveDests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in live)
                {
                    liveDests.Add(p.Dest);
                    // This writes the stamp onto the caller's own objects. A file first seen in an
                    // earlier run keeps that stamp through every Sync, so its date group does not
                    // jump to today; a new Dest gets the current UTC time.
                    p.CreatedAtTicks = created.TryGetValue(p.Dest, out var t) ? t : DateTime.UtcNow.Ticks;
                }
                // A carried record whose Dest appears in the live list is being downloaded again,
                // so it leaves _carried for good. Live entries come first in the saved list.
                _carried.RemoveAll(p => liveDests.Contains(p.Dest));
                var all = new List<PendingTask>(live);
                all.AddRange(_carried);
                _current = all;

                string json;
                using (var ms = new MemoryStream())
                {
                    Ser.WriteObject(ms, all);
                    json = Encoding.UTF8.GetString(ms.ToArray());
                }
                // Identical JSON means nothing changed, so the file is not rewritten. _lastJson is
                // updated only after a successful write, so a failed write is tried again on the
                // next Sync.
                if (json == _lastJson) return;
                byte[] data = Encoding.UTF8.GetBytes(json);
                // If the write fails, the log gets the returned exception's message, or a fixed
                // text when no exception came back.
                if (AllaVel.Core.Storage.AtomicFile.Write(StatePath, fs => fs.Write(data, 0, data.Length), out var failure))
                    _lastJson = json;
                else
                    LogStore.Append("[pending] 未完成任务记录保存失败: " + (failure == null ? "未知原因" : failure.Message));
            }
        }
    }
}
