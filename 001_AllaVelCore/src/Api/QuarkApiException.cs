/*
 * A drive API failure with an optional HTTP status, plus a two-state share check result. The
 * Aliyun client turns a missing status into 0, and 0 never means re-login.
 */
using System;

namespace AllaVel.Core.Api
{
    /// <summary>网盘接口返回的错误；HttpStatus 为空表示没有拿到 HTTP 状态（如网络异常）。</summary>
    public class QuarkApiException : Exception
    {
        public int? HttpStatus { get; }

        public QuarkApiException(string message, int? httpStatus = null, Exception inner = null)
            : base(message, inner)
        {
            HttpStatus = httpStatus;
        }
    }

    public enum ShareProbeStatus
    {
        /// <summary>
        /// This is the first member, so a new ShareProbeResult starts as Unknown.
        /// </summary>
        Unknown,
        Invalid,
    }

    /// <summary>一次分享核验的结论。</summary>
    public sealed class ShareProbeResult
    {
        public ShareProbeStatus Status { get; set; }
        public string Reason { get; set; }
    }
}
