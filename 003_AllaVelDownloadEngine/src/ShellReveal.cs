/*
 * Opens Windows Explorer on a path, selecting the item when it exists and otherwise opening its
 * parent folder; failures are reported as a false return with a reason, not as exceptions.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace AllaVel.DownloadEngine
{
    /// <summary>在资源管理器里定位文件（选中它）；文件不在了就打开它所在的目录。</summary>
    public static class ShellReveal
    {
        public static bool Reveal(string path)
        {
            // Discards the reason.
            return Reveal(path, out _);
        }

        /// <summary>False with a reason when there is nothing to show or Explorer cannot be started.</summary>
        public static bool Reveal(string path, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(path)) { error = "路径为空"; return false; }
            if (!OperatingSystem.IsWindows()) { error = "只支持在 Windows 资源管理器中定位"; return false; }
            string args;
            if (File.Exists(path) || Directory.Exists(path))
            {
                // The path is quoted so spaces survive; /select asks Explorer to highlight the
                // item.
                args = "/select,\"" + path + "\"";
            }
            else
            {
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) { error = "文件和所在目录都不存在"; return false; }
                args = "\"" + dir + "\"";
            }
            try
            {
                // The started process handle is released at once, and Explorer keeps running on
                // its own.
                using (Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true })) { }
                return true;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 5)
            {
                // Native error code 5 gets its own message; any other failure returns the
                // exception text.
                error = "没有权限启动资源管理器（访问被拒绝）";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
