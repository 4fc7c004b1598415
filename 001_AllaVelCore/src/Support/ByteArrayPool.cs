using System.Collections.Concurrent;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// Reuses byte arrays by exact length. Rent(n) always returns an array of exactly n bytes,
    /// because callers treat buffer.Length as the data length.
    /// </summary>
    public static class ByteArrayPool
    {
        private const int MaxPerLength = 64;

        private static readonly ConcurrentDictionary<int, ConcurrentBag<byte[]>> Buckets
            = new ConcurrentDictionary<int, ConcurrentBag<byte[]>>();

        public static byte[] Rent(int length)
        {
            if (length <= 0) return new byte[0];
            if (Buckets.TryGetValue(length, out var bag) && bag.TryTake(out var buffer)) return buffer;
            return new byte[length];
        }

        public static void Return(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0) return;
            var bag = Buckets.GetOrAdd(buffer.Length, _ => new ConcurrentBag<byte[]>());
            // Past the cap the array is left to the garbage collector.
            if (bag.Count < MaxPerLength) bag.Add(buffer);
        }
    }
}
