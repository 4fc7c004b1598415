using System;
using System.Threading;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// One byte range [Start, End] (inclusive) and how much of it is written. End may shrink
    /// while a ChunkDownloader runs (a split hands the tail to another chunk); the downloader
    /// reads it on every block.
    /// </summary>
    public class Chunk
    {
        private const int NoReconnect = 0;
        private const int ExternalReconnect = 1;
        private const int ForcedReconnect = 2;

        private long _end;
        private int _reconnect;
        private int _speedReconnects;
        private long _cooldownUntilMs;

        /// <summary>
        /// Bytes written from Start. A field so callers can use Interlocked on it.
        /// </summary>
        public long PositionRaw;

        public Chunk(long start, long end)
        {
            Start = start;
            _end = end;
        }

        public string Id { get; set; }

        public long Start { get; }

        public long End
        {
            get { return Interlocked.Read(ref _end); }
            set { Interlocked.Exchange(ref _end, value); }
        }

        public long Position
        {
            get { return Interlocked.Read(ref PositionRaw); }
            set { Interlocked.Exchange(ref PositionRaw, value); }
        }

        public long Length => End - Start + 1;

        public int MaxTryAgainOnFailover { get; set; }

        public int Timeout { get; set; }

        public bool IsDownloadCompleted()
        {
            return Position >= Length;
        }

        /// <summary>Asks the running downloader to drop its connection and open a new one.</summary>
        public void RequestExternalReconnect()
        {
            Interlocked.CompareExchange(ref _reconnect, ExternalReconnect, NoReconnect);
        }

        /// <summary>Like RequestExternalReconnect, but not counted against MaxSpeedReconnects.</summary>
        public void RequestForcedReconnect()
        {
            Interlocked.Exchange(ref _reconnect, ForcedReconnect);
        }

        /// <summary>
        /// Takes the pending request: 0 none, 1 external (counted), 2 forced.
        /// </summary>
        internal int TakeReconnectRequest()
        {
            int r = Interlocked.Exchange(ref _reconnect, NoReconnect);
            if (r == ExternalReconnect) Interlocked.Increment(ref _speedReconnects);
            return r;
        }

        internal void CountSpeedReconnect()
        {
            Interlocked.Increment(ref _speedReconnects);
        }

        public int SpeedReconnectCount => Volatile.Read(ref _speedReconnects);

        public void ResetSpeedReconnects()
        {
            Interlocked.Exchange(ref _speedReconnects, 0);
        }

        /// <summary>Milliseconds the server asked this chunk to wait (429/5xx), 0 when none.</summary>
        public long CooldownRemainingMs
        {
            get
            {
                long left = Interlocked.Read(ref _cooldownUntilMs) - Environment.TickCount64;
                return left > 0 ? left : 0;
            }
        }

        internal void SetCooldown(long ms)
        {
            Interlocked.Exchange(ref _cooldownUntilMs, Environment.TickCount64 + ms);
        }

        public void ClearCooldown()
        {
            Interlocked.Exchange(ref _cooldownUntilMs, 0);
        }
    }
}
