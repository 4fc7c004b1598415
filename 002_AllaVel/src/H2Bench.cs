/*
 * Runs a command-line throughput test against a share's download link. TryRun claims the switch,
 * and RunAsync signs in with the primary account, finds a file and gets a direct link, either from
 * the account's own largest file or by saving the shared file. It then runs four timed phases in
 * turn. Each phase starts many workers that claim 4 MiB Range slices from one shared cursor in
 * PhaseCounters and add received bytes atomically, while a sampler counts open port-443
 * connections. Every line goes through Append, which serializes writes to the report file and the
 * log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Core.Models;
using AllaVel.Core.Support;
using AllaVel.DownloadEngine.Transport;
using AllaVel.Providers.Quark;

namespace AllaVel
{
    // --h2bench <pwdId> [passcode] [秒数] [probe] : 对分享文件的直链做 HTTP/1.1 与 HTTP/2 多路测速,
    // 每路按定长分片发 Range 请求, 字节数在进程内合计。结果写入日志目录下的 h2bench-report.txt。
    internal static class H2Bench
    {
        /// <summary>
        /// Compared case-insensitively against the first argument; any other first argument makes
        /// TryRun return false without touching anything.
        /// </summary>
        private const string Switch = "--h2bench";
        /// <summary>
        /// Each Range request covers this many bytes (4194304), so a slice starting at 0 asks for
        /// bytes=0-4194303.
        /// </summary>
        private const int SliceBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Stays null when the log directory can't be found; appends to the report then fail, and
        /// the line still reaches the log.
        /// </summary>
        private static string _reportPath;
        // 写报告加锁: 各工作任务会并发写报告。
        private static readonly object _reportLock = new object();

        /// <summary>
        /// Returns false unless the first argument is the switch. Otherwise it deletes any old
        /// report, blocks until the whole run ends, turns an escaped exception into a FATAL report
        /// line, and returns true even when the run failed.
        /// </summary>
        public static bool TryRun(string[] args)
        {
            if (args == null || args.Length == 0) return false;
            if (!string.Equals(args[0], Switch, StringComparison.OrdinalIgnoreCase)) return false;
            try { FileLog.Write(LogLevel.Warn, "[h2bench] args=" + string.Join("|", args)); } catch { }
            string dir = null;
            try { dir = global::System.IO.Path.GetDirectoryName(LogStore.FilePath); } catch { }
            if (!string.IsNullOrEmpty(dir)) _reportPath = global::System.IO.Path.Combine(dir, "h2bench-report.txt");
            try { global::System.IO.File.Delete(_reportPath); } catch { }
            // The async body runs on the thread pool while the calling thread waits synchronously
            // for it.
            try { Task.Run(() => RunAsync(args)).GetAwaiter().GetResult(); }
            catch (Exception ex) { Append("FATAL " + ex.GetType().Name + ": " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Holding one lock over both the file append and the log write keeps lines from concurrent
        /// workers whole and in the same order in both places.
        /// </summary>
        private static void Append(string line)
        {
            lock (_reportLock)
            {
                try { File.AppendAllText(_reportPath, line + Environment.NewLine, Encoding.UTF8); }
                catch (Exception ex)
                {
                    // 必须让失败可见, 否则探针的结论会静默消失 (但不能影响主界面体验)。
                    try { FileLog.Write(LogLevel.Warn, "[h2bench] 写报告失败: " + ex.GetType().Name + " " + ex.Message + " path=" + _reportPath); } catch { }
                }
                try { FileLog.Write(LogLevel.Warn, "[h2bench] " + line); } catch { }
            }
        }

        /// <summary>
        /// Arguments after the switch are pwdId, passcode, seconds and the word probe. Each early
        /// exit writes a single marker line such as NO_PWD_ID or NO_LINK and returns.
        /// </summary>
        private static async Task RunAsync(string[] args)
        {
            string pwdId = args.Length > 1 ? args[1] : "";
            string passcode = args.Length > 2 ? args[2] : "";
            int seconds = 8;
            // Text that doesn't parse leaves seconds at 0, and anything below 3 is raised, so
            // "abc" or "1" both give 3-second phases.
            if (args.Length > 3) { int.TryParse(args[3], out seconds); }
            if (seconds < 3) seconds = 3;
            if (string.IsNullOrEmpty(pwdId)) { Append("NO_PWD_ID"); return; }

            AccountProfile acc = AccountStore.GetPrimary(0);
            if (acc == null || string.IsNullOrEmpty(acc.Cookie)) { Append("NO_ACCOUNT 需要在设置里登录过夸克"); return; }
            Append("account=" + acc.DisplayName + " slice=" + (SliceBytes / 1024).ToString() + "KB secs=" + seconds.ToString());

            string cookie = acc.Cookie;
            var cli = new QuarkClient(acc.Cookie);
            // A failed or invalid validation is only reported; the run goes on either way.
            try { var v = await cli.ValidateAsync().ConfigureAwait(false); Append("accountValid=" + v.Item1.ToString() + " nick=" + v.Item2); }
            catch (Exception ex) { Append("accountValid=ERR " + ex.GetType().Name); }
            // The token from this call is needed by every later share listing and by the save.
            string stoken = await cli.GetStokenAsync(pwdId, passcode).ConfigureAwait(false);
            Append("stoken=ok");

            // 先在分享里找一个文件 (最多下探 6 层子目录)。
            QuarkFileEntry target = null;
            string folderFid = "0";
            // Only the first subfolder of each level is entered, stopping at the first file with a
            // positive size; sibling folders are never visited.
            for (int depth = 0; depth < 6 && target == null; depth++)
            {
                var entries = await cli.ShareDetailAsync(pwdId, stoken, folderFid).ConfigureAwait(false);
                if (entries == null || entries.Count == 0) break;
                target = entries.FirstOrDefault(x => !x.IsDir && x.Size > 0);
                if (target != null) break;
                var sub = entries.FirstOrDefault(x => x.IsDir);
                if (sub == null) break;
                folderFid = sub.Fid;
            }
            if (target == null) { Append("NO_FILE 分享里没找到可下载的文件"); return; }
            Append("file=" + target.Name + " size=" + target.Size.ToString());

            // 直链由自己网盘里的文件换取。
            List<DownloadLink> links = null;
            string via = "share";
            // 先看自己网盘里有没有大文件 —— 有则无需转存。
            var ownFiles = new List<QuarkFileEntry>();
            try
            {
                var rootItems = await cli.ListDirAsync("0", 3).ConfigureAwait(false);
                Append("rootCount=" + (rootItems == null ? -1 : rootItems.Count).ToString());
                int shown = 0;
                // All root entries are checked but only the first 10 are logged. Files over 20 MiB
                // (20971520 bytes) can be tested without saving anything. A null listing throws
                // here and is reported as listOwn=ERR, leaving ownFiles empty.
                foreach (var it in rootItems) { if (shown++ < 10) Append("  entry " + (it.IsDir ? "[dir] " : "") + it.Name + " size=" + it.Size.ToString()); if (!it.IsDir && it.Size > 20 * 1024 * 1024) ownFiles.Add(it); }
            }
            catch (Exception ex) { Append("listOwn=ERR " + ex.GetType().Name); }
            if (ownFiles.Count > 0)
            {
                // 取最大的文件测。
                ownFiles.Sort((a, b) => b.Size.CompareTo(a.Size));
                var own = ownFiles[0];
                Append("ownFile=" + own.Name + " size=" + own.Size.ToString());
                via = "own";
                links = await cli.GetDownloadAsync(new[] { own.Fid }, true).ConfigureAwait(false);
            }
            else
            {
                // 自己网盘里没有大文件 → 转存到临时目录, 用保存产生的真实文件 fid 换直链。
                string tmpFid = null;
                try { tmpFid = await cli.PathFidAsync("/AllaVelBenchTmp").ConfigureAwait(false); if (string.IsNullOrEmpty(tmpFid)) tmpFid = await cli.MkdirAsync("/AllaVelBenchTmp").ConfigureAwait(false); } catch { }
                // If the folder can be neither found nor created, the save targets the same "0"
                // fid used for the top-level listing.
                if (string.IsNullOrEmpty(tmpFid)) tmpFid = "0";
                var saveFids = await cli.SaveShareAndGetFidsAsync(new[] { target.Fid }, new[] { target.Token ?? "" }, tmpFid, pwdId, stoken).ConfigureAwait(false);
                if (saveFids == null || saveFids.Count == 0) { Append("NO_SAVE 转存失败"); return; }
                via = "saved";
                links = await cli.GetDownloadAsync(saveFids, false).ConfigureAwait(false);
            }
            // The first candidate with a non-empty URL is the one measured; the loop below only
            // logs all candidates.
            DownloadLink link = links == null ? null : links.FirstOrDefault(l => !string.IsNullOrEmpty(l.DownloadUrl));
            if (links != null)
            {
                int k = 0;
                foreach (var l in links) if (!string.IsNullOrEmpty(l.DownloadUrl)) Append("  候选[" + (k++).ToString() + "] host=" + new Uri(l.DownloadUrl).Host + " len=" + l.DownloadUrl.Length.ToString() + " name=" + l.Name);
                Append("候选总数=" + (links == null ? 0 : links.Count).ToString());
            }
            if (link == null) { Append("NO_LINK 取直链失败"); return; }

            // The fifth argument must be exactly "probe" (case-sensitive) to stop once a link is
            // obtained.
            if (args.Length > 4 && string.Equals(args[4], "probe", StringComparison.Ordinal))
            {
                // 只验证能取到直链, 不跑测速阶段。
                Append("DONE");
                return;
            }

            // Only the length of this refreshed string is reported; the phases below send
            // acc.Cookie.
            cookie = cli.CookieStr;
            Append("cookieLen=" + (cookie == null ? 0 : cookie.Length).ToString());
            PanClientProfile.Profile profile = PanClientProfile.For(PanKind.Quark);
            Append("link=ok via=" + via + " host=" + new Uri(link.DownloadUrl).Host);
            // Writes the chosen URL to link.tmp beside the executable; any failure is ignored.
            try { File.WriteAllText(global::System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "link.tmp"), link.DownloadUrl); } catch { }

            // The resolved addresses let CountConnections count only sockets to the download host.
            // If resolution fails the set stays empty and every port-443 connection is counted.
            HashSet<string> ips = new HashSet<string>();
            try { foreach (var ip in Dns.GetHostAddresses(new Uri(link.DownloadUrl).Host)) ips.Add(ip.ToString()); }
            catch (Exception ex) { Append("dns=ERR " + ex.GetType().Name); }

            // Phases run one after another in this order, each with fresh counters: h1 with 512
            // and then 128 workers, and h2 with 128 streams on one client and then 4 × 128 = 512
            // streams over four clients.
            Phase[] phases = new Phase[]
            {
                new Phase { Name = "h1-c512", Mode = "h1", Workers = 512 },
                new Phase { Name = "h1-c128", Mode = "h1", Workers = 128 },
                new Phase { Name = "h2-1x128", Mode = "h2", Clients = 1, Streams = 128 },
                new Phase { Name = "h2-4x128", Mode = "h2", Clients = 4, Streams = 128 },
            };
            foreach (var p in phases)
            {
                var r = await RunPhaseAsync(p, link.DownloadUrl, link.Size, acc.Cookie, profile, seconds, ips).ConfigureAwait(false);
                Append(string.Format("RESULT phase={0} MBps={1:F2} bytes={2} secs={3:F2} conns={4} errs={5} ver={6} status={7}",
                    p.Name, r.MegaBytesPerSecond, r.Bytes, r.Seconds, r.MaxConnections, r.Errors, r.Version, r.Status));
            }
            Append("DONE");
        }

        /// <summary>
        /// Workers is read only in h1 mode; Clients and Streams only in h2 mode.
        /// </summary>
        private sealed class Phase
        {
            public string Name;
            public string Mode;
            public int Workers;
            public int Clients = 1;
            public int Streams = 128;
        }

        private sealed class PhaseResult
        {
            public long Bytes;
            public double Seconds;
            public int MaxConnections;
            public int Errors;
            /// <summary>
            /// For example, 104857600 bytes over 8 s gives 100 / 8 = 12.5.
            /// </summary>
            public double MegaBytesPerSecond
            {
                get { return Seconds > 0 ? (Bytes / 1048576.0) / Seconds : 0; }
            }
            public string Version = "";
            public int Status = 200;
        }

        /// <summary>
        /// One instance is shared by every worker of a phase. Cursor, Bytes, Errors, BadStatus and
        /// Status change only through Interlocked, while Version is a plain write.
        /// </summary>
        private sealed class PhaseCounters
        {
            public long Cursor;
            /// <summary>The file's size, where the cursor wraps back to 0.</summary>
            public long Size;
            public long Bytes;
            public int Errors;
            /// <summary>
            /// Counts h2 replies other than 200 or 206, which limits their logging to the first
            /// three; it isn't copied into the result.
            /// </summary>
            public int BadStatus;
            /// <summary>
            /// Starts at 200 and changes at most once, to the first other status a worker stores.
            /// </summary>
            public int Status = 200;
            public string Version = "";
        }

        /// <summary>
        /// Starts all workers and the sampler, sleeps for the given seconds, cancels, then waits up
        /// to 10 s for workers and up to 2 s for the sampler before disposing the h2 clients.
        /// Seconds comes from a stopwatch stopped at cancel, so that wait isn't counted.
        /// </summary>
        private static async Task<PhaseResult> RunPhaseAsync(Phase phase, string url, long size, string cookie, PanClientProfile.Profile profile, int seconds, HashSet<string> ips)
        {
            Dictionary<string, string> extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            PanClientProfile.ApplyHeaders(PanKind.Quark, extra);
            // Cookie is taken out because each worker sets it from the cookie argument; Accept is
            // dropped from the extras as well.
            extra.Remove("Cookie"); extra.Remove("Accept");
            Append("extraHeaders=" + string.Join(",", extra.Keys));
            CancellationTokenSource cts = new CancellationTokenSource();
            PhaseCounters counters = new PhaseCounters { Size = size };
            // h1 responses never report a version here, so it is fixed; h2 takes it from each
            // response.
            if (phase.Mode == "h1") counters.Version = "1.1";

            var tasks = new List<Task>();
            HttpClient[] clients = null;
            if (phase.Mode == "h1")
            {
                // Each h1 worker passes the phase's total worker count as its connection limit.
                for (int i = 0; i < phase.Workers; i++)
                    tasks.Add(Task.Run(() => H1WorkerAsync(url, profile, cookie, phase.Workers, extra, cts, counters)));
            }
            else
            {
                clients = new HttpClient[Math.Max(1, phase.Clients)];
                for (int i = 0; i < clients.Length; i++)
                {
                    var wh = new WinHttpHandler();
                    // With decompression off, counted bytes are the response body as sent.
                    wh.AutomaticDecompression = DecompressionMethods.None;
                    wh.ReceiveDataTimeout = TimeSpan.FromSeconds(20);
                    wh.SendTimeout = TimeSpan.FromSeconds(20);
                    clients[i] = new HttpClient(wh);
                    clients[i].Timeout = TimeSpan.FromSeconds(30);
                }
                int perClient = Math.Max(1, phase.Streams);
                for (int c = 0; c < clients.Length; c++)
                {
                    // Declared inside the loop, so each batch of stream tasks captures its own
                    // client.
                    HttpClient client = clients[c];
                    for (int s = 0; s < perClient; s++)
                        tasks.Add(Task.Run(async () => await H2WorkerAsync(client, url, profile, cookie, extra, cts, counters).ConfigureAwait(false)));
                }
            }

            // Written only by the sampler and read after the sampler ends or after the 2 s wait.
            int maxConns = 0;
            var sampler = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    int c = CountConnections(ips);
                    if (c > maxConns) maxConns = c;
                    try { await Task.Delay(250).ConfigureAwait(false); } catch { }
                }
            });

            Stopwatch sw = Stopwatch.StartNew();
            await Task.Delay(TimeSpan.FromSeconds(seconds)).ConfigureAwait(false);
            cts.Cancel();
            sw.Stop();
            try { await Task.WhenAny(Task.WhenAll(tasks), Task.Delay(10000)).ConfigureAwait(false); } catch { }
            await Task.WhenAny(sampler, Task.Delay(2000)).ConfigureAwait(false);
            if (clients != null) foreach (var c in clients) { try { c.Dispose(); } catch { } }

            PhaseResult result = new PhaseResult();
            result.Bytes = Interlocked.Read(ref counters.Bytes);
            result.Seconds = sw.Elapsed.TotalSeconds;
            result.Errors = counters.Errors;
            result.MaxConnections = maxConns;
            result.Version = counters.Version;
            result.Status = counters.Status;
            return result;
        }

        /// <summary>
        /// Loops until cancellation: it claims a slice, opens it through the shared chunk transport
        /// and drains it into a 64 KiB buffer, adding each read to the byte total. Exceptions
        /// raised after cancel are ignored. Others count as errors, and only the first three per
        /// phase are logged.
        /// </summary>
        private static async Task H1WorkerAsync(string url, PanClientProfile.Profile profile, string cookie, int conc, Dictionary<string, string> extra, CancellationTokenSource cts, PhaseCounters counters)
        {
            byte[] buf = new byte[65536];
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // Claims are unique across all workers of the phase until the file is covered,
                    // and then start again from 0.
                    long start = NextStart(ref counters.Cursor, counters.Size);
                    var req = new ChunkRequest { Url = url, Start = start, End = start + SliceBytes - 1, UserAgent = profile.DownloadUserAgent, Referer = profile.Referer, Origin = profile.Origin, Cookie = cookie, ConnectionLimit = conc, TimeoutMs = 20000, ExtraHeaders = extra };
                    using (var resp = await HttpChunkTransport.Instance.OpenAsync(req, cts.Token).ConfigureAwait(false))
                    {
                        // A 206 reply to the Range request replaces the initial 200 once; later
                        // statuses leave it alone.
                        Interlocked.CompareExchange(ref counters.Status, resp.StatusCode, 200);
                        int n;
                        while (!cts.IsCancellationRequested && (n = await resp.Stream.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false)) > 0)
                            Interlocked.Add(ref counters.Bytes, n);
                    }
                }
                catch (Exception ex) { if (!cts.IsCancellationRequested && Interlocked.Increment(ref counters.Errors) <= 3) Append("h1err " + ex.GetType().Name + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Same loop as the h1 worker, but it builds the request itself, asks for HTTP/2, and reads
        /// only the headers before streaming the body.
        /// </summary>
        private static async Task H2WorkerAsync(HttpClient client, string url, PanClientProfile.Profile profile, string cookie, Dictionary<string, string> extra, CancellationTokenSource cts, PhaseCounters counters)
        {
            byte[] buf = new byte[65536];
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    long start = NextStart(ref counters.Cursor, counters.Size);
                    HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Version = new Version(2, 0);
                    // The end is inclusive, so start 4194304 asks for bytes=4194304-8388607.
                    req.Headers.TryAddWithoutValidation("Range", "bytes=" + start.ToString() + "-" + (start + SliceBytes - 1L).ToString());
                    req.Headers.TryAddWithoutValidation("User-Agent", profile.DownloadUserAgent);
                    if (!string.IsNullOrEmpty(profile.Referer)) req.Headers.TryAddWithoutValidation("Referer", profile.Referer);
                    if (!string.IsNullOrEmpty(profile.Origin)) req.Headers.TryAddWithoutValidation("Origin", profile.Origin);
                    if (!string.IsNullOrEmpty(cookie)) req.Headers.TryAddWithoutValidation("Cookie", cookie);
                    foreach (var e in extra) if (!string.Equals(e.Key, "Cookie", StringComparison.OrdinalIgnoreCase)) req.Headers.TryAddWithoutValidation(e.Key, e.Value);
                    using (var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                    {
                        int sc = (int)resp.StatusCode;
                        // Any other status skips the body and moves on to the next slice without
                        // counting an error. Only the first three are logged, with at most 140
                        // characters of body and line breaks flattened to spaces.
                        if (sc != 206 && sc != 200)
                        {
                            if (Interlocked.Increment(ref counters.BadStatus) <= 3)
                            {
                                string body = "";
                                try { body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); if (body.Length > 140) body = body.Substring(0, 140); }
                                catch (Exception e) { body = "<读取失败:" + e.GetType().Name + ">"; }
                                body = body.Replace('\r', ' ').Replace('\n', ' ');
                                Append("h2bad status=" + sc.ToString() + " range=" + start.ToString() + " body=" + body);
                            }
                            continue;
                        }
                        Interlocked.CompareExchange(ref counters.Status, sc, 200);
                        // Every successful worker overwrites it, so the result shows the version
                        // of the last response recorded.
                        counters.Version = resp.Version.ToString();
                        using (Stream st = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            int n;
                            while (!cts.IsCancellationRequested && (n = await st.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false)) > 0)
                                Interlocked.Add(ref counters.Bytes, n);
                        }
                    }
                }
                catch (Exception ex) { if (!cts.IsCancellationRequested && Interlocked.Increment(ref counters.Errors) <= 3) Append("h2err " + ex.GetType().Name + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Atomically reserves one slice by moving the cursor 4 MiB and returning the old value, so
        /// successive calls get 0, 4194304, 8388608, wrapping at the file size when it is known.
        /// </summary>
        private static long NextStart(ref long cursor, long size)
        {
            long start = Interlocked.Add(ref cursor, SliceBytes) - SliceBytes;
            // With a 10485760-byte file the fourth claim is 12582912, which wraps to 2097152. With
            // a size of 0 or less the offset keeps growing.
            return size > 0 ? start % size : start;
        }

        /// <summary>
        /// Counts established or connecting TCP connections to remote port 443. When addresses were
        /// resolved, only those addresses count. Any failure to read the connection table yields 0.
        /// </summary>
        private static int CountConnections(HashSet<string> ips)
        {
            try
            {
                int count = 0;
                foreach (var c in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
                {
                    if (c.RemoteEndPoint == null || c.RemoteEndPoint.Port != 443) continue;
                    if (ips.Count > 0 && !ips.Contains(c.RemoteEndPoint.Address.ToString())) continue;
                    if (c.State == TcpState.Established || c.State == TcpState.SynSent) count++;
                }
                return count;
            }
            catch { return 0; }
        }
    }
}
