using System;
using System.Collections.Generic;
using System.Threading;

namespace AllaVel.DownloadEngine
{
    /// <summary>
    /// Bytes received per link, shared by all chunk readers of one download. Each link gets the
    /// next slot the first time it delivers bytes (slot 0 = the first link); links past the last
    /// slot count into the last slot.
    /// </summary>
    public sealed class LinkByteCounter
    {
        public const int Slots = 8;

        private readonly long[] _bytes = new long[Slots];
        private readonly Dictionary<string, int> _slotOf = new Dictionary<string, int>(StringComparer.Ordinal);

        public void Add(string link, long bytes)
        {
            if (bytes <= 0) return;
            int slot;
            lock (_slotOf)
            {
                string key = link ?? "";
                if (!_slotOf.TryGetValue(key, out slot))
                {
                    slot = Math.Min(_slotOf.Count, Slots - 1);
                    _slotOf[key] = slot;
                }
            }
            Interlocked.Add(ref _bytes[slot], bytes);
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
