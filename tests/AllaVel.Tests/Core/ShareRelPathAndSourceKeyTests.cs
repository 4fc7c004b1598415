/*
 * Tests ShareRelPath.Segments, which splits a relative share path on either kind of slash and
 * drops empty parts. Also tests SourceKey.Build, which joins size, kind and fid with bars.
 */
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    public class ShareRelPathAndSourceKeyTests
    {
        [Theory]
        [InlineData("/a//b/", new[] { "a", "b" })]
        [InlineData("a\\b/c", new[] { "a", "b", "c" })]
        [InlineData("\\/", new string[0])]
        [InlineData(null, new string[0])]
        public void Segments_NormalisesSlashes_DropsEmpty(string rel, string[] expected)
        {
            Assert.Equal(expected, ShareRelPath.Segments(rel));
        }

        /// <summary>
        /// A size of 0 or below is written as ?, and a null fid leaves the last part empty.
        /// </summary>
        [Theory]
        [InlineData(1024L, 2, "x", "1024|2|x")]
        [InlineData(0L, 0, "f", "?|0|f")]
        [InlineData(-1L, 3, null, "?|3|")]
        public void Build_UnknownSizeIsQuestionMark(long size, int kind, string fid, string expected)
        {
            Assert.Equal(expected, SourceKey.Build(size, kind, fid));
        }
    }
}
