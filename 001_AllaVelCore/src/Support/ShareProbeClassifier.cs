/*
 * Turns a failed share check into an Invalid or Unknown verdict by looking at the API exception's
 * HTTP status and message wording. FromApiException is the entry point: it asks
 * IsTransientException first, then LooksInvalidByWording, and falls back to Unknown. Only explicit
 * invalid or wrong-passcode wording ever yields Invalid. LooksLikeAccountIssue acts as a veto
 * inside the wording check, so credential problems are not read as dead links.
 */
using AllaVel.Core.Api;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// 把一次失败的分享核验判成「失效」还是「核验不出来」。
    ///
    /// 失败分两类：
    ///   拿不准 = 服务端 5xx / 429 / 408 / 网络异常 / 登录态 / 账号权限，不能当死链。
    ///   失效   = 文案明确表示链接已失效、不存在，或提取码错误。
    /// 其余说不清的错误一律按「核验不出来」处理，不误判死链。
    /// </summary>
    public static class ShareProbeClassifier
    {
        public static bool IsTransientException(QuarkApiException ex)
        {
            if (ex == null) return false;
            int status = ex.HttpStatus ?? 0;
            // Rate limiting, request timeout and server errors are transient whatever the message
            // says; this is the same set as RetryPolicy.IsRetryableHttpStatus.
            if (status == 408 || status == 429 || (status >= 500 && status < 600)) return true;
            // 401/403 常见语义是凭证失效/无权限；若是链接无效，旧文案也会表现为 401/403，
            // 所以必须前置原意识别，不能因为状态码是 401/403 就一律判「核验不出来」。
            if (status == 401 || status == 403) return !LooksInvalidByWording(ex.Message);
            string msg = ex.Message ?? "";
            // A status outside the ranges above that comes with no message is treated as
            // transient, not as invalid.
            if (msg.Length == 0) return true;
            if (LooksLikeAccountIssue(msg)) return true;
            if (msg.IndexOf("超时", System.StringComparison.Ordinal) >= 0) return true;
            if (msg.IndexOf("timeout", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("网络", System.StringComparison.Ordinal) >= 0) return true;
            if (msg.IndexOf("限流", System.StringComparison.Ordinal) >= 0) return true;
            if (msg.IndexOf("请求过于频繁", System.StringComparison.Ordinal) >= 0) return true;
            if (msg.IndexOf("稍后", System.StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>登录态/账号权限类失败：token 失配、未登录、鉴权失败。这类失败不代表分享已失效。</summary>
        public static bool LooksLikeAccountIssue(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            string[] tokens = new[] { "登录", "账号", "账户", "未登录", "重新登录", "凭证", "授权", "session", "unauthorized" };
            foreach (string t in tokens)
                if (message.IndexOf(t, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // 含 token 字样（如 access_token= / "access token expired"）也算账号态，不是分享死了。
            return message.IndexOf("token", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>message 级失效兜底。账号态文案一律不算失效。</summary>
        public static bool LooksInvalidByWording(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            // Account wording wins over invalid wording, so a message that mentions both a token
            // and "invalid" is not treated as a dead link.
            if (LooksLikeAccountIssue(message)) return false;
            // 提取码错误优先认定为失效。
            if (LooksPasscodeError(message)) return true;
            string[] tokens = new[] { "已失效", "失效", "已取消", "取消分享", "不存在", "已删除", "invalid", "not found", "not exist", "deleted" };
            foreach (string t in tokens)
                if (message.IndexOf(t, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>提取码错误：文案提到提取码/密码，且表示码不对（而不是缺码）。
        /// 这是分享链接本身的问题，重新解析也回不来，按失效处理。</summary>
        public static bool LooksPasscodeError(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            string[] subjects = new[] { "提取码", "passcode", "pass_code", "密码", "password" };
            bool hasSubject = false;
            foreach (string s in subjects)
                if (message.IndexOf(s, System.StringComparison.OrdinalIgnoreCase) >= 0) { hasSubject = true; break; }
            // Passcode detection runs three steps in order: a subject word must be present, no
            // missing-code word may appear, and a wrong-code word must appear. For example,
            // "password incorrect" is true, "password required" is false, and "password" alone is
            // false.
            if (!hasSubject) return false;
            // 「需要提取码」等缺码提示不是码错 —— 调用方带码重试就能解决。
            string[] missing = new[] { "需要", "请输入", "未填", "为空", "缺少", "required", "missing", "empty", "need", "please input", "please enter" };
            foreach (string m in missing)
                if (message.IndexOf(m, System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            string[] wrong = new[] { "错误", "不对", "无效", "不正确", "有误", "incorrect", "invalid", "wrong", "mismatch", "error" };
            foreach (string w in wrong)
                if (message.IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// 把一个网盘 API 错误归一成一次核验的结论。
        /// 临时故障（5xx/429/408/网络/登录态）判「核验不出来」；文案明确失效判「失效」；
        /// 其余说不清的错误也只判「核验不出来」，reason 不报具体 HTTP 码。
        /// </summary>
        public static ShareProbeResult FromApiException(QuarkApiException ex, string panName)
        {
            // An empty pan name is replaced by a generic server label in the reason text.
            string name = string.IsNullOrEmpty(panName) ? "服务端" : panName;
            // A null exception is not transient and has a null message, so it falls through to the
            // final Unknown result.
            if (IsTransientException(ex))
            {
                if (LooksLikeAccountIssue(ex?.Message))
                    return new ShareProbeResult
                    {
                        Status = ShareProbeStatus.Unknown,
                        Reason = name + "暂时判断不了（登录态或账号权限问题），请重新登录后再试",
                    };
                int status = ex?.HttpStatus ?? 0;
                // The cause text follows the status: 429 or 408 gives the rate-limit or timeout
                // text, 500–599 gives the server-fault text, and anything else, including a
                // missing status, gives the no-network text.
                string why = (status == 429 || status == 408) ? "被限流或超时"
                           : status >= 500 ? "服务端临时故障" : "网络没通";
                return new ShareProbeResult
                {
                    Status = ShareProbeStatus.Unknown,
                    Reason = name + "暂时判断不了（" + why + "），过会儿再试",
                };
            }
            // Example: status 404 with the message "not found" is not transient and contains an
            // invalid keyword but no account keyword, so it becomes Invalid.
            if (LooksInvalidByWording(ex?.Message))
                return new ShareProbeResult { Status = ShareProbeStatus.Invalid, Reason = "链接已失效，或提取码不对" };
            // 兜底只落「核验不出来」，不误判死链。
            return new ShareProbeResult
            {
                Status = ShareProbeStatus.Unknown,
                Reason = name + "给了个说不清的错误，暂时判断不了",
            };
        }
    }
}
