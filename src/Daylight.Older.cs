/*
 * Works out once a frame, in LateUpdate, a spherical-harmonics ambient probe for the place the
 * active craft or the space centre stands. The probe holds a floor of least light, sky light
 * shaped by the air, the cloud and the walls found nearby, light from the ground below in its
 * sampled colour, and sunlight thrown back by other bodies. The same pass tints and scales the
 * scene's sun for its path through the air, deepens shadows, draws the shadow cascades in close,
 * and builds a dimmer cabin probe while easing the cabin lamps. Camera.onPreCull calls Before,
 * which gives the craft probe to the cameras round the craft and the cabin probe to interior
 * cameras, and puts back the saved ambient mode and sun intensity for every other camera. Each
 * game value is saved before it is first changed, and put back when the toggle goes off or the
 * component is destroyed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Keystone;
using KSP.UI;

namespace NaturalLight
{
    // Light as it really falls: from the sky above and the ground below, from
    // the other worlds in the sky, and from a low sun which stays golden. The
    // lighting is worked out once a frame and handed to the game's cameras just
    // before they draw (Camera.onPreCull).
    [KSPAddon(KSPAddon.Startup.AllGameScenes, false)]
    public sealed class Daylight : MonoBehaviour
    {
        /// <summary>
        /// The key the settings page is registered and looked up under, and also the name prefix
        /// that keeps lamps out of the cabin dimming in CabinLamps.
        /// </summary>
        const string Name = "Natural Light";
        public const string Version = "0.10.4";

        /// <summary>
        /// Static, so one page serves every scene; Setup registers it again whenever Kit.Find(Name)
        /// no longer returns this same object.
        /// </summary>
        static Keystone.Mod mod;
        internal static Mod Page { get { return mod; } }
        static Keystone.Toggle on;
        /// <summary>
        /// Sliders and toggles are cast to float or bool where they are used, so a change on the
        /// page takes effect on the next frame.
        /// </summary>
        static Keystone.Slider sky, ground, dark, worlds, eyes, golden, shadows;
        static Keystone.Choice through;
        static Keystone.Toggle fine;
        static Keystone.Toggle inside;
        static Keystone.Toggle rays;
        static Keystone.Slider thrown;
        public static Keystone.Toggle Engines, Floods, Filmed, Windows, Deep, Shafts, Smoke, Crew, Runway, Veil;
        public static Keystone.Slider EngineLight, FloodLight, Beams, Punch, Glow, Eye, Creases, Marks, Grain, WindowLight, SkyGlow, SkySeed, ShaftLight, RunwayLight;
        // How many stops the cloud overhead takes off the light, for anything
        // else that needs it.
        public static float Clouded;
        /// <summary>
        /// True only while LateUpdate has found a place to light from; it is cleared whenever the
        /// toggle is off or there is no craft or space centre.
        /// </summary>
        public static bool Near;
        // Where the craft is, for anything else standing by it to work from.
        public static Vector3d Here;
        /// <summary>
        /// Set together with Here each time a place is found; neither is cleared when none is
        /// found, so they keep their last values.
        /// </summary>
        public static CelestialBody Body;
        // How much of the air lies overhead (0: in space), for anything that
        // paints the air itself and would look different in thinner air.
        public static float Air;
        /// <summary>
        /// False until Setup has created the toggle, so other parts may ask before this component
        /// wakes.
        /// </summary>
        public static bool On { get { return on != null && (bool)on; } }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at the instance being
        /// destroyed.
        /// </summary>
        static Daylight running;
        float nextReport;
        /// <summary>
        /// The craft probe from the last full LateUpdate pass; have says whether this frame's pass
        /// got that far, and Before uses the probe only then.
        /// </summary>
        UnityEngine.Rendering.SphericalHarmonicsL2 probe;
        bool have;
        /// <summary>
        /// The ambient mode the game had before Before first switched to Custom; changed says it
        /// has been saved and must be put back.
        /// </summary>
        UnityEngine.Rendering.AmbientMode itsMode;
        bool changed;
        /// <summary>
        /// True while sun.color holds a colour set here; restoring sets the colour to white, not to
        /// a saved colour.
        /// </summary>
        bool tinting;
        /// <summary>
        /// Null until the config file has been checked once, then the cached answer for the rest of
        /// the session.
        /// </summary>
        static bool? othersDo;
        /// <summary>
        /// Once a weather query throws, this stays true for the session and the clouds count as
        /// clear.
        /// </summary>
        static bool cloudsBroken;
        /// <summary>
        /// Reported by the weather query: the sun is dimmed elsewhere already, so Before leaves its
        /// intensity alone.
        /// </summary>
        static bool sunDimmedElsewhere;
        /// <summary>
        /// The clear and the clouded total light from the last UnderCloud call.
        /// </summary>
        float clearLightWas;
        float lightWas;
        /// <summary>
        /// The game's own four-cascade split, saved when FineShadows first changes it; haveSplit
        /// says it must be restored.
        /// </summary>
        Vector3 itsSplit;
        bool haveSplit;
        /// <summary>
        /// Cached like othersDo: whether the same config file sets terrainShadows to True.
        /// </summary>
        static bool? scattererShadows;
        /// <summary>
        /// True while sun.intensity has been scaled for cloud; GiveStrengthBack writes strengthWas
        /// back and clears it.
        /// </summary>
        bool strengthSet;
        UnityEngine.Rendering.SphericalHarmonicsL2 insideProbe;
        bool haveInside;

        /// <summary>
        /// The first line of the panel readout, rebuilt at most every half second.
        /// </summary>
        string report = "";
        /// <summary>
        /// Mid grey until the first sample; groundAt starts at -10 so the first LateUpdate samples
        /// at once, since the real time minus -10 is already past 0.5.
        /// </summary>
        Color groundNow = new Color(0.3f, 0.3f, 0.3f);
        float groundAt = -10f;
        /// <summary>
        /// How open each side is, in the order north, east, south, west that Sides reads; all 1
        /// when no rays are cast.
        /// </summary>
        readonly float[] openSides = { 1f, 1f, 1f, 1f };
        /// <summary>
        /// The share of the direct sun the cloud lets through, 1 under a clear sky; Before scales
        /// sun.intensity by it.
        /// </summary>
        float cloudSunNow = 1f;
        /// <summary>
        /// The clouded total light over the clear total, set by UnderCloud; it dims the ground
        /// light when the craft is near the ground.
        /// </summary>
        float cloudShare = 1f;
        /// <summary>
        /// The colour last written to sun.color, kept so Before can measure how something else
        /// changed it.
        /// </summary>
        Color sunSet = Color.white;
        /// <summary>
        /// The per-channel factor by which some other code altered the sun's colour after it was
        /// set, as Before measured it; SunThrough multiplies the next frame's colour by it.
        /// </summary>
        Color others = Color.white;
        /// <summary>
        /// reaching is the sunlight at the craft with cloud taken out; reachingClear is the same
        /// light without the cloud.
        /// </summary>
        Color reaching = Color.white;
        Color reachingClear = Color.white;
        /// <summary>
        /// The eye's opening for a low sun, eased towards its target in SunThrough; 1 means no
        /// change.
        /// </summary>
        float gain = 1f;
        /// <summary>
        /// NaN means the game's shadow strength has not been saved yet; any other value is the
        /// saved one.
        /// </summary>
        float itsShadows = float.NaN;
        /// <summary>
        /// The luminance of the sun as set, times its intensity; UnderCloud uses it as the clear
        /// sun's share of the light.
        /// </summary>
        float sunClear = 1f;
        /// <summary>
        /// The frame in which sun.color was last set, or -1; Before measures the colour only in
        /// that same frame.
        /// </summary>
        int sunSetAt = -1;
        /// <summary>
        /// strengthWas is the sun's intensity taken at most once per frame, so that several cameras
        /// in one frame do not scale an already scaled value.
        /// </summary>
        float strengthWas = 1f;
        int strengthAt = -1;
        /// <summary>
        /// cabinWas holds each lamp's own intensity and cabinSet holds the one last written here;
        /// when the two no longer match, something else changed the lamp.
        /// </summary>
        readonly Dictionary<Light, float> cabinWas = new Dictionary<Light, float>();
        readonly Dictionary<Light, float> cabinSet = new Dictionary<Light, float>();
        readonly List<Light> cabin = new List<Light>();
        /// <summary>
        /// Starts at -10 so the first CabinLamps call scans for lamps at once; after that the scan
        /// runs every two seconds.
        /// </summary>
        float cabinLooked = -10f;
        /// <summary>
        /// The cabin lamps' current scale, eased towards the wanted level; 1 leaves the lamps as
        /// they were.
        /// </summary>
        float cabinLevel = 1f;

        // The light round the craft, averaged over six ways, for anything else
        // that needs it.
        public static Color Around = Color.black;
        /// <summary>
        /// sixWays and sixFound serve the Around average in LateUpdate; six and sixLights serve
        /// InsideLight.
        /// </summary>
        static readonly Vector3[] sixWays = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        static readonly Color[] sixFound = new Color[6];
        static readonly Vector3[] six = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        static readonly Color[] sixLights = new Color[6];

        // Where to read the lighting from right now, or false if there is none:
        // a craft (and where it is, the air above it and which side the ground
        // is on), or, in the space centre, the body whose space centre this is
        // and the place itself.
        static bool Where(out CelestialBody body, out Vector3d place, out double height, out double above, out double latitude, out double longitude, out bool overWater)
        {
            // The outs are cleared first, so every false return leaves them at zero or null.
            body = null; place = Vector3d.zero;
            height = above = latitude = longitude = 0; overWater = false;
            if (HighLogic.LoadedSceneIsFlight)
            {
                // FlightGlobals.ready is checked before ActiveVessel is read; a vessel with no
                // mainBody gives no place.
                Vessel v = FlightGlobals.ready ? FlightGlobals.ActiveVessel : null;
                if (v == null || v.mainBody == null) return false;
                body = v.mainBody;
                place = v.GetWorldPos3D();
                // Below sea level the height counts as zero, so the air and the sky's size are
                // taken as at sea level.
                height = Math.Max(0, v.altitude);
                // radarAltitude is the height over the terrain below, which the ray casts and the
                // ground patch size work from.
                above = Math.Max(0, v.radarAltitude);
                latitude = v.latitude; longitude = v.longitude;
                // Over water only where the body has an ocean and the terrain under the craft lies
                // below sea level; GroundColour uses it to favour same-side samples.
                overWater = body.ocean && v.terrainAltitude < 0;
                return true;
            }
            if (HighLogic.LoadedScene == GameScenes.SPACECENTER && SpaceCenter.Instance != null
                && SpaceCenter.Instance.SpaceCenterTransform != null)
            {
                // When the space centre names no body, the home body stands in.
                body = SpaceCenter.Instance.cb != null ? SpaceCenter.Instance.cb : FlightGlobals.GetHomeBody();
                if (body == null) return false;
                place = SpaceCenter.Instance.SpaceCenterTransform.position;
                // Latitude, longitude and height come from the space centre's world position;
                // above stays 0 because the place is on the ground.
                body.GetLatLonAlt(place, ref latitude, ref longitude, ref height);
                height = Math.Max(0, height);
                above = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The sun's culling mask when there is a sun light; otherwise a fixed mask.
        /// </summary>
        public static int Lit
        {
            get { return Sun.Instance != null && Sun.Instance.sunLight != null ? Sun.Instance.sunLight.cullingMask : -1115681; }
        }

        // The mod's page of settings, registered once.
        public static void Setup()
        {
            // Registers when there is no page yet, or when the kit's page under this name is a
            // different object from the one held here.
            if (mod == null || Kit.Find(Name) != mod)
            {
                mod = Kit.Register(Name, Version,
                    "Light as it really falls: from the sky and the ground in their own colours, from the other worlds in the sky, from a low sun that stays golden, from the flame of an engine and from floodlights at the launch sites by night, instead of from the sun and one flat grey alone.");
                on = mod.Toggle("on", "Natural light", true,
                    "Off: the game's own light again, all of it: one flat grey for whatever the sun does not reach, and no light from engines or at launch sites.");
                sky = mod.Slider("sky", "Sky light", 1f, 0f, 2.5f, "", 2,
                    "How strongly the sky lights what faces it. Only where there is air, and by day.");
                ground = mod.Slider("ground", "Ground light", 1f, 0f, 2.5f, "", 2,
                    "How strongly the ground, or the planet below, lights what faces it: in the ground's own colour, and only where the sun is on that ground.");
                dark = mod.Slider("dark", "Darkest", 0.045f, 0f, 0.25f, "", 3,
                    "The least light there ever is, so that the night side is dark but not black. The game's own flat light is 0.06 in space and 0.24 in air, by night as by day: raise this towards that if nights are too dark to fly in.");
                rays = mod.Toggle("rays", "Light found by rays", true,
                    "Rays are cast from the craft in every direction, to find what is round it: a hangar wall, a crater's side, an overhang. The sky then lights the craft only from where it can be seen, and whatever the rays find lights it from there, in its own colour, as brightly as the sun and the sky are on it (a second ray, towards the sun, says whether it is in shadow: the craft's own shadow included). Near the ground only.");
                thrown = mod.Slider("thrown", "Light thrown back", 1f, 0f, 2.5f, "", 2,
                    "How strongly what the rays find lights the craft.");
                inside = mod.Toggle("inside", "Inside the craft too", true,
                    "The cockpit, and the crew's portraits, lit by a share of the light outside and by the cabin's own glow, instead of by the game's one flat grey: in a planet's shadow the crew sit in a dim cabin, as the craft they are in sits in the dark.");
                mod.Heading("The sun");
                through = mod.Choice("through", "Sun through air", 0, new[] { "if nothing else does", "always", "never" },
                    "A low sun shines through far more air than a high one, and comes out dimmer and redder (or, through Duna's dust, bluer). Scatterer does this already where it is installed and set to: 'if nothing else does' leaves it to Scatterer then.");
                Shafts = mod.Toggle("shafts", "Shafts of sunlight", true,
                    "With the sun in view and something in front of it, a tower, a rocket, the edge of a cloud, its light comes round in shafts through the air. Only where there is air. (A shader of the mod's own, packed for the game's OpenGL on a Mac or Linux and built for Direct3D on Windows.)");
                ShaftLight = mod.Slider("shaftlight", "How strong", 1f, 0f, 3f, "", 2,
                    "How strongly the shafts show.");
                Veil = mod.Toggle("veil", "Rain, snow, fog and dust in the air", true,
                    "With a weather mod installed (Natural Weather), what is in the air veils the distance as it does: the far side of the pad greys out in rain, the hills whiten in snow, fog swallows everything past a hundred metres, a dust storm on Duna is an ochre murk. As far as the weather says one can see, lit as the sky and the ground light it, and brighter towards the sun where the sun is out. (A shader of the mod's own, packed for the game's OpenGL on a Mac or Linux and built for Direct3D on Windows.)");
                golden = mod.Slider("golden", "Low sun", 0.7f, 0f, 1f, "", 2,
                    "A sinking sun is dimmed by the air, and the eye (like any camera) opens up to keep pace: so the last hour of sunlight is still strong, in its evening colour, and throws long clear shadows, instead of fading into grey. 0: no keeping pace, the sun simply dims.");
                shadows = mod.Slider("shadows", "Depth of shadows", 1f, 0f, 1f, "", 2,
                    "The game lets a quarter of the sunlight through every shadow, to keep its flat grey light from looking dead. With the sky and the ground lighting what is in shadow that is not needed: at 1 no sunlight comes through, and shadows are as dark (and, under a blue sky, as blue) as they are. 0: as the game has them.");
                fine = mod.Toggle("fine", "Finer shadows up close", true,
                    "The game keeps its finest shadows for whatever is near the camera, and with the camera drawn in close moves that fineness in with it: but only on Windows' Direct3D. This does the same on a Mac and on Linux, so that one part of a craft throws a clean shadow on another. (Left alone where Scatterer is set to handle shadows itself.)");
                mod.Heading("Other worlds");
                worlds = mod.Slider("worlds", "Light of other worlds", 1f, 0f, 3f, "", 2,
                    "Every world in the sky throws back sunlight: the Mun over Kerbin by night, Kerbin over the Mun, Jool over its moons. Each lights the craft from its own side, in its own colour, by how much of it is lit and how large it stands.");
                eyes = mod.Slider("eyes", "Night eyes", 1f, 0f, 2f, "", 2,
                    "In the dark the eye opens up, and moonlight that is a hundred-thousandth of daylight is enough to see by. How far it does so here: 0 shows other worlds' light as weak as it truly is (next to nothing), 1 makes a full Mun enough to fly by.");
                mod.Heading("Engines");
                Engines = mod.Toggle("engines", "Engine light", true,
                    "A running engine lights what is round it: the craft, the pad, the ground it is landing on.");
                EngineLight = mod.Slider("enginelight", "How bright", 1, 0.2f, 3, "", 2,
                    "How strongly engines light their surroundings.");
                Smoke = mod.Toggle("smoke", "Smoke takes the light", true,
                    "The game draws its smoke as bright at midnight as at noon. With this, an engine's trail and the cloud at a launch are as bright as the light on them: gold at sunrise, dark at night but for the glow of the flame and the launch site's floodlights. By day as the game has it.");
                mod.Heading("Launch sites");
                Floods = mod.Toggle("floods", "Floodlights by night", true,
                    "Launch pads and runways are lit by night, as real ones are: a ring of floodlights on the ground round where a craft is rolled out, which come on as the sun goes down.");
                FloodLight = mod.Slider("floodlight", "How bright", 1, 0.2f, 2.5f, "", 2,
                    "How strongly the floodlights light the craft and the ground.");
                Beams = mod.Slider("beams", "Beams in the air", 1, 0, 3, "", 2,
                    "The floodlights' beams seen in the night air, slanting up over the site. 0: none.");
                Runway = mod.Toggle("runway", "Runway lamps light the ground", true,
                    "The rows of lamps along the runway, and its big lamps at the corners, throw their light on the concrete and the grass round each one, and on whatever stands or rolls past them. They come on with the game's own lamps at dusk.");
                RunwayLight = mod.Slider("runwaylight", "How bright", 1, 0.2f, 3, "", 2,
                    "How strongly the runway's lamps light the ground round them.");
                Windows = mod.Toggle("windows", "Light from windows", true,
                    "The lit windows of the space centre's buildings throw their light on the ground in front of them: as wide as the windows, further out the higher they are, brighter the more of the wall is glass. Where the windows are is found on the buildings themselves.");
                WindowLight = mod.Slider("windowlight", "How bright", 1, 0.2f, 3, "", 2,
                    "How strongly the windows light the ground.");
                mod.Heading("In the buildings");
                Crew = mod.Toggle("crew", "The ground crew stand in the light they are in", true,
                    "In the assembly building and the hangar the game draws the ground crew and their trucks as bright in the darkest corner as under a floodlight, and the rocket's shadow passes over them without touching them. With this each is as bright as the floor it is on, and darkens in the rocket's shadow as the floor does.");
                mod.Heading("Deep sky");
                Deep = mod.Toggle("deep", "Nebulae and a deeper sky", true,
                    "Nebulae, a faint glow along the band of the galaxy, a few far galaxies and some hundreds of brighter coloured stars, laid over the game's own sky of stars. Space stays mostly black. It is all worked out from noise when the game starts (about a second, on the side), and sits on the band of whatever sky is installed.");
                SkyGlow = mod.Slider("skyglow", "How bright", 1, 0, 3, "", 2,
                    "How strongly the deep sky shows.");
                SkySeed = mod.Slider("skyseed", "Which sky", 7, 1, 60, "", 0,
                    "Another number, another sky: different nebulae in different places.");
                mod.Heading("Film");
                Filmed = mod.Toggle("film", "Film look", true,
                    "The picture developed as a film camera's would be. The game cuts off flat whatever is brighter than white; film lets it roll over into a glow. Contrast is stronger, with the colours left as the light makes them; creases and the places where things meet are darker, and the camera's eye opens and closes with how bright the view is. It is done by the TUFX mod's post-processing, and does nothing where TUFX is not installed.");
                Punch = mod.Slider("punch", "Contrast and colour", 1f, 0f, 2f, "", 2,
                    "How strong the film's contrast is. At 1 the colours are left as the light makes them; above 1 colour is added as well, for a stronger look. 0: the film curve alone.");
                Glow = mod.Slider("glow", "Glow", 1f, 0f, 2f, "", 2,
                    "The glow round whatever is very bright: a flame, a lamp, sunlight on white paint.");
                Eye = mod.Slider("eye", "The camera's eye", 1f, 0f, 2f, "", 2,
                    "The exposure follows the view, as an eye or a camera does. In the dark it opens, slowly, and what could not be seen can be (up to three stops, nine times the light). In the light it closes. And it opens no further than the brightest thing in view can bear: with a floodlit rocket or a sunlit planet in sight, everything dark stays dark, stars included. Under cloud (with a weather mod) it opens for the light the clouds take, two or three stops, as a camera's meter does however bright the sky. 0: one exposure always.");
                Grain = mod.Slider("grain", "Grain in the dark", 1, 0, 4, "", 2,
                    "A picture pushed to see in the dark is a little grainy, as film pushed that far is. It is faint as installed. 0: none.");
                Creases = mod.Slider("creases", "Creases", 1f, 0f, 2f, "", 2,
                    "The darkening of creases and of where one thing meets another, which makes a craft look solid. 0: none of this mod's (the TUFX profile's own, if it has any, stays).");
                Marks = mod.Slider("marks", "Lens marks", 1f, 0f, 2f, "", 2,
                    "Slightly darker corners and a trace of colour fringing towards them, as every real lens has.");
            }
        }

        // What is chosen for one of the page's settings, for other parts of the
        // mod to read.
        internal static string Kept(string key)
        {
            // Null before Setup has run.
            return mod == null ? null : mod.Kept(key);
        }

        void Awake()
        {
            // Setup runs first because Readout, LateUpdate and Before all read the page's
            // settings.
            Setup();
            running = this;
            mod.Panel = Readout;
            // A static event, so this handler stays hooked across scenes until OnDestroy removes
            // it.
            Camera.onPreCull += Before;
        }
        void OnDestroy()
        {
            // Puts things back in turn: sun colour and shadow strength, sun intensity, cabin
            // lamps, cascade split, then the ambient mode once Before is unhooked.
            Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
            if (sun != null)
            {
                if (tinting)
                    sun.color = Color.white;
                if (!float.IsNaN(itsShadows)) sun.shadowStrength = itsShadows;
            }
            tinting = false; itsShadows = float.NaN;
            GiveStrengthBack();
            CabinBack();
            if (haveSplit)
            {
                QualitySettings.shadowCascade4Split = itsSplit; haveSplit = false;
            }
            Camera.onPreCull -= Before;
            if (changed) RenderSettings.ambientMode = itsMode;
            changed = false;
            if (running == this) running = null;
            // Clears the panel only if it still holds this instance's Readout, because delegate
            // equality compares both target and method; a newer instance's panel stays.
            if (mod != null && mod.Panel == (System.Action)Readout) mod.Panel = null;
        }
        void Readout()
        {
            // Each other part's report gets its own line, and only when that report is not empty.
            GUILayout.Label(report
                + (EngineLamps.Report.Length > 0 ? "\n" + EngineLamps.Report : "")
                + (Floodlights.Report.Length > 0 ? "\n" + Floodlights.Report : "")
                + (RunwayLamps.Report.Length > 0 ? "\n" + RunwayLamps.Report : "")
                + (Surroundings.Report.Length > 0 ? "\n" + Surroundings.Report : "")
                + (SunShafts.Report.Length > 0 ? "\n" + SunShafts.Report : "")
                + (WeatherVeil.Report.Length > 0 ? "\n" + WeatherVeil.Report : "")
                + (LitSmoke.Report.Length > 0 ? "\n" + LitSmoke.Report : "")
                + (FilmLook.Report.Length > 0 ? "\n" + FilmLook.Report : ""), Host.Small);
        }

        // The globes, read once each off the game's own ground maps.
        sealed class Globe
        {
            /// <summary>
            /// The ground map as 512×256 pixels, in rows from the bottom up as GetPixels32 gives
            /// them.
            /// </summary>
            public Color32[] Map; public int Wide, High;
        }
        static readonly Dictionary<string, Globe> globes = new Dictionary<string, Globe>();

        /// <summary>
        /// The cache also keeps null results, so a body whose map could not be read is not tried
        /// again.
        /// </summary>
        static Globe GlobeOf(CelestialBody body)
        {
            Globe g;
            if (globes.TryGetValue(body.bodyName, out g)) return g;
            Globe made = null;
            try
            {
                // The map comes from the main texture of the body's scaled-space renderer.
                var rend = body.scaledBody != null ? body.scaledBody.GetComponent<Renderer>() : null;
                Texture tex = rend != null && rend.sharedMaterial != null && rend.sharedMaterial.HasProperty("_MainTex") ? rend.sharedMaterial.GetTexture("_MainTex") : null;
                if (tex != null)
                {
                    // Blitting into a 512×256 sRGB render texture first lets a texture of any size
                    // or format be read back; ReadPixels reads from the active render texture, so
                    // it is set here and restored afterwards.
                    RenderTexture small = RenderTexture.GetTemporary(512, 256, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    RenderTexture was = RenderTexture.active;
                    Graphics.Blit(tex, small);
                    RenderTexture.active = small;
                    var read = new Texture2D(512, 256, TextureFormat.RGBA32, false);
                    read.ReadPixels(new Rect(0, 0, 512, 256), 0, 0); read.Apply();
                    RenderTexture.active = was;
                    RenderTexture.ReleaseTemporary(small);
                    // The pixels are copied into a managed array, so the Texture2D can be
                    // destroyed straight away.
                    made = new Globe { Map = read.GetPixels32(), Wide = 512, High = 256 };
                    UnityEngine.Object.Destroy(read);
                }
            }
            catch (Exception e)
            {
                Kit.Log(Name, "could not read the colour of " + body.bodyName + "'s ground (" + e.Message + "): taking it as grey");
            }
            globes[body.bodyName] = made;
            return made;
        }

        // The colour of the ground round lat/lon, averaged over a patch as wide
        // as reach (in degrees). Close to the ground on a world with an ocean,
        // points on the other side of the shore from the craft count for little.
        static Color GroundColour(CelestialBody body, double latitude, double longitude, double reach, bool close, bool overWater)
        {
            Globe g = GlobeOf(body);
            if (g == null) return new Color(0.3f, 0.3f, 0.3f);
            // The patch is kept between 0.4° and 60° wide.
            reach = Math.Max(0.4, Math.Min(60.0, reach));
            float r = 0, gg = 0, b = 0, total = 0;
            bool trust = close && body.ocean && body.pqsController != null;
            // A 5×5 grid at steps of reach/2, covering ±reach round the point: reach 10 at
            // latitude 0 samples latitudes -10, -5, 0, 5 and 10.
            for (int i = -2; i <= 2; i++)
                for (int j = -2; j <= 2; j++)
                {
                    double lat = latitude + reach * i / 2.0;
                    // Longitude steps are divided by the cosine of the latitude, floored at 0.2,
                    // so east–west steps cover about as much ground as north–south ones; at
                    // latitude 60 a step of 5° in latitude becomes 10° in longitude.
                    double lon = longitude + reach * j / 2.0 / Math.Max(0.2, Math.Cos(latitude * Math.PI / 180.0));
                    // Samples within half a degree of a pole are skipped.
                    if (lat > 89.5 || lat < -89.5) continue;
                    // The weight falls with grid distance: 1 at the centre, 1/1.6 = 0.625 next to
                    // it, and 1/5.8 ≈ 0.17 at a corner.
                    float w = 1f / (1f + 0.6f * (j * j + i * i));
                    if (trust)
                    {
                        // If the terrain query throws, the sample counts as dry.
                        bool wet = false;
                        try { wet = body.TerrainAltitude(lat, lon, true) < 0; }
                        catch (Exception) { }
                        // A sample on the other side of the shoreline from the craft keeps only 2%
                        // of its weight.
                        if (wet != overWater) w *= 0.02f;
                    }
                    // The column runs from u = (90 - lon)/360 wrapped into [0,1): longitude 90
                    // maps to column 0, and longitude 0 maps to a quarter of the way across.
                    double u = (90 - lon) / 360.0; u -= Math.Floor(u);
                    // The row runs from latitude -90 at v = 0 to +90 at v = 1.
                    double v = (lat + 90) / 180.0;
                    // The Min keeps v = 1, or a u rounding up to 1, inside the map.
                    int x = Math.Min(g.Wide - 1, (int)(u * g.Wide)), y = Math.Min(g.High - 1, (int)(v * g.High));
                    Color32 c = g.Map[x + y * g.Wide];
                    r += c.r * w; gg += c.g * w; b += c.b * w; total += w;
                }
            // Every sample can be skipped only when the point itself lies within half a degree of
            // a pole; the same grey as an unreadable map is then returned.
            if (total <= 0) return new Color(0.3f, 0.3f, 0.3f);
            return new Color(r / total / 255f, gg / total / 255f, b / total / 255f);
        }

        // The colour of this body's sky: the game's ambient colour for its
        // atmosphere or, where it has scattering wavelengths, the colour they
        // give. Worked out once per body.
        static readonly Dictionary<string, Color> skies = new Dictionary<string, Color>();
        // How much of the sky's and the ground's own colour is kept, against white.
        static float skyKeep = 1, groundKeep = 1;
        static Color SkyOf(CelestialBody body)
        {
            Color c;
            if (skies.TryGetValue(body.bodyName, out c)) return c;
            Color a = body.atmosphericAmbientColor;
            float peak = Mathf.Max(a.r, Mathf.Max(a.g, a.b));
            // The game's ambient colour is scaled so its brightest channel is 1; a colour that is
            // nearly black gives a pale blue instead.
            a = peak > 0.01f ? a / peak : new Color(0.7f, 0.8f, 1f);
            try
            {
                var afg = body.afg;
                // The wavelengths are used only when all three exceed 0.1, which keeps the fourth
                // powers away from zero.
                if (afg != null && afg.waveLength.r > 0.1f && afg.waveLength.g > 0.1f && afg.waveLength.b > 0.1f)
                {
                    Color w = afg.waveLength;
                    // Scattering goes as 1/λ⁴: wavelengths (0.65, 0.57, 0.475) give (5.6, 9.5,
                    // 19.6), which is (0.29, 0.48, 1) after scaling, about (0.57, 0.72, 1) after
                    // gamma, and (0.78, 0.86, 1) halfway to white.
                    Color s = new Color(1 / (w.r * w.r * w.r * w.r), 1 / (w.g * w.g * w.g * w.g), 1 / (w.b * w.b * w.b * w.b));
                    s /= Mathf.Max(s.r, Mathf.Max(s.g, s.b));
                    a = Color.Lerp(s.gamma, Color.white, 0.5f);
                }
            }
            catch (Exception) { }
            // The result is cached even when the wavelength branch threw, and then holds the
            // ambient-based colour.
            a.a = 1; skies[body.bodyName] = a; return a;
        }

        // Two pairs of lobes laid along two perpendicular directions across up,
        // each tilted by tilt towards up: a band of light round the horizon.
        static void Band(ref UnityEngine.Rendering.SphericalHarmonicsL2 made, Vector3 up, float tilt, Color colour, float strength)
        {
            if (strength <= 0) return;
            // The helper axis is world up unless up is nearly vertical, in which case world right
            // is used, so the cross product never collapses; across and along lie horizontal and
            // at right angles.
            Vector3 across = Vector3.Cross(up, Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 along = Vector3.Cross(up, across);
            // Each lobe points horizontally, raised by tilt towards up; the ground band passes
            // -0.35, which points its lobes below the horizon.
            made.AddDirectionalLight((across + up * tilt).normalized, colour, strength);
            made.AddDirectionalLight((-across + up * tilt).normalized, colour, strength);
            made.AddDirectionalLight((along + up * tilt).normalized, colour, strength);
            made.AddDirectionalLight((-along + up * tilt).normalized, colour, strength);
        }

        // One lobe out in each of four horizontal directions, each weighted by
        // its share: how open that way is.
        static void Sides(ref UnityEngine.Rendering.SphericalHarmonicsL2 made, Vector3 up, Vector3 north, float tilt, Color colour, float strength, float[] share)
        {
            if (strength <= 0) return;
            // east is up × north, so the four lobes go north, east, south and west, matching share
            // indices 0 to 3.
            Vector3 east = Vector3.Cross(up, north);
            made.AddDirectionalLight((north + up * tilt).normalized, colour, strength * share[0]);
            made.AddDirectionalLight((east + up * tilt).normalized, colour, strength * share[1]);
            made.AddDirectionalLight((-north + up * tilt).normalized, colour, strength * share[2]);
            made.AddDirectionalLight((-east + up * tilt).normalized, colour, strength * share[3]);
        }

        // A colour in linear space, brought to a set brightness; very dark ones
        // are left as they are.
        static Color AsBright(Color shown)
        {
            Color linear = shown.linear;
            // The luminance of the linear colour, from the Rec. 709 weights.
            float got = 0.2126f * linear.r + 0.7152f * linear.g + 0.0722f * linear.b;
            // Colours with a luminance of 0.02 or less are not scaled up, so near-black colours
            // are not blown up; every other colour leaves with a luminance of 0.9.
            if (got <= 0.02f) return linear;
            return linear * (0.9f / got);
        }

        // The sunlight as it reaches the craft, for anything else that needs it.
        public static Color Sunlight = Color.white;
        // The colour of the ground under the craft, for anything that needs it.
        public static Color GroundNow = new Color(0.3f, 0.3f, 0.3f);
        // How high the sun is above the horizon, as its sine, for anything that
        // needs the time of day (a weather mod's mist).
        public static float SunUp = 1;

        void LateUpdate()
        {
            // Cleared first, so any early return leaves Before giving the cameras the game's own
            // ambient light this frame.
            have = false;
            // Called before the on check, so turning the mod off still puts the split back.
            FineShadows();
            CelestialBody body;
            double height, above, latitude, longitude;
            Vector3d place;
            bool overWater;
            // Off, or nowhere to read from: the cabin lamps are given back and SunThrough with
            // working false restores the sun.
            if (!(bool)on || !Where(out body, out place, out height, out above, out latitude, out longitude, out overWater))
            {
                Near = false;
                if (cabinWas.Count > 0) CabinBack();
                SunThrough(Color.white, false);
                return;
            }
            Near = true;
            Here = place;
            Body = body;
            CelestialBody star = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (body == null || star == null) return;
            // Straight up at the place, and the way to its star.
            Vector3 up = (Vector3)(place - body.position).normalized;
            // toSun is a unit vector, so sunUp is the sine of the sun's elevation: 1 overhead, 0
            // on the horizon, negative below it.
            Vector3 toSun = (Vector3)(star.position - place).normalized;
            double radius = body.Radius;
            float sunUp = Vector3.Dot(up, toSun);
            SunUp = sunUp;
            // Air thickness is 1 - e^(-3p), with p the pressure in atmospheres (kPa over 101.325):
            // 0.95 at one atmosphere, 0.26 at a tenth of one, 0 above the air.
            Air = body.atmosphere && height < body.atmosphereDepth ? Mathf.Clamp01(1 - Mathf.Exp(-3f * (float)(body.GetPressure(height) / 101.325))) : 0f;

            // The share of the view the ground below takes, and how far across
            // the ground the horizon reaches, in degrees.
            float planetFills = (float)(radius / (radius + height) * (radius / (radius + height)));
            double horizon = Math.Acos(radius / (radius + height)) * 180.0 / Math.PI;

            var made = new UnityEngine.Rendering.SphericalHarmonicsL2();

            // The least light there is, bluer on the night side where there is
            // air, and twice as much in the space centre.
            float floor = (float)dark * (HighLogic.LoadedSceneIsFlight ? 1f : 2f);
            // 0 while the sun is at or above the horizon, rising to 1 at sunUp -0.2, about 11.5°
            // below, on bodies with air.
            float seesNight = body.atmosphere ? Mathf.InverseLerp(0f, -0.2f, sunUp) : 0;
            // The night tint keeps about 0.88 of the grey floor's luminance while shifting it
            // towards blue.
            Color leastLight = Color.Lerp(new Color(floor, floor, floor), new Color(0.72f * floor, 0.9f * floor, 1.18f * floor), seesNight);
            made.AddAmbientLight(leastLight.linear);

            // Rays from the craft, to find what is round it: in flight, near the
            // ground only.
            float nextTo = rays != null && (bool)rays && HighLogic.LoadedSceneIsFlight
                ? Mathf.Clamp01(1f - (float)above / 1200f) : 0f;
            float skyOpen = 1f, groundHidden = 0;
            // North is the body's axis laid into the local horizontal; near a pole, where that
            // projection is tiny, any horizontal direction is used instead.
            Vector3 north = Vector3.ProjectOnPlane(body.transform.up, up);
            north = north.sqrMagnitude > 1e-6f ? north.normalized
                        : Vector3.Cross(up, Vector3.right).normalized;
            if (nextTo > 0)
            {
                Surroundings.Cast((Vector3)place, up, north, toSun, sunUp, 8, groundNow.linear);
                Surroundings.Open(out skyOpen, openSides, out groundHidden);
                // What the casts found is blended back towards fully open as the craft climbs, by
                // the same fraction nextTo.
                skyOpen = Mathf.Lerp(1, skyOpen, nextTo);
                groundHidden *= nextTo;
                for (int i = 0; i < 4; i++) openSides[i] = Mathf.Lerp(1, openSides[i], nextTo);
            }
            else
            {
                // Clear is called only when there is a report to clear, not every frame.
                if (Surroundings.Report.Length > 0) Surroundings.Clear();
                for (int i = 0; i < 4; i++) openSides[i] = 1;
            }

            // What the clouds take of the sun and of the sky, where a weather
            // mod says so, and the colour of the sky over the place.
            float skyLight = 0f, airBelow = 0f;
            Color skySides = Color.black, skyTone = Color.black;
            // These defaults mean a clear sky with no grey cloud or dust, and they stay so when
            // there is no weather mod or the query has failed.
            float cloudSun = 1f, cloudSky = 1f, greyCloud = 0f, dustCloud = 0f;
            sunDimmedElsewhere = false;
            Clouds(body, place, toSun, ref cloudSun, ref cloudSky, ref greyCloud, ref dustCloud);
            cloudSunNow = cloudSun;
            if (body.atmosphere)
            {
                // Grey cloud pulls the sky tone towards an overcast grey; dust pulls it towards
                // the dust colour, fully from a dust level of 0.67 up.
                skyTone = Color.Lerp(SkyOf(body), new Color(0.8f, 0.82f, 0.85f), greyCloud);
                if (dustCloud > 0.01f)
                    skyTone = Color.Lerp(skyTone, DustColour(groundNow), Mathf.Clamp01(dustCloud * 1.5f));
                float airAtGround = 1 - Mathf.Exp(-3f * (float)(body.GetPressure(0) / 101.325));
                float airHere = height < body.atmosphereDepth ? 1 - Mathf.Exp(-3f * (float)(body.GetPressure(height) / 101.325)) : 0;
                // The air left below the craft: 0 on the ground, growing towards the ground's
                // thickness when high above dense air; it adds sky-coloured haze from below.
                airBelow = Mathf.Clamp01(airAtGround - airHere);
            }

            // The sun through the air: dimmer and redder the longer its way
            // through it; and the sky's own light from above, round the sides
            // and, with a low sun, its warm side.
            Color passes = Color.white;
            float warmSide = 0f;
            if (body.atmosphere && height < body.atmosphereDepth)
            {
                float pressure = (float)(body.GetPressure(height) / 101.325);
                float thickness = 1 - Mathf.Exp(-3f * pressure);
                // Daylight eases in from sunUp -0.22 to 0.18.
                float day = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.22f, 0.18f, sunUp));
                float elevation = Mathf.Asin(Mathf.Clamp(sunUp, -1f, 1f)) * Mathf.Rad2Deg;
                // The relative air mass of the sun's path: about 1 with the sun overhead and about
                // 38 at the horizon; clamping the elevation at -1° keeps the base of the power
                // positive.
                float airMass = 1 / (Mathf.Max(sunUp, 0) + 0.50572f * Mathf.Pow(Mathf.Max(elevation, -1f) + 6.07995f, -1.6364f));
                // The extinction of each channel grows with the cube of the sky's tone in that
                // channel, so the channel the sky scatters most is lost fastest: tone (0.78, 0.86,
                // 1) gives (0.16, 0.21, 0.30).
                Color optics = new Color(0.04f + 0.26f * skyTone.r * skyTone.r * skyTone.r,
                                         0.04f + 0.26f * skyTone.g * skyTone.g * skyTone.g,
                                         0.04f + 0.26f * skyTone.b * skyTone.b * skyTone.b);
                float path = airMass * pressure;
                // With those rates, sea-level pressure and the sun at 30° (air mass about 2), the
                // sun comes through as (0.72, 0.66, 0.55).
                passes = new Color(Mathf.Exp(-optics.r * path), Mathf.Exp(-optics.g * path), Mathf.Exp(-optics.b * path));

                // The sky grows from 28% to full strength as sunUp rises to 0.8, and scales with
                // the air's thickness, the daylight, the slider and the eye's gain.
                skyLight = 0.04f * (float)sky * thickness * day * (0.28f + 0.72f * Mathf.Clamp01(sunUp / 0.8f)) * gain;
                skyLight *= 1f + 0.5f * FilmLook.Working;
                // Cloud moves sunlight out of the beam into the sky, and UnderCloud also sets
                // cloudShare and Clouded.
                skyLight = UnderCloud(skyLight, sunUp, cloudSun, cloudSky);
                Color skyColour = AsBright(Color.Lerp(Color.white, skyTone, skyKeep));
                // The lobe overhead is cut by how much sky the rays see, and the four side lobes
                // by how open each side is; skySides goes on to the bounce from nearby walls.
                made.AddDirectionalLight(up, skyColour, skyLight * 1.13f * skyOpen);
                Sides(ref made, up, north, 0f, skyColour, skyLight * 0.565f, openSides);
                skySides = skyColour * (skyLight * 1.41f);

                // The sun's horizontal direction; with the sun straight overhead or straight
                // underfoot there is none, and no warm side is added.
                Vector3 level = toSun - up * sunUp;
                if (level.sqrMagnitude > 1e-6f)
                {
                    Vector3 warmWay = (level.normalized + up * 0.2f).normalized;
                    // The warm side's colour is the light after a fixed long path through the air,
                    // scaled so its brightest channel is 1.
                    Color warm = new Color(Mathf.Exp(-optics.r * 14f * pressure), Mathf.Exp(-optics.g * 14f * pressure), Mathf.Exp(-optics.b * 14f * pressure));
                    float most = Mathf.Max(warm.r, Mathf.Max(warm.g, warm.b));
                    if (most > 0.0001f) warm /= most;
                    // Strongest with the sun 1° up, falling to 40% 10° away, and gone once the sun
                    // is 14° below the horizon.
                    float glow = Mathf.Exp(-(elevation - 1f) * (elevation - 1f) / 110f) * Mathf.InverseLerp(-14f, -5f, elevation);
                    warmSide = 0.034f * (float)sky * thickness * glow * (1f - greyCloud);
                    made.AddDirectionalLight(warmWay, warm.linear, warmSide);
                    made.AddDirectionalLight(toSun, Color.Lerp(skyTone, Color.white, 0.6f).linear, 0.012f * (float)sky * thickness * day * cloudSun);
                }
            }
            // In space passes stays white, so the sun is untinted but the eye's gain and the
            // shadow depth are still managed.
            SunThrough(passes, true);
            // Above the air Clouded is zeroed here; inside the air UnderCloud has already set it.
            if (!body.atmosphere || height >= body.atmosphereDepth) Clouded = 0f;

            string worldsSaid = Worlds(ref made, body, star, place, up, sunUp, height, skyLight);

            // The ground below: as lit as the sun has it, in its own colour.
            float groundLit = Mathf.Lerp(Mathf.Max(0f, sunUp), Mathf.Clamp01(0.5f + 0.5f * sunUp), 1f - planetFills);
            groundLit *= Mathf.Lerp(1f, cloudShare, planetFills);
            groundLit = Mathf.Max(groundLit, skyLight * 1.5f);
            // The ground colour is sampled again at most every half second of real time.
            if (Time.realtimeSinceStartup - groundAt > 0.5f)
            {
                groundAt = Time.realtimeSinceStartup;
                // The patch spans the angle that 2.5 times the height above the terrain covers on
                // the sphere, capped at the horizon: 12 km over a 600 km radius gives 0.05 rad,
                // about 2.9°.
                double reach = Math.Min(horizon, 2.5 * above / radius * 180.0 / Math.PI);
                groundNow = GroundColour(body, latitude, longitude, reach, above < 15000, overWater);
                GroundNow = groundNow;
            }
            // At groundKeep 1 this is the ground's own colour; lower values mix it towards its
            // grey luminance.
            Color groundTone = Color.Lerp(Color.white * (0.2126f * groundNow.r + 0.7152f * groundNow.g + 0.0722f * groundNow.b), groundNow, groundKeep);
            float groundLight = 0.5f * (float)ground * groundLit * planetFills * (1f + 0.7f * FilmLook.Working);
            // The ground takes on the sun's colour by the square of planetFills, so fully only
            // near the surface.
            Color sunTint = Color.Lerp(Color.white, reachingClear, planetFills * planetFills);
            Color fromBelow = (groundTone * sunTint).linear + Color.Lerp(skyTone, Color.white, 0.5f).linear * (0.16f * airBelow);
            float uncovered = 1f - groundHidden;
            // The ground lights from straight below, from a band just under the horizon and a
            // little from all round, each cut by what the casts found covering it.
            made.AddDirectionalLight(-up, fromBelow, groundLight * uncovered);
            Band(ref made, up, -0.35f, fromBelow, groundLight * 0.3f * planetFills * uncovered);
            made.AddAmbientLight(fromBelow * (groundLight * 0.05f * uncovered));
            if (nextTo > 0)
                Surroundings.Bounce(ref made, up, north, reaching.linear * (0.5f * (1f + 0.7f * FilmLook.Working)), skySides, nextTo * (float)ground * (float)thrown);
            // SphericalHarmonicsL2 is a struct, so probe receives a copy, and have marks it ready
            // for Before.
            probe = made;
            have = true;

            made.Evaluate(sixWays, sixFound);
            Color sum = Color.black;
            foreach (Color c in sixFound) sum += c;
            // The average over the six ways, with any negative channel clamped to zero.
            Around = new Color(Mathf.Max(0f, sum.r / 6f), Mathf.Max(0f, sum.g / 6f), Mathf.Max(0f, sum.b / 6f));

            // The cabin probe is built from probe, so it has to follow the copy above.
            if (inside != null && (bool)inside)
                InsideLight();
            else
            {
                haveInside = false;
                if (cabinWas.Count > 0) CabinBack();
            }

            // The readout is rebuilt at most twice a second, giving values in gamma space with
            // colours as hex.
            if (Time.realtimeSinceStartup > nextReport)
            {
                nextReport = Time.realtimeSinceStartup + 0.5f;
                float skyShown = Mathf.LinearToGammaSpace(skyLight * 1.41f);
                Color below = fromBelow * (groundLight * 1.24f);
                float groundShown = Mathf.LinearToGammaSpace(Mathf.Max(below.r, Mathf.Max(below.g, below.b)));
                report = "Over " + body.bodyName + ", the sun "
                    + Mathf.RoundToInt(Mathf.Asin(Mathf.Clamp(sunUp, -1f, 1f)) * Mathf.Rad2Deg)
                    + "° up.  Sky " + skyShown.ToString("F2")
                    + (skyLight > 0.0005f ? " (" + Hex(skyTone) + ")" : "")
                    + " from above, ground " + groundShown.ToString("F2")
                    + " (" + Hex(groundTone) + ") from below, least " + floor.ToString("F3") + "."
                    + (warmSide > 0.0005f ? "  The sky's warm side " + Mathf.LinearToGammaSpace(warmSide * 1.06f).ToString("F2") + "." : "")
                    + (sunUp > -0.1f ? "  Sunlight " + Hex(reaching) + (gain > 1.02f ? ", the eye " + gain.ToString("F2") + " times open" : "") + "." : "")
                    + worldsSaid;
            }
        }

        static string Hex(Color c)
        {
            return ColorUtility.ToHtmlStringRGB(c);
        }

        // What the clouds take, asked of a weather mod where one is there; if
        // asking ever fails it is not asked again.
        static void Clouds(CelestialBody body, Vector3d place, Vector3 toSun, ref float sun, ref float sky, ref float grey, ref float dust)
        {
            // After one failure this returns at once for the rest of the session.
            if (cloudsBroken) return;
            try { AskClouds(body, place, toSun, ref sun, ref sky, ref grey, ref dust); }
            catch (Exception) { cloudsBroken = true; }
        }

        /// <summary>
        /// Kept out of line so that the weather mod's types are resolved only when this method is
        /// compiled, inside the caller's try, which turns a missing weather mod into a caught
        /// exception.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void AskClouds(CelestialBody body, Vector3d place, Vector3 toSun, ref float sun, ref float sky, ref float grey, ref float dust)
        {
            if (!Weather.There) return;
            double now = Planetarium.GetUniversalTime();
            WeatherShade shade = Weather.Shade(body, place, (Vector3d)toSun, now);
            // The sun's share and the grey and dust levels are clamped to 0..1, and the sky's
            // factor to 0..4, so cloud can brighten the sky.
            sun = Mathf.Clamp01(shade.Sun);
            sky = Mathf.Clamp(shade.Sky, 0f, 4f);
            grey = Mathf.Clamp01(shade.Grey);
            dust = Mathf.Clamp01(Weather.At(body, place).Dust);
            sunDimmedElsewhere = shade.SunDimmed;
        }

        // The colour of dust blown up off this ground.
        internal static Color DustColour(Color ground)
        {
            float peak = Mathf.Max(ground.r, Mathf.Max(ground.g, ground.b));
            // A ground colour that is nearly black falls back to an orange dust.
            Color dust = peak > 0.02f ? ground / peak : new Color(1f, 0.7f, 0.45f);
            // The square root softens the ground's hue, then green is cut to 0.9 and blue to 0.55:
            // ground (0.6, 0.4, 0.3) scales to (1, 0.67, 0.5), takes roots (1, 0.82, 0.71) and
            // ends as (1, 0.73, 0.39).
            dust = new Color(Mathf.Sqrt(dust.r), Mathf.Sqrt(dust.g) * 0.9f, Mathf.Sqrt(dust.b) * 0.55f);
            peak = Mathf.Max(dust.r, Mathf.Max(dust.g, dust.b));
            dust /= Mathf.Max(peak, 0.01f);
            dust.a = 1f;
            return dust;
        }

        // The sky's light under cloud: the sunlight the cloud takes out of the
        // direct beam is spread across the sky. Also sets how much of the clear
        // light is left, and by how many stops the cloud darkens it.
        float UnderCloud(float clearSky, float sunUp, float cloudSun, float cloudSky)
        {
            float up = Mathf.Max(0f, sunUp);
            cloudSun = Mathf.Clamp01(cloudSun);
            // 1.13 times the sky value is the strength of the overhead lobe LateUpdate adds.
            float skyNow = clearSky * 1.13f;
            float sunPart = sunClear * up;
            // The clear total adds sky and sun in gamma space, then returns to linear: sky 0.04
            // (0.245 in gamma) and sun 0.5 give 0.745²·² ≈ 0.52.
            float clear = Mathf.Pow(Mathf.LinearToGammaSpace(skyNow) + sunPart, 2.2f);
            float fromSun = Mathf.Max(0f, clear - skyNow);
            float spread = Mathf.Clamp01(cloudSky / (1f + 3f * up));
            // The sky kept, plus the share of the blocked beam spread over the sky (less with a
            // high sun), plus the beam that gets through: overcast at sunUp 0.5 gives 0.045 + 0.48
            // × 0.4 ≈ 0.24.
            float under = skyNow * Mathf.Min(1f, cloudSky) + fromSun * (1f - cloudSun) * spread + fromSun * cloudSun;
            // The direct sun still passing is taken off in gamma space and the rest scaled back by
            // 1.13: 0.24 with no sun through gives a sky value of 0.21.
            float back = Mathf.Pow(Mathf.Max(0f, Mathf.Pow(under, 1f / 2.2f) - sunPart * cloudSun), 2.2f) / 1.13f;
            cloudShare = clear > 1e-6f ? Mathf.Clamp01(under / clear) : 1f;
            clearLightWas = clear;
            lightWas = under;
            // The stops lost, log₂(clear/under) clamped to 0..5 and faded out with the sun below
            // about 4.6°: 0.52 against 0.24 is 1.1 stops.
            Clouded = clear > 1e-5f && under > 1e-6f ? Mathf.Clamp(Mathf.Log(clear / under, 2f), 0f, 5f) * Mathf.Clamp01(up / 0.08f) : 0f;
            return back;
        }

        // Whether Scatterer already dims the sun through the air.
        static bool OthersDo()
        {
            if (!othersDo.HasValue)
            {
                // Set to false before the read, so a missing or unreadable file counts as no and
                // is not read again.
                othersDo = false;
                try
                {
                    string path = KSPUtil.ApplicationRootPath + "GameData/Scatterer/config/config.cfg";
                    // Only the sunlightExtinction = True setting in that config file counts.
                    if (File.Exists(path) && Regex.IsMatch(File.ReadAllText(path), "sunlightExtinction\\s*=\\s*True"))
                        othersDo = true;
                }
                catch (Exception) { }
            }
            return othersDo.Value;
        }

        // The sun's colour as it passes through the air, with the eye opening
        // to keep pace with a low sun, and the depth of shadows; or the game's
        // own sun again.
        void SunThrough(Color passes, bool working)
        {
            Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
            if (sun == null)
            {
                tinting = false;
                return;
            }
            // Choice 1 is always, 0 is only when the config file does not already do it, and 2 is
            // never; anything else sends white.
            Color passed = working && (bool)on && (through.Value == 1 || through.Value == 0 && !OthersDo()) ? passes : Color.white;
            if (working && (bool)on)
            {
                // The colour is combined with the tint some other code applied last frame, so the
                // gain answers the light as it is actually seen.
                Color seen = passed * others;
                float bright = Mathf.Clamp(0.2126f * seen.r + 0.7152f * seen.g + 0.0722f * seen.b, 0.04f, 1f);
                float peak = Mathf.Clamp(Mathf.Max(seen.r, Mathf.Max(seen.g, seen.b)), 0.04f, 1f);
                // The gain inverts the sun's luminance by the golden share, and is capped so the
                // brightest channel reaches at most 1.2: luminance 0.25, peak 0.4 and golden 0.7
                // give min(2.1, 3) = 2.1.
                float want = Mathf.Min(1f / Mathf.Lerp(1f, bright, (float)golden), 1.2f / peak);
                // The gain fades back to 1 as the sun sinks from sunUp 0.02 to -0.1, so the eye
                // does not open for a sun that has gone.
                want = Mathf.Lerp(1f, want, Mathf.InverseLerp(-0.1f, 0.02f, SunUp));
                want = Mathf.Lerp(want, 1f + (want - 1f) * 0.6f, FilmLook.Working);
                // The gain eases with a quarter-second time constant; the step is capped at 0.1 s,
                // so a long frame moves it at most 33% of the way.
                gain = Mathf.Lerp(gain, want, 1f - Mathf.Exp(-4f * Mathf.Min(Time.unscaledDeltaTime, 0.1f)));
                sunSet = passed * (gain * (1f + 0.22f * FilmLook.Working));
                sunSet.a = 1f;
                Color full = seen * (gain * (1f + 0.22f * FilmLook.Working));
                // sunClear is in the same units as the sky value, so UnderCloud can add the two.
                sunClear = sun.intensity * (0.2126f * full.r + 0.7152f * full.g + 0.0722f * full.b);
                sun.color = sunSet;
                sunSetAt = Time.frameCount;
                tinting = true;
                reaching = seen * (gain * (1f + 0.22f * FilmLook.Working) * cloudSunNow);
                reaching.a = 1f;
                reachingClear = seen * (gain * (1f + 0.22f * FilmLook.Working));
                reachingClear.a = 1f;
                Sunlight = reaching;
                // The game's shadow strength is saved only once, the first time it is changed.
                if (float.IsNaN(itsShadows)) itsShadows = sun.shadowStrength;
                // Slider 0 keeps the game's strength and 1 makes shadows fully dark.
                sun.shadowStrength = Mathf.Lerp(itsShadows, 1f, (float)shadows);
                return;
            }
            if (tinting)
            {
                sun.color = Color.white;
                tinting = false;
            }
            // Without the mod the sun's intensity alone is the clear sun.
            sunClear = sun.intensity;
            if (!float.IsNaN(itsShadows))
            {
                sun.shadowStrength = itsShadows;
                itsShadows = float.NaN;
            }
            gain = 1f;
            others = Color.white;
            reaching = Color.white;
            reachingClear = Color.white;
            sunSetAt = -1;
        }

        // The finest shadow cascades drawn in close round a near camera, where
        // the game does not do so itself.
        void FineShadows()
        {
            if (!scattererShadows.HasValue)
            {
                scattererShadows = false;
                try
                {
                    string path = KSPUtil.ApplicationRootPath + "GameData/Scatterer/config/config.cfg";
                    if (File.Exists(path) && Regex.IsMatch(File.ReadAllText(path), "terrainShadows\\s*=\\s*True"))
                        scattererShadows = true;
                }
                catch (Exception) { }
            }
            // Only on graphics APIs other than Direct3D 11, with four cascades, in flight with a
            // flight camera, outside the map view, and when the config file does not handle
            // terrain shadows itself.
            bool wanted = (bool)on && (bool)fine
                && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11
                && !scattererShadows.Value && QualitySettings.shadowCascades == 4
                && FlightCamera.fetch != null && FlightGlobals.ready && !MapView.MapIsEnabled;
            if (!wanted)
            {
                if (haveSplit)
                {
                    QualitySettings.shadowCascade4Split = itsSplit;
                    haveSplit = false;
                }
                return;
            }
            if (!haveSplit)
            {
                itsSplit = QualitySettings.shadowCascade4Split;
                haveSplit = true;
            }
            float distance = FlightCamera.fetch.Distance;
            // Closer than 20 m the first two cascades end at 1% and 2% of the shadow distance,
            // closer than 500 m at 2% and 5%; the third split is always the game's own.
            Vector3 split = distance < 20f ? new Vector3(0.01f, 0.02f, itsSplit.z)
                          : distance < 500f ? new Vector3(0.02f, 0.05f, itsSplit.z) : itsSplit;
            // A split is never pushed further out than the game's own.
            split.x = Mathf.Min(split.x, itsSplit.x);
            split.y = Mathf.Min(split.y, itsSplit.y);
            QualitySettings.shadowCascade4Split = split;
        }

        // The mean colour of a body's face seen from afar, with a share of its
        // air's colour. Worked out once per body.
        static readonly Dictionary<string, Color> faces = new Dictionary<string, Color>();
        static Color FaceOf(CelestialBody body)
        {
            Color known;
            if (faces.TryGetValue(body.bodyName, out known)) return known;
            // A dark grey stands in when the map cannot be read.
            Color face = new Color(0.1f, 0.1f, 0.1f);
            Globe globe = GlobeOf(body);
            if (globe != null)
            {
                double r = 0, g = 0, b = 0;
                int count = 0;
                // Every seventh pixel is averaged in linear space, which is enough for a mean
                // colour.
                for (int i = 0; i < globe.Map.Length; i += 7)
                {
                    Color c = ((Color)globe.Map[i]).linear;
                    r += c.r; g += c.g; b += c.b;
                    count++;
                }
                if (count > 0) face = new Color((float)(r / count), (float)(g / count), (float)(b / count));
            }
            if (body.atmosphere)
            {
                Color a = body.atmosphericAmbientColor;
                float peak = Mathf.Max(a.r, Mathf.Max(a.g, a.b));
                // Bodies with air take a little of their ambient colour, halfway to white.
                if (peak > 0.01f) face += Color.Lerp(a / peak, Color.white, 0.5f).linear * 0.16f;
            }
            faces[body.bodyName] = face;
            return face;
        }

        // The sunlight thrown back by every other world above the horizon, by
        // how much of it is lit and how large it stands; with the eye opened up
        // for it by night. Says which world lights the craft most.
        string Worlds(ref UnityEngine.Rendering.SphericalHarmonicsL2 made, CelestialBody home, CelestialBody sun, Vector3d place, Vector3 up, float sunUp, double height, float skyLight)
        {
            float strength = (float)worlds;
            if (strength <= 0f || FlightGlobals.Bodies == null) return "";
            // The sine of how far below level the horizon lies: with cos dip = R/(R+h) this is sin
            // dip, which is compared against each body's depression below level.
            double horizon = Math.Sqrt(Math.Max(0.0, 1.0 - Math.Pow(home.Radius / (home.Radius + height), 2.0)));
            // Night only when the sun is below the real horizon and the sky light is under 0.01;
            // it falls to 0 as the sky brightens.
            float night = sunUp > -horizon ? 0f : 1f - Mathf.Clamp01(skyLight / 0.01f);
            // At full night and Night eyes 1 the light is raised 1500 times; with the film look
            // working, the Eye slider cuts the extra to 22%.
            float open = 1f + (1500f * (float)eyes - 1f) * night;
            if (Eye != null)
                open = Mathf.Lerp(open, 1f + (open - 1f) * 0.22f, FilmLook.Working * Mathf.Clamp01((float)Eye));
            double sunFar = (sun.position - place).magnitude;
            string said = "";
            float brightest = 0f;
            foreach (CelestialBody other in FlightGlobals.Bodies)
            {
                if (other == null || other == home || other == sun || other.isStar) continue;
                Vector3d toOther = other.position - place;
                double far = toOther.magnitude;
                // Bodies whose surface the place lies inside are skipped.
                if (far <= other.Radius) continue;
                // (r/d)², in step with the solid angle the body fills; below 2e-8 it is skipped.
                double size = other.Radius / far * (other.Radius / far);
                if (size < 2e-8) continue;
                Vector3 way = (Vector3)(toOther / far);
                double below = -Vector3.Dot(way, up);
                if (below > horizon + 0.01) continue;
                // Fades in over a sine of 0.02 round the horizon, so a rising body does not pop
                // in.
                float risen = Mathf.Clamp01((float)((horizon + 0.01 - below) / 0.02));
                Vector3d sunFromOther = sun.position - other.position;
                Vector3d back = -toOther;
                double cos = Vector3d.Dot(sunFromOther.normalized, back.normalized);
                double phase = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos)));
                // The lit share of a diffuse sphere at phase φ: 1 at full, 1/π ≈ 0.32 at half, 0
                // at new.
                double lit = ((Math.PI - phase) * Math.Cos(phase) + Math.Sin(phase)) / Math.PI;
                // Inverse square against the place's own distance from the sun, so a world nearer
                // the sun is brighter.
                double nearer = sunFar / sunFromOther.magnitude * (sunFar / sunFromOther.magnitude);
                float light = (float)(0.52693 * size * lit * nearer) * strength * open * risen;
                Color face = FaceOf(other);
                float peak = Mathf.Max(face.r, Mathf.Max(face.g, face.b));
                if (peak <= 1e-5f) continue;
                // The face colour is split into its peak, which goes into the strength, and a hue
                // with a brightest channel of 1.
                light *= peak;
                face /= peak;
                // Each world is capped at 0.06 times the slider.
                light = Mathf.Min(light, 0.06f * strength);
                // At night, with the eye opened, the hue shifts to a bluish one built from the
                // green channel.
                face = Color.Lerp(face, new Color(0.6f * face.g, 0.84f * face.g, 1.14f * face.g), 0.8f * night * Mathf.Clamp01((float)eyes));
                if (light < 2e-5f) continue;
                made.AddDirectionalLight(way, face, light);
                made.AddAmbientLight(face * (light * 0.1f));
                if (light > brightest)
                {
                    brightest = light;
                    // Only the brightest world is named in the readout.
                    said = "  " + other.bodyName + "'s light " + Mathf.LinearToGammaSpace(light * 1.06f).ToString("F2") + " (" + Hex(face.gamma) + ").";
                }
            }
            return said;
        }

        void GiveStrengthBack()
        {
            // Does nothing unless Before has scaled the intensity.
            if (!strengthSet) return;
            Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
            if (sun != null) sun.intensity = strengthWas;
            strengthSet = false;
        }

        // The cameras that draw the world round the craft.
        static bool Local(Camera cam)
        {
            string name = cam.name;
            // Only these three camera names count as drawing the world round the craft.
            return name == "Camera 00" || name == "Camera 01" || name == "FXCamera";
        }

        static float Share(float found, float set)
        {
            // The ratio of the colour found to the colour set, clamped to 0..2; a channel set to
            // about zero counts as unchanged.
            if (set <= 0.0001f) return 1f;
            return Mathf.Clamp(found / set, 0f, 2f);
        }

        // The cameras that draw the inside of a craft.
        static bool Inside(Camera cam)
        {
            // An interior camera shares a bit with the first fixed mask and none with the second;
            // CabinLamps picks lamps by the same two masks.
            return (cam.cullingMask & 1114112) != 0 && (cam.cullingMask & 32768) == 0;
        }

        // The cabin: a share of the light outside and a little glow of its own,
        // and its lamps dimmed where it is dark outside.
        void InsideLight()
        {
            probe.Evaluate(six, sixLights);
            Color mean = Color.black;
            // The cabin takes 60% of the mean outside light plus a constant warm glow, the same
            // from every side.
            foreach (Color c in sixLights) mean += c / 6f;
            var lit = new UnityEngine.Rendering.SphericalHarmonicsL2();
            lit.AddAmbientLight(mean * 0.6f + new Color(0.115f, 0.105f, 0.095f).linear);
            insideProbe = lit;
            haveInside = true;
            float bright = 0.2126f * mean.r + 0.7152f * mean.g + 0.0722f * mean.b;
            // The lamps run at 40% in darkness and at full once the outside luminance reaches
            // 0.02.
            CabinLamps(Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(bright / 0.02f)));
        }

        void CabinLamps(float level)
        {
            // Eases at 0.5 a second, so going from 0.4 to 1 takes 1.2 s; the step is capped as in
            // SunThrough.
            cabinLevel = Mathf.MoveTowards(cabinLevel, level, 0.5f * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
            if (Time.realtimeSinceStartup - cabinLooked > 2f)
            {
                cabinLooked = Time.realtimeSinceStartup;
                cabin.Clear();
                // Every two seconds the lamp list is rebuilt from every non-directional interior
                // light whose name does not start with this mod's name.
                foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
                    if (l != null && l.type != LightType.Directional && (l.cullingMask & 1114112) != 0
                        && (l.cullingMask & 32768) == 0 && !l.name.StartsWith(Name))
                        cabin.Add(l);
            }
            foreach (Light l in cabin)
            {
                if (l == null) continue;
                float set;
                // A lamp's own intensity is taken again when it is new, or when its intensity no
                // longer matches what was last set here, so a change made elsewhere becomes its
                // new base.
                if (!cabinWas.ContainsKey(l) || !cabinSet.TryGetValue(l, out set) || Mathf.Abs(l.intensity - set) > 0.0001f)
                    cabinWas[l] = l.intensity;
                float now = cabinWas[l] * cabinLevel;
                l.intensity = now;
                cabinSet[l] = now;
            }
        }

        void CabinBack()
        {
            foreach (KeyValuePair<Light, float> kept in cabinWas)
            {
                float set;
                // A lamp is put back only if it still holds the value set here, so a change made
                // since by other code stands.
                if (kept.Key != null && cabinSet.TryGetValue(kept.Key, out set) && Mathf.Abs(kept.Key.intensity - set) < 0.0001f)
                    kept.Key.intensity = kept.Value;
            }
            cabinWas.Clear();
            cabinSet.Clear();
            cabin.Clear();
            cabinLevel = 1f;
        }

        // Just before each camera draws: this mod's light for the cameras round
        // the craft and for the cabin's, the game's own for the rest.
        void Before(Camera cam)
        {
            if (cam == null) return;
            if (have && (bool)on && Local(cam))
            {
                Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
                // The sun is scaled for cloud only while the weather does not dim it already; once
                // scaled, it stays managed so it can return to full when the cloud clears.
                if (sun != null && (cloudSunNow < 0.999f && !sunDimmedElsewhere || strengthSet))
                {
                    if (strengthAt != Time.frameCount)
                    {
                        strengthWas = sun.intensity;
                        strengthAt = Time.frameCount;
                    }
                    // Every local camera scales from the same per-frame value, so several cameras
                    // in one frame do not dim the sun twice.
                    sun.intensity = strengthWas * (sunDimmedElsewhere ? 1f : cloudSunNow);
                    strengthSet = true;
                }
                // On the main camera, in the frame the colour was set, the sun's colour is
                // compared with the one set; a change of at most 2% upward per channel is kept as
                // the next frame's tint.
                if (sun != null && sunSetAt == Time.frameCount && cam.name == "Camera 00")
                {
                    Color now = sun.color;
                    Color share = new Color(Share(now.r, sunSet.r), Share(now.g, sunSet.g), Share(now.b, sunSet.b));
                    others = share.r <= 1.02f && share.g <= 1.02f && share.b <= 1.02f ? share : Color.white;
                }
                if (!changed)
                {
                    itsMode = RenderSettings.ambientMode;
                    changed = true;
                }
                // Custom mode must be set before the probe is assigned, so that the probe is used
                // in place of the game's ambient.
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Custom;
                RenderSettings.ambientProbe = probe;
                return;
            }
            if (have && (bool)on && inside != null && (bool)inside && haveInside && Inside(cam))
            {
                // Interior cameras draw with the sun's own intensity.
                GiveStrengthBack();
                if (!changed)
                {
                    itsMode = RenderSettings.ambientMode;
                    changed = true;
                }
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Custom;
                RenderSettings.ambientProbe = insideProbe;
                return;
            }
            // Every other camera gets the game's ambient mode and sun intensity back; changed
            // stays set while the mod is working, so the saved mode survives until the next local
            // camera.
            if (changed || strengthSet)
            {
                GiveStrengthBack();
                RenderSettings.ambientMode = itsMode;
                if (!have || !(bool)on) changed = false;
            }
        }
    }
}
