/*
 * Stateless arithmetic for spotting and replacing slow download connections. The median of the
 * speed samples gives a dynamic floor, and EffectiveFloor merges it with a static floor and the
 * dead-speed minimum. ShouldReconnect weighs the time left on a connection against the cost of
 * opening a new one.
 */
using System;
using System.Collections.Generic;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// 「慢速分片急救」的纯数学：没有时钟、没有套接字、没有共享状态，
    /// 调用点负责把样本、字节数喂进来。
    /// </summary>
    public static class SlowWatchdog
    {
        /// <summary>死速下限（4 KB/s）。没有给出下限时以此兜底。</summary>
        public const long DeathFloorBps = 4 * 1024;

        /// <summary>至少这么多个样本才算得出像样的中位数、启用动态门槛。</summary>
        public const int MinMedianSamples = 2;

        /// <summary>建一条新连接（dns+tcp+tls+握手）要花的近似时长 —— 经验值，非精确计时。</summary>
        public const long ReconnectCostMs = 1000L;

        /// <summary>收尾阶段使用的更高重连成本。</summary>
        public const long EndgameReconnectCostMs = 5000L;

        /// <summary>样本中位数；空样本返回 0。</summary>
        public static double Median(IList<double> values)
        {
            if (values == null || values.Count == 0) return 0d;
            // Works on a copy, so the order of the caller's list is left untouched.
            List<double> s = new List<double>(values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                double v = values[i];
                // 负值与 NaN 钳为 0。
                s.Add(v > 0d ? v : 0d);
            }
            s.Sort();
            int n = s.Count;
            // Example: {3, -1, 5, 2} clamps and sorts to 0, 2, 3, 5, and the result is (2 + 3) / 2
            // = 2.5.
            return (n % 2 == 1) ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2d;
        }

        /// <summary>由中位数按比例得出动态门槛；中位数或比例 ≤0 返回 0，由调用方回退。</summary>
        public static long DynamicFloorFromMedian(double medianBps, double ratio)
            => (medianBps <= 0d || ratio <= 0d) ? 0L : (long)(medianBps * ratio);

        /// <summary>
        /// 本轮真正使用的补线门槛：动态门槛（没有则用静态门槛）与死速下限取大者。
        /// deathFloor ≤0 时使用 DeathFloorBps。
        /// </summary>
        public static long EffectiveFloor(long dynamicFloor, long absoluteFloor, long deathFloor)
        {
            long d = deathFloor > 0 ? deathFloor : DeathFloorBps;
            long gate = dynamicFloor > 0 ? dynamicFloor : absoluteFloor;
            // Example: a dynamic floor of 0, a static floor of 2048 and a death floor of 0 give
            // max(2048, 4096) = 4096.
            return gate > d ? gate : d;
        }

        /// <summary>
        /// 值不值得抛尾巴换一条新连接：按当前速度收完剩余字节所需的毫秒数超过重连成本时才换；
        /// 没有剩余字节不换，纯死流一律换。costMs ≤0 时使用 ReconnectCostMs。
        /// </summary>
        public static bool ShouldReconnect(double bps, long remainingBytes, long costMs)
        {
            if (remainingBytes <= 0) return false;     // 没有可移交的
            long cost = costMs > 0 ? costMs : ReconnectCostMs;
            if (bps <= 0) return true;                  // 纯死流：接手一定比等它救活划算
            // Example: 100000 bytes left at 50000 B/s needs 2000 ms, which is more than the
            // default 1000 ms, so it reconnects; under the 5000 ms endgame cost it would not.
            return (remainingBytes * 1000d / bps) > cost;
        }

        /// <summary>旧签名：沿用默认 ReconnectCostMs。</summary>
        public static bool ShouldReconnect(double bps, long remainingBytes)
            => ShouldReconnect(bps, remainingBytes, ReconnectCostMs);
    }
}
