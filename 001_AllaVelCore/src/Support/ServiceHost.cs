/*
 * Rewrites absolute non-loopback URLs onto the base named by ALLAVEL_STUB_BASE, keeping host, path
 * and query, and returns empty, relative or loopback URLs unchanged.
 */
using System;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// 网盘接口与发布源的地址出口。环境变量 ALLAVEL_STUB_BASE 有值时（本机替身服务器，见 README），
    /// https://HOST/PATH 改发到 {base}/HOST/PATH；没有时原样使用真实地址。这是读取它的唯一地方。
    /// </summary>
    public static class ServiceHost
    {
        public const string StubBaseVariable = "ALLAVEL_STUB_BASE";

        public static string Resolve(string url)
        {
            string stub = Environment.GetEnvironmentVariable(StubBaseVariable);
            // An unset or empty variable makes every call a pass-through.
            if (string.IsNullOrEmpty(stub) || string.IsNullOrEmpty(url)) return url;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
            if (u.IsLoopback) return url;
            // Trailing slashes on the base are trimmed, so exactly one slash joins it to the host.
            return stub.TrimEnd('/') + "/" + u.Host + u.PathAndQuery;
        }
    }
}
