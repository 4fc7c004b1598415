/*
 * Shared rules for runtime retries: classifying an exception as transport-level I/O, classifying
 * HTTP statuses and failure messages as retryable, and waiting with jittered exponential backoff
 * between attempts. The classifiers are stateless type and string checks. BackoffAsync is the only
 * asynchronous member, and it honours the cancellation token while it waits.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// 运行期重试的统一口径。
    /// </summary>
    public static class RetryPolicy
    {
        /// <summary>传输层 IO 异常：能沿 InnerException 命中 WebException / SocketException /
        /// HttpRequestException 就认；再按 .NET / Windows 几套措辞匹配关键词兜底。</summary>
        public static bool IsTransportIo(Exception ex)
        {
            if (ex == null) return false;
            // The type check walks the whole InnerException chain, so a SocketException wrapped
            // two levels down still counts.
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                if (cur is WebException) return true;
                if (cur is SocketException) return true;
                if (cur is HttpRequestException) return true;
            }
            // Keyword matching looks only at the outermost message, not at the messages of inner
            // exceptions, and ignores case.
            string msg = ex.Message ?? "";
            // An exception with no message and no transport type in its chain is not treated as
            // transport I/O.
            if (msg.Length == 0) return false;
            if (msg.IndexOf("传输连接", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("连接已关闭", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("远程主机强迫关闭", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("已意外停止", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("OpenSSL", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("underlying connection was closed", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("forcibly closed", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("unexpectedly", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("意外的 EOF", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("传输流", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("收到意外", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("意外结束", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("意外的结束", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("read operation failed", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("连接池已满", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>可重试的 HTTP 状态码：408、429 与 5xx。</summary>
        public static bool IsRetryableHttpStatus(int status)
            => status == 408 || status == 429 || (status >= 500 && status < 600);

        /// <summary>指数退避：800ms×2.2^(attempt-1) 封顶 10s，再叠 0.7–1.3 的随机抖动。
        /// attempt 从 1 起计第 1 次失败后的等待。</summary>
        public static async Task BackoffAsync(int attempt, CancellationToken cancel)
        {
            // Zero or negative attempts count as the first attempt, so the shortest base wait is
            // 800 ms.
            if (attempt < 1) attempt = 1;
            double exp = 800d * Math.Pow(2.2d, attempt - 1);
            // The cap is applied before jitter, so late attempts wait between 7 s and 13 s. For
            // example, attempt 3 gives 800×2.2²≈3872 ms, which becomes 2710–5033 ms after jitter.
            int capped = (int)Math.Min(exp, 10000d);
            // 每次 new Random 并以 Guid 取种子，免得并行重试时得到同样的退避间隔。
            var jitter = 0.7d + 0.6d * new Random(Guid.NewGuid().GetHashCode()).NextDouble();
            int wait = (int)(capped * jitter);
            // Task.Delay throws a TaskCanceledException when the token is cancelled, which ends
            // the wait early and passes to the caller.
            await Task.Delay(wait, cancel).ConfigureAwait(false);
        }

        /// <summary>哪些失败值得再试：瞬时网络/CDN 抖动可以重试；
        /// 磁盘满、无权限、内容不一致、入参为空、不支持、已取消这些换 URL 也没用，不再重试。</summary>
        public static bool IsRetryableFailure(string message)
        {
            // A null or empty message counts as retryable, since nothing in it marks the failure
            // as permanent.
            if (string.IsNullOrEmpty(message)) return true;
            // Matching here is ordinal and case-sensitive, unlike IsTransportIo; the first listed
            // phrase that is found makes the failure final.
            if (message.IndexOf("缺少运行库文件", StringComparison.Ordinal) >= 0) return false;
            if (message.IndexOf("内容校验失败", StringComparison.Ordinal) >= 0) return false;
            if (message.IndexOf("不一致", StringComparison.Ordinal) >= 0) return false;
            if (message.IndexOf("磁盘空间", StringComparison.Ordinal) >= 0) return false;
            if (message.IndexOf("空间不足", StringComparison.Ordinal) >= 0) return false;
            if (message.IndexOf("拒绝访问", StringComparison.Ordinal) >= 0) return false;
            if (message.IndexOf("没有权限", StringComparison.Ordinal) >= 0) return false;
            if (message.IndexOf("无权限", StringComparison.Ordinal) >= 0) return false;
            if (message.IndexOf("已不存在", StringComparison.Ordinal) >= 0) return false;  // 目标被外部删掉，换源也补不回来
            if (message.IndexOf("任务为空", StringComparison.Ordinal) >= 0) return false;   // 入口硬失败，重试必然同样硬失败
            if (message.IndexOf("下载地址为空", StringComparison.Ordinal) >= 0) return false; // 同上
            if (message.IndexOf("目标路径为空", StringComparison.Ordinal) >= 0) return false; // 同上
            if (message.IndexOf("不支持", StringComparison.Ordinal) >= 0) return false;
            if (message.IndexOf("已取消", StringComparison.Ordinal) >= 0) return false;
            return true;
        }
    }
}
