/*
 * Finds the top-level boxes of an MP4-style file from partial byte buffers and reports where the
 * moov box lies. LooksLikeMp4 filters by extension. TryFindMdatEnd walks box headers in a buffer
 * that starts at file offset 0 and reports where mdat ends. TryFindMoovInTail searches a buffer
 * taken from further into the file and returns an Mp4MoovInfo holding absolute file offsets. Every
 * header is parsed with the private big-endian helpers, and every walk is bounded by a step limit
 * and by the valid buffer length.
 */
using System;

namespace AllaVel.DownloadEngine.Media
{
    /// <summary>
    /// mp4 的 <c>moov</c> 盒子在文件里的位置信息。
    /// </summary>
    public sealed class Mp4MoovInfo
    {
        /// <summary>moov 盒子在文件里的起始偏移。</summary>
        public long Offset;
        /// <summary>盒子的总长度（含头部）。</summary>
        public long Size;
        /// <summary>盒子是否位于文件尾部。</summary>
        public bool IsAtTail;

        /// <summary>
        /// Produces text such as "moov@1000 size=500 (tail)"; the suffix comes only from IsAtTail.
        /// </summary>
        public override string ToString()
        {
            return "moov@" + Offset + " size=" + Size
                + (IsAtTail ? " (tail)" : " (head)");
        }
    }

    /// <summary>
    /// mp4/mov 格式的头部和尾部元数据探针。
    /// </summary>
    public static class Mp4Moov
    {
        /// <summary>头部探测字节量上限。</summary>
        public const int HeadProbeBytes = 64 * 1024;
        /// <summary>尾部探测字节量上限。</summary>
        public const int TailProbeBytes = 128 * 1024;

        /// <summary>URL 或文件名是否是 mp4 系的</summary>
        public static bool LooksLikeMp4(string fileNameOrUrl)
        {
            if (string.IsNullOrEmpty(fileNameOrUrl))
            {
                return false;
            }
            string s = fileNameOrUrl;
            // The query string is cut off first, so a dot inside a parameter cannot be taken for
            // the extension; "a.MP4?sig=1" becomes "a.MP4" and yields "mp4".
            int q = s.IndexOf('?');
            if (q >= 0)
            {
                s = s.Substring(0, q);
            }
            int dot = s.LastIndexOf('.');
            // There is no extension when the name has no dot or ends in one, as in "movie.".
            if (dot < 0 || dot == s.Length - 1)
            {
                return false;
            }
            string ext = s.Substring(dot + 1).ToLowerInvariant();
            return ext == "mp4" || ext == "m4v" || ext == "mov";
        }

        /// <summary>
        /// 从头部字节顺着 box 找 <c>mdat</c>；mdat 之后还有数据时，返回 mdat 结束处的偏移。
        /// </summary>
        public static bool TryFindMdatEnd(byte[] head, int headLength, long totalSize, out long mdatEnd)
        {
            // Stays -1 on every false return, so callers can read it only when the result is true.
            mdatEnd = -1;
            if (head == null || headLength < 8 || totalSize <= 0)
            {
                return false;
            }

            long pos = 0;
            // The walk starts at head[0], so head must hold the first bytes of the file, and pos
            // is then both a buffer index and a file offset.
            for (int walked = 0; walked < 16; walked++) // 限制最大遍历次数，防止死循环
            {
                if (pos + 8 > headLength)
                {
                    // 读不到完整的 Box 头，停止遍历
                    break;
                }

                // The earlier check keeps pos + 8 within headLength, so the int casts cannot go
                // past the buffer.
                long size = ReadU32(head, (int)pos);
                string type = ReadType(head, (int)pos + 4);
                long headerSize = 8;
                // A 32-bit size of 1 means the real 64-bit size follows the type, which makes the
                // header 16 bytes instead of 8.
                if (size == 1)
                {
                    if (pos + 16 > headLength)
                    {
                        break; // 扩展长度头读不全
                    }
                    size = ReadU64(head, (int)pos + 8);
                    headerSize = 16;
                }
                else if (size == 0)
                {
                    break; // size=0 表示该 box 一直顶到文件末尾，后续没有可解析的 box 了
                }

                if (size < headerSize)
                {
                    break; // Box 长度自相矛盾，非法 MP4
                }

                long next = pos + size;
                // Written as a subtraction so that pos + size cannot overflow; a saturated value
                // from ReadU64 is rejected here.
                if (size > totalSize - pos)
                {
                    // Box 自称超越了文件总长度，放弃解析
                    break;
                }

                if (type == "moov")
                {
                    // moov 出现在 mdat 之前，不需要再找 mdat
                    break;
                }

                if (type == "mdat")
                {
                    // Example: a 5000-byte file with ftyp [0,32) and mdat [32,4000) gives mdatEnd
                    // = 4000, where the remaining 1000 bytes begin; if mdat ended at exactly 5000,
                    // nothing would follow it and the result is false.
                    if (next < totalSize)
                    {
                        mdatEnd = next;
                        return true;
                    }
                    break; // mdat 一直到文件末尾，之后没有数据
                }

                // 其他类型 Box，继续向后遍历
                pos = next;
                if (pos >= totalSize)
                {
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// 从一段已下载的文件尾部数据里找 moov 盒子。
        /// box 头为 4 字节 big-endian 长度 + 4 字节类型。
        /// 先从 tail 开头顺着 box 走；走不通时再逐字节扫描 <c>moov</c> 标记。
        /// </summary>
        /// <param name="tail">尾部字节数组。</param>
        /// <param name="tailLength">tail 中有效数据的长度。</param>
        /// <param name="tailStartOffset">tail 本身在源文件里的起始偏移。</param>
        /// <param name="totalSize">源文件总长。</param>
        /// <param name="info">找到时的 moov 位置信息。</param>
        /// <returns>在 tail 之内找到了 moov → true。</returns>
        public static bool TryFindMoovInTail(byte[] tail, int tailLength, long tailStartOffset, long totalSize, out Mp4MoovInfo info)
        {
            info = null;
            if (tail == null || tailLength < 8)
            {
                return false;
            }

            // 先尝试按 Box 结构遍历。
            long pos = 0;
            // The structured walk assumes tail[0] falls on a box boundary; up to 64 boxes are
            // tried before the byte scan takes over.
            for (int walked = 0; walked < 64; walked++)
            {
                if (pos + 8 > tailLength)
                {
                    break;
                }

                long size = ReadU32(tail, (int)pos);
                string type = ReadType(tail, (int)pos + 4);
                long hdr = 8;
                if (size == 1)
                {
                    if (pos + 16 > tailLength)
                    {
                        break;
                    }
                    size = ReadU64(tail, (int)pos + 8);
                    hdr = 16;
                }
                else if (size == 0)
                {
                    // 转入逐字节扫描
                    break;
                }
                if (size < hdr)
                {
                    break;
                }

                long next = pos + size;
                if (type == "moov")
                {
                    // Converts the index within tail to a file offset; the box must then fit
                    // between that offset and totalSize.
                    long abs = tailStartOffset + pos;
                    if (abs >= 0 && size <= totalSize - abs)
                    {
                        info = new Mp4MoovInfo
                        {
                            Offset = abs,
                            Size = size,
                            IsAtTail = true,
                        };
                        return true;
                    }
                    // 偏移越界，放弃
                    return false;
                }

                // A box that runs past the valid bytes cannot be stepped over, because the next
                // header would lie outside tail.
                if (size > tailLength - pos)
                {
                    // 超出 tail，转入逐字节扫描。
                    break;
                }
                pos = next;
            }

            // Box 遍历没找到：全盘扫描 4 字节 "moov" 标记
            for (int t = 0; t + 8 <= tailLength; t++)
            {
                if (tail[t + 4] == (byte)'m'
                    && tail[t + 5] == (byte)'o'
                    && tail[t + 6] == (byte)'o'
                    && tail[t + 7] == (byte)'v')
                {
                    // The length field is the four bytes just before the type, so t itself is the
                    // box start; only the 32-bit form is read here.
                    long size = ReadU32(tail, t);
                    if (size >= 8)
                    {
                        long abs = tailStartOffset + t;
                        if (abs >= 0 && abs + size <= totalSize)
                        {
                            info = new Mp4MoovInfo
                            {
                                Offset = abs,
                                Size = size,
                                IsAtTail = true,
                            };
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        // big-endian 读取辅助方法

        private static long ReadU32(byte[] b, int i)
        {
            // Reads four bytes as an unsigned big-endian value; widening to long keeps values of
            // 2^31 and above positive.
            return ((long)b[i] << 24)
                | ((long)b[i + 1] << 16)
                | ((long)b[i + 2] << 8)
                | (long)b[i + 3];
        }

        private static long ReadU64(byte[] b, int i)
        {
            long hi = ReadU32(b, i);
            long lo = ReadU32(b, i + 4);
            // When the upper half exceeds int.MaxValue, the shift would leave the positive long
            // range, so the value is saturated to long.MaxValue and later fails the file-length
            // checks.
            if (hi > int.MaxValue)
            {
                return long.MaxValue;
            }
            return (hi << 32) | lo;
        }

        private static string ReadType(byte[] b, int i)
        {
            // Maps each byte directly to a char, so ASCII type codes compare equal to literals
            // such as "moov".
            return new string(new[]
            {
                (char)b[i], (char)b[i + 1], (char)b[i + 2], (char)b[i + 3],
            });
        }
    }
}
