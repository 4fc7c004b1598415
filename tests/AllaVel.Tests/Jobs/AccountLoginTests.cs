using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using AllaVel.Core.Api;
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

        /// <summary>
        /// A login ends with AccountStore.Save / UpdateAvatar / SetPrimary; switching drives later takes GetPrimary.
        /// The credential is left empty: SecretProtector's DPAPI does not run here.
        /// </summary>
        [Fact]
        public void AccountArchive_LastLoginIsThePrimaryTheDriveSwitchUses()
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string a = "甲-" + id, b = "乙-" + id;
            try
            {
                AccountStore.Save(a, "甲", "", (int)PanKind.Quark, "a" + id);
                AccountStore.SetPrimary((int)PanKind.Quark, a);
                AccountStore.Save(b, "乙", "", (int)PanKind.Quark, "b" + id);
                AccountStore.UpdateAvatar((int)PanKind.Quark, b, "https://img.example/b.png");
                AccountStore.SetPrimary((int)PanKind.Quark, b);
                var primary = AccountStore.GetPrimary((int)PanKind.Quark);
                Assert.Equal((b, "乙", "https://img.example/b.png"), (primary.Key, primary.DisplayName, primary.AvatarUrl));

                // 甲 logs in again under another nick: same account id, so its one file is updated and it leads again.
                AccountStore.Save(a + "x", "甲2", "", (int)PanKind.Quark, "a" + id);
                AccountStore.SetPrimary((int)PanKind.Quark, a);
                var mine = AccountStore.LoadAll(PanKind.Quark).Where(p => p.Key.Contains(id)).ToList();
                Assert.Equal(new[] { (a, "甲2", true), (b, "乙", false) }, mine.Select(p => (p.Key, p.DisplayName, p.IsPrimary)));
            }
            finally
            {
                AccountStore.Remove((int)PanKind.Quark, a, out _);
                AccountStore.Remove((int)PanKind.Quark, b, out _);
            }
        }

        /// <summary>
        /// A key of 40 or more characters whose file holds another account: Save moves to a suffixed key (SafeKey cuts
        /// names at 40), and the other account's file keeps its cookie. The other file is written by hand, as a
        /// plain-text cookie never reaches DPAPI.
        /// </summary>
        [Fact]
        public void AccountArchive_LongKeyHeldByAnotherAccount_SavedBesideIt()
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string key = id + "-" + new string('长', 40);
            string dir = AccountStore.KindDirPath((int)PanKind.Quark);
            Directory.CreateDirectory(dir);
            using (var fs = File.Create(Path.Combine(dir, AccountStore.SafeKey(key) + ".xml")))
                new XmlSerializer(typeof(AccountProfile)).Serialize(fs, new AccountProfile { Key = key, Nick = "乙", Cookie = "__puus=" + id });
            try
            {
                Assert.True(Task.Run(() => AccountStore.Save(key, "甲", "", (int)PanKind.Quark, "a" + id)).Wait(TimeSpan.FromSeconds(10)));
                var mine = AccountStore.LoadAll(PanKind.Quark).Where(p => p.Key.StartsWith(id)).OrderBy(p => p.Nick, StringComparer.Ordinal);
                Assert.Equal(new[] { ("乙", "__puus=" + id), ("甲", "") }, mine.Select(p => (p.Nick, p.Cookie)));
            }
            finally
            {
                foreach (var f in Directory.GetFiles(dir, id + "*")) File.Delete(f);
            }
        }

        /// <summary>
        /// An Aliyun login with a raw credential and no nick while another account's profile exists: it is saved under
        /// its own key and the other profile keeps its cookie. The credential comes already protected, so no DPAPI runs.
        /// </summary>
        [Fact]
        public void AccountArchive_RawCredentialWithoutNick_LeavesTheOtherAccountsProfile()
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            var ser = new XmlSerializer(typeof(AccountProfile));
            string dir = AccountStore.KindDirPath((int)PanKind.Aliyun), other = Path.Combine(dir, id + "-乙.xml");
            Directory.CreateDirectory(dir);
            using (var fs = File.Create(other))
                ser.Serialize(fs, new AccountProfile { Key = id + "-乙", Nick = "乙", Cookie = "rt-" + id, IsPrimary = true });
            try
            {
                AccountStore.Save(id + "-甲", "", "enc:v1:" + id, (int)PanKind.Aliyun);
                Assert.True(File.Exists(Path.Combine(dir, id + "-甲.xml")));
                using (var fs = File.OpenRead(other))
                    Assert.Equal("rt-" + id, ((AccountProfile)ser.Deserialize(fs)).Cookie);
            }
            finally
            {
                foreach (var f in Directory.GetFiles(dir, id + "*")) File.Delete(f);
            }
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
