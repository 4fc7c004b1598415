/*
 * Tests the Xunlei provider in three areas: parsing the pipe-separated credential record,
 * refresh-token rotation in XunleiLoginService, and full share and own-drive flows against
 * accounts created on StandIn.Server. Each account name gets a fresh Guid suffix, so repeated runs
 * on the shared server never reuse an account. The share test follows the app's order: build a
 * record, parse it, create the provider through the registry and attach a captcha fetcher. It then
 * lists the share, fetches download links and finally tries a wrong passcode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using AllaVel.Providers;
using AllaVel.Providers.Shared;
using AllaVel.Providers.Xunlei;
using AllaVel.Stubs;
using Xunit;

namespace AllaVel.Tests.Providers
{
    public class XunleiClientTests
    {
        [Theory]
        [InlineData("tok|rt1|sub9|dev1|cap1", true, "tok", "rt1", "sub9", "dev1", "cap1")]
        [InlineData("Bearer tok|rt1|dev1|cap1", true, "tok", "rt1", "", "dev1", "cap1")]
        [InlineData("tok|rt1", true, "tok", "rt1", "", "", "")]
        [InlineData("plain-token", false, "", "", "", "", "")]
        [InlineData("|rt1|sub|dev|cap", false, "", "rt1", "", "", "")]
        public void TryParseRecord_Fields(string record, bool ok, string token, string rt, string sub, string dev, string cap)
        {
            Assert.Equal(ok, XunleiProtocol.TryParseRecord(record, out var t, out var r, out var s, out var d, out var c));
            if (!ok) return;
            Assert.Equal(new[] { token, rt, sub, dev, cap }, new[] { t, r, s, d, c });
        }

        [Fact]
        public async Task RefreshWeb_RotatesRefreshToken_OldOneRejectedAsInvalidGrant()
        {
            var acct = StandIn.Server.Xunlei.AddAccount("xr.web." + Guid.NewGuid().ToString("N"), "迅雷用户");
            string rt = acct.RefreshToken;
            using (var svc = new XunleiLoginService("dev-web-1"))
            {
                // The same device id is given to the constructor and to the refresh call.
                var r = await svc.RefreshWebAsync(rt, "dev-web-1");
                Assert.True(r.Ok, svc.LastError);
                Assert.NotEqual(rt, r.RefreshToken);
                Assert.False(string.IsNullOrEmpty(r.AccessToken));

                // Once rotated, the old refresh token must be refused with HTTP 400 and
                // invalid_grant, both reported through LastError.
                var again = await svc.RefreshAsync(rt);
                Assert.False(again.Ok);
                Assert.Contains("HTTP 400", svc.LastError);
                Assert.Contains("invalid_grant", svc.LastError);
            }
        }

        [Fact]
        public async Task Share_WithStaleCaptcha_ListedAndSavedForLink()
        {
            var server = StandIn.Server;
            var owner = server.Xunlei.AddAccount("xr.o." + Guid.NewGuid().ToString("N"), "分享者");
            string dir = owner.AddFolder("", "剧集");
            byte[] data = StandIn.Generate(2048, 3);
            string file = owner.AddFile(dir, "e01.mp4", data);
            string shareId = server.Xunlei.AddShare(owner, "pw88", dir);
            var me = server.Xunlei.AddAccount("xr.me." + Guid.NewGuid().ToString("N"), "我");
            string token = server.Xunlei.IssueAccessToken(me);
            // A record from web login whose captcha token has gone stale; the app attaches the fetcher.
            string record = token + "|" + me.RefreshToken + "|" + me.Sub + "|dev-share-1|ck0.stale";
            Assert.True(XunleiProtocol.TryParseRecord(record, out var tok, out _, out _, out var dev, out var cap));
            // Only the token, device id and captcha are carried into the credential; the refresh
            // token and sub from the record are dropped.
            var p = PanProviderRegistry.Create(PanKind.Xunlei, new PanCredential { PanToken = tok, DeviceId = dev, CaptchaToken = cap });
            ((XunleiClient)p).CaptchaRefresher = XunleiCaptchaFetcher.FetchAsync;

            var share = new PanShareRef { Kind = PanKind.Xunlei, ShareId = shareId, Passcode = "pw88" };
            var root = await p.ListShareDirAsync(share, "");
            // The share root holds just the shared folder, and listing that folder by its fid
            // yields the one file.
            Assert.True(Assert.Single(root).IsDir);
            var inner = await p.ListShareDirAsync(share, dir);
            Assert.Equal("e01.mp4", Assert.Single(inner).Name);

            // Fetching links also stores a copy in the caller's drive: the bytes must match the
            // generated data, and StoredId must appear in own root "0".
            var links = await p.GetShareDownloadLinksAsync(share, new List<PanFileEntry> { new PanFileEntry { Fid = file } }, CancellationToken.None);
            var link = links.Single();
            Assert.Equal(data, await new HttpClient().GetByteArrayAsync(link.DownloadUrl));
            Assert.Contains(await p.ListOwnDirAsync("0"), e => e.Fid == link.StoredId && e.Name == "e01.mp4");

            var wrong = new PanShareRef { Kind = PanKind.Xunlei, ShareId = shareId, Passcode = "nope" };
            // Xunlei passcode errors surface as QuarkApiException, with PASS_CODE_ERROR in the
            // message.
            var ex = await Assert.ThrowsAsync<QuarkApiException>(() => p.ListShareDirAsync(wrong, ""));
            Assert.Contains("PASS_CODE_ERROR", ex.Message);
            p.Dispose();
        }

        [Fact]
        public async Task OwnDrive_ListedWithCapacity_DeleteTrashes()
        {
            var server = StandIn.Server;
            var me = server.Xunlei.AddAccount("xr.own." + Guid.NewGuid().ToString("N"), "自有");
            string file = me.AddFile("", "f.bin", new byte[1000]);
            me.AddFolder("", "目录");
            var cred = new PanCredential { PanToken = server.Xunlei.IssueAccessToken(me), DeviceId = "dev-own-1", CaptchaToken = server.Xunlei.IssueCaptchaToken("dev-own-1") };
            using (var p = PanProviderRegistry.Create(PanKind.Xunlei, cred))
            {
                // The file is listed before the folder, and "0" addresses the drive root.
                Assert.Equal(new[] { "f.bin", "目录" }, (await p.ListOwnDirAsync("0")).Select(e => e.Name).ToArray());
                var space = await p.GetSpaceAsync();
                // Used equals the single 1000-byte file, so the empty folder adds nothing.
                Assert.Equal(1000, space.Used);
                Assert.Equal(me.Limit, space.Total);

                await p.DeleteFilesAsync(new List<string> { file });
                // After the delete, listing the root with "" shows only the folder, so trashed
                // files are left out and "" reaches the same root as "0".
                Assert.Equal("目录", Assert.Single(await p.ListOwnDirAsync("")).Name);
            }
        }
    }
}
