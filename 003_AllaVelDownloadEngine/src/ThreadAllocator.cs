/*
 * Splits a thread pool across files in proportion to their sizes, keeping each share within
 * [minPerFile, perFileCap]. Shares are first computed proportionally and clamped. While the total
 * is over the pool, one thread at a time is trimmed from the largest share. Leftover pool is then
 * handed, weighted by size, to files still under cap. The result is index-aligned with sizes, and
 * non-positive sizes count as zero.
 */
using System;
using System.Collections.Generic;

namespace AllaVel.DownloadEngine
{
    public static class ThreadAllocator
    {

        public const int DefaultBudget = 4096;

        public const int MinPerFile = 4;

        public static int[] Allocate(IList<long> sizes,
                                     int perFileCap,
                                     int budget = DefaultBudget,
                                     int minPerFile = MinPerFile,
                                     int concurrency = 1)
        {
            // minPerFile is forced into 1..cap, so clamping a share to [minPerFile, cap] never
            // inverts.
            int cap = Math.Max(1, perFileCap);
            if (minPerFile < 1) minPerFile = 1;
            if (minPerFile > cap) minPerFile = cap;

            int n = sizes == null ? 0 : sizes.Count;
            var result = new int[n];
            if (n == 0) return result;
            // A lone file gets the full cap regardless of budget.
            if (n == 1) { result[0] = cap; return result; }

            int c = Math.Max(1, concurrency);
            int batches = (n + c - 1) / c;
            // Files are taken concurrency at a time, so the pool is budget times the batch count.
            // Example: 5 files, concurrency 2 and budget 4096 give 3 batches and a pool of 12288.
            long poolBudget = (long)budget * Math.Max(1, batches);

            long total = 0;
            for (int i = 0; i < n; i++) if (sizes[i] > 0) total += sizes[i];

            // With no positive size, every file gets the same even share, clamped.
            if (total <= 0)
            {

                long each = poolBudget / n;
                if (each < minPerFile) each = minPerFile;
                if (each > cap) each = cap;
                for (int i = 0; i < n; i++) result[i] = (int)each;
                return result;
            }

            for (int i = 0; i < n; i++)
            {
                int t = (int)Math.Round(sizes[i] > 0
                    ? poolBudget * (sizes[i] / (double)total)
                    : 0);
                if (t < minPerFile) t = minPerFile;
                if (t > cap) t = cap;
                result[i] = t;
            }

            long sum = 0;
            for (int i = 0; i < n; i++) sum += result[i];

            int guard = 0;
            // Trimming stops once every share is at minPerFile, so the sum can stay above the pool
            // when n times minPerFile exceeds it.
            while (sum > poolBudget && guard++ < 100000)
            {
                int worst = -1;
                for (int i = 0; i < n; i++)
                {
                    if (result[i] <= minPerFile) continue;
                    if (worst < 0 || result[i] > result[worst]) worst = i;
                }
                if (worst < 0) break;
                result[worst]--;
                sum--;
            }
            // Example: sizes 300 and 100, cap 64, budget 100 and concurrency 1 give a pool of 200.
            // Shares 150 and 50 clamp to 64 and 50. The spare 86 goes only to the uncapped second
            // file and is cut to its room of 14, ending at 64 and 64.
            for (int pass = 0; pass < 64; pass++)
            {
                long cur = 0;
                for (int i = 0; i < n; i++) cur += result[i];
                long spare = poolBudget - cur;
                if (spare <= 0) break;

                long weightSum = 0;
                for (int i = 0; i < n; i++)
                    if (sizes[i] > 0 && result[i] < cap) weightSum += sizes[i];
                if (weightSum <= 0) break;

                bool progressed = false;
                for (int i = 0; i < n; i++)
                {
                    if (sizes[i] <= 0) continue;
                    if (result[i] >= cap) continue;
                    long add = spare * sizes[i] / weightSum;
                    if (add <= 0) continue;
                    long room = cap - result[i];
                    if (add > room) add = room;
                    result[i] += (int)add;
                    progressed = true;
                }

                // When integer division gives every file zero, single threads go to the largest
                // uncapped file, up to n of them, and the passes end.
                if (!progressed)
                {
                    int handedOut = 0;
                    while (spare > 0 && handedOut++ < n)
                    {
                        int best = -1;
                        for (int i = 0; i < n; i++)
                        {
                            if (sizes[i] <= 0) continue;
                            if (result[i] >= cap) continue;
                            if (best < 0 || sizes[i] > sizes[best]) best = i;
                        }
                        if (best < 0) break;
                        result[best]++;
                        spare--;
                    }
                    break;
                }
            }

            return result;
        }
    }
}
