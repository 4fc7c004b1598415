/*
 * A static, lock-guarded log for the application that appends lines to one file through a
 * long-lived writer. Every public method swallows its own exceptions. Each append opens the writer
 * lazily, and every 200th append trims the file to a tail once it passes 4MB. A one-second timer
 * closes the writer after two idle seconds, so that the whole-file operations can get the file.
 * PurgeOldLogs first runs the day archiving, then deletes old or surplus archives. LoadTail reads
 * back only the last 2MB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace AllaVel
{
    /// <summary>
    /// 软件内置的实时日志存储。日志落到程序目录下的 AllaVel.log（与 settings.json 同一目录，
    /// 跟着程序走）。
    ///
    /// 设计原则：
    ///   - 失败静默（不能让日志影响主功能）
    ///   - 持久会话：常驻单一 StreamWriter（每行写完手动 Flush），
    ///     避免每行都重新 OpenAppend 的开销与潜在的“文件被占用”误报
    ///   - 空闲释放：超过 IdleReleaseAfter 没写入就关闭句柄，让 archive/cleanup 能拿到文件锁
    ///   - 跨日归档：AllaVel.log → 归档为 AllaVel-yyyyMMdd.log；超过大小上限则截成尾段
    ///   - 自动清理：保留最近 KeepFiles - 1 个归档 + 当前 AllaVel.log，并且整体不超过 KeepHours 小时，
    ///     超出的文件直接删除（防止日志文件无限膨胀）
    /// </summary>
    internal static class LogStore
    {
        // 大小上限：单文件 4MB，超过就截成尾段
        private const long MaxBytes = 4 * 1024 * 1024;
        // 读取时从尾部回看这么多行就够显示了（避免一次性把 4MB 全读进内存）
        public const int MaxRestoreLines = 2000;

        /// <summary>
        /// Every change to the writer fields, and every rename, trim or delete of the log, happens
        /// under this lock. FilePath also resolves under it.
        /// </summary>
        private static readonly object Gate = new object();

        private static string _path;
        /// <summary>
        /// This is set to true even when both path lookups fail. A null path then stays cached, and
        /// Append, LoadTail, Clear and the purge all return early.
        /// </summary>
        private static bool _pathResolved;

        // ==== 持久会话句柄 ====
        /// <summary>空闲多久关闭句柄，让 archive/cleanup 能拿到文件锁。</summary>
        private static readonly TimeSpan IdleReleaseAfter = TimeSpan.FromSeconds(2);
        /// <summary>
        /// The stream and writer are opened and closed as a pair. Only CloseWriterLocked and
        /// EnsureWriterLocked assign them.
        /// </summary>
        private static FileStream _writerStream;
        private static StreamWriter _writer;
        /// <summary>当前 _writer 绑定的文件路径；若目标路径改变则需要重开。</summary>
        private static string _writerPath;
        /// <summary>
        /// Stored in UTC. ReleaseIfIdle compares it against DateTime.UtcNow.
        /// </summary>
        private static DateTime _lastWriteUtc;
        /// <summary>
        /// Created on the first successful open and never replaced. It ticks every second whether
        /// or not a writer is open.
        /// </summary>
        private static Timer _idleTimer;
        // 保留小时数 / 最多几个文件（含当前 AllaVel.log 在内）
        private const int KeepHours = 24;
        /// <summary>
        /// This counts the current log file as well, so only KeepFiles - 1 archives are kept.
        /// </summary>
        private const int KeepFiles = 2;
        /// <summary>自上次检查以来写入了多少行，用来削峰：每 200 行才做一次 RollIfTooBig。</summary>
        private static int _linesSinceRoll;
        /// <summary>
        /// The counter runs across all Append calls, so the first size check happens on the 200th
        /// line after startup.
        /// </summary>
        private const int PerLineSizeCheckEveryLines = 200;

        /// <summary>关闭当前写入句柄（调用方需持有 Gate）。</summary>
        private static void CloseWriterLocked()
        {
            // When nothing is open this returns at once. ArchiveIfCrossedDay, RollIfTooBig and
            // Clear can therefore call it unconditionally.
            if (_writer == null && _writerStream == null) return;
            // The writer and the stream are disposed in separate try blocks, so a failure in one
            // still lets the other close.
            try { _writer?.Dispose(); } catch { }
            try { _writerStream?.Dispose(); } catch { }
            _writer = null;
            _writerStream = null;
            // Clearing the path makes the next EnsureWriterLocked open a fresh handle even for the
            // same file.
            _writerPath = null;
        }

        /// <summary>确保定时器在跑；空闲 IdleReleaseAfter 后关闭句柄。</summary>
        private static void EnsureIdleTimerLocked()
        {
            if (_idleTimer != null) return;
            try
            {
                // The callback runs on a thread-pool thread. That is why ReleaseIfIdle takes Gate
                // itself and does not assume the caller holds it.
                _idleTimer = new Timer(_ =>
                {
                    ReleaseIfIdle();
                }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
            catch { }
        }

        private static void ReleaseIfIdle()
        {
            try
            {
                lock (Gate)
                {
                    if (_writer == null) return;
                    // LastWrite 是 DateTime.UtcNow，时间差要用 UTC 算；避免本地时区变动导致误判
                    if (DateTime.UtcNow - _lastWriteUtc < IdleReleaseAfter) return;
                    // With a 1s tick and a 2s idle limit, the handle is released between about 2
                    // and 3 seconds after the last write.
                    CloseWriterLocked();
                }
            }
            catch { }
        }

        /// <summary>确保有可用的 StreamWriter，绑定到指定路径（已锁定）。</summary>
        private static bool EnsureWriterLocked(string path)
        {
            // The existing writer is reused only if it targets the same path. Paths that differ
            // only in letter case count as the same.
            if (_writer != null && string.Equals(_writerPath, path, StringComparison.OrdinalIgnoreCase))
                return true;
            CloseWriterLocked();
            try
            {
                // Append mode creates the file if it is missing. FileShare.ReadWrite lets LoadTail
                // and other readers open the file while this handle stays open.
                _writerStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                // UTF-8 without a byte-order mark, so reopening in append mode never writes a BOM
                // into the middle of the file.
                _writer = new StreamWriter(_writerStream, new UTF8Encoding(false));
                _writerPath = path;
                // The idle clock restarts at open, so the timer cannot close a handle that was
                // just opened and has not been written to yet.
                _lastWriteUtc = DateTime.UtcNow;
                EnsureIdleTimerLocked();
                return true;
            }
            catch
            {
                // This cleans up a half-opened state, for example a stream that opened but a
                // writer that failed. The caller then skips the line.
                CloseWriterLocked();
                return false;
            }
        }

        /// <summary>日志文件完整路径。优先放在 settings.json 同目录（跟着程序走）。
        /// 如果那边拿不到，就回退到 AppData\Local。</summary>
        public static string FilePath
        {
            get
            {
                // The fast path reads the cached result without the lock. Only the first
                // resolution takes Gate.
                if (_pathResolved) return _path;
                lock (Gate)
                {
                    if (_pathResolved) return _path;
                    try
                    {
                        // The log goes next to the file SettingsStore reports. If that lookup
                        // throws, the local app-data directory is used instead.
                        var settingsPath = SettingsStore.FilePath;
                        _path = Path.Combine(Path.GetDirectoryName(settingsPath), "AllaVel.log");
                    }
                    catch
                    {
                        try
                        {
                            _path = Path.Combine(AllaVel.Util.GetLocalAppDataDir(), "AllaVel.log");
                        }
                        catch { _path = null; }
                    }
                    _pathResolved = true;
                    return _path;
                }
            }
        }

        /// <summary>写入一行，末尾追加换行符。</summary>
        public static void Append(string line)
        {
            // Null or empty lines are dropped before any path lookup or locking.
            if (string.IsNullOrEmpty(line)) return;
            string path = FilePath;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                lock (Gate)
                {
                    // 削峰：每 PerLineSizeCheckEveryLines 行才看一次大小（而不是每行都查 FileInfo.Length），
                    // 避免每行都触发 I/O
                    if (++_linesSinceRoll >= PerLineSizeCheckEveryLines)
                    {
                        _linesSinceRoll = 0;
                        // This runs before EnsureWriterLocked. If the file is over 4MB,
                        // RollIfTooBig closes the writer and rewrites the file, and the call below
                        // reopens it in append mode. For example, at 5MB only the last 2MB is
                        // kept.
                        RollIfTooBig(path);
                    }

                    if (!EnsureWriterLocked(path)) return;
                    try
                    {
                        _writer.Write(line);
                        _writer.Write(Environment.NewLine);
                        // Each line is flushed right away, so other readers and a crash see every
                        // completed line.
                        _writer.Flush();
                        // The idle clock is updated only after a successful write.
                        _lastWriteUtc = DateTime.UtcNow;
                    }
                    catch
                    {
                        // 句柄可能在系统级被破坏（极少数），下一次调用会重开
                        CloseWriterLocked();
                    }
                }
            }
            catch
            {
                // 主动忽略：日志不影响功能
            }
        }

        /// <summary>
        /// 按日归档：若 AllaVel.log 已经是前一天（LastWriteTime 日期 &lt; Today）写入的，
        /// 则把它挪走并重命名为 AllaVel-yyyyMMdd.log（yyyyMMdd 取该文件末次写入的日期），
        /// 这样主 AllaVel.log 始终只保留「今天」的内容，归档文件名一眼就能看出它是哪一
        /// 天的快照。同日归档已存在时追加合并。
        /// </summary>
        public static void ArchiveIfCrossedDay()
        {
            try
            {
                string path = FilePath;
                // The existence check happens before the lock. The length and date are checked
                // again under Gate.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                lock (Gate)
                {
                    FileInfo fi;
                    try { fi = new FileInfo(path); }
                    catch { return; }
                    if (!fi.Exists || fi.Length == 0) return;
                    // The comparison uses local time. A file last written at any time today stays
                    // in place.
                    if (fi.LastWriteTime.Date >= DateTime.Today) return; // 仍是今天写的，留着
                    // The writer is closed first, so this process's own handle does not block the
                    // move or delete below.
                    CloseWriterLocked();
                    // The stamp comes from the file's last write date, not from today. A log last
                    // written yesterday is named after yesterday.
                    string stamp = fi.LastWriteTime.ToString("yyyyMMdd");
                    string dest = Path.Combine(Path.GetDirectoryName(path), "AllaVel-" + stamp + ".log");
                    try
                    {
                        if (File.Exists(dest))
                        {
                            // When an archive for that day already exists, a line break and the
                            // whole current log are appended to it, and then the main file is
                            // removed.
                            File.AppendAllText(dest, Environment.NewLine + File.ReadAllText(path));
                            File.Delete(path);
                        }
                        else
                        {
                            // The next Append recreates the main file, because the writer opens in
                            // append mode.
                            File.Move(path, dest);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>按日期归档 + 按时间+数量清理。
        /// 轻量 O(n)，n 为日志目录下匹配 AllaVel*.log 的文件数（通常 1-3 个）。</summary>
        public static void PurgeOldLogs()
        {
            // 先做按日归档：把「日期早于今天」的旧主日志重新命名为
            // AllaVel-yyyyMMdd.log，让每天的日志都有独立、可识别的快照。
            ArchiveIfCrossedDay();
            try
            {
                string currentFile = FilePath;   // 必须排除：正在写入的 AllaVel.log 不能删
                if (string.IsNullOrEmpty(currentFile)) return;
                var dir = Path.GetDirectoryName(currentFile);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

                // 1) 保留最近 24 小时内写过的文件：删除早于 now-24h 的
                DateTime cutoff = DateTime.Now.AddHours(-KeepHours);
                string[] files;
                // The pattern matches both the main log and the dated archives.
                try { files = Directory.GetFiles(dir, "AllaVel*.log"); }
                catch { return; }

                int deleted = 0;
                var keptArchives = new List<FileInfo>();
                foreach (var f in files)
                {
                    try
                    {
                        // The pattern AllaVel*.log also matches the main file; it is never
                        // deleted here.
                        if (string.Equals(f, currentFile, StringComparison.OrdinalIgnoreCase))
                            continue;
                        var info = new FileInfo(f);
                        if (!info.Exists) continue;
                        // The cutoff is 24 hours before now in local time. An archive last written
                        // 30 hours ago is deleted. One written 10 hours ago is kept for the count
                        // check.
                        if (info.LastWriteTime < cutoff)
                        {
                            info.Delete();
                            deleted++;
                        }
                        else
                        {
                            // Only files still under 24 hours old are counted against the archive
                            // limit.
                            keptArchives.Add(info);
                        }
                    }
                    catch { }
                }

                // 2) 归档数量上限：超出的按时间倒序只留最近的几个，其余删除
                try
                {
                    // With KeepFiles = 2 this is 1: only the newest archive survives, next to the
                    // current AllaVel.log.
                    int maxArchives = Math.Max(0, KeepFiles - 1); // -1 是因为还有当前 AllaVel.log
                    if (keptArchives.Count > maxArchives)
                    {
                        // Sorted newest first, so deleting from index maxArchives onward removes
                        // the oldest. With three recent archives and a limit of 1, indices 1 and 2
                        // are deleted.
                        keptArchives.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
                        for (int i = maxArchives; i < keptArchives.Count; i++)
                        {
                            try { keptArchives[i].Delete(); deleted++; }
                            catch { }
                        }
                    }
                }
                catch { }

                if (deleted > 0)
                {
                    // The report is written through Append, which reopens the writer. That happens
                    // after any archive move, so the line lands in today's file.
                    try { Append("[日志] 已清理 " + deleted + " 个过期日志文件（保留最近 " + KeepHours + " 小时、最多 " + KeepFiles + " 份）"); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>若文件超过上限，重写为尾段，
        /// 不创建 .log.1 备份——把体积控制在 MaxBytes 以内。
        /// 本方法为纯文件操作：调用方应已持有 Gate。</summary>
        private static void RollIfTooBig(string path)
        {
            try
            {
                var info = new FileInfo(path);
                // Files up to and including 4MB are left as they are.
                if (!info.Exists || info.Length <= MaxBytes) return;

                // 读取最后约 2MB 的末尾段，再重写主文件（不写 .log.1）。
                CloseWriterLocked();
                long keepBytes = 2L * 1024 * 1024;
                // This is always positive here, because the length is over 4MB and only 2MB is
                // kept. For example, at 5MB reading starts at 3MB.
                long seekPos = info.Length - keepBytes;
                byte[] tail;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Seek(seekPos, SeekOrigin.Begin);
                    tail = new byte[keepBytes];
                    int read = 0, r;
                    // A single Read may return fewer bytes than asked for, so it loops until the
                    // buffer is full or the stream ends. The array is shrunk if the file got
                    // shorter.
                    while (read < tail.Length && (r = fs.Read(tail, read, tail.Length - read)) > 0)
                        read += r;
                    if (read < tail.Length)
                        Array.Resize(ref tail, read);
                }

                // 把尾段从第一个换行符之后开始写，丢弃被切断的那行。
                int skipTo = 0;
                while (skipTo < tail.Length && tail[skipTo] != '\n') skipTo++;
                // This skips past the newline itself. If the tail has no newline, skipTo equals
                // the length and nothing is written.
                if (skipTo < tail.Length) skipTo++;

                // FileMode.Create truncates the file, so it ends up holding only the tail, minus
                // the partial first line.
                using (var outFs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    outFs.Write(tail, skipTo, tail.Length - skipTo);
                }
            }
            catch
            {
            }
        }

        /// <summary>读取 AllaVel.log 尾部（最多 2MB），从中回看 maxLines 行
        /// 返回（按时间先后顺序）。文件不存在或读取失败返回空列表。</summary>
        public static List<string> LoadTail(int maxLines)
        {
            var result = new List<string>();
            string path = FilePath;
            if (string.IsNullOrEmpty(path)) return result;
            try
            {
                if (!File.Exists(path)) return result;
                // A zero or negative request falls back to 2000 lines.
                if (maxLines <= 0) maxLines = MaxRestoreLines;

                // 避免一次性读完 4MB；只读尾部 2MB 再切成行
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long len = fs.Length;
                    long readLen = Math.Min(2L * 1024 * 1024, len);
                    // For a 3MB file this reads from 1MB to the end. For a 500KB file start is 0
                    // and the whole file is read.
                    long start = Math.Max(0, len - readLen);
                    fs.Seek(start, SeekOrigin.Begin);
                    byte[] buf = new byte[len - start];
                    int read = 0;
                    int r;
                    while (read < buf.Length && (r = fs.Read(buf, read, buf.Length - read)) > 0)
                        read += r;
                    // Only the bytes actually read are decoded. A character split at the start
                    // point falls into the first line, which is dropped below.
                    string text = Encoding.UTF8.GetString(buf, 0, read);
                    // 如果不是从文件开头读的（start>0），第一行很可能被截断，丢掉它
                    if (start > 0)
                    {
                        int first = text.IndexOf('\n');
                        text = first >= 0 ? text.Substring(first + 1) : string.Empty;
                    }
                    // Both CRLF and bare LF are treated as line ends. A trailing newline leaves an
                    // empty last element.
                    var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                    // The window of maxLines is taken before blank lines are filtered out. Blank
                    // lines inside it count toward the limit but are not returned.
                    int from = Math.Max(0, lines.Length - maxLines);
                    for (int i = from; i < lines.Length; i++)
                    {
                        if (lines[i].Length > 0) result.Add(lines[i]);
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>删除日志文件。</summary>
        public static void Clear()
        {
            string path = FilePath;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                lock (Gate)
                {
                    // The open handle is closed before the delete. The next Append starts a new
                    // empty file.
                    CloseWriterLocked();
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            catch { }
        }
    }
}
