using System;
using System.Text.Json;
using AllaVel.Providers.Shared;

namespace AllaVel.Providers.Xunlei
{
    /// <summary>迅雷云盘协议里各处共用的东西：地址、client_id、登录记录格式、应答解析。</summary>
    public static class XunleiProtocol
    {
        /// <summary>账号体系（登录、令牌、验证码）。</summary>
        public const string UserApi = "https://xluser-ssl.xunlei.com";
        /// <summary>网盘接口（pan.xunlei.com 的后端）。</summary>
        public const string DriveApi = "https://api-pan.xunlei.com";
        /// <summary>网页版（pan.xunlei.com）的 client_id：网页登录的令牌、验证码令牌都挂在它名下。</summary>
        public const string WebClientId = "Xqp0kJBXWhwaTpB6";
        /// <summary>客户端账号登录的 client_id。</summary>
        public const string AppClientId = "Xp6vsxz_7IYVw2BB";

        /// <summary>
        /// 解析网页登录取回的记录 "TOKEN|refresh_token|SUB|DEVICEID|CAPTCHA"（也认不带 SUB 的四段式）。
        /// 令牌在头、设备 ID 与验证码令牌在尾两段；没有 '|' 的不是记录，返回 false。
        /// </summary>
        public static bool TryParseRecord(string record, out string token, out string refreshToken, out string sub,
            out string deviceId, out string captchaToken)
        {
            token = refreshToken = sub = deviceId = captchaToken = "";
            if (string.IsNullOrEmpty(record) || record.IndexOf('|') < 0) return false;
            string[] parts = record.Trim().Split('|');
            token = parts[0].Trim();
            if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = token.Substring(7).Trim();
            if (token.Length == 0) return false;
            refreshToken = parts[1].Trim();
            if (parts.Length >= 5) sub = parts[2].Trim();
            if (parts.Length >= 4)
            {
                deviceId = parts[parts.Length - 2].Trim();
                captchaToken = parts[parts.Length - 1].Trim();
            }
            return true;
        }

        /// <summary>"HTTP 400 invalid_grant：说明"——调用方按 "HTTP 400" / "invalid_grant" 判断是否被服务端拒绝。</summary>
        internal static string ErrorOf(int status, JsonElement root)
        {
            string code = JsonReply.Str(root, "error");
            string msg = JsonReply.Str(root, "error_description") ?? JsonReply.Str(root, "details");
            return "HTTP " + status + (string.IsNullOrEmpty(code) ? "" : " " + code) + (string.IsNullOrEmpty(msg) ? "" : "：" + msg);
        }

        internal static string NewDeviceId() => Guid.NewGuid().ToString("N");
    }
}
