/*
 * Declares the small holder types that MainWindow keeps for its views: chunk counters for a chain
 * run, drive tab state, navigation snapshots, directory page caches, size-scan contexts,
 * breadcrumbs and a row model for pending downloads. ChainRun's counters are only touched under
 * its _sync lock, so its chunk methods can be called from several threads, and a true return tells
 * the caller the run has finished. PendingRow works out all its display text once in its
 * constructor from a PendingTask and that task's Check result. After that, only IsChecked changes,
 * and it raises PropertyChanged so bound views refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AllaVel.DownloadEngine;
using AllaVel.Providers.Quark;

namespace AllaVel
{
    public partial class MainWindow : Window, IStoredCleanupHost
    {
        private sealed partial class ChainRun
        {
            /// <summary>
            /// Moves one chunk from pending to active. The pending count stops at zero, so extra
            /// calls still raise the active count but never push pending below zero.
            /// </summary>
            public void ChunkStarted() { lock (_sync) { if (_chunksLeft > 0) _chunksLeft--; _chunksActive++; } }
            public void SkipChunk() { lock (_sync) { if (_chunksLeft > 0) _chunksLeft--; } }
            /// <summary>
            /// Returns true when, after the decrement, nothing is pending and nothing is active.
            /// For example, left=0 and active=1 becomes active=0, which returns true, while left=2
            /// and active=1 returns false.
            /// </summary>
            public bool NotifyChunkDone() { lock (_sync) { if (_chunksActive > 0) _chunksActive--; return _chunksLeft == 0 && _chunksActive == 0; } }
            /// <summary>
            /// Drops all pending chunks. A true result means no chunk is in flight, so the caller
            /// can finish at once; otherwise the last NotifyChunkDone call is the one that returns
            /// true.
            /// </summary>
            public bool AbortRemaining() { lock (_sync) { _chunksLeft = 0; return _chunksActive == 0; } }
        }

        private sealed class DriveTabEntry
        {
            public AllaVel.Core.Api.PanKind Kind;
            public Button Button;
            public TextBlock Label;
            public bool Active;
        }

        private sealed class NavSnapshot
        {
            public List<ShareFileItem> Files = new List<ShareFileItem>();
            public string PwdId, Stoken, StartFid, CurFid = "0";
            public List<string> FidStack = new List<string>();
            public List<string> PathList = new List<string>();
        }
        private sealed class LogLine { public string Text; public bool Detail; public bool Trace; }

        private sealed class DirCacheEntry
        {
            public List<ShareFileItem> Items = new List<ShareFileItem>();
            public bool HasMore;
            /// <summary>
            /// Starts at 2, so the first fetch after the initial Items asks for page 2.
            /// </summary>
            public int NextPage = 2;
            public int RevealCount;
        }

        private sealed class DirSizeScanContext
        {
            public int Gen; public bool ShareMode;
            public AllaVel.Core.Api.PanKind Kind;
            public string PwdId, Stoken, AccountTag;
        }
        private sealed class Crumb { public string Name; public string Fid; public bool IsCurrent; }

        private sealed class CapacityDowngradeException : Exception
        {
            public CapacityDowngradeException() : base("网盘容量不足") { }
        }

        private sealed class PendingRow : INotifyPropertyChanged
        {
            private bool _checked;

            public PendingTask Task { get; }
            public bool IsChecked
            {
                get { return _checked; }
                set { _checked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked")); }
            }
            public string Display { get; }
            public string FileName { get; }
            public string SubText { get; }
            public string SizeText { get; }
            public string BadgeText { get; }
            public string DateGroup { get; }
            public int DateGroupOrder { get; }
            public long CreatedAtTicks { get; }
            public bool CanResume => CanResumeValue;
            public bool CanResumeValue { get; private set; }
            public string TipText { get; private set; }

            public event PropertyChangedEventHandler PropertyChanged;

            public PendingRow(PendingTask t)
            {
                Task = t;
                bool hasSize = t != null && t.Size > 0L;
                string sizePart = hasSize ? "   " + Util.FormatSize(t.Size) : "";
                SizeText = hasSize ? Util.FormatSize(t.Size) : "";
                string hint = t?.ResumeHint;
                FileName = t?.Name ?? "(未知)";
                string sizeLabel = hasSize ? Util.FormatSize(t.Size) : "大小未知";
                SubText = string.IsNullOrEmpty(hint) ? sizeLabel : sizeLabel + "   · 上次失败：" + hint;

                var check = t != null ? t.Check() : null;
                CanResumeValue = check == null || check.Can;
                BadgeText = CanResumeValue ? "" : (check.Badge ?? "不可续传");

                if (check != null && !check.Can)
                    TipText = check.Reason + (string.IsNullOrEmpty(check.NextAction) ? "" : "\n\n" + check.NextAction);
                else
                    TipText = string.IsNullOrEmpty(hint) ? null : "上次失败：" + hint + "\n\n进度都在，勾选后点「继续下载」会从断点接着下。";

                Display = FileName + sizePart + (CanResumeValue ? "" : "   （" + (check.Badge ?? "不可续传") + "）");
                // A null task falls into the "更早" group with order 3 and CreatedAtTicks 0.
                DateGroup = t != null ? t.DateGroupLabel() : "更早";
                DateGroupOrder = t != null ? t.DateGroupOrder() : 3;
                CreatedAtTicks = t != null ? t.CreatedAtTicks : 0L;
            }

            public override string ToString() => Display;
        }
    }
}
