namespace AllaVel.DownloadEngine
{
    /// <summary>一次下载的结果；失败时 Message 是给用户看的原因。</summary>
    public sealed class DownloadResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
    }
}
