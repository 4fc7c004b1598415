/*
 * Tests ResumePolicy, which decides whether a stored task can resume. When it cannot, Check gives
 * a badge together with a reason and a next action.
 */
using AllaVel.Core.Models;
using Xunit;

namespace AllaVel.Tests.Core
{
    public class ResumePolicyTests
    {
        /// <summary>
        /// The checks run in order: a missing destination first, then a missing fid, then a share
        /// record holding a token and pwdId but no stoken. A share record with only a share URL, or
        /// one with a nonzero pan kind, resumes without those tokens.
        /// </summary>
        [Theory]
        [InlineData(null, null, false, null, null, null, 0, null, "缺下载路径")]
        [InlineData("d", "", false, null, null, null, 0, null, "缺文件信息")]
        [InlineData("d", "f", true, "t", "p", null, 0, null, "需重新解析")]
        [InlineData("d", "f", false, null, null, null, 0, null, null)]
        [InlineData("d", "f", true, "t", "p", "s", 0, null, null)]
        [InlineData("d", "f", true, null, null, null, 0, "https://pan.quark.cn/s/abc", null)]
        [InlineData("d", "f", true, null, null, null, 2, null, null)]
        public void Check_GivesBadgeOnlyWhenItCannotResume(string dest, string fid, bool fromShare,
            string token, string pwdId, string stoken, int panKind, string shareUrl, string badge)
        {
            var r = ResumePolicy.Check(dest, fid, fromShare, token, pwdId, stoken, panKind, shareUrl);
            Assert.Equal(badge == null, r.Can);
            Assert.Equal(badge, r.Badge);
            // Reason and NextAction are both null exactly when the task can resume.
            Assert.Equal(badge == null, r.Reason == null && r.NextAction == null);
        }

        [Fact]
        public void CanResume_IgnoresShareUrl()
        {
            // CanResume takes no share URL. So the same share record without tokens is refused,
            // unless a nonzero kind, here 3, is passed.
            Assert.False(ResumePolicy.CanResume("d", "f", true, null, null, null));
            Assert.True(ResumePolicy.CanResume("d", "f", true, null, null, null, 3));
        }
    }
}
