/*
 * Joins link fetching and downloading the way the app does for each kind of drive job. Accounts,
 * shares and files are created on StandIn.Server, and LinkRoutePolicy or ResumeRoutePolicy picks a
 * route. LinkFetchPipeline then gets the links through the LinkFetchGateway call for that route.
 * JobFor builds a DownloadJob from each link with the drive kind's request identity, and
 * DownloadScheduler runs it. Tests check the final recorded state and the file bytes, and some
 * also cover pending-task round trips, link refresh and deletion.
 */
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
        /// <summary>
        /// Every job's updates go into this list, which Last reads under the same lock.
        /// </summary>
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

        /// <summary>
        /// A scheduler of two concurrent jobs is created per run and disposed when the batch ends.
        /// </summary>
        private async Task RunAsync(IEnumerable<DownloadJob> jobs, Action<JobUpdate> also = null)
        {
            using var sched = new DownloadScheduler(2, 4096);
            await sched.RunAllAsync(jobs.ToList(), new Recorder(_updates, also), CancellationToken.None);
        }

        /// <summary>The job's last state, with its error.</summary>
        private (JobState, string) Last(DownloadJob job)
        {
            // Last throws if the job never reported, so every asserted job must have produced at
            // least one update.
            lock (_updates) { var u = _updates.Last(x => x.Job == job); return (u.State, u.Error); }
        }

        /// <summary>
        /// Only the targets and the batch fetch are supplied, and the result keeps just the links
        /// map keyed by fid.
        /// </summary>
        private static async Task<Dictionary<string, DownloadLink>> Links(IEnumerable<LinkTarget> targets, Func<IList<LinkTarget>, Task<List<DownloadLink>>> batch)
            => (await LinkFetchPipeline.FetchAsync(targets.ToList(), null, null, batch, null, null, CancellationToken.None)).Links;

        private static IEnumerable<LinkTarget> Targets(params string[] fids) => fids.Select(f => new LinkTarget { Fid = f });

        /// <summary>
        /// Same mapping as elsewhere: the second URL path segment names the hosted file.
        /// </summary>
        private static StandInServer.HostedFile HostedOf(string url) => Server.Files[new Uri(url).Segments[2].TrimEnd('/')];

        [Fact]
        public async Task Share_SavedIntoDrive_LinkedDownloadedAndCopiesCleaned()
        {
            var acc = Server.AddQuarkAccount("转存下载");
            var share = Server.AddQuarkShare("合集");
            byte[] data = StandIn.Generate(Size, 61);
            share.Root.File("a.bin", data);
            // A zero-length file is included so the transit route and the download both cope with
            // an empty body.
            share.Root.File("空.txt", new byte[0]);
            using var client = new QuarkClient(acc.Cookie, PanKind.Quark);
            string stoken = await client.GetStokenAsync(share.PwdId, "");
            var entries = await client.ShareDetailAsync(share.PwdId, stoken, "0");
            // Reuses the folder when it already exists in the account and creates it otherwise.
            string parent = await client.PathFidAsync("/AllaVel") ?? await client.MkdirAsync("/AllaVel");
            List<string> saved = await client.SaveShareAndGetFidsAsync(entries.Select(e => e.Fid).ToList(), entries.Select(e => e.Token).ToList(),
                parent, share.PwdId, stoken, CancellationToken.None);

            Assert.Equal(LinkFetchRoute.TransitDownloadPage, LinkRoutePolicy.Decide(true, false, true, PanKind.Quark, PanKind.Quark));
            var links = await Links(Targets(saved.ToArray()), b => LinkFetchGateway.FetchTransitAsync(client, b));
            // The saved fids come back in the order the entries were sent, so index i pairs each
            // entry with its saved copy's link.
            var jobs = entries.Select((e, i) => JobFor(links[saved[i]], PanKind.Quark, Path.Combine(_dir, e.Name), e.Size)).ToList();
            await RunAsync(jobs);

            // The error is null as well as the state complete, so no job finished with a warning.
            Assert.All(jobs, j => Assert.Equal((JobState.Complete, null), Last(j)));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, "a.bin")));
            Assert.Empty(File.ReadAllBytes(Path.Combine(_dir, "空.txt")));
            // CleanupTransferredAsync: the saved copies are deleted and purged from the recycle bin.
            await client.DeleteAsync(saved);
            await client.PurgeRecycleAsync(saved);
            // Each saved copy is gone from the account and the recycle bin is empty afterwards.
            Assert.All(saved, f => Assert.Null(acc.Root.Find(f)));
            Assert.Empty(acc.Recycle);
        }

        [Theory]
        [InlineData(PanKind.Quark)]
        [InlineData(PanKind.Uc)]
        [InlineData(PanKind.Aliyun)]
        [InlineData(PanKind.Xunlei)]
        public async Task OwnDrive_FileLinkedThroughItsDrivesRoute_Downloaded(PanKind kind)
        {
            byte[] data = StandIn.Generate(Size, 70 + (int)kind);
            string fid;
            QuarkClient quark = null;
            IPanProvider provider = null;
            // Kinds that are not provider kinds use a cookie client on the host's account; the
            // provider kinds get an account and a PanCredential through PanProviderRegistry.
            if (!LinkRoutePolicy.IsProviderKind(kind))
            {
                var acc = Server.AddQuarkAccount("自有");
                fid = acc.Root.File("own.bin", data).Fid;
                quark = new QuarkClient(acc.Cookie, kind);
            }
            else if (kind == PanKind.Aliyun)
            {
                // A GUID in the refresh token keeps accounts from separate runs on the shared host
                // apart.
                var a = Server.Aliyun.AddAccount("rt.jobs." + Guid.NewGuid().ToString("N"), "自有");
                fid = a.AddFile("root", "own.bin", data);
                provider = PanProviderRegistry.Create(kind, new PanCredential { RefreshToken = a.RefreshToken });
            }
            else
            {
                var x = Server.Xunlei.AddAccount("xr.jobs." + Guid.NewGuid().ToString("N"), "自有");
                fid = x.AddFile("", "own.bin", data);
                provider = PanProviderRegistry.Create(kind, new PanCredential
                    { PanToken = Server.Xunlei.IssueAccessToken(x), DeviceId = "dev-jobs", CaptchaToken = Server.Xunlei.IssueCaptchaToken("dev-jobs") });
            }
            // Item1 is the validation flag, and LastError explains a failure.
            if (provider != null) Assert.True((await provider.ValidateAsync()).Item1, provider.LastError);

            var route = LinkRoutePolicy.Decide(false, false, false, PanKind.Quark, kind);
            // The route from the policy alone chooses between the cookie-client and provider
            // fetches.
            var links = await Links(Targets(fid), b => route == LinkFetchRoute.QuarkOwn
                ? LinkFetchGateway.FetchQuarkOwnAsync(quark, b) : LinkFetchGateway.FetchProviderOwnAsync(provider, b));
            var job = JobFor(links[fid], kind, Path.Combine(_dir, "own.bin"), Size);
            await RunAsync(new[] { job });

            Assert.Equal((JobState.Complete, null), Last(job));
            Assert.Equal(data, File.ReadAllBytes(job.Dest));
            quark?.Dispose();
            provider?.Dispose();
        }

        [Theory]
        [InlineData(PanKind.Quark)]
        [InlineData(PanKind.Uc)]
        [InlineData(PanKind.Aliyun)]
        public async Task Share_NoSave_LinkedStraightFromTheShareAndDownloaded(PanKind kind)
        {
            byte[] data = StandIn.Generate(Size, 80 + (int)kind);
            LinkTarget target;
            Func<IList<LinkTarget>, Task<List<DownloadLink>>> batch;
            if (!LinkRoutePolicy.IsProviderKind(kind))
            {
                var acc = Server.AddQuarkAccount("免转存");
                var share = Server.AddQuarkShare("免转存");
                share.Root.File("s.bin", data);
                var client = new QuarkClient(acc.Cookie, kind);
                string stoken = await client.GetStokenAsync(share.PwdId, "");
                var e = (await client.ShareDetailAsync(share.PwdId, stoken, "0")).Single();
                // A share item needs its token alongside the fid to be linked.
                target = new LinkTarget { Fid = e.Fid, Token = e.Token };
                batch = b => LinkFetchGateway.FetchQuarkShareAsync(client, share.PwdId, stoken, b);
            }
            else
            {
                var owner = Server.Aliyun.AddAccount("rt.jobs.o." + Guid.NewGuid().ToString("N"), "分享者");
                string dir = owner.AddFolder("root", "合集");
                target = new LinkTarget { Fid = owner.AddFile(dir, "s.bin", data) };
                // The share is opened with the same passcode it was created with.
                var shareRef = new PanShareRef { Kind = kind, ShareId = Server.Aliyun.AddShare(owner, "ab12", dir), Passcode = "ab12" };
                var me = Server.Aliyun.AddAccount("rt.jobs.me." + Guid.NewGuid().ToString("N"), "我");
                var provider = PanProviderRegistry.Create(kind, new PanCredential { RefreshToken = me.RefreshToken });
                batch = b => LinkFetchGateway.FetchProviderShareAsync(provider, shareRef, b);
            }

            // With the same flags, cookie-client kinds and provider kinds get different share
            // routes.
            Assert.Equal(!LinkRoutePolicy.IsProviderKind(kind) ? LinkFetchRoute.QuarkShare : LinkFetchRoute.ProviderShare,
                LinkRoutePolicy.Decide(false, true, true, kind, PanKind.Quark));
            var links = await Links(new[] { target }, batch);
            var job = JobFor(links[target.Fid], kind, Path.Combine(_dir, "s.bin"), Size);
            await RunAsync(new[] { job });

            Assert.Equal((JobState.Complete, null), Last(job));
            Assert.Equal(data, File.ReadAllBytes(job.Dest));
        }

        [Fact]
        public async Task Pending_WrittenReadBackAndResumedThroughItsRoute_FetchesOnlyTheRest()
        {
            var acc = Server.AddQuarkAccount("续传");
            byte[] data = StandIn.Generate(2 * Size, 90);
            string fid = acc.Root.File("续传.bin", data).Fid;
            using var client = new QuarkClient(acc.Cookie, PanKind.Quark);
            var link = (await Links(Targets(fid), b => LinkFetchGateway.FetchQuarkOwnAsync(client, b)))[fid];
            var job = JobFor(link, PanKind.Quark, Path.Combine(_dir, "续传.bin"), data.Length);
            // At 2 MiB/s the 2 MiB file takes about a second, and the job is cancelled on the
            // first report past 1 MiB.
            job.MaxTotalSpeedBytes = 2 * Size;
            await RunAsync(new[] { job }, u => { if (u.Job == job && u.State == JobState.Running && u.Progress?.Done > Size) job.CancelJob(); });
            Assert.Equal(JobState.Cancelled, Last(job).Item1);

            // SyncPendingCore writes the record (DataContract JSON); the next start reads it back.
            var ser = new DataContractJsonSerializer(typeof(List<PendingTask>));
            using var ms = new MemoryStream();
            ser.WriteObject(ms, new List<PendingTask> { PendingTask.From(job, null) });
            ms.Position = 0;
            PendingTask p = ((List<PendingTask>)ser.ReadObject(ms)).Single();

            // The resume route comes from the deserialized record alone, the source and the kind
            // value.
            Assert.Equal(ResumeRoute.QuarkOwn, ResumeRoutePolicy.Decide(p.ResolveSource(), p.PanKindValue));
            var fresh = (await Links(Targets(p.Fid), b => LinkFetchGateway.FetchQuarkOwnAsync(client, b)))[p.Fid];
            // A baseline of bytes served, so only the resumed run's traffic is measured.
            long servedBefore = HostedOf(fresh.DownloadUrl).BytesServed;
            var resumed = JobFor(fresh, (PanKind)p.PanKindValue, p.Dest, p.Size);
            await RunAsync(new[] { resumed });

            Assert.Equal((JobState.Complete, null), Last(resumed));
            Assert.Equal(data, File.ReadAllBytes(p.Dest));
            long servedAgain = HostedOf(fresh.DownloadUrl).BytesServed - servedBefore;
            // More than 1 MiB was already on disk when the run was cancelled. A resumed run must
            // fetch well under the full 2 MiB, so 1.5 MiB is the limit.
            Assert.True(servedAgain < Size * 3 / 2, "resumed run fetched " + servedAgain + " of " + data.Length);
        }

        [Fact]
        public async Task ShareTask_LinkAndShareTokenExpired_RefreshedByReResolvingTheShare()
        {
            var acc = Server.AddQuarkAccount("换链");
            var share = Server.AddQuarkShare("换链", "k9k9");
            var dir = share.Root.Folder("季");
            byte[] data = StandIn.Generate(Size, 95);
            string fid = dir.File("e.bin", data).Fid;
            using var client = new QuarkClient(acc.Cookie, PanKind.Quark);
            string stoken = await client.GetStokenAsync(share.PwdId, "k9k9");
            string token = (await client.ShareDetailAsync(share.PwdId, stoken, dir.Fid)).Single().Token;
            var link = (await LinkFetchGateway.FetchQuarkShareAsync(client, share.PwdId, stoken, new[] { new LinkTarget { Fid = fid, Token = token } })).Single();
            // Both the direct link and the share's stoken run out before the download starts.
            var job = JobFor(new DownloadLink { Fid = fid, DownloadUrl = Server.LinkFor(HostedOf(link.DownloadUrl).Id, TimeSpan.FromSeconds(-5)) },
                PanKind.Quark, Path.Combine(_dir, "e.bin"), Size);
            // Expiring the share tokens too means the refresher cannot reuse the old stoken and
            // must re-resolve the share with its passcode.
            share.ExpireStokens();

            // RefreshLinkAsync for a Quark share item: GetShareLinkWithReResolveAsync.
            Assert.Equal(LinkRefreshRoute.ReResolveAndShareLink, LinkRoutePolicy.DecideRefresh(true, (int)PanKind.Quark));
            // The refresher re-resolves the item with the passcode and the folder's name, and only
            // the resulting URL is used.
            job.LinkRefresher = async ct => (await client.ResolveShareLinkAsync(fid, token, share.PwdId, stoken, "k9k9", "0", "季", null, null, ct)).Url;
            await RunAsync(new[] { job });

            Assert.Equal((JobState.Complete, null), Last(job));
            Assert.Equal(data, File.ReadAllBytes(job.Dest));
        }

        [Fact]
        public async Task RunningTask_Deleted_StopsAndLeavesNoResumeRecord()
        {
            byte[] data = StandIn.Generate(2 * Size, 97);
            // The link is published directly; no drive lookup is needed to test deletion.
            var job = JobFor(new DownloadLink { Fid = "del", DownloadUrl = Server.Publish("del.bin", data) }, PanKind.Quark, Path.Combine(_dir, "del.bin"), data.Length);
            job.MaxTotalSpeedBytes = 2 * Size;
            // OnTaskDeleteLocal on a live row: DeleteAndRemoveRequested, then CancelJob.
            await RunAsync(new[] { job }, u =>
            {
                // The guard on DeleteAndRemoveRequested makes the delete-and-cancel happen only
                // once, on the first progress report.
                if (u.Job != job || u.State != JobState.Running || !(u.Progress?.Done > 0) || job.DeleteAndRemoveRequested) return;
                job.DeleteAndRemoveRequested = true;
                job.CancelJob();
            });

            Assert.Equal(JobState.Cancelled, Last(job).Item1);
            // A job cancelled with deletion requested leaves no resume state file, unlike a plain
            // cancel.
            Assert.False(File.Exists(AllaVel.DownloadEngine.Resume.FileResumeStore.StatePathOf(job.Dest)));
        }
    }
}
