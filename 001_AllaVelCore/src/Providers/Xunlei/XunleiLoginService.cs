/*
 * Exchanges a refresh token for a new access token with one POST to the user token endpoint. It
 * uses the app or web client id, and the device id, that go with how the token was first obtained.
 * Any failure, including network errors, comes back as a result with Ok false and the reason in
 * LastError. Only cancellation requested through the token is rethrown.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Support;
using AllaVel.Providers.Shared;

namespace AllaVel.Providers.Xunlei
{
    /// <summary>一次令牌续期的结果：成功时带新的 access_token 与（轮换后的）refresh_token。</summary>
    public sealed class XunleiLoginResult
    {
        public bool Ok { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// 迅雷账号的令牌续期：refresh_token 换 access_token（refresh_token 随之轮换）。
    /// 账号登录得来的令牌走客户端 client_id，网页登录得来的走网页版 client_id 与网页设备 ID。
    /// </summary>
    public sealed class XunleiLoginService : IDisposable
    {
        /// <summary>
        /// Owned HttpClient with the configured proxy and a 20-second timeout; Dispose releases it.
        /// </summary>
        private readonly HttpClient _http = new HttpClient(new HttpClientHandler { Proxy = NetworkOptions.Proxy }) { Timeout = TimeSpan.FromSeconds(20) };
        private readonly Action<string> _log;

        /// <summary>本次续期用的设备 ID（没给时新生成一个，调用方应存下来下次再用）。</summary>
        public string DeviceId { get; private set; }
        public string LastError { get; private set; }

        public XunleiLoginService(string deviceId, Action<string> log = null)
        {
            DeviceId = string.IsNullOrEmpty(deviceId) ? XunleiProtocol.NewDeviceId() : deviceId;
            _log = log;
        }

        /// <summary>账号登录的 refresh_token 续期。</summary>
        public Task<XunleiLoginResult> RefreshAsync(string refreshToken, CancellationToken ct = default)
            => RefreshCoreAsync(XunleiProtocol.AppClientId, refreshToken, DeviceId, ct);

        /// <summary>网页登录的 refresh_token 续期；webDeviceId 是网页登录时的设备 ID（空则用本服务的）。</summary>
        public Task<XunleiLoginResult> RefreshWebAsync(string refreshToken, string webDeviceId, CancellationToken ct = default)
            => RefreshCoreAsync(XunleiProtocol.WebClientId, refreshToken, string.IsNullOrEmpty(webDeviceId) ? DeviceId : webDeviceId, ct);

        /// <summary>
        /// Shared by both public renewals, which differ only in client id and device id. On the web
        /// path, an empty webDeviceId falls back to DeviceId, which was generated if the
        /// constructor got none.
        /// </summary>
        private async Task<XunleiLoginResult> RefreshCoreAsync(string clientId, string refreshToken, string deviceId, CancellationToken ct)
        {
            // LastError is cleared first, so after a successful renewal it is null rather than a
            // stale message.
            LastError = null;
            // A missing refresh token fails without any request.
            if (string.IsNullOrEmpty(refreshToken))
            {
                LastError = "没有 refresh_token";
                return new XunleiLoginResult();
            }
            try
            {
                var body = new { client_id = clientId, grant_type = "refresh_token", refresh_token = refreshToken };
                using (var req = new HttpRequestMessage(HttpMethod.Post, ServiceHost.Resolve(XunleiProtocol.UserApi + "/v1/auth/token")))
                {
                    req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                    // The device id and client id also go in headers, matching the client_id sent
                    // in the body.
                    req.Headers.TryAddWithoutValidation("x-device-id", deviceId);
                    req.Headers.TryAddWithoutValidation("x-client-id", clientId);
                    var (status, root) = await JsonReply.ReadAsync(_http, req, ct).ConfigureAwait(false);
                    string access = JsonReply.Str(root, "access_token");
                    // Success needs exactly status 200 and a non-empty access_token. Any other
                    // 2xx, or a 200 without a token, is a failure.
                    if (status != 200 || string.IsNullOrEmpty(access))
                    {
                        LastError = XunleiProtocol.ErrorOf(status, root);
                        _log?.Invoke("迅雷令牌续期失败：" + LastError);
                        return new XunleiLoginResult();
                    }
                    // When the reply omits refresh_token, the old one is returned. So on success
                    // RefreshToken is never empty and can be stored without a check.
                    return new XunleiLoginResult
                    {
                        Ok = true,
                        AccessToken = access,
                        RefreshToken = JsonReply.Str(root, "refresh_token") ?? refreshToken,
                    };
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // An HttpClient timeout or a network error lands here and becomes a failed result
                // carrying its message.
                LastError = ex.Message;
                return new XunleiLoginResult();
            }
        }

        public void Dispose() => _http.Dispose();
    }
}
