/*
 * Looks up the nickname and avatar for a web cookie by asking the Quark web host first and the UC
 * web host second. It returns the first success.
 */
using System.Threading;
using AllaVel.Providers.Quark;

namespace AllaVel.Providers.Shared
{
    /// <summary>按 Cookie 取网页账号的昵称与头像（夸克，不行再试 UC）。</summary>
    public static class PanAccountBridge
    {
        /// <summary>同步调用（调用方放在后台线程）；Cookie 为空时返回 null。</summary>
        public static (bool Ok, string Nickname, string Avatar, string Error)? FetchAccountInfo(string cookie)
        {
            if (string.IsNullOrWhiteSpace(cookie)) return null;
            string error = null;
            foreach (string web in new[] { "https://pan.quark.cn", "https://drive.uc.cn" })
            {
                try
                {
                    // Blocks on the async call. Only QuarkApiException is caught, so any other
                    // failure escapes to the caller.
                    var info = QuarkSession.AccountInfoAsync(web, cookie, null, CancellationToken.None).GetAwaiter().GetResult();
                    if (info.ok) return (true, info.nick, info.avatar, null);
                    error = info.error;
                }
                catch (AllaVel.Core.Api.QuarkApiException ex) { error = ex.Message; }
            }
            // Both hosts failed. Error holds the message from the last one tried, which may be
            // null if that host gave none.
            return (false, null, null, error);
        }
    }
}
