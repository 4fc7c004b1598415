/*
 * Persists download resume state as line-oriented key/value text, one file per key at the key plus
 * ".geziresume". Save builds the text in memory, appends a CRC-32 line computed over the UTF-8
 * body bytes, writes everything to a uniquely named temp file with write-through, then replaces or
 * moves it onto the real path. Load reverses this and returns null instead of throwing on a read
 * error, CRC mismatch, wrong header or version, malformed line or chunk, or a state that IsUsable
 * rejects. Save failures are swallowed after being reported through LogSink. The public async
 * methods only run the synchronous cores on the thread pool with the caller's cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AllaVel.DownloadEngine.Resume
{
    /// <summary>
    /// 键值行格式的续传状态持久化器（v1 格式），也是续传状态的法定格式。
    /// 内容形如：
    /// <code>
    /// GZRESUME 1
    /// total 123456
    /// validator &lt;base64&gt;
    /// sourcekey &lt;base64&gt;
    /// saved &lt;ticks&gt;
    /// diag &lt;base64&gt;
    /// chunk start end position
    /// chunk ...
    /// crc &lt;8 位小写 hex&gt;
    /// </code>
    /// 与 .geziresume 文件格式一致。
    /// </summary>
    public sealed class FileResumeStore : IResumeStore
    {
        /// <summary>
        /// Header token: it must be the first word of the first line, or LoadCore returns null.
        /// </summary>
        private const string Magic = "GZRESUME";
        private const string Extension = ".geziresume";

        /// <summary>
        /// Shared instance; the class keeps no per-instance state, only the static LogSink.
        /// </summary>
        public static readonly FileResumeStore Instance = new FileResumeStore();

        /// <summary>失败诊断输出（状态文件读不动 / 写不出去）。设置一次即可，进程级生效。</summary>
        public static Action<string> LogSink { get; set; }

        /// <summary>
        /// The sink is read into a local once, so a concurrent reset to null cannot cause a null
        /// call, and any exception from the sink is swallowed so reporting can never break a load
        /// or save.
        /// </summary>
        private static void Report(string msg)
        {
            try
            {
                Action<string> sink = LogSink;
                if (sink != null) sink(msg);
            }
            catch { }
        }

        public string Name { get { return "file"; } }

        /// <summary>
        /// Load, Save and Clear all derive the path this way, e.g. key "C:\dl\a.zip" gives
        /// "C:\dl\a.zip.geziresume".
        /// </summary>
        public static string StatePathOf(string key)
        {
            return key + Extension;
        }

        public Task<ResumeState> LoadAsync(string key, CancellationToken cancel)
        {
            // Passing cancel to Task.Run as well means an already-cancelled token yields a
            // cancelled task without LoadCore running at all.
            return Task.Run(() => LoadCore(key, cancel), cancel);
        }

        public Task SaveAsync(string key, ResumeState state, CancellationToken cancel)
        {
            return Task.Run(() => { SaveCore(key, state, cancel); }, cancel);
        }

        public Task ClearAsync(string key, CancellationToken cancel)
        {
            return Task.Run(() =>
            {
                // Covers cancellation that arrives after scheduling but before the delegate runs;
                // once deletion starts it is not interrupted.
                cancel.ThrowIfCancellationRequested();
                TryDelete(StatePathOf(key));
            }, cancel);
        }

        /// <summary>
        /// Cancellation is the only way this throws; every other problem found below makes it
        /// return null, which callers treat as "start the download over".
        /// </summary>
        private static ResumeState LoadCore(string key, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            string path = StatePathOf(key);
            // A missing file is the normal "nothing to resume" case, so it is not reported.
            if (!File.Exists(path)) return null;

            string content;
            try
            {
                content = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // 状态文件被占用/权限不够：按"没有可用状态"重新下载。
                Report("续传文件读不动，按重新下载处理：" + ex.GetType().Name + " " + ex.Message);
                return null;
            }

            // 校验块：内容末尾带一行 `crc <小写hex>`，是对此前整段字节的 CRC32
            // （编码为写入格式 UTF-8、无 BOM），覆盖每一行。它是可选行：没有它的
            // 旧文件只靠结构校验，写出来的新文件总是带它。
            int bodyLength = FindTrailingCrc(content, out string declaredCrc);
            // -1 means there is no trailing crc line, so only the structural checks below apply.
            if (bodyLength >= 0)
            {
                // Everything SaveCore writes is ASCII (tags, digits, base64), so re-encoding the
                // decoded text reproduces the exact bytes that were hashed.
                byte[] bodyBytes = new UTF8Encoding(false).GetBytes(content.Substring(0, bodyLength));
                string actualCrc = Crc32.Of(bodyBytes, bodyBytes.Length);
                // Ignoring case accepts hex digits in either case; the writer emits lowercase.
                if (!string.Equals(actualCrc, declaredCrc, StringComparison.OrdinalIgnoreCase))
                {
                    Report("续传文件校验不通过（内容已损坏），按重新下载处理");
                    return null;
                }
                // The crc line is cut off so the loop only sees the body.
                content = content.Substring(0, bodyLength);
            }

            // Splits on LF only: with CRLF endings each line keeps a trailing CR, which the
            // payload Trim removes, but a blank line consisting only of CR has no space and
            // rejects the whole file at the sp check. A final LF yields an empty last element,
            // which is skipped.
            string[] lines = content.Split('\n');
            // At least the header plus two more elements are required; e.g. "GZRESUME 1\ntotal 5"
            // splits into only 2 and is rejected.
            if (lines.Length < 3) return null;

            string[] first = lines[0].Trim().Split(' ');
            if (first.Length < 2 || first[0] != Magic) return null;
            if (!int.TryParse(first[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int version)) return null;
            if (version != ResumeState.CurrentVersion) return null;

            ResumeState state = new ResumeState { Version = version };
            // Capacity guesses that every line after the three fixed ones is a chunk, with a floor
            // of 16.
            List<ResumeChunk> chunks = new List<ResumeChunk>(Math.Max(16, lines.Length - 3));
            for (int i = 1; i < lines.Length; i++)
            {
                cancel.ThrowIfCancellationRequested();
                string line = lines[i];
                if (string.IsNullOrEmpty(line)) continue;
                int sp = line.IndexOf(' ');
                // A line with no space, or one starting with a space, discards the whole file
                // rather than being skipped.
                if (sp <= 0) return null;
                string tag = line.Substring(0, sp);
                // Trim removes the CR of CRLF lines and any extra spaces; the tag itself is
                // everything before the first space.
                string payload = line.Substring(sp + 1).Trim();

                switch (tag)
                {
                    case "crc":
                        // 末尾的 CRC 行已在上面处理，其余位置的 crc 行忽略。
                        break;
                    case "total":
                        // If a scalar tag repeats, the later line wins.
                        if (!long.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out long total)) return null;
                        state.TotalBytes = total;
                        break;
                    case "validator":
                        state.Validator = Decode(payload);
                        break;
                    case "sourcekey":
                        state.SourceKey = Decode(payload);
                        break;
                    case "diag":
                        // 失败诊断只给人看，不参与任何判断。旧版文件没有这一行时保持默认值。
                        state.Diagnostics = Decode(payload);
                        break;
                    case "saved":
                        // 保存时刻：也只给人看。解析失败时忽略这一行。
                        if (!long.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out long savedTicks))
                        {
                            break;
                        }
                        try
                        {
                            // Tick counts outside the DateTime range throw
                            // ArgumentOutOfRangeException, caught below.
                            state.SavedAtUtc = new DateTime(savedTicks, DateTimeKind.Utc);
                        }
                        catch
                        {
                            state.SavedAtUtc = DateTime.UtcNow;
                        }
                        break;
                    case "chunk":
                        ResumeChunk chunk = ParseChunk(payload);
                        if (chunk == null) return null; // 损坏的状态文件整体丢弃
                        chunks.Add(chunk);
                        break;
                    default:
                        // 未知键：v1 读端保持向前兼容，忽略。
                        break;
                }
            }

            // Chunks keep file order; no sorting, overlap or range check happens here, so IsUsable
            // is the last gate.
            state.Chunks = chunks.ToArray();
            if (!state.IsUsable()) return null;
            return state;
        }

        /// <summary>
        /// Expects "start end position" separated by single spaces, e.g. "0 1048575 524288" gives
        /// Start 0, End 1048575, Position 524288; fields past the third are ignored, and a double
        /// space yields an empty part that fails to parse.
        /// </summary>
        private static ResumeChunk ParseChunk(string text)
        {
            string[] parts = text.Split(' ');
            if (parts.Length < 3) return null;
            if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long start)) return null;
            if (!long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long end)) return null;
            if (!long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long position)) return null;
            return new ResumeChunk { Start = start, End = end, Position = position };
        }

        private static void SaveCore(string key, ResumeState state, CancellationToken cancel)
        {
            // A null state or one with no chunks writes nothing and leaves any existing state file
            // as it is.
            if (state == null || state.Chunks == null || state.Chunks.Length == 0) return;
            cancel.ThrowIfCancellationRequested();

            StringBuilder sb = new StringBuilder(64 + state.Chunks.Length * 40);
            sb.Append(Magic).Append(' ').Append(state.Version).Append('\n');
            sb.Append("total ").Append(state.TotalBytes.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // Null and empty both encode to "", and Decode turns "" back into "", so a null value
            // comes back as an empty string.
            sb.Append("validator ").Append(Encode(state.Validator)).Append('\n');
            sb.Append("sourcekey ").Append(Encode(state.SourceKey)).Append('\n');
            sb.Append("saved ").Append(state.SavedAtUtc.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("diag ").Append(Encode(state.Diagnostics)).Append('\n');
            foreach (ResumeChunk chunk in state.Chunks)
            {
                // Null entries are skipped, so a saved file can hold fewer chunk lines than the
                // array.
                if (chunk == null) continue;
                sb.Append("chunk ")
                  .Append(chunk.Start.ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append(chunk.End.ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append(chunk.Position.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }

            string realPath = StatePathOf(key);
            // A fresh GUID per save keeps concurrent saves for the same key from sharing one temp
            // file.
            string tmpPath = realPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // 先把本体编码好、对字节算 CRC、再把 crc 行拼到末尾：校验的是磁盘上的
                // 真实字节（UTF-8、无 BOM、LF），不是某种"应该长这样"的内存表示。
                UTF8Encoding encoding = new UTF8Encoding(false);
                byte[] bodyBytes = encoding.GetBytes(sb.ToString());
                // The hash covers the body only, before the crc line is appended, which is exactly
                // what LoadCore hashes: everything before the last line.
                sb.Append("crc ").Append(Crc32.Of(bodyBytes, bodyBytes.Length)).Append('\n');
                byte[] bytes = encoding.GetBytes(sb.ToString());

                // WriteThrough plus Flush(true) put the bytes on disk before the temp file takes
                // the real name.
                using (FileStream fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }

                if (File.Exists(realPath))
                {
                    // 目标已存在时用原子替换，否则直接移动。
                    File.Replace(tmpPath, realPath, null);
                }
                else
                {
                    File.Move(tmpPath, realPath);
                }
            }
            catch (Exception ex)
            {
                // 状态保存失败不能让下载主体中断（失败就清掉临时文件），
                // 但失败本身要让人看得到 —— 否则"下次继续下载为什么从头开始"就是个谜。
                TryDelete(tmpPath);
                Report("续传状态保存失败（本次进度没能落盘）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>末尾校验行：最后一个形如 `crc 小写hex` 的行。返回它所在行之前的正文长度，
        /// 没有就返回 -1。只认最末尾这一行。</summary>
        private static int FindTrailingCrc(string text, out string value)
        {
            // Example: "GZRESUME 1\n...\ncrc 1a2b3c4d\n" drops the final LF, finds the line after
            // the previous LF, returns that line's start index as the body length and sets value
            // to "1a2b3c4d".
            value = "";
            if (string.IsNullOrEmpty(text)) return -1;
            int end = text.Length;
            while (end > 0 && (text[end - 1] == '\n' || text[end - 1] == '\r')) end--;
            if (end == 0) return -1;
            // With no LF at all LastIndexOf gives -1, so lineStart is 0 and a text that is a
            // single crc line has a body length of 0.
            int lineStart = text.LastIndexOf('\n', end - 1) + 1;
            if (lineStart < 0 || lineStart >= end) return -1;
            string last = text.Substring(lineStart, end - lineStart).Trim();
            if (!last.StartsWith("crc ", StringComparison.Ordinal)) return -1;
            // The value is not checked for being hex; a malformed value simply fails the
            // comparison in LoadCore.
            value = last.Substring(4).Trim();
            return lineStart;
        }

        private static string Encode(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        private static string Decode(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            try
            {
                // Invalid base64 decodes to "" instead of rejecting the file, so a damaged
                // validator or sourcekey only blanks that field.
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch
            {
                return "";
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Errors are swallowed, so ClearAsync and a failed save never throw from the
                // cleanup itself.
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
                // 删除失败不影响主体。
            }
        }

        /// <summary>IEEE CRC-32（与 zip/PNG 同款）：手写查表实现，无依赖。</summary>
        private static class Crc32
        {
            /// <summary>
            /// Built once, when the nested class is first used.
            /// </summary>
            private static readonly uint[] Table = BuildTable();

            private static uint[] BuildTable()
            {
                uint[] table = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++)
                    {
                        // One step per bit: shift right, and XOR in the constant when the low bit
                        // was set; after 8 steps the entry holds the CRC contribution of byte
                        // value i.
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    table[i] = c;
                }
                return table;
            }

            /// <summary>小写 8 位 hex，与写入时拼接的格式一致 —— 比较要大小写无关。</summary>
            public static string Of(byte[] data, int count)
            {
                // The register starts at all ones and is inverted at the end, so empty input gives
                // "00000000".
                uint crc = 0xFFFFFFFFu;
                for (int i = 0; i < count; i++)
                {
                    // Each byte picks a table entry through the low 8 bits of register XOR byte,
                    // then the register shifts right by 8.
                    crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
                }
                return (crc ^ 0xFFFFFFFFu).ToString("x8", CultureInfo.InvariantCulture);
            }
        }
    }
}
