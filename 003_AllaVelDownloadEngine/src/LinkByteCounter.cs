using System.Threading;

namespace AllaVel.DownloadEngine
{
    /// <summary>
    /// Bytes received per link (slot 0 = the first link), shared by all chunk readers of one
    /// download. Links past the last slot count into the last slot.
    /// </summary>
    public sealed class LinkByteCounter
    {
        public const int Slots = 8;

        private readonly long[] _bytes = new long[Slots];

        public void Add(int link, long bytes)
        {
            if (bytes <= 0) return;
            if (link < 0) link = 0;
            if (link >= Slots) link = Slots - 1;
            Interlocked.Add(ref _bytes[link], bytes);
        }

        /// <summary>Copies the running totals into target (as many slots as both hold).</summary>
        public void Sample(long[] target)
        {
            if (target == null) return;
            int n = target.Length < Slots ? target.Length : Slots;
            for (int i = 0; i < n; i++) target[i] = Interlocked.Read(ref _bytes[i]);
        }
    }
}
