/*
 * Decides whether a saved download record can be resumed, and returns the verdict with a
 * user-facing reason, a next-step hint and a short badge text. Check runs its tests in a fixed
 * order: destination path, then file id, then share credentials. It returns at the first failure,
 * so a record missing both path and id reports only the missing path. Records that are not from a
 * share pass once path and id are present. CanResume is a thin wrapper that keeps only the
 * boolean.
 */
using AllaVel.Core.Api;

namespace AllaVel.Core.Models
{
    /// <summary>
    ///  续传判定：结果带原因 + 恢复指引 + UI 徽章文案。
    /// </summary>
    public static class ResumePolicy
    {
        public sealed class ResumeCheckResult
        {
            public bool Can;
            /// <summary>不能续传的原因（Can=true 时为 null）。</summary>
            public string Reason;
            /// <summary>恢复指引：现在能怎么继续。</summary>
            public string NextAction;
            /// <summary>UI 任务卡片上显示的徽章文案。</summary>
            public string Badge;
        }

        /// <summary>
        /// Never forwards shareUrl. So a share record outside the two PanKind values that are let
        /// through on fid alone reports false here unless token, pwdId and stoken are all present,
        /// even if the original share link was saved.
        /// </summary>
        public static bool CanResume(string dest, string fid, bool fromShare,
            string token, string pwdId, string stoken, int panKind = 0)
            => Check(dest, fid, fromShare, token, pwdId, stoken, panKind).Can;

        public static ResumeCheckResult Check(string dest, string fid, bool fromShare,
            string token, string pwdId, string stoken, int panKind = 0, string shareUrl = null)
        {
            if (string.IsNullOrEmpty(dest))
                return new ResumeCheckResult
                {
                    Can = false,
                    Reason = "这条记录没存下载路径，不知道文件该写到哪。",
                    NextAction = "回到「下载」页重新下载这个文件。",
                    Badge = "缺下载路径",
                };
            if (string.IsNullOrEmpty(fid))
                return new ResumeCheckResult
                {
                    Can = false,
                    Reason = "这条记录没存文件 ID，没法向网盘要直链。",
                    NextAction = "回到「下载」页重新解析并下载这个文件。",
                    Badge = "缺文件信息",
                };

            if (fromShare)
            {
                // 云端盘分享（panKind 2 / 3）只需 fid 即可续传，直接放行。
                if (panKind == (int)PanKind.Aliyun || panKind == (int)PanKind.Xunlei) return new ResumeCheckResult { Can = true };
                // All three share credentials must be non-empty; if any one is missing, the check
                // falls through to the share-link test.
                if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(pwdId) && !string.IsNullOrEmpty(stoken))
                    return new ResumeCheckResult { Can = true };
                // 没有 token 但有原始分享链接时可以再解析一次，拿新 token 继续下。
                if (!string.IsNullOrEmpty(shareUrl))
                    return new ResumeCheckResult { Can = true };
                return new ResumeCheckResult
                {
                    Can = false,
                    Reason = "这条记录缺分享信息（分享 ID / 凭证），也没存原始分享链接，没法重新取直链。",
                    NextAction = "回到「下载」页把这个分享重新解析一次，再点下载 —— 分片都还在，会接着下，不会重下。",
                    Badge = "需重新解析",
                };
            }
            return new ResumeCheckResult { Can = true };
        }
    }
}
