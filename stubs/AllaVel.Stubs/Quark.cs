// STAND-IN for the Quark and UC web APIs (not the real service): accounts known by their cookie, own
// folders, recycle bin, capacity, shares with passcodes, share codes and stokens, save-into-drive,
// download links on the stand-in download host, and QR login sessions that a test moves along.
// API hosts drive-pc.quark.cn (Quark) and pc-api.uc.cn (UC) share one set of state; pan.quark.cn and
// drive.uc.cn answer /account/info; uop.quark.cn plays the QR login.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace AllaVel.Stubs
{
    public sealed partial class StandInServer
    {
        /// <summary>A file or folder, in an own drive or in a share.</summary>
        public sealed class QuarkNode
        {
            /// <summary>
            /// Serves the Quark and UC drive endpoints from in-memory QuarkNode trees that tests
            /// build. A caller is matched by the __puus value of its Cookie header, and Api
            /// registers each handler on both API hosts, answering 401 when that account is missing
            /// or Dead unless the route allows guests. Opening a share stores a random stoken, and
            /// listing gives each entry a token hashed from the stoken and fid. Save and download
            /// must send that token for each fid, so old tokens fail after ExpireStokens. Delete
            /// and save return a task whose result is fixed when it is made.
            /// </summary>
            public string Fid = NewId();
            public string Name;
            public bool IsDir;
            public byte[] Data;
            public List<QuarkNode> Children = new List<QuarkNode>();
            internal QuarkNode Parent;
            internal string HostedId;

            public long Size => IsDir ? Children.Sum(c => c.Size) : Data.LongLength;

            /// <summary>The child folder of that name, made when missing.</summary>
            public QuarkNode Folder(string name)
            {
                var f = Children.FirstOrDefault(c => c.IsDir && c.Name == name);
                if (f == null) Children.Add(f = new QuarkNode { Name = name, IsDir = true, Parent = this });
                return f;
            }

            public QuarkNode File(string name, byte[] data)
            {
                var f = new QuarkNode { Name = name, Data = data, Parent = this };
                Children.Add(f);
                return f;
            }

            /// <summary>This node or a descendant with that fid.</summary>
            public QuarkNode Find(string fid)
            {
                if (Fid == fid) return this;
                foreach (var c in Children) { var hit = c.Find(fid); if (hit != null) return hit; }
                return null;
            }

            internal QuarkNode CopyInto(QuarkNode parent)
            {
                var n = new QuarkNode { Name = Name, IsDir = IsDir, Data = Data, Parent = parent };
                foreach (var c in Children) n.Children.Add(c.CopyInto(n));
                return n;
            }
        }

        public sealed class QuarkAccount
        {
            public string Nickname;
            public string AvatarUrl;
            public long Total = 10L << 30;
            /// <summary>A dead account answers "require login" to its cookie.</summary>
            public bool Dead;
            public string Uid = NewId().Substring(0, 16);
            public string Puus = NewId();
            public QuarkNode Root = new QuarkNode { Fid = "0", Name = "", IsDir = true };
            /// <summary>Deleted items: record id → node.</summary>
            public ConcurrentDictionary<string, QuarkNode> Recycle = new ConcurrentDictionary<string, QuarkNode>();

            /// <summary>The cookie the web login would hand out.</summary>
            public string Cookie => "__pus=" + Puus.Substring(0, 16) + "; __puus=" + Puus + "; __uid=" + Uid;
        }

        public sealed class QuarkShare
        {
            public string PwdId = NewId().Substring(0, 12);
            public string Title;
            public string Passcode = "";
            /// <summary>Share code (口令) that resolves to this share.</summary>
            public string Kouling;
            public QuarkNode Root = new QuarkNode { Fid = "0", Name = "", IsDir = true };
            internal ConcurrentDictionary<string, bool> Stokens = new ConcurrentDictionary<string, bool>();

            /// <summary>Makes every stoken handed out so far invalid.</summary>
            public void ExpireStokens() => Stokens.Clear();

            /// <summary>The share_fid_token of a file as listed under one stoken.</summary>
            internal static string TokenFor(string stoken, string fid)
                => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(stoken + "|" + fid))).Substring(0, 16).ToLowerInvariant();
        }

        /// <summary>
        /// A session changes state only when a test calls QuarkQrScan, QuarkQrConfirm or
        /// QuarkQrExpire. Nothing here lets it run out with time, while a live QR login code lapses
        /// on its own.
        /// </summary>
        public sealed class QuarkQrSession
        {
            public string Token = NewId();
            /// <summary>waiting, scanned, confirmed or expired.</summary>
            public string State = "waiting";
            public QuarkAccount Account;
            public string Ticket;
        }

        public ConcurrentBag<QuarkAccount> QuarkAccounts { get; } = new ConcurrentBag<QuarkAccount>();
        public ConcurrentBag<QuarkShare> QuarkShares { get; } = new ConcurrentBag<QuarkShare>();
        /// <summary>QR login sessions by token (the client's Key).</summary>
        public ConcurrentDictionary<string, QuarkQrSession> QuarkQrSessions { get; } = new ConcurrentDictionary<string, QuarkQrSession>();
        private readonly ConcurrentDictionary<string, object> _quarkTasks = new ConcurrentDictionary<string, object>();

        public QuarkAccount AddQuarkAccount(string nickname, long total = 10L << 30)
        {
            var a = new QuarkAccount { Nickname = nickname, AvatarUrl = "https://img.quark.cn/avatar/" + nickname + ".png", Total = total };
            QuarkAccounts.Add(a);
            return a;
        }

        public QuarkShare AddQuarkShare(string title, string passcode = "", string kouling = null)
        {
            var s = new QuarkShare { Title = title, Passcode = passcode ?? "", Kouling = kouling };
            QuarkShares.Add(s);
            return s;
        }

        /// <summary>The phone scanned the code.</summary>
        public void QuarkQrScan(string token) => QuarkQrSessions[token].State = "scanned";

        /// <summary>The phone confirmed the login as this account.</summary>
        public void QuarkQrConfirm(string token, QuarkAccount account)
        {
            var s = QuarkQrSessions[token];
            s.Account = account; s.Ticket = "st" + NewId(); s.State = "confirmed";
        }

        public void QuarkQrExpire(string token) => QuarkQrSessions[token].State = "expired";

        private static string NewId() => Guid.NewGuid().ToString("N");

        private static IResult QOk(object data, object metadata = null)
            => Results.Json(new { status = 200, code = 0, message = "ok", data, metadata });

        private static IResult QErr(int http, int code, string message, object data = null)
            => Results.Json(new { status = http, code, message, data }, statusCode: http);

        private QuarkAccount QuarkAccountOf(HttpContext ctx)
        {
            string puus = null;
            foreach (string part in ((string)ctx.Request.Headers["Cookie"] ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim() == "__puus") puus = part.Substring(eq + 1).Trim();
            }
            return puus == null ? null : QuarkAccounts.FirstOrDefault(a => a.Puus == puus && !a.Dead);
        }

        private static List<string> Strings(JsonElement body, string name)
        {
            var list = new List<string>();
            if (body.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray()) list.Add(e.GetString());
            return list;
        }

        private static object Item(QuarkNode n, string token = null) => new
        {
            fid = n.Fid, file_name = n.Name, size = n.Size, dir = n.IsDir, file_type = n.IsDir ? 0 : 1, share_fid_token = token,
        };

        /// <summary>One page of a folder's children, folders first then by name.</summary>
        private static IResult QPage(QuarkNode dir, HttpContext ctx, Func<QuarkNode, object> item)
        {
            int page = int.TryParse(ctx.Request.Query["_page"], out int p) ? Math.Max(1, p) : 1;
            int size = int.TryParse(ctx.Request.Query["_size"], out int s) ? Math.Max(1, s) : 50;
            var all = dir.Children.OrderBy(c => c.IsDir ? 0 : 1).ThenBy(c => c.Name, StringComparer.Ordinal).ToList();
            var list = all.Skip((page - 1) * size).Take(size).Select(item).ToList();
            return QOk(new { list }, new { _total = all.Count, _page = page, _size = size, _count = list.Count });
        }

        private string QuarkLink(QuarkNode n)
        {
            if (n.HostedId == null) n.HostedId = new Uri(Publish(n.Name, n.Data)).Segments[2].TrimEnd('/');
            return LinkFor(n.HostedId, TimeSpan.FromHours(1));
        }

        private object QuarkDownloadItem(QuarkNode n) => new
        {
            fid = n.Fid, file_name = n.Name, size = n.Size, download_url = QuarkLink(n),
            md5 = Convert.ToHexString(MD5.HashData(n.Data)).ToLowerInvariant(),
        };

        private QuarkShare ShareOf(string pwdId, string stoken)
        {
            var s = QuarkShares.FirstOrDefault(x => x.PwdId == pwdId);
            return s != null && stoken != null && s.Stokens.ContainsKey(stoken) ? s : null;
        }

        private string QuarkTask(object result)
        {
            string id = NewId();
            _quarkTasks[id] = result;
            return id;
        }

        partial void MapQuark(WebApplication app)
        {
            // Every /1/clouddrive call needs a live account, except the share-code lookup and (guest) opening
            // and listing a share, which a visitor who is not logged in may do.
            void Api(string method, string path, Func<HttpContext, QuarkAccount, Task<IResult>> handler, bool guest = false)
            {
                foreach (string host in new[] { "drive-pc.quark.cn", "pc-api.uc.cn" })
                    app.MapMethods("/" + host + path, new[] { method }, async (HttpContext ctx) =>
                    {
                        var acc = QuarkAccountOf(ctx);
                        if (acc == null && !guest) return QErr(401, 31001, "require login [guest]");
                        return await handler(ctx, acc);
                    });
            }

            foreach (string web in new[] { "pan.quark.cn", "drive.uc.cn" })
                app.MapGet("/" + web + "/account/info", (HttpContext ctx) =>
                {
                    var acc = QuarkAccountOf(ctx);
                    string st = ctx.Request.Query["st"];
                    if (!string.IsNullOrEmpty(st))
                    {
                        var qr = QuarkQrSessions.Values.FirstOrDefault(q => q.Ticket == st && q.State == "confirmed");
                        acc = qr?.Account;
                        if (acc != null)
                        {
                            qr.Ticket = null;   // a ticket is good for one exchange
                            foreach (string c in acc.Cookie.Split("; "))
                                ctx.Response.Headers.Append("Set-Cookie", c + "; Path=/; Domain=.quark.cn; HttpOnly");
                        }
                    }
                    if (acc == null) return Results.Json(new { success = false, code = "AUTH_ERROR", msg = "未登录" });
                    return Results.Json(new { success = true, code = "OK", msg = "", data = new { nickname = acc.Nickname, avatarUri = acc.AvatarUrl } });
                });

            app.MapGet("/uop.quark.cn/cas/ajax/getTokenForQrcodeLogin", () =>
            {
                var s = new QuarkQrSession();
                QuarkQrSessions[s.Token] = s;
                return Results.Json(new { status = 2000000, message = "ok", data = new { members = new { token = s.Token } } });
            });
            app.MapGet("/uop.quark.cn/cas/ajax/getServiceTicketByQrcodeToken", (HttpContext ctx) =>
            {
                if (!QuarkQrSessions.TryGetValue((string)ctx.Request.Query["token"] ?? "", out var s) || s.State == "expired")
                    return Results.Json(new { status = 50004002, message = "二维码已失效" });
                if (s.State == "confirmed")
                    return Results.Json(new { status = 2000000, message = "ok", data = new { members = new { service_ticket = s.Ticket } } });
                return s.State == "scanned"
                    ? Results.Json(new { status = 50004003, message = "已扫码，待确认" })
                    : Results.Json(new { status = 50004001, message = "等待扫码" });
            });

            Api("GET", "/1/clouddrive/member", (ctx, acc) =>
                Task.FromResult(QOk(new { total_capacity = acc.Total, use_capacity = acc.Root.Size, member_type = "NORMAL" })));

            Api("GET", "/1/clouddrive/file/sort", (ctx, acc) =>
            {
                var dir = acc.Root.Find(ctx.Request.Query["pdir_fid"]);
                if (dir == null || !dir.IsDir) return Task.FromResult(QErr(404, 41020, "文件夹不存在"));
                return Task.FromResult(QPage(dir, ctx, n => Item(n)));
            });

            Api("POST", "/1/clouddrive/file/info/path_list", async (ctx, acc) =>
            {
                var found = new List<object>();
                foreach (string path in Strings(await BodyOf(ctx), "file_path"))
                {
                    QuarkNode n = acc.Root;
                    foreach (string seg in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                        n = n?.Children.FirstOrDefault(c => c.IsDir && c.Name == seg);
                    if (n != null) found.Add(new { fid = n.Fid, file_path = path });
                }
                return QOk(found);
            });

            Api("POST", "/1/clouddrive/file", async (ctx, acc) =>
            {
                var body = await BodyOf(ctx);
                QuarkNode n = acc.Root.Find(Field(body, "pdir_fid") ?? "0") ?? acc.Root;
                string path = Field(body, "dir_path");
                if (string.IsNullOrEmpty(path)) path = Field(body, "file_name");
                foreach (string seg in (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries)) n = n.Folder(seg);
                return QOk(new { fid = n.Fid, finish = true });
            });

            Api("POST", "/1/clouddrive/file/delete", async (ctx, acc) =>
            {
                foreach (string fid in Strings(await BodyOf(ctx), "filelist"))
                {
                    var n = acc.Root.Find(fid);
                    if (n == null || n == acc.Root) continue;
                    n.Parent.Children.Remove(n);
                    acc.Recycle[NewId()] = n;
                }
                return QOk(new { task_id = QuarkTask(new { status = 2 }), finish = true });
            });

            Api("GET", "/1/clouddrive/task", (ctx, acc) =>
                Task.FromResult(_quarkTasks.TryGetValue((string)ctx.Request.Query["task_id"] ?? "", out var t)
                    ? QOk(t) : QErr(404, 32001, "任务不存在")));

            Api("GET", "/1/clouddrive/file/recycle/list", (ctx, acc) =>
            {
                int page = int.TryParse(ctx.Request.Query["_page"], out int p) ? Math.Max(1, p) : 1;
                int size = int.TryParse(ctx.Request.Query["_size"], out int s) ? Math.Max(1, s) : 50;
                var list = acc.Recycle.OrderBy(r => r.Key).Skip((page - 1) * size).Take(size)
                    .Select(r => new { record_id = r.Key, fid = r.Value.Fid, file_name = r.Value.Name, size = r.Value.Size }).ToList();
                return Task.FromResult(QOk(new { list }, new { _total = acc.Recycle.Count, _page = page, _size = size }));
            });

            Api("POST", "/1/clouddrive/file/recycle/remove", async (ctx, acc) =>
            {
                foreach (string rec in Strings(await BodyOf(ctx), "record_list")) acc.Recycle.TryRemove(rec, out _);
                return QOk(new { });
            });

            Api("POST", "/1/clouddrive/share/sharepage/token", async (ctx, acc) =>
            {
                var body = await BodyOf(ctx);
                var s = QuarkShares.FirstOrDefault(x => x.PwdId == Field(body, "pwd_id"));
                if (s == null) return QErr(404, 41006, "分享不存在或已取消");
                string pass = Field(body, "passcode") ?? "";
                if (s.Passcode.Length > 0 && pass.Length == 0) return QErr(400, 41008, "需要提取码", new { title = s.Title });
                if (s.Passcode.Length > 0 && pass != s.Passcode) return QErr(400, 41007, "提取码错误");
                string stoken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                s.Stokens[stoken] = true;
                return QOk(new { stoken, title = s.Title });
            }, guest: true);

            Api("GET", "/1/clouddrive/share/sharepage/detail", (ctx, acc) =>
            {
                string stoken = ctx.Request.Query["stoken"];
                var s = ShareOf(ctx.Request.Query["pwd_id"], stoken);
                if (s == null) return Task.FromResult(QErr(400, 41011, "分享凭证已失效，请重新获取"));
                var dir = s.Root.Find(ctx.Request.Query["pdir_fid"]);
                if (dir == null || !dir.IsDir) return Task.FromResult(QErr(404, 41020, "文件夹不存在"));
                return Task.FromResult(QPage(dir, ctx, n => Item(n, QuarkShare.TokenFor(stoken, n.Fid))));
            }, guest: true);

            Api("POST", "/1/clouddrive/share/sharepage/save", async (ctx, acc) =>
            {
                var body = await BodyOf(ctx);
                string stoken = Field(body, "stoken");
                var s = ShareOf(Field(body, "pwd_id"), stoken);
                if (s == null) return QErr(400, 41011, "分享凭证已失效，请重新获取");
                var target = acc.Root.Find(Field(body, "to_pdir_fid") ?? "0");
                if (target == null || !target.IsDir) return QErr(404, 41020, "目标文件夹不存在");
                List<string> fids = Strings(body, "fid_list"), tokens = Strings(body, "fid_token_list");
                var nodes = new List<QuarkNode>();
                for (int i = 0; i < fids.Count; i++)
                {
                    var n = s.Root.Find(fids[i]);
                    if (n == null || i >= tokens.Count || tokens[i] != QuarkShare.TokenFor(stoken, fids[i])) return QErr(400, 41013, "文件不存在或 token 无效");
                    nodes.Add(n);
                }
                if (acc.Root.Size + nodes.Sum(n => n.Size) > acc.Total) return QErr(400, 32003, "capacity limit[save]");
                var saved = nodes.Select(n => { var c = n.CopyInto(target); target.Children.Add(c); return c.Fid; }).ToList();
                return QOk(new { task_id = QuarkTask(new { status = 2, save_as = new { save_as_top_fids = saved, to_pdir_fid = target.Fid } }) });
            });

            Api("POST", "/1/clouddrive/file/download", async (ctx, acc) =>
            {
                var body = await BodyOf(ctx);
                List<string> fids = Strings(body, "fids");
                string pwdId = Field(body, "pwd_id");
                var items = new List<object>();
                if (pwdId == null)
                {
                    foreach (string fid in fids)
                    {
                        var n = acc.Root.Find(fid);
                        if (n == null || n.IsDir) return QErr(404, 41020, "文件不存在");
                        items.Add(QuarkDownloadItem(n));
                    }
                    return QOk(items);
                }
                string stoken = Field(body, "stoken");
                var s = ShareOf(pwdId, stoken);
                if (s == null) return QErr(400, 41011, "分享凭证已失效，请重新获取");
                List<string> tokens = Strings(body, "fids_token");
                for (int i = 0; i < fids.Count; i++)
                {
                    var n = s.Root.Find(fids[i]);
                    if (n == null || n.IsDir || i >= tokens.Count || tokens[i] != QuarkShare.TokenFor(stoken, fids[i])) return QErr(400, 41013, "文件不存在或 token 无效");
                    items.Add(QuarkDownloadItem(n));
                }
                return QOk(items);
            });

            app.MapPost("/drive-pc.quark.cn/1/clouddrive/share/sharepage/kouling", async (HttpContext ctx) =>
            {
                string code = Field(await BodyOf(ctx), "kouling");
                var s = QuarkShares.FirstOrDefault(x => x.Kouling != null && x.Kouling == code);
                if (s == null) return QErr(404, 41030, "口令不存在或已失效");
                return QOk(new { share_url = "https://pan.quark.cn/s/" + s.PwdId, passcode = s.Passcode });
            });
        }
    }
}
