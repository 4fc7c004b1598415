/*
 * Declares the contract every drive client fulfils, plus the small types passed across it: a
 * credential bag for the factory, file entries to resolve into direct links, and a capacity
 * figure. Callers check login with ValidateAsync, browse with ListOwnDirAsync, then pass
 * PanFileEntry lists to the two link methods, while LastError keeps the text of the latest
 * failure. ListShareDirAsync has a default body that throws NotSupportedException, so only clients
 * that supply their own version answer it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Models;
using AllaVel.Providers.Shared;

namespace AllaVel.Core.Api
{
    /// <summary>一个网盘客户端：登录态、自有网盘浏览、容量、删除、取直链（自有 / 分享）。</summary>
    public interface IPanProvider : IDisposable
    {
        /// <summary>
        /// For the Aliyun client this is true as soon as either token string is non-empty, so it
        /// does not mean the server still accepts the login; ValidateAsync checks that.
        /// </summary>
        bool IsLoggedIn { get; }
        /// <summary>最近一次失败的原因（没有失败时为 null）。</summary>
        string LastError { get; }
        string AccountId { get; }
        string AccountName { get; }
        string AvatarUrl { get; }

        Task<(bool valid, string nick)> ValidateAsync(CancellationToken ct = default);
        Task<IReadOnlyList<QuarkFileEntry>> ListOwnDirAsync(string fid);
        /// <summary>容量；拿不到时返回 null。</summary>
        Task<PanSpace> GetSpaceAsync();
        Task DeleteFilesAsync(IList<string> fids);
        Task<List<DownloadLink>> GetOwnDownloadLinksAsync(List<PanFileEntry> files, CancellationToken ct);
        Task<List<DownloadLink>> GetShareDownloadLinksAsync(PanShareRef share, List<PanFileEntry> files, CancellationToken ct);
        /// <summary>列出分享里的一个目录（FetchOtherPanDirPageAsync 用；分享根：阿里 "root"，迅雷 ""）。
        /// 夸克/UC 的分享走 QuarkClient，不经这里。</summary>
        Task<IReadOnlyList<QuarkFileEntry>> ListShareDirAsync(PanShareRef share, string fid, CancellationToken ct = default)
            => throw new NotSupportedException();
    }

    /// <summary>网盘容量（字节）。</summary>
    public sealed class PanSpace
    {
        public long Total { get; set; }
        public long Used { get; set; }
    }

    /// <summary>要取直链的一个文件：Fid 与（分享态下的）Token。</summary>
    public sealed class PanFileEntry
    {
        public string Fid { get; set; }
        public string Name { get; set; }
        public string Token { get; set; }
    }

    /// <summary>建一个网盘客户端所需的凭证；各网盘只用其中与自己相关的几项。</summary>
    public sealed class PanCredential
    {
        /// <summary>
        /// Each client reads only its own fields: the registry gives Aliyun the two tokens and the
        /// Aliyun device fields, and gives Xunlei PanToken, CaptchaToken and DeviceId.
        /// </summary>
        public string QuarkCookie { get; set; }
        public string UcCookie { get; set; }
        public string RefreshToken { get; set; }
        public string AccessToken { get; set; }
        public string AliyunDeviceId { get; set; }
        public string AliyunDevicePrivateKey { get; set; }
        public string PanToken { get; set; }
        public string DeviceId { get; set; }
        public string CaptchaToken { get; set; }
    }
}
