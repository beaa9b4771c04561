// Plain stand-in for the DXT1/DXT5 (BC1/BC3) block compression Unity's Texture2D.Compress does:
// a simple bounding-box encoder and the standard decoder, so compressed pixels and raw data are real.
using System;

namespace UnityEngine
{
    /// <summary>DXT1 and DXT5 blocks of 4x4 pixels; rows of blocks start at the bottom row, as the pixels do.</summary>
    internal static class Dxt
    {
        internal static byte[] Encode(Color[] px, int w, int h, TextureFormat f)
        {
            bool five = f == TextureFormat.DXT5;
            int bw = (w + 3) / 4, bh = (h + 3) / 4, size = five ? 16 : 8;
            byte[] o = new byte[bw * bh * size];
            Color32[] block = new Color32[16];
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        int x = Math.Min(bx * 4 + (i & 3), w - 1), y = Math.Min(by * 4 + (i >> 2), h - 1);
                        block[i] = Pixels.To32(px[x + y * w]);
                    }
                    int at = (bx + by * bw) * size;
                    if (five) { EncodeAlpha(block, o, at); at += 8; }
                    EncodeColour(block, o, at);
                }
            return o;
        }

        static void EncodeAlpha(Color32[] block, byte[] o, int at)
        {
            byte lo = 255, hi = 0;
            foreach (Color32 c in block) { if (c.a < lo) lo = c.a; if (c.a > hi) hi = c.a; }
            o[at] = hi;
            o[at + 1] = lo;
            int[] ramp = AlphaRamp(hi, lo);
            ulong bits = 0;
            for (int i = 0; i < 16; i++)
            {
                int best = 0, bestD = int.MaxValue;
                for (int k = 0; k < 8; k++)
                {
                    int d = Math.Abs(ramp[k] - block[i].a);
                    if (d < bestD) { bestD = d; best = k; }
                }
                bits |= (ulong)best << (3 * i);
            }
            for (int i = 0; i < 6; i++) o[at + 2 + i] = (byte)(bits >> (8 * i));
        }

        static int[] AlphaRamp(int a0, int a1)
        {
            int[] r = new int[8];
            r[0] = a0;
            r[1] = a1;
            if (a0 > a1)
                for (int k = 2; k < 8; k++) r[k] = ((8 - k) * a0 + (k - 1) * a1) / 7;
            else
            {
                for (int k = 2; k < 6; k++) r[k] = ((6 - k) * a0 + (k - 1) * a1) / 5;
                r[6] = 0;
                r[7] = 255;
            }
            return r;
        }

        static ushort To565(int r, int g, int b) { return (ushort)(((r * 31 + 127) / 255) << 11 | ((g * 63 + 127) / 255) << 5 | ((b * 31 + 127) / 255)); }

        static void From565(ushort c, out int r, out int g, out int b)
        {
            int r5 = c >> 11, g6 = (c >> 5) & 63, b5 = c & 31;
            r = (r5 << 3) | (r5 >> 2);
            g = (g6 << 2) | (g6 >> 4);
            b = (b5 << 3) | (b5 >> 2);
        }

        static void EncodeColour(Color32[] block, byte[] o, int at)
        {
            int rl = 255, gl = 255, bl = 255, rh = 0, gh = 0, bh = 0;
            foreach (Color32 c in block)
            {
                rl = Math.Min(rl, c.r); gl = Math.Min(gl, c.g); bl = Math.Min(bl, c.b);
                rh = Math.Max(rh, c.r); gh = Math.Max(gh, c.g); bh = Math.Max(bh, c.b);
            }
            // Endpoints are the opposite corners of the per-channel colour box, not fitted to the
            // pixels as Unity's compressor fits them, so diagonal blocks lose colour here. For
            // example, a block of only red (255,0,0) and green (0,255,0) gets endpoints yellow
            // (255,255,0) and black. Its palette is then yellow, black, (170,170,0) and (85,85,0).
            // Red is equally far from the last two and takes the first, (170,170,0). Unity would
            // keep such a two-colour block close to its colours.
            ushort c0 = To565(rh, gh, bh), c1 = To565(rl, gl, bl);
            if (c0 < c1) { ushort t = c0; c0 = c1; c1 = t; }
            int[,] pal = Palette(c0, c1, true);
            uint bits = 0;
            if (c0 != c1)
                for (int i = 0; i < 16; i++)
                {
                    int best = 0, bestD = int.MaxValue;
                    for (int k = 0; k < 4; k++)
                    {
                        int dr = pal[k, 0] - block[i].r, dg = pal[k, 1] - block[i].g, db = pal[k, 2] - block[i].b;
                        int d = dr * dr + dg * dg + db * db;
                        if (d < bestD) { bestD = d; best = k; }
                    }
                    bits |= (uint)best << (2 * i);
                }
            o[at] = (byte)c0; o[at + 1] = (byte)(c0 >> 8);
            o[at + 2] = (byte)c1; o[at + 3] = (byte)(c1 >> 8);
            for (int i = 0; i < 4; i++) o[at + 4 + i] = (byte)(bits >> (8 * i));
        }

        /// <summary>The four block colours (r, g, b, a); with three-colour DXT1 blocks the fourth is transparent black.</summary>
        static int[,] Palette(ushort c0, ushort c1, bool fourAlways)
        {
            int[,] p = new int[4, 4];
            From565(c0, out p[0, 0], out p[0, 1], out p[0, 2]);
            From565(c1, out p[1, 0], out p[1, 1], out p[1, 2]);
            p[0, 3] = p[1, 3] = p[2, 3] = p[3, 3] = 255;
            for (int ch = 0; ch < 3; ch++)
            {
                if (fourAlways || c0 > c1)
                {
                    p[2, ch] = (2 * p[0, ch] + p[1, ch]) / 3;
                    p[3, ch] = (p[0, ch] + 2 * p[1, ch]) / 3;
                }
                else
                {
                    p[2, ch] = (p[0, ch] + p[1, ch]) / 2;
                    p[3, ch] = 0;
                }
            }
            if (!fourAlways && c0 <= c1) p[3, 3] = 0;
            return p;
        }

        internal static Color[] Decode(byte[] data, int w, int h, TextureFormat f)
        {
            bool five = f == TextureFormat.DXT5;
            int bw = (w + 3) / 4, bh = (h + 3) / 4, size = five ? 16 : 8;
            Color[] px = new Color[w * h];
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    int at = (bx + by * bw) * size;
                    int[] alpha = null;
                    ulong abits = 0;
                    if (five)
                    {
                        alpha = AlphaRamp(data[at], data[at + 1]);
                        for (int i = 0; i < 6; i++) abits |= (ulong)data[at + 2 + i] << (8 * i);
                        at += 8;
                    }
                    ushort c0 = (ushort)(data[at] | data[at + 1] << 8), c1 = (ushort)(data[at + 2] | data[at + 3] << 8);
                    uint bits = (uint)(data[at + 4] | data[at + 5] << 8 | data[at + 6] << 16 | data[at + 7] << 24);
                    int[,] pal = Palette(c0, c1, five);
                    for (int i = 0; i < 16; i++)
                    {
                        int x = bx * 4 + (i & 3), y = by * 4 + (i >> 2);
                        if (x >= w || y >= h) continue;
                        int k = (int)((bits >> (2 * i)) & 3);
                        int a = five ? alpha[(int)((abits >> (3 * i)) & 7)] : pal[k, 3];
                        px[x + y * w] = new Color(pal[k, 0] / 255f, pal[k, 1] / 255f, pal[k, 2] / 255f, a / 255f);
                    }
                }
            return px;
        }
    }
}
