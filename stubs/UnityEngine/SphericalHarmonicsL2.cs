// Stand-in for Unity's SphericalHarmonicsL2: a plain managed L2 (nine-coefficient) spherical-harmonic
// light probe per colour channel, with the standard real SH basis in Unity's order and signs
// (constants 0.282095, 0.488603, 1.092548, 0.315392, 0.546274) and the cosine-lobe convolution of
// "Stupid Spherical Harmonics (SH) Tricks" (P.-P. Sloan), so that Evaluate gives irradiance / pi: what a
// white diffuse surface facing that way shows. AddAmbientLight(c) evaluates to c in every direction;
// AddDirectionalLight(d, c, i) evaluates to c * i in the direction d (Unity's 16 pi / 17 normalisation).
using System;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// An L2 light probe: 3 channels x 9 coefficients, a value type (copies are independent).
    /// The coefficients are held as the probe's shader-ready values: each is the radiance
    /// coefficient already multiplied by its convolution factor (1, 2/3, 1/4 by band) and its
    /// basis constant, so a probe is evaluated by the plain polynomials
    /// 1, y, z, x, xy, yz, 3z^2 - 1, xz, x^2 - y^2 (coefficients 0 to 8).
    /// </summary>
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        float shr0, shr1, shr2, shr3, shr4, shr5, shr6, shr7, shr8;
        float shg0, shg1, shg2, shg3, shg4, shg5, shg6, shg7, shg8;
        float shb0, shb1, shb2, shb3, shb4, shb5, shb6, shb7, shb8;

        // The basis constants of the real SH basis (band 0, 1, 2).
        const double Y00 = 0.28209479177387814;  // 1/2 sqrt(1/pi)
        const double Y1 = 0.48860251190291992;   // sqrt(3/(4 pi))
        const double Y2 = 1.0925484305920792;    // 1/2 sqrt(15/pi)
        const double Y20 = 0.31539156525252005;  // 1/4 sqrt(5/pi)
        const double Y22 = 0.54627421529603959;  // 1/4 sqrt(15/pi)

        // Cosine-lobe convolution, band by band, divided by pi: A0 = pi, A1 = 2 pi / 3, A2 = pi / 4.
        const double A0 = 1.0, A1 = 2.0 / 3.0, A2 = 1.0 / 4.0;

        /// <summary>Unity's normalisation of a directional light: 16 pi / 17, so that it evaluates
        /// to its own colour in its own direction.</summary>
        const double DirectionalNormalization = 16.0 * Math.PI / 17.0;

        // What a directional light of unit colour from direction d adds to coefficient i, as a
        // factor of polynomial i at d: convolution * basis constant^2.
        static readonly float[] lobe =
        {
            (float)(A0 * Y00 * Y00),
            (float)(A1 * Y1 * Y1), (float)(A1 * Y1 * Y1), (float)(A1 * Y1 * Y1),
            (float)(A2 * Y2 * Y2), (float)(A2 * Y2 * Y2), (float)(A2 * Y20 * Y20), (float)(A2 * Y2 * Y2), (float)(A2 * Y22 * Y22)
        };

        /// <summary>Coefficient 'coefficient' (0..8) of channel 'rgb' (0 red, 1 green, 2 blue).</summary>
        public float this[int rgb, int coefficient]
        {
            get
            {
                switch (Index(rgb, coefficient))
                {
                    case 0: return shr0;
                    case 1: return shr1;
                    case 2: return shr2;
                    case 3: return shr3;
                    case 4: return shr4;
                    case 5: return shr5;
                    case 6: return shr6;
                    case 7: return shr7;
                    case 8: return shr8;
                    case 9: return shg0;
                    case 10: return shg1;
                    case 11: return shg2;
                    case 12: return shg3;
                    case 13: return shg4;
                    case 14: return shg5;
                    case 15: return shg6;
                    case 16: return shg7;
                    case 17: return shg8;
                    case 18: return shb0;
                    case 19: return shb1;
                    case 20: return shb2;
                    case 21: return shb3;
                    case 22: return shb4;
                    case 23: return shb5;
                    case 24: return shb6;
                    case 25: return shb7;
                    case 26: return shb8;

                    default: throw new IndexOutOfRangeException("Invalid index!");
                }
            }
            set
            {
                switch (Index(rgb, coefficient))
                {
                    case 0: shr0 = value; break;
                    case 1: shr1 = value; break;
                    case 2: shr2 = value; break;
                    case 3: shr3 = value; break;
                    case 4: shr4 = value; break;
                    case 5: shr5 = value; break;
                    case 6: shr6 = value; break;
                    case 7: shr7 = value; break;
                    case 8: shr8 = value; break;
                    case 9: shg0 = value; break;
                    case 10: shg1 = value; break;
                    case 11: shg2 = value; break;
                    case 12: shg3 = value; break;
                    case 13: shg4 = value; break;
                    case 14: shg5 = value; break;
                    case 15: shg6 = value; break;
                    case 16: shg7 = value; break;
                    case 17: shg8 = value; break;
                    case 18: shb0 = value; break;
                    case 19: shb1 = value; break;
                    case 20: shb2 = value; break;
                    case 21: shb3 = value; break;
                    case 22: shb4 = value; break;
                    case 23: shb5 = value; break;
                    case 24: shb6 = value; break;
                    case 25: shb7 = value; break;
                    case 26: shb8 = value; break;

                    default: throw new IndexOutOfRangeException("Invalid index!");
                }
            }
        }

        static int Index(int rgb, int coefficient)
        {
            if (rgb < 0 || rgb > 2 || coefficient < 0 || coefficient > 8) throw new IndexOutOfRangeException("Invalid index!");
            return rgb * 9 + coefficient;
        }

        /// <summary>Adds light of the colour from every direction alike (alpha is ignored).</summary>
        public void AddAmbientLight(Color color)
        {
            shr0 += color.r;
            shg0 += color.g;
            shb0 += color.b;
        }

        /// <summary>
        /// Adds a directional light arriving from 'direction' (pointing towards the light), of the
        /// colour times the intensity. Evaluated in that direction it gives color * intensity; square
        /// to it, about 0.09 of that; opposite it, about zero.
        /// </summary>
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            float k = (float)(intensity * DirectionalNormalization);
            float[] p = new float[9];
            Polynomials(direction, p);
            for (int i = 0; i < 9; i++)
            {
                float w = k * lobe[i] * p[i];
                this[0, i] += color.r * w;
                this[1, i] += color.g * w;
                this[2, i] += color.b * w;
            }
        }

        static void Polynomials(Vector3 n, float[] p)
        {
            float x = n.x, y = n.y, z = n.z;
            p[0] = 1f;
            p[1] = y;
            p[2] = z;
            p[3] = x;
            p[4] = x * y;
            p[5] = y * z;
            p[6] = 3f * z * z - 1f;
            p[7] = x * z;
            p[8] = x * x - y * y;
        }

        /// <summary>
        /// The probe's light (irradiance / pi) seen by a surface facing each direction, written
        /// to results (alpha 1). results must be at least as long as directions.
        /// </summary>
        public void Evaluate(Vector3[] directions, Color[] results)
        {
            if (directions == null) throw new ArgumentNullException(nameof(directions));
            if (results == null) throw new ArgumentNullException(nameof(results));
            if (directions.Length == 0) return;
            if (results.Length < directions.Length)
                throw new ArgumentException("Length of results is smaller than directions.", nameof(results));
            float[] p = new float[9];
            for (int d = 0; d < directions.Length; d++)
            {
                Polynomials(directions[d], p);
                float r = 0f, g = 0f, b = 0f;
                for (int i = 0; i < 9; i++)
                {
                    r += this[0, i] * p[i];
                    g += this[1, i] * p[i];
                    b += this[2, i] * p[i];
                }
                results[d] = new Color(r, g, b, 1f);
            }
        }

        /// <summary>Exact comparison of all 27 coefficients.</summary>
        public static bool operator ==(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs)
        {
            return lhs.shr0 == rhs.shr0 && lhs.shr1 == rhs.shr1 && lhs.shr2 == rhs.shr2 && lhs.shr3 == rhs.shr3 && lhs.shr4 == rhs.shr4 && lhs.shr5 == rhs.shr5 && lhs.shr6 == rhs.shr6 && lhs.shr7 == rhs.shr7 && lhs.shr8 == rhs.shr8 &&
                lhs.shg0 == rhs.shg0 && lhs.shg1 == rhs.shg1 && lhs.shg2 == rhs.shg2 && lhs.shg3 == rhs.shg3 && lhs.shg4 == rhs.shg4 && lhs.shg5 == rhs.shg5 && lhs.shg6 == rhs.shg6 && lhs.shg7 == rhs.shg7 && lhs.shg8 == rhs.shg8 &&
                lhs.shb0 == rhs.shb0 && lhs.shb1 == rhs.shb1 && lhs.shb2 == rhs.shb2 && lhs.shb3 == rhs.shb3 && lhs.shb4 == rhs.shb4 && lhs.shb5 == rhs.shb5 && lhs.shb6 == rhs.shb6 && lhs.shb7 == rhs.shb7 && lhs.shb8 == rhs.shb8;
        }

        public static bool operator !=(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs) { return !(lhs == rhs); }

        public bool Equals(SphericalHarmonicsL2 other) { return this == other; }
        public override bool Equals(object other) { return other is SphericalHarmonicsL2 sh && this == sh; }

        public override int GetHashCode()
        {
            int hash = 17;
            for (int c = 0; c < 3; c++)
            {
                for (int i = 0; i < 9; i++) hash = hash * 23 + this[c, i].GetHashCode();
            }
            return hash;
        }
    }
}
