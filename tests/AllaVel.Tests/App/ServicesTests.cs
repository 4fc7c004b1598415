using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using AllaVel.Providers;
using AllaVel.Providers.Shared;
using AllaVel.Providers.Xunlei;
using AllaVel.Services;
using AllaVel.Stubs;
using Xunit;

namespace AllaVel.Tests.App
{
    public class ServicesTests
    {
        /// <summary>
        /// Smallest host for the cleanup service: always logged in, the same provider for every
        /// kind, AutoClean taken from Clean, and log lines dropped.
        /// </summary>
        private sealed class Host : IStoredCleanupHost
        {
            public IPanProvider Provider;
            public bool Clean = true;
            public IPanProvider ResolveProvider(PanKind kind) => Provider;
            public bool IsLoggedInAny => true;
            public bool AutoClean => Clean;
            public void LogDetail(string msg) { }
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public async Task StoredCleanup_DeletesWhatTheLinkStored_WhenTheDownloadEnds(bool autoClean, bool kept)
        {
            var server = StandIn.Server;
            var owner = server.Xunlei.AddAccount("cl.o." + Guid.NewGuid().ToString("N"), "分享者");
            string file = owner.AddFile("", "e01.mp4", StandIn.Generate(1024, 5));
            string shareId = server.Xunlei.AddShare(owner, "pw", file);
            var me = server.Xunlei.AddAccount("cl.me." + Guid.NewGuid().ToString("N"), "我");
            using var p = PanProviderRegistry.Create(PanKind.Xunlei, new PanCredential { PanToken = server.Xunlei.IssueAccessToken(me), DeviceId = "dev-cl" });
            ((XunleiClient)p).CaptchaRefresher = XunleiCaptchaFetcher.FetchAsync;
            var share = new PanShareRef { Kind = PanKind.Xunlei, ShareId = shareId, Passcode = "pw" };
            // Fetching a link for a share file saves a copy into my own drive; link.StoredId names
            // that copy, and the next line finds it in my root listing.
            var link = (await p.GetShareDownloadLinksAsync(share, new List<PanFileEntry> { new PanFileEntry { Fid = file } }, CancellationToken.None)).Single();
            Assert.Contains(await p.ListOwnDirAsync("0"), e => e.Fid == link.StoredId);

            // Per the rows: with AutoClean true the copy must be gone after cleanup (kept false),
            // with false it must still be there.
            var svc = new StoredCleanupService(new Host { Provider = p, Clean = autoClean });
            var item = new DownloadItem { Name = "e01.mp4", Fid = file, FromShare = true, PanKind = PanKind.Xunlei };
            // The item is tracked by its destination path and its stored copy noted, and cleanup
            // is then driven by that same path.
            svc.TrackItemForDest(@"C:\dl\e01.mp4", item);
            svc.NoteStored(item, PanKind.Xunlei, link.StoredId);
            await svc.CleanupStoredForDestAsync(@"C:\dl\e01.mp4");
            Assert.Equal(kept, (await p.ListOwnDirAsync("0")).Any(e => e.Fid == link.StoredId));
        }

        [Theory]
        [InlineData(LinkExporter.Format.Aria2c, "aria2c -c -x 16 -s 16 --header=\"User-Agent: UA\" --header=\"Cookie: c=1\" -d \"out/d\" -o \"a b.mp4\" \"http://h/a?x=1\"")]
        [InlineData(LinkExporter.Format.Curl, "curl -L -C - -A \"UA\" -H \"Cookie: c=1\" -o \"out/d/a b.mp4\" \"http://h/a?x=1\"")]
        [InlineData(LinkExporter.Format.Motrix, "http://h/a?x=1")]
        public void LinkExport_OneLinePerLinkedItem(LinkExporter.Format format, string line)
        {
            // Only the item with a Url gives a line, so the output is exactly one line and a
            // newline; the base dir "out" and RelDir "d" form out/d, used by aria2c as -d and
            // joined with the name by curl, while Motrix gets the bare URL.
            var items = new List<DownloadItem>
            {
                new DownloadItem { Name = "a b.mp4", RelDir = "d", Url = "http://h/a?x=1" },
                new DownloadItem { Name = "nolink.bin" },
            };
            // Backslashes are turned into slashes so the expected paths match whichever separator
            // the exporter uses.
            string text = LinkExporter.Export(items, format, "out", "UA", null, "c=1").Replace('\\', '/');
            Assert.Equal(line + Environment.NewLine, text);
        }

        [Fact]
        public void DiagnosticsPack_HoldsSummaryAndRedactedLog()
        {
            string path = Path.Combine(Path.GetTempPath(), "allavel-diag-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                // The log holds the cookie value abc, which must not appear in log.txt of the
                // pack.
                string made = DiagnosticsPack.Create(path, "AllaVel", "1.2.3", "请求 Cookie: __pus=abc\n完成",
                    new List<KeyValuePair<string, string>> { new("同时下载任务数", "3") });
                using var zip = ZipFile.OpenRead(made);
                Assert.Equal(new[] { "log.txt", "summary.txt" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
                string Read(string n) { using var r = new StreamReader(zip.GetEntry(n).Open()); return r.ReadToEnd(); }
                Assert.Contains("同时下载任务数: 3", Read("summary.txt"));
                Assert.Contains("1.2.3", Read("summary.txt"));
                Assert.DoesNotContain("abc", Read("log.txt"));
            }
            finally { File.Delete(path); }
        }

        [Theory]
        [InlineData("", null, "")]
        [InlineData("rt:whatever", "u42", "aid:u42")]
        [InlineData("tok|rt|sub7|dev|cap", null, "aid:sub7")]
        public void AccountFingerprint_PrefersTheAccountId(string credential, string accountId, string expected)
        {
            // A given account id wins over an rt: credential; without one, empty gives an empty
            // tag and the pipe form tok|rt|sub7|dev|cap gives aid:sub7 from its third field.
            Assert.Equal(expected, AccountIdentity.Fingerprint(credential, accountId));
        }

        [Theory]
        [InlineData("aid:1", "aid:2", true)]
        [InlineData("raw:ab", "raw:cd", true)]
        [InlineData("aid:1", "raw:cd", false)]
        [InlineData("", "aid:1", false)]
        public void AccountTags_ComparableOnlyInTheSameForm(string a, string b, bool comparable)
        {
            // Tags compare only when both are aid: or both raw:; an empty tag compares with
            // nothing.
            Assert.Equal(comparable, AccountIdentity.Comparable(a, b));
        }
    }
}
