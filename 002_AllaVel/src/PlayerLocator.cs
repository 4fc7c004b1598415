/*
 * Looks for an installed player executable and returns its path, or null if none is found. It
 * first reads the machine-wide registry key in the 64-bit view and then the 32-bit view. After
 * that it tries the default install folder under both Program Files locations. Every candidate
 * path is confirmed with File.Exists, and an error in one probe just moves on to the next.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace AllaVel
{
    /// <summary>找本机装好的 VLC（边下边播用它打开还没下完的文件）。</summary>
    public static class PlayerLocator
    {
        public sealed class Player
        {
            public string ExePath { get; set; }
        }

        /// <summary>先查注册表（64 / 32 位视图），再查 Program Files 的默认安装位置；没有就返回 null。</summary>
        public static Player Find()
        {
            // Both views are opened explicitly, so the search does not depend on whether this
            // process is 32-bit or 64-bit.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = baseKey.OpenSubKey(@"SOFTWARE\VideoLAN\VLC"))
                    {
                        // A missing key in one view goes on to the next view; it does not end the
                        // search.
                        if (key == null) continue;
                        // 默认值是 vlc.exe 的完整路径；旧版本只写了 InstallDir。
                        string exe = key.GetValue(null) as string;
                        if (string.IsNullOrEmpty(exe) && key.GetValue("InstallDir") is string dir)
                            exe = Path.Combine(dir, "vlc.exe");
                        if (!string.IsNullOrEmpty(exe) && File.Exists(exe)) return new Player { ExePath = exe };
                    }
                }
                catch { }
            }
            foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                try
                {
                    string exe = Path.Combine(Environment.GetFolderPath(root), "VideoLAN", "VLC", "vlc.exe");
                    if (File.Exists(exe)) return new Player { ExePath = exe };
                }
                catch { }
            }
            return null;
        }
    }
}
