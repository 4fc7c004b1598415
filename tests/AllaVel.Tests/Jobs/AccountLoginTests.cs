using System;
using System.Threading.Tasks;
using AllaVel.Core.Support;
using AllaVel.Providers.Uc;
using AllaVel.Providers.Xunlei;
using Xunit;

namespace AllaVel.Tests.Jobs
{
    /// <summary>Login jobs at the layer MainWindow calls (the account archive's DPAPI part cannot run here).</summary>
    public class AccountLoginTests
    {
        /// <summary>OnUcVerifyLogin: the pasted cookie is checked before ApplyLoginAsync; why feeds UcCookieReason.</summary>
        [Theory]
        [InlineData("live", true, null)]
        [InlineData("a=1; b=2", false, "__puus")]
        [InlineData("dead", false, "已失效")]
        public async Task UcCookiePaste_VerifiedBeforeLogin(string paste, bool ok, string whyHas)
        {
            var acc = StandIn.Server.AddQuarkAccount("UC用户");
            if (paste == "dead") acc.Dead = true;
            string cookie = paste == "live" || paste == "dead" ? acc.Cookie : paste;
            using var uc = new UcDriveClient(cookie, null);
            var (valid, nick, why) = await uc.ValidateCookieAsync(cookie);
            Assert.Equal(ok, valid);
            if (ok) Assert.Equal("UC用户", nick);
            else Assert.Contains(whyHas, why);
        }

        /// <summary>An "xlrt:" seed (startup, RunXunleiAutoRenewAsync): refresh, then a new client on the renewed token.</summary>
        [Fact]
        public async Task XunleiSeed_RenewedThenValidated_WithTheRotatedRefreshTokenKept()
        {
            var acct = StandIn.Server.Xunlei.AddAccount("xl.seed." + Guid.NewGuid().ToString("N"), "迅雷种子");
            string seed = "xlrt:" + acct.RefreshToken;
            using var refresher = new XunleiLoginService("", null);
            var r = await refresher.RefreshAsync(seed.Substring(5));
            Assert.True(r.Ok, refresher.LastError);
            Assert.False(string.IsNullOrEmpty(refresher.DeviceId));     // saved as XunleiDeviceId

            using var p = new XunleiClient(r.AccessToken, null, null, refresher.DeviceId, null) { CaptchaRefresher = XunleiCaptchaFetcher.FetchAsync };
            var (valid, nick) = await p.ValidateAsync();
            Assert.True(valid, p.LastError);
            Assert.Equal("迅雷种子", nick);
            Assert.True((await refresher.RefreshAsync(r.RefreshToken)).Ok);  // the next renewal uses what was saved
        }
    }
}
