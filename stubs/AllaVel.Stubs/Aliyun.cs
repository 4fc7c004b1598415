// STAND-IN for Aliyun Drive's web API (auth / user / api .alipan.com): not the real service. It keeps
// accounts, rotating refresh tokens, access tokens, device sessions (secp256k1 signatures checked against
// the submitted public key), folders, shares with share tokens, and hands out download links on this
// server's download host. Tests set the state through StandInServer.Aliyun.
using System;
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
        /// <summary>
        /// Serves Aliyun Drive endpoints from in-memory state that tests fill through this
        /// property. AliAuth maps the bearer token to its account and rejects unknown or expired
        /// tokens; file calls also need a session from create_session, whose stored public key must
        /// verify the x-signature header for that device and user. Share calls carry an
        /// x-share-token from get_share_token, and InShare walks parent links so items outside the
        /// share's roots give NotFound. Items sit in one flat list per account, linked by parent
        /// id; trashed ones stay in the list but drop out of Find, Children and Used.
        /// </summary>
        public AliyunState Aliyun { get; } = new AliyunState();

        public sealed class AliyunState
        {
            public sealed class Account
            {
                public string UserId, DriveId, Nick, UserName, RefreshToken;
                /// <summary>
                /// Capacity is a fixed 100 GiB per account unless a test sets Total, where the real
                /// service reports each user's own plan.
                /// </summary>
                public long Total = 100L << 30;
                public readonly List<DriveItem> Items = new List<DriveItem>();
                /// <summary>Device id → public key (hex) of each device session.</summary>
                public readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();

                public string AddFolder(string parentId, string name) => Add(parentId, name, true, null);
                public string AddFile(string parentId, string name, byte[] data) => Add(parentId, name, false, data);

                private string Add(string parentId, string name, bool dir, byte[] data)
                {
                    var it = new DriveItem { Id = Guid.NewGuid().ToString("N").Substring(0, 24), ParentId = parentId, Name = name, IsDir = dir, Data = data };
                    lock (Items) Items.Add(it);
                    return it.Id;
                }

                public DriveItem Find(string id) { lock (Items) return Items.FirstOrDefault(i => i.Id == id && !i.Trashed); }
                public List<DriveItem> Children(string parentId) { lock (Items) return Items.Where(i => i.ParentId == parentId && !i.Trashed).OrderBy(i => i.Name, StringComparer.Ordinal).ToList(); }
                public long Used() { lock (Items) return Items.Where(i => !i.Trashed && i.Data != null).Sum(i => (long)i.Data.Length); }
            }

            public sealed class Share
            {
                public string ShareId, Pwd;
                public Account Owner;
                /// <summary>Items listed at the share's root ("root"); their folders are browsed below it.</summary>
                public List<string> RootIds;
            }

            public readonly List<Account> Accounts = new List<Account>();
            public readonly List<Share> Shares = new List<Share>();
            /// <summary>Device sessions an account may hold; one more is refused (result false).</summary>
            public int MaxDevices = 3;
            /// <summary>Access token → account, and when it stops working.</summary>
            internal readonly Dictionary<string, (Account acct, DateTime until)> AccessTokens = new Dictionary<string, (Account, DateTime)>();
            internal readonly Dictionary<string, Share> ShareTokens = new Dictionary<string, Share>();
            /// <summary>Number of refresh-token grants served.</summary>
            public int Refreshes;

            public Account AddAccount(string refreshToken, string nick)
            {
                var a = new Account
                {
                    UserId = Guid.NewGuid().ToString("N"), DriveId = new Random().Next(1000000, 9999999).ToString(),
                    Nick = nick, UserName = "138***" + new Random().Next(1000, 9999), RefreshToken = refreshToken,
                };
                lock (Accounts) Accounts.Add(a);
                return a;
            }

            /// <summary>An access token for the account, as a web login hands one out.</summary>
            public string IssueAccessToken(Account a, TimeSpan? ttl = null)
            {
                string at = "at." + Guid.NewGuid().ToString("N");
                lock (AccessTokens) AccessTokens[at] = (a, DateTime.UtcNow.Add(ttl ?? TimeSpan.FromHours(2)));
                return at;
            }

            /// <summary>Every access token of the account runs out now (as after two hours).</summary>
            public void ExpireAccessTokens(Account a)
            {
                lock (AccessTokens)
                    foreach (var k in AccessTokens.Where(kv => kv.Value.acct == a).Select(kv => kv.Key).ToList())
                        AccessTokens[k] = (a, DateTime.UtcNow.AddSeconds(-1));
            }

            public string AddShare(Account owner, string pwd, params string[] rootIds)
            {
                var s = new Share { ShareId = Guid.NewGuid().ToString("N").Substring(0, 11), Pwd = pwd ?? "", Owner = owner, RootIds = rootIds.ToList() };
                lock (Shares) Shares.Add(s);
                return s.ShareId;
            }

            /// <summary>Is the item inside the share (one of its roots or below one)?</summary>
            internal static bool InShare(Share s, DriveItem it)
            {
                for (var cur = it; cur != null; cur = s.Owner.Find(cur.ParentId))
                    if (s.RootIds.Contains(cur.Id)) return true;
                return false;
            }
        }

        private static IResult AliError(int status, string code, string message)
            => Results.Json(new { code, message }, statusCode: status);

        /// <summary>The account behind the bearer token, or an error result.</summary>
        private (AliyunState.Account acct, IResult error) AliAuth(HttpContext ctx, bool needSession)
        {
            string at = BearerOf(ctx);
            (AliyunState.Account acct, DateTime until) hit;
            lock (Aliyun.AccessTokens)
            {
                if (!Aliyun.AccessTokens.TryGetValue(at, out hit))
                    return (null, AliError(401, "AccessTokenInvalid", "AccessToken is invalid. ErrValidateTokenFailed"));
            }
            if (DateTime.UtcNow > hit.until) return (null, AliError(401, "AccessTokenExpired", "AccessToken is expired."));
            if (needSession)
            {
                string dev = ctx.Request.Headers["x-device-id"], sig = ctx.Request.Headers["x-signature"];
                string pub;
                lock (hit.acct.Sessions) hit.acct.Sessions.TryGetValue(dev ?? "", out pub);
                if (pub == null || !AliVerify(pub, dev, hit.acct.UserId, sig))
                    return (null, AliError(401, "DeviceSessionSignatureInvalid", "The device session signature is invalid."));
            }
            return (hit.acct, null);
        }

        /// <summary>Checks "appId:deviceId:userId:0" signed with the device key (r||s hex plus a recovery byte).</summary>
        private static bool AliVerify(string pubHex, string deviceId, string userId, string sig)
        {
            try
            {
                byte[] pub = Convert.FromHexString(pubHex);
                byte[] rs = Convert.FromHexString(sig.Substring(0, 128));
                using (var ec = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.CreateFromFriendlyName("secp256k1"),
                    Q = new ECPoint { X = pub.AsSpan(1, 32).ToArray(), Y = pub.AsSpan(33, 32).ToArray() },
                }))
                {
                    return ec.VerifyData(Encoding.UTF8.GetBytes("5dde4e1bdf9e4966b387ba58f4b3fdc3:" + deviceId + ":" + userId + ":0"), rs, HashAlgorithmName.SHA256);
                }
            }
            catch (Exception) { return false; }
        }

        private static object AliItem(DriveItem i, string driveId)
            => new { drive_id = driveId, file_id = i.Id, parent_file_id = i.ParentId, name = i.Name, type = i.IsDir ? "folder" : "file", size = i.Data?.LongLength ?? 0 };

        /// <summary>One page of a folder: limit entries from the marker (an index).</summary>
        private static object AliPage(List<DriveItem> items, JsonElement body, string driveId)
        {
            int start = int.TryParse(Field(body, "marker"), out int m) ? m : 0;
            int limit = body.TryGetProperty("limit", out var l) && l.TryGetInt32(out int n) && n > 0 ? n : 100;
            var page = items.Skip(start).Take(limit).Select(i => AliItem(i, driveId)).ToList();
            return new { items = page, next_marker = start + limit < items.Count ? (start + limit).ToString() : "" };
        }

        partial void MapAliyun(WebApplication app)
        {
            app.MapPost("/auth.alipan.com/v2/account/token", async (HttpContext ctx) =>
            {
                var body = await BodyOf(ctx);
                string rt = Field(body, "refresh_token");
                AliyunState.Account a;
                lock (Aliyun.Accounts) a = Aliyun.Accounts.FirstOrDefault(x => !string.IsNullOrEmpty(rt) && x.RefreshToken == rt);
                if (Field(body, "grant_type") != "refresh_token" || a == null)
                    return AliError(400, "InvalidParameter.RefreshToken", "The input parameter refresh_token is not valid.");
                lock (Aliyun.Accounts) a.RefreshToken = "rt." + Guid.NewGuid().ToString("N");
                System.Threading.Interlocked.Increment(ref Aliyun.Refreshes);
                return Results.Json(new
                {
                    access_token = Aliyun.IssueAccessToken(a), refresh_token = a.RefreshToken, expires_in = 7200, token_type = "Bearer",
                    user_id = a.UserId, user_name = a.UserName, nick_name = a.Nick, avatar = "", default_drive_id = a.DriveId,
                });
            });
            app.MapPost("/user.alipan.com/v2/user/get", (HttpContext ctx) =>
            {
                var (a, err) = AliAuth(ctx, false);
                if (a == null) return err;
                return Results.Json(new { user_id = a.UserId, nick_name = a.Nick, user_name = a.UserName, avatar = "", default_drive_id = a.DriveId });
            });
            app.MapPost("/api.alipan.com/users/v1/users/device/create_session", async (HttpContext ctx) =>
            {
                var (a, err) = AliAuth(ctx, false);
                if (a == null) return err;
                var body = await BodyOf(ctx);
                string dev = ctx.Request.Headers["x-device-id"], pub = Field(body, "pubKey") ?? "";
                if (!AliVerify(pub, dev, a.UserId, ctx.Request.Headers["x-signature"]))
                    return AliError(400, "InvalidParameter.Signature", "signature is invalid");
                lock (a.Sessions)
                {
                    if (!a.Sessions.ContainsKey(dev) && a.Sessions.Count >= Aliyun.MaxDevices)
                        return Results.Json(new { result = false, success = false, code = "DeviceNumberExceed", message = "登录设备数量已达上限" });
                    a.Sessions[dev] = pub;
                }
                return Results.Json(new { result = true, success = true });
            });
            app.MapPost("/api.alipan.com/adrive/v3/file/list", async (HttpContext ctx) =>
            {
                var (a, err) = AliAuth(ctx, true);
                if (a == null) return err;
                var body = await BodyOf(ctx);
                string parent = Field(body, "parent_file_id") ?? "root";
                if (parent != "root" && a.Find(parent) == null) return AliError(404, "NotFound.File", "The resource file cannot be found.");
                return Results.Json(AliPage(a.Children(parent), body, a.DriveId));
            });
            app.MapPost("/api.alipan.com/adrive/v1/user/driveCapacityDetails", (HttpContext ctx) =>
            {
                var (a, err) = AliAuth(ctx, true);
                if (a == null) return err;
                return Results.Json(new { drive_used_size = a.Used(), drive_total_size = a.Total });
            });
            app.MapPost("/api.alipan.com/v2/recyclebin/trash", async (HttpContext ctx) =>
            {
                var (a, err) = AliAuth(ctx, true);
                if (a == null) return err;
                var it = a.Find(Field(await BodyOf(ctx), "file_id"));
                if (it == null) return AliError(404, "NotFound.File", "The resource file cannot be found.");
                it.Trashed = true;
                return Results.StatusCode(204);
            });
            app.MapPost("/api.alipan.com/v2/file/get_download_url", async (HttpContext ctx) =>
            {
                var (a, err) = AliAuth(ctx, true);
                if (a == null) return err;
                var it = a.Find(Field(await BodyOf(ctx), "file_id"));
                if (it == null || it.IsDir) return AliError(404, "NotFound.File", "The resource file cannot be found.");
                return Results.Json(new
                {
                    url = Publish(it.Name, it.Data, TimeSpan.FromHours(4)), size = it.Data.LongLength,
                    content_hash = Convert.ToHexString(SHA1.HashData(it.Data)), expiration = DateTime.UtcNow.AddHours(4).ToString("o"),
                });
            });
            app.MapPost("/api.alipan.com/v2/share_link/get_share_token", async (HttpContext ctx) =>
            {
                var body = await BodyOf(ctx);
                string id = Field(body, "share_id");
                AliyunState.Share s;
                lock (Aliyun.Shares) s = Aliyun.Shares.FirstOrDefault(x => x.ShareId == id);
                if (s == null) return AliError(404, "ShareLink.Cancelled", "share link cancelled");
                if (s.Pwd != (Field(body, "share_pwd") ?? "")) return AliError(400, "InvalidResource.SharePwd", "share pwd is not valid");
                string token = "st." + Guid.NewGuid().ToString("N");
                lock (Aliyun.ShareTokens) Aliyun.ShareTokens[token] = s;
                return Results.Json(new { share_token = token, expires_in = 7200 });
            });
            app.MapPost("/api.alipan.com/adrive/v2/file/list_by_share", async (HttpContext ctx) =>
            {
                var (s, err) = AliShare(ctx);
                if (s == null) return err;
                var body = await BodyOf(ctx);
                string parent = Field(body, "parent_file_id") ?? "root";
                List<DriveItem> items;
                if (parent == "root") items = s.RootIds.Select(s.Owner.Find).Where(i => i != null).ToList();
                else
                {
                    var dir = s.Owner.Find(parent);
                    if (dir == null || !AliyunState.InShare(s, dir)) return AliError(404, "NotFound.File", "The resource file cannot be found.");
                    items = s.Owner.Children(parent);
                }
                return Results.Json(AliPage(items, body, s.Owner.DriveId));
            });
            app.MapPost("/api.alipan.com/v2/file/get_share_link_download_url", async (HttpContext ctx) =>
            {
                var (a, err) = AliAuth(ctx, true);
                if (a == null) return err;
                var (s, err2) = AliShare(ctx);
                if (s == null) return err2;
                var it = s.Owner.Find(Field(await BodyOf(ctx), "file_id"));
                if (it == null || it.IsDir || !AliyunState.InShare(s, it)) return AliError(404, "NotFound.File", "The resource file cannot be found.");
                string url = Publish(it.Name, it.Data, TimeSpan.FromMinutes(10));
                return Results.Json(new { download_url = url, url, size = it.Data.LongLength, expiration = DateTime.UtcNow.AddMinutes(10).ToString("o") });
            });
        }

        private (AliyunState.Share share, IResult error) AliShare(HttpContext ctx)
        {
            string token = ctx.Request.Headers["x-share-token"];
            lock (Aliyun.ShareTokens)
            {
                if (token != null && Aliyun.ShareTokens.TryGetValue(token, out var s)) return (s, null);
            }
            return (null, AliError(401, "InvalidParameter.ShareToken", "The input parameter x-share-token is not valid."));
        }
    }
}
