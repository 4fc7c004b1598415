/*
 * Encodes text as a QR code at error-correction level M. The result is either a bare module grid
 * or a bordered BGR bitmap in which each dark module becomes a black square.
 */
using System;
using QRCoder;

namespace AllaVel.Providers.Qr
{
    /// <summary>二维码编码（QRCoder）：模块矩阵，或画好的 24 位 BGR 像素。</summary>
    public static class QrEncoder
    {
        /// <summary>模块矩阵 [行, 列]，true 为深色；不含静区。</summary>
        public static bool[,] Encode(string content)
        {
            using (var gen = new QRCodeGenerator())
            using (QRCodeData data = gen.CreateQrCode(content ?? "", QRCodeGenerator.ECCLevel.M))
            {
                int n = 21 + 4 * (data.Version - 1);   // 每边模块数
                // ModuleMatrix has a margin around the code; half the extra width is skipped on
                // each side, so a 29-wide matrix for version 1 (n = 21) gives pad 4.
                int pad = (data.ModuleMatrix.Count - n) / 2;
                var m = new bool[n, n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        m[y, x] = data.ModuleMatrix[y + pad][x + pad];
                return m;
            }
        }

        /// <summary>
        /// 画成 BGR 像素：每模块 scale×scale 像素，四周留 border 个模块的白边。
        /// 输出宽 width、高 height、每行 stride 字节（按 4 字节对齐）。
        /// </summary>
        public static byte[] EncodeToBgr(string content, int scale, int border, out int width, out int height, out int stride)
        {
            bool[,] m = Encode(content);
            int n = m.GetLength(0);
            scale = Math.Max(1, scale);
            width = height = (n + 2 * border) * scale;
            // Rows are padded to a multiple of 4 bytes. Version 1 with scale 4 and border 2 gives
            // width (21+4)*4 = 100 and a stride of exactly 300; width 101 needs 303 bytes and gets
            // stride 304.
            stride = (width * 3 + 3) & ~3;
            var px = new byte[stride * height];
            // Everything starts white, including row padding, so only dark modules are written.
            for (int i = 0; i < px.Length; i++) px[i] = 0xFF;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    if (!m[y, x]) continue;
                    for (int dy = 0; dy < scale; dy++)
                    {
                        // Each dark module blacks out scale rows of scale pixels, three bytes per
                        // pixel.
                        int row = ((y + border) * scale + dy) * stride;
                        int col = (x + border) * scale * 3;
                        Array.Clear(px, row + col, scale * 3);
                    }
                }
            return px;
        }
    }
}
