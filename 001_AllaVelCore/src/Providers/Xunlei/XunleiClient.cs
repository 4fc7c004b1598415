/*
 * Talks to the Xunlei drive web API to list own and shared folders, read quota, trash files and
 * produce direct download links. Every request goes through CallAsync. CallAsync adds the bearer,
 * captcha and device headers, and may swap in a fresh captcha token or pan token before one retry
 * of each kind. Both tokens are instance state that all later calls reuse. Share access first
 * reads the share root to obtain a pass_code_token, cached per share id and passcode, which detail
 * listing and restore need. Share downloads restore the files into the own drive, poll the restore
 * task, then fetch links for the restored copies.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.Providers.Shared;

namespace AllaVel.Providers.Xunlei
{
    /// <summary>
    /// 迅雷云盘（pan.xunlei.com）网页接口客户端：pan token（Bearer）+ 验证码令牌 + 设备 ID。
    /// 验证码令牌过期时经 CaptchaRefresher 换新再重发；给了 refresh_token 时 pan token 过期会自己续（PanToken 随之轮换）。
    /// 自有网盘根与分享根都是 ""；分享文件要先转存到自己网盘才能取直链（DownloadLink.StoredId 记下转存出的文件）。
    /// </summary>
    public sealed class XunleiClient : IPanProvider, IPanLoginStateSource
    {
        /// <summary>诊断日志出口（宿主挂到详细日志）。</summary>
        public static Action<string> DiagSink { get; set; }

        /// <summary>换验证码令牌：(动作 "GET:/drive/v1/files", 设备 ID, ct) → 新令牌或 null。宿主挂 XunleiCaptchaFetcher.FetchAsync。</summary>
        public Func<string, string, CancellationToken, Task<string>> CaptchaRefresher { get; set; }

        /// <summary>
        /// One HttpClient per instance, using the configured proxy and a 30-second timeout. Dispose
        /// releases it.
        /// </summary>
        private readonly HttpClient _http = new HttpClient(new HttpClientHandler { Proxy = NetworkOptions.Proxy }) { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Maps ShareKey to the last pass_code_token seen. Every read and write locks the
        /// dictionary itself.
        /// </summary>
        private readonly Dictionary<string, string> _passCodeTokens = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly string _deviceId;
        private string _captchaToken;
        /// <summary>
        /// Empty means pan token renewal is never attempted. After a successful renewal it rotates
        /// together with PanToken.
        /// </summary>
        private string _refreshToken;
        private string _nick;

        public string PanToken { get; private set; }
        public bool IsLoggedIn => !string.IsNullOrEmpty(PanToken);
        public string LastError { get; private set; }
        public string AccountId { get; private set; }
        public string AccountName => null;
        public string AvatarUrl { get; private set; }
        /// <summary>最近一次校验失败的结论：401 是令牌失效（要重新登录），其余只是暂时判断不了；校验通过后为 null。</summary>
        public PanLoginState LoginState { get; private set; }

        public XunleiClient(string panToken, string captchaToken, string refreshToken, string deviceId, string sub)
        {
            PanToken = panToken ?? "";
            // A pasted value that still carries the Bearer prefix is cut to the bare token,
            // because CallAsync adds the prefix itself.
            if (PanToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) PanToken = PanToken.Substring(7).Trim();
            _captchaToken = captchaToken ?? "";
            _refreshToken = refreshToken ?? "";
            // A missing device id is generated here. The same id is then sent on every request, to
            // the captcha refresher and to token renewal.
            _deviceId = string.IsNullOrEmpty(deviceId) ? XunleiProtocol.NewDeviceId() : deviceId;
            AccountId = sub;
        }

        private static void Diag(string msg)
        {
            try { DiagSink?.Invoke("[迅雷] " + msg); } catch { }
        }

        // ---------------- 请求 ----------------

        /// <summary>
        /// 调一个接口。验证码令牌失效（error 以 captcha 开头）→ 经 CaptchaRefresher 换新重发一次；
        /// 令牌过期（401 unauthenticated）且手上有 refresh_token → 续期重发一次。其余错误抛 QuarkApiException。
        /// </summary>
        private async Task<JsonElement> CallAsync(HttpMethod method, string url, object body, CancellationToken ct)
        {
            // The action string, such as GET:/drive/v1/files, is what CaptchaRefresher receives to
            // get a token for this endpoint.
            string path = new Uri(url).AbsolutePath;
            string action = method.Method + ":" + path;
            // Each recovery runs at most once per call, so a server that keeps rejecting cannot
            // loop forever. The two are independent, so one call can make up to three requests.
            bool captchaRetried = false, tokenRetried = false;
            while (true)
            {
                int status; JsonElement root;
                // A new request message is built on every pass, because HttpClient will not send
                // the same HttpRequestMessage twice.
                using (var req = new HttpRequestMessage(method, ServiceHost.Resolve(url)))
                {
                    if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + PanToken);
                    req.Headers.TryAddWithoutValidation("x-captcha-token", _captchaToken);
                    req.Headers.TryAddWithoutValidation("x-device-id", _deviceId);
                    req.Headers.TryAddWithoutValidation("x-client-id", XunleiProtocol.WebClientId);
                    (status, root) = await JsonReply.ReadAsync(_http, req, ct).ConfigureAwait(false);
                }
                // Any 2xx returns the root. The root may be default when the body was empty or not
                // JSON.
                if (status >= 200 && status < 300) return root;
                string error = JsonReply.Str(root, "error") ?? "";
                // The error field is matched by prefix, ignoring case. With no refresher set, or
                // when it returns nothing, control falls through to the token check and then to
                // the throw.
                if (!captchaRetried && error.StartsWith("captcha", StringComparison.OrdinalIgnoreCase) && CaptchaRefresher != null)
                {
                    captchaRetried = true;
                    string fresh = await CaptchaRefresher(action, _deviceId, ct).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(fresh))
                    {
                        Diag("验证码令牌已换新（" + action + "）");
                        _captchaToken = fresh;
                        continue;
                    }
                }
                // Renewal needs an exact 401 with error unauthenticated. If renewal fails, that is
                // logged and the original error is thrown below.
                if (!tokenRetried && status == 401 && error == "unauthenticated" && _refreshToken.Length > 0)
                {
                    tokenRetried = true;
                    using (var login = new XunleiLoginService(_deviceId))
                    {
                        var r = await login.RefreshWebAsync(_refreshToken, _deviceId, ct).ConfigureAwait(false);
                        if (r.Ok)
                        {
                            // PanToken and the rotated refresh token are updated before the retry,
                            // so the retried request and all later calls carry the new bearer.
                            PanToken = r.AccessToken;
                            _refreshToken = r.RefreshToken;
                            Diag("pan token 已续期");
                            continue;
                        }
                        Diag("pan token 续期失败：" + login.LastError);
                    }
                }
                // LastError holds the formatted failure, and the exception carries the HTTP
                // status. ValidateAsync relies on that status to single out 401.
                LastError = XunleiProtocol.ErrorOf(status, root);
                throw new QuarkApiException(LastError, status);
            }
        }

        /// <summary>
        /// Escapes a query value; null becomes empty. So the first page is requested with an empty
        /// page_token parameter.
        /// </summary>
        private static string Q(string v) => Uri.EscapeDataString(v ?? "");

        /// <summary>
        /// Maps the files array to entries. A root without a files array yields an empty list, and
        /// only kind drive#folder counts as a directory.
        /// </summary>
        private static List<QuarkFileEntry> Entries(JsonElement root)
        {
            var list = new List<QuarkFileEntry>();
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array) return list;
            foreach (var f in files.EnumerateArray())
            {
                list.Add(new QuarkFileEntry
                {
                    Fid = JsonReply.Str(f, "id"),
                    Name = JsonReply.Str(f, "name"),
                    Size = JsonReply.Long(f, "size"),
                    IsDir = JsonReply.Str(f, "kind") == "drive#folder",
                });
            }
            return list;
        }

        /// <summary>按 next_page_token 把一个目录翻完。</summary>
        private async Task<IReadOnlyList<QuarkFileEntry>> ListAllAsync(Func<string, string> urlOf, CancellationToken ct)
        {
            // Starts with an empty page token and keeps requesting until a reply has no
            // next_page_token, appending every page in order. urlOf builds the URL for a given
            // token.
            var all = new List<QuarkFileEntry>();
            string page = "";
            do
            {
                var root = await CallAsync(HttpMethod.Get, urlOf(page), null, ct).ConfigureAwait(false);
                all.AddRange(Entries(root));
                page = JsonReply.Str(root, "next_page_token") ?? "";
            } while (page.Length > 0);
            return all;
        }

        /// <summary>
        /// The own-drive root is the empty id, so 0 and null both map to it.
        /// </summary>
        private static string OwnFid(string fid) => fid == "0" ? "" : (fid ?? "");

        // ---------------- IPanProvider ----------------

        public async Task<(bool valid, string nick)> ValidateAsync(CancellationToken ct = default)
        {
            // Without a token no request is made, and the state asks for a fresh login.
            if (!IsLoggedIn)
            {
                LastError = "没有 pan token，请先登录迅雷";
                LoginState = new PanLoginState { NeedsRelogin = true, Reason = LastError };
                return (false, "");
            }
            try
            {
                var me = await CallAsync(HttpMethod.Get, XunleiProtocol.UserApi + "/v1/user/me", null, ct).ConfigureAwait(false);
                // A reply without sub keeps the account id that was passed to the constructor.
                AccountId = JsonReply.Str(me, "sub") ?? AccountId;
                _nick = JsonReply.Str(me, "name") ?? "";
                AvatarUrl = JsonReply.Str(me, "picture");
                LastError = null;
                LoginState = null;
                return (true, _nick);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Caller-requested cancellation is rethrown above. A timeout cancellation lands
                // here and is reported as a failed check.
                LastError = ex.Message;
                // Only a 401 means the login must be redone. Any other failure, including network
                // errors, marks the state as unknown.
                LoginState = (ex as QuarkApiException)?.HttpStatus == 401
                    ? new PanLoginState { NeedsRelogin = true, Reason = LastError }
                    : PanLoginState.Unknown(LastError);
                Diag("校验失败：" + ex.Message);
                return (false, "");
            }
        }

        public Task<IReadOnlyList<QuarkFileEntry>> ListOwnDirAsync(string fid)
        {
            // The filter excludes trashed files, so items that DeleteFilesAsync moved to the bin
            // stop appearing.
            string filters = Q("{\"trashed\":{\"eq\":false}}");
            return ListAllAsync(page => XunleiProtocol.DriveApi + "/drive/v1/files?parent_id=" + Q(OwnFid(fid))
                + "&limit=100&filters=" + filters + "&page_token=" + Q(page), default);
        }

        public async Task<PanSpace> GetSpaceAsync()
        {
            try
            {
                var root = await CallAsync(HttpMethod.Get, XunleiProtocol.DriveApi + "/drive/v1/about", null, default).ConfigureAwait(false);
                // No quota object gives null. Any failure other than cancellation is stored in
                // LastError and also gives null.
                if (!root.TryGetProperty("quota", out var quota)) return null;
                return new PanSpace { Total = JsonReply.Long(quota, "limit"), Used = JsonReply.Long(quota, "usage") };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>放进回收站（网页端的删除）。</summary>
        public async Task DeleteFilesAsync(IList<string> fids)
        {
            if (fids == null || fids.Count == 0) return;
            await CallAsync(HttpMethod.Post, XunleiProtocol.DriveApi + "/drive/v1/files:batchTrash", new { ids = fids }, default).ConfigureAwait(false);
        }

        private async Task<DownloadLink> FileLinkAsync(string fid, CancellationToken ct)
        {
            var f = await CallAsync(HttpMethod.Get, XunleiProtocol.DriveApi + "/drive/v1/files/" + Q(fid) + "?usage=FETCH", null, ct).ConfigureAwait(false);
            string url = JsonReply.Str(f, "web_content_link");
            // web_content_link is used first. When it is empty, the first media entry with a
            // non-empty link.url is used. A file with neither gets a null DownloadUrl.
            if (string.IsNullOrEmpty(url) && f.TryGetProperty("medias", out var medias) && medias.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in medias.EnumerateArray())
                {
                    if (m.TryGetProperty("link", out var link)) url = JsonReply.Str(link, "url");
                    if (!string.IsNullOrEmpty(url)) break;
                }
            }
            return new DownloadLink { Fid = fid, Name = JsonReply.Str(f, "name"), DownloadUrl = url, Size = JsonReply.Long(f, "size") };
        }

        public async Task<List<DownloadLink>> GetOwnDownloadLinksAsync(List<PanFileEntry> files, CancellationToken ct)
        {
            var links = new List<DownloadLink>();
            foreach (var f in files)
            {
                // A file whose link call fails is logged and left out, so the result can be
                // shorter than the input. Each link still carries its Fid.
                try { links.Add(await FileLinkAsync(f.Fid, ct).ConfigureAwait(false)); }
                catch (QuarkApiException ex) { Diag("取直链失败 " + f.Fid + "：" + ex.Message); }
            }
            return links;
        }

        // ---------------- 分享 ----------------

        /// <summary>分享根（""）一页；顺带拿到 pass_code_token。提取码不对等情况抛 QuarkApiException。</summary>
        private async Task<JsonElement> ShareRootPageAsync(PanShareRef share, string page, CancellationToken ct)
        {
            // Only the root call sends the passcode itself. Deeper folders and restore use the
            // pass_code_token this reply carries.
            var root = await CallAsync(HttpMethod.Get, XunleiProtocol.DriveApi + "/drive/v1/share?share_id=" + Q(share.ShareId)
                + "&pass_code=" + Q(share.Passcode) + "&limit=100&page_token=" + Q(page), null, ct).ConfigureAwait(false);
            string status = JsonReply.Str(root, "share_status");
            // Any share_status other than OK, including a missing one, throws and leaves the
            // cached token as it was.
            if (status != "OK")
            {
                LastError = "分享不可用：" + status + " " + (JsonReply.Str(root, "share_status_text") ?? "");
                throw new QuarkApiException(LastError);
            }
            // Every root page, later pages included, overwrites the cached token for this share. A
            // missing token is cached as empty.
            lock (_passCodeTokens) _passCodeTokens[ShareKey(share)] = JsonReply.Str(root, "pass_code_token") ?? "";
            return root;
        }

        /// <summary>
        /// The key includes the passcode, so the same share opened with a different passcode gets
        /// its own cache entry.
        /// </summary>
        private static string ShareKey(PanShareRef share) => (share.ShareId ?? "") + "|" + (share.Passcode ?? "");

        private async Task<string> PassCodeTokenAsync(PanShareRef share, CancellationToken ct)
        {
            lock (_passCodeTokens)
            {
                // A cached token is reused without any request. Otherwise the root page is fetched
                // once to fill the cache.
                if (_passCodeTokens.TryGetValue(ShareKey(share), out var t)) return t;
            }
            await ShareRootPageAsync(share, "", ct).ConfigureAwait(false);
            // The entry exists here, because any failure in ShareRootPageAsync throws before the
            // cache is read.
            lock (_passCodeTokens) return _passCodeTokens[ShareKey(share)];
        }

        /// <summary>列分享里的一个目录；分享根是 ""。</summary>
        public async Task<IReadOnlyList<QuarkFileEntry>> ListShareDirAsync(PanShareRef share, string fid, CancellationToken ct = default)
        {
            // Both empty and 0 mean the share root. The root is paged through ShareRootPageAsync,
            // so each page also refreshes the cached token.
            if (string.IsNullOrEmpty(fid) || fid == "0")
            {
                var all = new List<QuarkFileEntry>();
                string page = "";
                do
                {
                    var root = await ShareRootPageAsync(share, page, ct).ConfigureAwait(false);
                    all.AddRange(Entries(root));
                    page = JsonReply.Str(root, "next_page_token") ?? "";
                } while (page.Length > 0);
                return all;
            }
            string pct = await PassCodeTokenAsync(share, ct).ConfigureAwait(false);
            return await ListAllAsync(page => XunleiProtocol.DriveApi + "/drive/v1/share/detail?share_id=" + Q(share.ShareId)
                + "&parent_id=" + Q(fid) + "&pass_code_token=" + Q(pct) + "&limit=100&page_token=" + Q(page), ct).ConfigureAwait(false);
        }

        /// <summary>分享文件先转存到自己网盘根目录，再取转存出的文件的直链；StoredId 是转存出的文件，下载完由清理服务删掉。</summary>
        public async Task<List<DownloadLink>> GetShareDownloadLinksAsync(PanShareRef share, List<PanFileEntry> files, CancellationToken ct)
        {
            var links = new List<DownloadLink>();
            // An empty file list returns before any request is made.
            if (files == null || files.Count == 0) return links;
            string pct = await PassCodeTokenAsync(share, ct).ConfigureAwait(false);
            var ids = new List<string>();
            foreach (var f in files) ids.Add(f.Fid);
            // All files are restored in one task into the own root (parent_id empty), with an
            // empty ancestor path.
            var restore = await CallAsync(HttpMethod.Post, XunleiProtocol.DriveApi + "/drive/v1/share/restore", new
            {
                parent_id = "", share_id = share.ShareId, pass_code_token = pct, file_ids = ids, ancestor_ids = new string[0],
            }, ct).ConfigureAwait(false);
            string taskId = JsonReply.Str(restore, "restore_task_id");
            // 转存是异步任务：等它完成，从 trace_file_ids（分享内 id → 新 id 的 JSON 串）里找出新文件。
            Dictionary<string, string> trace = null;
            // Polls up to 20 times with a 500 ms pause in between. A restore that takes longer
            // than about ten seconds ends with LastError set and no links. An error phase stops
            // the loop at once.
            for (int i = 0; i < 20 && trace == null; i++)
            {
                var task = await CallAsync(HttpMethod.Get, XunleiProtocol.DriveApi + "/drive/v1/tasks/" + Q(taskId), null, ct).ConfigureAwait(false);
                string phase = JsonReply.Str(task, "phase");
                if (phase == "PHASE_TYPE_ERROR") { LastError = "转存失败：" + JsonReply.Str(task, "message"); return links; }
                // trace_file_ids arrives as a JSON string, not an object, so it is parsed a second
                // time into a map from share fid to stored fid. A missing value parses as an empty
                // map, which is non-null and so still ends the loop.
                if (phase == "PHASE_TYPE_COMPLETE" && task.TryGetProperty("params", out var p))
                    trace = JsonSerializer.Deserialize<Dictionary<string, string>>(JsonReply.Str(p, "trace_file_ids") ?? "{}");
                else await Task.Delay(500, ct).ConfigureAwait(false);
            }
            if (trace == null) { LastError = "转存任务没有完成"; return links; }
            foreach (var f in files)
            {
                // Files the task did not report are skipped, so the result holds only restored
                // files.
                if (!trace.TryGetValue(f.Fid, out var stored)) continue;
                try
                {
                    var link = await FileLinkAsync(stored, ct).ConfigureAwait(false);
                    // Fid is set back to the id inside the share, and StoredId keeps the id of the
                    // restored copy.
                    link.Fid = f.Fid;
                    link.StoredId = stored;
                    links.Add(link);
                }
                catch (QuarkApiException ex) { Diag("取直链失败 " + stored + "：" + ex.Message); }
            }
            return links;
        }

        public void Dispose() => _http.Dispose();
    }
}
