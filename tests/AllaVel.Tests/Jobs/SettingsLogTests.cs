/*
 * Checks that lines passed to FileLog.Write reach LogStore's file in the same directory as the
 * settings file, with a level prefix and cookie values masked. It also checks how ErrorText turns
 * exceptions and raw download error strings into the messages the user sees.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Jobs
{
    public class SettingsLogTests
    {
        /// <summary>EnqueueLog → FileLog → LogStore (AllaVel.log beside settings.json), read back as RestoreLogFromDisk does.</summary>
        [Fact]
        public void LogLine_WrittenRedactedWithLevelPrefix_AndRestoredFromTheTail()
        {
            // A fresh GUID mark lets the assertions find this run's lines even when the shared log
            // file already holds lines from earlier runs or other tests.
            string mark = Guid.NewGuid().ToString("N");
            FileLog.Write(LogLevel.Verbose, "21:00:00  " + mark + " 请求 Cookie: __pus=abc; __puus=def");
            FileLog.Write(LogLevel.Info, "21:00:01  " + mark + " 下载完成");

            // Only the directories are compared, not the file names.
            Assert.Equal(Path.GetDirectoryName(SettingsStore.FilePath), Path.GetDirectoryName(LogStore.FilePath));
            // Reads at most the last MaxRestoreLines lines, so the two lines just written are
            // always inside the tail.
            var tail = LogStore.LoadTail(LogStore.MaxRestoreLines);
            // The Verbose line is expected with its prefix and with everything after "Cookie:"
            // replaced by ***, so neither cookie value survives; the Info line below is matched on
            // its body alone, so it holds with or without a prefix.
            Assert.Contains("[详] 21:00:00  " + mark + " 请求 Cookie: ***", tail);
            Assert.Contains("21:00:01  " + mark + " 下载完成", tail);
        }

        /// <summary>What a failed login or download shows the user (ErrorText.Describe / DescribeDownloadError).</summary>
        [Theory]
        [InlineData("dns", "域名解析失败，请检查网络或代理设置")]
        [InlineData("timeout", "等待响应超时，可能是网络慢或被拦截。请稍后重试")]
        [InlineData("disk", "磁盘空间不足，请清理后再试")]
        [InlineData("other", "操作失败，详细信息已记入日志")]
        public void ErrorText_DescribesTheCause(string kind, string text)
        {
            // Each case builds the shape Describe must recognise: HostNotFound inside an
            // HttpRequestException, a bare TaskCanceledException, and a disk-full IOException
            // nested as InnerException of a plain Exception, so the cause has to be found below
            // the top level; any other type gets the generic text.
            Exception ex = kind switch
            {
                "dns" => new HttpRequestException("No such host is known.", new SocketException((int)SocketError.HostNotFound)),
                "timeout" => new TaskCanceledException(),
                "disk" => new Exception("写入失败", new IOException("There is not enough disk space on the disk.")),
                _ => new FormatException("bad"),
            };
            Assert.Equal(text, ErrorText.Describe(ex));
        }

        /// <summary>
        /// A 403 gets plain words that still end with the code, an unrecognised status such as 599
        /// comes back unchanged, and a connection failure gets the network hint.
        /// </summary>
        [Theory]
        [InlineData("HTTP 403 Forbidden", "服务器拒绝了访问（没有权限或直链已过期），请重新登录后重试（HTTP 403）")]
        [InlineData("HTTP 599", "HTTP 599")]
        [InlineData("Unable to connect to the remote server", "无法连接下载服务器，请检查网络或代理设置")]
        public void DownloadError_InPlainWords(string raw, string text)
        {
            Assert.Equal(text, ErrorText.DescribeDownloadError(raw));
        }
    }
}
