using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Support;

namespace AllaVel.DownloadEngine.Transport
{
    /// <summary>
    /// Ranged GETs over HTTP/2: many streams share each connection, at most MaxConnections
    /// connections per host. With AIMD on (a total speed cap is set) the number of streams in
    /// flight grows by one per good response up to the target and halves on a refusal (429/5xx)
    /// or a failed request, so a capped download does not keep hundreds of idle streams open.
    /// </summary>
    public sealed class H2ChunkTransport : IChunkTransport
    {
        public static readonly H2ChunkTransport Instance = new H2ChunkTransport();

        /// <summary>Connections per host; the app sets it from the thread budget.</summary>
        public static int MaxConnections { get; set; } = 8;

        public static Action<string> Log { get; set; }

        private static volatile bool _aimd;
        private static int _targetStreams = 16;
        private static readonly object StreamGate = new object();
        private static double _window = 16;
        private static int _inFlight;

        private readonly ClientSlot _client = new ClientSlot(true);

        public static void EnableAimd(bool on)
        {
            _aimd = on;
        }

        public static void SetTargetStreams(int streams)
        {
            if (streams < 1) streams = 1;
            lock (StreamGate)
            {
                _targetStreams = streams;
                _window = streams;
            }
        }

        public async Task<ChunkResponse> OpenAsync(ChunkRequest request, CancellationToken cancel)
        {
            bool counted = false;
            if (_aimd)
            {
                await TakeStreamAsync(cancel).ConfigureAwait(false);
                counted = true;
            }
            ChunkResponse resp;
            try
            {
                resp = await ChunkHttp.SendAsync(_client.Get(MaxConnections), request, HttpVersion.Version20,
                    counted ? (Action)ReleaseStream : null, cancel).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (counted) ReleaseStream();
                if (!(ex is OperationCanceledException)) Shrink("请求失败：" + ex.Message);
                throw;
            }
            if (counted)
            {
                if (resp.StatusCode == 429 || resp.StatusCode >= 500) Shrink("HTTP " + resp.StatusCode);
                else if (resp.StatusCode < 300) Grow();
            }
            return resp;
        }

        private static async Task TakeStreamAsync(CancellationToken cancel)
        {
            while (true)
            {
                lock (StreamGate)
                {
                    if (_inFlight < (int)_window)
                    {
                        _inFlight++;
                        return;
                    }
                }
                await Task.Delay(20, cancel).ConfigureAwait(false);
            }
        }

        private static void ReleaseStream()
        {
            lock (StreamGate) { if (_inFlight > 0) _inFlight--; }
        }

        private static void Grow()
        {
            lock (StreamGate)
            {
                if (_window < _targetStreams) _window = Math.Min(_targetStreams, _window + 1);
            }
        }

        private static void Shrink(string why)
        {
            int now;
            lock (StreamGate)
            {
                _window = Math.Max(1, _window / 2);
                now = (int)_window;
            }
            Log?.Invoke("[H2] " + why + "，并发流减半到 " + now);
        }
    }
}
