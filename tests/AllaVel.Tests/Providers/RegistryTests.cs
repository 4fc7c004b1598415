/*
 * Tests that PanProviderRegistry maps each PanKind to its provider class, or refuses unsupported
 * kinds, and how providers report login state. The first theory builds providers from an all-empty
 * credential and checks the concrete type, the not-logged-in state and the credential hint. The
 * second gives a provider one rejected token. It then checks that ValidateAsync fails with an
 * empty nickname, that LastError names the server's reason and that the login state asks for a
 * fresh login.
 */
using System;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Providers;
using AllaVel.Providers.Aliyun;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Xunlei;
using Xunit;

namespace AllaVel.Tests.Providers
{
    public class RegistryTests
    {
        [Theory]
        [InlineData(PanKind.Quark, typeof(QuarkProviderAdapter))]
        [InlineData(PanKind.Uc, typeof(QuarkProviderAdapter))]
        [InlineData(PanKind.Aliyun, typeof(AliyunClient))]
        [InlineData(PanKind.Xunlei, typeof(XunleiClient))]
        [InlineData(PanKind.Baidu, typeof(NotSupportedException))]
        public void Create_GivesEachKindItsClient_OrRefuses(PanKind kind, Type expected)
        {
            // The app builds one credential with every field empty when nothing is saved.
            var cred = new PanCredential { QuarkCookie = "", UcCookie = "", RefreshToken = "", AccessToken = "", PanToken = "" };
            if (expected == typeof(NotSupportedException))
            {
                // Baidu has no client, so Create throws, and the early return skips the hint check
                // for it.
                Assert.Throws<NotSupportedException>(() => PanProviderRegistry.Create(kind, cred));
                return;
            }
            using (var p = PanProviderRegistry.Create(kind, cred))
            {
                Assert.IsType(expected, p);
                // Empty strings in every field must count as not logged in, not only null fields.
                Assert.False(p.IsLoggedIn);
            }
            // Every kind that has a client must offer a non-empty hint text.
            Assert.False(string.IsNullOrEmpty(PanProviderRegistry.CredentialHint(kind)));
        }

        [Theory]
        [InlineData(PanKind.Aliyun, "rt", "InvalidParameter.RefreshToken")]
        [InlineData(PanKind.Aliyun, "at", "AccessTokenInvalid")]
        [InlineData(PanKind.Xunlei, "pan", "unauthenticated")]
        public async Task RejectedToken_ValidateFalse_LastErrorSaysWhy(PanKind kind, string field, string reason)
        {
            var cred = new PanCredential();
            if (field == "rt") cred.RefreshToken = "rt.revoked";
            if (field == "at") cred.AccessToken = "at.revoked";
            if (field == "pan") cred.PanToken = "xt.revoked";
            // The property is read only for its side effect, and the value is discarded.
            _ = StandIn.Server;
            using (var p = PanProviderRegistry.Create(kind, cred))
            {
                // IsLoggedIn is true just because a token is present; only ValidateAsync shows
                // whether the server accepts it.
                Assert.True(p.IsLoggedIn);
                var (valid, nick) = await p.ValidateAsync();
                Assert.False(valid);
                Assert.Equal("", nick);
                Assert.Contains(reason, p.LastError);
                // The cast requires every provider built here to implement IPanLoginStateSource.
                Assert.True(((IPanLoginStateSource)p).LoginState.NeedsRelogin);
            }
        }
    }
}
