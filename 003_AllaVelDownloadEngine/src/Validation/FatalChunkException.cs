/*
 * Sealed exception that carries only a message and an optional inner exception.
 */
using System;

namespace AllaVel.DownloadEngine.Validation
{
    public sealed class FatalChunkException : Exception
    {
        public FatalChunkException(string message) : base(message) { }
        public FatalChunkException(string message, Exception inner) : base(message, inner) { }
    }
}
