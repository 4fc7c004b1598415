using System;
using System.Diagnostics;
using System.IO;

namespace AllaVel
{
    /// <summary>用系统外壳打开网址、文件、文件夹；音视频文件有 VLC 时交给 VLC（能播没下完的文件）。</summary>
    public static class ShellLaunch
    {
        public static Action<string> Log { get; set; }

        private static readonly string[] MediaExtensions =
        {
            ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".ts", ".m2ts", ".webm", ".rmvb", ".rm", ".mpg", ".mpeg", ".m4v",
            ".mp3", ".flac", ".wav", ".aac", ".m4a", ".ogg", ".ape",
        };

        internal static bool IsMedia(string path)
        {
            string ext = Path.GetExtension(path ?? "");
            return Array.Exists(MediaExtensions, e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
        }

        public static bool OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            return Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public static bool OpenFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            if (IsMedia(path))
            {
                var vlc = PlayerLocator.Find();
                if (vlc != null)
                {
                    var psi = new ProcessStartInfo(vlc.ExePath) { UseShellExecute = false };
                    psi.ArgumentList.Add(path);
                    if (Start(psi)) return true;
                }
            }
            return Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        public static bool OpenFolder(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            psi.ArgumentList.Add(dir);
            return Start(psi);
        }

        private static bool Start(ProcessStartInfo psi)
        {
            try
            {
                using (Process.Start(psi)) { }
                return true;
            }
            catch (Exception ex)
            {
                try { Log?.Invoke("启动失败（" + psi.FileName + "）: " + ex.Message); } catch { }
                return false;
            }
        }
    }
}
