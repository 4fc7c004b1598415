using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AllaVel.DownloadEngine.Transport
{
    /// <summary>
    /// Process-wide token bucket for downloaded bytes. Every chunk reader draws from it, so the
    /// total over all downloads stays under the rate. A rate of 0 means unlimited.
    /// </summary>
    public sealed class GlobalRateLimiter
    {
        public static readonly GlobalRateLimiter Instance = new GlobalRateLimiter();

        private readonly object _gate = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private long _rate;
        private double _tokens;
        private double _lastSeconds;

        public void SetRate(long bytesPerSecond)
        {
            lock (_gate)
            {
                _rate = bytesPerSecond > 0 ? bytesPerSecond : 0;
                _tokens = 0;
                _lastSeconds = _clock.Elapsed.TotalSeconds;
            }
        }

        /// <summary>
        /// Takes bytes from the bucket, waiting while it is in debt. The bucket holds at most one
        /// second of tokens.
        /// </summary>
        public async Task WaitAsync(int bytes, CancellationToken cancel)
        {
            if (bytes <= 0) return;
            double waitSeconds;
            lock (_gate)
            {
                if (_rate <= 0) return;
                double now = _clock.Elapsed.TotalSeconds;
                _tokens = Math.Min(_rate, _tokens + (now - _lastSeconds) * _rate);
                _lastSeconds = now;
                _tokens -= bytes;
                waitSeconds = _tokens < 0 ? -_tokens / _rate : 0;
            }
            if (waitSeconds > 0)
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(waitSeconds, 5)), cancel).ConfigureAwait(false);
        }
    }
}
