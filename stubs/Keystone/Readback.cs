// A small working replacement of Keystone's GPU read-back helper, written from the plug-in's calls.
// Here the pixels are read at once when asked for, and are ready to be taken straight after.
using System;
using UnityEngine;

namespace Keystone
{
    /// <summary>
    /// Reads a rectangle of a render texture back to the CPU, later, tagged with a marker:
    /// RGBA float32 (16 bytes a pixel) when made with floats, else RGBA bytes (4 a pixel). Rows
    /// run from the bottom, as Texture2D.GetPixels gives them.
    /// </summary>
    public sealed class Readback
    {
        private readonly bool floats;
        private byte[] bytes = new byte[0];
        private bool ready;
        private long marker;
        private bool freed;

        /// <summary>Made for a rectangle of this size; each Ask gives its rectangle again.</summary>
        public Readback(int width, int height, bool floats)
        {
            this.floats = floats;
        }

        /// <summary>Whether reads later work here: true until Free.</summary>
        public bool Later => !freed;

        /// <summary>The pixels of the last read taken (or made ready).</summary>
        public byte[] Bytes => bytes;

        /// <summary>
        /// Reads the rectangle (x, y, w, h) of the texture, x and y from its bottom left; pixels
        /// outside the texture read as zero. Take then gives the marker, once.
        /// </summary>
        public void Ask(RenderTexture from, int x, int y, int w, int h, long marker)
        {
            if (freed || from == null) return;
            w = Math.Max(0, w);
            h = Math.Max(0, h);
            int tw = from.width, th = from.height;
            Color[] pixels = Pixels(from, tw, th);
            int size = floats ? 16 : 4;
            byte[] into = new byte[w * h * size];
            for (int row = 0; row < h; row++)
            {
                int sy = y + row;
                if (sy < 0 || sy >= th) continue;
                for (int col = 0; col < w; col++)
                {
                    int sx = x + col;
                    if (sx < 0 || sx >= tw) continue;
                    int i = sy * tw + sx;
                    if (pixels == null || i >= pixels.Length) continue;
                    Put(into, (row * w + col) * size, pixels[i]);
                }
            }
            bytes = into;
            this.marker = marker;
            ready = true;
        }

        /// <summary>True once a read has finished, with its marker as a boxed long.</summary>
        public bool Take(out object marker)
        {
            if (!ready)
            {
                marker = null;
                return false;
            }
            ready = false;
            marker = this.marker;
            return true;
        }

        /// <summary>Lets go of the pixels; nothing is read after this.</summary>
        public void Free()
        {
            freed = true;
            ready = false;
            bytes = new byte[0];
        }

        /// <summary>The whole texture's pixels, row by row from the bottom.</summary>
        private static Color[] Pixels(RenderTexture from, int tw, int th)
        {
            if (tw <= 0 || th <= 0) return new Color[0];
            RenderTexture was = RenderTexture.active;
            Texture2D copy = new Texture2D(tw, th, TextureFormat.RGBAHalf, false, true);
            try
            {
                RenderTexture.active = from;
                copy.ReadPixels(new Rect(0, 0, tw, th), 0, 0, false);
                return copy.GetPixels();
            }
            finally
            {
                RenderTexture.active = was;
                UnityEngine.Object.Destroy(copy);
            }
        }

        private void Put(byte[] into, int at, Color c)
        {
            if (floats)
            {
                Buffer.BlockCopy(new[] { c.r, c.g, c.b, c.a }, 0, into, at, 16);
            }
            else
            {
                into[at] = ToByte(c.r);
                into[at + 1] = ToByte(c.g);
                into[at + 2] = ToByte(c.b);
                into[at + 3] = ToByte(c.a);
            }
        }

        private static byte ToByte(float v)
        {
            if (!(v > 0f)) return 0;
            if (v >= 1f) return 255;
            return (byte)Math.Round(v * 255f);
        }
    }
}
