/*
 * Decides whether two source keys refer to the same file. Equal keys always match. Otherwise both
 * keys must have three '|'-separated parts, the last two parts must be equal, and the first parts
 * are compared only when both hold a known value.
 */
using System;

namespace AllaVel.DownloadEngine.Resume
{
    public static class SourceKeyRule
    {
        public static bool Same(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            if (string.Equals(a, b, StringComparison.Ordinal))
            {
                return true;
            }

            // Exactly three parts are needed; a key with more or fewer '|' separators matches only
            // an identical key.
            string[] pa = a.Split('|');
            string[] pb = b.Split('|');
            if (pa.Length != 3 || pb.Length != 3)
            {
                return false;
            }

            // Example: "100|a|b" against "200|a|b" fails here, while "?|a|b" against "100|a|b"
            // goes on to compare the other parts and matches.
            if (IsKnownLength(pa[0]) && IsKnownLength(pb[0])
                && !string.Equals(pa[0], pb[0], StringComparison.Ordinal))
            {
                return false;
            }
            return string.Equals(pa[1], pb[1], StringComparison.Ordinal)
                && string.Equals(pa[2], pb[2], StringComparison.Ordinal);
        }

        private static bool IsKnownLength(string s)
        {
            // An empty value or "?" counts as unknown and is not compared.
            return !string.IsNullOrEmpty(s) && s != "?";
        }
    }
}
