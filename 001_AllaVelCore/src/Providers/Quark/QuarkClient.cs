using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.Providers.Shared;

namespace AllaVel.Providers.Quark
{
    /// <summary>
    /// 夸克网盘网页接口的客户端（UC 网盘同一套接口：PanKind.Uc 换主机与 pr 参数，用 UC 的 Cookie）。
    /// 登录态就是 Cookie；服务端经 Set-Cookie 轮换 __puus 时更新 CookieStr 并发 CookieChanged。
    /// </summary>
    public class QuarkClient : IDisposable
    {
        /// <summary>客户端级诊断日志。</summary>
        public static Action<string> Diag { get; set; }

        private const int SharePageSize = 50;

        public PanKind Kind { get; }
        public string CookieStr { get; private set; }
        /// <summary>账号签名（kind:__uid）：Cookie 轮换后不变；ValidateAsync 成功后才有值。</summary>
        public string AccountSig { get; private set; }
        public string AvatarUrl { get; private set; }
        /// <summary>Cookie 被服务端轮换后的新 Cookie 串。</summary>
        public event Action<string> CookieChanged;
        /// <summary>接口答「未登录」时发一次，参数为原因。</summary>
        public event Action<string> LoginExpired;

        internal string LastError { get; private set; }

        private JsonElement _lastErrorRoot;
        private Timer _keepAlive;
        private int _expiredRaised;

        public QuarkClient(string cookie, PanKind kind = PanKind.Quark)
        {
            CookieStr = (cookie ?? "").Trim();
            Kind = kind;
        }

        private string ApiBase => Kind == PanKind.Uc ? "https://pc-api.uc.cn" : "https://drive-pc.quark.cn";
        private string WebBase => Kind == PanKind.Uc ? "https://drive.uc.cn" : "https://pan.quark.cn";
        private string CommonQuery => Kind == PanKind.Uc ? "pr=UCBrowser&fr=pc" : "pr=ucpro&fr=pc";

        public void SetAvatarUrl(string url)
        {
            AvatarUrl = url;
        }

        private static void Log(string msg)
        {
            try { Diag?.Invoke(msg); } catch { }
        }

        private void Absorb(QuarkSession.Reply r)
        {
            // 只在某一项的值真变了时才改写（重发同值不算轮换）。
            bool changed = r.SetCookies.Any(sc =>
            {
                string pair = sc.Split(';')[0];
                int eq = pair.IndexOf('=');
                return eq > 0 && QuarkSession.CookieValue(CookieStr, pair.Substring(0, eq).Trim()) != pair.Substring(eq + 1).Trim();
            });
            if (!changed) return;
            string merged = QuarkSession.MergeCookies(CookieStr, r.SetCookies);
            CookieStr = merged;
            QuarkSession.Diag(PanUrlParser.DisplayNameOf(Kind) + " Cookie 已由服务端更新");
            try { CookieChanged?.Invoke(merged); } catch { }
        }

        private void RaiseExpired(string reason)
        {
            if (Interlocked.Exchange(ref _expiredRaised, 1) != 0) return;
            Log(PanUrlParser.DisplayNameOf(Kind) + " 登录态失效：" + reason);
            try { LoginExpired?.Invoke(reason); } catch { }
        }

        /// <summary>
        /// 调一个 /1/clouddrive 接口。应答 {status, code, message, data, metadata}；code 非 0 抛 QuarkApiException，
        /// 401 / 31001（require login）另发 LoginExpired。
        /// </summary>
        private async Task<JsonElement> CallAsync(HttpMethod method, string pathAndQuery, object body, CancellationToken ct)
        {
            string url = ApiBase + pathAndQuery + (pathAndQuery.IndexOf('?') >= 0 ? "&" : "?") + CommonQuery;
            QuarkSession.Reply r = await QuarkSession.SendAsync(method, url, CookieStr, body, WebBase + "/", ct).ConfigureAwait(false);
            Absorb(r);
            long code = QuarkSession.Num(r.Root, "code");
            if (code != 0 || r.Status >= 400)
            {
                string msg = QuarkSession.Str(r.Root, "message") ?? ("HTTP " + r.Status);
                LastError = msg;
                _lastErrorRoot = r.Root;
                if (r.Status == 401 || code == 31001) RaiseExpired(msg);
                throw new QuarkApiException(msg, r.Status);
            }
            return r.Root;
        }

        private static QuarkFileEntry Entry(JsonElement it)
        {
            JsonElement dir = QuarkSession.Prop(it, "dir");
            return new QuarkFileEntry
            {
                Fid = QuarkSession.Str(it, "fid"),
                Name = QuarkSession.Str(it, "file_name"),
                Size = QuarkSession.Num(it, "size"),
                IsDir = dir.ValueKind == JsonValueKind.True || (dir.ValueKind != JsonValueKind.False && QuarkSession.Num(it, "file_type") == 0),
                Token = QuarkSession.Str(it, "share_fid_token"),
            };
        }

        private static List<QuarkFileEntry> Entries(JsonElement root)
        {
            var list = new List<QuarkFileEntry>();
            JsonElement arr = QuarkSession.Prop(QuarkSession.Prop(root, "data"), "list");
            if (arr.ValueKind == JsonValueKind.Array)
                foreach (JsonElement it in arr.EnumerateArray()) list.Add(Entry(it));
            return list;
        }

        // ---------------- 账号 ----------------

        /// <summary>校验 Cookie：有效时返回昵称（可能为空），并记下头像与账号签名。网络故障抛异常。</summary>
        public async Task<(bool valid, string nick)> ValidateAsync()
        {
            if (string.IsNullOrEmpty(CookieStr)) { LastError = "Cookie 为空"; return (false, null); }
            var info = await QuarkSession.AccountInfoAsync(WebBase, CookieStr, null, CancellationToken.None).ConfigureAwait(false);
            Absorb(info.reply);
            if (!info.ok) { LastError = info.error; return (false, null); }
            if (!string.IsNullOrEmpty(info.avatar)) AvatarUrl = info.avatar;
            string uid = QuarkSession.CookieValue(CookieStr, "__uid");
            AccountSig = string.IsNullOrEmpty(uid) ? null : (Kind == PanKind.Uc ? "uc:" : "quark:") + uid;
            Interlocked.Exchange(ref _expiredRaised, 0);
            return (true, info.nick);
        }

        /// <summary>容量（字节）。</summary>
        public async Task<(long Total, long Used)> GetCapacityAsync()
        {
            JsonElement root = await CallAsync(HttpMethod.Get, "/1/clouddrive/member?fetch_subscribe=false&_ch=home&fetch_identity=true", null, CancellationToken.None).ConfigureAwait(false);
            JsonElement data = QuarkSession.Prop(root, "data");
            return (QuarkSession.Num(data, "total_capacity"), QuarkSession.Num(data, "use_capacity"));
        }

        /// <summary>每 minutes 分钟请求一次容量接口保活；Cookie 轮换与登录失效经事件报出。</summary>
        public void StartKeepAlive(int minutes)
        {
            StopKeepAlive();
            var period = TimeSpan.FromMinutes(Math.Max(1, minutes));
            _keepAlive = new Timer(async _ =>
            {
                try { await GetCapacityAsync().ConfigureAwait(false); }
                catch (Exception ex) { Log("保活请求失败：" + ex.Message); }
            }, null, period, period);
        }

        public void StopKeepAlive()
        {
            Interlocked.Exchange(ref _keepAlive, null)?.Dispose();
        }

        // ---------------- 自己的网盘 ----------------

        /// <summary>列出一个目录的全部条目，每次请求取 pageSize 条。</summary>
        public async Task<IReadOnlyList<QuarkFileEntry>> ListDirAsync(string fid, int pageSize = 50)
        {
            var all = new List<QuarkFileEntry>();
            string pdir = string.IsNullOrEmpty(fid) ? "0" : fid;
            int size = Math.Max(1, pageSize);
            for (int page = 1; ; page++)
            {
                JsonElement root = await CallAsync(HttpMethod.Get, "/1/clouddrive/file/sort?pdir_fid=" + Uri.EscapeDataString(pdir)
                    + "&_page=" + page + "&_size=" + size + "&_fetch_total=1&_fetch_sub_dirs=0&_sort=file_type:asc,updated_at:desc",
                    null, CancellationToken.None).ConfigureAwait(false);
                List<QuarkFileEntry> items = Entries(root);
                all.AddRange(items);
                long total = QuarkSession.Num(QuarkSession.Prop(root, "metadata"), "_total");
                if (items.Count == 0 || all.Count >= total) return all;
            }
        }

        /// <summary>按路径（如 /AllaVel）取目录 fid；不存在时 null。</summary>
        public async Task<string> PathFidAsync(string path)
        {
            JsonElement root = await CallAsync(HttpMethod.Post, "/1/clouddrive/file/info/path_list",
                new { file_path = new[] { path }, @namespace = "0" }, CancellationToken.None).ConfigureAwait(false);
            JsonElement data = QuarkSession.Prop(root, "data");
            if (data.ValueKind != JsonValueKind.Array) return null;
            foreach (JsonElement it in data.EnumerateArray())
            {
                string fid = QuarkSession.Str(it, "fid");
                if (!string.IsNullOrEmpty(fid)) return fid;
            }
            return null;
        }

        /// <summary>按路径建目录（中间目录一并建），返回其 fid。</summary>
        public async Task<string> MkdirAsync(string path)
        {
            JsonElement root = await CallAsync(HttpMethod.Post, "/1/clouddrive/file",
                new { pdir_fid = "0", file_name = "", dir_path = path, dir_init_lock = false }, CancellationToken.None).ConfigureAwait(false);
            return QuarkSession.Str(QuarkSession.Prop(root, "data"), "fid");
        }

        /// <summary>删除（移入回收站），等删除任务完成。</summary>
        public async Task DeleteAsync(IList<string> fids)
        {
            JsonElement root = await CallAsync(HttpMethod.Post, "/1/clouddrive/file/delete",
                new { action_type = 2, filelist = fids, exclude_fids = new string[0] }, CancellationToken.None).ConfigureAwait(false);
            await WaitTaskAsync(QuarkSession.Str(QuarkSession.Prop(root, "data"), "task_id"), CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>把这些 fid 在回收站里的记录彻底删除。</summary>
        public async Task PurgeRecycleAsync(IList<string> fids)
        {
            var want = new HashSet<string>(fids);
            var records = new List<string>();
            for (int page = 1; ; page++)
            {
                JsonElement root = await CallAsync(HttpMethod.Get, "/1/clouddrive/file/recycle/list?_page=" + page + "&_size=50", null, CancellationToken.None).ConfigureAwait(false);
                JsonElement arr = QuarkSession.Prop(QuarkSession.Prop(root, "data"), "list");
                int n = 0;
                if (arr.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement it in arr.EnumerateArray())
                    {
                        n++;
                        if (want.Contains(QuarkSession.Str(it, "fid") ?? "")) records.Add(QuarkSession.Str(it, "record_id"));
                    }
                if (n < 50) break;
            }
            if (records.Count == 0) return;
            await CallAsync(HttpMethod.Post, "/1/clouddrive/file/recycle/remove",
                new { select_mode = 2, record_list = records }, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>等一个异步任务（删除、转存）完成：data.status 为 2 即完成，返回 data。</summary>
        private async Task<JsonElement> WaitTaskAsync(string taskId, CancellationToken ct)
        {
            for (int i = 0; i < 60; i++)
            {
                if (i > 0) await Task.Delay(500, ct).ConfigureAwait(false);
                JsonElement root = await CallAsync(HttpMethod.Get, "/1/clouddrive/task?task_id=" + Uri.EscapeDataString(taskId ?? "") + "&retry_index=" + i, null, ct).ConfigureAwait(false);
                JsonElement data = QuarkSession.Prop(root, "data");
                if (QuarkSession.Num(data, "status") == 2) return data;
            }
            throw new QuarkApiException("任务超时未完成");
        }

        /// <summary>
        /// 自有文件的直链。retry 为 true 时，网络故障与 408/429/5xx 按 RetryPolicy 退避再试（最多 3 次）。
        /// </summary>
        public async Task<List<DownloadLink>> GetDownloadAsync(IEnumerable<string> fids, bool retry, CancellationToken ct = default)
        {
            var body = new { fids = fids.ToArray() };
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return Links(await CallAsync(HttpMethod.Post, "/1/clouddrive/file/download", body, ct).ConfigureAwait(false));
                }
                catch (QuarkApiException ex) when (retry && attempt < 3
                    && (ex.HttpStatus == null ? RetryPolicy.IsTransportIo(ex) : RetryPolicy.IsRetryableHttpStatus(ex.HttpStatus.Value)))
                {
                    Log("取直链失败（第 " + attempt + " 次）：" + ex.Message);
                    await RetryPolicy.BackoffAsync(attempt, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>分享里的文件不转存直接取直链（凭分享的 stoken 与各文件的 share_fid_token）。</summary>
        internal async Task<List<DownloadLink>> GetShareDownloadAsync(string pwdId, string stoken, IList<string> fids, IList<string> tokens, CancellationToken ct)
        {
            JsonElement root = await CallAsync(HttpMethod.Post, "/1/clouddrive/file/download",
                new { fids, pwd_id = pwdId, stoken, fids_token = tokens }, ct).ConfigureAwait(false);
            return Links(root);
        }

        private static List<DownloadLink> Links(JsonElement root)
        {
            var links = new List<DownloadLink>();
            JsonElement data = QuarkSession.Prop(root, "data");
            if (data.ValueKind != JsonValueKind.Array) return links;
            foreach (JsonElement it in data.EnumerateArray())
                links.Add(new DownloadLink
                {
                    Fid = QuarkSession.Str(it, "fid"),
                    Name = QuarkSession.Str(it, "file_name"),
                    Size = QuarkSession.Num(it, "size"),
                    DownloadUrl = QuarkSession.Str(it, "download_url"),
                    Md5 = QuarkSession.Str(it, "md5"),
                });
            return links;
        }

        /// <summary>容量不足类的报错（转存时据此降级为免转存）。</summary>
        public static bool IsCapacityMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            return message.IndexOf("capacity", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("容量不足", StringComparison.Ordinal) >= 0
                || message.IndexOf("空间不足", StringComparison.Ordinal) >= 0;
        }

        // ---------------- 分享 ----------------

        /// <summary>
        /// 换取分享凭证 stoken。分享要提取码而没给时抛 PasscodeRequiredException（带分享标题）；
        /// 提取码不对、分享失效等抛 QuarkApiException。
        /// </summary>
        public async Task<string> GetStokenAsync(string pwdId, string passcode)
        {
            try
            {
                JsonElement root = await CallAsync(HttpMethod.Post, "/1/clouddrive/share/sharepage/token",
                    new { pwd_id = pwdId, passcode = passcode ?? "" }, CancellationToken.None).ConfigureAwait(false);
                return QuarkSession.Str(QuarkSession.Prop(root, "data"), "stoken");
            }
            catch (QuarkApiException ex) when (string.IsNullOrEmpty(passcode) && ex.Message.IndexOf("提取码", StringComparison.Ordinal) >= 0)
            {
                // 要码的应答在 data.title 里带着分享标题。
                throw new PasscodeRequiredException(ex.Message, QuarkSession.Str(QuarkSession.Prop(_lastErrorRoot, "data"), "title"), ex.HttpStatus);
            }
        }

        /// <summary>分享目录的全部条目。</summary>
        public async Task<List<QuarkFileEntry>> ShareDetailAsync(string pwdId, string stoken, string fid, CancellationToken ct = default)
        {
            var all = new List<QuarkFileEntry>();
            for (int page = 1; ; page++)
            {
                DirPage pg = await ShareDetailPageAsync(pwdId, stoken, fid, page, ct).ConfigureAwait(false);
                all.AddRange(pg.Items);
                if (!pg.HasMore) return all;
            }
        }

        /// <summary>分享目录的第 page 页（从 1 起）。</summary>
        public async Task<DirPage> ShareDetailPageAsync(string pwdId, string stoken, string fid, int page, CancellationToken ct)
        {
            string pdir = string.IsNullOrEmpty(fid) ? "0" : fid;
            JsonElement root = await CallAsync(HttpMethod.Get, "/1/clouddrive/share/sharepage/detail?pwd_id=" + Uri.EscapeDataString(pwdId ?? "")
                + "&stoken=" + Uri.EscapeDataString(stoken ?? "") + "&pdir_fid=" + Uri.EscapeDataString(pdir)
                + "&force=0&_page=" + page + "&_size=" + SharePageSize + "&_fetch_banner=0&_fetch_share=0&_fetch_total=1&_sort=file_type:asc,file_name:asc",
                null, ct).ConfigureAwait(false);
            List<QuarkFileEntry> items = Entries(root);
            long total = QuarkSession.Num(QuarkSession.Prop(root, "metadata"), "_total");
            return new DirPage { Items = items, HasMore = items.Count > 0 && (long)page * SharePageSize < total };
        }

        /// <summary>把分享里的文件转存到自己网盘的 toPdirFid 目录，返回新文件的 fid（与输入同序）。</summary>
        public async Task<List<string>> SaveShareAndGetFidsAsync(IList<string> fids, IList<string> tokens, string toPdirFid,
            string pwdId, string stoken, CancellationToken ct = default)
        {
            JsonElement root = await CallAsync(HttpMethod.Post, "/1/clouddrive/share/sharepage/save",
                new { fid_list = fids, fid_token_list = tokens, to_pdir_fid = toPdirFid, pwd_id = pwdId, stoken, pdir_fid = "0", scene = "link" }, ct).ConfigureAwait(false);
            JsonElement task = await WaitTaskAsync(QuarkSession.Str(QuarkSession.Prop(root, "data"), "task_id"), ct).ConfigureAwait(false);
            var saved = new List<string>();
            JsonElement top = QuarkSession.Prop(QuarkSession.Prop(task, "save_as"), "save_as_top_fids");
            if (top.ValueKind == JsonValueKind.Array)
                foreach (JsonElement f in top.EnumerateArray()) saved.Add(f.GetString());
            return saved;
        }

        /// <summary>
        /// 分享文件的直链。凭证过期（取链失败）时重新换 stoken，从起始目录沿 shareRelDir 找回该文件拿新 token，
        /// 经 onReResolved(stoken, token) 报给调用方后再取一次。
        /// </summary>
        public async Task<ShareLinkResolution> ResolveShareLinkAsync(string fid, string token, string pwdId, string stoken,
            string passcode, string startFid, string shareRelDir, Action<string, string> onReResolved, Action<string> log, CancellationToken ct)
        {
            try
            {
                string url = LinkPick.FirstUsable(await GetShareDownloadAsync(pwdId, stoken, new[] { fid }, new[] { token ?? "" }, ct).ConfigureAwait(false))?.DownloadUrl;
                if (url != null) return new ShareLinkResolution { Url = url };
            }
            catch (QuarkApiException ex)
            {
                log?.Invoke("分享直链获取失败：" + ex.Message + "，重新解析分享…");
            }
            try
            {
                string fresh = await GetStokenAsync(pwdId, passcode).ConfigureAwait(false);
                if (string.IsNullOrEmpty(fresh)) return new ShareLinkResolution();
                string dir = string.IsNullOrEmpty(startFid) ? "0" : startFid;
                foreach (string seg in ShareRelPath.Segments(shareRelDir))
                {
                    QuarkFileEntry sub = (await ShareDetailAsync(pwdId, fresh, dir, ct).ConfigureAwait(false)).FirstOrDefault(e => e.IsDir && e.Name == seg);
                    if (sub == null) { log?.Invoke("重新解析分享：找不到目录「" + seg + "」"); return new ShareLinkResolution(); }
                    dir = sub.Fid;
                }
                QuarkFileEntry hit = (await ShareDetailAsync(pwdId, fresh, dir, ct).ConfigureAwait(false)).FirstOrDefault(e => e.Fid == fid);
                if (hit == null) { log?.Invoke("重新解析分享：分享里已没有这个文件"); return new ShareLinkResolution(); }
                onReResolved?.Invoke(fresh, hit.Token);
                return new ShareLinkResolution
                {
                    Url = LinkPick.FirstUsable(await GetShareDownloadAsync(pwdId, fresh, new[] { fid }, new[] { hit.Token ?? "" }, ct).ConfigureAwait(false))?.DownloadUrl,
                    ReResolved = true,
                };
            }
            catch (QuarkApiException ex)
            {
                // 分享被取消、删除或改了提取码：没有重新解析成，由调用方提示。
                log?.Invoke("重新解析分享失败：" + ex.Message);
                return new ShareLinkResolution();
            }
        }

        public void Dispose()
        {
            StopKeepAlive();
        }

        /// <summary>目录的一页。</summary>
        public sealed class DirPage
        {
            public List<QuarkFileEntry> Items { get; set; } = new List<QuarkFileEntry>();
            public bool HasMore { get; set; }
        }
    }
}
