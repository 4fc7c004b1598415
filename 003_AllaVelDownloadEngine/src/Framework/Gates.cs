using System.Threading;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// Detects "most connections slow at once" (a server-wide quota rather than bad nodes). While
    /// active, and for OverallSlowHoldMs after the last such round, preemption is held back.
    /// </summary>
    public sealed class OverallSlowGate
    {
        private long _lastSlowMs = long.MinValue;
        private int _logged;

        public bool Active { get; private set; }

        /// <summary>
        /// Returns true while preemption must be held. becameActive is true on the round that
        /// turned the gate on. Near the end (active at or under endgameInflight) or with fewer
        /// than minSamples measured connections no overall slowdown is judged.
        /// </summary>
        public bool Evaluate(int samples, int below, int active, int endgameInflight, int minSamples,
            long holdMs, long nowMs, out bool becameActive)
        {
            becameActive = false;
            bool overall = samples >= minSamples && active > endgameInflight && below * 2 > samples;
            if (overall)
            {
                _lastSlowMs = nowMs;
                if (!Active)
                {
                    Active = true;
                    becameActive = true;
                    Interlocked.Exchange(ref _logged, 1);
                }
                return true;
            }
            if (Active && nowMs - _lastSlowMs < holdMs) return true;
            Active = false;
            return false;
        }

        /// <summary>True once after the gate was logged as active, so the all-clear is logged once.</summary>
        public bool ClearLogged()
        {
            return Interlocked.Exchange(ref _logged, 0) == 1;
        }
    }

    /// <summary>
    /// Opens workers in doubling steps: worker i may start once i &lt; Allowed.
    /// </summary>
    public sealed class SlowStartGate
    {
        private const int FirstStep = 4;
        private readonly int _workers;
        private int _allowed;

        public SlowStartGate(int workers)
        {
            _workers = workers < 1 ? 1 : workers;
            _allowed = _workers < FirstStep ? _workers : FirstStep;
        }

        public int Allowed => Volatile.Read(ref _allowed);

        public bool Done => Allowed >= _workers;

        public bool IsAllowed(int workerIndex)
        {
            return workerIndex < Allowed;
        }

        public void Advance()
        {
            int now = Allowed;
            long next = (long)now * 2;
            Volatile.Write(ref _allowed, next > _workers ? _workers : (int)next);
        }

        public void OpenAll()
        {
            Volatile.Write(ref _allowed, _workers);
        }
    }

    public static class ChunkSplitAccounting
    {
        /// <summary>
        /// A chunk starting at chunkStart with capturedPos bytes written is cut to end at
        /// newHeadEnd. The head keeps what fits in its new length; bytes already written past the
        /// cut are credited to the tail that starts at newHeadEnd + 1.
        /// </summary>
        public static void Reconcile(long chunkStart, long capturedPos, long newHeadEnd, out long keepPos, out long carryPos)
        {
            long headLength = newHeadEnd - chunkStart + 1;
            if (headLength < 0) headLength = 0;
            if (capturedPos < 0) capturedPos = 0;
            keepPos = capturedPos < headLength ? capturedPos : headLength;
            carryPos = capturedPos - keepPos;
        }
    }
}
