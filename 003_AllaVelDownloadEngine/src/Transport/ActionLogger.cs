/*
 * Adapts the engine's log calls to one string callback: info lines pass through as is, warnings
 * and errors gain a severity prefix, and flushing completes at once because nothing is buffered.
 */
using System;
using System.Threading.Tasks;
using AllaVel.DownloadEngine.Framework.Extensions.Logging;

namespace AllaVel.DownloadEngine.Transport
{
    /// <summary>
    /// Forwards the engine's log lines to a callback. Debug lines are dropped; a callback that
    /// throws is ignored.
    /// </summary>
    public sealed class ActionLogger : ILogger
    {
        private readonly Action<string> _sink;

        public ActionLogger(Action<string> sink)
        {
            _sink = sink;
        }

        public void LogDebug(string message) { }

        public void LogInfo(string message) { Write(message); }

        public void LogWarning(string message) { Write("[警告] " + message); }

        public void LogError(string message) { Write("[错误] " + message); }

        public void LogError(Exception exception, string message)
        {
            // With a null exception only the prefixed message is written.
            Write("[错误] " + message + (exception != null ? "：" + exception.Message : ""));
        }

        public Task FlushAsync() { return Task.CompletedTask; }

        private void Write(string line)
        {
            // A null sink turns every log call into a no-op.
            try { _sink?.Invoke(line); } catch { }
        }
    }
}
