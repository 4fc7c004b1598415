/*
 * Exercises the settings store and the update check against the one shared settings file and the
 * StandIn.Server release server. One test round-trips a filled SettingsAccess through Save and
 * Load. Another plants unparsable JSON and expects Load to return defaults and move the bad file
 * aside. The update test publishes a release, runs the startup check, then ignores that release
 * and checks again. The Theory tests cover how UpdateVersion parses and compares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AllaVel.Services;
using AllaVel.Stubs;
using Xunit;

namespace AllaVel.Tests.App
{
    /// <summary>settings.json is one file beside the test binary and the update check writes it too, so these
    /// stay in one class (run one after another).</summary>
    public class SettingsAndUpdateTests
    {
        [Fact]
        public void Settings_SavedAndLoadedBack()
        {
            // Non-ASCII text in OutDir and Who checks that such text survives both the write and
            // the read.
            var s = new SettingsAccess
            {
                OutDir = @"D:\下载", SpeedTier = 2, ThreadsAliyun = 64, Theme = AppTheme.Dark,
                OnCloseButton = CloseAction.MinimizeToTray, Who = "昵称", LastBrowsePanKind = 3,
                PartsDirsKnown = new List<string> { @"E:\parts" }, AutoClean = false,
            };
            SettingsStore.Save(s);
            var back = SettingsStore.Load();
            // The scalar fields are compared as one tuple so a single assertion covers them all.
            // The list is compared on its own because a List inside a tuple would compare by
            // reference.
            Assert.Equal((@"D:\下载", 2, 64, AppTheme.Dark, CloseAction.MinimizeToTray, "昵称", 3, false),
                (back.OutDir, back.SpeedTier, back.ThreadsAliyun, back.Theme, back.OnCloseButton, back.Who, back.LastBrowsePanKind, back.AutoClean));
            Assert.Equal(new[] { @"E:\parts" }, back.PartsDirsKnown);
        }

        [Fact]
        public void Settings_UnreadableFile_StartsFromDefaultsAndKeepsTheFileAside()
        {
            // Overwrites the shared file with text that is not JSON. Load must recover from this
            // rather than throw.
            File.WriteAllText(SettingsStore.FilePath, "{ not json");
            var s = SettingsStore.Load();
            // ConcurrentTasks is 3 here, the value the test expects once the broken file has been
            // discarded.
            Assert.Equal(3, s.ConcurrentTasks);
            Assert.False(File.Exists(SettingsStore.FilePath));
            // The kept copy is named settings.json.broken- plus a suffix, so the test matches it
            // by pattern. Every match is deleted afterwards so copies do not pile up across runs.
            var kept = Directory.GetFiles(Path.GetDirectoryName(SettingsStore.FilePath), "settings.json.broken-*");
            Assert.NotEmpty(kept);
            foreach (var f in kept) File.Delete(f);
        }

        [Fact]
        public async Task UpdateCheck_FindsNewerRelease_UntilIgnored()
        {
            var server = StandIn.Server;
            // With no release left under this key, the null result shows that CheckNowAsync
            // reports no update when none exists.
            server.Releases.TryRemove("app/downloader", out _);
            Assert.Null(await UpdateService.CheckNowAsync());

            byte[] pkg = StandIn.Generate(4096, 7);
            // The version is set far above any real build so it compares as newer. The 4096-byte
            // package size comes back later as AssetSize.
            server.PublishRelease("app/downloader", "v999.1.0", "## 新功能", "AllaVel-v999.1.0-win-x64.zip", pkg);
            var settings = new SettingsAccess();
            // The same settings object passed to Attach is handed to the startup check, and the
            // check writes UpdateLatestVersion into it.
            UpdateService.Attach(settings);
            GitHubRelease found = null;
            await UpdateService.RunStartupCheckAsync(settings, r => found = r);
            Assert.NotNull(found);
            // Version drops the leading v of the tag, and Body is passed through unchanged.
            Assert.Equal(("999.1.0", 4096L, "## 新功能"), (found.Version.ToString(), found.AssetSize, found.Body));
            Assert.Equal("999.1.0", settings.UpdateLatestVersion);
            Assert.True(UpdateService.HasUpdate);

            // After IgnoreCurrent, the same release no longer reaches the callback and HasUpdate
            // turns false. So the ignored version is stored where a later check sees it.
            UpdateService.IgnoreCurrent(settings);
            found = null;
            await UpdateService.RunStartupCheckAsync(settings, r => found = r);
            Assert.Null(found);
            Assert.False(UpdateService.HasUpdate);
        }

        /// <summary>
        /// Versions compare part by part as numbers. 1.2 is below 1.10 because 2 &lt; 10, and
        /// missing parts count as zero, so 1.2 equals 1.2.0.0. A -beta suffix still parses, and
        /// 2.0.0-beta ranks above 1.9.9 on its numbers.
        /// </summary>
        [Theory]
        [InlineData("v1.2.0", "1.10", -1)]
        [InlineData("1.2", "1.2.0.0", 0)]
        [InlineData("2.0.0-beta", "1.9.9", 1)]
        public void UpdateVersion_ComparesNumberParts(string a, string b, int sign)
        {
            Assert.True(UpdateVersion.TryParse(a, out var va));
            Assert.True(UpdateVersion.TryParse(b, out var vb));
            Assert.Equal(sign, Math.Sign(va.CompareTo(vb)));
        }

        [Theory]
        [InlineData("")]
        [InlineData("latest")]
        [InlineData("1.2.3.4.5")]
        public void UpdateVersion_RejectsNonVersions(string text)
        {
            Assert.False(UpdateVersion.TryParse(text, out _));
        }
    }
}
