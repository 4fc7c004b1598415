/*
 * Checks for a newer release and records the result in settings. UpdateVersion parses and compares
 * dotted numeric tags. Parse maps the release JSON to a GitHubRelease and picks the installer
 * asset through UpdateAsset. Attach stores the settings object that HasUpdate reads.
 * RunStartupCheckAsync attaches if needed, fetches, and saves the newest version with Apply. It
 * then asks HasUpdate, which compares that version with the running assembly version and with the
 * ignored one.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using AllaVel.Core.Support;

namespace AllaVel.Services
{
    /// <summary>版本号：1 到 4 段数字，可带前缀 v，比较时缺的段按 0。</summary>
    public sealed class UpdateVersion : IComparable<UpdateVersion>
    {
        private readonly int[] _parts;

        private UpdateVersion(int[] parts) { _parts = parts; }

        public static bool TryParse(string text, out UpdateVersion version)
        {
            version = null;
            string t = (text ?? "").Trim();
            // Example: "v1.2.3-beta" loses the v here and the suffix below, leaving 1.2.3.
            if (t.StartsWith("v", StringComparison.OrdinalIgnoreCase)) t = t.Substring(1);
            // A suffix such as "-beta" or "+build" is not part of the comparison.
            int cut = t.IndexOfAny(new[] { '-', '+', ' ' });
            if (cut >= 0) t = t.Substring(0, cut);
            // Split never returns an empty array, so the length check only rejects more than four
            // segments. An empty input yields one empty segment, which int.TryParse rejects.
            string[] segs = t.Split('.');
            if (segs.Length == 0 || segs.Length > 4) return false;
            var parts = new int[segs.Length];
            for (int i = 0; i < segs.Length; i++)
                if (!int.TryParse(segs[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out parts[i])) return false;
            version = new UpdateVersion(parts);
            return true;
        }

        public static UpdateVersion From(Version v)
        {
            if (v == null) return null;
            // Version reports -1 for an unset Build or Revision; clamping to 0 makes them compare
            // like missing segments.
            return new UpdateVersion(new[] { v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision) });
        }

        public int CompareTo(UpdateVersion other)
        {
            if (other == null) return 1;
            int n = Math.Max(_parts.Length, other._parts.Length);
            for (int i = 0; i < n; i++)
            {
                int a = i < _parts.Length ? _parts[i] : 0, b = i < other._parts.Length ? other._parts[i] : 0;
                if (a != b) return a.CompareTo(b);
            }
            return 0;
        }

        /// <summary>去掉末尾的 .0 段（至少留三段）：1.2.0.0 → "1.2.0"。</summary>
        public override string ToString()
        {
            int n = _parts.Length;
            while (n > 3 && _parts[n - 1] == 0) n--;
            return string.Join(".", System.Linq.Enumerable.Take(_parts, n));
        }
    }

    /// <summary>发布源上的一个 release（只取更新用得到的字段）。</summary>
    public sealed class GitHubRelease
    {
        public UpdateVersion Version { get; set; }
        /// <summary>更新说明（Markdown，ReleaseNotes.Render 渲染）。</summary>
        public string Body { get; set; }
        /// <summary>release 页面地址。</summary>
        public string HtmlUrl { get; set; }
        /// <summary>Windows 安装包（UpdateAsset.PickPackageName 挑出来的那个）的大小；没有时为 0。</summary>
        public long AssetSize { get; set; }
    }

    /// <summary>
    /// 检查更新：读发布源的最新 release，和正在运行的版本比较。探到的最新版本记进设置
    /// （UpdateLatestVersion），下次启动先用它提示；用户忽略的版本（UpdateIgnoredVersion）不再提示，
    /// 除非手动检查。
    /// </summary>
    public static class UpdateService
    {
        public const string ReleaseFeedUrl = "https://api.github.com/repos/app/downloader/releases/latest";

        /// <summary>
        /// One shared client for the process with a 15-second timeout; the proxy is read once, when
        /// the class initializes.
        /// </summary>
        private static readonly HttpClient Http = CreateHttp();

        private static HttpClient CreateHttp()
        {
            var http = new HttpClient(new HttpClientHandler { Proxy = NetworkOptions.Proxy }) { Timeout = TimeSpan.FromSeconds(15) };
            // The GitHub API rejects requests that have no User-Agent; the Accept header asks for
            // its JSON media type.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("AllaVel-Updater");
            http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
            return http;
        }

        /// <summary>Attach 进来的设置（主窗口的那一份）。</summary>
        public static SettingsAccess Settings { get; private set; }

        /// <summary>
        /// Read once, from the version of the assembly that contains this class.
        /// </summary>
        public static UpdateVersion CurrentVersion { get; } = UpdateVersion.From(typeof(UpdateService).Assembly.GetName().Version);

        /// <summary>记着的最新版本比正在运行的新，且没被用户忽略。</summary>
        public static bool HasUpdate
        {
            get
            {
                var s = Settings;
                // With no settings attached, or a stored version that does not parse, there is no
                // update.
                if (s == null || !UpdateVersion.TryParse(s.UpdateLatestVersion, out var latest)) return false;
                if (CurrentVersion != null && latest.CompareTo(CurrentVersion) <= 0) return false;
                // Both sides are normalized strings, so an ignored "1.2.0" also matches a stored
                // 1.2.0.0.
                return !string.Equals(s.UpdateIgnoredVersion ?? "", latest.ToString(), StringComparison.Ordinal);
            }
        }

        public static void Attach(SettingsAccess settings)
        {
            Settings = settings;
        }

        /// <summary>读最新 release；网络不通、接口异常或内容认不出时返回 null。</summary>
        public static async Task<GitHubRelease> CheckNowAsync()
        {
            try
            {
                // Any exception, including a timeout or a JSON error thrown by Parse, ends in the
                // catch and returns null.
                using (var resp = await Http.GetAsync(ServiceHost.Resolve(ReleaseFeedUrl)).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return Parse(json);
                }
            }
            catch
            {
                return null;
            }
        }

        internal static GitHubRelease Parse(string json)
        {
            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                string tag = Str(root, "tag_name");
                // A tag that is not a version makes the whole release null, not a release without
                // a version.
                if (!UpdateVersion.TryParse(tag, out var ver)) return null;
                var rel = new GitHubRelease
                {
                    Version = ver,
                    Body = Str(root, "body"),
                    HtmlUrl = Str(root, "html_url"),
                };
                if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
                {
                    // Names are gathered first so that PickPackageName sees all of them. The
                    // second pass takes the first asset with the chosen name and reads its size,
                    // or 0 when the size is missing or not a 64-bit integer.
                    var names = new List<string>();
                    foreach (var a in assets.EnumerateArray()) names.Add(Str(a, "name"));
                    string pick = UpdateAsset.PickPackageName(names);
                    foreach (var a in assets.EnumerateArray())
                    {
                        if (pick == null || Str(a, "name") != pick) continue;
                        rel.AssetSize = a.TryGetProperty("size", out var size) && size.TryGetInt64(out var n) ? n : 0;
                        break;
                    }
                }
                return rel;
            }
        }

        private static string Str(JsonElement e, string name)
        {
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>把探到的最新版本记进设置（有变化才保存）。</summary>
        public static void Apply(SettingsAccess settings, GitHubRelease release)
        {
            if (settings == null || release?.Version == null) return;
            string v = release.Version.ToString();
            // Saves only when the stored string changes; a repeated check that finds the same
            // 1.4.0 leaves the settings file untouched.
            if (string.Equals(settings.UpdateLatestVersion, v, StringComparison.Ordinal)) return;
            settings.UpdateLatestVersion = v;
            SettingsStore.Save(settings);
        }

        /// <summary>忽略当前记着的最新版本（调用方保存设置）。</summary>
        public static void IgnoreCurrent(SettingsAccess settings)
        {
            if (settings == null) return;
            // A stored version that does not parse clears the ignored value to an empty string.
            settings.UpdateIgnoredVersion = UpdateVersion.TryParse(settings.UpdateLatestVersion, out var v) ? v.ToString() : "";
        }

        /// <summary>启动时静默检查：有没被忽略的新版本就回调 onFound（在调用方的线程上）。</summary>
        public static async Task RunStartupCheckAsync(SettingsAccess settings, Action<GitHubRelease> onFound)
        {
            if (settings == null) return;
            // Attaches only when nothing is attached yet, so a settings object attached earlier
            // stays the one HasUpdate reads.
            if (Settings == null) Attach(settings);
            // Awaited without ConfigureAwait(false), which brings onFound back to the caller's
            // context.
            var release = await CheckNowAsync();
            if (release == null) return;
            Apply(settings, release);
            // HasUpdate rereads the stored version, so a version the user ignored returns here
            // without calling onFound.
            if (HasUpdate) onFound?.Invoke(release);
        }
    }
}
