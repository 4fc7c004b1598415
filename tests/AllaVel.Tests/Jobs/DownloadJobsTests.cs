using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine;
using AllaVel.Providers;
using AllaVel.Providers.Quark;
using AllaVel.Providers.Shared;
using AllaVel.Stubs;
using Xunit;
using static AllaVel.Core.Support.ClientIdentity;

namespace AllaVel.Tests.Jobs
{
    /// <summary>
    /// The download jobs as the app joins them, below the window: links through the route the app
    /// picks (LinkRoutePolicy / ResumeRoutePolicy → LinkFetchPipeline / LinkFetchGateway), a
    /// DownloadJob with the drive's request identity (ClientIdentity), run by DownloadScheduler
    /// against the stand-in. In the downloads collection (one process-wide rate limiter).
    /// </summary>
    [Collection("EngineDownloads")]
    public sealed class DownloadJobsTests : IDisposable
    {
        private const int Size = 1024 * 1024;
        private static StandInServer Server => StandIn.Server;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "allavel-jobs-" + Guid.NewGuid().ToString("N"));
        private readonly List<JobUpdate> _updates = new List<JobUpdate>();

        public DownloadJobsTests() { Directory.CreateDirectory(_dir); }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch { }
        }

        private sealed class Recorder : IProgress<JobUpdate>
        {
            private readonly List<JobUpdate> _list;
            private readonly Action<JobUpdate> _also;
            public Recorder(List<JobUpdate> list, Action<JobUpdate> also) { _list = list; _also = also; }
            public void Report(JobUpdate u) { lock (_list) _list.Add(u); _also?.Invoke(u); }
        }

        /// <summary>The job as BuildJobs / BuildResumeJob make it from a link.</summary>
        private static DownloadJob JobFor(DownloadLink link, PanKind kind, string dest, long size) => new DownloadJob
        {
            Name = Path.GetFileName(dest), Url = link.DownloadUrl, Dest = dest,
            UrlIssuedUtc = DateTime.UtcNow, UrlExpiresUnix = LinkQuality.ExpiresUnix(link.DownloadUrl),
            Referer = DownloadRefererFor(kind), UserAgent = DownloadUserAgentFor(kind), Origin = DownloadOriginFor(kind),
            UseOpenSsl = DownloadUseOpenSslFor(kind), ExtraHeaders = DownloadExtraHeadersFor(kind),
            PanKind = (int)kind, Threads = 2, Md5 = link.Md5, SourceKey = SourceKey.Build(size, (int)kind, link.Fid),
            Pending = new PendingInfo { Fid = link.Fid, Size = size, PanKind = (int)kind, Dest = dest },
        };

        private async Task RunAsync(IEnumerable<DownloadJob> jobs, Action<JobUpdate> also = null)
        {
            using var sched = new DownloadScheduler(2, 4096);
            await sched.RunAllAsync(jobs.ToList(), new Recorder(_updates, also), CancellationToken.None);
        }

        /// <summary>The job's last state, with its error.</summary>
        private (JobState, string) Last(DownloadJob job)
        {
            lock (_updates) { var u = _updates.Last(x => x.Job == job); return (u.State, u.Error); }
        }

        private static Task<LinkFetchResult> Links(IEnumerable<string> fids, Func<IList<LinkTarget>, Task<List<DownloadLink>>> batch)
            => LinkFetchPipeline.FetchAsync(fids.Select(f => new LinkTarget { Fid = f }).ToList(), null, null, batch, null, null, CancellationToken.None);

        [Fact]
        public async Task Share_SavedIntoDrive_LinkedDownloadedAndCopiesCleaned()
        {
            var acc = Server.AddQuarkAccount("转存下载");
            var share = Server.AddQuarkShare("合集");
            byte[] data = StandInServer.Generate(Size, 61);
            share.Root.File("a.bin", data);
            share.Root.File("空.txt", new byte[0]);
            using var client = new QuarkClient(acc.Cookie, PanKind.Quark);
            string stoken = await client.GetStokenAsync(share.PwdId, "");
            var entries = await client.ShareDetailAsync(share.PwdId, stoken, "0");
            string parent = await client.PathFidAsync("/AllaVel") ?? await client.MkdirAsync("/AllaVel");
            List<string> saved = await client.SaveShareAndGetFidsAsync(entries.Select(e => e.Fid).ToList(), entries.Select(e => e.Token).ToList(),
                parent, share.PwdId, stoken, CancellationToken.None);

            Assert.Equal(LinkFetchRoute.TransitDownloadPage, LinkRoutePolicy.Decide(true, false, true, PanKind.Quark, PanKind.Quark));
            var links = (await Links(saved, b => LinkFetchGateway.FetchTransitAsync(client, b))).Links;
            var jobs = entries.Select((e, i) => JobFor(links[saved[i]], PanKind.Quark, Path.Combine(_dir, e.Name), e.Size)).ToList();
            await RunAsync(jobs);

            Assert.All(jobs, j => Assert.Equal((JobState.Complete, null), Last(j)));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, "a.bin")));
            Assert.Empty(File.ReadAllBytes(Path.Combine(_dir, "空.txt")));
            // CleanupTransferredAsync: the saved copies are deleted and purged from the recycle bin.
            await client.DeleteAsync(saved);
            await client.PurgeRecycleAsync(saved);
            Assert.All(saved, f => Assert.Null(acc.Root.Find(f)));
            Assert.Empty(acc.Recycle);
        }
    }
}
