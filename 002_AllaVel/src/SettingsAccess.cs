using System;
using System.Collections.Generic;

namespace AllaVel
{
    /// <summary>
    /// settings.json 里的全部设置（SettingsStore 读写）。凭证类字段落盘时由 SettingsStore 加密，
    /// 内存里是明文。新字段给默认值即可，旧文件缺这一项时按默认读入。
    /// </summary>
    public sealed class SettingsAccess
    {
        // ---- 账号 ----
        public string Cookie { get; set; } = "";
        public string UcCookie { get; set; } = "";
        public string Who { get; set; } = "";
        public string WhoAccountKey { get; set; } = "";
        public string AvatarUrl { get; set; } = "";
        public string CurrentAccountKey { get; set; } = "";
        public int ActivePanKind { get; set; }
        // -1 = 还没记过入口，启动时改看 ActivePanKind。
        public int LastBrowsePanKind { get; set; } = -1;

        // ---- 阿里云盘 ----
        public string AliyunRefreshToken { get; set; } = "";
        public string AliyunAccessToken { get; set; } = "";
        public string AliyunDeviceId { get; set; } = "";
        public string AliyunDevicePrivateKey { get; set; } = "";
        public string AliyunUserId { get; set; } = "";
        public long AliyunRenewFailedTicks { get; set; }

        // ---- 迅雷 ----
        public string XunleiPanToken { get; set; } = "";
        public string XunleiRefreshToken { get; set; } = "";
        public string XunleiWebRefreshToken { get; set; } = "";
        public string XunleiWebSub { get; set; } = "";
        public string XunleiDeviceId { get; set; } = "";
        public string XunleiWebDeviceId { get; set; } = "";
        public string XunleiCaptchaToken { get; set; } = "";
        public long XunleiRenewFailedTicks { get; set; }
        public int XunleiRefreshFailStreak { get; set; }

        // ---- 下载 ----
        public string OutDir { get; set; } = "";
        public string OutDirFallbackFrom { get; set; } = "";
        public int ConcurrentTasks { get; set; } = 3;
        public int HddMaxConcurrency { get; set; } = 32;
        public int SpeedTier { get; set; }
        public int MaxTotalSpeedKb { get; set; }
        // 0 = 按档位默认。
        public int ThreadsQuark { get; set; }
        public int ThreadsUc { get; set; }
        public int ThreadsAliyun { get; set; }
        public int ThreadsXunlei { get; set; }
        public int AltLinks { get; set; } = 1;
        public bool LinkPoolConfigured { get; set; }
        public bool StrictVerify { get; set; }
        public string PartsRoot { get; set; } = "";
        public List<string> PartsDirsKnown { get; set; } = new List<string>();
        public bool UseH2 { get; set; }
        public int H2MaxConnections { get; set; } = 4;
        public bool AutoClean { get; set; } = true;
        public bool UseSystemProxy { get; set; }

        // ---- 应用 ----
        public bool ClipboardAutoParse { get; set; } = true;
        public CloseAction OnCloseButton { get; set; } = CloseAction.Ask;
        public AppTheme Theme { get; set; } = AppTheme.System;
        public string UpdateLatestVersion { get; set; } = "";
        public string UpdateIgnoredVersion { get; set; } = "";

        internal SettingsAccess Copy() { return (SettingsAccess)MemberwiseClone(); }
    }
}
