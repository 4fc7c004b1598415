using System.Collections.Generic;
using System.Linq;
using AllaVel.Core.Api;
using static AllaVel.Core.Support.ClientIdentity;

namespace AllaVel
{
    /// <summary>
    /// 新下载的请求身份按下载来源的网盘取（分享态取分享所属网盘，否则取当前账号的网盘），
    /// 与续传用的 Download*For(kind) 是同一张表；Cookie 与续传同一取法（PendingDownloadCookie）。
    /// </summary>
    public partial class MainWindow
    {
        private PanKind DownloadPanKind => ShareMode ? _share.Kind : _panAccount.ActiveKind;
        private string DownloadCookie => PendingDownloadCookie(DownloadPanKind, ClientForKind(DownloadPanKind));
        private string OwnDownloadReferer => DownloadRefererFor(DownloadPanKind);
        private string OwnDownloadUserAgent => DownloadUserAgentFor(DownloadPanKind);
        private string OwnDownloadOrigin => DownloadOriginFor(DownloadPanKind);
        private bool OwnDownloadUseOpenSsl => DownloadUseOpenSslFor(DownloadPanKind);

        /// <summary>一批同一网盘的文件分连接数：即 AllocateThreadsByPan，每个文件都记这个网盘。</summary>
        private int[] AllocateThreads(List<long> sizes, PanKind kind)
            => AllocateThreadsByPan(sizes, sizes.Select(_ => kind).ToList());
    }
}
