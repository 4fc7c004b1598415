/*
 * Gets a captcha token for one API action by posting client id, action and device id to the
 * captcha init endpoint. It returns null instead of throwing on any refusal or failure. When the
 * caller has no device ID, one is created here and handed to DeviceIdSink before the request, so
 * later calls can reuse it.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Providers.Shared;
using AllaVel.Providers.Xunlei;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// 迅雷验证码令牌（x-captcha-token）：网盘接口嫌令牌过期时，XunleiClient 经 CaptchaRefresher 来这里换新。
    /// 宿主提供两样：IsBlocked（网页登录窗开着时不取，免得把页面自己的验证码令牌顶掉）、
    /// DeviceIdSink（取令牌时新生成了设备 ID 就交给宿主保存）。
    /// </summary>
    public static class XunleiCaptchaFetcher
    {
        /// <summary>
        /// One client is shared by all calls. Its proxy is whatever NetworkOptions.Proxy returns
        /// when this class is first used, and each request is limited to 15 seconds.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { Proxy = NetworkOptions.Proxy }) { Timeout = TimeSpan.FromSeconds(15) };

        public static Func<bool> IsBlocked { get; set; }
        public static Action<string> DeviceIdSink { get; set; }

        /// <summary>为一个接口动作（如 "GET:/drive/v1/files"）换一个验证码令牌；取不到（被挡、要人机验证、出错）返回 null。</summary>
        public static async Task<string> FetchAsync(string action, string deviceId, CancellationToken ct)
        {
            // A throwing IsBlocked callback counts as not blocked.
            try { if (IsBlocked != null && IsBlocked()) return null; } catch { }
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = XunleiProtocol.NewDeviceId();
                try { DeviceIdSink?.Invoke(deviceId); } catch { }
            }
            // Only cancellation requested through ct propagates. A client timeout also surfaces as
            // OperationCanceledException, but because ct is not cancelled it returns null like any
            // other error.
            try
            {
                var body = new { client_id = XunleiProtocol.WebClientId, action, device_id = deviceId, meta = new { } };
                using (var req = new HttpRequestMessage(HttpMethod.Post, ServiceHost.Resolve(XunleiProtocol.UserApi + "/v1/shield/captcha/init")))
                {
                    req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                    req.Headers.TryAddWithoutValidation("x-device-id", deviceId);
                    var (status, root) = await JsonReply.ReadAsync(Http, req, ct).ConfigureAwait(false);
                    // 应答里带 url 表示要人机验证（滑块），后台拿不到令牌。
                    if (status != 200 || !string.IsNullOrEmpty(JsonReply.Str(root, "url"))) return null;
                    return JsonReply.Str(root, "captcha_token");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { return null; }
        }
    }
}
