using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AllaVel.DownloadEngine.Transport
{
    /// <summary>
    /// One byte GET before a download starts. Null means go on; a text is the reason shown to the
    /// user. Only answers no new link can mend refuse: a malformed URL, an unknown host, 404.
    /// Link problems (401/403/410/412) and passing network errors are left to the download, which
    /// refreshes the link or reports them.
    /// </summary>
    public static class PreflightProbe
    {
        private const int TimeoutMs = 10000;

        public static async Task<string> CheckAsync(string url, CancellationToken cancel, Action<string> log)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return "下载地址无效：" + url;
            try
            {
                var probe = new ChunkRequest { Url = url, Start = 0, End = 0, TimeoutMs = TimeoutMs };
                using (ChunkResponse resp = await HttpChunkTransport.Instance.OpenAsync(probe, cancel).ConfigureAwait(false))
                {
                    if (resp.StatusCode == 404) return "HTTP 404：文件在服务器上已不存在。";
                    if (resp.StatusCode >= 400) log?.Invoke("预检：HTTP " + resp.StatusCode + "，交给下载流程处理");
                    return null;
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                throw;
            }
            catch (HttpRequestException ex) when (ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.HostNotFound)
            {
                return "域名解析失败，请检查网络或代理设置。";
            }
            catch (Exception ex)
            {
                log?.Invoke("预检未完成（不影响下载）：" + ex.Message);
                return null;
            }
        }
    }
}
