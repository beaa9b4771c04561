// Stand-in for Unity's Mathf: a plain managed version of the float helpers the plug-in calls, with
// Unity's documented behaviour (clamped Lerp, sRGB curves, Perlin noise in roughly 0..1, half floats).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>Float maths as Unity's Mathf does it. Pure functions; safe on any thread.</summary>
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI * 2f / 360f;
        public const float Rad2Deg = 1f / Deg2Rad;

        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Tan(float f) { return (float)Math.Tan(f); }
        public static float Asin(float f) { return (float)Math.Asin(f); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static float Exp(float power) { return (float)Math.Exp(power); }
        public static float Log(float f) { return (float)Math.Log(f); }
        public static float Log(float f, float p) { return (float)Math.Log(f, p); }

        public static float Abs(float f) { return Math.Abs(f); }
        public static int Abs(int value) { return Math.Abs(value); }

        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }

        /// <summary>The largest of the values; 0 when none are given, as Unity does.</summary>
        public static float Max(params float[] values)
        {
            int len = values.Length;
            if (len == 0) return 0f;
            float m = values[0];
            for (int i = 1; i < len; i++)
            {
                if (values[i] > m) m = values[i];
            }
            return m;
        }

        /// <summary>Rounds half to even, as System.Math.Round does (Unity uses it too).</summary>
        public static float Round(float f) { return (float)Math.Round(f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }

        public static float Clamp(float value, float min, float max)
        {
            if (value < min) value = min;
            else if (value > max) value = max;
            return value;
        }

        public static int Clamp(int value, int min, int max)
        {
            if (value < min) value = min;
            else if (value > max) value = max;
            return value;
        }

        public static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        /// <summary>a to b by t, with t clamped to 0..1.</summary>
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }

        /// <summary>Where value lies between a and b, clamped to 0..1; 0 when a equals b.</summary>
        public static float InverseLerp(float a, float b, float value)
        {
            if (a != b) return Clamp01((value - a) / (b - a));
            return 0f;
        }

        /// <summary>Hermite interpolation from 'from' to 'to', t clamped to 0..1.</summary>
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta) return target;
            return current + Sign(target - current) * maxDelta;
        }

        /// <summary>1 for zero and positive values, -1 for negative ones (Unity's rule).</summary>
        internal static float Sign(float f) { return f >= 0f ? 1f : -1f; }

        /// <summary>t wrapped into 0..length.</summary>
        public static float Repeat(float t, float length)
        {
            return Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        }

        /// <summary>Linear light to sRGB-encoded, with Unity's exact curve (a 2.2 power above 1).</summary>
        public static float LinearToGammaSpace(float value)
        {
            if (value <= 0f) return 0f;
            if (value <= 0.0031308f) return 12.92f * value;
            if (value < 1f) return 1.055f * (float)Math.Pow(value, 0.4166667f) - 0.055f;
            if (value == 1f) return 1f;
            return (float)Math.Pow(value, 0.45454545f);
        }

        /// <summary>sRGB-encoded to linear light, the inverse of LinearToGammaSpace (used by Color.linear).</summary>
        internal static float GammaToLinearSpace(float value)
        {
            if (value <= 0.04045f) return value / 12.92f;
            if (value < 1f) return (float)Math.Pow((value + 0.055f) / 1.055f, 2.4f);
            if (value == 1f) return 1f;
            return (float)Math.Pow(value, 2.2f);
        }

        [StructLayout(LayoutKind.Explicit)]
        struct FloatBits
        {
            [FieldOffset(0)] public float F;
            [FieldOffset(0)] public uint U;
        }

        /// <summary>An IEEE 754 half-precision value (as stored in a 16-bit texture) to a float.</summary>
        public static float HalfToFloat(ushort val)
        {
            uint sign = (uint)(val >> 15) << 31;
            int exp = (val >> 10) & 0x1F;
            uint mant = (uint)(val & 0x3FF);
            FloatBits bits = default;
            if (exp == 0)
            {
                // Zero or a subnormal half: mant × 2^-24, exact in a float.
                float v = mant * (1f / 16777216f);
                return sign != 0 ? -v : v;
            }
            if (exp == 31)
            {
                bits.U = sign | 0x7F800000u | (mant << 13);
                return bits.F;
            }
            bits.U = sign | ((uint)(exp - 15 + 127) << 23) | (mant << 13);
            return bits.F;
        }

        // Ken Perlin's reference permutation, doubled so that lookups need no wrap.
        static readonly int[] perm = MakePermutation();

        static int[] MakePermutation()
        {
            int[] p =
            {
                151, 160, 137, 91, 90, 15, 131, 13, 201, 95, 96, 53, 194, 233, 7, 225, 140, 36, 103, 30, 69, 142,
                8, 99, 37, 240, 21, 10, 23, 190, 6, 148, 247, 120, 234, 75, 0, 26, 197, 62, 94, 252, 219, 203, 117,
                35, 11, 32, 57, 177, 33, 88, 237, 149, 56, 87, 174, 20, 125, 136, 171, 168, 68, 175, 74, 165, 71,
                134, 139, 48, 27, 166, 77, 146, 158, 231, 83, 111, 229, 122, 60, 211, 133, 230, 220, 105, 92, 41,
                55, 46, 245, 40, 244, 102, 143, 54, 65, 25, 63, 161, 1, 216, 80, 73, 209, 76, 132, 187, 208, 89,
                18, 169, 200, 196, 135, 130, 116, 188, 159, 86, 164, 100, 109, 198, 173, 186, 3, 64, 52, 217, 226,
                250, 124, 123, 5, 202, 38, 147, 118, 126, 255, 82, 85, 212, 207, 206, 59, 227, 47, 16, 58, 17, 182,
                189, 28, 42, 223, 183, 170, 213, 119, 248, 152, 2, 44, 154, 163, 70, 221, 153, 101, 155, 167, 43,
                172, 9, 129, 22, 39, 253, 19, 98, 108, 110, 79, 113, 224, 232, 178, 185, 112, 104, 218, 246, 97,
                228, 251, 34, 242, 193, 238, 210, 144, 12, 191, 179, 162, 241, 81, 51, 145, 235, 249, 14, 239, 107,
                49, 192, 214, 31, 181, 199, 106, 157, 184, 84, 204, 176, 115, 121, 50, 45, 127, 4, 150, 254, 138,
                236, 205, 93, 222, 114, 67, 29, 24, 72, 243, 141, 128, 195, 78, 66, 215, 61, 156, 180
            };
            int[] doubled = new int[512];
            for (int i = 0; i < 512; i++) doubled[i] = p[i & 255];
            return doubled;
        }

        static float Fade(float t) { return t * t * t * (t * (t * 6f - 15f) + 10f); }

        // One of the four unit diagonal gradients, dotted with the offset (x, y).
        static float Grad(int hash, float x, float y)
        {
            return (((hash & 1) == 0 ? x : -x) + ((hash & 2) == 0 ? y : -y)) * 0.70710678f;
        }

        /// <summary>
        /// 2D Perlin gradient noise, moved into roughly 0..1 as Unity's is (about 0.465 at whole
        /// numbers; it may stray a little below 0 or above 1).
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            float fx = (float)Math.Floor(x), fy = (float)Math.Floor(y);
            int xi = (int)((long)fx & 255), yi = (int)((long)fy & 255);
            x -= fx;
            y -= fy;
            float u = Fade(x), v = Fade(y);
            int a = perm[xi] + yi, b = perm[xi + 1] + yi;
            float n0 = Grad(perm[a], x, y) + u * (Grad(perm[b], x - 1f, y) - Grad(perm[a], x, y));
            float n1 = Grad(perm[a + 1], x, y - 1f) + u * (Grad(perm[b + 1], x - 1f, y - 1f) - Grad(perm[a + 1], x, y - 1f));
            float n = n0 + v * (n1 - n0);
            return (n + 0.69f) / (0.793f + 0.69f);
        }
    }
}
