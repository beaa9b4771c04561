// A small working replacement of Keystone's film look (the grade handed to a post-processing back
// end), written from the plug-in's calls. No back end is here: one may be offered by hand, and
// the last grade asked for is kept.
using System.Globalization;
using UnityEngine;

namespace Keystone
{
    /// <summary>A post-processing back end that can apply a grade.</summary>
    public interface IFilm
    {
        /// <summary>True when the picture keeps more than white (HDR).</summary>
        bool Wide { get; }

        /// <summary>The back end's name, for display.</summary>
        string Name { get; }
    }

    /// <summary>Where a grade goes: the best back end installed, or why there is none.</summary>
    public static class Film
    {
        /// <summary>What WhyNot says while nothing has been offered.</summary>
        public const string NoneInstalled = "No post-processing is installed, so there is nothing to develop the picture with.";

        /// <summary>The back end in use, or null when there is none.</summary>
        public static IFilm Best { get; private set; }

        /// <summary>Why there is no back end, as a sentence.</summary>
        public static string WhyNot { get; private set; } = NoneInstalled;

        /// <summary>The last grade asked for (stand-in only); Grade.None before any.</summary>
        public static Grade Asked { get; private set; } = Grade.None;

        /// <summary>Who asked for it last (stand-in only); null before any.</summary>
        public static string AskedBy { get; private set; }

        /// <summary>How many times a grade was asked for (stand-in only).</summary>
        public static int Asks { get; private set; }

        /// <summary>Hands this frame's grade to the back end under the asker's name.</summary>
        public static void Ask(string who, Grade grade)
        {
            Asked = grade;
            AskedBy = who;
            Asks++;
        }

        /// <summary>
        /// Installs a back end (or none, with null) and the reason given when there is none
        /// (stand-in only). A null reason with no back end is the plain NoneInstalled sentence.
        /// </summary>
        public static void Offer(IFilm film, string whyNot)
        {
            Best = film;
            WhyNot = whyNot ?? (film == null ? NoneInstalled : "");
        }

        /// <summary>No back end, and nothing asked (stand-in only).</summary>
        public static void Reset()
        {
            Best = null;
            WhyNot = NoneInstalled;
            Asked = Grade.None;
            AskedBy = null;
            Asks = 0;
        }
    }

    /// <summary>
    /// A colour grade: plain data the back end applies. Grade.None changes nothing: no curve, no
    /// exposure, no added contrast or colour, white tints, no glow, occlusion, vignette, fringe or
    /// grain.
    /// </summary>
    public struct Grade
    {
        /// <summary>The tone curve: 0 none (linear); other numbers are the back end's curves.</summary>
        public int curve;

        /// <summary>Exposure, in stops.</summary>
        public float exposure;

        /// <summary>Contrast added, 0 for none.</summary>
        public float contrast;

        /// <summary>Colour (saturation) added, 0 for none.</summary>
        public float colour;

        /// <summary>Warmth: above 0 warmer, below cooler.</summary>
        public float warmth;

        /// <summary>The tint of the shadows (white for none).</summary>
        public Color dark;

        /// <summary>The tint of the highlights (white for none).</summary>
        public Color bright;

        /// <summary>The glow (bloom) strength, 0 for none.</summary>
        public float glow;

        /// <summary>The brightness the glow starts from.</summary>
        public float glowFrom;

        /// <summary>How wide the glow spreads.</summary>
        public float glowWide;

        /// <summary>The glow's tint (white for none).</summary>
        public Color glowTint;

        /// <summary>Darkening of creases and nooks (ambient occlusion), 0 for none.</summary>
        public float nooks;

        /// <summary>Darker corners (vignette), 0 for none.</summary>
        public float corners;

        /// <summary>Colour fringing towards the edges, 0 for none.</summary>
        public float fringe;

        /// <summary>Film grain, 0 for none.</summary>
        public float grain;

        /// <summary>The neutral grade; a fresh copy each time.</summary>
        public static Grade None => new Grade
        {
            curve = 0,
            exposure = 0f,
            contrast = 0f,
            colour = 0f,
            warmth = 0f,
            dark = new Color(1f, 1f, 1f, 1f),
            bright = new Color(1f, 1f, 1f, 1f),
            glow = 0f,
            glowFrom = 1f,
            glowWide = 0f,
            glowTint = new Color(1f, 1f, 1f, 1f),
            nooks = 0f,
            corners = 0f,
            fringe = 0f,
            grain = 0f,
        };

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "curve " + curve.ToString(c)
                + ", exposure " + exposure.ToString("F2", c)
                + ", contrast " + contrast.ToString("F3", c)
                + ", colour " + colour.ToString("F3", c)
                + ", warmth " + warmth.ToString("F3", c)
                + ", dark " + Tint(dark) + ", bright " + Tint(bright)
                + ", glow " + glow.ToString("F2", c) + " from " + glowFrom.ToString("F3", c)
                + " wide " + glowWide.ToString("F1", c) + " tint " + Tint(glowTint)
                + ", nooks " + nooks.ToString("F2", c)
                + ", corners " + corners.ToString("F2", c)
                + ", fringe " + fringe.ToString("F2", c)
                + ", grain " + grain.ToString("F3", c);
        }

        private static string Tint(Color t)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + t.r.ToString("F3", c) + ", " + t.g.ToString("F3", c) + ", " + t.b.ToString("F3", c) + ")";
        }
    }
}
