namespace AllaVel.Core.Models
{
    /// <summary>
    /// 链接解析出的目标文件：Fid / Token / Name。
    /// </summary>
    public sealed class LinkTarget
    {
        /// <summary>
        /// Public fields rather than properties; all three stay null until assigned.
        /// </summary>
        public string Fid;
        public string Token;
        public string Name;
    }
}
