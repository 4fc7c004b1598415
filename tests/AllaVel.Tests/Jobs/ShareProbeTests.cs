/*
 * Makes real probe calls against shares and accounts on StandIn.Server and hands each thrown
 * QuarkApiException to ShareProbeClassifier. A wrong passcode, or a share id that was never added,
 * must be judged Invalid, while a failed login must be judged Unknown. Judge wraps the
 * throw-then-classify step that every case shares.
 */
using System;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using AllaVel.Providers;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;
using AllaVel.Stubs;
using Xunit;

namespace AllaVel.Tests.Jobs
{
    /// <summary>Validity probe of parse-history and favourite entries: the probe's real failures, judged as the app judges them.</summary>
    public class ShareProbeTests
    {
        private static StandInServer Server => StandIn.Server;

        [Fact]
        public async Task Probe_GoneOrWrongCodeShareIsInvalid_LoginTroubleStaysUnknown()
        {
            var share = Server.AddQuarkShare("还在", "k7k7");
            share.Root.File("a.mp4", new byte[] { 1 });
            // 没登录时探测（和解析）用空 Cookie 的客户端：公开分享照样打得开、列得出。
            using var qc = new QuarkClient("", PanKind.Quark);
            // Opening and listing the share with the right passcode first shows that the failures
            // below come from the passcode or the id, not from the client.
            string stoken = await qc.GetStokenAsync(share.PwdId, "k7k7");
            Assert.Equal("a.mp4", Assert.Single((await qc.ShareDetailPageAsync(share.PwdId, stoken, "0", 1, default)).Items).Name);
            // Same share, wrong passcode.
            Assert.Equal(ShareProbeStatus.Invalid, await Judge(() => qc.GetStokenAsync(share.PwdId, "0000"), PanKind.Quark));
            // An id that was never added, with an empty passcode.
            Assert.Equal(ShareProbeStatus.Invalid, await Judge(() => qc.GetStokenAsync("0000gone0000", ""), PanKind.Quark));

            // 别家网盘：探测就是列一次分享根（迅雷 ""，阿里 "root"）。
            var me = Server.Xunlei.AddAccount("xr.probe." + Guid.NewGuid().ToString("N"), "探测者");
            using IPanProvider xl = PanProviderRegistry.Create(PanKind.Xunlei, new PanCredential
            {
                PanToken = Server.Xunlei.IssueAccessToken(me), DeviceId = "dev-probe", CaptchaToken = Server.Xunlei.IssueCaptchaToken("dev-probe"),
            });
            // This ShareId was never registered, and it is listed at the Xunlei root "".
            var gone = new PanShareRef { Kind = PanKind.Xunlei, ShareId = "VNgone0000", Passcode = "" };
            Assert.Equal(ShareProbeStatus.Invalid, await Judge(() => xl.ListShareDirAsync(gone, ""), PanKind.Xunlei));
            // 登录态坏了只算「判断不了」，不给分享判死。
            using IPanProvider ali = PanProviderRegistry.Create(PanKind.Aliyun, new PanCredential { RefreshToken = "rt.revoked" });
            var aliShare = new PanShareRef { Kind = PanKind.Aliyun, ShareId = "anyshare", Passcode = "" };
            // A revoked refresh token makes the call fail on the login side, so the share itself
            // cannot be judged and the result must be Unknown.
            Assert.Equal(ShareProbeStatus.Unknown, await Judge(() => ali.ListShareDirAsync(aliShare, "root"), PanKind.Aliyun));
        }

        /// <summary>
        /// ThrowsAnyAsync accepts QuarkApiException or any subclass and fails the test if nothing
        /// is thrown, so the Xunlei and Aliyun providers are also expected to raise this type. The
        /// kind's display name goes to the classifier with the exception, and only Status is
        /// returned.
        /// </summary>
        private static async Task<ShareProbeStatus> Judge(Func<Task> probe, PanKind kind)
        {
            var ex = await Assert.ThrowsAnyAsync<QuarkApiException>(probe);
            return ShareProbeClassifier.FromApiException(ex, PanUrlParser.DisplayNameOf(kind)).Status;
        }
    }
}
