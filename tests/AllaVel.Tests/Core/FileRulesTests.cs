/*
 * Covers file-system helpers against a temporary root that each test instance creates and Dispose
 * deletes. The helpers are: picking a fallback output directory, sweeping stale parts directories,
 * replacing a file atomically, cleaning file names and finding a free path. The Dir helper builds
 * a directory, optionally with a part file, and back-dates its write time; the sweeper test uses
 * that time as the directory's age.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AllaVel.Core.Storage;
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    public sealed class FileRulesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own fresh root.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("allavel-core-").FullName;

        public void Dispose()
        {
            // Cleanup errors are swallowed so that a file still held open cannot fail a test that
            // already passed.
            try { Directory.Delete(_root, true); } catch { }
        }

        private string Dir(string name, int ageDays, int bytes = 0)
        {
            string d = Path.Combine(_root, name);
            Directory.CreateDirectory(d);
            if (bytes > 0) File.WriteAllBytes(Path.Combine(d, "0.part"), new byte[bytes]);
            // The time is set after the part file is written, because writing into the directory
            // would move its write time back to now.
            Directory.SetLastWriteTimeUtc(d, DateTime.UtcNow.AddDays(-ageDays));
            return d;
        }

        [Fact]
        public void OutDirFallback_FirstWritableWithRoom_ElseFirstWritable_ElseNull()
        {
            // space gives 1024 for full and 0 for every other path. With both present, Pick
            // returns roomy. With only full present, it still returns full. Null, a missing
            // directory and an empty string are passed over, and when nothing is left Pick returns
            // null.
            string missing = Path.Combine(_root, "gone"), full = Dir("full", 0), roomy = Dir("roomy", 0);
            Func<string, long> space = d => d == full ? 1024 : 0;
            Assert.Equal(roomy, OutDirFallbackRules.Pick(new[] { null, missing, full, roomy }, Directory.Exists, space));
            Assert.Equal(full, OutDirFallbackRules.Pick(new[] { missing, full }, Directory.Exists, space));
            Assert.Null(OutDirFallbackRules.Pick(new[] { missing, "" }, Directory.Exists, space));
        }

        [Fact]
        public void PartsSweeper_RemovesOnlyOldUnkeptPartsDirs()
        {
            string old = Dir("a.mp4.qparts", 3, 100);
            string fresh = Dir("b.mp4.qparts", 0, 10);
            string kept = Dir("c.mp4.qparts", 3, 10);
            string other = Dir("d", 3, 10);
            // old is 3 days old, past the 1-day limit. fresh is too young, kept is on the keep
            // list, and d lacks the .qparts ending, so those three survive. Removed stays 1 even
            // though old is both listed directly and lies under the root. FreedBytes is the
            // 100-byte part file inside old.
            var r = PartsSweeper.Sweep(new List<string> { _root, old }, 1, new[] { kept });
            Assert.Equal(1, r.Removed);
            Assert.Equal(100, r.FreedBytes);
            Assert.Equal(0, r.Skipped);
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(fresh) && Directory.Exists(kept) && Directory.Exists(other));
            // SweepDefault accepts null for both lists and removes nothing.
            Assert.Equal(0, PartsSweeper.SweepDefault(null, 1, null).Removed);
        }

        [Fact]
        public void AtomicFile_WriterThrows_OldFileIntactAndNoTempLeft()
        {
            string path = Path.Combine(_root, "fav.json");
            File.WriteAllText(path, "old");
            // The writer puts two bytes into the stream and then throws. Write returns false and
            // hands the exception back in failure instead of throwing it.
            bool ok = AtomicFile.Write(path, s => { s.Write(Encoding.UTF8.GetBytes("ne")); throw new IOException("disk"); }, out Exception failure);
            Assert.False(ok);
            Assert.IsType<IOException>(failure);
            // The old content is intact and the directory holds only the target file, so the
            // half-written temporary file was removed.
            Assert.Equal("old", File.ReadAllText(path));
            Assert.Equal(new[] { path }, Directory.GetFiles(_root));

            // A writer that completes replaces the content and leaves failure null.
            Assert.True(AtomicFile.Write(path, s => s.Write(Encoding.UTF8.GetBytes("new")), out failure));
            Assert.Null(failure);
            Assert.Equal("new", File.ReadAllText(path));
        }

        /// <summary>
        /// Every character invalid in Windows file names becomes an underscore, and so does a tab.
        /// Trailing dots and spaces are trimmed. A name that ends up empty, or a null name, becomes
        /// the fixed fallback name.
        /// </summary>
        [Theory]
        [InlineData("a<b>c:d\"e/f\\g|h?i*j.mp4", "a_b_c_d_e_f_g_h_i_j.mp4")]
        [InlineData("name. . ", "name")]
        [InlineData("tab\tname", "tab_name")]
        [InlineData("...", "未命名")]
        [InlineData(null, "未命名")]
        public void SanitizeFileName_ReplacesWindowsInvalidChars(string name, string expected)
        {
            Assert.Equal(expected, PathUtil.SanitizeFileName(name));
        }

        [Fact]
        public void UniquePath_SkipsFilesOnDiskAndPathsTakenInBatch()
        {
            string p = Path.Combine(_root, "v.mp4");
            File.WriteAllText(p, "");
            // taken compares case-insensitively, matching how Windows treats paths.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.Combine(_root, "v (1).mp4") };
            // v.mp4 exists on disk and v (1).mp4 is already taken, so the first free name is v
            // (2).mp4. The second call returns v (3).mp4, so UniquePath adds what it returns to
            // taken.
            Assert.Equal(Path.Combine(_root, "v (2).mp4"), PathUtil.UniquePath(p, taken));
            Assert.Equal(Path.Combine(_root, "v (3).mp4"), PathUtil.UniquePath(p, taken));
            // A path that is already free comes back unchanged, and a null taken set is accepted.
            Assert.Equal(Path.Combine(_root, "w.mp4"), PathUtil.UniquePath(Path.Combine(_root, "w.mp4"), null));
        }
    }
}
