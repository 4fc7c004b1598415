/*
 * Plain result holder for one share-link fetch, with no behaviour of its own.
 */
namespace AllaVel.Providers.Shared
{
    /// <summary>取分享直链的结果：Url 为空表示没拿到；ReResolved 表示中途重新解析过分享（凭证已换新）。</summary>
    public sealed class ShareLinkResolution
    {
        public string Url { get; set; }
        public bool ReResolved { get; set; }
    }
}
