/*
 * Checks the app's stores through their static APIs: share-parse history (repeat adds, pin,
 * rename, remove, clear), download history order, pending tasks written to a JSON file beside the
 * settings file, and the PendingTask helpers Check and DateGroupLabel. The stores are shared
 * static state, so each test first clears the store it uses and leaves it empty at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using AllaVel.DownloadEngine;
using Xunit;

namespace AllaVel.Tests.App
{
    public class HistoryAndPendingTests
    {
        [Fact]
        public void ParseHistory_AddPinRenameRemoveClear()
        {
            HistoryStore.ClearShareHistory();
            HistoryStore.AddShareHistory("s1", "p1", "0", "剧集", true, 0, "https://pan.quark.cn/s/s1");
            HistoryStore.AddShareHistory("s2", "", "0", "a.mp4", false, 2, null);
            // Adding s1 a second time still leaves only two entries; the assertion below expects
            // the new passcode p9 but the first name 剧集 and the first URL, which this call passes
            // as null.
            HistoryStore.AddShareHistory("s1", "p9", "0", "再解析", true, 0, null);
            Assert.Equal(new[] { "s1", "s2" }, HistoryStore.GetShareHistory().Select(e => e.PwdId));
            var s1 = HistoryStore.GetShareHistory()[0];
            Assert.Equal(("p9", "剧集", "https://pan.quark.cn/s/s1"), (s1.Passcode, s1.Name, s1.Url));

            // Pinning s2 is expected to move it ahead of s1, since the check below reads index 0.
            HistoryStore.SetSharePinned("s2", true);
            Assert.True(HistoryStore.RenameShareHistory("s2", "电影"));
            // Renaming an id that is not in the history reports false.
            Assert.False(HistoryStore.RenameShareHistory("nope", "x"));
            var first = HistoryStore.GetShareHistory()[0];
            Assert.Equal(("s2", true, "电影"), (first.PwdId, first.Pinned, first.Name));

            HistoryStore.RemoveShareHistory("s2");
            Assert.Equal("s1", Assert.Single(HistoryStore.GetShareHistory()).PwdId);
            HistoryStore.ClearShareHistory();
            Assert.Empty(HistoryStore.GetShareHistory());
        }

        [Fact]
        public void DownloadHistory_NewestFirstAndClear()
        {
            HistoryStore.ClearHistory();
            HistoryStore.AddHistory("a.bin", "1 KB", @"C:\d\a.bin", "完成");
            HistoryStore.AddHistory("b.bin", "2 KB", @"C:\d\b.bin", "失败");
            var list = HistoryStore.GetHistory();
            // Newest first: b.bin, added last, comes back at index 0 with its own status.
            Assert.Equal(new[] { "b.bin", "a.bin" }, list.Select(r => r.Name));
            Assert.Equal("失败", list[0].Status);
            HistoryStore.ClearHistory();
            Assert.Empty(HistoryStore.GetHistory());
        }

        [Fact]
        public void PendingTasks_WrittenAndReadBack_KeepTheirCreationTime()
        {
            var job = new DownloadJob
            {
                Name = "e01.mp4", Dest = @"C:\dl\e01.mp4", Url = "https://cdn.example/e01?Expires=1", Cookie = "secret", Referer = "https://pan.example/",
                PanKind = 3,
                Pending = new PendingInfo { Fid = "f1", Token = "t1", Size = 2048, PanKind = 3, FromShare = true, PwdId = "sh1", Passcode = "pw", AccountTag = "aid:9" },
            };
            // The first Sync gives the task its creation time; the second Sync, built from the
            // same job with a null reason, must keep that time, which the on-disk check below
            // compares.
            PendingStore.Sync(new List<PendingTask> { PendingTask.From(job, "链接过期") });
            long created = PendingStore.All().Single().CreatedAtTicks;
            PendingStore.Sync(new List<PendingTask> { PendingTask.From(job, null) });

            List<PendingTask> onDisk;
            // Reads the file directly with DataContractJsonSerializer rather than through
            // PendingStore, so the test sees what was actually written to AllaVel.pending.json in
            // the folder of SettingsStore.FilePath.
            using (var fs = File.OpenRead(Path.Combine(Path.GetDirectoryName(SettingsStore.FilePath), "AllaVel.pending.json")))
                onDisk = (List<PendingTask>)new DataContractJsonSerializer(typeof(List<PendingTask>)).ReadObject(fs);
            var p = Assert.Single(onDisk);
            Assert.Equal(("e01.mp4", @"C:\dl\e01.mp4", 3, "sh1", "pw", "aid:9", 2048L, created),
                (p.Name, p.Dest, p.PanKindValue, p.PwdId, p.Passcode, p.AccountTag, p.Size, p.CreatedAtTicks));
            Assert.True(AllaVel.Core.Support.LinkSnapshot.TryUnpack(p.LinkSnapshot, out var url, out var cookie, out var referer, out _, out _));
            // The snapshot must give back URL and referer, but the cookie "secret" must unpack as
            // null, so it is not expected in the file.
            Assert.Equal(("https://cdn.example/e01?Expires=1", null, "https://pan.example/"), (url, cookie, referer));

            // Syncing an empty list must drop every pending task.
            PendingStore.Sync(new List<PendingTask>());
            Assert.Empty(PendingStore.All());
        }

        [Theory]
        [InlineData("", "f1", false, "sh1", null, "缺保存位置")]
        [InlineData(@"C:\a", "", false, "sh1", null, "缺文件 ID")]
        [InlineData(@"C:\a", "f1", true, "", "", "需重新解析")]
        [InlineData(@"C:\a", "f1", true, "", "https://pan.quark.cn/s/x", null)]
        public void PendingTask_Check(string dest, string fid, bool fromShare, string pwdId, string shareUrl, string badge)
        {
            // One badge per row: missing destination, missing file id, and a share task with
            // neither share id nor share URL; a share URL alone is enough for Can to be true with
            // no badge.
            var c = new PendingTask { Dest = dest, Fid = fid, FromShare = fromShare, PwdId = pwdId, ShareUrl = shareUrl }.Check();
            Assert.Equal(badge == null, c.Can);
            Assert.Equal(badge, c.Badge);
        }

        [Theory]
        [InlineData(0, "今天")]
        [InlineData(1, "昨天")]
        [InlineData(5, "近 7 天")]
        [InlineData(30, "更早")]
        public void PendingTask_DateGroup(int daysAgo, string label)
        {
            // One hour past local midnight puts the stamp inside the chosen local day;
            // CreatedAtTicks holds UTC ticks. Example: 5 days ago gives "近 7 天", 30 gives "更早".
            var t = new PendingTask { CreatedAtTicks = DateTime.Today.AddDays(-daysAgo).AddHours(1).ToUniversalTime().Ticks };
            Assert.Equal(label, t.DateGroupLabel());
        }
    }
}
