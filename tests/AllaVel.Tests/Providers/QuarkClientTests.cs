/*
 * Tests QuarkClient, the QR login flow and share-command resolution against StandIn.Server.
 * Covered are the QR matrix layout, polling through scan and confirm to a ticket and cookie,
 * passcode checks and paged share listing, re-resolving a share link after its stoken expires,
 * capacity errors on save, delete and purge, cookie expiry, and share-command text. Share access
 * takes two steps throughout: GetStokenAsync turns a share id and passcode into an stoken, which
 * the listing, link and save calls then need. Each test creates its own account or share, so the
 * tests stay independent on the shared server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Providers.Qr;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;
using AllaVel.Stubs;
using Xunit;

namespace AllaVel.Tests.Providers
{
    public class QuarkClientTests
    {
        private static StandInServer Server => StandIn.Server;

        [Fact]
        public async Task QrLogin_ScannedAndConfirmed_GivesWorkingCookie()
        {
            var acc = Server.AddQuarkAccount("扫码用户");
            using var svc = new LoginQrService();
            var qr = await svc.GetQrCodeAsync();
            Assert.True(qr.Ok, qr.Message);
            // Encode returns a square matrix of modules; side is its width.
            bool[,] m = QrEncoder.Encode(qr.QrContent);
            int side = m.GetLength(0);
            // 无静区：左上角就是定位图形的深色角，(7,7) 是它外侧的浅色分隔带。
            Assert.True(m[0, 0] && m[6, 6] && m[0, side - 1] && !m[7, 7]);
            // The expected width is (side + 8) * 3, a 4-module border on each side at 3 pixels per
            // module, so side 25 gives 99. The buffer length equals stride * h, so rows may carry
            // padding beyond w * 3.
            byte[] bgr = QrEncoder.EncodeToBgr(qr.QrContent, 3, 4, out int w, out int h, out int stride);
            Assert.Equal((side + 8) * 3, w);
            Assert.Equal(stride * h, bgr.Length);

            // Scanning and confirming before the first poll means polling should see Confirmed at
            // once, and progress reports exactly one stage.
            Server.QuarkQrScan(qr.Key);
            Server.QuarkQrConfirm(qr.Key, acc);
            var stages = new List<QrLoginStage>();
            // SyncProgress reports inline, so stages is complete by the time the await returns.
            var result = await svc.PollForTicketWithStatusAsync(qr.Key, 30, new SyncProgress(r => stages.Add(r.Stage)), CancellationToken.None);
            Assert.Equal(QrLoginStage.Confirmed, result.Stage);
            Assert.Equal(new[] { QrLoginStage.Confirmed }, stages);

            var ex = await svc.ExchangeTicketAsync(result.Ticket);
            Assert.True(ex.Ok, ex.Message);
            using var client = new QuarkClient(ex.Cookie, PanKind.Quark);
            var (valid, nick) = await client.ValidateAsync();
            Assert.True(valid);
            Assert.Equal("扫码用户", nick);
            Assert.Equal(acc.AvatarUrl, client.AvatarUrl);
            // AccountSig is expected to be "quark:" followed by the account uid.
            Assert.Equal("quark:" + acc.Uid, client.AccountSig);
            // 票据只能换一次。
            Assert.False((await svc.ExchangeTicketAsync(result.Ticket)).Ok);
        }

        [Fact]
        public async Task QrLogin_ExpiredCode_EndsPollingAsExpired()
        {
            using var svc = new LoginQrService();
            var qr = await svc.GetQrCodeAsync();
            // Once the code has expired, polling ends with Expired and no ticket, and Status must
            // not be -1.
            Server.QuarkQrExpire(qr.Key);
            var result = await svc.PollForTicketWithStatusAsync(qr.Key, 30, null, CancellationToken.None);
            Assert.Equal(QrLoginStage.Expired, result.Stage);
            Assert.Null(result.Ticket);
            Assert.NotEqual(-1, result.Status);
        }

        [Fact]
        public async Task Share_ParsedUrl_PasscodeChecked_ListedPageByPage()
        {
            var acc = Server.AddQuarkAccount("浏览者");
            var share = Server.AddQuarkShare("五十一个文件", "ab12");
            // 51 files plus one folder make 52 entries, which is more than one page holds, so the
            // loop below must fetch several pages.
            for (int i = 0; i < 51; i++) share.Root.File("f" + i.ToString("D2") + ".bin", new byte[] { (byte)i });
            share.Root.Folder("子目录");

            // Parse takes the share id from the path and the passcode from the pwd query
            // parameter.
            ShareUrlInfo info = ShareUrlParser.Parse("https://pan.quark.cn/s/" + share.PwdId + "?pwd=ab12");
            using var client = new QuarkClient(acc.Cookie, PanKind.Quark);
            // An empty passcode on a protected share raises PasscodeRequiredException carrying the
            // share title. A wrong code raises a plain QuarkApiException, so callers can tell "ask
            // for a code" from "code rejected".
            var need = await Assert.ThrowsAsync<PasscodeRequiredException>(() => client.GetStokenAsync(info.PwdId, ""));
            Assert.Equal("五十一个文件", need.ShareTitle);
            var wrong = await Assert.ThrowsAsync<QuarkApiException>(() => client.GetStokenAsync(info.PwdId, "zz99"));
            Assert.IsNotType<PasscodeRequiredException>(wrong);

            string stoken = await client.GetStokenAsync(info.PwdId, info.Passcode);
            Assert.False(string.IsNullOrEmpty(stoken));
            var seen = new List<QuarkFileEntry>();
            int pages = 0;
            QuarkClient.DirPage pg;
            // Pages are 1-based (++pages sends 1 first), and the loop stops when HasMore is false.
            do
            {
                pg = await client.ShareDetailPageAsync(info.PwdId, stoken, "0", ++pages, CancellationToken.None);
                seen.AddRange(pg.Items);
            } while (pg.HasMore);
            Assert.True(pages > 1);
            // 52 distinct fids shows that no entry was lost or repeated across pages; the folder
            // is expected first.
            Assert.Equal(52, seen.Select(e => e.Fid).Distinct().Count());
            Assert.True(seen[0].IsDir);
            // Every entry must carry a token, which link and save calls need along with the fid.
            Assert.All(seen, e => Assert.False(string.IsNullOrEmpty(e.Token)));
        }

        [Fact]
        public async Task ShareLink_ExpiredStoken_ReResolvesAlongRelDir()
        {
            var acc = Server.AddQuarkAccount("续传者");
            var share = Server.AddQuarkShare("续传", "r5t6");
            byte[] data = StandIn.Generate(1234, 7);
            var dir = share.Root.Folder("一级").Folder("二级");
            var file = dir.File("v.bin", data);
            using var client = new QuarkClient(acc.Cookie, PanKind.Quark);
            string oldStoken = await client.GetStokenAsync(share.PwdId, "r5t6");
            // Expiring stokens makes oldStoken stop working before the link is resolved.
            share.ExpireStokens();

            string freshStoken = null, freshToken = null;
            // The client gets the stale token "stale", the expired stoken, the passcode, the root
            // fid "0" and the relative folder path. It must get a fresh stoken, find the file
            // again and hand the new stoken and file token to the callback.
            ShareLinkResolution r = await client.ResolveShareLinkAsync(file.Fid, "stale", share.PwdId, oldStoken, "r5t6", "0", "一级\\二级",
                (s, t) => { freshStoken = s; freshToken = t; }, null, CancellationToken.None);
            Assert.True(r.ReResolved);
            using var http = new HttpClient();
            Assert.Equal(data, await http.GetByteArrayAsync(r.Url));
            Assert.NotEqual(oldStoken, freshStoken);
            // The fresh token must match what the folder listing shows under the fresh stoken.
            Assert.Contains(await client.ShareDetailAsync(share.PwdId, freshStoken, dir.Fid), e => e.Token == freshToken);

            // 提取码被改掉：重新解析不成，返回空结果而不抛出。
            share.Passcode = "zzzz";
            share.ExpireStokens();
            // With the passcode changed and stokens expired again, re-resolution cannot succeed;
            // the result has a null Url and ReResolved false instead of an exception.
            ShareLinkResolution dead = await client.ResolveShareLinkAsync(file.Fid, freshToken, share.PwdId, freshStoken, "r5t6", "0", "一级\\二级", null, null, CancellationToken.None);
            Assert.Null(dead.Url);
            Assert.False(dead.ReResolved);
        }

        [Fact]
        public async Task SaveShare_OverCapacity_IsReportedAsCapacity()
        {
            // A total of 1000 bytes against a 2000-byte file makes the save exceed capacity.
            var acc = Server.AddQuarkAccount("小容量", total: 1000);
            var share = Server.AddQuarkShare("大文件");
            share.Root.File("big.bin", new byte[2000]);
            using var client = new QuarkClient(acc.Cookie, PanKind.Quark);
            string stoken = await client.GetStokenAsync(share.PwdId, "");
            var e = (await client.ShareDetailAsync(share.PwdId, stoken, "0")).Single();
            var ex = await Assert.ThrowsAsync<QuarkApiException>(() => client.SaveShareAndGetFidsAsync(new[] { e.Fid }, new[] { e.Token }, "0", share.PwdId, stoken));
            // IsCapacityMessage must recognise the server's message text.
            Assert.True(QuarkClient.IsCapacityMessage(ex.Message));
        }

        [Fact]
        public async Task OwnDrive_ListDeletePurge()
        {
            var acc = Server.AddQuarkAccount("整理者");
            var docs = acc.Root.Folder("文档");
            var keep = acc.Root.File("keep.txt", new byte[10]);
            var gone = acc.Root.File("gone.txt", new byte[20]);
            // PanKind.Uc with the same cookie; the own-drive calls are expected to work for this
            // kind as well.
            using var client = new QuarkClient(acc.Cookie, PanKind.Uc);

            var root = await client.ListDirAsync("0", 1);
            // The expected order puts the folder before the files, then files by name; used space
            // is 10 + 20 = 30.
            Assert.Equal(new[] { docs.Fid, gone.Fid, keep.Fid }, root.Select(e => e.Fid));
            Assert.Equal(30, (await client.GetCapacityAsync()).Used);

            await client.DeleteAsync(new List<string> { gone.Fid });
            Assert.DoesNotContain(gone.Fid, (await client.ListDirAsync("0", 40)).Select(e => e.Fid));
            // Delete moves the file to the account's recycle bin, and purge then empties it.
            Assert.Contains(acc.Recycle.Values, n => n.Fid == gone.Fid);
            await client.PurgeRecycleAsync(new List<string> { gone.Fid });
            Assert.Empty(acc.Recycle);
        }

        [Fact]
        public async Task DeadCookie_ValidateFails_AndApiCallRaisesLoginExpiredOnce()
        {
            var acc = Server.AddQuarkAccount("过期者");
            acc.Dead = true;
            using var client = new QuarkClient(acc.Cookie, PanKind.Quark);
            var reasons = new List<string>();
            client.LoginExpired += r => reasons.Add(r);
            var (valid, nick) = await client.ValidateAsync();
            Assert.False(valid);
            Assert.Null(nick);
            // Both failing calls return 401, but LoginExpired is raised only once across them.
            for (int i = 0; i < 2; i++)
                Assert.Equal(401, (await Assert.ThrowsAsync<QuarkApiException>(() => client.GetCapacityAsync())).HttpStatus);
            Assert.Single(reasons);
        }

        [Fact]
        public async Task ShareCode_ResolvesToShareLinkWithPasscode()
        {
            // The third argument is the command code that appears in the pasted text below.
            var share = Server.AddQuarkShare("口令分享", "q1w2", "Kx82HdPq");
            string text = "我用夸克网盘分享了「口令分享」，复制整段打开夸克APP /~Kx82HdPq~:/";
            Assert.True(ShareCommandResolver.LooksLikeCommand(text));
            ShareCommandResult r = await ShareCommandResolver.ResolveAsync(text);
            Assert.True(r.Success, r.Reason);
            Assert.Equal(PanKind.Quark, r.Kind);
            Assert.Equal("q1w2", r.Passcode);
            Assert.Equal(share.PwdId, PanUrlParser.Parse(r.Url).ShareId);

            // An unknown code fails with a non-empty Reason instead of throwing.
            ShareCommandResult dead = await ShareCommandResolver.ResolveAsync("/~NoSuchCode~:/");
            Assert.False(dead.Success);
            Assert.False(string.IsNullOrEmpty(dead.Reason));
        }

        /// <summary>Reports on the calling thread (Progress&lt;T&gt; would post to the thread pool).</summary>
        private sealed class SyncProgress : IProgress<QrPollResult>
        {
            private readonly Action<QrPollResult> _on;
            public SyncProgress(Action<QrPollResult> on) { _on = on; }
            public void Report(QrPollResult value) => _on(value);
        }
    }
}
