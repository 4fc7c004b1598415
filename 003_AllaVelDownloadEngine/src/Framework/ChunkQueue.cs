/*
 * A two-lane FIFO of chunks that is safe to share across threads, with every member locking one
 * gate object. Enqueue feeds the normal lane, EnqueuePriority feeds the priority lane, and TryTake
 * drains the priority lane first, each lane from its front. Reorder pulls chunks that overlap a
 * byte range, and whose Position is not above zero, from the normal lane into the priority lane so
 * they are taken next. Clear empties both lanes.
 */
using System.Collections.Generic;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// Work queue for chunk takeover: priority lane first, then normal lane.
    /// </summary>
    public sealed class ChunkQueue
    {
        private readonly List<Chunk> _normal = new List<Chunk>();
        private readonly List<Chunk> _priority = new List<Chunk>();
        private readonly object _gate = new object();

        public int Count
        {
            get { lock (_gate) return _normal.Count + _priority.Count; }
        }

        public void Enqueue(Chunk chunk)
        {
            if (chunk == null)
            {
                // Null chunks are dropped here, so TryTake only hands out entries added as
                // non-null.
                return;
            }

            lock (_gate)
            {
                _normal.Add(chunk);
            }
        }

        public void EnqueuePriority(Chunk chunk)
        {
            if (chunk == null)
            {
                return;
            }

            lock (_gate)
            {
                _priority.Add(chunk);
            }
        }

        public bool TryTake(out Chunk chunk)
        {
            lock (_gate)
            {
                // Normal chunks come out only once the priority lane is empty; RemoveAt(0) shifts
                // the list, so each take costs time linear in lane length.
                if (_priority.Count > 0)
                {
                    chunk = _priority[0];
                    _priority.RemoveAt(0);
                    return true;
                }

                if (_normal.Count > 0)
                {
                    chunk = _normal[0];
                    _normal.RemoveAt(0);
                    return true;
                }
            }

            chunk = null;
            return false;
        }

        /// <summary>
        /// Moves queued chunks overlapping [start, end] to the priority lane, which is then sorted by
        /// start when more than one chunk moved. Tiles with Position &gt; 0 are skipped. Returns how
        /// many chunks were moved.
        /// </summary>
        public int Reorder(long start, long end)
        {
            if (start < 0 || end < start)
            {
                return 0;
            }

            lock (_gate)
            {
                if (_normal.Count == 0)
                {
                    return 0;
                }

                int moved = 0;
                // Walking backward keeps RemoveAt(i) from shifting entries not yet visited; any
                // null found is discarded on the way.
                for (int i = _normal.Count - 1; i >= 0; i--)
                {
                    Chunk ch = _normal[i];
                    if (ch == null)
                    {
                        _normal.RemoveAt(i);
                        continue;
                    }

                    // Bounds are inclusive: a chunk spanning 100–199 moves for range [199, 300],
                    // since End 199 is not below 199.
                    if (ch.End < start || ch.Start > end || ch.Position > 0)
                    {
                        continue;
                    }

                    _normal.RemoveAt(i);
                    _priority.Add(ch);
                    moved++;
                }

                // The backward walk appends moved chunks in reverse order. The sort covers the
                // whole priority lane, earlier entries included, while a single move is appended
                // behind them unsorted.
                if (moved > 1)
                {
                    _priority.Sort((a, b) => a.Start.CompareTo(b.Start));
                }

                return moved;
            }
        }

        public int Clear()
        {
            lock (_gate)
            {
                int count = _normal.Count + _priority.Count;
                _normal.Clear();
                _priority.Clear();
                return count;
            }
        }
    }
}
