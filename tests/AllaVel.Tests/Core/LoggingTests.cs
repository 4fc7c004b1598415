/*
 * Tests log message classification and credential masking. LogClassify.Of picks a level from a
 * message's leading tag and a detail flag, and PrefixOf gives the tag written for that level.
 */
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    public class LoggingTests
    {
        /// <summary>
        /// An untagged message is Verbose when detail is set and Info otherwise. Info has an empty
        /// prefix, and a tagged message keeps its level whatever the detail flag says.
        /// </summary>
        [Theory]
        [InlineData("[耗时] 校验 12ms", false, LogLevel.Trace, "[诊] ")]
        [InlineData("[警告] 空间不足", true, LogLevel.Warn, "[警告] ")]
        [InlineData("取链完成", true, LogLevel.Verbose, "[详] ")]
        [InlineData("下载完成", false, LogLevel.Info, "")]
        public void Of_AndPrefix_MatchWhatRestoreParses(string msg, bool detail, LogLevel level, string prefix)
        {
            Assert.Equal(level, LogClassify.Of(msg, detail));
            Assert.Equal(prefix, LogClassify.PrefixOf(level));
        }

        /// <summary>
        /// Only secret values become ***. Header names, query keys, the Bearer word and JSON quotes
        /// stay in place, and plain text or null pass through unchanged.
        /// </summary>
        [Theory]
        [InlineData("Cookie: __pus=abc; __puus=def", "Cookie: ***")]
        [InlineData("GET /x?fid=1&access_token=tok123&b=2", "GET /x?fid=1&access_token=***&b=2")]
        [InlineData("Authorization: Bearer eyJ.abc", "Authorization: Bearer ***")]
        [InlineData("{\"refresh_token\":\"r1\"}", "{\"refresh_token\":\"***\"}")]
        [InlineData("下载完成 a.mp4", "下载完成 a.mp4")]
        [InlineData(null, null)]
        public void Redact_MasksCredentialValuesOnly(string line, string expected)
        {
            Assert.Equal(expected, LogRedactor.Redact(line));
        }
    }
}
