// STAND-IN: one small loopback server that plays the drives' web APIs (Quark/UC, Aliyun, Xunlei),
// their download hosts and the release feed, answering from in-memory state. It is not the real
// service. Clients reach it when the environment variable ALLAVEL_STUB_BASE holds its base URL
// (read in one place: AllaVel.Core.Support.ServiceHost): a request for https://HOST/PATH then goes
// to {base}/HOST/PATH. Each area lives in its own partial file and maps its routes in Map*.
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AllaVel.Stubs
{
    public sealed partial class StandInServer : IAsyncDisposable
    {
        private WebApplication _app;

        /// <summary>Base URL without a trailing slash, e.g. http://127.0.0.1:5123.</summary>
        public string BaseUrl { get; private set; }

        /// <summary>Starts on 127.0.0.1; port 0 picks a free one.</summary>
        public static async Task<StandInServer> StartAsync(int port = 0)
        {
            var server = new StandInServer();
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            var app = builder.Build();
            server._app = app;
            server.MapDownloadHost(app);
            server.MapQuark(app);
            server.MapAliyun(app);
            server.MapXunlei(app);
            server.MapReleaseFeed(app);
            await app.StartAsync().ConfigureAwait(false);
            server.BaseUrl = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                .Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/');
            return server;
        }

        partial void MapDownloadHost(WebApplication app);
        partial void MapQuark(WebApplication app);
        partial void MapAliyun(WebApplication app);
        partial void MapXunlei(WebApplication app);
        partial void MapReleaseFeed(WebApplication app);

        /// <summary>The request's JSON body (default when it is not JSON); every area reads bodies through it.</summary>
        private static async Task<JsonElement> BodyOf(HttpContext ctx)
        {
            try { return (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement.Clone(); }
            catch (JsonException) { return default; }
        }

        /// <summary>A string field of a JSON object, or null.</summary>
        private static string Field(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>The token of an "Authorization: Bearer ..." header, or "".</summary>
        private static string BearerOf(HttpContext ctx)
        {
            string auth = ctx.Request.Headers["Authorization"];
            return auth != null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7) : "";
        }

        public async ValueTask DisposeAsync()
        {
            if (_app != null) await _app.DisposeAsync().ConfigureAwait(false);
        }
    }
}
