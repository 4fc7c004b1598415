using System;
using System.Text.Json;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// 续传记录里存的直链快照：上次拿到的直链与发起请求的上下文，
    /// JSON 对象 {"Url","Cookie","Referer","UserAgent","Origin"}（键名不分大小写，缺的项为 null）。
    /// </summary>
    public static class LinkSnapshot
    {
        /// <summary>快照为空、不是 JSON 对象或没有 Url 时返回 false，出参全为 null。</summary>
        public static bool TryUnpack(string snapshot, out string url, out string cookie, out string referer,
            out string userAgent, out string origin)
        {
            url = cookie = referer = userAgent = origin = null;
            if (string.IsNullOrWhiteSpace(snapshot)) return false;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(snapshot))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
                    foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                    {
                        if (p.Value.ValueKind != JsonValueKind.String) continue;
                        string v = p.Value.GetString();
                        if (p.Name.Equals("Url", StringComparison.OrdinalIgnoreCase)) url = v;
                        else if (p.Name.Equals("Cookie", StringComparison.OrdinalIgnoreCase)) cookie = v;
                        else if (p.Name.Equals("Referer", StringComparison.OrdinalIgnoreCase)) referer = v;
                        else if (p.Name.Equals("UserAgent", StringComparison.OrdinalIgnoreCase)) userAgent = v;
                        else if (p.Name.Equals("Origin", StringComparison.OrdinalIgnoreCase)) origin = v;
                    }
                }
            }
            catch (JsonException) { }
            if (!string.IsNullOrEmpty(url)) return true;
            url = cookie = referer = userAgent = origin = null;
            return false;
        }
    }
}
