/*
 * Builds a per-task source key, with numbers in invariant culture and non-positive sizes written
 * as "?"; for example, Build(0, 1, "abc") gives "?|1|abc".
 */
using System.Globalization;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// 任务内源标识：「大小|网盘种类|fid」，大小未知时写「?」。
    /// </summary>
    public static class SourceKey
    {
        public static string Build(long size, int panKind, string fid)
        {
            string sz = size > 0 ? size.ToString(CultureInfo.InvariantCulture) : "?";
            return sz + "|" + panKind.ToString(CultureInfo.InvariantCulture) + "|" + fid;
        }
    }
}
