using System;
using System.IO;

namespace AllaVel.DownloadEngine.Framework.Extensions.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Throws an IOException when the drive of any of the given paths has less free space than
        /// the bytes still needed. Paths whose drive cannot be read are skipped.
        /// </summary>
        public static void ThrowIfNotEnoughSpace(long actualNeededSize, params string[] directories)
        {
            if (actualNeededSize <= 0 || directories == null) return;
            foreach (string path in directories)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                long free;
                try
                {
                    string full = Path.GetFullPath(path);
                    string root = Path.GetPathRoot(full);
                    if (string.IsNullOrEmpty(root)) continue;
                    free = new DriveInfo(root).AvailableFreeSpace;
                }
                catch
                {
                    continue;
                }
                if (free < actualNeededSize)
                {
                    throw new IOException($"磁盘空间不足：还需要 {actualNeededSize} 字节，{Path.GetPathRoot(Path.GetFullPath(path))} 只剩 {free} 字节。");
                }
            }
        }
    }
}
