/*
 * Content validator for ranged downloads. It picks a resume validator from a response and stamps
 * it on later requests as If-Range. It classifies each chunk response and verifies a finished
 * file. Verification runs on a pool thread and hashes the file once per expected digest, strongest
 * first. The gathered length and hash facts go to VerifyDecision.Decide for the verdict.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.DownloadEngine.Transport;

namespace AllaVel.DownloadEngine.Validation
{

    public sealed class IfRangeValidator : IContentValidator
    {
        public static readonly IfRangeValidator Instance = new IfRangeValidator();

        private const int HashBufferSize = 1024 * 1024;

        public string Name => "if-range";

        /// <summary>
        /// Prefers a strong ETag, then Last-Modified. A weak ETag such as W/"x" falls through to
        /// Last-Modified. Returns empty when neither exists or the response is null.
        /// </summary>
        public string Capture(ChunkResponse response)
        {
            if (response == null) return "";

            string etag = response.ETag;
            if (!string.IsNullOrEmpty(etag) && !IsWeakEtag(etag)) return etag;

            string lm = response.LastModified;
            if (!string.IsNullOrEmpty(lm)) return lm;

            return "";
        }

        /// <summary>
        /// An IfRange already on the request is left untouched, and an empty validator changes
        /// nothing.
        /// </summary>
        public void Guard(ChunkRequest request, string validator)
        {

            if (request == null || string.IsNullOrEmpty(validator)) return;
            if (!string.IsNullOrEmpty(request.IfRange)) return;
            request.IfRange = validator;
        }

        public ChunkGuardResult GuardChunk(ChunkRequest request, ChunkResponse response)
        {
            if (request == null || response == null) return ChunkGuardResult.Ok;

            // A request with a real range answered with 200 means the whole resource came back
            // instead of the range, reported as ResourceChanged.
            if (request.End >= request.Start
                && request.End >= 0
                && response.StatusCode == 200)
            {
                return ChunkGuardResult.ResourceChanged;
            }

            // A 206 whose Content-Range begins elsewhere, e.g. at 0 for a request starting at
            // 1000, is StartMismatch. A negative ContentRangeStart skips this check.
            if (response.StatusCode == 206
                && response.ContentRangeStart >= 0
                && response.ContentRangeStart != request.Start)
            {
                return ChunkGuardResult.StartMismatch;
            }

            return ChunkGuardResult.Ok;
        }

        public Task<VerifyOutcome> VerifyAsync(string path, HashExpectation expect, CancellationToken cancel)
        {
            // With no hash and no expected length there is nothing to check. An expected length
            // alone still reaches VerifyCore for the length check.
            if (expect == null || (expect.IsEmpty && expect.ExpectedLength <= 0))
                return Task.FromResult(VerifyOutcome.Skip("未校验（接口未提供哈希）"));
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Task.FromResult(VerifyOutcome.Fail("", "待校验文件不存在：" + path));

            return Task.Run(() => VerifyCore(path, expect, cancel), cancel);
        }

        private static VerifyOutcome VerifyCore(string path, HashExpectation expect, CancellationToken cancel)
        {

            var facts = new VerifyFacts
            {
                FileExists = true,
                ActualLength = TryGetLength(path),
                ExpectedLength = expect != null ? expect.ExpectedLength : 0
            };

            // A length mismatch returns before any hashing, so a short file is never read; Decide
            // turns these facts into the length failure.
            if (facts.ExpectedLength > 0
                && facts.ActualLength >= 0
                && facts.ActualLength != facts.ExpectedLength)
            {
                return VerifyDecision.Decide(facts);
            }

            // Probes are added as SHA-256, SHA-1, MD5, and Decide treats index 0 as the strongest
            // requested algorithm.
            if (!string.IsNullOrEmpty(expect.Sha256))
                facts.Probes.Add(new HashProbe { Algorithm = "SHA-256", Expected = expect.Sha256 });
            if (!string.IsNullOrEmpty(expect.Sha1))
                facts.Probes.Add(new HashProbe { Algorithm = "SHA-1", Expected = expect.Sha1 });
            if (!string.IsNullOrEmpty(expect.Md5))
                facts.Probes.Add(new HashProbe { Algorithm = "MD5", Expected = expect.Md5 });

            foreach (var probe in facts.Probes)
            {
                cancel.ThrowIfCancellationRequested();

                try
                {
                    // Each probe reopens and reads the whole file, and the sharing flags let other
                    // handles write or delete it meanwhile. Cancellation is checked only between
                    // hashes.
                    using (var hash = CreateHash(probe.Algorithm))
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                   FileShare.Read | FileShare.Write | FileShare.Delete,
                                                   HashBufferSize, FileOptions.SequentialScan))
                    {
                        byte[] bytes = hash.ComputeHash(fs);
                        probe.Actual = ToHex(bytes);
                    }
                }
                catch (OperationCanceledException)
                {

                    throw;
                }
                catch (Exception ex)
                {
                    // A failed hash leaves Actual null, so Computed is false, and the next
                    // algorithm is tried.
                    probe.Actual = null;
                    probe.Error = ex.Message;
                    continue;
                }
                cancel.ThrowIfCancellationRequested();

                // After a match, no weaker algorithm is hashed. Decide gives a noted pass if
                // earlier probes failed to compute, and a warning if one of them computed and
                // differed.
                if (probe.Matched)
                {

                    if (ReferenceEquals(probe, facts.Probes[0]))
                        return VerifyDecision.Decide(facts);

                    break;
                }
            }

            return VerifyDecision.Decide(facts);
        }

        /// <summary>
        /// -1 means missing or unreadable, which makes Decide skip the length comparison.
        /// </summary>
        private static long TryGetLength(string path)
        {
            try { return File.Exists(path) ? new FileInfo(path).Length : -1; }
            catch { return -1; }
        }

        /// <summary>
        /// Any name other than the two SHA names yields MD5.
        /// </summary>
        private static HashAlgorithm CreateHash(string algorithm)
        {

            switch (algorithm)
            {
                case "SHA-256": return new SHA256CryptoServiceProvider();
                case "SHA-1":   return new SHA1CryptoServiceProvider();
                default:        return new MD5CryptoServiceProvider();
            }
        }

        private static bool IsWeakEtag(string etag)
        {
            if (string.IsNullOrEmpty(etag)) return false;
            return etag.TrimStart().StartsWith("W/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lowercase hex, two characters per byte, e.g. 0xAF becomes af. HashProbe compares
        /// case-insensitively, so uppercase expected digests still match.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return "";
            var sb = new StringBuilder(bytes.Length * 2);
            const string hx = "0123456789abcdef";
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(hx[bytes[i] >> 4]);
                sb.Append(hx[bytes[i] & 0xF]);
            }
            return sb.ToString();
        }
    }
}
