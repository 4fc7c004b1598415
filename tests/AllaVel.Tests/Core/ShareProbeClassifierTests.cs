/*
 * Tests ShareProbeClassifier, which turns a share-check API exception into a status and a reason
 * for the user. Server errors, rate limiting, network failures and login problems stay Unknown,
 * with a hint to retry. Wording that says the link is gone, or that the passcode is wrong, gives
 * Invalid. Anything else is Unknown as unclear.
 */
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    public class ShareProbeClassifierTests
    {
        /// <summary>
        /// Status is weighed before wording. A 500 stays Unknown even though its message says the
        /// share expired. A 403 whose message says the share does not exist is Invalid, while a 403
        /// with other text counts as a network failure. A message asking for a passcode, as opposed
        /// to saying it is wrong, is not Invalid.
        /// </summary>
        [Theory]
        [InlineData("分享已失效", 500, ShareProbeStatus.Unknown, "夸克暂时判断不了（服务端临时故障），过会儿再试")]
        [InlineData("", 429, ShareProbeStatus.Unknown, "夸克暂时判断不了（被限流或超时），过会儿再试")]
        [InlineData("", null, ShareProbeStatus.Unknown, "夸克暂时判断不了（网络没通），过会儿再试")]
        [InlineData("forbidden", 403, ShareProbeStatus.Unknown, "夸克暂时判断不了（网络没通），过会儿再试")]
        [InlineData("登录已失效", 401, ShareProbeStatus.Unknown, "夸克暂时判断不了（登录态或账号权限问题），请重新登录后再试")]
        [InlineData("分享不存在", 403, ShareProbeStatus.Invalid, "链接已失效，或提取码不对")]
        [InlineData("提取码错误", 400, ShareProbeStatus.Invalid, "链接已失效，或提取码不对")]
        [InlineData("share not found", null, ShareProbeStatus.Invalid, "链接已失效，或提取码不对")]
        [InlineData("请求超时", null, ShareProbeStatus.Unknown, "夸克暂时判断不了（网络没通），过会儿再试")]
        [InlineData("需要提取码", 400, ShareProbeStatus.Unknown, "夸克给了个说不清的错误，暂时判断不了")]
        [InlineData("奇怪的错误", 404, ShareProbeStatus.Unknown, "夸克给了个说不清的错误，暂时判断不了")]
        public void FromApiException_NeverCallsTransientOrUnclearFailuresDead(string message, int? status,
            ShareProbeStatus expected, string reason)
        {
            // The second argument is the service name put into the reason. With null, the reason
            // speaks of the server in general.
            var r = ShareProbeClassifier.FromApiException(new QuarkApiException(message, status), "夸克");
            Assert.Equal(expected, r.Status);
            Assert.Equal(reason, r.Reason);
        }

        [Fact]
        public void FromApiException_NullExceptionAndName_IsUnclearFromServer()
        {
            var r = ShareProbeClassifier.FromApiException(null, null);
            Assert.Equal(ShareProbeStatus.Unknown, r.Status);
            Assert.Equal("服务端给了个说不清的错误，暂时判断不了", r.Reason);
            Assert.False(ShareProbeClassifier.IsTransientException(null));
        }

        /// <summary>
        /// Only a wrong passcode counts. An empty or missing one, a prompt to enter one, or an
        /// unrelated file error does not.
        /// </summary>
        [Theory]
        [InlineData("提取码错误", true)]
        [InlineData("Password incorrect", true)]
        [InlineData("密码为空或错误", false)]
        [InlineData("请输入提取码", false)]
        [InlineData("文件错误", false)]
        [InlineData(null, false)]
        public void LooksPasscodeError_WrongCodeOnly(string message, bool expected)
        {
            Assert.Equal(expected, ShareProbeClassifier.LooksPasscodeError(message));
        }

        /// <summary>
        /// Account or token wording rules a message out, even when it contains words like wrong or
        /// expired. Cancelled or deleted shares count, and an empty message does not.
        /// </summary>
        [Theory]
        [InlineData("access_token expired", false)]
        [InlineData("账号或密码错误", false)]
        [InlineData("分享已取消", true)]
        [InlineData("File Deleted", true)]
        [InlineData("", false)]
        public void LooksInvalidByWording_AccountWordingWins(string message, bool expected)
        {
            Assert.Equal(expected, ShareProbeClassifier.LooksInvalidByWording(message));
        }
    }
}
