// Plain stand-in for Unity's Texture, Texture2D and RenderTexture as pixel holders: pixels are kept
// as colours (rows from the bottom, as Unity's GetPixels gives them) rounded to the format's
// precision; mip levels, DXT1/DXT5 compression and raw data are done for real on the CPU.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Base of every texture: size, filtering and wrapping.</summary>
    public class Texture : Object
    {
        internal Texture() { }

        public virtual int width { get { return 0; } }

        public virtual int height { get { return 0; } }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        public int anisoLevel { get; set; } = 1;

        /// <summary>Level 0 as the GPU holds it (bottom row first), or null when there is nothing.</summary>
        internal virtual Color[] Surface() { return null; }

        /// <summary>The texture read at (u, v) in 0..1, with its filter and wrap modes, as a GPU would.</summary>
        internal Color Sample(float u, float v)
        {
            Color[] px = Surface();
            int w = width, h = height;
            if (px == null || w <= 0 || h <= 0) return new Color(0f, 0f, 0f, 0f);
            float x = u * w - 0.5f, y = v * h - 0.5f;
            if (filterMode == FilterMode.Point)
                return px[Wrap((int)Math.Floor(x + 0.5f), w) + Wrap((int)Math.Floor(y + 0.5f), h) * w];
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color c00 = px[Wrap(x0, w) + Wrap(y0, h) * w], c10 = px[Wrap(x0 + 1, w) + Wrap(y0, h) * w];
            Color c01 = px[Wrap(x0, w) + Wrap(y0 + 1, h) * w], c11 = px[Wrap(x0 + 1, w) + Wrap(y0 + 1, h) * w];
            return Pixels.Mix(Pixels.Mix(c00, c10, fx), Pixels.Mix(c01, c11, fx), fy);
        }

        int Wrap(int i, int n)
        {
            if (wrapMode == TextureWrapMode.Repeat) { i %= n; return i < 0 ? i + n : i; }
            return i < 0 ? 0 : i >= n ? n - 1 : i;
        }
    }

    /// <summary>A texture whose pixels the CPU can set and read (until Apply makes it non-readable).</summary>
    public sealed class Texture2D : Texture
    {
        int w, h;
        TextureFormat fmt;
        bool mips;
        readonly List<Color[]> levels = new List<Color[]>();

        // For DXT formats the blocks themselves, one array a level, so raw data round-trips exactly.
        readonly List<byte[]> blocks = new List<byte[]>();

        bool Squeezed { get { return fmt == TextureFormat.DXT1 || fmt == TextureFormat.DXT5; } }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D size must be positive");
            // The flag is stored but not read by Sample, GetPixels or anything else in this stub,
            // so stored values come back unchanged. In Unity, a texture made with linear false is
            // decoded from sRGB by the GPU when the project uses linear colour space.
            this.linear = linear;
            Remake(width, height, textureFormat, mipChain);
        }

        /// <summary>Sets size, format and mip chain, every pixel black with zero alpha (alpha one for formats without it).</summary>
        internal void Remake(int width, int height, TextureFormat format, bool mipChain)
        {
            w = width;
            h = height;
            fmt = format;
            mips = mipChain;
            levels.Clear();
            blocks.Clear();
            Color blank = Pixels.HasAlpha(format) ? new Color(0f, 0f, 0f, 0f) : new Color(0f, 0f, 0f, 1f);
            for (int m = 0; m < MipCount(w, h, mips); m++)
            {
                Color[] level = new Color[Math.Max(1, w >> m) * Math.Max(1, h >> m)];
                for (int i = 0; i < level.Length; i++) level[i] = blank;
                levels.Add(level);
                if (Squeezed) blocks.Add(Dxt.Encode(level, Math.Max(1, w >> m), Math.Max(1, h >> m), fmt));
            }
        }

        internal static int MipCount(int w, int h, bool chain)
        {
            if (!chain) return 1;
            int n = 1, big = Math.Max(w, h);
            while (big > 1) { big >>= 1; n++; }
            return n;
        }

        /// <summary>Stand-in note: whether the texture was made linear (no sRGB sampling).</summary>
        internal readonly bool linear;

        public override int width { get { return w; } }

        public override int height { get { return h; } }

        public TextureFormat format { get { return fmt; } }

        public int mipmapCount { get { return levels.Count; } }

        /// <summary>False after Apply(_, true): the CPU copy is gone.</summary>
        public bool isReadable { get; private set; } = true;

        internal override Color[] Surface() { return levels.Count > 0 ? levels[0] : null; }

        void MustRead()
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color[] GetPixels()
        {
            MustRead();
            return (Color[])levels[0].Clone();
        }

        public Color32[] GetPixels32()
        {
            MustRead();
            Color[] px = levels[0];
            Color32[] c = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++) c[i] = Pixels.To32(px[i]);
            return c;
        }

        public void SetPixels32(Color32[] colors)
        {
            MustRead();
            if (Squeezed) throw new UnityException("SetPixels32 failed: unsupported texture format " + fmt);
            if (colors == null || colors.Length != w * h) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Color[] level = levels[0];
            for (int i = 0; i < level.Length; i++)
                level[i] = Pixels.Store(fmt, new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f));
        }

        /// <summary>Copies a rectangle of RenderTexture.active (origin bottom left) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            ReadPixels(source, destX, destY, true);
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            MustRead();
            if (Squeezed) throw new UnityException("ReadPixels failed: unsupported texture format " + fmt);
            RenderTexture from = RenderTexture.active;
            Color[] src = from != null ? from.Pixels() : null;
            int sw = from != null ? from.width : Screen.width, sh = from != null ? from.height : Screen.height;
            int x0 = (int)source.x, y0 = (int)source.y, rw = (int)source.width, rh = (int)source.height;
            if (x0 < 0 || y0 < 0 || x0 + rw > sw || y0 + rh > sh)
                StandInLog.Error("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame, or out of bounds.");
            Color[] level = levels[0];
            for (int y = 0; y < rh; y++)
                for (int x = 0; x < rw; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= sw || sy >= sh || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    // With no active render texture, every screen pixel reads here as opaque
                    // black. Unity copies the actual contents of the screen's frame buffer
                    // instead.
                    Color c = src != null ? src[sx + sy * sw] : new Color(0f, 0f, 0f, 1f);
                    level[dx + dy * w] = Pixels.Store(fmt, c);
                }
            if (recalculateMipMaps) MakeMips();
        }

        public void Apply() { Apply(true, false); }

        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }

        /// <summary>Uploads (nothing to do), rebuilding the mip levels from level 0 when asked; may drop the CPU copy.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            MustRead();
            if (updateMipmaps && !Squeezed) MakeMips();
            if (makeNoLongerReadable) isReadable = false;
        }

        /// <summary>Each level the 2x2 box average of the one above.</summary>
        void MakeMips()
        {
            for (int m = 1; m < levels.Count; m++)
            {
                int pw = Math.Max(1, w >> (m - 1)), ph = Math.Max(1, h >> (m - 1));
                int lw = Math.Max(1, w >> m), lh = Math.Max(1, h >> m);
                Color[] above = levels[m - 1], level = levels[m];
                for (int y = 0; y < lh; y++)
                    for (int x = 0; x < lw; x++)
                    {
                        int ax = Math.Min(2 * x, pw - 1), ax1 = Math.Min(2 * x + 1, pw - 1);
                        int ay = Math.Min(2 * y, ph - 1), ay1 = Math.Min(2 * y + 1, ph - 1);
                        Color s = Pixels.Add(Pixels.Add(above[ax + ay * pw], above[ax1 + ay * pw]), Pixels.Add(above[ax + ay1 * pw], above[ax1 + ay1 * pw]));
                        level[x + y * lw] = Pixels.Store(fmt, Pixels.Scale(s, 0.25f));
                    }
            }
        }

        /// <summary>Squeezes to DXT1 (formats without alpha) or DXT5, when the size is a multiple of 4.</summary>
        public void Compress(bool highQuality)
        {
            // highQuality is ignored, so both settings give identical blocks. In Unity, true
            // dithers the source during compression to reduce artefacts.
            if (Squeezed) return;
            if (w % 4 != 0 || h % 4 != 0) return;
            TextureFormat to = Pixels.HasAlpha(fmt) ? TextureFormat.DXT5 : TextureFormat.DXT1;
            for (int m = 0; m < levels.Count; m++)
            {
                int lw = Math.Max(1, w >> m), lh = Math.Max(1, h >> m);
                byte[] b = Dxt.Encode(levels[m], lw, lh, to);
                blocks.Add(b);
                levels[m] = Dxt.Decode(b, lw, lh, to);
            }
            fmt = to;
        }

        /// <summary>Every level's bytes in the format's layout, level 0 first.</summary>
        public byte[] GetRawTextureData()
        {
            MustRead();
            List<byte> all = new List<byte>();
            for (int m = 0; m < levels.Count; m++)
                all.AddRange(Squeezed ? blocks[m] : Pixels.Encode(levels[m], Math.Max(1, w >> m), Math.Max(1, h >> m), fmt));
            return all.ToArray();
        }

        /// <summary>Fills every level from bytes laid out as GetRawTextureData gives them.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            MustRead();
            int need = 0;
            for (int m = 0; m < levels.Count; m++) need += Pixels.Size(Math.Max(1, w >> m), Math.Max(1, h >> m), fmt);
            if (data == null || data.Length < need) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            int at = 0;
            blocks.Clear();
            for (int m = 0; m < levels.Count; m++)
            {
                int lw = Math.Max(1, w >> m), lh = Math.Max(1, h >> m);
                levels[m] = Pixels.Decode(data, at, lw, lh, fmt);
                if (Squeezed)
                {
                    byte[] b = new byte[Pixels.Size(lw, lh, fmt)];
                    Array.Copy(data, at, b, 0, b.Length);
                    blocks.Add(b);
                }
                at += Pixels.Size(lw, lh, fmt);
            }
        }

        /// <summary>For LoadImage: new size and format, pixels given bottom row first.</summary>
        internal void Load(int width, int height, TextureFormat format, Color32[] px)
        {
            Remake(width, height, format, mips);
            isReadable = true;
            SetPixels32(px);
            MakeMips();
        }
    }

    /// <summary>A GPU target: pixels exist once created (or first drawn into).</summary>
    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        static readonly HashSet<RenderTexture> lent = new HashSet<RenderTexture>();

        readonly int w, h;
        readonly RenderTextureReadWrite readWrite;
        Color[] px;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = Math.Max(1, width);
            h = Math.Max(1, height);
            this.depth = depth;
            // Unity reports the format it chose: Default is 8 bits a channel, DefaultHDR half floats.
            this.format = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32
                : format == RenderTextureFormat.DefaultHDR ? RenderTextureFormat.ARGBHalf : format;
            this.readWrite = readWrite;
        }

        /// <summary>The render texture reads and ReadPixels use; null is the screen.</summary>
        public static RenderTexture active { get; set; }

        public override int width { get { return w; } }

        public override int height { get { return h; } }

        public int depth { get; }

        public RenderTextureFormat format { get; }

        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;

        /// <summary>
        /// useMipMap and autoGenerateMips are only stored. This stub keeps a single pixel level and
        /// never builds mips for a render texture, unlike Unity.
        /// </summary>
        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; } = true;

        public bool Create()
        {
            // This stub always returns true. Unity's Create can report failure by returning false.
            if (px == null) px = new Color[w * h];
            return true;
        }

        public void Release() { px = null; }

        public bool IsCreated() { return px != null && !destroyed; }

        internal override Color[] Surface() { return px; }

        /// <summary>The pixels, created if need be (drawing into an uncreated target creates it in Unity).</summary>
        internal Color[] Pixels()
        {
            Create();
            return px;
        }

        internal void Fill(Color c)
        {
            Color[] all = Pixels();
            Color stored = UnityEngine.Pixels.Store(format, c);
            for (int i = 0; i < all.Length; i++) all[i] = stored;
        }

        internal override void OnDestroyed()
        {
            px = null;
            base.OnDestroyed();
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        }

        /// <summary>A pooled texture of that size and format (its old pixels may remain, as on a GPU).</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            RenderTexture probe = new RenderTexture(width, height, depthBuffer, format, readWrite);
            foreach (RenderTexture rt in pool)
                if (rt != null && rt.w == probe.w && rt.h == probe.h && rt.depth == depthBuffer && rt.format == probe.format && rt.readWrite == readWrite)
                {
                    pool.Remove(rt);
                    lent.Add(rt);
                    return rt;
                }
            lent.Add(probe);
            return probe;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || !lent.Remove(temp)) return;
            // A returned texture stays in the pool until Reset. Unity destroys temporary render
            // textures that go unused for a few frames.
            pool.Add(temp);
        }

        internal static void Reset()
        {
            active = null;
            pool.Clear();
            lent.Clear();
        }
    }

    /// <summary>Pixel conversions between colours, formats and bytes (stand-in helpers).</summary>
    internal static class Pixels
    {
        internal static bool HasAlpha(TextureFormat f)
        {
            return f != TextureFormat.RGB24 && f != TextureFormat.DXT1;
        }

        internal static Color Mix(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        internal static Color Add(Color a, Color b) { return new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a); }

        internal static Color Scale(Color a, float s) { return new Color(a.r * s, a.g * s, a.b * s, a.a * s); }

        internal static byte Byte(float v)
        {
            if (!(v > 0f)) return 0;
            if (v >= 1f) return 255;
            return (byte)Math.Round(v * 255f, MidpointRounding.AwayFromZero);
        }

        internal static Color32 To32(Color c) { return new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a)); }

        static float Eight(float v) { return Byte(v) / 255f; }

        static float HalfRound(float v) { return Half.ToFloat(Half.FromFloat(v)); }

        /// <summary>The colour as a texture of that format keeps it.</summary>
        internal static Color Store(TextureFormat f, Color c)
        {
            switch (f)
            {
                case TextureFormat.RGBAHalf: return new Color(HalfRound(c.r), HalfRound(c.g), HalfRound(c.b), HalfRound(c.a));
                case TextureFormat.RGB24:
                case TextureFormat.DXT1: return new Color(Eight(c.r), Eight(c.g), Eight(c.b), 1f);
                default: return new Color(Eight(c.r), Eight(c.g), Eight(c.b), Eight(c.a));
            }
        }

        internal static Color Store(RenderTextureFormat f, Color c)
        {
            return f == RenderTextureFormat.ARGBHalf || f == RenderTextureFormat.DefaultHDR ? Store(TextureFormat.RGBAHalf, c) : Store(TextureFormat.RGBA32, c);
        }

        internal static int Size(int w, int h, TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.RGB24: return w * h * 3;
                case TextureFormat.RGBAHalf: return w * h * 8;
                case TextureFormat.DXT1: return ((w + 3) / 4) * ((h + 3) / 4) * 8;
                case TextureFormat.DXT5: return ((w + 3) / 4) * ((h + 3) / 4) * 16;
                default: return w * h * 4;
            }
        }

        internal static byte[] Encode(Color[] px, int w, int h, TextureFormat f)
        {
            if (f == TextureFormat.DXT1 || f == TextureFormat.DXT5) return Dxt.Encode(px, w, h, f);
            byte[] b = new byte[Size(w, h, f)];
            for (int i = 0; i < px.Length; i++)
            {
                Color c = px[i];
                switch (f)
                {
                    case TextureFormat.RGB24:
                        b[i * 3] = Byte(c.r); b[i * 3 + 1] = Byte(c.g); b[i * 3 + 2] = Byte(c.b);
                        break;
                    case TextureFormat.ARGB32:
                        b[i * 4] = Byte(c.a); b[i * 4 + 1] = Byte(c.r); b[i * 4 + 2] = Byte(c.g); b[i * 4 + 3] = Byte(c.b);
                        break;
                    case TextureFormat.RGBAHalf:
                        PutHalf(b, i * 8, c.r); PutHalf(b, i * 8 + 2, c.g); PutHalf(b, i * 8 + 4, c.b); PutHalf(b, i * 8 + 6, c.a);
                        break;
                    default:
                        b[i * 4] = Byte(c.r); b[i * 4 + 1] = Byte(c.g); b[i * 4 + 2] = Byte(c.b); b[i * 4 + 3] = Byte(c.a);
                        break;
                }
            }
            return b;
        }

        static void PutHalf(byte[] b, int at, float v)
        {
            ushort hv = Half.FromFloat(v);
            b[at] = (byte)(hv & 0xFF);
            b[at + 1] = (byte)(hv >> 8);
        }

        static float GetHalf(byte[] b, int at) { return Half.ToFloat((ushort)(b[at] | (b[at + 1] << 8))); }

        internal static Color[] Decode(byte[] b, int at, int w, int h, TextureFormat f)
        {
            if (f == TextureFormat.DXT1 || f == TextureFormat.DXT5)
            {
                byte[] part = new byte[Size(w, h, f)];
                Array.Copy(b, at, part, 0, part.Length);
                return Dxt.Decode(part, w, h, f);
            }
            Color[] px = new Color[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                switch (f)
                {
                    case TextureFormat.RGB24:
                        px[i] = new Color(b[at + i * 3] / 255f, b[at + i * 3 + 1] / 255f, b[at + i * 3 + 2] / 255f, 1f);
                        break;
                    case TextureFormat.ARGB32:
                        px[i] = new Color(b[at + i * 4 + 1] / 255f, b[at + i * 4 + 2] / 255f, b[at + i * 4 + 3] / 255f, b[at + i * 4] / 255f);
                        break;
                    case TextureFormat.RGBAHalf:
                        px[i] = new Color(GetHalf(b, at + i * 8), GetHalf(b, at + i * 8 + 2), GetHalf(b, at + i * 8 + 4), GetHalf(b, at + i * 8 + 6));
                        break;
                    default:
                        px[i] = new Color(b[at + i * 4] / 255f, b[at + i * 4 + 1] / 255f, b[at + i * 4 + 2] / 255f, b[at + i * 4 + 3] / 255f);
                        break;
                }
            }
            return px;
        }
    }

    /// <summary>IEEE half floats (stand-in helper; round to nearest even).</summary>
    internal static class Half
    {
        internal static ushort FromFloat(float f)
        {
            uint x = BitConverter.ToUInt32(BitConverter.GetBytes(f), 0);
            uint sign = (x >> 16) & 0x8000;
            int exp = (int)((x >> 23) & 0xFF);
            uint mant = x & 0x7FFFFF;
            if (exp == 0xFF) return (ushort)(sign | 0x7C00 | (mant != 0 ? 0x200u : 0u));
            int e = exp - 127 + 15;
            if (e >= 0x1F) return (ushort)(sign | 0x7C00);
            if (e <= 0)
            {
                if (e < -10) return (ushort)sign;
                mant |= 0x800000;
                int shift = 14 - e;
                uint half = mant >> shift;
                uint rest = mant & ((1u << shift) - 1), mid = 1u << (shift - 1);
                if (rest > mid || (rest == mid && (half & 1) != 0)) half++;
                return (ushort)(sign | half);
            }
            uint h = sign | ((uint)e << 10) | (mant >> 13);
            uint r = mant & 0x1FFF;
            if (r > 0x1000 || (r == 0x1000 && (h & 1) != 0)) h++;
            return (ushort)h;
        }

        internal static float ToFloat(ushort h)
        {
            int sign = (h >> 15) & 1, exp = (h >> 10) & 0x1F, mant = h & 0x3FF;
            float v;
            if (exp == 0) v = mant * (float)Math.Pow(2, -24);
            else if (exp == 0x1F) v = mant == 0 ? float.PositiveInfinity : float.NaN;
            else v = (1f + mant / 1024f) * (float)Math.Pow(2, exp - 15);
            return sign != 0 ? -v : v;
        }
    }
}
