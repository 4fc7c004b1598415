/*
 * Talks to the Aliyun drive web API using POST requests with JSON bodies. Every authenticated call
 * goes through CallAsync, which first makes sure an access token exists (refreshing under a
 * one-at-a-time gate), then a signed device session, then sends the request; on a 401 it repairs
 * the token or the session once and resends. TakeUser fills the user and drive ids lazily from
 * token and user replies, and ListAllAsync pages through next_marker. Share access first gets a
 * share token, cached per share id and passcode, and sends it as an extra header along the same
 * call path.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.Providers.Shared;

namespace AllaVel.Providers.Aliyun
{
    /// <summary>
    /// 阿里云盘（aliyundrive.com / alipan.com）网页接口客户端：refresh_token 换 access_token（refresh_token 每次换都会轮换），
    /// 设备会话（secp256k1 设备私钥签名），自有网盘浏览 / 容量 / 删除 / 直链，分享浏览与直链。
    /// </summary>
    public sealed class AliyunClient : IPanProvider, IPanLoginStateSource
    {
        /// <summary>
        /// Every request URL built from these bases goes through ServiceHost.Resolve in SendAsync
        /// before it is sent.
        /// </summary>
        private const string AuthApi = "https://auth.alipan.com";
        private const string UserApi = "https://user.alipan.com";
        private const string DriveApi = "https://api.alipan.com";
        // 网页版的应用 id：设备签名的明文里带它。
        private const string WebAppId = "5dde4e1bdf9e4966b387ba58f4b3fdc3";

        /// <summary>诊断日志出口（宿主挂到详细日志）。</summary>
        public static Action<string> DiagSink { get; set; }

        /// <summary>
        /// The proxy is read from NetworkOptions.Proxy once, when the client is built; every call
        /// shares this HttpClient and its 30-second timeout.
        /// </summary>
        private readonly HttpClient _http = new HttpClient(new HttpClientHandler { Proxy = NetworkOptions.Proxy }) { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Lets one token check or exchange run at a time, so concurrent calls wait for a single
        /// exchange and then reuse its result instead of each spending the refresh_token, which
        /// rotates on every exchange.
        /// </summary>
        private readonly SemaphoreSlim _tokenGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keys are "shareId|passcode"; access goes through lock because share calls can run
        /// concurrently.
        /// </summary>
        private readonly Dictionary<string, string> _shareTokens = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly ECDsa _deviceKey;
        /// <summary>
        /// Starts at MaxValue, so an access_token given to the constructor is used as-is until a
        /// 401 forces a refresh; only a successful refresh sets a real expiry.
        /// </summary>
        private DateTime _accessExpiresUtc = DateTime.MaxValue;
        private string _driveId;
        private string _userId;
        private string _nick;
        /// <summary>
        /// Sent as x-signature. It stays null until create_session succeeds and is cleared when the
        /// server rejects the device session, which makes the next call rebuild it.
        /// </summary>
        private string _signature;
        // 最近一次换令牌失败的 HTTP 状态（没有令牌可换记 401）。
        private int _tokenStatus;

        /// <summary>
        /// Replaced whenever a refresh returns a different token, so after any call this value can
        /// differ from the constructor's and is the one to store.
        /// </summary>
        public string RefreshToken { get; private set; }
        public string AccessToken { get; private set; }
        /// <summary>只给了 access_token（没有 refresh_token）：约两小时后失效，不能自己续。</summary>
        public bool IsShortLivedOnly { get; }
        public string DeviceId { get; }
        /// <summary>设备私钥（secp256k1 私钥标量，十六进制）；没给或给的不能用时新生成一把。</summary>
        public string DevicePrivateKey { get; }
        /// <summary>设备会话没建起来时的原因（建成了为 null）。</summary>
        public string DeviceSessionNote { get; private set; }

        public bool IsLoggedIn => !string.IsNullOrEmpty(RefreshToken) || !string.IsNullOrEmpty(AccessToken);
        public string LastError { get; private set; }
        public string AccountId => _userId;
        public string AccountName { get; private set; }
        public string AvatarUrl { get; private set; }
        /// <summary>最近一次校验失败的结论：令牌被服务端拒绝才算要重新登录；校验通过后为 null。</summary>
        public PanLoginState LoginState { get; private set; }

        public AliyunClient(string refreshToken, string driveId, string userId, string accessToken, string deviceId, string devicePrivateKey)
        {
            RefreshToken = refreshToken ?? "";
            AccessToken = accessToken ?? "";
            IsShortLivedOnly = RefreshToken.Length == 0 && AccessToken.Length > 0;
            _driveId = driveId;
            _userId = userId;
            // A missing id becomes a fresh GUID in "N" form (32 hex digits, no hyphens); storing
            // DeviceId keeps the same device across runs.
            DeviceId = string.IsNullOrEmpty(deviceId) ? Guid.NewGuid().ToString("N") : deviceId;
            _deviceKey = ECDsa.Create(ECCurve.CreateFromFriendlyName("secp256k1"));
            bool imported = false;
            if (!string.IsNullOrEmpty(devicePrivateKey))
            {
                try
                {
                    // Only the private scalar is imported. Bad hex (FromHexString throws on odd
                    // length or non-hex characters) or a key the curve rejects lands in the catch,
                    // and a new key is generated below.
                    _deviceKey.ImportParameters(new ECParameters { Curve = ECCurve.CreateFromFriendlyName("secp256k1"), D = Convert.FromHexString(devicePrivateKey) });
                    imported = true;
                }
                catch (Exception ex) { Diag("设备私钥无法导入，改用新生成的：" + ex.Message); }
            }
            if (!imported)
                _deviceKey.GenerateKey(ECCurve.CreateFromFriendlyName("secp256k1"));
            // A supplied key is returned unchanged; a generated one is exported as lowercase hex,
            // so passing the stored value back gives the same device identity.
            DevicePrivateKey = imported ? devicePrivateKey : Convert.ToHexString(_deviceKey.ExportParameters(true).D).ToLowerInvariant();
        }

        private static void Diag(string msg)
        {
            // Exceptions from the host's sink are swallowed, so logging never breaks a request.
            try { DiagSink?.Invoke("[阿里] " + msg); } catch { }
        }

        // ---------------- 令牌与设备会话 ----------------

        /// <summary>需要时用 refresh_token 换一把 access_token；拿不到可用令牌返回 false（LastError 给原因）。</summary>
        private async Task<bool> EnsureTokenAsync(bool force, CancellationToken ct)
        {
            // The whole exchange, network included, runs under the gate; waiting callers then take
            // the early return with the new token.
            await _tokenGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // force skips this shortcut. CallAsync uses force after a 401, when the cached
                // expiry says the token is still good but the server disagrees.
                if (!force && AccessToken.Length > 0 && DateTime.UtcNow < _accessExpiresUtc) return true;
                if (RefreshToken.Length == 0)
                {
                    // Recording 401 makes StateOf report NeedsRelogin, because without a
                    // refresh_token nothing can recover the login.
                    _tokenStatus = 401;
                    LastError = AccessToken.Length == 0 ? "没有可用的令牌，请重新登录" : "access_token 已失效（没有 refresh_token 可续），请重新登录";
                    return false;
                }
                var (status, root) = await SendAsync(AuthApi + "/v2/account/token",
                    new { grant_type = "refresh_token", refresh_token = RefreshToken }, null, null, ct).ConfigureAwait(false);
                if (status != 200)
                {
                    _tokenStatus = status;
                    LastError = "refresh_token 无效或已过期：" + ErrorOf(status, root);
                    return false;
                }
                // A reply without access_token leaves it empty, so the next check fails the length
                // test and exchanges again.
                AccessToken = JsonReply.Str(root, "access_token") ?? "";
                string rotated = JsonReply.Str(root, "refresh_token");
                if (!string.IsNullOrEmpty(rotated) && rotated != RefreshToken)
                {
                    RefreshToken = rotated;
                    Diag("refresh_token 已轮换");
                }
                // A missing or non-integer expires_in becomes 7200. The expiry is set 120 s early
                // with a 60 s floor: 7200 gives 7080 s, while 100 gives -20, which is raised to 60
                // s.
                int expiresIn = root.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out int s) ? s : 7200;
                _accessExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn - 120));
                // The token reply carries user_id and default_drive_id, so a refresh usually fills
                // what DriveIdAsync needs without a separate user lookup.
                TakeUser(root);
                return true;
            }
            finally { _tokenGate.Release(); }
        }

        /// <summary>
        /// 建设备会话：用设备私钥签 "appId:deviceId:userId:nonce"（SHA-256，ECDSA secp256k1），
        /// 签名 r||s 十六进制再接恢复位 "01"，随公钥提交。失败只记在 DeviceSessionNote，不算登录失败。
        /// </summary>
        private async Task EnsureSessionAsync(CancellationToken ct)
        {
            // Runs only until a session exists, and only once the user id is known, because the
            // signed message contains it; until then calls go out unsigned.
            if (_signature != null || string.IsNullOrEmpty(_userId)) return;
            string message = WebAppId + ":" + DeviceId + ":" + _userId + ":0";
            byte[] sig = _deviceKey.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256);
            // SignData returns r and s joined at fixed width, 64 bytes on this curve, which gives
            // 128 hex characters plus the "01" suffix.
            string signature = Convert.ToHexString(sig).ToLowerInvariant() + "01";
            var q = _deviceKey.ExportParameters(false).Q;
            // Uncompressed point: "04" followed by X and Y in hex.
            string pubKey = "04" + Convert.ToHexString(q.X).ToLowerInvariant() + Convert.ToHexString(q.Y).ToLowerInvariant();
            var (status, root) = await SendAsync(DriveApi + "/users/v1/users/device/create_session",
                new { deviceName = "Chrome浏览器", modelName = "Windows网页版", pubKey }, AccessToken, signature, ct).ConfigureAwait(false);
            // Success needs HTTP 200 and an object whose result is literally true; a 200 with
            // result false is recorded with the server's message.
            bool ok = status == 200 && root.ValueKind == JsonValueKind.Object && root.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.True;
            if (ok)
            {
                _signature = signature;
                DeviceSessionNote = null;
                return;
            }
            // _signature stays null, so later calls go out without x-signature and each CallAsync
            // tries create_session again.
            DeviceSessionNote = status == 200 ? "create_session result=false：" + (JsonReply.Str(root, "message") ?? "") : ErrorOf(status, root);
            Diag("设备会话未建立：" + DeviceSessionNote);
        }

        // ---------------- 请求 ----------------

        private async Task<(int status, JsonElement root)> SendAsync(string url, object body, string accessToken, string signature, CancellationToken ct, string shareToken = null)
        {
            // Every request is a POST with a JSON body; lookups with no parameters send an empty
            // object.
            using (var req = new HttpRequestMessage(HttpMethod.Post, ServiceHost.Resolve(url)))
            {
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                req.Headers.TryAddWithoutValidation("Referer", "https://www.alipan.com/");
                req.Headers.TryAddWithoutValidation("x-canary", "client=web,app=adrive,version=v4.3.1");
                if (!string.IsNullOrEmpty(accessToken)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
                req.Headers.TryAddWithoutValidation("x-device-id", DeviceId);
                if (!string.IsNullOrEmpty(signature)) req.Headers.TryAddWithoutValidation("x-signature", signature);
                if (!string.IsNullOrEmpty(shareToken)) req.Headers.TryAddWithoutValidation("x-share-token", shareToken);
                // Returns the status and parsed body without throwing on error statuses; the
                // callers decide what a status means.
                return await JsonReply.ReadAsync(_http, req, ct).ConfigureAwait(false);
            }
        }

        /// <summary>带登录态调一个接口：令牌过期（401）先续一次再重发，设备签名失效重建会话再重发；其他错误抛 QuarkApiException。</summary>
        private async Task<JsonElement> CallAsync(string url, object body, CancellationToken ct, string shareToken = null)
        {
            // The order matters: create_session is sent with the access token, and the signed
            // message needs the user id that the token reply fills.
            if (!await EnsureTokenAsync(false, ct).ConfigureAwait(false)) throw new QuarkApiException(LastError);
            await EnsureSessionAsync(ct).ConfigureAwait(false);
            var (status, root) = await SendAsync(url, body, AccessToken, _signature, ct, shareToken).ConfigureAwait(false);
            if (status == 401)
            {
                // A 401 whose code mentions DeviceSession is a session problem. The signature is
                // dropped and the token is kept, so the retry rebuilds only the session.
                string code = JsonReply.Str(root, "code") ?? "";
                if (code.IndexOf("DeviceSession", StringComparison.OrdinalIgnoreCase) >= 0) _signature = null;
                else if (RefreshToken.Length == 0)
                {
                    LastError = ErrorOf(status, root) + "（只有 access_token，没有 refresh_token 可续，请重新登录）";
                    throw new QuarkApiException(LastError, 401);
                }
                else if (!await EnsureTokenAsync(true, ct).ConfigureAwait(false)) throw new QuarkApiException(LastError, 401);
                await EnsureSessionAsync(ct).ConfigureAwait(false);
                (status, root) = await SendAsync(url, body, AccessToken, _signature, ct, shareToken).ConfigureAwait(false);
            }
            // Any non-2xx status, including one from the retry, becomes a QuarkApiException
            // carrying that status and the LastError text.
            if (status < 200 || status >= 300)
            {
                LastError = ErrorOf(status, root);
                throw new QuarkApiException(LastError, status);
            }
            return root;
        }

        /// <summary>
        /// Builds "HTTP status[ code][：message]" and skips empty parts, so a 500 with neither field
        /// gives just "HTTP 500".
        /// </summary>
        private static string ErrorOf(int status, JsonElement root)
        {
            string code = JsonReply.Str(root, "code");
            string msg = JsonReply.Str(root, "message");
            return "HTTP " + status + (string.IsNullOrEmpty(code) ? "" : " " + code) + (string.IsNullOrEmpty(msg) ? "" : "：" + msg);
        }

        /// <summary>
        /// Null, empty and "0" all mean the root folder, which this API names "root"; share listing
        /// uses the same mapping.
        /// </summary>
        private static string OwnFid(string fid) => string.IsNullOrEmpty(fid) || fid == "0" ? "root" : fid;

        private async Task<string> DriveIdAsync(CancellationToken ct)
        {
            // Looks up the user only when either id is missing; TakeUser then fills both.
            // ValidateAsync clears _driveId so that this lookup runs.
            if (string.IsNullOrEmpty(_driveId) || string.IsNullOrEmpty(_userId))
            {
                var me = await CallAsync(UserApi + "/v2/user/get", new { }, ct).ConfigureAwait(false);
                TakeUser(me);
            }
            return _driveId;
        }

        /// <summary>换令牌与 /v2/user/get 的应答都带这几项用户信息；应答里没有的项保持原值。</summary>
        private void TakeUser(JsonElement root)
        {
            // Each field keeps its old value when the reply lacks it, so a token reply without
            // user fields does not erase ids learned earlier.
            _userId = JsonReply.Str(root, "user_id") ?? _userId;
            _driveId = JsonReply.Str(root, "default_drive_id") ?? _driveId;
            _nick = JsonReply.Str(root, "nick_name") ?? _nick;
            AvatarUrl = JsonReply.Str(root, "avatar") ?? AvatarUrl;
            AccountName = JsonReply.Str(root, "user_name") ?? AccountName;
        }

        private static List<QuarkFileEntry> Entries(JsonElement root)
        {
            var list = new List<QuarkFileEntry>();
            // A reply that is not an object, or has no items array, gives an empty list rather
            // than an error.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return list;
            foreach (var it in items.EnumerateArray())
            {
                // Only type "folder" marks a directory; any other type, or none, is treated as a
                // file.
                list.Add(new QuarkFileEntry
                {
                    Fid = JsonReply.Str(it, "file_id"),
                    Name = JsonReply.Str(it, "name"),
                    Size = JsonReply.Long(it, "size"),
                    IsDir = JsonReply.Str(it, "type") == "folder",
                });
            }
            return list;
        }

        /// <summary>按 next_marker 把一个目录翻完。</summary>
        private async Task<IReadOnlyList<QuarkFileEntry>> ListAllAsync(string url, Func<string, object> body, CancellationToken ct, string shareToken = null)
        {
            // The body factory is called once per page with the current marker, starting empty.
            // Paging stops when next_marker is missing or empty, so 250 entries at limit 100 take
            // three calls.
            var all = new List<QuarkFileEntry>();
            string marker = "";
            do
            {
                var root = await CallAsync(url, body(marker), ct, shareToken).ConfigureAwait(false);
                all.AddRange(Entries(root));
                marker = JsonReply.Str(root, "next_marker") ?? "";
            } while (marker.Length > 0);
            return all;
        }

        // ---------------- IPanProvider ----------------

        public async Task<(bool valid, string nick)> ValidateAsync(CancellationToken ct = default)
        {
            try
            {
                // EnsureTokenAsync reports failure by its return value, not an exception, so the
                // state is judged from _tokenStatus.
                if (!await EnsureTokenAsync(false, ct).ConfigureAwait(false))
                {
                    LoginState = StateOf(_tokenStatus);
                    return (false, "");
                }
                // 用户信息每次现查，顺便确认 access_token 还被服务端认。
                _driveId = null;
                await DriveIdAsync(ct).ConfigureAwait(false);
                LastError = null;
                LoginState = null;
                return (true, _nick ?? "");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                LastError = ex.Message;
                // Exceptions without an HTTP status, such as network errors, map to 0 and
                // therefore to Unknown, not to re-login.
                LoginState = StateOf((ex as QuarkApiException)?.HttpStatus ?? 0);
                Diag("校验失败：" + ex.Message);
                return (false, "");
            }
        }

        /// <summary>400/401/403 是服务端不认这把令牌（要重新登录）；网络、5xx 之类只是暂时判断不了。</summary>
        private PanLoginState StateOf(int status)
        {
            // For example, status 0 or 503 gives Unknown with the current LastError.
            if (status == 400 || status == 401 || status == 403) return new PanLoginState { NeedsRelogin = true, Reason = LastError };
            return PanLoginState.Unknown(LastError);
        }

        public async Task<IReadOnlyList<QuarkFileEntry>> ListOwnDirAsync(string fid)
        {
            // No cancellation token reaches this path, so a listing cannot be cancelled once
            // started.
            string driveId = await DriveIdAsync(default).ConfigureAwait(false);
            return await ListAllAsync(DriveApi + "/adrive/v3/file/list", marker => new
            {
                drive_id = driveId, parent_file_id = OwnFid(fid), limit = 100, marker,
                order_by = "name", order_direction = "ASC",
            }, default).ConfigureAwait(false);
        }

        public async Task<PanSpace> GetSpaceAsync()
        {
            try
            {
                // Any failure except cancellation returns null, as the interface specifies, and
                // LastError keeps the reason.
                var root = await CallAsync(DriveApi + "/adrive/v1/user/driveCapacityDetails", new { }, default).ConfigureAwait(false);
                return new PanSpace { Total = JsonReply.Long(root, "drive_total_size"), Used = JsonReply.Long(root, "drive_used_size") };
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
            // Sends one trash request per file. A failure throws and stops the loop; files already
            // trashed stay trashed.
            if (fids == null || fids.Count == 0) return;
            string driveId = await DriveIdAsync(default).ConfigureAwait(false);
            foreach (string fid in fids)
                await CallAsync(DriveApi + "/v2/recyclebin/trash", new { drive_id = driveId, file_id = fid }, default).ConfigureAwait(false);
        }

        public async Task<List<DownloadLink>> GetOwnDownloadLinksAsync(List<PanFileEntry> files, CancellationToken ct)
        {
            var links = new List<DownloadLink>();
            string driveId = await DriveIdAsync(ct).ConfigureAwait(false);
            foreach (var f in files)
            {
                // Only QuarkApiException is caught, so a failed file is left out and the list can
                // be shorter than files; match results by Fid. Cancellation still ends the whole
                // call.
                try
                {
                    // Asks for a link valid for 14400 s (four hours); content_hash is stored as
                    // Sha1.
                    var root = await CallAsync(DriveApi + "/v2/file/get_download_url",
                        new { drive_id = driveId, file_id = f.Fid, expire_sec = 14400 }, ct).ConfigureAwait(false);
                    links.Add(new DownloadLink
                    {
                        Fid = f.Fid,
                        Name = f.Name,
                        DownloadUrl = JsonReply.Str(root, "url"),
                        Size = JsonReply.Long(root, "size"),
                        Sha1 = JsonReply.Str(root, "content_hash"),
                    });
                }
                catch (QuarkApiException ex) { LastError = ex.Message; Diag("取直链失败 " + f.Fid + "：" + ex.Message); }
            }
            return links;
        }

        // ---------------- 分享 ----------------

        private async Task<string> ShareTokenAsync(PanShareRef share, bool fresh, CancellationToken ct)
        {
            string id = share.ShareId ?? "";
            string key = id + "|" + (share.Passcode ?? "");
            // Only the cache read and write hold the lock; the request runs outside it, so two
            // callers that miss at the same time both fetch and the later write wins.
            lock (_shareTokens)
            {
                if (!fresh && _shareTokens.TryGetValue(key, out var cached)) return cached;
            }
            // The share token is fetched through CallAsync, so it needs a valid login and device
            // session like any other call.
            var root = await CallAsync(DriveApi + "/v2/share_link/get_share_token", new { share_id = id, share_pwd = share.Passcode ?? "" }, ct).ConfigureAwait(false);
            string token = JsonReply.Str(root, "share_token");
            if (string.IsNullOrEmpty(token)) throw new QuarkApiException("没拿到分享令牌（share_token）");
            lock (_shareTokens) _shareTokens[key] = token;
            return token;
        }

        /// <summary>列分享里的一个目录；分享根是 "root"。</summary>
        public async Task<IReadOnlyList<QuarkFileEntry>> ListShareDirAsync(PanShareRef share, string fid, CancellationToken ct = default)
        {
            // Listing reuses a cached share token when one exists.
            string shareToken = await ShareTokenAsync(share, false, ct).ConfigureAwait(false);
            return await ListAllAsync(DriveApi + "/adrive/v2/file/list_by_share", marker => new
            {
                share_id = share.ShareId, parent_file_id = OwnFid(fid), limit = 100, marker,
                order_by = "name", order_direction = "ASC",
            }, ct, shareToken).ConfigureAwait(false);
        }

        /// <summary>分享文件直接取直链（免转存）。</summary>
        public async Task<List<DownloadLink>> GetShareDownloadLinksAsync(PanShareRef share, List<PanFileEntry> files, CancellationToken ct)
        {
            var links = new List<DownloadLink>();
            // Link retrieval always fetches a new share token and overwrites the cached one.
            string shareToken = await ShareTokenAsync(share, true, ct).ConfigureAwait(false);
            foreach (var f in files)
            {
                try
                {
                    // Share links are requested for 600 s; the address is read from download_url,
                    // falling back to url.
                    var root = await CallAsync(DriveApi + "/v2/file/get_share_link_download_url",
                        new { share_id = share.ShareId, file_id = f.Fid, expire_sec = 600 }, ct, shareToken).ConfigureAwait(false);
                    links.Add(new DownloadLink
                    {
                        Fid = f.Fid,
                        Name = f.Name,
                        DownloadUrl = JsonReply.Str(root, "download_url") ?? JsonReply.Str(root, "url"),
                        Size = JsonReply.Long(root, "size"),
                    });
                }
                catch (QuarkApiException ex) { LastError = ex.Message; Diag("分享取直链失败 " + f.Fid + "：" + ex.Message); }
            }
            return links;
        }

        public void Dispose()
        {
            // Releases the HTTP client, device key and gate; the client must not be used
            // afterwards.
            _http.Dispose();
            _deviceKey.Dispose();
            _tokenGate.Dispose();
        }
    }
}
