/*
 * Checks a UC cookie in three steps. It rejects an empty cookie, then one that has neither login
 * cookie. Finally it asks a QuarkClient in UC mode whether the login is still live.
 */
using System;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Providers.Quark;

namespace AllaVel.Providers.Uc
{
    /// <summary>UC 网盘 Cookie 的校验（其余 UC 操作都走 QuarkClient + PanKind.Uc）。</summary>
    public sealed class UcDriveClient : IDisposable
    {
        private readonly string _cookie;
        private readonly Action<string> _log;

        public UcDriveClient(string cookie, Action<string> log)
        {
            _cookie = cookie;
            _log = log;
        }

        /// <summary>ok 时 nick 为昵称；否则 why 说明原因（为空 / 不完整缺 __pus、__puus / 已失效）。</summary>
        public async Task<(bool ok, string nick, string why)> ValidateCookieAsync(string cookie)
        {
            // An explicit argument wins over the cookie given to the constructor. If both are
            // null, the result is an empty string and the first rejection.
            string ck = (cookie ?? _cookie ?? "").Trim();
            if (ck.Length == 0) return (false, null, "Cookie 为空");
            // Either __pus or __puus alone is enough to pass this check.
            if (string.IsNullOrEmpty(QuarkSession.CookieValue(ck, "__pus")) && string.IsNullOrEmpty(QuarkSession.CookieValue(ck, "__puus")))
                return (false, null, "Cookie 不完整：缺少 __pus / __puus");
            using (var client = new QuarkClient(ck, PanKind.Uc))
            {
                var (valid, nick) = await client.ValidateAsync().ConfigureAwait(false);
                if (valid) return (true, nick, null);
                // The reason is both logged and returned, so callers get it without reading the
                // log.
                _log?.Invoke("UC 登录态校验未通过：" + client.LastError);
                return (false, null, "登录已失效：" + client.LastError);
            }
        }

        public void Dispose()
        {
        }
    }
}
