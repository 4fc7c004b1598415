/*
 * Turns observed file facts into a verification outcome. HashProbe holds one algorithm's expected
 * and computed digest, and VerifyFacts collects the file length and the probes in strength order.
 * Decide checks existence, then length, then the probes. Only a match on the first computed probe
 * passes. Computed mismatches give a warning, and probes that all failed to compute give a skip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AllaVel.DownloadEngine.Validation
{

    public sealed class HashProbe
    {
        public string Algorithm { get; set; } = "";

        public string Expected { get; set; } = "";

        public string Actual { get; set; }

        public string Error { get; set; } = "";

        /// <summary>
        /// Actual stays null when hashing failed or never ran, so Matched is false for such probes.
        /// </summary>
        public bool Computed => Actual != null;

        public bool Matched => Computed &&
            string.Equals(Actual, Expected, StringComparison.OrdinalIgnoreCase);
    }

    public sealed class VerifyFacts
    {

        public bool FileExists { get; set; } = true;

        /// <summary>
        /// -1 means the length is unknown, which disables the length comparison.
        /// </summary>
        public long ActualLength { get; set; } = -1;

        public long ExpectedLength { get; set; }

        public List<HashProbe> Probes { get; set; } = new List<HashProbe>(3);
    }

    public static class VerifyDecision
    {

        public static VerifyOutcome Decide(VerifyFacts facts)
        {
            if (facts == null) return VerifyOutcome.Fail("", "内容校验缺少观测数据");

            if (!facts.FileExists)
                return VerifyOutcome.Fail("", "待校验文件不存在");

            // An ExpectedLength of 0 or less also disables the length comparison.
            if (facts.ExpectedLength > 0
                && facts.ActualLength >= 0
                && facts.ActualLength != facts.ExpectedLength)
            {
                return VerifyOutcome.Fail(
                    "长度",
                    string.Format(
                        "文件长度不符（期望 {0} 字节，实际 {1} 字节），文件没有下载完整。请重新下载或续传。",
                        facts.ExpectedLength, facts.ActualLength));
            }

            var probes = facts.Probes;
            int n = probes?.Count ?? 0;

            if (n == 0)
                return VerifyOutcome.Skip("未校验（接口未提供哈希）");

            // Uncomputed probes are passed over, and the first computed probe decides. A match
            // passes, with a note when it is not index 0, and a mismatch ends the search.
            for (int i = 0; i < n; i++)
            {
                var p = probes[i];
                if (p == null || !p.Computed) continue;
                if (p.Matched)
                {

                    return i == 0
                        ? VerifyOutcome.Pass(p.Algorithm)
                        : VerifyOutcome.Pass(p.Algorithm + "（多算法复核，较强算法无法计算）");
                }
                break;
            }

            bool anyComputed = false;
            var details = new List<string>(n);
            // Every non-null probe adds a detail: computed ones as mismatches with both digests,
            // the others with their error text.
            foreach (var p in probes)
            {
                if (p == null) continue;
                if (p.Computed)
                {
                    anyComputed = true;
                    details.Add(p.Algorithm + " 不一致（期望 " +
                                p.Expected + "，实际 " + p.Actual + "）");
                }
                else
                {
                    details.Add(p.Algorithm + " 计算失败：" + p.Error);
                }
            }

            // If no probe could be computed, the result is a skip carrying the errors rather than
            // a warning.
            if (!anyComputed)
                return VerifyOutcome.Skip("未校验（哈希无法计算：" +
                                          string.Join("；", details) + "）");

            return VerifyOutcome.Warn(string.Join("；", details));
        }
    }
}
