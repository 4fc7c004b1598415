using System.Threading;
using System.Threading.Tasks;

namespace AllaVel.DownloadEngine.Framework
{
    /// <summary>
    /// Owns the paused state. While paused, WaitWhilePausedAsync on its tokens does not return
    /// until Resume is called.
    /// </summary>
    public class PauseTokenSource
    {
        private TaskCompletionSource<bool> _paused;

        public PauseTokenSource()
        {
            Token = new PauseToken(this);
        }

        public PauseToken Token { get; }

        public bool IsPaused => Volatile.Read(ref _paused) != null;

        public void Pause()
        {
            Interlocked.CompareExchange(ref _paused,
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), null);
        }

        public void Resume()
        {
            Interlocked.Exchange(ref _paused, null)?.TrySetResult(true);
        }

        internal Task WhenResumed()
        {
            var tcs = Volatile.Read(ref _paused);
            return tcs == null ? Task.CompletedTask : tcs.Task;
        }
    }

    /// <summary>
    /// A reference to a PauseTokenSource. A class, so callers can pass and test for null.
    /// </summary>
    public class PauseToken
    {
        private readonly PauseTokenSource _source;

        public PauseToken(PauseTokenSource source)
        {
            _source = source;
        }

        public bool IsPaused => _source != null && _source.IsPaused;

        public Task WaitWhilePausedAsync(CancellationToken cancel)
        {
            if (_source == null) return Task.CompletedTask;
            Task resumed = _source.WhenResumed();
            return resumed.IsCompleted ? resumed : resumed.WaitAsync(cancel);
        }
    }
}
