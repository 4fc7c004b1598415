/*
 * Drives AliyunClient against accounts on StandIn.Server. It covers refresh-token login with
 * rotation, listing the own drive and a share, fetching download links, deletion, the
 * device-session limit, reuse of a saved device key, and renewal after the access token expires.
 * Each test creates its own account under a GUID-suffixed refresh token, so tests sharing the
 * server do not touch each other's data. Providers are built through PanProviderRegistry or the
 * constructor, then cast to AliyunClient to read token and device state that IPanProvider does not
 * expose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Providers;
using AllaVel.Providers.Aliyun;
using AllaVel.Providers.Shared;
using AllaVel.Stubs;
using Xunit;

namespace AllaVel.Tests.Providers
{
    public class AliyunClientTests
    {
        /// <summary>
        /// The download URLs are fetched with this client, which sends no drive credentials, so a
        /// test passes only if the link alone is enough to get the bytes.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        [Fact]
        public async Task RefreshTokenLogin_ListsOwnDrive_LinkDownloads_DeleteTrashes()
        {
            var server = StandIn.Server;
            var acct = server.Aliyun.AddAccount("rt.own." + Guid.NewGuid().ToString("N"), "阿里用户");
            string folder = acct.AddFolder("root", "文档");
            byte[] data = StandIn.Generate(4096, 7);
            string file = acct.AddFile("root", "a.bin", data);

            var p = PanProviderRegistry.Create(PanKind.Aliyun, new PanCredential { RefreshToken = acct.RefreshToken });
            var ali = (AliyunClient)p;
            // Captured before ValidateAsync so that rotation can be seen afterwards.
            string firstRt = ali.RefreshToken;
            var (valid, nick) = await p.ValidateAsync();

            Assert.True(valid, p.LastError);
            Assert.Equal("阿里用户", nick);
            Assert.NotEqual(firstRt, ali.RefreshToken);                 // rotated ...
            Assert.Equal(acct.RefreshToken, ali.RefreshToken);          // ... to the one the server now holds
            // After a normal login both flags stay unset.
            Assert.False(ali.IsShortLivedOnly);
            Assert.Null(ali.DeviceSessionNote);

            // "0" is passed here and "root" after the delete; both are expected to list the drive
            // root, with entries in the order shown.
            var list = await p.ListOwnDirAsync("0");
            Assert.Equal(new[] { "a.bin", "文档" }, list.Select(e => e.Name).ToArray());
            Assert.True(list.Single(e => e.Fid == folder).IsDir);
            // Used space equals the one 4096-byte file, so the folder adds nothing.
            Assert.Equal(data.Length, (await p.GetSpaceAsync()).Used);

            // The entry carries only Fid, so the link must be resolvable from the id alone.
            var links = await p.GetOwnDownloadLinksAsync(new List<PanFileEntry> { new PanFileEntry { Fid = file } }, CancellationToken.None);
            Assert.Equal(data, await Http.GetByteArrayAsync(links.Single().DownloadUrl));

            await p.DeleteFilesAsync(new List<string> { file });
            Assert.DoesNotContain(await p.ListOwnDirAsync("root"), e => e.Fid == file);
            p.Dispose();
        }

        [Fact]
        public async Task Share_ListedThroughFolders_AndLinked()
        {
            var server = StandIn.Server;
            var owner = server.Aliyun.AddAccount("rt.owner." + Guid.NewGuid().ToString("N"), "分享者");
            string dir = owner.AddFolder("root", "合集");
            byte[] data = StandIn.Generate(3000, 9);
            string file = owner.AddFile(dir, "b.mkv", data);
            owner.AddFile("root", "不在分享里.txt", new byte[3]);
            // The share covers only the folder, so the root-level file must not appear when the
            // share root is listed.
            string shareId = server.Aliyun.AddShare(owner, "ab12", dir);
            // A second account opens the share, which checks that a user other than the owner can
            // list it.
            var me = server.Aliyun.AddAccount("rt.me." + Guid.NewGuid().ToString("N"), "我");

            using (IPanProvider p = PanProviderRegistry.Create(PanKind.Aliyun, new PanCredential { RefreshToken = me.RefreshToken }))
            {
                var share = new PanShareRef { Kind = PanKind.Aliyun, ShareId = shareId, Passcode = "ab12" };
                var root = await p.ListShareDirAsync(share, "root");
                Assert.Equal("合集", Assert.Single(root).Name);
                var inner = await p.ListShareDirAsync(share, dir);
                Assert.Equal(file, Assert.Single(inner).Fid);

                var links = await p.GetShareDownloadLinksAsync(share, new List<PanFileEntry> { new PanFileEntry { Fid = file } }, CancellationToken.None);
                Assert.Equal(data, await Http.GetByteArrayAsync(links.Single().DownloadUrl));

                var wrong = new PanShareRef { Kind = PanKind.Aliyun, ShareId = shareId, Passcode = "zzzz" };
                // Same share, wrong passcode; the exception message is expected to carry
                // "SharePwd".
                var ex = await Assert.ThrowsAsync<QuarkApiException>(() => p.ListShareDirAsync(wrong, "root"));
                Assert.Contains("SharePwd", ex.Message);
            }
        }

        [Fact]
        public async Task DeviceLimit_LoginStands_NoteSaysResult_ListingRefused()
        {
            var server = StandIn.Server;
            var acct = server.Aliyun.AddAccount("rt.lim." + Guid.NewGuid().ToString("N"), "满设备");
            // Filling Sessions with MaxDevices other entries leaves no free slot for this client's
            // device.
            for (int i = 0; i < server.Aliyun.MaxDevices; i++) acct.Sessions["other" + i] = "04";

            // The fifth and sixth constructor arguments take a device id and key, as the
            // device-key test shows; null here leaves the client to set its own.
            using (var ali = new AliyunClient(acct.RefreshToken, null, null, null, null, null))
            {
                // Validation is still expected to report valid while the own-drive listing is
                // refused, and DeviceSessionNote is expected to mention "result".
                var (valid, _) = await ali.ValidateAsync();
                await Assert.ThrowsAsync<QuarkApiException>(() => ali.ListOwnDirAsync("root"));

                Assert.True(valid);
                Assert.Contains("result", ali.DeviceSessionNote);
            }
        }

        [Fact]
        public async Task DeviceKey_KeptAcrossClients_SessionStillSigned()
        {
            var server = StandIn.Server;
            var acct = server.Aliyun.AddAccount("rt.key." + Guid.NewGuid().ToString("N"), "同一设备");
            string dev, key;
            using (var first = new AliyunClient(acct.RefreshToken, null, null, null, null, null))
            {
                Assert.True((await first.ValidateAsync()).valid);
                // Read after validation, once the client has set them.
                dev = first.DeviceId; key = first.DevicePrivateKey;
            }
            // The app stores DeviceId / DevicePrivateKey and hands them back on the next start.
            using (var again = new AliyunClient(acct.RefreshToken, null, null, null, dev, key))
            {
                // The second client lists without validating first and keeps the same key. The
                // account still has a single session, so the server counted one device, not two.
                await again.ListOwnDirAsync("root");
                Assert.Equal(key, again.DevicePrivateKey);
                Assert.Single(acct.Sessions);
            }
        }

        [Fact]
        public async Task ExpiredAccessToken_RenewedWithRefreshToken_CallGoesThrough()
        {
            var server = StandIn.Server;
            var acct = server.Aliyun.AddAccount("rt.exp." + Guid.NewGuid().ToString("N"), "过期");
            acct.AddFile("root", "c.txt", new byte[5]);
            string rt = acct.RefreshToken;
            // The credential starts with both a refresh token and an access token that is still
            // live.
            var cred = new PanCredential { RefreshToken = rt, AccessToken = server.Aliyun.IssueAccessToken(acct) };
            using (var ali = (AliyunClient)PanProviderRegistry.Create(PanKind.Aliyun, cred))
            {
                Assert.True((await ali.ValidateAsync()).valid);     // user and device session set up on the live token
                server.Aliyun.ExpireAccessTokens(acct);              // the token the app saved runs out
                // The listing succeeds after expiry, so the client must renew by itself; both
                // tokens differ afterwards, so renewal also rotated the refresh token.
                Assert.Equal("c.txt", Assert.Single(await ali.ListOwnDirAsync("root")).Name);
                Assert.NotEqual(rt, ali.RefreshToken);
                Assert.NotEqual(cred.AccessToken, ali.AccessToken);
            }
        }
    }
}
