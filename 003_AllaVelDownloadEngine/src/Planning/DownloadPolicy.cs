/*
 * Holds download settings as read-only fields set once by the constructor, and derives thread
 * counts, a speed cap and slow-speed floors from them. ThreadsFor uses the per-kind override when
 * it is positive and otherwise the built-in default, and both paths are capped by MaxParallelFor,
 * the smaller of the speed tier ceiling and ChunkSplitter.MaxRealConcurrency.
 */
using System.Collections.Generic;
using AllaVel.Core.Api;
using AllaVel.Core.Support;

namespace AllaVel.DownloadEngine.Planning
{
    /// <summary>
    /// Every field is readonly, so an instance never changes after construction; a changed setting
    /// needs a new instance.
    /// </summary>
    public sealed class DownloadPolicy
    {
        public readonly int Revision;
        public readonly int ConcurrentTasks;
        public readonly int SpeedTier;
        public readonly int ThreadsQuark;
        public readonly int ThreadsUc;
        public readonly int ThreadsAliyun;
        public readonly int ThreadsXunlei;
        public readonly int HddMaxConcurrency;
        public readonly int MaxTotalSpeedKb;
        public readonly int AltLinks;
        public readonly bool StrictVerify;
        public readonly bool AutoClean;
        public readonly string OutDir;
        public readonly string PartsRoot;
        private readonly string[] _partsDirsKnown;

        public DownloadPolicy(
            int revision,
            int concurrentTasks,
            int speedTier,
            int threadsQuark,
            int threadsUc,
            int threadsAliyun,
            int threadsXunlei,
            int hddMaxConcurrency,
            int maxTotalSpeedKb,
            int altLinks,
            bool strictVerify,
            bool autoClean,
            string outDir,
            string partsRoot,
            IEnumerable<string> partsDirsKnown)
        {
            this.Revision = revision;
            this.ConcurrentTasks = concurrentTasks;
            this.SpeedTier = speedTier;

            this.ThreadsQuark = threadsQuark;
            this.ThreadsUc = threadsUc;
            this.ThreadsAliyun = threadsAliyun;
            this.ThreadsXunlei = threadsXunlei;
            this.HddMaxConcurrency = hddMaxConcurrency;
            this.MaxTotalSpeedKb = maxTotalSpeedKb;
            this.AltLinks = altLinks;
            this.StrictVerify = strictVerify;
            this.AutoClean = autoClean;
            this.OutDir = outDir;
            this.PartsRoot = partsRoot;

            // A null sequence gives an empty array, so PartsDirsKnown is never null.
            if (partsDirsKnown == null)
            {
                this._partsDirsKnown = new string[0];
                return;
            }
            var list = new List<string>();
            foreach (var dir in partsDirsKnown)
            {
                // Null and empty directory names are dropped; the rest keep their order, and
                // duplicates are kept.
                if (!string.IsNullOrEmpty(dir))
                {
                    list.Add(dir);
                }
            }
            this._partsDirsKnown = list.ToArray();
        }

        public string[] PartsDirsKnown { get { return this._partsDirsKnown; } }

        public int MaxParallelFor()
        {
            // The tier ceiling is capped at 4096, the largest concurrency ChunkSplitter will split
            // for.
            int c = TierCeiling();
            return c < ChunkSplitter.MaxRealConcurrency ? c : ChunkSplitter.MaxRealConcurrency;
        }

        private int TierCeiling()
        {
            return AllaVel.Core.Support.SpeedTier.Ceiling(this.SpeedTier);
        }

        /// <summary>
        /// Any kind not listed, including PanKind.Quark, reads ThreadsQuark.
        /// </summary>
        public int ThreadsOverrideFor(PanKind kind)
        {
            switch (kind)
            {
                case PanKind.Uc:
                    return this.ThreadsUc;
                case PanKind.Aliyun:
                    return this.ThreadsAliyun;
                case PanKind.Xunlei:
                    return this.ThreadsXunlei;
                default:
                    return this.ThreadsQuark;
            }
        }

        public int DefaultThreadsFor(PanKind kind)
        {
            int effective;
            switch (kind)
            {
                case PanKind.Uc:
                    effective = 256;
                    break;
                case PanKind.Aliyun:
                    effective = 64;
                    break;
                case PanKind.Xunlei:
                    effective = 16;
                    break;
                default:
                    effective = 512;
                    break;
            }
            int cap = MaxParallelFor();
            // A cap of zero or below means no cap, so the built-in default is returned unchanged.
            return cap > 0 && effective > cap ? cap : effective;
        }

        public int ThreadsFor(PanKind kind)
        {
            int effective = ThreadsOverrideFor(kind);
            // An override of zero or below means no override was set, and the per-kind default
            // applies.
            if (effective <= 0)
            {
                return DefaultThreadsFor(kind);
            }

            int cap = MaxParallelFor();
            return cap > 0 && effective > cap ? cap : effective;
        }

        /// <summary>0 表示不限速</summary>
        public long TotalSpeedCapBytes
        {
            get
            {
                // Example: 2048 KB gives 2,097,152 bytes per second; a value of zero or below
                // gives 0.
                return MaxTotalSpeedKb <= 0 ? 0 : (long)MaxTotalSpeedKb * 1024;
            }
        }

        /// <summary>各网盘对应的慢速检测下限</summary>
        public static long SlowFloorFor(PanKind kind)
        {
            // Uc and Aliyun use an 8 KiB floor; every other kind uses 16 KiB.
            switch (kind)
            {
                case PanKind.Uc:
                case PanKind.Aliyun:
                    return 8L * 1024;
                case PanKind.Xunlei:
                case PanKind.Quark:
                default:
                    return 16L * 1024;
            }
        }
    }
}
