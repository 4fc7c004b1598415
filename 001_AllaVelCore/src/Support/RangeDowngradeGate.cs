using System.Threading;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// Shared by the chunk requests of one download round. The first response that shows the
    /// server ignoring Range (200 to a ranged GET from offset 0) downgrades the round: that
    /// response is read as the plain stream, and chunks starting elsewhere cannot be served.
    /// </summary>
    public sealed class RangeDowngradeGate
    {
        private int _downgraded;

        /// <summary>True only for the call that downgrades the round.</summary>
        public bool Downgrade()
        {
            return Interlocked.Exchange(ref _downgraded, 1) == 0;
        }
    }
}
