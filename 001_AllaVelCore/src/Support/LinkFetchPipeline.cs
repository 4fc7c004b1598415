using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Models;

namespace AllaVel.Core.Support
{
    /// <summary>一次取链的结果：按 fid 找直链；没取到的 fid 不在里面。</summary>
    public sealed class LinkFetchResult
    {
        public Dictionary<string, DownloadLink> Links { get; } = new Dictionary<string, DownloadLink>(StringComparer.Ordinal);
    }

    /// <summary>
    /// 取直链的流水线：先查缓存，其余按 BatchSize 分批交给 fetchBatch；
    /// 一批抛出可重试的错误（传输层异常、可重试的 HTTP 状态、RetryPolicy 认为可重试的失败）时
    /// 退避后重试（最多 MaxAttempts 次），仍失败就记下并接着取下一批。
    /// 服务端应答了但没给某个文件直链的，不重试（换一次也是一样）。
    /// </summary>
    public static class LinkFetchPipeline
    {
        public const int BatchSize = 50;
        public const int MaxAttempts = 3;

        public static async Task<LinkFetchResult> FetchAsync(List<LinkTarget> targets,
            Func<string, DownloadLink> getCached,
            Action<DownloadLink> putCached,
            Func<IList<LinkTarget>, Task<List<DownloadLink>>> fetchBatch,
            Action<string> logDetail,
            Action<string> log,
            CancellationToken ct)
        {
            var result = new LinkFetchResult();
            if (targets == null || targets.Count == 0) return result;

            var pending = new List<LinkTarget>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int hits = 0;
            foreach (LinkTarget t in targets)
            {
                if (t == null || string.IsNullOrEmpty(t.Fid) || !seen.Add(t.Fid)) continue;
                DownloadLink cached = getCached?.Invoke(t.Fid);
                if (cached != null && !string.IsNullOrEmpty(cached.DownloadUrl)) { result.Links[t.Fid] = cached; hits++; }
                else pending.Add(t);
            }
            if (hits > 0) logDetail?.Invoke("直链缓存命中 " + hits + " 个，其余 " + pending.Count + " 个向服务端取。");

            for (int i = 0; i < pending.Count; i += BatchSize)
            {
                ct.ThrowIfCancellationRequested();
                var batch = pending.GetRange(i, Math.Min(BatchSize, pending.Count - i));
                List<DownloadLink> links = null;
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        links = await fetchBatch(batch);
                        break;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        // 服务端明确答了不可重试的状态码（如 403/404），换一次也一样。
                        bool retryable = ex is QuarkApiException qa && qa.HttpStatus.HasValue
                            ? RetryPolicy.IsRetryableHttpStatus(qa.HttpStatus.Value)
                            : RetryPolicy.IsTransportIo(ex) || RetryPolicy.IsRetryableFailure(ex.Message);
                        if (!retryable || attempt >= MaxAttempts)
                        {
                            log?.Invoke("取直链失败（" + batch.Count + " 个文件）：" + ex.Message);
                            break;
                        }
                        logDetail?.Invoke("取直链第 " + attempt + " 次失败，稍后重试：" + ex.Message);
                        await RetryPolicy.BackoffAsync(attempt, ct);
                    }
                }
                if (links == null) continue;

                var wanted = new HashSet<string>(StringComparer.Ordinal);
                foreach (LinkTarget t in batch) wanted.Add(t.Fid);
                foreach (DownloadLink link in links)
                {
                    if (link == null || string.IsNullOrEmpty(link.DownloadUrl) || link.Fid == null || !wanted.Contains(link.Fid)) continue;
                    result.Links[link.Fid] = link;
                    putCached?.Invoke(link);
                }
            }
            return result;
        }
    }
}
