/*
 * Holds one chunk of a resumed download: inclusive range Start..End plus Position, the bytes done
 * from Start; e.g. Start 0, End 99 gives Length 100, complete once Position reaches 100.
 */
namespace AllaVel.DownloadEngine.Resume
{
    /// <summary>
    /// 断点续传的分块状态（闭区间全局范围 + 已完成位置）。
    /// </summary>
    public sealed class ResumeChunk
    {
        public long Start { get; set; }

        public long End { get; set; }

        public long Position { get; set; }

        public long Length
        {
            get { return End < Start ? 0 : End - Start + 1; }
        }

        public bool IsComplete
        {
            get { return Length > 0 && Position >= Length; }
        }

        public override string ToString()
        {
            return Start + "-" + End + "@" + Position;
        }
    }
}
