/*
 * Deduplicates directory paths, range-checks and reads the _webFiles array, and declares small
 * nested data holders for the window: task group references, per-pan-kind export groups, resume
 * fetch and link refresh results, skipped resumes, a holder for a Quark client, and a chain run's
 * counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using AllaVel.Core.Api;
using AllaVel.DownloadEngine;
using AllaVel.Providers;
using AllaVel.Providers.Quark;

namespace AllaVel
{
    public partial class MainWindow
    {
        /// <summary>按完整路径去重后追加目录（原样保留用户写法）。</summary>
        private static void AddDistinctPath(string dir, HashSet<string> seen, List<string> outList)
        {
            // Null becomes empty before trimming, so null, empty and whitespace-only input all
            // return early without touching either collection.
            dir = (dir ?? "").Trim();
            if (dir.Length == 0)
            {
                return;
            }
            string full;
            try
            {
                // The normalized full path is the dedup key, so "dir" and "./dir" in the same
                // working directory collide.
                full = Path.GetFullPath(dir);
            }
            catch
            {
                // If GetFullPath throws, for example on an invalid path, the trimmed text itself
                // becomes the key.
                full = dir;
            }
            if (seen.Add(full))
            {
                // The list receives the trimmed text as the user wrote it, not the full path; a
                // later spelling of an already seen path is dropped.
                outList.Add(dir);
            }
        }

        private bool IsWebFileIndexOutOfRange(int index)
        {
            // With three files, indexes 0 to 2 are in range, while -1 and 3 are out.
            return index < 0 || index >= _webFiles.Length;
        }

        private ShareFileItem GetWebFile(int index)
        {
            // No bounds check is done here; IsWebFileIndexOutOfRange is the matching range test.
            return _webFiles[index];
        }

        private sealed class TaskGroupRef
        {
            public string? Id;
            public string? Name;
        }

        private sealed class ExportPanGroup
        {
            public PanKind Kind;
            public string? DisplayName;
            public CheckBox? HeadBox;
            public Button? ExpandBtn;
            public StackPanel? Body;
            public bool Expanded;
            /// <summary>
            /// A new group starts checked; AccountChecked holds a flag per string key.
            /// </summary>
            public bool Checked = true;
            public readonly List<AccountProfile> Accounts = new List<AccountProfile>();
            public readonly Dictionary<string, bool> AccountChecked = new Dictionary<string, bool>();
        }

        private sealed class ResumeFetchOutcome
        {
            public string? Url;
            public string? FailWhy;
            public bool FailLogin;
            public SkippedResume? Skip;
            public bool NeedsReparse;
            public string? Name;
        }

        private sealed class RefreshedLink
        {
            public string? Url;
            public long Size;
            public string? Error;
            public bool NeedLogin;
        }

        private sealed class ResumeClientRef
        {
            /// <summary>
            /// A public, non-readonly field, so whoever shares this holder sees a client assigned
            /// later.
            /// </summary>
            public QuarkClient Value;

            public ResumeClientRef(QuarkClient value)
            {
                Value = value;
            }
        }

        private sealed class SkippedResume
        {
            public string? Name;
            public string? Reason;
            public bool NeedLogin;
        }

        private sealed partial class ChainRun
        {
            private int _chunksLeft;
            private int _chunksActive;
            public readonly int TotalFiles;
            private readonly object _sync = new object();
            public readonly List<DownloadJob> AllJobs = new List<DownloadJob>();

            public ChainRun(int totalChunks, int totalFiles)
            {
                // The chunk countdown starts at the total, while _chunksActive starts at zero.
                _chunksLeft = totalChunks;
                TotalFiles = totalFiles;
            }
        }
    }
}
