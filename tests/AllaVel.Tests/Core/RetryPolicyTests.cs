/*
 * Tests RetryPolicy's rules for which failures are worth retrying: transport IO exceptions, HTTP
 * status codes and final failure messages. It also checks how BackoffAsync reacts to cancellation.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    public class RetryPolicyTests
    {
        [Fact]
        public void IsTransportIo_WalksInnerChain_ButMatchesWordsOnOutermostOnly()
        {
            // A SocketException anywhere in the inner chain counts, and an HttpRequestException
            // counts by its type alone.
            Assert.True(RetryPolicy.IsTransportIo(new InvalidOperationException("x", new IOException("y", new SocketException()))));
            Assert.True(RetryPolicy.IsTransportIo(new HttpRequestException("boom")));
            // An IOException also counts when its own message matches known connection-failure
            // wording.
            Assert.True(RetryPolicy.IsTransportIo(new IOException("The SSL connection could not be established")));
            Assert.True(RetryPolicy.IsTransportIo(new IOException("无法从传输连接中读取数据")));
            // Wording is not matched inside a wrapper, so a wrapped IOException with
            // connection-closed text is false. An empty message and null are false too.
            Assert.False(RetryPolicy.IsTransportIo(new InvalidOperationException("outer", new IOException("forcibly closed"))));
            Assert.False(RetryPolicy.IsTransportIo(new IOException("")));
            Assert.False(RetryPolicy.IsTransportIo(null));
        }

        /// <summary>
        /// The retryable statuses are 408, 429 and 500 through 599. 600 falls outside that range
        /// and 404 is final.
        /// </summary>
        [Theory]
        [InlineData(408, true)]
        [InlineData(429, true)]
        [InlineData(500, true)]
        [InlineData(599, true)]
        [InlineData(600, false)]
        [InlineData(404, false)]
        public void IsRetryableHttpStatus_408_429_And5xx(int status, bool expected)
        {
            Assert.Equal(expected, RetryPolicy.IsRetryableHttpStatus(status));
        }

        /// <summary>
        /// A null or empty message counts as retryable. Messages about lack of disk space, denied
        /// access, a size mismatch, a missing target, an empty address or a user cancel stop
        /// retries.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData("", true)]
        [InlineData("连接被重置", true)]
        [InlineData("写入失败：磁盘空间不足", false)]
        [InlineData("对路径的访问被拒绝访问", false)]
        [InlineData("文件大小不一致", false)]
        [InlineData("目标文件已不存在", false)]
        [InlineData("下载地址为空", false)]
        [InlineData("用户已取消", false)]
        public void IsRetryableFailure_FinalWordsStopRetrying(string message, bool expected)
        {
            Assert.Equal(expected, RetryPolicy.IsRetryableFailure(message));
        }

        [Fact]
        public async Task BackoffAsync_CancelledToken_Throws()
        {
            using (var cts = new CancellationTokenSource())
            {
                cts.Cancel();
                // An already cancelled token makes the wait throw OperationCanceledException or a
                // subclass, even with 0 as the first argument.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RetryPolicy.BackoffAsync(0, cts.Token));
            }
        }
    }
}
