/*
 * Matches release asset names against a fixed prefix and either of two suffixes, ignoring case,
 * and returns the first match.
 */
using System;
using System.Collections.Generic;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// 决定客户端自动更新从 release 资产里捡哪个包：AllaVel-v{版本}-win-x64.zip，
    /// 旧命名 AllaVel-v{版本}-win64.zip 仍兼容，避免历史 release 被误判为空包。
    /// </summary>
    public static class UpdateAsset
    {
        public const string NamePrefix = "AllaVel-v";
        public const string SuffixWinX64 = "-win-x64.zip";
        public const string SuffixWin64 = "-win64.zip";

        public static bool IsWindowsPackage(string assetName)
        {
            if (string.IsNullOrEmpty(assetName)) return false;
            // The version text between the prefix and the suffix is not checked.
            if (!assetName.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase)) return false;
            return assetName.EndsWith(SuffixWinX64, StringComparison.OrdinalIgnoreCase)
                || assetName.EndsWith(SuffixWin64, StringComparison.OrdinalIgnoreCase);
        }

        public static string PickPackageName(IEnumerable<string> assetNames)
        {
            if (assetNames == null) return null;
            // Returns the first matching name in enumeration order, so if both namings are present
            // the one listed earlier wins; null entries are skipped.
            foreach (string name in assetNames)
                if (IsWindowsPackage(name)) return name;
            return null;
        }
    }
}
