/*
 * Defines three connection tiers, each with a per-file connection ceiling, a display name and hint
 * text, and uses them to limit thread counts and preset lists. Every lookup normalizes the tier
 * first, so out-of-range values act as the nearest end tier.
 */
namespace AllaVel.Core.Support
{
    public static class SpeedTier
    {
        public const int Standard = 0;
        public const int Boost = 1;
        public const int Overload = 2;
        public const int TierCount = 3;

        public const int StandardCeiling = 512;
        public const int BoostCeiling = 1024;
        public const int OverloadCeiling = 3000;

        public static int Normalize(int tier)
        {
            // For example, -1 becomes Standard and 7 becomes Overload.
            if (tier < Standard) return Standard;
            if (tier > Overload) return Overload;
            return tier;
        }

        public static int Ceiling(int tier)
        {
            switch (Normalize(tier))
            {
                case Overload: return OverloadCeiling;
                case Boost: return BoostCeiling;
                default: return StandardCeiling;
            }
        }

        public static string Name(int tier)
        {
            switch (Normalize(tier))
            {
                case Overload: return "超载";
                case Boost: return "输出";
                default: return "标准";
            }
        }

        public static string Hint(int tier)
        {
            switch (Normalize(tier))
            {
                case Overload: return "超载：单文件最多 3000 条连接。极限压榨带宽，对路由器和网盘风控压力最大。";
                case Boost: return "输出：单文件最多 1024 条连接。连接多、并发高，适合大文件赶时间。";
                default: return "标准：单文件最多 512 条连接。最稳，也最不容易触发网盘限流。";
            }
        }

        public static int Clamp(int threads, int tier)
        {
            // Zero or negative thread counts pass through unchanged rather than being raised to a
            // minimum.
            if (threads <= 0) return threads;
            int ceiling = Ceiling(tier);
            // Example: 800 threads becomes 512 on Standard and stays 800 on Boost.
            return threads > ceiling ? ceiling : threads;
        }

        public static int[] VisiblePresets(int[] allPresets, int tier)
        {
            if (allPresets == null || allPresets.Length == 0) return new int[0];
            int ceiling = Ceiling(tier);
            int count = 0;
            for (int i = 0; i < allPresets.Length; i++)
                if (allPresets[i] <= ceiling) count++;
            // If no preset fits under the ceiling, the smallest preset is returned on its own, so
            // non-empty input never yields an empty list.
            if (count == 0)
            {
                int fallback = allPresets[0];
                for (int i = 1; i < allPresets.Length; i++)
                    if (allPresets[i] < fallback) fallback = allPresets[i];
                return new[] { fallback };
            }
            int[] outPresets = new int[count];
            int j = 0;
            // Presets keep their original order; for example, {64, 256, 1024, 2048} on Standard
            // gives {64, 256}.
            for (int i = 0; i < allPresets.Length; i++)
                if (allPresets[i] <= ceiling) outPresets[j++] = allPresets[i];
            return outPresets;
        }
    }
}
