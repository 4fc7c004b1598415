/*
 * Turns exceptions and logged download error text into short Chinese messages for users. Describe
 * tests the exception and its InnerException chain in a fixed order (cancellation or timeout, web,
 * socket, IO, access, missing DLL, plain InvalidOperationException) and returns the first match,
 * or a generic text if none matches. DescribeDownloadError works on logged text: an "HTTP nnn"
 * prefix goes through DescribeHttp, then the platform error code, then keyword matching in
 * DescribeNetworkRaw, and otherwise the raw text is returned. DescribeHttp returns null for codes
 * it doesn't list, so callers can fall back to their own text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace AllaVel
{
    // 统一把技术异常转成让普通用户看得懂的话：网络断了、被拦截、镜像没响应、磁盘满/没权限。
    // 设计：扫描 InnerException 命中具体类型（WebException/SocketException/IOException/UnauthorizedAccessException 等）；
    //       识别不到就给出朴素兜底，绝不把 .NET 栈信息直接抛到 UI。
    internal static class ErrorText
    {
        public static string Describe(Exception ex)
        {
            if (ex == null) return "未知错误";

            // Tested only on the outer exception and before any inner-chain scan, so a
            // cancellation that wraps a WebException is reported as a timeout.
            // TaskCanceledException derives from OperationCanceledException and lands here too.
            if (ex is OperationCanceledException || ex is TimeoutException)
            {
                return "等待响应超时，可能是网络慢或被拦截。请稍后重试";
            }
            // WebException 把底层错误码装在 Response 或 Status 里：先看 HTTP 状态码
            var we = ex as WebException ?? FindInner<WebException>(ex);
            if (we != null)
            {
                var resp = we.Response as HttpWebResponse;
                if (resp != null)
                {
                    // A code DescribeHttp doesn't list, such as 418, yields null and falls through
                    // to the Status switch; ProtocolError isn't handled there, so it ends at the
                    // generic network text.
                    var desc = DescribeHttp((int)resp.StatusCode);
                    if (desc != null) return desc;
                }
                switch (we.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                        return "域名解析失败，请检查网络或代理设置";
                    case WebExceptionStatus.ConnectFailure:
                        return "连不上服务器，请检查网络或代理设置";
                    case WebExceptionStatus.Timeout:
                        return "连接超时，请检查网络或代理设置";
                    case WebExceptionStatus.TrustFailure:
                        return "服务器证书校验失败，请检查系统时间或代理是否劫持了连接";
                    case WebExceptionStatus.SecureChannelFailure:
                        return "加密连接握手失败，请检查网络环境";
                }
                return "网络请求失败，请稍后重试";
            }

            var se = ex as SocketException ?? FindInner<SocketException>(ex);
            if (se != null)
            {
                switch (se.SocketErrorCode)
                {
                    case SocketError.HostNotFound:
                        return "域名解析失败，请检查网络或代理设置";
                    case SocketError.ConnectionRefused:
                        return "服务器拒绝连接，请稍后重试";
                    case SocketError.TimedOut:
                        return "连接超时，请检查网络或代理设置";
                    case SocketError.NetworkUnreachable:
                    case SocketError.HostUnreachable:
                        return "网络不通，请检查网络或代理设置";
                }
                return "网络连接失败，请稍后重试";
            }

            var ioe = ex as IOException ?? FindInner<IOException>(ex);
            if (ioe != null) return DescribeIo(ioe);

            var ua = ex as UnauthorizedAccessException ?? FindInner<UnauthorizedAccessException>(ex);
            if (ua != null)
            {
                return "没有权限操作这个文件或目录，请换一个位置或检查文件属性";
            }

            var dnf = ex as DllNotFoundException ?? FindInner<DllNotFoundException>(ex);
            if (dnf != null)
            {
                return "缺少运行库文件，请重新解压完整安装包后再试";
            }

            var invalidOp = ex as InvalidOperationException ?? FindInner<InvalidOperationException>(ex);
            // Compares the type name rather than using "is", so only the exact type matches;
            // subclasses such as ObjectDisposedException fall through to the final generic
            // message.
            if (invalidOp != null && invalidOp.GetType().Name == "InvalidOperationException")
            {
                return "当前状态不允许这个操作，请重试";
            }

            return "操作失败，详细信息已记入日志";
        }

        // 把网盘直链返回的 HTTP 状态码翻成人话。
        // 只取已知、稳定的几个；其它状态码返回 null 由调用方兜底。
        public static string DescribeHttp(int code)
        {
            switch (code)
            {
                case 400: return "服务器拒绝了这次请求（请求参数不被接受）。常见于登录态失效或直链已过期，请重新登录后重试";
                case 401: return "登录已失效，请重新登录";
                case 403: return "服务器拒绝了访问（没有权限或直链已过期），请重新登录后重试";
                case 404: return "文件在服务器上找不到了（可能已被删除或移动）";
                case 405:
                case 406: return "服务器不接受这种请求方式，可能是直链已失效";
                case 408: return "服务器响应超时，请稍后重试";
                case 412: return "直链签名已过期，正在尝试自动换新链";
                case 413: return "文件太大，服务器拒绝了这次请求";
                case 429: return "请求太频繁被服务器限流，请稍等一会儿再试";
                case 500:
                case 502:
                case 503:
                case 504: return "服务器暂时不可用（服务端故障或限流），请稍后重试";
            }
            return null;
        }

        // 把下载侧记录的原始错误（可能是「HTTP 400/412/403」、.NET 异常全文、夹网盘码的中文串）
        // 翻成面板/弹窗里能直接给用户看的话。识别不出就原样返回，绝不空窗。
        public static string DescribeDownloadError(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "下载失败，原因未知";

            // HTTP 状态码：优先翻人话，但保留状态码供排查
            int code = 0;
            if (raw.StartsWith("HTTP ", StringComparison.OrdinalIgnoreCase))
            {
                // Digits are read from index 5, just after "HTTP ". For "HTTP 412 Precondition", i
                // stops at 8, Substring(5, 3) is "412" and code becomes 412. For "HTTP x" the
                // substring is empty, TryParse fails and code stays 0.
                int i = 5;
                while (i < raw.Length && raw[i] >= '0' && raw[i] <= '9') i++;
                int.TryParse(raw.Substring(5, i - 5), out code);
            }
            if (code > 0)
            {
                var desc = DescribeHttp(code);
                // Known codes get the status appended, e.g. "…（HTTP 404）"; unknown codes go on to
                // the text checks below.
                if (!string.IsNullOrEmpty(desc)) return desc + "（HTTP " + code + "）";
            }

            // 网盘接口错误码 23018
            if (raw.IndexOf("23018", StringComparison.Ordinal) >= 0)
            {
                return "网盘接口返回 23018（直链大小受限或网盘容量不足，具体含义待确认），详见日志";
            }

            // 针对 .NET 网络异常的常见关键词给出人话（中英各一组）
            var networkDesc = DescribeNetworkRaw(raw);
            if (!string.IsNullOrEmpty(networkDesc)) return networkDesc;

            return raw;
        }

        // 识别下载侧文本里的常见网络异常，返回人话；识别不出返回 null 由调用方兜底
        private static string DescribeNetworkRaw(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // ProxyNameResolutionFailure is tested first because it contains NameResolutionFailure
            // as a substring; swapping the order would report proxy failures as plain DNS
            // failures.
            if (Contains(raw, "ProxyNameResolutionFailure"))
                return "代理服务器无法解析，请检查代理设置";
            if (Contains(raw, "未能解析此远程名称") || Contains(raw, "remote name could not be resolved")
                || Contains(raw, "NameResolutionFailure") || Contains(raw, "HostNotFound") || Contains(raw, "不知道这样的主机"))
                return "域名解析失败，请检查网络或代理设置";
            if (Contains(raw, "无法连接到远程服务器") || Contains(raw, "Unable to connect to the remote server")
                || Contains(raw, "积极拒绝") || Contains(raw, "actively refused") || Contains(raw, "ConnectFailure"))
                return "无法连接下载服务器，请检查网络或代理设置";
            if (Contains(raw, "操作超时") || Contains(raw, "operation has timed out")
                || Contains(raw, "请求超时") || Contains(raw, "没有正确答复") || Contains(raw, "did not properly respond"))
                return "连接下载服务器超时，请稍后重试";
            if (Contains(raw, "基础连接已经关闭") || Contains(raw, "underlying connection was closed")
                || Contains(raw, "SecureChannelFailure") || Contains(raw, "TrustFailure"))
                return "与下载服务器的加密连接被中断，请检查网络或代理设置";
            if (Contains(raw, "请求被中止") || Contains(raw, "request was aborted"))
                return "下载已中断";
            return null;
        }

        /// <summary>
        /// Case-insensitive ordinal substring test, so when the text holds several keywords, the
        /// order of the checks above decides the message.
        /// </summary>
        private static bool Contains(string raw, string needle)
        {
            return raw.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Classifies by message text only, in the order disk full, file locked, path problem. The
        /// path check matches only Chinese wording, so English path messages get the generic
        /// read/write text.
        /// </summary>
        private static string DescribeIo(IOException ioe)
        {
            var msg = ioe.Message ?? "";
            if (msg.IndexOf("磁盘空间不足", StringComparison.Ordinal) >= 0 ||
                msg.IndexOf("disk space", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "磁盘空间不足，请清理后再试";
            }
            if (msg.IndexOf("正由另一进程使用", StringComparison.Ordinal) >= 0 ||
                msg.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "文件正被其他程序占用，请关闭占用它的程序后重试";
            }
            if (msg.IndexOf("文件名", StringComparison.Ordinal) >= 0 ||
                msg.IndexOf("路径", StringComparison.Ordinal) >= 0)
            {
                return "文件路径不合法或太长，请换一个更短的下载目录";
            }
            return "读写文件失败，请检查下载目录是否可写、磁盘是否已满";
        }

        /// <summary>
        /// Checks ex itself, then follows InnerException for at most 8 levels in total, so a longer
        /// chain or a cycle ends with null instead of looping.
        /// </summary>
        private static T FindInner<T>(Exception ex) where T : Exception
        {
            var current = ex;
            int depth = 0;
            while (current != null && depth++ < 8)
            {
                if (current is T typed) return typed;
                current = current.InnerException;
            }
            return null;
        }
    }
}
