/*
 * Holds the expected digests and length that verification reads, and the outcome it returns. Pass
 * and Fail set Ok as their names say. Skip and Warn both keep Ok true and each sets one flag, so
 * callers must read Verified and NeedsReview, not Ok alone.
 */
using AllaVel.DownloadEngine.Transport;

namespace AllaVel.DownloadEngine.Validation
{
    public sealed class HashExpectation
    {
        public string Sha256 { get; set; }
        public string Sha1 { get; set; }
        public string Md5 { get; set; }

        public long ExpectedLength { get; set; }

        /// <summary>
        /// Length is not counted: an expectation with only ExpectedLength is empty yet still gets a
        /// length check.
        /// </summary>
        public bool IsEmpty =>
            string.IsNullOrEmpty(Sha256) &&
            string.IsNullOrEmpty(Sha1) &&
            string.IsNullOrEmpty(Md5);
    }

    public sealed class VerifyOutcome
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";

        public bool Skipped { get; set; }

        public bool HashMismatch { get; set; }

        /// <summary>
        /// True only for Pass outcomes, since Fail clears Ok and the other two set a flag.
        /// </summary>
        public bool Verified => Ok && !Skipped && !HashMismatch;

        /// <summary>
        /// True only for Warn outcomes. A Skip is neither Verified nor NeedsReview.
        /// </summary>
        public bool NeedsReview => Ok && HashMismatch;

        public string Algorithm { get; set; } = "";

        public static VerifyOutcome Pass(string algorithm) => new VerifyOutcome
        {
            Ok = true,
            Algorithm = algorithm,
            Message = algorithm + " 校验通过"
        };

        public static VerifyOutcome Fail(string algorithm, string message) => new VerifyOutcome
        {
            Ok = false,
            Algorithm = algorithm,
            Message = message
        };

        public static VerifyOutcome Skip(string message) => new VerifyOutcome
        {
            Ok = true,
            Skipped = true,
            Message = message
        };

        public static VerifyOutcome Warn(string message) => new VerifyOutcome
        {
            Ok = true,
            HashMismatch = true,
            Message = message
        };
    }
}
