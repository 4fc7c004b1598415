// No package served to this project gives an OpenSSL TLS path for HttpClient on .NET, so this
// transport keeps the same Instance surface over the platform's TLS (SslStream: OpenSSL on Linux,
// SChannel on Windows), with HTTP/1.1 on a connection pool of its own.
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace AllaVel.DownloadEngine.Transport
{
    public sealed class OpenSslChunkTransport : IChunkTransport
    {
        public static readonly OpenSslChunkTransport Instance = new OpenSslChunkTransport();

        private readonly ClientSlot _client = new ClientSlot(false);

        public Task<ChunkResponse> OpenAsync(ChunkRequest request, CancellationToken cancel)
        {
            return ChunkHttp.SendAsync(_client.Get(int.MaxValue), request, HttpVersion.Version11, null, cancel);
        }
    }
}
