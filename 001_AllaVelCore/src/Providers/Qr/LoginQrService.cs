/*
 * Runs the Quark QR login as three calls made in order. GetQrCodeAsync gets a token and the
 * content to draw. PollForTicketWithStatusAsync polls with that token until the code is confirmed,
 * expires or times out. ExchangeTicketAsync trades the resulting service ticket for a login
 * Cookie. All three share one HttpClient created by QuarkSession.NewHttp and released by Dispose.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Providers.Quark;

namespace AllaVel.Providers.Qr
{
    /// <summary>
    /// Waiting and Scanned keep polling; Confirmed and Expired end it.
    /// </summary>
    public enum QrLoginStage
    {
        Waiting,
        Scanned,
        Confirmed,
        Expired,
    }

    /// <summary>一次轮询的结果。Status 为服务端状态码（-1 表示本地等待超时）；确认后 Ticket 为服务票据。</summary>
    public sealed class QrPollResult
    {
        public QrLoginStage Stage { get; set; }
        public int Status { get; set; }
        public string Message { get; set; }
        public string Ticket { get; set; }
    }

    /// <summary>
    /// 夸克扫码登录（uop.quark.cn 的 CAS 接口）：取二维码 token → 轮询扫码状态拿 service_ticket →
    /// 用票据请求 pan.quark.cn 账号信息，服务端以 Set-Cookie 发下登录 Cookie。
    /// </summary>
    public sealed class LoginQrService : IDisposable
    {
        private const string CasBase = "https://uop.quark.cn/cas/ajax/";
        private const string ClientId = "532";
        // 轮询应答的 status：成功、等待扫码、已扫码待确认。
        private const int StatusOk = 2000000, StatusWaiting = 50004001, StatusScanned = 50004003;

        private readonly HttpClient _http = QuarkSession.NewHttp();

        private async Task<JsonElement> CasAsync(string action, string query, CancellationToken ct)
        {
            // Each call gets a new GUID request_id. query must already start with "&", as the
            // "&token=" passed by the poller does.
            string url = CasBase + action + "?client_id=" + ClientId + "&v=1.2" + query + "&request_id=" + Guid.NewGuid().ToString();
            // The HTTP status is not checked here; callers read the JSON status field instead.
            var r = await QuarkSession.SendAsync(HttpMethod.Get, url, null, null, "https://pan.quark.cn/", ct, _http).ConfigureAwait(false);
            return r.Root;
        }

        /// <summary>QrContent 是要画成二维码的地址，Key 是轮询用的 token。</summary>
        public async Task<(bool Ok, string Message, string QrContent, string Key)> GetQrCodeAsync()
        {
            try
            {
                JsonElement root = await CasAsync("getTokenForQrcodeLogin", "", CancellationToken.None).ConfigureAwait(false);
                // The token sits at data.members.token; both the success status and a non-empty
                // token are required.
                string token = QuarkSession.Str(QuarkSession.Prop(QuarkSession.Prop(root, "data"), "members"), "token");
                if (QuarkSession.Num(root, "status") != StatusOk || string.IsNullOrEmpty(token))
                    return (false, "获取二维码失败：" + (QuarkSession.Str(root, "message") ?? "服务端没有给 token"), null, null);
                string content = "https://su.quark.cn/4_eMHBJ?token=" + Uri.EscapeDataString(token) + "&client_id=" + ClientId
                    + "&ssb=weblogin&uc_param_str=&uc_biz_str=S%3Acustom%7COPT%3ASAREA%400%7COPT%3AIMMERSIVE%401%7COPT%3ABACK_BTN_STYLE%400";
                return (true, null, content, token);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Any failure except cancellation becomes an Ok=false tuple, so callers need not
                // catch.
                return (false, "获取二维码失败：" + ex.Message, null, null);
            }
        }

        /// <summary>
        /// 每 2 秒轮询一次，阶段变化时经 progress 报出；确认或过期即返回，超过 timeoutSeconds 返回 Expired（Status -1）。
        /// </summary>
        public async Task<QrPollResult> PollForTicketWithStatusAsync(string key, int timeoutSeconds, IProgress<QrPollResult> progress, CancellationToken ct)
        {
            // For example, timeoutSeconds 120 with 2-second waits allows about 60 polls, fewer
            // because each request also takes time.
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            QrLoginStage? last = null;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                JsonElement root = await CasAsync("getServiceTicketByQrcodeToken", "&token=" + Uri.EscapeDataString(key ?? ""), ct).ConfigureAwait(false);
                int status = (int)QuarkSession.Num(root, "status");
                var r = new QrPollResult { Status = status, Message = QuarkSession.Str(root, "message") };
                // Any status other than the three known codes counts as Expired, so an unexpected
                // answer ends polling at once.
                if (status == StatusOk)
                {
                    r.Stage = QrLoginStage.Confirmed;
                    r.Ticket = QuarkSession.Str(QuarkSession.Prop(QuarkSession.Prop(root, "data"), "members"), "service_ticket");
                }
                else if (status == StatusScanned) r.Stage = QrLoginStage.Scanned;
                else if (status == StatusWaiting) r.Stage = QrLoginStage.Waiting;
                else r.Stage = QrLoginStage.Expired;
                // Progress fires only when the stage changes: the UI sees Waiting once, Scanned
                // once, then the final stage, not every poll.
                if (r.Stage != last) progress?.Report(r);
                last = r.Stage;
                if (r.Stage == QrLoginStage.Confirmed || r.Stage == QrLoginStage.Expired) return r;
                // The deadline is checked after each request, so timeoutSeconds 0 still makes one
                // request, and a Confirmed answer that arrives after the deadline still wins.
                if (DateTime.UtcNow >= deadline)
                {
                    // This local timeout has Status -1 and no Message, unlike a server-reported
                    // expiry, which keeps the server's status.
                    var timeout = new QrPollResult { Stage = QrLoginStage.Expired, Status = -1 };
                    progress?.Report(timeout);
                    return timeout;
                }
                // Cancelling during the wait throws out of the loop instead of returning a result.
                await Task.Delay(2000, ct).ConfigureAwait(false);
            }
        }

        /// <summary>用 service_ticket 换网页登录 Cookie（服务端 Set-Cookie 下发的各项拼成一串）。</summary>
        public async Task<(bool Ok, string Message, string Cookie)> ExchangeTicketAsync(string ticket)
        {
            try
            {
                // The ticket goes out as st along with lw=scan. The Cookie comes only from the
                // reply's Set-Cookie headers, merged onto an empty string.
                var info = await QuarkSession.AccountInfoAsync("https://pan.quark.cn", null,
                    "st=" + Uri.EscapeDataString(ticket ?? "") + "&lw=scan", CancellationToken.None, _http).ConfigureAwait(false);
                string cookie = QuarkSession.MergeCookies("", info.reply.SetCookies);
                // Fails if the account call reports failure or if no cookie came back, even when
                // the other condition succeeded.
                if (!info.ok || string.IsNullOrEmpty(cookie))
                    return (false, "换取登录态失败：" + (info.error ?? "服务端没有下发 Cookie"), null);
                return (true, null, cookie);
            }
            catch (Exception ex)
            {
                // Unlike GetQrCodeAsync, this turns every exception into a failure tuple.
                return (false, "换取登录态失败：" + ex.Message, null);
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
