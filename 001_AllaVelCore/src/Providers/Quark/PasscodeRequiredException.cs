using AllaVel.Core.Api;

namespace AllaVel.Providers.Quark
{
    /// <summary>分享要提取码而请求里没有给。</summary>
    public sealed class PasscodeRequiredException : QuarkApiException
    {
        /// <summary>分享标题（服务端给了才有）。</summary>
        public string ShareTitle { get; }

        public PasscodeRequiredException(string message, string shareTitle, int? httpStatus = null)
            : base(message, httpStatus)
        {
            ShareTitle = shareTitle;
        }
    }
}
