/*
 * Detects the WebView2 runtime through its registry version value, and manages throwaway user data
 * folders for the embedded login window. GetVersion probes the machine and user hives under two
 * registry paths and returns the first real version; IsInstalled and DescribeStatus build on it.
 * CreateIsolatedDataFolder picks the first writable location for a login profile folder, and
 * TryCleanupFolder deletes it afterwards. The version helpers parse and format the pv string for
 * comparison and display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// 检测 WebView2 Runtime 是否已安装，未安装时只能手动粘贴 Cookie。
    /// 判断依据是 Evergreen Runtime 在注册表登记的 pv（Program Version）。
    /// </summary>
    public static class WebView2Runtime
    {
        /// <summary>Evergreen WebView2 Runtime 的客户端 GUID —— pv 读这里。</summary>
        private const string ClientGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        /// <summary>WebView2 官方「常青运行时引导程序」直链。</summary>
        public const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        /// <summary>官方下载页：Evergreen 下载入口。</summary>
        public const string ConsumerDownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/consumer/";

        /// <summary>是否检测到可运行的 WebView2。</summary>
        public static bool IsInstalled
        {
            get
            {
                string v = GetVersion();
                return !string.IsNullOrEmpty(v) && v != "0.0.0.0";
            }
        }

        /// <summary>取 WebView2 运行时版本（注册表 pv）；未安装时返回空串。</summary>
        public static string GetVersion()
        {
            string[] roots = new[]
            {
                // 64 位系统上登记在 WOW6432Node；32 位也兜住。
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + ClientGuid,
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + ClientGuid,
            };
            // 机器级 + 当前用户级都查。
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (string r in roots)
                {
                    string pv = TryReadPv(hive, r);
                    if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0") return pv;
                }
            }
            return "";
        }

        private static string TryReadPv(RegistryHive hive, string subKey)
        {
            try
            {
                // RegistryView.Default follows the process bitness, so the physical key a path
                // reaches can differ between 32-bit and 64-bit processes.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (RegistryKey k = baseKey.OpenSubKey(subKey, false))
                {
                    if (k == null) return null;
                    // A missing key, a value that is not a string, or any registry exception all
                    // give null, and the caller skips that result.
                    string v = k.GetValue("pv") as string;
                    return v == null ? null : v.Trim();
                }
            }
            catch { return null; }
        }

        public static string DescribeStatus()
        {
            string ver = GetVersion();
            if (string.IsNullOrEmpty(ver) || ver == "0.0.0.0")
                return "未检测到 WebView2 运行时 —— 内嵌登录不可用，但仍可手动粘贴 Cookie（下方输入框）。";
            return "WebView2 运行时已就绪（" + ver + "），可使用内嵌登录。";
        }

        /// <summary>pv 形如 "147.0.3912.56"；空串/非法时返回 false。</summary>
        public static bool IsValidVersionString(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return false;
            return Version.TryParse(v.Trim(), out _);
        }

        /// <summary>解析成可比较的 Version；非法返回 null（由调用方处理 0.0.0.0 / 空串语义）。</summary>
        public static Version ParseVersion(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            Version parsed;
            return Version.TryParse(v.Trim(), out parsed) ? parsed : null;
        }

        /// <summary>展示用的版本文案：可解析则规范化显示，非法但有值照显，空则显示「(未知)」。</summary>
        public static string FormatVersion(string v)
        {
            Version parsed = ParseVersion(v);
            // A value that cannot be parsed but is not blank, such as "beta", is shown trimmed as
            // it is.
            if (parsed == null)
            {
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();   // 非法但有值：照显，不伪装成「未知」
                return "(未知)";
            }
            // Version normalizes a parsed value; for example, " 1.02.3 " is shown as 1.2.3.
            return parsed.ToString();
        }

        /// <summary>
        /// 为登录弹窗建一个独立的数据文件夹（UDF）。profileKey 为空时用随机名，
        /// 否则取其中的字母数字转小写作为文件夹名。
        /// 候选位置依次为 LocalAppData、%TEMP%、程序目录，返回第一个可写的；都不可写返回 null。
        /// </summary>
        public static string CreateIsolatedDataFolder(string profileKey = null)
        {
            string folder;
            // The random name uses the first 12 hex characters of a new GUID, so each call gets a
            // fresh folder.
            if (string.IsNullOrWhiteSpace(profileKey))
                folder = "profile-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            else
            {
                var sb = new System.Text.StringBuilder();
                foreach (char c in profileKey)
                    if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                        sb.Append(char.ToLowerInvariant(c));
                // Example: the key "My Key-1" gives profile-mykey1, and a key with no ASCII
                // letters or digits gives profile-default. The same key always maps to the same
                // folder, so that folder is reused across calls.
                folder = "profile-" + (sb.Length == 0 ? "default" : sb.ToString());
            }

            // 候选顺序：LocalAppData（正常用户）→ %TEMP% → EXE 旁。
            var bases = new List<string>();
            // Each candidate path is built inside its own try, so a failure resolving one location
            // does not drop the others.
            try
            {
                string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                bases.Add(Path.Combine(lad, "AllaVel", "webview2", folder));
            }
            catch { }
            try
            {
                bases.Add(Path.Combine(Path.GetTempPath(), "AllaVel-webview2", folder));
            }
            catch { }
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                    bases.Add(Path.Combine(baseDir, "webview2-data", folder));
            }
            catch { }

            foreach (string b in bases)
            {
                try
                {
                    // Writing and deleting a probe file checks real write access, not just that
                    // the directory exists; any failure moves on to the next candidate.
                    if (!Directory.Exists(b)) Directory.CreateDirectory(b);
                    string probe = Path.Combine(b, ".probe");
                    File.WriteAllText(probe, "ok");
                    File.Delete(probe);
                    return b;
                }
                catch { /* 这一处不可写，试下一处 */ }
            }
            return null;
        }

        /// <summary>登录结束 / 失败后清掉这个一次性的数据文件夹。</summary>
        public static void TryCleanupFolder(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            // Deletes recursively and swallows errors, so a folder that cannot be removed stays in
            // place and no error is reported.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        }
    }
}
