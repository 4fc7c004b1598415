/*
 * Table tests for the small decision helpers used when resuming and retrying jobs. They cover how
 * a failed link fetch becomes a skip reason, how reasons are merged, when threads are
 * redistributed, when a failed job is retried automatically, how the connection budget is
 * computed, and how a stored record maps to a PendingSource. The last test unpacks a saved link
 * snapshot from JSON.
 */
using System;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    public class JobRulesTests
    {
        /// <summary>
        /// A nonblank reason is used as it is. Otherwise a fixed message is used, with the hint
        /// added in parentheses only when the hint is nonblank.
        /// </summary>
        [Theory]
        [InlineData("服务端没返回直链", null, "服务端没返回直链")]
        [InlineData(null, "记录属于另一个账号", "没取到新直链（记录属于另一个账号）")]
        [InlineData(" ", "", "没取到新直链")]
        public void SkipReasonForFetchFailure_ReasonThenAccountHint(string why, string hint, string expected)
        {
            Assert.Equal(expected, ResumeBatchRules.SkipReasonForFetchFailure(why, hint));
        }

        [Fact]
        public void JoinDistinctReasons_DedupsCapsAndMarksMore()
        {
            // Duplicates and nulls are dropped and first-seen order is kept. With a cap of 2, the
            // third distinct reason is cut and a trailing marker is added. Three entries holding
            // only two distinct reasons get no marker. A null list gives the fixed fallback text.
            Assert.Equal("a；b 等", ResumeBatchRules.JoinDistinctReasons(new[] { "a", "a", null, "b", "c" }, 2));
            Assert.Equal("a；b", ResumeBatchRules.JoinDistinctReasons(new[] { "a", "b", "a" }, 2));
            Assert.Equal("原因不明", ResumeBatchRules.JoinDistinctReasons(null, 3));
        }

        /// <summary>
        /// Reallocation is needed when fewer jobs run than were planned, or when some sizes have
        /// become known. 3 of 3 with none known needs nothing. With no jobs at all the answer is
        /// false, even when sizes are known.
        /// </summary>
        [Theory]
        [InlineData(2, 3, 0, true)]
        [InlineData(3, 3, 1, true)]
        [InlineData(3, 3, 0, false)]
        [InlineData(0, 3, 2, false)]
        public void ShouldReallocateThreads_WhenSomeFailedOrSizesLearned(int jobs, int planned, int known, bool expected)
        {
            Assert.Equal(expected, ResumeBatchRules.ShouldReallocateThreads(jobs, planned, known));
        }

        /// <summary>
        /// Two automatic rounds are allowed. Round 0 waits at least 30 seconds and round 1 at least
        /// 60. Round 2 is refused even an hour later, and a non-retryable failure is never retried.
        /// </summary>
        [Theory]
        [InlineData(true, 0, 29, false)]
        [InlineData(true, 0, 30, true)]
        [InlineData(true, 1, 59, false)]
        [InlineData(true, 1, 60, true)]
        [InlineData(true, 2, 3600, false)]
        [InlineData(false, 0, 3600, false)]
        public void AutoRetry_TwoRoundsWithGrowingDelay(bool retryable, int rounds, int secondsSince, bool expected)
        {
            Assert.Equal(expected, AutoRetryPolicy.ShouldRetry(retryable, rounds, TimeSpan.FromSeconds(secondsSince)));
        }

        /// <summary>
        /// The budget is ceiling times task count, for example 512 × 3 = 1536. Zero tasks or a zero
        /// ceiling gives 0.
        /// </summary>
        [Theory]
        [InlineData(512, 3, 1536)]
        [InlineData(3000, 0, 0)]
        [InlineData(0, 2, 0)]
        public void ConcurrencyBudget_CeilingTimesTasks_ZeroMeansAuto(int ceiling, int tasks, int expected)
        {
            Assert.Equal(expected, ConcurrencyBudget.ForExplicit(ceiling, tasks));
        }

        /// <summary>
        /// A share record maps by its kind: 2 gives ShareProvider and 1 gives QuarkShare. A record
        /// not from a share is QuarkOwn, even with a kind and a saved fid.
        /// </summary>
        [Theory]
        [InlineData(false, 3, "x", PendingSource.QuarkOwn)]
        [InlineData(true, 2, null, PendingSource.ShareProvider)]
        [InlineData(true, 1, null, PendingSource.QuarkShare)]
        public void PendingSource_FromRecord(bool fromShare, int kind, string savedFid, PendingSource expected)
        {
            Assert.Equal(expected, PendingSourceRules.From(fromShare, kind, savedFid));
        }

        [Fact]
        public void LinkSnapshot_UnpacksUrlAndContext_RejectsWithoutUrl()
        {
            // url, Cookie and UserAgent in the JSON fill their outputs. The referer and origin
            // outputs, absent from the JSON, come back null.
            Assert.True(LinkSnapshot.TryUnpack("{\"url\":\"http://h/f\",\"Cookie\":\"c=1\",\"UserAgent\":\"ua\"}",
                out var url, out var cookie, out var referer, out var ua, out var origin));
            Assert.Equal(("http://h/f", "c=1", (string)null, "ua", (string)null), (url, cookie, referer, ua, origin));
            // Without a url the unpack fails and also clears the other outputs: cookie is null
            // even though the JSON had one. Text that is not JSON fails as well.
            Assert.False(LinkSnapshot.TryUnpack("{\"Cookie\":\"c=1\"}", out url, out cookie, out _, out _, out _));
            Assert.Null(cookie);
            Assert.False(LinkSnapshot.TryUnpack("not json", out url, out _, out _, out _, out _));
        }
    }
}
