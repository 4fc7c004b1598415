/*
 * The ALLAVEL_H2 variable is read once, when the type is first initialized, so a later change to
 * it has no effect on Enabled until restart, while ConfiguredDefault can be changed at any time.
 */
using System;

namespace AllaVel.DownloadEngine.Models
{
    /// <summary>
    /// H2 下载传输层总开关。
    /// 环境变量 <c>ALLAVEL_H2=1</c> 强制打开，<c>=0</c> 强制关闭，其它时候听 <c>ConfiguredDefault</c>。
    /// </summary>
    public static class H2Switch
    {
        private static readonly string _env =
            Environment.GetEnvironmentVariable("ALLAVEL_H2");

        public static bool Enabled
        {
            get
            {
                if (string.Equals(_env, "1", StringComparison.Ordinal))
                {
                    return true;
                }
                if (string.Equals(_env, "0", StringComparison.Ordinal))
                {
                    return false;
                }
                return ConfiguredDefault;
            }
        }

        public static bool ConfiguredDefault { get; set; }
    }
}
