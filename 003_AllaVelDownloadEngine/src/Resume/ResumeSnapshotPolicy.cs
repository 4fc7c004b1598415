/*
 * Two pure rules for saving snapshots: whether to save, given pause and final flags, and how to
 * clamp a chunk's position so it does not pass what has been flushed to disk.
 */
namespace AllaVel.DownloadEngine.Resume
{
    public static class ResumeSnapshotPolicy
    {
        public static bool ShouldSave(bool paused, bool finalSave)
        {
            // The final save always happens; otherwise saving is skipped while paused.
            return finalSave || !paused;
        }

        public static long ClampToFlushed(long position, long chunkStart, long rangeLow, long flushed)
        {
            if (position < 0)
            {
                position = 0;
            }
            if (flushed < 0)
            {
                // A negative flushed value leaves the position unclamped, apart from the earlier
                // floor at 0.
                return position;
            }

            // Flushed counts bytes from rangeLow, so it is moved into chunk-relative terms;
            // rangeLow 0, chunkStart 1000, flushed 1500 and position 800 give maxPos 500 and
            // return 500.
            long maxPos = flushed + rangeLow - chunkStart;
            if (maxPos < 0)
            {
                maxPos = 0;
            }
            return position <= maxPos ? position : maxPos;
        }
    }
}
