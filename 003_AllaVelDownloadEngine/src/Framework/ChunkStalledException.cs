using System;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// Terminal failure for a chunk that exceeds its stall policy.
    /// </summary>
    internal sealed class ChunkStalledException : Exception
    {
        public ChunkStalledException(string message) : base(message)
        {
        }

        /// <summary>
        /// Use this overload to keep the error that triggered the stall.
        /// </summary>
        public ChunkStalledException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
