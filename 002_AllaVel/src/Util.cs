using System;
using System.IO;
using System.Runtime.InteropServices;

namespace AllaVel
{
    /// <summary>零散小工具：大小格式化、常用目录、目录可写探测。</summary>
    public static class Util
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>1536 → "1.5 KB"；负数按 0。</summary>
        public static string FormatSize(long bytes)
        {
            double v = Math.Max(0, bytes);
            int i = 0;
            while (v >= 1024 && i < Units.Length - 1) { v /= 1024; i++; }
            return i == 0 ? ((long)v) + " B" : v.ToString(v >= 100 ? "0" : v >= 10 ? "0.0" : "0.00") + " " + Units[i];
        }

        /// <summary>%LOCALAPPDATA%\AllaVel（不存在就建）。</summary>
        public static string GetLocalAppDataDir()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllaVel");
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static readonly Guid DownloadsFolderId = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        /// <summary>系统「下载」文件夹（用户可能改过位置）；查不到时用 %USERPROFILE%\Downloads。</summary>
        public static string GetDownloadsFolder()
        {
            try
            {
                if (SHGetKnownFolderPath(DownloadsFolderId, 0, IntPtr.Zero, out IntPtr p) == 0)
                {
                    try { return Marshal.PtrToStringUni(p); }
                    finally { Marshal.FreeCoTaskMem(p); }
                }
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>目录能建、能写进一个临时文件才算可写（「受控文件夹访问」拦截时这里返回 false）。</summary>
        public static bool IsWritable(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return false;
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".allavel-write-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(probe, new byte[] { 0 });
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
