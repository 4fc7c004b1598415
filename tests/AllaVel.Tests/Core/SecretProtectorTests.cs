/*
 * Tests SecretProtector's pass-through cases: empty and null input, values already carrying the
 * enc:v1: prefix, plain legacy text, and a malformed cipher.
 */
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    /// <summary>Only the paths that never reach DPAPI (Windows-only).</summary>
    public class SecretProtectorTests
    {
        [Fact]
        public void PassThrough_EmptyProtectedAndLegacyPlain()
        {
            Assert.Equal("", SecretProtector.ProtectField(""));
            Assert.Null(SecretProtector.ProtectField(null));
            Assert.Equal("enc:v1:AAAA", SecretProtector.ProtectField("enc:v1:AAAA"));
            Assert.Equal("", SecretProtector.Protect(null));
            Assert.Equal("cookie=1", SecretProtector.UnprotectField("cookie=1"));
            // The prefix check is case-sensitive, so upper-case ENC:V1: is not treated as
            // protected.
            Assert.False(SecretProtector.IsProtected("ENC:V1:x"));
        }

        [Fact]
        public void Unprotect_MalformedCipher_GivesEmptyNeverCipherText()
        {
            // Base64 that cannot be decoded after the prefix gives an empty string, never the
            // stored text.
            Assert.Equal("", SecretProtector.UnprotectField("enc:v1:%%%not base64"));
        }
    }
}
