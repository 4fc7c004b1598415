using System;
using System.ComponentModel;
using AllaVel.Core.Api;
using AllaVel.DownloadEngine;
using AllaVel.Providers.Shared;

namespace AllaVel
{
    /// <summary>
    /// 任务列表的一行：一个 DownloadJob 加上界面要显示的进度、速度、状态。列表按 PanGroup（网盘）
    /// 再按 TaskGroupName（这一批的目录名 / 文件名）分组。
    /// </summary>
    public sealed class TaskItem : INotifyPropertyChanged
    {
        private JobState _state = JobState.Queued;
        private double _percent, _speed, _displaySpeed;
        private long _done, _total;
        private string _phase, _error;
        private int _activeConnections, _workerCount;

        public TaskItem(DownloadJob job, string name, string taskGroupId, string taskGroupName)
        {
            Job = job;
            Name = name;
            TaskGroupName = taskGroupName ?? "";
            LastProgressUtc = DateTime.UtcNow;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public DownloadJob Job { get; }
        public string Name { get; }
        public string TaskGroupName { get; }
        public string PanGroup => Job == null ? "" : PanUrlParser.DisplayNameOf((PanKind)Job.PanKind);

        public JobState State
        {
            get { return _state; }
            set { _state = value; Raise(nameof(State)); Raise(nameof(StatusText)); Raise(nameof(SpeedText)); }
        }

        public double Percent
        {
            get { return _percent; }
            set { _percent = value; Raise(nameof(Percent)); Raise(nameof(ProgressText)); }
        }

        /// <summary>已下载字节；变大时记下进度时间（卡住检测、睡眠守护用）。</summary>
        public long Done
        {
            get { return _done; }
            set
            {
                if (value > _done) LastProgressUtc = DateTime.UtcNow;
                _done = value; Raise(nameof(Done)); Raise(nameof(ProgressText));
            }
        }

        public long Total
        {
            get { return _total; }
            set { _total = value; Raise(nameof(Total)); Raise(nameof(ProgressText)); }
        }

        public double Speed
        {
            get { return _speed; }
            set { _speed = value; Raise(nameof(Speed)); }
        }

        /// <summary>平滑后的显示速度（字节/秒）。</summary>
        public double DisplaySpeed
        {
            get { return _displaySpeed; }
            set { _displaySpeed = value; Raise(nameof(DisplaySpeed)); Raise(nameof(SpeedText)); }
        }

        /// <summary>各条链路的速度（链 0 = 服务器，其余 = CDN）。</summary>
        public double[] LinkSpeeds { get; set; }

        /// <summary>阶段文字（校验中 / 复制中…）；有它时速度列显示它。</summary>
        public string Phase
        {
            get { return _phase; }
            set { _phase = value; Raise(nameof(Phase)); Raise(nameof(SpeedText)); }
        }

        public string Error
        {
            get { return _error; }
            set { _error = value; Raise(nameof(Error)); Raise(nameof(StatusText)); }
        }

        public int ActiveConnections
        {
            get { return _activeConnections; }
            set { _activeConnections = value; Raise(nameof(ActiveConnections)); }
        }

        public int WorkerCount
        {
            get { return _workerCount; }
            set { _workerCount = value; Raise(nameof(WorkerCount)); }
        }

        public DateTime FailedAtUtc { get; set; } = DateTime.MinValue;
        public DateTime LastProgressUtc { get; private set; }
        public bool PauseRequested { get; set; }
        public bool DeletePending { get; set; }
        public bool KeepLocalFiles { get; set; }
        public bool HistoryRecorded { get; set; }
        /// <summary>下载过程中出现过卡住（只会从 false 变 true）。</summary>
        public bool StalledOnce { get; set; }
        /// <summary>到目前为止的最高显示速度。</summary>
        public double PeakBps { get; private set; }

        public void TrackPeak(double bps)
        {
            if (bps > PeakBps) PeakBps = bps;
        }

        /// <summary>音视频文件可以边下边播。</summary>
        public bool CanPlay => ShellLaunch.IsMedia(Job != null && !string.IsNullOrEmpty(Job.Dest) ? Job.Dest : Name);

        /// <summary>超过 3 秒没有新进度时，速度文字按 0 重算，不停在上一次的速度上。</summary>
        public void RefreshSpeedText() { Raise(nameof(SpeedText)); }

        public string SpeedText
        {
            get
            {
                if (!string.IsNullOrEmpty(_phase)) return _phase;
                if (_state != JobState.Running) return "";
                if ((DateTime.UtcNow - LastProgressUtc).TotalSeconds >= 3) return "0 B/s";
                return Util.FormatSize((long)_displaySpeed) + "/s";
            }
        }

        public string ProgressText => _total > 0 ? Util.FormatSize(_done) + " / " + Util.FormatSize(_total) : Util.FormatSize(_done);

        public string StatusText
        {
            get
            {
                if (_state == JobState.Running) return "下载中";
                if (_state == JobState.Queued) return "排队中";
                if (_state == JobState.Pending) return "等待中";
                if (_state == JobState.Paused) return "已暂停";
                if (_state == JobState.Complete) return "已完成";
                if (_state == JobState.Failed) return string.IsNullOrEmpty(_error) ? "失败" : "失败：" + _error;
                if (_state == JobState.Cancelled) return "已取消";
                if (_state == JobState.Skipped) return "已跳过";
                if (_state == JobState.DeletePending) return "正在删除";
                return _state.ToString();
            }
        }

        private void Raise(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
    }
}
