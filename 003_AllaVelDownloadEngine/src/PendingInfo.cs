/*
 * Plain settable property bag with no logic or validation: every string may be null, and Size and
 * PanKind default to zero, so readers must handle unset fields and each hash independently.
 */
namespace AllaVel.DownloadEngine
{
    /// <summary>
    /// 任务的来源记录（分享/自有网盘、目录、校验值、所属账号），随作业保存，续传时据此重新取链。
    /// </summary>
    public sealed class PendingInfo
    {
        public string PwdId { get; set; }
        public string Stoken { get; set; }
        public string Passcode { get; set; }
        public string Fid { get; set; }
        public string Token { get; set; }
        public bool FromShare { get; set; }
        public string ShareUrl { get; set; }
        public string SavedFid { get; set; }
        public string RelDir { get; set; }
        public string Dest { get; set; }
        public long Size { get; set; }
        public string Md5 { get; set; }
        public string Sha1 { get; set; }
        public string Sha256 { get; set; }
        public string StartFid { get; set; }
        public string ShareRelDir { get; set; }
        public int PanKind { get; set; }
        public string AccountTag { get; set; }
    }
}
