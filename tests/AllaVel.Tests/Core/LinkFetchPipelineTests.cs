/*
 * Tests LinkFetchPipeline.FetchAsync. It splits targets into batches of BatchSize, answers targets
 * from a cache getter where it can, asks the fetch delegate for the rest, and stores fresh links
 * through a put delegate. Targets builds fids f0, f1 and onward, and LinksFor answers every target
 * in a batch with a URL built from its fid. The fetch tests check cache use, that a failing batch
 * is logged while the other batches still count, that transport errors are retried, and that
 * continuations stay on the caller's synchronization context. The remaining tests cover LinkCache
 * expiry, reading expiry from signed URLs, and LinkPick.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    public class LinkFetchPipelineTests
    {
        private static List<LinkTarget> Targets(int n)
            => Enumerable.Range(0, n).Select(i => new LinkTarget { Fid = "f" + i }).ToList();

        private static List<DownloadLink> LinksFor(IList<LinkTarget> batch)
            => batch.Select(t => new DownloadLink { Fid = t.Fid, DownloadUrl = "http://h/" + t.Fid }).ToList();

        [Fact]
        public async Task CacheHit_IsNotFetched_AndFreshLinksAreCached()
        {
            var cache = new LinkCache();
            // f0 is already cached, so only f1 should reach the fetch delegate, and its new link
            // should be written back through PutLink.
            cache.Put("f0", "http://h/cached");
            var asked = new List<string>();
            var r = await LinkFetchPipeline.FetchAsync(Targets(2), cache.GetLink, cache.PutLink,
                b => { asked.AddRange(b.Select(t => t.Fid)); return Task.FromResult(LinksFor(b)); },
                null, null, CancellationToken.None);
            Assert.Equal(new[] { "f1" }, asked);
            Assert.Equal("http://h/cached", r.Links["f0"].DownloadUrl);
            Assert.Equal("http://h/f1", cache.GetLink("f1").DownloadUrl);
        }

        [Fact]
        public async Task FailingBatch_IsReported_OtherBatchesAndAnsweredTargetsStillCount()
        {
            var logged = new List<string>();
            int calls = 0;
            // BatchSize + 2 targets make two batches. The first call throws an API error with
            // status 404, and it is not retried, since only two calls happen. The second batch
            // answers only its first target.
            var r = await LinkFetchPipeline.FetchAsync(Targets(LinkFetchPipeline.BatchSize + 2), null, null,
                b =>
                {
                    if (calls++ == 0) throw new QuarkApiException("文件不存在", 404);
                    return Task.FromResult(LinksFor(b).Take(1).ToList());
                },
                null, logged.Add, CancellationToken.None);
            Assert.Equal(2, calls);
            // Only f followed by BatchSize, the first target of the second batch, gets a link. The
            // failed batch adds nothing and produces exactly one log line.
            Assert.Equal(new[] { "f" + LinkFetchPipeline.BatchSize }, r.Links.Keys.ToArray());
            Assert.Single(logged);
        }

        [Fact]
        public async Task TransientFailure_IsRetried()
        {
            int calls = 0;
            // An HttpRequestException is treated as transient, so the same batch is asked again
            // and succeeds on the second call.
            var r = await LinkFetchPipeline.FetchAsync(Targets(1), null, null,
                b => calls++ == 0 ? throw new HttpRequestException("reset") : Task.FromResult(LinksFor(b)),
                null, null, CancellationToken.None);
            Assert.Equal(2, calls);
            Assert.True(r.Links.ContainsKey("f0"));
        }

        /// <summary>
        /// A synchronization context that runs posted callbacks in order on one dedicated
        /// background thread. This lets a test check which thread ran each continuation.
        /// </summary>
        private sealed class SingleThreadContext : SynchronizationContext
        {
            private readonly BlockingCollection<(SendOrPostCallback, object)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();
            public readonly Thread Thread;
            public SingleThreadContext()
            {
                // The thread installs this context on itself before draining the queue. Awaits
                // inside the callbacks then capture the context and post back to this same thread.
                Thread = new Thread(() => { SetSynchronizationContext(this); foreach (var (d, state) in _queue.GetConsumingEnumerable()) d(state); }) { IsBackground = true };
                Thread.Start();
            }
            public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));
        }

        [Fact]
        public async Task RetriesAndLaterBatches_RunOnTheCallersContext()
        {
            var ctx = new SingleThreadContext();
            var threads = new List<int>();
            var started = new TaskCompletionSource<Task<LinkFetchResult>>();
            // FetchAsync is started from inside the context so that it captures the context. The
            // outer task receives FetchAsync's own task, which is why it is awaited twice below.
            ctx.Post(_ => started.SetResult(LinkFetchPipeline.FetchAsync(Targets(LinkFetchPipeline.BatchSize + 1), null, null,
                b =>
                {
                    threads.Add(Environment.CurrentManagedThreadId);
                    // The first call throws a transient error, which gives three calls in all: the
                    // failed first batch, its retry, and the one-target second batch.
                    return threads.Count == 1 ? throw new HttpRequestException("reset") : Task.FromResult(LinksFor(b));
                },
                null, null, CancellationToken.None)), null);
            var r = await await started.Task;
            Assert.Equal(3, threads.Count);
            // Every call, including the retry and the later batch, ran on the context's thread. So
            // the pipeline's awaits resume on the caller's context.
            Assert.All(threads, id => Assert.Equal(ctx.Thread.ManagedThreadId, id));
            Assert.Equal(LinkFetchPipeline.BatchSize + 1, r.Links.Count);
        }

        [Fact]
        public void Cache_DropsLinksAboutToExpire_AndInvalidated()
        {
            var cache = new LinkCache();
            // An expiry 30 seconds away counts as about to expire and is dropped on read, while
            // one an hour away is kept. c has no expiry, but it is gone after Invalidate.
            long soon = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30;
            long later = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
            cache.Put("a", "http://h/a?Expires=" + soon);
            cache.Put("b", "http://h/b?Expires=" + later);
            cache.Put("c", "http://h/c");
            cache.Invalidate("c");
            Assert.Null(cache.GetLink("a"));
            Assert.NotNull(cache.GetLink("b"));
            Assert.Null(cache.GetLink("c"));
        }

        /// <summary>
        /// The expiry is read as Unix seconds from an Expires or x-oss-expires query parameter. A
        /// non-numeric value, a missing parameter or a null URL gives null.
        /// </summary>
        [Theory]
        [InlineData("https://dl.example/f?Expires=1700000000&Signature=x", 1700000000L)]
        [InlineData("https://dl.example/f?x-oss-expires=1700000001", 1700000001L)]
        [InlineData("https://dl.example/f?expires=abc", null)]
        [InlineData("https://dl.example/f", null)]
        [InlineData(null, null)]
        public void ExpiresUnix_ReadsSignedUrlExpiry(string url, long? expected)
        {
            Assert.Equal(expected, LinkQuality.ExpiresUnix(url));
        }

        [Fact]
        public void FirstUsable_SkipsEmptyLinks()
        {
            // Null entries and links without a DownloadUrl are skipped, so y is picked. A null
            // list gives null.
            var picked = LinkPick.FirstUsable(new[] { null, new DownloadLink { Fid = "x" }, new DownloadLink { Fid = "y", DownloadUrl = "u" } });
            Assert.Equal("y", picked.Fid);
            Assert.Null(LinkPick.FirstUsable(null));
        }
    }
}
