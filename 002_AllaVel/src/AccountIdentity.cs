/*
 * Derives an account fingerprint from a credential string. It strips known prefixes and reads the
 * account ID from a Xunlei pipe record or a JWT payload. Only when neither yields an ID does it
 * fall back to a hash of the trimmed credential. DeviceIdFrom follows the same route for the
 * device number.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AllaVel
{
    /// <summary>
    /// 账号身份：从凭证里认出是哪个账号。指纹有两种形式——
    /// "aid:&lt;账号ID&gt;"（知道账号 ID 时）和 "raw:&lt;凭证摘要&gt;"（不知道时，凭证原文的 SHA-256 前 16 位）。
    /// 只有同一形式的两个指纹才能拿来比较。
    /// </summary>
    public static class AccountIdentity
    {
        public static string Fingerprint(string credential, string accountId)
        {
            // A caller-supplied account ID wins over anything parsed from the credential.
            if (!string.IsNullOrEmpty(accountId)) return "aid:" + accountId;
            string id = AccountIdFrom(credential);
            if (!string.IsNullOrEmpty(id)) return "aid:" + id;
            string raw = (credential ?? "").Trim();
            // An empty or whitespace-only credential yields "", which Comparable never treats as
            // comparable.
            if (raw.Length == 0) return "";
            // SHA-256 gives 32 bytes. Only the first 8 are hex-encoded, giving 16 lowercase
            // characters after "raw:".
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            return "raw:" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
        }

        /// <summary>两个账号标识是不是同一形式（都非空、前缀相同），只有这样不相等才说明换了账号。</summary>
        public static bool Comparable(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(FormOf(a), FormOf(b), StringComparison.Ordinal);
        }

        private static string FormOf(string tag)
        {
            int colon = tag.IndexOf(':');
            // With colon > 0, a tag that has no colon or starts with ':' gets the empty form.
            return colon > 0 ? tag.Substring(0, colon) : "";
        }

        /// <summary>
        /// 凭证里的账号 ID：迅雷记录（TOKEN|refresh_token|sub|DEVICEID|CAPTCHA）取 sub；
        /// JWT 形式的令牌取载荷里的 sub / userId / user_id。认不出时返回 ""。
        /// </summary>
        public static string AccountIdFrom(string credential)
        {
            string c = StripPrefix(credential);
            if (c.Length == 0) return "";
            // Record parsing is tried only when a '|' is present. When the record has no sub, its
            // token part is then read as a JWT.
            if (c.IndexOf('|') >= 0
                && AllaVel.Providers.Xunlei.XunleiProtocol.TryParseRecord(c, out var token, out _, out var sub, out _, out _))
            {
                if (!string.IsNullOrEmpty(sub)) return sub;
                c = token ?? "";
            }
            return JwtClaim(c, "sub", "userId", "user_id");
        }

        /// <summary>凭证里的设备号：迅雷记录的 DEVICEID 段，或 JWT 载荷里的 device_id / deviceId。认不出时返回 ""。</summary>
        public static string DeviceIdFrom(string credential)
        {
            string c = StripPrefix(credential);
            if (c.Length == 0) return "";
            if (c.IndexOf('|') >= 0
                && AllaVel.Providers.Xunlei.XunleiProtocol.TryParseRecord(c, out var token, out _, out _, out var dev, out _))
            {
                if (!string.IsNullOrEmpty(dev)) return dev;
                c = token ?? "";
            }
            return JwtClaim(c, "device_id", "deviceId");
        }

        private static string StripPrefix(string credential)
        {
            string c = (credential ?? "").Trim();
            // Only the first matching prefix is removed before returning, so a "Bearer " that
            // follows such a prefix is kept.
            foreach (var p in new[] { "xlrt:", "rt:", "at:" })
                if (c.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return c.Substring(p.Length).Trim();
            // 7 is the length of "Bearer ".
            if (c.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return c.Substring(7).Trim();
            return c;
        }

        /// <summary>JWT（header.payload.signature）载荷里第一个有值的字段；不是 JWT 或没有这些字段时返回 ""。</summary>
        private static string JwtClaim(string token, params string[] names)
        {
            string[] parts = token.Split('.');
            if (parts.Length != 3) return "";
            try
            {
                string b64 = parts[1].Replace('-', '+').Replace('_', '/');
                // Base64url is turned back into standard Base64 and padded to a multiple of four.
                // A 10-character payload gets (4 - 2) % 4 = 2 '=' signs; a 12-character one gets
                // none.
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                using (var doc = JsonDocument.Parse(Convert.FromBase64String(b64)))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) return "";
                    foreach (var n in names)
                    {
                        if (!doc.RootElement.TryGetProperty(n, out var v)) continue;
                        // Numeric claims come back as their raw JSON text, so 12345 becomes
                        // "12345". Other value kinds are skipped and the next name is tried.
                        string s = v.ValueKind == JsonValueKind.String ? v.GetString()
                            : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;
                        if (!string.IsNullOrEmpty(s)) return s;
                    }
                }
            }
            catch { }
            // Malformed Base64 or JSON also ends here as "" through the empty catch.
            return "";
        }
    }
}
