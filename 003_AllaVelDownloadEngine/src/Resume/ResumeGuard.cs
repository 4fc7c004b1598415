/*
 * Decides whether saved resume state may be reused. It compares validators and source keys, checks
 * that the data file on disk reaches the furthest written offset, and works out how many bytes to
 * re-fetch before each partial chunk's position.
 */
using System;
using System.IO;

namespace AllaVel.DownloadEngine.Resume
{
    public static class ResumeGuard
    {
        /// <summary>恢复时的安全边界下限：64 KiB。</summary>
        public const long MinResumeSafetyMargin = 64L * 1024;

        private const long ResumeMarginAlign = 4096;

        public static bool ValidatorUsable(string oldValidator, string nowValidator, string oldSourceKey, string nowSourceKey)
        {
            bool hasOld = !string.IsNullOrEmpty(oldValidator);
            bool hasNow = !string.IsNullOrEmpty(nowValidator);
            if (!hasOld)
            {
                // 旧状态里没有服务器返回的 validator：无从比对，按可续传处理。
                return true;
            }
            // An absent or different current validator falls through to the source-key rule
            // instead of rejecting at once.
            if (hasNow && string.Equals(oldValidator, nowValidator, StringComparison.Ordinal))
            {
                // 完全匹配（最强的证据）：跳过下面的来源键规则。
                // 替身 URL 的参数每次刷新都会变，但文件本身没变。
                return true;
            }
            return SourceKeyRule.Same(oldSourceKey, nowSourceKey);
        }

        /// <summary>
        /// 根据批量字节数和未完成的块数，算出续传时的安全边界字节数。
        /// </summary>
        /// <param name="batchBytes">批量字节数；小于等于 0 时按 16 MiB 计。</param>
        /// <param name="partialChunks">还没拉完的块数；按它平摊。</param>
        /// <returns>向下对齐到 4 KiB 的字节数；至少是 <see cref="MinResumeSafetyMargin"/>。</returns>
        public static long ResumeSafetyMargin(long batchBytes, int partialChunks)
        {
            if (batchBytes <= 0)
            {
                batchBytes = 16L * 1024 * 1024;
            }
            if (batchBytes < MinResumeSafetyMargin)
            {
                batchBytes = MinResumeSafetyMargin;
            }

            // Example: 16 MiB over 3 partial chunks gives 5,592,405 bytes, which aligns down to
            // 5,591,040.
            long perChunk = partialChunks > 1
                ? batchBytes / partialChunks
                : batchBytes;
            if (perChunk < MinResumeSafetyMargin)
            {
                perChunk = MinResumeSafetyMargin;
            }

            // 向下对齐到 4 KiB。
            return perChunk - (perChunk % ResumeMarginAlign);
        }

        /// <summary>
        /// 续传状态里已经落盘的最高偏移，数据文件的当前大小是否至少能覆盖到它。
        /// </summary>
        public static bool DataFileMatchesResume(ResumeState state, string path, out long needed, out long actual)
        {
            needed = 0;
            actual = -1;
            if (state?.Chunks == null || state.Chunks.Length == 0 || string.IsNullOrEmpty(path))
            {
                // Nothing to check counts as a match, and needed stays 0.
                return true;
            }

            foreach (var c in state.Chunks)
            {
                if (c == null || c.Position <= 0)
                {
                    continue;
                }
                // The furthest written byte is taken as chunk Start plus Position, across all
                // chunks with progress.
                long touched = c.Start + c.Position;
                if (touched > needed)
                {
                    needed = touched;
                }
            }
            if (needed <= 0)
            {
                return true;
            }

            if (!File.Exists(path))
            {
                // The saved progress refers to a file that no longer exists, so the state cannot
                // be used.
                return false;
            }
            try
            {
                actual = new FileInfo(path).Length;
            }
            catch
            {
                // If the file length cannot be read, the check counts as passed, and actual stays
                // -1.
                return true;
            }
            return actual >= needed;
        }
    }
}
