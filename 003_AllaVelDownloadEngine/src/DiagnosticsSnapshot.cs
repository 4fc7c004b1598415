using System;

namespace AllaVel.DownloadEngine
{
    /// <summary>每个任务每 2 秒一份的连接/速度快照，供界面显示连接数和卡顿标记。</summary>
    public sealed class DiagnosticsSnapshot
    {
        public string Name { get; set; }
        public string Dest { get; set; }
        public double Speed { get; set; }
        public int ActiveConnections { get; set; }
        public int WorkerCount { get; set; }
        public long DoneBytes { get; set; }
        public long TotalBytes { get; set; }
        public bool MergeMode { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Connections are open and part of the file is written, yet nothing arrives (under 1 B/s)
        /// before the end.
        /// </summary>
        public bool Stalled
        {
            get { return ActiveConnections > 0 && Speed < 1 && DoneBytes > 0 && DoneBytes < TotalBytes; }
        }
    }
}
