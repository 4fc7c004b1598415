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
            var acc = Server.AddQuarkAccount("探测者");
            var share = Server.AddQuarkShare("还在", "k7k7");
            using var qc = new QuarkClient(acc.Cookie, PanKind.Quark);
            Assert.False(string.IsNullOrEmpty(await qc.GetStokenAsync(share.PwdId, "k7k7")));
            Assert.Equal(ShareProbeStatus.Invalid, await Judge(() => qc.GetStokenAsync(share.PwdId, "0000"), PanKind.Quark));
            Assert.Equal(ShareProbeStatus.Invalid, await Judge(() => qc.GetStokenAsync("0000gone0000", ""), PanKind.Quark));

            var dead = Server.AddQuarkAccount("掉线者");
            dead.Dead = true;
            using var dq = new QuarkClient(dead.Cookie, PanKind.Quark);
            Assert.Equal(ShareProbeStatus.Unknown, await Judge(() => dq.GetStokenAsync(share.PwdId, "k7k7"), PanKind.Quark));

            // 别家网盘：探测就是列一次分享根（迅雷的根是 ""）。
            var me = Server.Xunlei.AddAccount("xr.probe." + Guid.NewGuid().ToString("N"), "探测者");
            using IPanProvider xl = PanProviderRegistry.Create(PanKind.Xunlei, new PanCredential
            {
                PanToken = Server.Xunlei.IssueAccessToken(me), DeviceId = "dev-probe", CaptchaToken = Server.Xunlei.IssueCaptchaToken("dev-probe"),
            });
            var gone = new PanShareRef { Kind = PanKind.Xunlei, ShareId = "VNgone0000", Passcode = "" };
            Assert.Equal(ShareProbeStatus.Invalid, await Judge(() => xl.ListShareDirAsync(gone, ""), PanKind.Xunlei));
        }

        private static async Task<ShareProbeStatus> Judge(Func<Task> probe, PanKind kind)
        {
            var ex = await Assert.ThrowsAnyAsync<QuarkApiException>(probe);
            return ShareProbeClassifier.FromApiException(ex, PanUrlParser.DisplayNameOf(kind)).Status;
        }
    }
}
