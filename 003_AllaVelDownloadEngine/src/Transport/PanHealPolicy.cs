using AllaVel.Core.Api;

namespace AllaVel.DownloadEngine.Transport
{
    public enum SlowHealAction
    {
        /// <summary>Only log the slowdown.</summary>
        None = 0,
        /// <summary>Hot-switch to another direct link.</summary>
        SwitchLink = 1
    }

    /// <summary>
    /// What the downloader does when a drive's speed drops. Quark and UC throttle a link while it
    /// is in use, so a fresh link restores the speed; Aliyun and Xunlei limit the account, where a
    /// new link gets the same quota.
    /// </summary>
    public static class PanHealPolicy
    {
        public static SlowHealAction ActionFor(int panKind)
        {
            switch ((PanKind)panKind)
            {
                case PanKind.Aliyun:
                case PanKind.Xunlei:
                    return SlowHealAction.None;
                default:
                    return SlowHealAction.SwitchLink;
            }
        }

        /// <summary>Speed in bytes/s under which a run that once reached it counts as throttled.</summary>
        public static double FloorBpsFor(int panKind)
        {
            switch ((PanKind)panKind)
            {
                case PanKind.Aliyun:
                case PanKind.Xunlei:
                    return 512.0 * 1024;
                default:
                    return 1024.0 * 1024;
            }
        }

        public static string ReasonFor(int panKind)
        {
            switch ((PanKind)panKind)
            {
                case PanKind.Aliyun:
                    return "阿里云盘按账号限速，换直链拿到的是同一份配额";
                case PanKind.Xunlei:
                    return "迅雷按账号限速，换直链拿到的是同一份配额";
                default:
                    return "直链被限速";
            }
        }
    }
}
