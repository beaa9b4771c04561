// A small working replacement of Keystone's weather query, written from the plug-in's calls.
// There is no weather here but what Set gives: one WeatherHere and one WeatherShade, the same
// everywhere and at every time, and the cloud-deck light and lightning flash set by hand.
using UnityEngine;

namespace Keystone
{
    /// <summary>The weather, as a weather provider would report it.</summary>
    public static class Weather
    {
        private static WeatherHere here = WeatherHere.Clear;
        private static WeatherShade shade = WeatherShade.Clear;

        /// <summary>True once Set has given a weather, until Clear.</summary>
        public static bool There { get; private set; }

        /// <summary>
        /// Sets the weather reported from now on, everywhere (stand-in only).
        /// </summary>
        public static void Set(WeatherHere here, WeatherShade shade)
        {
            Weather.here = here;
            Weather.shade = shade;
            There = true;
        }

        /// <summary>
        /// No weather provider again: There false, clear weather, no cloud-deck light and no
        /// flash (stand-in only).
        /// </summary>
        public static void Clear()
        {
            here = WeatherHere.Clear;
            shade = WeatherShade.Clear;
            There = false;
            CloudLight = new Color(0f, 0f, 0f, 1f);
            CloudLightCover = 0f;
            CloudLightAt = float.NegativeInfinity;
            FlashLight = new Color(0f, 0f, 0f, 1f);
            FlashLightFrom = new Vector3(0f, 1f, 0f);
            FlashLightRound = 0f;
            FlashLightFrame = -1;
        }

        /// <summary>How the clouds between a place and the sun shade it: the set shade.</summary>
        public static WeatherShade Shade(CelestialBody body, Vector3d place, Vector3d toSun, double ut)
        {
            return shade;
        }

        /// <summary>The weather at a world position: the set weather.</summary>
        public static WeatherHere At(CelestialBody body, Vector3d place)
        {
            return here;
        }

        /// <summary>The weather at a latitude and longitude (degrees) and time: the set weather.</summary>
        public static WeatherHere At(CelestialBody body, double latitude, double longitude, double ut)
        {
            return here;
        }

        /// <summary>The light under the cloud deck overhead, linear colour (settable in the stand-in).</summary>
        public static Color CloudLight { get; set; } = new Color(0f, 0f, 0f, 1f);

        /// <summary>How much of the sky that deck covers, 0 to 1 (settable in the stand-in).</summary>
        public static float CloudLightCover { get; set; }

        /// <summary>
        /// Time.unscaledTime when the deck's light was last worked out; a reading ten or more
        /// seconds old counts as none (settable in the stand-in).
        /// </summary>
        public static float CloudLightAt { get; set; } = float.NegativeInfinity;

        /// <summary>A lightning flash's light, linear colour (settable in the stand-in).</summary>
        public static Color FlashLight { get; set; } = new Color(0f, 0f, 0f, 1f);

        /// <summary>The direction the flash comes from, in world space (settable in the stand-in).</summary>
        public static Vector3 FlashLightFrom { get; set; } = new Vector3(0f, 1f, 0f);

        /// <summary>How much of the flash lights all round, 0 to 1 (settable in the stand-in).</summary>
        public static float FlashLightRound { get; set; }

        /// <summary>Time.frameCount of the frame the flash is in; -1 for none (settable in the stand-in).</summary>
        public static int FlashLightFrame { get; set; } = -1;
    }

    /// <summary>How clouds shade a place from the sun and the sky.</summary>
    public struct WeatherShade
    {
        /// <summary>The sunlight let through, 0 to 1.</summary>
        public float Sun;

        /// <summary>The sky's light, against a clear sky's (1); up to 4.</summary>
        public float Sky;

        /// <summary>How grey (overcast) the light is, 0 to 1.</summary>
        public float Grey;

        /// <summary>True when the weather provider dims the sun itself already.</summary>
        public bool SunDimmed;

        /// <summary>A clear sky: all the sun, the sky as it is, nothing grey (stand-in only).</summary>
        public static WeatherShade Clear => new WeatherShade { Sun = 1f, Sky = 1f, Grey = 0f, SunDimmed = false };
    }

    /// <summary>The weather at a place.</summary>
    public struct WeatherHere
    {
        /// <summary>The low, middle and high cloud layers.</summary>
        public CloudLayer Low, Middle, High;

        /// <summary>Dust in the air, 0 to 1.</summary>
        public float Dust;

        /// <summary>How far one can see, in metres.</summary>
        public float Seeing;

        /// <summary>Fog, 0 to 1.</summary>
        public float Fog;

        /// <summary>How deep the fog is, in metres.</summary>
        public float FogDeep;

        /// <summary>Rain, 0 to 1.</summary>
        public float Rain;

        /// <summary>Snow, 0 to 1.</summary>
        public float Snow;

        /// <summary>Clean air: no cloud, no dust, fog, rain or snow, and 100 km to see (stand-in only).</summary>
        public static WeatherHere Clear => new WeatherHere { Seeing = 100000f };
    }

    /// <summary>One layer of cloud.</summary>
    public struct CloudLayer
    {
        /// <summary>How much of the sky it covers, 0 to 1.</summary>
        public float Cover;

        /// <summary>Its top and its base, metres above sea level.</summary>
        public float Top, Base;

        /// <summary>What kind of cloud it is.</summary>
        public CloudKind Kind;
    }

    /// <summary>The kinds of cloud layer.</summary>
    public enum CloudKind
    {
        Shallow,
        Thick,
        Cirrus,
        CirrusCleared,
        Stratus,
    }
}
