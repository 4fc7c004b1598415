// STAND-IN release feed: answers the "latest release" request of the app's update check
// (GET /api.github.com/repos/{owner}/{repo}/releases/latest) from releases a test publishes.
// It is not the real service. No published release gives 404, as the real feed does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace AllaVel.Stubs
{
    public sealed partial class StandInServer
    {
        public sealed class FeedAsset
        {
            public string Name;
            public long Size;
            public string Url;
        }

        public sealed class FeedRelease
        {
            public string Tag;
            public string Name;
            public string Body;
            public DateTimeOffset PublishedAt = DateTimeOffset.UtcNow;
            public List<FeedAsset> Assets = new List<FeedAsset>();
        }

        /// <summary>Releases by "owner/repo", newest last.</summary>
        public ConcurrentDictionary<string, List<FeedRelease>> Releases { get; } = new ConcurrentDictionary<string, List<FeedRelease>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Number of "latest release" requests served (any repo).</summary>
        public int ReleaseFeedRequests;

        /// <summary>Publishes a release whose one asset is served by the download host.</summary>
        public FeedRelease PublishRelease(string repo, string tag, string body, string assetName, byte[] assetData)
        {
            var rel = new FeedRelease { Tag = tag, Name = tag, Body = body };
            if (assetName != null)
                rel.Assets.Add(new FeedAsset { Name = assetName, Size = assetData.LongLength, Url = Publish(assetName, assetData) });
            var list = Releases.GetOrAdd(repo, _ => new List<FeedRelease>());
            lock (list) list.Add(rel);
            return rel;
        }

        partial void MapReleaseFeed(WebApplication app)
        {
            app.MapGet("/api.github.com/repos/{owner}/{repo}/releases/latest", (string owner, string repo) =>
            {
                System.Threading.Interlocked.Increment(ref ReleaseFeedRequests);
                FeedRelease rel = null;
                if (Releases.TryGetValue(owner + "/" + repo, out var list))
                    lock (list) rel = list.Count > 0 ? list[list.Count - 1] : null;
                if (rel == null) return Results.Json(new Dictionary<string, object> { ["message"] = "Not Found" }, statusCode: 404);
                var assets = new List<Dictionary<string, object>>();
                foreach (var a in rel.Assets)
                    assets.Add(new Dictionary<string, object> { ["name"] = a.Name, ["size"] = a.Size, ["browser_download_url"] = a.Url });
                return Results.Json(new Dictionary<string, object>
                {
                    ["tag_name"] = rel.Tag,
                    ["name"] = rel.Name,
                    ["body"] = rel.Body,
                    ["html_url"] = "https://github.com/" + owner + "/" + repo + "/releases/tag/" + rel.Tag,
                    ["published_at"] = rel.PublishedAt.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ["assets"] = assets,
                });
            });
        }
    }
}
