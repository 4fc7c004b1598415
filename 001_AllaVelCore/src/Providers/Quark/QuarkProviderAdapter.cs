using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Providers.Shared;

namespace AllaVel.Providers.Quark
{
    /// <summary>把 QuarkClient（夸克 / UC）当作 IPanProvider 用；ownsClient 为 true 时随本对象一起释放。</summary>
    public sealed class QuarkProviderAdapter : IPanProvider
    {
        private readonly QuarkClient _client;
        private readonly bool _ownsClient;
        private string _nick;

        public QuarkProviderAdapter(QuarkClient client, bool ownsClient)
        {
            _client = client;
            _ownsClient = ownsClient;
        }

        public bool IsLoggedIn => !string.IsNullOrEmpty(_client.CookieStr);
        public string LastError => _client.LastError;
        public string AccountId => _client.AccountSig;
        public string AccountName => _nick;
        public string AvatarUrl => _client.AvatarUrl;

        public async Task<(bool valid, string nick)> ValidateAsync(CancellationToken ct = default)
        {
            var r = await _client.ValidateAsync().ConfigureAwait(false);
            if (r.valid) _nick = r.nick;
            return r;
        }

        public Task<IReadOnlyList<QuarkFileEntry>> ListOwnDirAsync(string fid)
        {
            return _client.ListDirAsync(fid);
        }

        public async Task<PanSpace> GetSpaceAsync()
        {
            var c = await _client.GetCapacityAsync().ConfigureAwait(false);
            return new PanSpace { Total = c.Total, Used = c.Used };
        }

        public Task DeleteFilesAsync(IList<string> fids)
        {
            return _client.DeleteAsync(fids);
        }

        public Task<List<DownloadLink>> GetOwnDownloadLinksAsync(List<PanFileEntry> files, CancellationToken ct)
        {
            return _client.GetDownloadAsync(files.Select(f => f.Fid), true, ct);
        }

        public async Task<List<DownloadLink>> GetShareDownloadLinksAsync(PanShareRef share, List<PanFileEntry> files, CancellationToken ct)
        {
            string stoken = await _client.GetStokenAsync(share.ShareId, share.Passcode).ConfigureAwait(false);
            return await _client.GetShareDownloadAsync(share.ShareId, stoken, files.Select(f => f.Fid).ToList(),
                files.Select(f => f.Token ?? "").ToList(), ct).ConfigureAwait(false);
        }

        public void Dispose()
        {
            if (_ownsClient) _client.Dispose();
        }
    }
}
