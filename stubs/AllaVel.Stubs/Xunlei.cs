// STAND-IN for Xunlei's web API (xluser-ssl.xunlei.com for tokens, captcha and the user; api-pan.xunlei.com
// for the drive): not the real service. It keeps accounts with rotating refresh tokens and access tokens,
// captcha tokens issued per device (the drive refuses a request without a live one), folders, a recycle bin,
// shares with pass codes, restore (save a share into the own drive) as a task, and hands out download links
// on this server's download host. Tests set the state through StandInServer.Xunlei.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace AllaVel.Stubs
{
    public sealed partial class StandInServer
    {
        public XunleiState Xunlei { get; } = new XunleiState();

        public sealed class XunleiState
        {
            public sealed class Account
            {
                public string Sub, Name, RefreshToken;
                public long Limit = 2L << 40;
                public readonly List<DriveItem> Items = new List<DriveItem>();

                public string AddFolder(string parentId, string name) => Add(parentId, name, true, null);
                public string AddFile(string parentId, string name, byte[] data) => Add(parentId, name, false, data);

                internal string Add(string parentId, string name, bool dir, byte[] data)
                {
                    var it = new DriveItem { Id = "VN" + Guid.NewGuid().ToString("N").Substring(0, 20), ParentId = parentId ?? "", Name = name, IsDir = dir, Data = data };
                    lock (Items) Items.Add(it);
                    return it.Id;
                }

                public DriveItem Find(string id) { lock (Items) return Items.FirstOrDefault(i => i.Id == id && !i.Trashed); }
                public List<DriveItem> Children(string parentId) { lock (Items) return Items.Where(i => i.ParentId == (parentId ?? "") && !i.Trashed).OrderBy(i => i.Name, StringComparer.Ordinal).ToList(); }
            }

            public sealed class Share
            {
                public string ShareId, PassCode, PassCodeToken;
                public Account Owner;
                public List<string> RootIds;
            }

            public readonly List<Account> Accounts = new List<Account>();
            public readonly List<Share> Shares = new List<Share>();
            /// <summary>Access token → account.</summary>
            public readonly Dictionary<string, Account> AccessTokens = new Dictionary<string, Account>();
            /// <summary>Live captcha tokens → the device they were issued to.</summary>
            public readonly Dictionary<string, string> CaptchaTokens = new Dictionary<string, string>();
            /// <summary>restore task id → (share id → new id).</summary>
            internal readonly Dictionary<string, Dictionary<string, string>> Tasks = new Dictionary<string, Dictionary<string, string>>();
            /// <summary>Number of captcha tokens handed out.</summary>
            public int CaptchaIssued;

            public Account AddAccount(string refreshToken, string name)
            {
                var a = new Account { Sub = new Random().Next(100000000, 999999999).ToString(), Name = name, RefreshToken = refreshToken };
                lock (Accounts) Accounts.Add(a);
                return a;
            }

            public string IssueAccessToken(Account a)
            {
                string at = "xt." + Guid.NewGuid().ToString("N");
                lock (AccessTokens) AccessTokens[at] = a;
                return at;
            }

            public string IssueCaptchaToken(string deviceId)
            {
                string ck = "ck0." + Guid.NewGuid().ToString("N");
                lock (CaptchaTokens) CaptchaTokens[ck] = deviceId ?? "";
                System.Threading.Interlocked.Increment(ref CaptchaIssued);
                return ck;
            }

            public string AddShare(Account owner, string passCode, params string[] rootIds)
            {
                var s = new Share { ShareId = "VO" + Guid.NewGuid().ToString("N").Substring(0, 18), PassCode = passCode ?? "", Owner = owner, RootIds = rootIds.ToList(), PassCodeToken = Guid.NewGuid().ToString("N") };
                lock (Shares) Shares.Add(s);
                return s.ShareId;
            }

            internal static bool InShare(Share s, DriveItem it)
            {
                for (var cur = it; cur != null; cur = s.Owner.Find(cur.ParentId))
                    if (s.RootIds.Contains(cur.Id)) return true;
                return false;
            }
        }

        private static IResult XlError(int status, string error, int code, string description)
            => Results.Json(new { error, error_code = code, error_description = description }, statusCode: status);

        /// <summary>The account behind the bearer token; the drive also wants a live captcha token for the calling device.</summary>
        private (XunleiState.Account acct, IResult error) XlAuth(HttpContext ctx, bool drive)
        {
            string at = BearerOf(ctx);
            XunleiState.Account a;
            lock (Xunlei.AccessTokens) Xunlei.AccessTokens.TryGetValue(at, out a);
            if (a == null) return (null, XlError(401, "unauthenticated", 16, "token is invalid or expired"));
            if (drive)
            {
                string ck = ctx.Request.Headers["x-captcha-token"], dev;
                lock (Xunlei.CaptchaTokens) Xunlei.CaptchaTokens.TryGetValue(ck ?? "", out dev);
                if (dev == null || dev != (string)ctx.Request.Headers["x-device-id"])
                    return (null, XlError(401, "captcha_invalid", 9, "captcha token is invalid"));
            }
            return (a, null);
        }

        private static object XlFile(DriveItem i, string link = null)
            => new
            {
                kind = i.IsDir ? "drive#folder" : "drive#file", id = i.Id, parent_id = i.ParentId, name = i.Name,
                size = (i.Data?.LongLength ?? 0).ToString(), web_content_link = link ?? "",
            };

        /// <summary>One page of entries: limit from page_token (an index).</summary>
        private static (List<object> files, string next) XlPage(List<DriveItem> items, HttpRequest req)
        {
            int start = int.TryParse(req.Query["page_token"], out int p) ? p : 0;
            int limit = int.TryParse(req.Query["limit"], out int l) && l > 0 ? l : 100;
            var files = items.Skip(start).Take(limit).Select(i => XlFile(i)).ToList();
            return (files, start + limit < items.Count ? (start + limit).ToString() : "");
        }

        private XunleiState.Share XlShare(string id)
        {
            lock (Xunlei.Shares) return Xunlei.Shares.FirstOrDefault(s => s.ShareId == id);
        }

        partial void MapXunlei(WebApplication app)
        {
            app.MapPost("/xluser-ssl.xunlei.com/v1/auth/token", async (HttpContext ctx) =>
            {
                var body = await BodyOf(ctx);
                string rt = Field(body, "refresh_token");
                XunleiState.Account a;
                lock (Xunlei.Accounts) a = Xunlei.Accounts.FirstOrDefault(x => !string.IsNullOrEmpty(rt) && x.RefreshToken == rt);
                if (Field(body, "grant_type") != "refresh_token" || a == null)
                    return XlError(400, "invalid_grant", 4126, "refresh token is invalid");
                lock (Xunlei.Accounts) a.RefreshToken = "xr." + Guid.NewGuid().ToString("N");
                // The access tokens issued here never expire in this stub and stay valid after
                // later refreshes, although the reply states expires_in of 43200 seconds.
                return Results.Json(new { token_type = "Bearer", access_token = Xunlei.IssueAccessToken(a), refresh_token = a.RefreshToken, expires_in = 43200, sub = a.Sub });
            });
            app.MapPost("/xluser-ssl.xunlei.com/v1/shield/captcha/init", async (HttpContext ctx) =>
            {
                var body = await BodyOf(ctx);
                string dev = Field(body, "device_id");
                if (string.IsNullOrEmpty(dev) || string.IsNullOrEmpty(Field(body, "client_id")))
                    return XlError(400, "invalid_argument", 3, "device_id and client_id are required");
                // The captcha token is never expired or used up in this stub, although the reply
                // states expires_in of 300 seconds.
                return Results.Json(new { captcha_token = Xunlei.IssueCaptchaToken(dev), expires_in = 300 });
            });
            app.MapGet("/xluser-ssl.xunlei.com/v1/user/me", (HttpContext ctx) =>
            {
                var (a, err) = XlAuth(ctx, false);
                if (a == null) return err;
                return Results.Json(new { sub = a.Sub, name = a.Name, picture = "" });
            });
            app.MapGet("/api-pan.xunlei.com/drive/v1/files", (HttpContext ctx) =>
            {
                var (a, err) = XlAuth(ctx, true);
                if (a == null) return err;
                string parent = ctx.Request.Query["parent_id"];
                if (!string.IsNullOrEmpty(parent) && a.Find(parent) == null) return XlError(404, "file_not_found", 5, "file not found");
                var (files, next) = XlPage(a.Children(parent), ctx.Request);
                return Results.Json(new { kind = "drive#fileList", files, next_page_token = next });
            });
            app.MapGet("/api-pan.xunlei.com/drive/v1/files/{id}", (HttpContext ctx, string id) =>
            {
                var (a, err) = XlAuth(ctx, true);
                if (a == null) return err;
                var it = a.Find(id);
                if (it == null) return XlError(404, "file_not_found", 5, "file not found");
                return Results.Json(XlFile(it, it.IsDir ? "" : Publish(it.Name, it.Data, TimeSpan.FromHours(12))));
            });
            app.MapGet("/api-pan.xunlei.com/drive/v1/about", (HttpContext ctx) =>
            {
                var (a, err) = XlAuth(ctx, true);
                if (a == null) return err;
                long used;
                lock (a.Items) used = a.Items.Where(i => i.Data != null).Sum(i => (long)i.Data.Length);
                return Results.Json(new { kind = "drive#about", quota = new { kind = "drive#quota", limit = a.Limit.ToString(), usage = used.ToString() } });
            });
            app.MapPost("/api-pan.xunlei.com/drive/v1/files:batchTrash", async (HttpContext ctx) =>
            {
                var (a, err) = XlAuth(ctx, true);
                if (a == null) return err;
                var body = await BodyOf(ctx);
                if (body.TryGetProperty("ids", out var ids))
                    foreach (var id in ids.EnumerateArray()) { var it = a.Find(id.GetString()); if (it != null) it.Trashed = true; }
                return Results.Json(new { });
            });
            app.MapGet("/api-pan.xunlei.com/drive/v1/share", (HttpContext ctx) =>
            {
                var (a, err) = XlAuth(ctx, true);
                if (a == null) return err;
                var s = XlShare(ctx.Request.Query["share_id"]);
                if (s == null) return Results.Json(new { share_status = "NOT_FOUND", share_status_text = "分享不存在" });
                string pc = ctx.Request.Query["pass_code"];
                if (s.PassCode.Length > 0 && string.IsNullOrEmpty(pc)) return Results.Json(new { share_status = "PASS_CODE_EMPTY", share_status_text = "请输入提取码" });
                if (s.PassCode != (pc ?? "")) return Results.Json(new { share_status = "PASS_CODE_ERROR", share_status_text = "提取码错误" });
                var (files, next) = XlPage(s.RootIds.Select(s.Owner.Find).Where(i => i != null).ToList(), ctx.Request);
                return Results.Json(new { share_status = "OK", share_status_text = "", pass_code_token = s.PassCodeToken, files, next_page_token = next });
            });
            app.MapGet("/api-pan.xunlei.com/drive/v1/share/detail", (HttpContext ctx) =>
            {
                var (a, err) = XlAuth(ctx, true);
                if (a == null) return err;
                var s = XlShare(ctx.Request.Query["share_id"]);
                if (s == null || s.PassCodeToken != ctx.Request.Query["pass_code_token"]) return XlError(403, "permission_denied", 7, "pass code token is invalid");
                var dir = s.Owner.Find(ctx.Request.Query["parent_id"]);
                if (dir == null || !XunleiState.InShare(s, dir)) return XlError(404, "file_not_found", 5, "file not found");
                var (files, next) = XlPage(s.Owner.Children(dir.Id), ctx.Request);
                return Results.Json(new { files, next_page_token = next });
            });
            app.MapPost("/api-pan.xunlei.com/drive/v1/share/restore", async (HttpContext ctx) =>
            {
                var (a, err) = XlAuth(ctx, true);
                if (a == null) return err;
                var body = await BodyOf(ctx);
                var s = XlShare(Field(body, "share_id"));
                if (s == null || s.PassCodeToken != Field(body, "pass_code_token")) return XlError(403, "permission_denied", 7, "pass code token is invalid");
                var trace = new Dictionary<string, string>();
                foreach (var id in body.GetProperty("file_ids").EnumerateArray())
                {
                    var it = s.Owner.Find(id.GetString());
                    if (it == null || !XunleiState.InShare(s, it)) return XlError(404, "file_not_found", 5, "file not found");
                    trace[it.Id] = a.Add(Field(body, "parent_id"), it.Name, it.IsDir, it.Data);
                }
                string task = "VT" + Guid.NewGuid().ToString("N").Substring(0, 18);
                lock (Xunlei.Tasks) Xunlei.Tasks[task] = trace;
                return Results.Json(new { share_status = "OK", restore_status = "RESTORE_COMPLETE", restore_task_id = task });
            });
            app.MapGet("/api-pan.xunlei.com/drive/v1/tasks/{id}", (HttpContext ctx, string id) =>
            {
                var (a, err) = XlAuth(ctx, true);
                if (a == null) return err;
                Dictionary<string, string> trace;
                lock (Xunlei.Tasks) Xunlei.Tasks.TryGetValue(id, out trace);
                if (trace == null) return XlError(404, "task_not_found", 5, "task not found");
                return Results.Json(new { id, type = "restore", phase = "PHASE_TYPE_COMPLETE", @params = new { trace_file_ids = JsonSerializer.Serialize(trace) } });
            });
        }
    }
}
