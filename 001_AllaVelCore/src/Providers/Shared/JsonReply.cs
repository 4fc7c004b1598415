/*
 * Sends one HTTP request and returns its status code with a detached JSON root. It can then read
 * named fields from that root as text or as a whole number. The readers accept a missing,
 * non-object or unparsable root, so callers can check the status first and pull fields without
 * guarding each lookup.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AllaVel.Providers.Shared
{
    /// <summary>阿里云盘与迅雷客户端共用的 JSON 应答读取：发请求读回状态码与 JSON 根，按名取字符串 / 整数字段。</summary>
    internal static class JsonReply
    {
        /// <summary>发出请求，返回 HTTP 状态码与应答的 JSON 根（空应答或不是 JSON 时为 default）。</summary>
        internal static async Task<(int status, JsonElement root)> ReadAsync(HttpClient http, HttpRequestMessage req, CancellationToken ct)
        {
            using (var resp = await http.SendAsync(req, ct).ConfigureAwait(false))
            {
                string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                JsonElement root = default;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Clone keeps the root usable after parsing. A body that is not JSON is
                    // swallowed, which leaves root at default (Undefined kind).
                    try { root = JsonDocument.Parse(text).RootElement.Clone(); } catch (JsonException) { }
                }
                return ((int)resp.StatusCode, root);
            }
        }

        /// <summary>字符串字段；数字字段给原文；没有或是别的类型时为 null。</summary>
        internal static string Str(JsonElement root, string name)
        {
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var v)) return null;
            return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;
        }

        /// <summary>整数字段（数字或数字字符串）；没有或读不成整数时为 0。</summary>
        internal static long Long(JsonElement root, string name)
        {
            // Numbers come through Str as raw text. So 1024 or "1024" give 1024, while 1.5 or
            // "abc" fail to parse and leave n at 0.
            long.TryParse(Str(root, name), out long n);
            return n;
        }
    }
}
