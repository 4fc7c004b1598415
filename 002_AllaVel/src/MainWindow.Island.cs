/*
 * Drives a floating pill on the main window that reports download activity: queued job and byte
 * totals, direct-link preparation progress, and stage or notice labels. Shared _island fields hold
 * that state. ShowIsland, SetIslandChainProgress, SetIslandStage and ShowIslandNotice update those
 * fields and then call UpdateIslandText, EnsureIslandVisible and RestartIslandTimer. An auto-close
 * timer hides the pill unless the mouse is over it, a lasting stage is set or link preparation is
 * unfinished, while a 30 ms pump timer eases the shown link count toward its target. HideIsland
 * resets all state, and two log helpers build deduplication keys and exemptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AllaVel.Core;
using AllaVel.Core.Api;
using AllaVel.Providers;
using AllaVel.DownloadEngine;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;
using TextBox = System.Windows.Controls.TextBox;

namespace AllaVel
{
    public partial class MainWindow
    {
        // ============== 首页 · 下载进行时灵动岛（屏幕中下方悬浮药丸） ==============

        /// <summary>
        /// 灵动岛：下载任务开始后，从屏幕中下方弹出一个透明悬浮药丸，
        /// 让切到别的应用继续用时也能看见「下载进行中」。可直接关闭，
        /// 鼠标悬浮时暂停自动消失。
        /// </summary>
        private void ShowIsland(int jobs, long bytes)
        {
            // Nothing happens while Island is null. Errors are swallowed so a display problem
            // never reaches the download caller.
            if (Island == null) return;
            try
            {
                // While open, counts accumulate across calls, so 3 jobs and then 2 jobs show 5.
                // After closing, the next call starts from its own values, and non-positive byte
                // counts are never added.
                if (_islandOpen)
                {
                    _islandJobs += jobs;
                    if (bytes > 0) _islandBytes += bytes;
                }
                else
                {
                    _islandJobs = jobs;
                    _islandBytes = bytes > 0 ? bytes : 0;
                }

                UpdateIslandText();
                EnsureIslandVisible();
                RestartIslandTimer();
            }
            catch { }
        }

        private void EnsureIslandVisible()
        {
            // Only the closed-to-open transition animates: the pill slides up 18 px over 240 ms
            // and fades in over 200 ms. Calls made while it is already open return at once.
            if (Island == null || _islandOpen) return;
            _islandOpen = true;
            Island.Visibility = Visibility.Visible;

            var anim = new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(240))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            IslandShift.BeginAnimation(TranslateTransform.YProperty, anim);
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            Island.BeginAnimation(OpacityProperty, fade);

            // The mouse handlers are attached once for the window's life. Hovering stops
            // auto-close, and leaving restarts it.
            if (!_islandHooked)
            {
                _islandHooked = true;
                Island.MouseEnter += (s, e2) => { _islandHover = true; StopIslandTimer(); };
                Island.MouseLeave += (s, e2) => { _islandHover = false; RestartIslandTimer(); };
            }
        }

        private void RestartIslandTimer()
        {
            // The old timer is discarded first, so at most one auto-close timer exists, and none
            // is scheduled while the pill is closed.
            StopIslandTimer();
            if (!_islandOpen) return;
            _islandTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(IslandAutoCloseSeconds) };
            _islandTimer.Tick += (s, e) =>
            {
                StopIslandTimer();
                // The timer has already stopped itself; while hovered it stays stopped until
                // MouseLeave restarts it.
                if (_islandHover) return;
                // 直链/入队等流水线准备期间不消失；
                // 提示型状态（需登录等）展示一会儿后才消失。
                if (!string.IsNullOrEmpty(_islandStage) && !_islandStageTransient)
                    { RestartIslandTimer(); return; }
                // Unfinished preparation, such as 4 of 10 links queued, re-arms the timer instead
                // of hiding the pill.
                if (_islandChainTotal > 0 && _islandChainQueued < _islandChainTotal)
                    { RestartIslandTimer(); return; }
                HideIsland();
            };
            _islandTimer.Start();
        }

        private void StopIslandTimer()
        {
            if (_islandTimer != null)
            {
                try { _islandTimer.Stop(); } catch { }
                _islandTimer = null;
            }
        }

        // 全部任务自带的 Size 之和（缺失的按 0 计）。
        private static long SumJobBytes(List<DownloadJob> jobs)
        {
            if (jobs == null) return 0;
            long total = 0;
            for (int i = 0; i < jobs.Count; i++)
            {
                var j = jobs[i];
                // Null jobs, a null Pending and non-positive sizes add nothing to the total.
                if (j != null && j.Pending != null && j.Pending.Size > 0) total += j.Pending.Size;
            }
            return total;
        }

        /// <summary>
        /// 灵动岛改成直链解析进度（"正在获取直链 X/Y"）。
        /// verb 为空就沿用上一段。
        /// </summary>
        private void SetIslandChainProgress(int queued, int total, string verb = null)
        {
            // The chain fields are stored even when Island is null, so later text updates still
            // see them.
            _islandChainQueued = queued;
            _islandChainTotal = total;
            if (verb != null) _islandChainVerb = verb;
            _islandStage = null;             // 直链进度覆盖流水线细分标签
            _islandStageTransient = false;
            if (Island == null) return;
            try
            {
                _islandTargetQueued = queued;
                // If the target drops below the shown value, the display snaps down at once; a
                // rising target is animated by the pump.
                if (_islandShownQueued > _islandTargetQueued) _islandShownQueued = _islandTargetQueued;
                UpdateIslandText();
                EnsureIslandVisible();
                RestartIslandTimer();
                if (_islandShownQueued < _islandTargetQueued) StartIslandPump();
            }
            catch { }
        }

        /// <summary>灵动岛直链进度：无下载任务时随本次准备结束一起收起。</summary>
        private void ClearIslandChainProgress()
        {
            // Resets link progress. The pill closes only when no download jobs are counted;
            // otherwise its text falls back to the queued-files line.
            _islandChainQueued = 0;
            _islandChainTotal = 0;
            _islandChainVerb = "正在准备直链";
            _islandStage = null;
            _islandStageTransient = false;
            _islandTargetQueued = 0;
            StopIslandPump();
            try
            {
                if (_islandJobs <= 0) HideIsland();
                else
                {
                    _islandShownQueued = 0;
                    UpdateIslandText();
                }
            }
            catch { }
        }

        private void UpdateIslandText()
        {
            if (IslandText == null) return;
            string text;
            // A stage label wins first, then unfinished link progress, then the queued summary.
            // With 2 jobs and 3 of 8 links shown, the text is "下载中 2 · 直链准备 3/8". Once the shown
            // count reaches the total, the summary returns.
            if (!string.IsNullOrEmpty(_islandStage))
                text = _islandStage;   // 下载流水线细分阶段标签
            else if (_islandChainTotal > 0 && _islandShownQueued < _islandChainTotal)
            {
                // 直链准备进度（显示值由定时器平滑推进）；
                // 下载进行中时把下载数与直链进度拼在一起显示。
                if (_islandJobs > 0)
                    text = "下载中 " + _islandJobs.ToString() + " · 直链准备 "
                         + _islandShownQueued.ToString() + "/" + _islandChainTotal.ToString();
                else
                    text = _islandChainVerb + "：" + _islandShownQueued.ToString() + "/" + _islandChainTotal.ToString();
            }
            else
            {
                text = "已加入下载队列：" + _islandJobs.ToString() + " 个文件";
                // Bytes are appended only when a positive total is known.
                if (_islandBytes > 0) text += " · " + Util.FormatSize(_islandBytes);
            }
            IslandText.Text = text;
        }

        /// <summary>下载流水线细分阶段标签；传空/null 清除。</summary>
        private void SetIslandStage(string stage)
        {
            // A stage set here is not transient, so the auto-close timer keeps re-arming until the
            // stage is cleared or replaced.
            _islandStage = string.IsNullOrEmpty(stage) ? null : stage;
            _islandStageTransient = false;
            if (Island == null) return;
            try
            {
                UpdateIslandText();
                EnsureIslandVisible();
                RestartIslandTimer();
            }
            catch { }
        }

        /// <summary>
        /// 灵动岛显示一条提示（提取失败/未登录等）：覆盖当前显示一会儿后自动恢复；
        /// 流水线开始下一段主准备时会被替换，不会与之叠加。
        /// </summary>
        private void ShowIslandNotice(string notice)
        {
            // Notices are transient, so the timer may hide the pill after one interval. A later
            // SetIslandStage or SetIslandChainProgress replaces the notice instead of stacking on
            // it.
            _islandStage = string.IsNullOrEmpty(notice) ? null : notice;
            _islandStageTransient = _islandStage != null;
            if (Island == null) return;
            try
            {
                UpdateIslandText();
                EnsureIslandVisible();
                RestartIslandTimer();
            }
            catch { }
        }

        /// <summary>失败提示带「去登录」引导：展示灵动岛并切到「登录」页。</summary>
        private void NoticeNeedLogin(string message, bool goToLogin = true)
        {
            RunOnUi(() =>
            {
                ShowIslandNotice(message);
                if (goToLogin)
                {
                    // A failure to switch tabs is ignored, so the notice still shows.
                    try { Tabs.SelectedIndex = 3; } catch { }
                }
            });
        }

        private void PumpIslandQueued()
        {
            // Reaching or passing the target stops the pump; an overshoot is snapped back to the
            // target.
            if (_islandShownQueued >= _islandTargetQueued)
            {
                StopIslandPump();
                if (_islandShownQueued != _islandTargetQueued)
                {
                    // 兜底：进度回退到比显示值小时直接对齐目标。
                    _islandShownQueued = _islandTargetQueued;
                    UpdateIslandText();
                }
                return;
            }
            int diff = _islandTargetQueued - _islandShownQueued;
            // The step is 1 within 2 of the target, otherwise a sixth of the gap, easing into the
            // target: from 0 toward 30 the value moves to 5, then 9 (gap 25, step 4), and so on.
            int step = diff <= 2 ? 1 : Math.Max(1, diff / 6);
            _islandShownQueued = Math.Min(_islandTargetQueued, _islandShownQueued + step);
            UpdateIslandText();
            if (_islandShownQueued >= _islandTargetQueued) StopIslandPump();
        }

        private void StartIslandPump()
        {
            // Only one pump timer runs. An existing one simply picks up the new target on its next
            // tick.
            if (_islandPumpTimer != null) return;
            _islandPumpTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _islandPumpTimer.Tick += (s, e) => PumpIslandQueued();
            _islandPumpTimer.Start();
        }

        private void StopIslandPump()
        {
            if (_islandPumpTimer != null)
            {
                try { _islandPumpTimer.Stop(); } catch { }
                _islandPumpTimer = null;
            }
        }

        private void OnIslandGoClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Index 1 is selected in both the tabs and the nav list, and the nav list is
                // changed only when it differs. The pill then hides even if selection failed.
                Tabs.SelectedIndex = 1;
                if (NavList != null && NavList.SelectedIndex != 1)
                    NavList.SelectedIndex = 1;
            }
            catch { }
            HideIsland();
        }

        private void OnIslandCloseClick(object sender, RoutedEventArgs e)
        {
            HideIsland();
        }

        private void HideIsland()
        {
            if (Island == null) return;
            try
            {
                // Every counter and both timers are cleared before the fade, so the next
                // ShowIsland starts fresh. Collapsing and resetting the slide offset to 18 wait
                // until the 150 ms fade completes.
                _islandOpen = false;
                _islandJobs = 0;
                _islandBytes = 0;
                _islandChainQueued = 0;
                _islandChainTotal = 0;
                _islandStage = null;
                _islandStageTransient = false;
                _islandTargetQueued = 0;
                _islandShownQueued = 0;
                StopIslandPump();
                StopIslandTimer();

                var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                anim.Completed += (s, e2) =>
                {
                    try { Island.Visibility = Visibility.Collapsed; IslandShift.Y = 18; }
                    catch { }
                };
                Island.BeginAnimation(OpacityProperty, anim);
            }
            catch { }
        }

        // ============== 日志去重 ==============

        // 去重键：十六进制串与数字归一化，截断到 120 字符。
        private static string LogDupKey(string msg)
        {
            // Runs of six or more hex characters become H first, then remaining digit runs become
            // N, so "第12个 a1b2c3d4" becomes "第N个 H". Keys longer than 120 characters are cut to
            // 120.
            if (string.IsNullOrEmpty(msg)) return "";
            string key = Regex.Replace(msg, "[0-9a-fA-F]{6,}", "H");
            key = Regex.Replace(key, "\\d+", "N");
            if (key.Length <= 120) return key;
            return key.Substring(0, 120);
        }

        // 这些消息不参与去重。
        private static bool LogDupExempt(string msg)
        {
            // Empty messages are exempt. Otherwise, an ordinal substring match on any of these
            // fixed phrases exempts the message from deduplication.
            if (string.IsNullOrEmpty(msg)) return true;
            return msg.IndexOf("全部完成", StringComparison.Ordinal) >= 0
                || msg.IndexOf("下载完成", StringComparison.Ordinal) >= 0
                || msg.IndexOf("已成功删除", StringComparison.Ordinal) >= 0
                || msg.IndexOf("删除并移除", StringComparison.Ordinal) >= 0
                || msg.IndexOf("已丢弃", StringComparison.Ordinal) >= 0
                || msg.IndexOf("任务已全部结束", StringComparison.Ordinal) >= 0
                || msg.IndexOf("收尾长度核对", StringComparison.Ordinal) >= 0
                || msg.IndexOf("内容校验", StringComparison.Ordinal) >= 0
                || msg.IndexOf("哈希复核", StringComparison.Ordinal) >= 0
                || msg.IndexOf("连接租约", StringComparison.Ordinal) >= 0;
        }
    }
}
