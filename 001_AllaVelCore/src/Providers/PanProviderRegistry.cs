/*
 * Turns a drive kind and a credential bag into a working client, giving each client only the
 * fields it uses, and supplies the matching credential hint for the UI. Quark and UC share one
 * client type, told apart by the kind passed in.
 */
using System;
using AllaVel.Core.Api;
using AllaVel.Providers.Aliyun;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Xunlei;

namespace AllaVel.Providers
{
    /// <summary>按网盘种类建客户端：各家只取凭证里与自己相关的几项。</summary>
    public static class PanProviderRegistry
    {
        /// <summary>没有客户端的网盘抛 NotSupportedException（调用方按"客户端创建失败"处理）。</summary>
        public static IPanProvider Create(PanKind kind, PanCredential cred)
        {
            // A null bag becomes an empty one, so every field reads as null and the clients
            // receive empty strings or nulls instead of failing on a null reference.
            cred = cred ?? new PanCredential();
            switch (kind)
            {
                case PanKind.Quark:
                    return new QuarkProviderAdapter(new QuarkClient(cred.QuarkCookie ?? "", PanKind.Quark), true);
                case PanKind.Uc:
                    return new QuarkProviderAdapter(new QuarkClient(cred.UcCookie ?? "", PanKind.Uc), true);
                // Drive and user ids go in as null; the client learns them from its first token
                // refresh or user lookup.
                case PanKind.Aliyun:
                    // 两把令牌都交给客户端：access_token 先用，过期了再拿 refresh_token 续。
                    return new AliyunClient(cred.RefreshToken, null, null, cred.AccessToken, cred.AliyunDeviceId, cred.AliyunDevicePrivateKey);
                case PanKind.Xunlei:
                    return new XunleiClient(cred.PanToken, cred.CaptchaToken, null, cred.DeviceId, null);
                default:
                    // Baidu, Pan115, Pan123, None and any unlisted value end here.
                    throw new NotSupportedException("暂不支持这个网盘（" + kind + "）的登录与取链");
            }
        }

        /// <summary>这个网盘要什么样的登录凭证（提示给用户）。</summary>
        public static string CredentialHint(PanKind kind)
        {
            switch (kind)
            {
                case PanKind.Quark: return "夸克网页版 Cookie（扫码或内嵌登录可自动取得）";
                case PanKind.Uc: return "UC 网盘网页版 Cookie（内嵌登录可自动取得）";
                case PanKind.Aliyun: return "阿里云盘 refresh_token（或以 at: 开头的 access_token）";
                case PanKind.Xunlei: return "迅雷云盘登录记录（TOKEN|refresh_token|…）或 pan token";
                default: return "暂不支持该网盘的登录";
            }
        }
    }
}
