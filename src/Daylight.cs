/*
 * Builds a spherical-harmonic ambient probe once a frame in LateUpdate and lays it into
 * RenderSettings, camera by camera, just before each camera culls. The probe is made from the
 * sun's height, the sky's and the ground's colours, the weather's clouds, the surroundings found
 * by rays and the other bodies. Where finds the body and place, GroundColour and SkyOf turn a
 * body's map and air into colours cached by body name, SunThrough tints the sun and opens the
 * eye's gain, and Worlds adds the other bodies' light. Before gives the probe to the craft's
 * cameras and a cabin probe to interior cameras, and gives the game's ambient mode and sun
 * intensity back for every other camera. OnDestroy undoes every change this class makes to the
 * sun, the shadow cascades, the cabin lights and the ambient mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace NaturalLight
{
    //  Lets the sky and the ground light a craft in their own colours, as the sun already does, instead of
    //  the game's one flat grey for everything the sun does not reach. A spherical harmonic probe is made
    //  every frame from the sun, the sky overhead, the ground below and the other worlds, and laid into
    //  the scene's ambient lighting for the cameras that draw the craft and its surroundings.
    //
    //  The colours going in are the body's own - the atmosphere's colour for the sky, the planet's
    //  map for the ground - so every world looks like itself, and a dusty world's ground makes a dusty
    //  light.

    [KSPAddon(KSPAddon.Startup.FlightEditorAndKSC, false)]
    public sealed class Daylight : MonoBehaviour
    {
        /// <summary>
        /// Passed to Keystone with the page's name when Setup registers the settings page.
        /// </summary>
        public const string Version = "0.15.0";

        /// <summary>
        /// The settings page: made by Setup, and made again only when Keystone no longer finds this
        /// same page under its name.
        /// </summary>
        private static Keystone.Mod mod;
        private static Keystone.Toggle on;
        /// <summary>
        /// Read by casting to float. These are used only inside this class.
        /// </summary>
        private static Keystone.Slider sky, ground, dark, worlds, eyes, golden, shadows, thrown;
        private static Keystone.Choice through;
        private static Keystone.Toggle fine, inside, rays;

        //  The settings the other classes read.
        public static Keystone.Toggle Engines, Floods, Filmed, Windows, Deep, Shafts, Smoke, Crew, Runway, Veil, LampBeams, RedLamps, NavLights, FarLit, FarCraft, Dusk, Reflections;
        public static Keystone.Slider EngineLight, FloodLight, Beams, Punch, Glow, Eye, Creases, Marks, Grain, WindowLight, SkyGlow, SkySeed, ShaftLight, RunwayLight;
        public static Keystone.Slider EyeOpens, EyeCloses, EyeMost;
        /// <summary>
        /// Read-only access to the page for other classes.
        /// </summary>
        internal static Keystone.Mod Page => mod;

        //  How much the clouds take from the light, in stops.
        public static float Clouded;

        /// <summary>
        /// The live instance. OnDestroy clears it only if it still points at this instance, so
        /// destroying an older instance cannot unset a newer one.
        /// </summary>
        private static Daylight running;
        /// <summary>
        /// The time of the next readout rebuild, so the readout text is rebuilt twice a second and
        /// not every frame.
        /// </summary>
        private float nextReport;
        /// <summary>
        /// The probe built by the last LateUpdate. It is valid only while 'have' is true, and
        /// 'have' is cleared at the start of every LateUpdate.
        /// </summary>
        private SphericalHarmonicsL2 probe;
        private bool have;
        /// <summary>
        /// The game's ambient mode, saved before the first override. 'changed' says it has been
        /// saved and must be given back.
        /// </summary>
        private AmbientMode itsMode;
        private bool changed;
        /// <summary>
        /// True while the sun's colour is set here, so it is put back to white when the work stops.
        /// </summary>
        private bool tinting;
        /// <summary>
        /// Whether another mod's config asks it to dim the sun itself. Read from disk once, then
        /// cached for the session.
        /// </summary>
        private static bool? othersDo;
        /// <summary>
        /// Set once a weather call throws. After that, clouds are never asked for again in this
        /// session.
        /// </summary>
        private static bool cloudsBroken;
        /// <summary>
        /// True when the weather reports the sun as already dimmed. Before then leaves the sun's
        /// intensity alone, so the sun is not dimmed twice.
        /// </summary>
        private static bool sunDimmedElsewhere;

        //  How much of the sky below is cloud deck.
        public static float DeckBelow;
        /// <summary>
        /// The clear and clouded light from the last UnderCloud.
        /// </summary>
        private float clearLightWas;
        private float lightWas;
        /// <summary>
        /// The game's four-cascade shadow split, saved before FineShadows first changes it.
        /// </summary>
        private Vector3 itsSplit;
        private bool haveSplit;
        /// <summary>
        /// Whether another mod's config handles terrain shadows. Read once and then cached.
        /// </summary>
        private static bool? scattererShadows;
        /// <summary>
        /// The brightest other world's name, light, height, bearing and colour, for the readout. A
        /// null name means no world is lighting the craft.
        /// </summary>
        private string worldName;
        private float worldLight;
        private float worldHigh;
        private float worldBearing;
        private Color worldFace;
        /// <summary>
        /// True while Before has scaled the sun's intensity, which GiveStrengthBack must then
        /// restore.
        /// </summary>
        private bool strengthSet;
        /// <summary>
        /// A flat cabin probe built by InsideLight. 'haveInside' says it is current.
        /// </summary>
        private SphericalHarmonicsL2 insideProbe;
        private bool haveInside;

        //  A slider's value, or the installed value where there is no slider.
        public static float Of(Keystone.Slider slider, float installed) => slider == null ? installed : (float)slider;

        //  Marks the settings made after it as advanced (true) or simple (false), where Keystone can.
        private static void Fine(bool fine)
        {
            // Any failure is swallowed, so every setting is still made, only without being
            // grouped.
            try
            {
                if (fine) Advanced(mod);
                else Simple(mod);
            }
            catch (Exception)
            {
            }
        }

        //  Kept out of line, so that a Keystone without these methods fails inside Fine's handler.

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Advanced(Keystone.Mod page) { page.Advanced(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Simple(Keystone.Mod page) { page.Simple(); }

        /// <summary>
        /// False both before Setup has made the toggle and while the player has it off.
        /// </summary>
        public static bool On => on != null && (bool)on;

        //  Ready: the flight scene is up, or was up a few frames ago and still has a loaded vessel
        //  over a body - so that a frame's hiccup does not count.
        public static bool FlightReady
        {
            get
            {
                // Each ready frame is recorded, so the grace period below counts from the most
                // recent one.
                if (FlightGlobals.ready)
                {
                    readyFrame = Time.frameCount;
                    return true;
                }

                Vessel v = FlightGlobals.ActiveVessel;
                // A five-frame grace: if the scene was last ready at frame 100, this is still true
                // at frame 105 while a loaded vessel is over a body, and false from frame 106.
                return HighLogic.LoadedSceneIsFlight && Time.frameCount - readyFrame <= 5
                    && v != null && v.loaded && v.mainBody != null;
            }
        }

        //  The world as the player is in it: flying (where, how high up, how far above the ground, and
        //  whether over the sea), or standing at the space centre.
        private static bool Where(out CelestialBody body, out Vector3d place, out double height, out double above, out double latitude, out double longitude, out bool overWater)
        {
            // The outputs are cleared first, so a false return leaves zeros and a null body.
            body = null; place = Vector3d.zero;
            height = above = latitude = longitude = 0;
            overWater = false;
            if (HighLogic.LoadedSceneIsFlight)
            {
                Vessel v = FlightReady ? FlightGlobals.ActiveVessel : null;
                if (v == null || v.mainBody == null) return false;
                body = v.mainBody;
                place = v.GetWorldPos3D();
                // Clamped at zero so that radius/(radius+height) in LateUpdate never exceeds one,
                // which keeps Acos for the horizon from giving NaN below sea level.
                height = Math.Max(0.0, v.altitude);
                above = Math.Max(0.0, v.radarAltitude);
                latitude = v.latitude; longitude = v.longitude;
                // Over water only where the body has an ocean and the terrain under the vessel
                // lies below sea level.
                overWater = body.ocean && v.terrainAltitude < 0.0;
                return true;
            }
            // At the space centre the place is the centre's transform, and its latitude, longitude
            // and height are worked out from that position.
            if (HighLogic.LoadedScene == GameScenes.SPACECENTER && SpaceCenter.Instance != null
                && SpaceCenter.Instance.SpaceCenterTransform != null)
            {
                // The centre's own body is preferred, with the home body as the fallback.
                body = SpaceCenter.Instance.cb != null ? SpaceCenter.Instance.cb : FlightGlobals.GetHomeBody();
                if (body == null) return false;
                place = SpaceCenter.Instance.SpaceCenterTransform.position;
                body.GetLatLonAlt(place, out latitude, out longitude, out height);
                height = Math.Max(0.0, height);
                // Treated as standing on the ground. GroundColour's reach then works out to 0 and
                // is clamped to 0.4 degrees, so only the ground close by sets the colour.
                above = 0.0;
                return true;
            }
            return false;
        }

        //  The layers the sun lights, or a fixed mask where there is no sun.
        public static int Lit => Sun.Instance != null && Sun.Instance.sunLight != null ? Sun.Instance.sunLight.cullingMask : -1115681;

        /// <summary>
        /// Hands the shafts toggle and the value "False" to Keystone's Faster. It is called only
        /// inside a try in Setup, so a failure here leaves the page unchanged.
        /// </summary>
        private static void Faster(Keystone.Mod page)
        {
            page.Faster(Shafts, "False");
        }

        /// <summary>
        /// Makes every setting in the order it appears on the page. Fine(true) and Fine(false) mark
        /// the runs of advanced settings in between.
        /// </summary>
        public static void Setup()
        {
            // When Keystone still holds this same page under its name, the settings are already
            // bound and are reused as they are.
            if (mod != null && Keystone.Kit.Find("Natural Light") == mod) return;
            mod = Keystone.Kit.Register("Natural Light", Version,
                "Light as it really falls: from the sky and the ground in their own colours, " +
                "from the other worlds in the sky, from a low sun that stays golden, " +
                "from the flame of an engine and from floodlights at the launch sites by night, " +
                "instead of from the sun and one flat grey alone.");
            // Each call gives a key, a label and a default. Sliders also give a range, a unit
            // suffix and the number of decimal places, and every call ends with its help text.
            on = mod.Toggle("on", "Natural light", true,
                "Off: the game's own light again, all of it: one flat grey for whatever the sun does not reach, " +
                "and no light from engines or at launch sites.");
            sky = mod.Slider("sky", "Sky light", 1.0f, 0, 2.5f, "", 2,
                "How strongly the sky lights what faces it. Only where there is air, and by day.");
            ground = mod.Slider("ground", "Ground light", 1.0f, 0, 2.5f, "", 2,
                "How strongly the ground, or the planet below, lights what faces it: in the ground's own " +
                "colour, and only where the sun is on that ground.");
            // The settings from here up to the next Fine(false) (darkest, rays and thrown) are
            // marked advanced.
            Fine(true);
            dark = mod.Slider("dark", "Darkest", 0.045f, 0, 0.25f, "", 3,
                "The least light there ever is, so that the night side is dark but not black. The game's own " +
                "flat light is 0.06 in space and 0.24 in air, by night as by day: raise this towards that if " +
                "nights are too dark to fly in.");
            rays = mod.Toggle("rays", "Light found by rays", true,
                "Rays are cast from the craft in every direction, to find what is round it: a hangar wall, a " +
                "crater's side, an overhang. The sky then lights the craft only from where it can be seen, and " +
                "whatever the rays find lights it from there, in its own colour, as brightly as the sun and the " +
                "sky are on it (a second ray, towards the sun, says whether it is in shadow: the craft's own " +
                "shadow included). Near the ground only.");
            thrown = mod.Slider("thrown", "Light thrown back", 1.0f, 0, 2.5f, "", 2,
                "How strongly what the rays find lights the craft.");
            Fine(false);
            inside = mod.Toggle("inside", "Inside the craft too", true,
                "The cockpit, and the crew's portraits, lit from its windows by whatever they look at (the sky, " +
                "the planet below, a sunset), with the light the walls throw back, instead of by the game's one " +
                "flat grey; the game's own sun in the cabin dimmed by the clouds and reddened at sunset as the " +
                "sun outside is. In a planet's shadow the crew sit in a dim cabin, as the craft they are in sits " +
                "in the dark.");

            mod.Heading("The sun");
            Fine(true);
            // The order of the options matters: SunThrough reads index 1 as always and index 0 as
            // "only when the other mod's config does not do it". Any other index leaves the sun
            // white.
            through = mod.Choice("through", "Sun through air", 0,
                new[] { "if nothing else does", "always", "never" },
                "A low sun shines through far more air than a high one, and comes out dimmer and redder (or, " +
                "through Duna's dust, bluer). Scatterer does this already where it is installed and set to: " +
                "'if nothing else does' leaves it to Scatterer then.");
            Fine(false);
            Shafts = mod.Toggle("shafts", "Shafts of sunlight", true,
                "With the sun in view and something in front of it, a tower, a rocket, the edge of a cloud, " +
                "its light comes round in shafts through the air. Only where there is air. " +
                "(A shader of the mod's own, packed for the game's OpenGL on a Mac or Linux and built for Direct3D on Windows.)");
            ShaftLight = mod.Slider("shaftlight", "How strong", 1.0f, 0, 3f, "", 2,
                "How strongly the shafts show.");
            // Kept in a try so that a Keystone without Faster still builds the rest of the page.
            try { Faster(mod); } catch (Exception) { }
            Veil = mod.Toggle("veil", "Rain, snow, fog and dust in the air", true,
                "With a weather mod installed (Natural Weather), what is in the air veils the distance as it " +
                "does: the far side of the pad greys out in rain, the hills whiten in snow, fog swallows " +
                "everything past a hundred metres, a dust storm on Duna is an ochre murk. As far as the " +
                "weather says one can see, lit as the sky and the ground light it, and brighter towards the " +
                "sun where the sun is out. " +
                "(A shader of the mod's own, packed for the game's OpenGL on a Mac or Linux and built for Direct3D on Windows.)");
            // Used in SunThrough as the weight between no gain and a gain that makes up for all
            // the dimming.
            golden = mod.Slider("golden", "Low sun", 0.7f, 0, 1f, "", 2,
                "A sinking sun is dimmed by the air, and the eye (like any camera) opens up to keep pace: so " +
                "the last hour of sunlight is still strong, in its evening colour, and throws long clear " +
                "shadows, instead of fading into grey. 0: no keeping pace, the sun simply dims.");
            // Used as the weight between the game's shadow strength and 1.
            shadows = mod.Slider("shadows", "Depth of shadows", 1.0f, 0, 1f, "", 2,
                "The game lets a quarter of the sunlight through every shadow, to keep its flat grey light from " +
                "looking dead. With the sky and the ground lighting what is in shadow that is not needed: at 1 " +
                "no sunlight comes through, and shadows are as dark (and, under a blue sky, as blue) as they are. " +
                "0: as the game has them.");
            Fine(true);
            fine = mod.Toggle("fine", "Finer shadows up close", true,
                "The game keeps its finest shadows for whatever is near the camera, and with the camera drawn in " +
                "close moves that fineness in with it: but only on Windows' Direct3D. This does the same on a Mac " +
                "and on Linux, so that one part of a craft throws a clean shadow on another. (Left alone where " +
                "Scatterer is set to handle shadows itself.)");
            Fine(false);

            mod.Heading("Other worlds");
            worlds = mod.Slider("worlds", "Light of other worlds", 1.0f, 0, 3f, "", 2,
                "Every world in the sky throws back sunlight: the Mun over Kerbin by night, Kerbin over the Mun, " +
                "Jool over its moons. Each lights the craft from its own side, in its own colour, by how much of " +
                "it is lit and how large it stands.");
            // At night, Worlds opens its eye by up to 1500 times this value.
            eyes = mod.Slider("eyes", "Night eyes", 1.0f, 0, 2f, "", 2,
                "In the dark the eye opens up, and moonlight that is a hundred-thousandth of daylight is enough " +
                "to see by. How far it does so here: 0 shows other worlds' light as weak as it truly is (next to " +
                "nothing), 1 makes a full Mun enough to fly by.");
            FarLit = mod.Toggle("farlights", "Far worlds as points of light", true,
                "A world too far off for the game to draw (smaller than a dot of the screen) is still in the " +
                "sky: a point of light as bright as it really is, by its size, its colour, how much of its lit " +
                "side is turned this way and how far it and the sun are. From Kerbin by night Jool and Duna " +
                "outshine every star and Eve near its brightest outshines them all; they come out at dusk before " +
                "the stars do, are dimmed and reddened low down, and are put out by daylight as the stars are. " +
                "Zoomed in, the game's own drawing of a world takes over. (The idea is Distant Object " +
                "Enhancement's.)");
            FarCraft = mod.Toggle("farcraft", "Far craft as points of light", true,
                "Craft too far off to be drawn, in orbit or in the air, catch the sun as points of light: after " +
                "sunset at the space centre a craft in a low orbit crosses the sky as a moving star and goes out " +
                "as it passes into Kerbin's shadow. Bright by the size of the craft. With far worlds as points of " +
                "light only.");

            mod.Heading("Engines");
            Engines = mod.Toggle("engines", "Engine light", true,
                "A running engine lights what is round it: the craft, the pad, the ground it is landing on.");
            EngineLight = mod.Slider("enginelight", "How bright", 1.0f, 0.2f, 3f, "", 2,
                "How strongly engines light their surroundings.");
            Smoke = mod.Toggle("smoke", "Smoke takes the light", true,
                "The game draws its smoke as bright at midnight as at noon. With this, an engine's trail and the cloud " +
                "at a launch are as bright as the light on them: gold at sunrise, dark at night but for the glow of " +
                "the flame and the launch site's floodlights. By day as the game has it.");

            mod.Heading("Lamps");
            LampBeams = mod.Toggle("lampbeams", "Lamps' beams in fog and rain", true,
                "A craft's spotlights show their beams where the air is thick with fog, rain, snow or dust, " +
                "as a car's headlights do in fog; by night most, by day hardly at all, and not in clean air.");
            NavLights = mod.Toggle("navlights", "Aeroplanes' lights", true,
                "A winged craft shows what every aeroplane does: red and green lights at its wingtips and a white " +
                "one at its tail by night, a flashing red beacon on top, and white strobes flashing at the " +
                "wingtips whenever it rolls or flies, which light the wing round them.");

            mod.Heading("Launch sites");
            Floods = mod.Toggle("floods", "Floodlights by night", true,
                "Launch pads and runways are lit by night, as real ones are: a ring of floodlights on the " +
                "ground round where a craft is rolled out, which come on as the sun goes down.");
            FloodLight = mod.Slider("floodlight", "How bright", 1.0f, 0.2f, 2.5f, "", 2,
                "How strongly the floodlights light the craft and the ground.");
            Beams = mod.Slider("beams", "Beams in the air", 1.0f, 0, 3f, "", 2,
                "The floodlights' beams seen in the night air, slanting up over the site. 0: none.");
            RedLamps = mod.Toggle("redlamps", "Red lamps on tall buildings", true,
                "By night the space centre's tall buildings carry red lamps at their tops, as anything tall " +
                "enough to be in an aircraft's way does: steady at the corners of a wide roof, flashing on the " +
                "tallest.");
            Runway = mod.Toggle("runway", "Runway lamps light the ground", true,
                "The rows of lamps along the runway, and its big lamps at the corners, throw their light on the " +
                "concrete and the grass round each one, and on whatever stands or rolls past them. They come on " +
                "with the game's own lamps at dusk.");
            RunwayLight = mod.Slider("runwaylight", "How bright", 1.0f, 0.2f, 3f, "", 2,
                "How strongly the runway's lamps light the ground round them.");
            Windows = mod.Toggle("windows", "Light from windows", true,
                "The lit windows of the space centre's buildings throw their light on the ground in front of " +
                "them: as wide as the windows, further out the higher they are, brighter the more of the wall is " +
                "glass. Where the windows are is found on the buildings themselves.");
            WindowLight = mod.Slider("windowlight", "How bright", 1.0f, 0.2f, 3f, "", 2,
                "How strongly the windows light the ground.");

            mod.Heading("Kerbals");
            Reflections = mod.Toggle("visors", "Visors mirror what is round them", true,
                "A kerbal's visor is a curved mirror with the world in it, as in every photograph of anyone in a " +
                "spacesuit: the ground, the craft beside them, the sky, the planet below. Drawn from the head of " +
                "the kerbal nearest the camera, a face of a cube a frame. Off: the visor as the game has it (with " +
                "the game's own reflections setting, the ground and the planets only).");

            mod.Heading("In the buildings");
            Crew = mod.Toggle("crew", "The ground crew stand in the light they are in", true,
                "In the assembly building and the hangar the game draws the ground crew and their trucks as " +
                "bright in the darkest corner as under a floodlight, and the rocket's shadow passes over them " +
                "without touching them. With this each is as bright as the floor it is on, and darkens in the " +
                "rocket's shadow as the floor does.");

            mod.Heading("Deep sky");
            Deep = mod.Toggle("deep", "Nebulae and a deeper sky", true,
                "Nebulae, a faint glow along the band of the galaxy, a few far galaxies and some hundreds of " +
                "brighter coloured stars, laid over the game's own sky of stars. Space stays mostly black. It is " +
                "all worked out from noise when the game starts (about a second, on the side), and sits on the " +
                "band of whatever sky is installed.");
            SkyGlow = mod.Slider("skyglow", "How bright", 1.0f, 0, 3f, "", 2,
                "How strongly the deep sky shows.");
            Fine(true);
            // No decimal places, so each seed is a whole number.
            SkySeed = mod.Slider("skyseed", "Which sky", 7f, 1f, 60f, "", 0,
                "Another number, another sky: different nebulae in different places.");
            Fine(false);
            Dusk = mod.Toggle("dusk", "Stars come out at dusk", true,
                "The game hides its stars in air until the sun is far below the horizon and then lets them all " +
                "out at once, and keeps them dim all night. Here they come out as the sky darkens, the brightest " +
                "a few minutes after sunset and the faintest at full night, and at night they are as bright as " +
                "clean air lets them be. Sooner in thin air (Duna), later in thick (Eve). Far worlds and craft " +
                "come out with them.");

            mod.Heading("Film");
            Filmed = mod.Toggle("film", "Film look", true,
                "The picture developed as a film camera's would be. The game cuts off flat whatever is brighter " +
                "than white; film lets it roll over into a glow. Contrast is stronger, with the colours left as " +
                "the light makes them; creases and the places where things meet are darker, and the camera's eye " +
                "opens and closes with how bright the view is. It is done by the TUFX mod's post-processing, and " +
                "does nothing where TUFX is not installed (but for the eye's opening under cloud, which is then " +
                "had in the light itself: see The camera's eye).");
            Punch = mod.Slider("punch", "Contrast and colour", 1.0f, 0, 2f, "", 2,
                "How strong the film's contrast is. At 1 the colours are left as the light makes them; above 1 " +
                "colour is added as well, for a stronger look. 0: the film curve alone.");
            Glow = mod.Slider("glow", "Glow", 1.0f, 0, 2f, "", 2,
                "The glow round whatever is very bright: a flame, a lamp, sunlight on white paint.");
            Eye = mod.Slider("eye", "The camera's eye", 1.0f, 0, 2f, "", 2,
                "The exposure follows the view, as an eye or a camera does. In the dark it opens, slowly, and " +
                "what could not be seen can be (up to three stops, nine times the light). In the light it " +
                "closes. And it opens no further than the brightest thing in view can bear: with a floodlit " +
                "rocket or a sunlit planet in sight, everything dark stays dark, stars included. Under cloud " +
                "(with a weather mod) it opens for the light the clouds take, two or three stops, as a " +
                "camera's meter does however bright the sky; without TUFX that much of it is still had, by day: " +
                "the sky's light and the weather mod's clouds are made as much brighter as the eye would open. " +
                "0: one exposure always.");
            Fine(true);
            // Stop rates and the most the eye may open. These settings are marked advanced until
            // the Fine(false) below.
            EyeOpens = mod.Slider("eyeopens", "The eye opens by", 0.45f, 0.05f, 3f, " stops a second", 2,
                "How fast the camera's eye opens in the dark: slowly, as eyes do, coming out of the light.");
            EyeCloses = mod.Slider("eyecloses", "The eye closes by", 3.0f, 0.3f, 12f, " stops a second", 1,
                "How fast the camera's eye closes down in the light.");
            EyeMost = mod.Slider("eyemost", "Opened at most by", 3.2f, 0.5f, 6f, " stops", 1,
                "How far the camera's eye may open in the dark at the most (3 stops is eight times the light), " +
                "with the camera's eye at 1.");
            Fine(false);
            Grain = mod.Slider("grain", "Grain in the dark", 1.0f, 0, 4f, "", 2,
                "A picture pushed to see in the dark is a little grainy, as film pushed that far is. It is faint " +
                "as installed. 0: none.");
            Creases = mod.Slider("creases", "Creases", 1.0f, 0, 2f, "", 2,
                "The darkening of creases and of where one thing meets another, which makes a craft look solid. " +
                "0: none of this mod's (the TUFX profile's own, if it has any, stays).");
            Marks = mod.Slider("marks", "Lens marks", 1.0f, 0, 2f, "", 2,
                "Slightly darker corners and a trace of colour fringing towards them, as every real lens has.");
        }

        //  The value kept for the named setting, or null where there is no page yet.
        internal static string Kept(string key)
        {
            // Gives null while Setup has not run yet.
            return mod != null ? mod.Kept(key) : null;
        }

        /// <summary>
        /// Setup runs before anything reads the settings. The two camera hooks are static events,
        /// so OnDestroy must remove them.
        /// </summary>
        private void Awake()
        {
            Setup();
            running = this;
            // The page's panel shows this instance's readout.
            mod.Panel = Readout;
            // Fires before each camera culls. Before uses it to swap the ambient light camera by
            // camera.
            Camera.onPreCull += Before;
            // Fires after pre-cull for the same camera. Drawing uses it to record the sun as the
            // main camera draws it, after Before's cloud dimming.
            Camera.onPreRender += Drawing;
        }

        private void OnDestroy()
        {
            // Gives back everything this instance changed, so the game's lighting is as it was
            // once this instance is gone.
            Light l = Sun.Instance != null ? Sun.Instance.sunLight : null;
            if (l != null)
            {
                // The colour goes back to white only if it was tinted here. Shadow strength is
                // restored only if it was saved, since NaN means it never was.
                if (tinting) l.color = Color.white;
                if (!float.IsNaN(itsShadows)) l.shadowStrength = itsShadows;
            }
            tinting = false; itsShadows = float.NaN;
            GiveStrengthBack();
            CabinBack();
            Cockpits.Lamps(false);
            // A zero vector, with w at 0, tells shaders that no other world's light is in use.
            Shader.SetGlobalVector(idWorld, Vector4.zero);
            if (haveSplit)
            {
                QualitySettings.shadowCascade4Split = itsSplit;
                haveSplit = false;
            }
            // The events are static. Without removing these hooks, they would keep calling a
            // destroyed instance.
            Camera.onPreCull -= Before;
            Camera.onPreRender -= Drawing;
            if (changed) RenderSettings.ambientMode = itsMode;
            changed = false;
            if (running == this) running = null;
            // The panel is cleared only if it is still this instance's Readout, so a newer
            // instance's panel stays.
            if (mod != null && mod.Panel == (Action)Readout) mod.Panel = null;
        }

        /// <summary>
        /// Near, Here, Body and Air are written by LateUpdate each frame for other classes to read.
        /// </summary>
        private string report = "";
        public static bool Near;
        public static Vector3d Here;
        public static CelestialBody Body;
        public static float Air;

        /// <summary>
        /// Joins this class's report with every other class's report that is not empty, one to a
        /// line.
        /// </summary>
        private void Readout()
        {
            GUILayout.Label(report
                + (EngineLamps.Report.Length > 0 ? "\n" + EngineLamps.Report : "")
                + (Floodlights.Report.Length > 0 ? "\n" + Floodlights.Report : "")
                + (RunwayLamps.Report.Length > 0 ? "\n" + RunwayLamps.Report : "")
                + (Surroundings.Report.Length > 0 ? "\n" + Surroundings.Report : "")
                + (SunShafts.Report.Length > 0 ? "\n" + SunShafts.Report : "")
                + (WeatherVeil.Report.Length > 0 ? "\n" + WeatherVeil.Report : "")
                + (LitSmoke.Report.Length > 0 ? "\n" + LitSmoke.Report : "")
                + (FilmLook.Report.Length > 0 ? "\n" + FilmLook.Report : ""), Keystone.Host.Small);
        }

        // --- The ground's colour -------------------------------------------------------------------------

        private sealed class Globe
        {
            /// <summary>
            /// The map's pixels, row by row from the bottom: row 0 is the south pole, as
            /// GroundColour's v = (latitude + 90) / 180 expects.
            /// </summary>
            public Color32[] Map;
            public int Wide, High;
        }

        /// <summary>
        /// Keyed by body name. A body whose map could not be read is stored as null, so it is not
        /// tried again.
        /// </summary>
        private static readonly Dictionary<string, Globe> globes = new Dictionary<string, Globe>();
        /// <summary>
        /// The time after which a body whose material had a map slot but no readable picture is
        /// tried again.
        /// </summary>
        private static readonly Dictionary<string, float> lookAgain = new Dictionary<string, float>();

        private static Globe GlobeOf(CelestialBody body)
        {
            Globe g;
            // A cached null counts as a result too, and is returned as it is.
            if (globes.TryGetValue(body.bodyName, out g)) return g;
            float retry;
            // Inside the waiting time the caller gets null and falls back to a stock or grey
            // colour.
            if (lookAgain.TryGetValue(body.bodyName, out retry) && Time.realtimeSinceStartup < retry) return null;

            Globe made = null;
            bool lazy = false;
            try
            {
                Renderer r = body.scaledBody != null ? body.scaledBody.GetComponent<Renderer>() : null;
                Material m = r != null ? r.sharedMaterial : null;
                // The colour map is tried first, then the main texture.
                Texture t = Picture(m, "_ColorMap") ?? Picture(m, "_MainTex");
                // Lazy means the material has a slot but holds no picture of at least 64 by 32. It
                // is tried again in ten seconds rather than cached as null.
                lazy = t == null && m != null && (m.HasProperty("_ColorMap") || m.HasProperty("_MainTex"));
                if (t != null)
                {
                    // The picture may not be readable from the CPU. Blitting it on the GPU into a
                    // 512 by 256 sRGB target, then reading that back, works either way.
                    RenderTexture small = RenderTexture.GetTemporary(512, 256, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    // The active render target is saved so that ReadPixels can use the small
                    // target and the old one can be restored afterwards.
                    RenderTexture was = RenderTexture.active;
                    Graphics.Blit(t, small);
                    RenderTexture.active = small;
                    Texture2D copy = new Texture2D(512, 256, TextureFormat.RGBA32, false, false);
                    copy.ReadPixels(new Rect(0, 0, 512, 256), 0, 0, false);
                    copy.Apply(false);
                    RenderTexture.active = was;
                    RenderTexture.ReleaseTemporary(small);
                    made = new Globe { Map = copy.GetPixels32(), Wide = 512, High = 256 };
                    // Only the pixel array is kept, so the copy texture is destroyed straight
                    // away.
                    Object.Destroy(copy);
                }
            }
            catch (Exception ex)
            {
                // On failure, 'made' stays null and is cached below, so the body is taken as grey
                // from then on.
                Keystone.Kit.Log("Natural Light", "could not read the colour of " + body.bodyName + "'s ground (" + ex.Message + "): taking it as grey");
            }
            if (lazy)
            {
                lookAgain[body.bodyName] = Time.realtimeSinceStartup + 10f;
                return null;
            }
            globes[body.bodyName] = made;
            if (lookAgain.Remove(body.bodyName)) faces.Remove(body.bodyName);
            return made;
        }

        //  A planet's picture in the named slot, where it has one large enough to read.
        private static Texture Picture(Material m, string slot)
        {
            if (m == null || !m.HasProperty(slot)) return null;
            Texture t = m.GetTexture(slot);
            // Pictures smaller than 64 by 32 count as none.
            return t != null && t.width >= 64 && t.height >= 32 ? t : null;
        }

        //  The stock bodies' ground colours, for when a body's map cannot be read.
        private static bool StockGround(string name, out Color c)
        {
            // Kept in linear light. GroundColour takes .gamma of them to match its map colours,
            // while FaceOf uses them as they are, to match MeanOf's linear mean. Unknown names
            // return false with a dark grey.
            switch (name)
            {
                case "Kerbin": c = new Color(0.217f, 0.239f, 0.2f); return true;
                case "Mun": c = new Color(0.230f, 0.218f, 0.208f); return true;
                case "Minmus": c = new Color(0.361f, 0.504f, 0.390f); return true;
                case "Moho": c = new Color(0.087f, 0.061f, 0.048f); return true;
                case "Eve": c = new Color(0.043f, 0.030f, 0.052f); return true;
                case "Gilly": c = new Color(0.120f, 0.084f, 0.069f); return true;
                case "Duna": c = new Color(0.387f, 0.302f, 0.286f); return true;
                case "Ike": c = new Color(0.124f, 0.123f, 0.124f); return true;
                case "Dres": c = new Color(0.086f, 0.084f, 0.082f); return true;
                case "Jool": c = new Color(0.088f, 0.174f, 0.036f); return true;
                case "Laythe": c = new Color(0.020f, 0.021f, 0.028f); return true;
                case "Vall": c = new Color(0.210f, 0.338f, 0.360f); return true;
                case "Tylo": c = new Color(0.184f, 0.164f, 0.137f); return true;
                case "Bop": c = new Color(0.050f, 0.036f, 0.029f); return true;
                case "Pol": c = new Color(0.298f, 0.237f, 0.125f); return true;
                case "Eeloo": c = new Color(0.208f, 0.226f, 0.225f); return true;
                default: c = new Color(0.1f, 0.1f, 0.1f); return false;
            }
        }

        //  The ground's colour beneath: a weighted average of the body's map round the place, over 'reach'
        //  degrees, weighted towards the middle. 'close': low over a body with an ocean, where points on
        //  the other side of the shoreline count for little. The stock colour, or grey, where there is no map.
        private static Color GroundColour(CelestialBody body, double latitude, double longitude, double reach, bool close, bool overWater)
        {
            Globe g = GlobeOf(body);
            if (g == null)
            {
                Color c;
                return StockGround(body.bodyName, out c) ? c.gamma : new Color(0.3f, 0.3f, 0.3f);
            }
            //  0.4 to 60 degrees.
            reach = Math.Max(0.4, Math.Min(60.0, reach));
            // A 5 by 5 grid of points spaced half a reach apart, spanning plus and minus the
            // reach. With a reach of 4 degrees, the latitudes are −4, −2, 0, +2 and +4 from the
            // place.
            float r = 0f, gn = 0f, b = 0f, weight = 0f;
            for (int i = -2; i <= 2; i++)
            {
                for (int k = -2; k <= 2; k++)
                {
                    double la = latitude + reach * i / 2.0;
                    // Longitude steps are widened by 1/cos(latitude) so they keep their ground
                    // distance, at most five times. At 60 degrees, cos is 0.5 and the steps
                    // double.
                    double lo = longitude + reach * k / 2.0 / Math.Max(0.2, Math.Cos(latitude * Math.PI / 180.0));
                    // Points past 89.5 degrees are skipped, where longitude stops meaning
                    // anything.
                    if (la > 89.5 || la < -89.5) continue;
                    // The centre point weighs 1, its side neighbours 1/1.6 = 0.625, and the far
                    // corners 1/(1 + 0.6 × 8) ≈ 0.17.
                    float w = 1f / (1f + 0.6f * (k * k + i * i));
                    if (close && body.ocean && body.pqsController != null)
                    {
                        //  Sea next to land, and land next to sea: what is across the shore counts little.
                        bool wet = false;
                        try { wet = body.TerrainAltitude(la, lo, true) < 0.0; }
                        catch (Exception) { }
                        // A point on the other side of the shoreline from the vessel counts for
                        // only 2 percent.
                        if (wet != overWater) w *= 0.02f;
                    }
                    // Longitude 90 maps to u = 0, and u is wrapped into 0 to 1. Longitude 0 gives
                    // u = 0.25, which is column 128 of 512; longitude 180 gives −0.25, wrapped to
                    // 0.75, which is column 384.
                    double u = (90.0 - lo) / 360.0; u -= Math.Floor(u);
                    double v = (la + 90.0) / 180.0;
                    // The Min keeps rounding at the top edge from indexing past the map.
                    int px = Math.Min(g.Wide - 1, (int)(u * g.Wide));
                    int py = Math.Min(g.High - 1, (int)(v * g.High));
                    Color32 c = g.Map[px + py * g.Wide];
                    r += c.r * w; gn += c.g * w; b += c.b * w; weight += w;
                }
            }
            // The weight is zero only when every point was skipped, as at a pole, and then the
            // colour is mid grey.
            return weight > 0f ? new Color(r / weight / 255f, gn / weight / 255f, b / weight / 255f) : new Color(0.3f, 0.3f, 0.3f);
        }

        //  The sky's colour over each body: its atmosphere's ambient colour, brightest channel at one, or
        //  a pale blue where it has none; where the air's scattering wavelengths are known, a sky scattered
        //  from them instead, half washed to white.
        private static readonly Dictionary<string, Color> skies = new Dictionary<string, Color>();
        /// <summary>
        /// Weights of the body's own sky and ground colour against white and grey. At 1, the
        /// colours are used in full.
        /// </summary>
        private static float skyKeep = 1f, groundKeep = 1f;

        /// <summary>
        /// Shader globals: the brightest other world's direction (w at 1 while there is one), and
        /// its light with the nightness in w.
        /// </summary>
        private static readonly int idWorld = Shader.PropertyToID("_NaturalLightWorld");
        private static readonly int idWorldLight = Shader.PropertyToID("_NaturalLightWorldLight");

        private static Color SkyOf(CelestialBody body)
        {
            Color made;
            // Worked out once per body name and then cached.
            if (skies.TryGetValue(body.bodyName, out made)) return made;

            Color c = body.atmosphericAmbientColor;
            float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            // The brightest channel is scaled to 1: (0.2, 0.3, 0.4) becomes (0.5, 0.75, 1). An
            // ambient colour that is almost black gives a pale blue.
            c = m > 0.01f ? c / m : new Color(0.7f, 0.8f, 1.0f);
            try
            {
                //  Scattering by the fourth power of the wavelength, from the body's own air.
                AtmosphereFromGround ag = body.afg;
                // Every wavelength must be above 0.1, which keeps the fourth powers from dividing
                // by near zero.
                if (ag != null && ag.waveLength.r > 0.1f && ag.waveLength.g > 0.1f && ag.waveLength.b > 0.1f)
                {
                    Color wl = ag.waveLength;
                    // For example, wavelengths (0.65, 0.57, 0.475) give about (5.6, 9.5, 19.6),
                    // which the next line scales to (0.29, 0.48, 1).
                    Color scatter = new Color(1f / (wl.r * wl.r * wl.r * wl.r), 1f / (wl.g * wl.g * wl.g * wl.g), 1f / (wl.b * wl.b * wl.b * wl.b));
                    scatter /= Mathf.Max(scatter.r, Mathf.Max(scatter.g, scatter.b));
                    // The scattered colour is taken to shown space and then mixed half and half
                    // with white.
                    c = Color.Lerp(scatter.gamma, Color.white, 0.5f);
                }
            }
            catch (Exception) { }
            c.a = 1f;
            skies[body.bodyName] = c;
            return c;
        }

        //  Four lights round 'up', tilted towards it by 'tilt'.
        private static void Band(ref SphericalHarmonicsL2 made, Vector3 up, float tilt, Color colour, float strength)
        {
            // Nothing is added when the strength is zero or below.
            if (strength <= 0f) return;
            // Crosses with world up, or with world right where 'up' is nearly vertical, so the
            // cross product never shrinks to zero.
            Vector3 side = Vector3.Cross(up, Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 across = Vector3.Cross(up, side);
            // Four directions a quarter turn apart round 'up'. A positive tilt raises them, and
            // the ground light's −0.35 lowers them.
            made.AddDirectionalLight((side + up * tilt).normalized, colour, strength);
            made.AddDirectionalLight((-side + up * tilt).normalized, colour, strength);
            made.AddDirectionalLight((across + up * tilt).normalized, colour, strength);
            made.AddDirectionalLight((-across + up * tilt).normalized, colour, strength);
        }

        //  Four lights from the north, east, south and west, each by its share.
        private static void Sides(ref SphericalHarmonicsL2 made, Vector3 up, Vector3 north, float tilt, Color colour, float strength, float[] share)
        {
            // 'share' is read in the order north, east, south, west. openSides is passed in the
            // same order.
            if (strength <= 0f) return;
            // With Unity's left-handed cross product, up × north gives east.
            Vector3 east = Vector3.Cross(up, north);
            made.AddDirectionalLight((north + up * tilt).normalized, colour, strength * share[0]);
            made.AddDirectionalLight((east + up * tilt).normalized, colour, strength * share[1]);
            made.AddDirectionalLight((-north + up * tilt).normalized, colour, strength * share[2]);
            made.AddDirectionalLight((-east + up * tilt).normalized, colour, strength * share[3]);
        }

        //  A shown colour in linear light, brought to a set brightness.
        private static Color AsBright(Color shown)
        {
            // Brightness uses the Rec. 709 weights on the linear colour, then the colour is scaled
            // to 0.9. A linear (0.5, 0.6, 1) has a brightness of 0.61 and becomes about (0.74,
            // 0.89, 1.48).
            Color linear = shown.linear;
            float bright = 0.2126f * linear.r + 0.7152f * linear.g + 0.0722f * linear.b;
            // Near-black colours are left as they are rather than blown up by a large factor.
            return bright > 0.02f ? linear * (0.9f / bright) : linear;
        }

        private void LateUpdate()
        {
            // Cleared first, so that if this frame returns early, Before gives every camera the
            // game's own ambient light.
            have = false;
            // Runs before the checks below, so the game's cascades come back even while the mod is
            // off.
            FineShadows();
            CelestialBody body;
            Vector3d place;
            double height, above, latitude, longitude;
            bool overWater;
            // Off, or nowhere to be: every change is undone each frame until the mod works again.
            if (!(bool)on || !Where(out body, out place, out height, out above, out latitude, out longitude, out overWater))
            {
                Near = false;
                if (cabinWas.Count > 0 || cabinSunWas.Count > 0) CabinBack();
                Cockpits.Lamps(false);
                Shader.SetGlobalVector(idWorld, Vector4.zero);
                SunThrough(Color.white, false);
                return;
            }
            Near = true;
            Here = place;
            Body = body;
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            // Returning here leaves Near true but 'have' false, so no probe is laid this frame.
            if (body == null || sun == null) return;

            Vector3 up = (Vector3)(place - body.position).normalized;
            Vector3 toSun = (Vector3)(sun.position - place).normalized;
            double radius = body.Radius;
            // The sine of the sun's height: 1 overhead, 0 on the horizon, negative below it.
            float sunUp = Vector3.Dot(up, toSun);
            SunUp = sunUp;
            Eclipse.Look(place, body, sun);
            // 1 − exp(−3p), with p in atmospheres: 1 atmosphere gives 0.95 and 0.1 gives 0.26.
            Air = body.atmosphere && height < body.atmosphereDepth ? Mathf.Clamp01(1f - Mathf.Exp(-3f * (float)(body.GetPressure(height) / 101.325))) : 0f;
            // The share of the sky the body fills, (R/(R+h))². At a height of one radius it is
            // 0.25.
            float planetFills = (float)(radius / (radius + height) * (radius / (radius + height)));
            // The horizon's dip in degrees. At a height of one radius it is acos(0.5) = 60.
            double horizon = Math.Acos(radius / (radius + height)) * 180.0 / Math.PI;

            SphericalHarmonicsL2 made = new SphericalHarmonicsL2();
            // The least light is doubled at the space centre: a 'darkest' of 0.045 gives 0.09.
            float least = (float)dark * (HighLogic.LoadedSceneIsFlight ? 1f : 2f);
            // Ramps from 0 with the sun on the horizon to 1 at a sunUp of −0.2, about 11.5 degrees
            // below. Only where there is air.
            float night = body.atmosphere ? Mathf.InverseLerp(0f, -0.2f, sunUp) : 0f;
            // At night the least light is tinted blue. It goes through .linear, as every colour
            // put into the probe here does.
            made.AddAmbientLight(Color.Lerp(new Color(least, least, least), new Color(0.72f * least, 0.9f * least, 1.18f * least), night).linear);

            // Rays count fully on the ground and fade out by 1200 m above it: at 600 m they count
            // half. Only in flight.
            float rayed = rays != null && (bool)rays && HighLogic.LoadedSceneIsFlight ? Mathf.Clamp01(1f - (float)above / 1200f) : 0f;
            float skyOpen = 1f;
            float groundHidden = 0f;
            Vector3 north = Vector3.ProjectOnPlane(body.transform.up, up);
            // At a pole the axis has no horizontal part, so a fixed perpendicular stands in for
            // north.
            north = north.sqrMagnitude > 1e-6f ? north.normalized : Vector3.Cross(up, Vector3.right).normalized;
            if (rayed > 0f)
            {
                // Uses the ground colour from the last read: groundNow is refreshed further down
                // this method, at most every half second.
                Surroundings.Cast((Vector3)place, up, north, toSun, sunUp, 8, groundNow.linear);
                Surroundings.Open(out skyOpen, openSides, out groundHidden);
                // The rays' findings are blended with open sky by 'rayed', so they fade out with
                // height.
                skyOpen = Mathf.Lerp(1f, skyOpen, rayed);
                groundHidden *= rayed;
                for (int i = 0; i < 4; i++) openSides[i] = Mathf.Lerp(1f, openSides[i], rayed);
            }
            else
            {
                // With no rays in use, the readout of the surroundings is cleared and every side
                // counts as open.
                if (Surroundings.Report.Length > 0) Surroundings.Clear();
                for (int i = 0; i < 4; i++) openSides[i] = 1f;
            }

            float skyLight = 0f;
            float airBelow = 0f;
            Color skyLit = Color.black;
            Color skyColour = Color.black;
            float cloudSun = 1f, cloudSky = 1f, grey = 0f, dust = 0f;
            // Reset every frame. Only a working weather call sets it again.
            sunDimmedElsewhere = false;
            // With no weather, the defaults stand: all sun and sky through, no grey and no dust.
            Clouds(body, place, toSun, ref cloudSun, ref cloudSky, ref grey, ref dust);
            // Kept for Before's cloud dimming of the sun and for SunThrough's 'reaching'.
            cloudSunNow = cloudSun;
            if (body.atmosphere)
            {
                skyColour = Color.Lerp(SkyOf(body), new Color(0.8f, 0.82f, 0.85f), grey);
                // The lerp weight is 1.5 × dust, so the sky takes the full dust colour from a dust
                // of two thirds.
                if (dust > 0.01f) skyColour = Color.Lerp(skyColour, DustColour(groundNow), Mathf.Clamp01(dust * 1.5f));
                float airAtGround = 1f - Mathf.Exp(-3f * (float)(body.GetPressure(0.0) / 101.325));
                float airHere = height < body.atmosphereDepth ? 1f - Mathf.Exp(-3f * (float)(body.GetPressure(height) / 101.325)) : 0f;
                // The air between the ground and here: 0 on the ground, nearly the ground's whole
                // share high up. It adds a haze glow from below.
                airBelow = Mathf.Clamp01(airAtGround - airHere);
            }

            Color passes = Color.white;
            float warmSide = 0f;
            // Reset to 1 so that airless places and places above the air have no eye opening under
            // cloud.
            eyeLight = 1f;
            if (body.atmosphere && height < body.atmosphereDepth)
            {
                float pressure = (float)(body.GetPressure(height) / 101.325);
                float thick = 1f - Mathf.Exp(-3f * pressure);
                // Day fades smoothly in from a sunUp of −0.22 to 0.18.
                float day = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.22f, 0.18f, sunUp));
                float sunHigh = Mathf.Asin(Mathf.Clamp(sunUp, -1f, 1f)) * Mathf.Rad2Deg;
                // The air mass along the sun's path: about 1.0 with the sun overhead and about 38
                // on the horizon. Below the horizon the height is held at −1 degree.
                float airMass = 1f / (Mathf.Max(sunUp, 0f) + 0.50572f * Mathf.Pow(Mathf.Max(sunHigh, -1f) + 6.07995f, -1.6364f));
                // Each channel thins by 0.04 + 0.26c³, so the sky's strongest channel thins most:
                // a blue channel of 1 gives 0.30, a red of 0.5 gives 0.07.
                Color thinning = new Color(0.04f + 0.26f * skyColour.r * skyColour.r * skyColour.r,
                    0.04f + 0.26f * skyColour.g * skyColour.g * skyColour.g,
                    0.04f + 0.26f * skyColour.b * skyColour.b * skyColour.b);
                float path = airMass * pressure;
                // At 1 atmosphere with the sun on the horizon (a path of 38), blue falls to about
                // 1e−5 and red to about 0.06. With the sun overhead, blue is 0.74 and red 0.93.
                passes = new Color(Mathf.Exp(-thinning.r * path), Mathf.Exp(-thinning.g * path), Mathf.Exp(-thinning.b * path));

                // The sun's height weighs in from 0.28 on the horizon to full at a sunUp of 0.8.
                // 'gain' is the value from the last frame, since SunThrough runs below.
                skyLight = 0.04f * (float)sky * thick * day * (0.28f + 0.72f * Mathf.Clamp01(sunUp / 0.8f)) * gain;
                skyLight *= 1f + 0.5f * FilmLook.Working;
                // UnderCloud also sets cloudShare, which the next line uses.
                skyLight = UnderCloud(skyLight, sunUp, cloudSun, cloudSky);
                // The smaller of the eye's opening and the light the clouds took back. With
                // cloudShare floored at 0.001, the second factor is at most 1000.
                eyeLight = Mathf.Min(Mathf.Pow(2f, FilmLook.InLight), 1f / Mathf.Max(cloudShare, 0.001f));
                skyLight *= eyeLight;
                // Floored so that a total eclipse still leaves a trace of sky light.
                skyLight *= Mathf.Max(Eclipse.Left, 0.0003f);

                Color skyTint = AsBright(Color.Lerp(Color.white, skyColour, skyKeep));
                // The zenith light at 1.13 plus four sides at 0.565 each. skyLit is the estimate
                // of the sky's light on things, for Bounce below.
                made.AddDirectionalLight(up, skyTint, skyLight * 1.13f * skyOpen);
                Sides(ref made, up, north, 0f, skyTint, skyLight * 0.565f, openSides);
                skyLit = skyTint * (skyLight * 1.41f);

                //  The warm glow of the sky on the sun's side, low down at sunrise and sunset.
                Vector3 sunward = toSun - up * sunUp;
                // Skipped when the sun is straight overhead or underfoot, where it has no
                // horizontal direction.
                if (sunward.sqrMagnitude > 1e-6f)
                {
                    // Comes from the sun's side of the horizon, raised a little.
                    Vector3 glowFrom = (sunward.normalized + up * 0.2f).normalized;
                    // The colour of a path 14 times the pressure, scaled so its brightest channel
                    // is 1.
                    Color glow = new Color(Mathf.Exp(-thinning.r * 14f * pressure), Mathf.Exp(-thinning.g * 14f * pressure), Mathf.Exp(-thinning.b * 14f * pressure));
                    float most = Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b));
                    if (most > 0.0001f) glow /= most;
                    // Peaks with the sun 1 degree up and falls to 0.40 at 11 degrees. It is also
                    // faded out between 5 and 14 degrees below the horizon.
                    float low = Mathf.Exp(-(sunHigh - 1f) * (sunHigh - 1f) / 110f) * Mathf.InverseLerp(-14f, -5f, sunHigh);
                    warmSide = 0.034f * (float)sky * thick * low * (1f - grey) * Eclipse.Left;
                    made.AddDirectionalLight(glowFrom, glow.linear, warmSide);
                    // A brighter patch of sky round the sun itself, dimmed by cloud and eclipse.
                    made.AddDirectionalLight(toSun, Color.Lerp(skyColour, Color.white, 0.6f).linear, 0.012f * (float)sky * thick * day * cloudSun * Eclipse.Left);
                }
            }
            // With no air, 'passes' stays white and the sun is untinted.
            SunThrough(passes, true);
            // UnderCloud runs only in air, so outside it Clouded is cleared here rather than left
            // at its last value.
            if (!body.atmosphere || height >= body.atmosphereDepth) Clouded = 0f;

            // skyLight tells Worlds whether it is night enough for the eye to open.
            Worlds(ref made, body, sun, place, up, sunUp, height, skyLight);

            // Close up, the ground is lit by the sun's height. From far off, the lit half of the
            // disc averages 0.5 + 0.5·sunUp: at planetFills 0.25 and sunUp 0, this gives lerp(0,
            // 0.5, 0.75) = 0.375.
            float groundLit = Mathf.Lerp(Mathf.Max(0f, sunUp), Mathf.Clamp01(0.5f + 0.5f * sunUp), 1f - planetFills);
            groundLit *= Mathf.Lerp(1f, cloudShare, planetFills);
            groundLit *= eyeLight;
            // The ground never throws back less than 1.5 times the sky's light on it.
            groundLit = Mathf.Max(groundLit, skyLight * 1.5f);
            // Refreshed every half second, since each read samples 25 points and may ask for the
            // terrain's height.
            if (Time.realtimeSinceStartup - groundAt > 0.5f)
            {
                groundAt = Time.realtimeSinceStartup;
                // 2.5 times the angle the height makes at the centre, capped at the horizon. At 10
                // km above a body of 1000 km radius, this is 0.025 radians, about 1.4 degrees.
                double reach = Math.Min(horizon, 2.5 * above / radius * 180.0 / Math.PI);
                groundNow = GroundColour(body, latitude, longitude, reach, above < 15000.0, overWater);
                GroundNow = groundNow;
            }
            // At a groundKeep of 0 this would be a grey of the same brightness. At 1 it is the
            // ground's own colour.
            Color groundTint = Color.Lerp(Color.white * (0.2126f * groundNow.r + 0.7152f * groundNow.g + 0.0722f * groundNow.b), groundNow, groundKeep);
            float groundStrength = 0.5f * (float)ground * groundLit * planetFills * (1f + 0.7f * FilmLook.Working);
            // Ground near enough to fill the view is lit by the sun as it reaches the craft; a
            // far, small disc is lit by white.
            Color sunOnGround = Color.Lerp(Color.white, reachingClear, planetFills * planetFills);
            Color groundGlow = (groundTint * sunOnGround).linear + Color.Lerp(skyColour, Color.white, 0.5f).linear * (0.16f * airBelow);
            float groundSeen = 1f - groundHidden;
            Color fromBelow = groundGlow * (groundStrength * groundSeen);
            // A failed weather call leaves DeckBelow at its last value, so it is ignored from then
            // on.
            float deck = DeckBelow * (cloudsBroken ? 0f : 1f);
            if (deck > 0.01f && body.atmosphere)
            {
                //  A cloud deck below throws back the sunlight on its top.
                float deckLit = Mathf.Clamp01(sunUp * 1.15f + 0.04f);
                Color deckLight = Color.Lerp(Color.white, reachingClear, 0.7f).linear * (0.75f * deckLit * (float)ground * planetFills * (1f + 0.7f * FilmLook.Working));
                // Blended with the ground's light by the share of the sky below that is deck.
                fromBelow = Color.Lerp(fromBelow, deckLight * groundSeen, deck);
            }
            // Straight below at full weight, with four lower lights round it and 5 percent as
            // ambient.
            made.AddDirectionalLight(-up, fromBelow, 1f);
            Band(ref made, up, -0.35f, fromBelow, 0.3f * planetFills);
            made.AddAmbientLight(fromBelow * 0.05f);
            if (rayed > 0f)
                Surroundings.Bounce(ref made, up, north, reaching.linear * (0.5f * (1f + 0.7f * FilmLook.Working)), skyLit, rayed * (float)ground * (float)thrown);

            // 'have' is set only once the whole probe is built.
            probe = made;
            have = true;
            // The mean over the six axis directions. Each channel is clamped at zero, since a
            // spherical-harmonic probe can evaluate below zero.
            made.Evaluate(sixWays, sixFound);
            Color sum = Color.black;
            foreach (Color c in sixFound) sum += c;
            Around = new Color(Mathf.Max(0f, sum.r / 6f), Mathf.Max(0f, sum.g / 6f), Mathf.Max(0f, sum.b / 6f));

            if (inside != null && (bool)inside)
            {
                InsideLight();
            }
            else
            {
                haveInside = false;
                if (cabinWas.Count > 0 || cabinSunWas.Count > 0) CabinBack();
                Cockpits.Lamps(false);
            }

            // The readout is rebuilt every half second, in shown (gamma) values.
            if (Time.realtimeSinceStartup > nextReport)
            {
                nextReport = Time.realtimeSinceStartup + 0.5f;
                float skyShown = Mathf.LinearToGammaSpace(skyLight * 1.41f);
                Color groundLight = groundGlow * (groundStrength * 1.24f);
                // The ground is reported by its brightest channel.
                float groundShown = Mathf.LinearToGammaSpace(Mathf.Max(groundLight.r, Mathf.Max(groundLight.g, groundLight.b)));
                report = "Over " + body.bodyName + ", the sun "
                    + Mathf.RoundToInt(Mathf.Asin(Mathf.Clamp(sunUp, -1f, 1f)) * Mathf.Rad2Deg).ToString()
                    + "° up.  Sky " + skyShown.ToString("F2")
                    + (skyLight > 0.0005f ? " (" + Hex(skyColour) + ")" : "")
                    + " from above, ground " + groundShown.ToString("F2")
                    + " (" + Hex(groundTint) + ") from below, least " + least.ToString("F3") + "."
                    + (warmSide > 0.0005f ? "  The sky's warm side " + Mathf.LinearToGammaSpace(warmSide * 1.06f).ToString("F2") + "." : "")
                    + (sunUp > -0.1f ? "  Sunlight " + Hex(reaching) + (gain > 1.02f ? ", the eye " + gain.ToString("F2") + " times open" : "") + "." : "")
                    + Shining();
            }
        }

        private static string Hex(Color c)
        {
            return ColorUtility.ToHtmlStringRGB(c);
        }

        //  The clouds, from the weather, where there is any: how much sun and sky they let through, how
        //  grey they make the sky and how much dust is in the air.
        private static void Clouds(CelestialBody body, Vector3d place, Vector3 toSun, ref float sun, ref float sky, ref float grey, ref float dust)
        {
            if (cloudsBroken) return;
            // Any exception sets the static flag, and clouds are not asked for again in this
            // session.
            try { AskClouds(body, place, toSun, ref sun, ref sky, ref grey, ref dust); }
            catch (Exception) { cloudsBroken = true; }
        }

        /// <summary>
        /// Out of line, so a Keystone without these members fails only within Clouds' handler.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AskClouds(CelestialBody body, Vector3d place, Vector3 toSun, ref float sun, ref float sky, ref float grey, ref float dust)
        {
            if (!Keystone.Weather.There) return;
            double now = Planetarium.GetUniversalTime();
            Keystone.WeatherShade shade = Keystone.Weather.Shade(body, place, (Vector3d)toSun, now);
            sun = Mathf.Clamp01(shade.Sun);
            // The sky may come out up to four times brighter than clear.
            sky = Mathf.Clamp(shade.Sky, 0f, 4f);
            grey = Mathf.Clamp01(shade.Grey);
            Keystone.WeatherHere here = Keystone.Weather.At(body, place);
            dust = Mathf.Clamp01(here.Dust);
            sunDimmedElsewhere = shade.SunDimmed;

            double altitude = body.GetAltitude(place);
            float clear = 1f;
            // Every layer whose top is below the place takes its cover from what is clear. Cover
            // of 0.5 and then 0.4 leaves 0.3 clear, so DeckBelow is 0.7.
            if (here.Low.Cover > 0.02f && here.Low.Top < altitude) clear *= 1f - Mathf.Clamp01(here.Low.Cover);
            if (here.Middle.Cover > 0.02f && here.Middle.Top < altitude) clear *= 1f - Mathf.Clamp01(here.Middle.Cover);
            if (here.High.Cover > 0.02f && here.High.Top < altitude) clear *= 1f - Mathf.Clamp01(here.High.Cover);
            DeckBelow = 1f - clear;
        }

        //  The colour of dust in the air, from the ground's.
        internal static Color DustColour(Color ground)
        {
            // The ground is scaled to its brightest channel, softened by square roots, and warmed
            // by cutting green to 0.9 and blue to 0.55. (0.4, 0.3, 0.2) becomes (1, 0.78, 0.39).
            // Near-black ground gives a fixed orange.
            float most = Mathf.Max(ground.r, Mathf.Max(ground.g, ground.b));
            Color c = most > 0.02f ? ground / most : new Color(1f, 0.7f, 0.45f);
            c = new Color(Mathf.Sqrt(c.r), Mathf.Sqrt(c.g) * 0.9f, Mathf.Sqrt(c.b) * 0.55f);
            most = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            c /= Mathf.Max(most, 0.01f);
            c.a = 1f;
            return c;
        }

        //  The sky's light under cloud: the clouds spread the sunlight they take over the sky. Also keeps
        //  how much of the clear light is left, and how many stops the clouds take.
        private float UnderCloud(float clearSky, float sunUp, float cloudSun, float cloudSky)
        {
            // Works in shown brightness: clearAll adds the sun's part to the gamma of the sky's
            // light, then goes back to linear. sunClear is from the last frame's SunThrough.
            float high = Mathf.Max(0f, sunUp);
            cloudSun = Mathf.Clamp01(cloudSun);
            float skyClear = clearSky * 1.13f;
            float sunPart = sunClear * high;
            float clearAll = Mathf.Pow(Mathf.LinearToGammaSpace(skyClear) + sunPart, 2.2f);
            float fromSun = Mathf.Max(0f, clearAll - skyClear);
            // The share of the lost sunlight the clouds spread over the sky. It falls as the sun
            // climbs: with cloudSky at 1 it is 1 on the horizon and 0.25 with the sun overhead.
            float spread = Mathf.Clamp01(cloudSky / (1f + 3f * high));
            float under = skyClear * Mathf.Min(1f, cloudSky) + fromSun * (1f - cloudSun) * spread + fromSun * cloudSun;
            // The sun's passing part is taken out in gamma and 1.13 is undone. With no cloud (both
            // factors 1), under equals clearAll and the sky's light comes back as it went in.
            float skyLeft = Mathf.Pow(Mathf.Max(0f, Mathf.Pow(under, 1f / 2.2f) - sunPart * cloudSun), 2.2f) / 1.13f;
            cloudShare = clearAll > 1e-6f ? Mathf.Clamp01(under / clearAll) : 1f;
            clearLightWas = clearAll;
            lightWas = under;
            // In stops, 0 to 5: under = clearAll/4 gives 2. It is faded in as the sun rises from
            // the horizon to a sunUp of 0.08.
            Clouded = clearAll > 1e-5f && under > 1e-6f ? Mathf.Clamp(Mathf.Log(clearAll / under, 2f), 0f, 5f) * Mathf.Clamp01(high / 0.08f) : 0f;
            return skyLeft;
        }

        //  Whether Scatterer is set to dim and redden the sun itself.
        private static bool OthersDo()
        {
            // Read from disk once per session. Any read error counts as no.
            if (!othersDo.HasValue)
            {
                othersDo = false;
                try
                {
                    string config = KSPUtil.ApplicationRootPath + "GameData/Scatterer/config/config.cfg";
                    if (File.Exists(config) && Regex.IsMatch(File.ReadAllText(config), "sunlightExtinction\\s*=\\s*True"))
                        othersDo = true;
                }
                catch (Exception) { }
            }
            return othersDo.Value;
        }

        //  The sun through the air: tinted by what the air lets through, with the eye opening to keep pace,
        //  and its shadows deepened; or given back as the game had it.
        private void SunThrough(Color passes, bool working)
        {
            Light light = Sun.Instance != null ? Sun.Instance.sunLight : null;
            if (light == null)
            {
                tinting = false;
                return;
            }
            // A tint only while working: the Choice at 1 always, at 0 only when the other mod does
            // not.
            Color tint = working && (bool)on && (through.Value == 1 || through.Value == 0 && !OthersDo()) ? passes : Color.white;
            if (working && (bool)on)
            {
                // 'others' is what another mod did to the sun's colour, measured in Before, so the
                // gain allows for it too.
                Color seen = tint * others;
                float bright = Mathf.Clamp(0.2126f * seen.r + 0.7152f * seen.g + 0.0722f * seen.b, 0.04f, 1f);
                float most = Mathf.Clamp(Mathf.Max(seen.r, Mathf.Max(seen.g, seen.b)), 0.04f, 1f);
                // The gain makes up 'golden' of the lost brightness and keeps the brightest
                // channel at no more than 1.2. With a brightness of 0.25 and golden 0.7, 1/0.475 =
                // 2.1, and a brightest channel of 0.6 caps it at 2.0.
                float want = Mathf.Min(1f / Mathf.Lerp(1f, bright, (float)golden), 1.2f / most);
                // No gain with the sun 6 degrees or more below the horizon, and full gain just
                // above it.
                want = Mathf.Lerp(1f, want, Mathf.InverseLerp(-0.1f, 0.02f, SunUp));
                // With the film look working, only 60 percent of the extra gain is kept.
                want = Mathf.Lerp(want, 1f + (want - 1f) * 0.6f, FilmLook.Working);
                // Eases towards 'want' at a rate of 4 per second, with the frame time capped at
                // 0.1 s: about 6.4 percent of the gap at 60 frames a second.
                gain = Mathf.Lerp(gain, want, 1f - Mathf.Exp(-4f * Mathf.Min(Time.unscaledDeltaTime, 0.1f)));
                float lift = gain * (1f + 0.22f * FilmLook.Working);
                sunSet = tint * lift;
                // Eclipse.Left dims the tint and Eclipse.Ring is added on top of it.
                sunSet = sunSet * Eclipse.Left + Eclipse.Ring * lift;
                sunSet.a = 1f;
                Color clear = seen * (lift * Eclipse.Left);
                // Kept for the next frame's UnderCloud: the sun's intensity times the brightness
                // of the uncluttered light.
                sunClear = light.intensity * (0.2126f * clear.r + 0.7152f * clear.g + 0.0722f * clear.b);
                light.color = sunSet;
                // Before measures other mods' changes only on the frame the colour was set here.
                sunSetAt = Time.frameCount;
                tinting = true;
                // 'reaching' is after cloud and 'reachingClear' before it. Both are published
                // through Sunlight and used for the ground.
                reaching = seen * (lift * cloudSunNow * Eclipse.Left);
                reaching.a = 1f;
                reachingClear = seen * (lift * Eclipse.Left);
                reachingClear.a = 1f;
                Sunlight = reaching;
                // NaN means the game's own strength has not been saved yet, so it is saved only
                // once.
                if (float.IsNaN(itsShadows)) itsShadows = light.shadowStrength;
                light.shadowStrength = Mathf.Lerp(itsShadows, 1f, (float)shadows);
                return;
            }
            if (tinting)
            {
                light.color = Color.white;
                tinting = false;
            }
            // Stopped: the gain, the colours and the cached values go back to neutral, and the sun
            // is given back as it was.
            sunClear = light.intensity;
            if (!float.IsNaN(itsShadows))
            {
                light.shadowStrength = itsShadows;
                itsShadows = float.NaN;
            }
            gain = 1f;
            others = Color.white;
            reaching = Color.white;
            reachingClear = Color.white;
            sunSetAt = -1;
        }

        //  Moves the finest shadow cascades in with the camera, where Direct3D 11 and Scatterer do not.
        private void FineShadows()
        {
            if (!scattererShadows.HasValue)
            {
                scattererShadows = false;
                try
                {
                    string config = KSPUtil.ApplicationRootPath + "GameData/Scatterer/config/config.cfg";
                    if (File.Exists(config) && Regex.IsMatch(File.ReadAllText(config), "terrainShadows\\s*=\\s*True"))
                        scattererShadows = true;
                }
                catch (Exception) { }
            }
            // Left to the game on Direct3D 11, where another mod handles shadows, without four
            // cascades, outside a ready flight, or in the map view. In those cases the saved split
            // is put back.
            if (!(bool)on || !(bool)fine || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11 || scattererShadows.Value
                || QualitySettings.shadowCascades != 4 || FlightCamera.fetch == null || !FlightReady || MapView.MapIsEnabled)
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
            // Fractions of the shadow distance: closer than 20 m, the first two cascades end at 1
            // and 2 percent; closer than 500 m, at 2 and 5 percent. The third is kept as it was.
            Vector3 split = distance < 20f ? new Vector3(0.01f, 0.02f, itsSplit.z)
                : distance < 500f ? new Vector3(0.02f, 0.05f, itsSplit.z) : itsSplit;
            // Never coarser than the game's own split.
            split.x = Mathf.Min(split.x, itsSplit.x);
            split.y = Mathf.Min(split.y, itsSplit.y);
            QualitySettings.shadowCascade4Split = split;
        }

        //  The ground's colour beneath, as last read.
        private Color groundNow = new Color(0.3f, 0.3f, 0.3f);
        /// <summary>
        /// Starts in the past, so the first LateUpdate reads the ground at once.
        /// </summary>
        private float groundAt = -10f;
        /// <summary>
        /// A body's face colour, keyed by body name.
        /// </summary>
        private static readonly Dictionary<string, Color> faces = new Dictionary<string, Color>();

        internal static bool FaceKnown(CelestialBody body)
        {
            return faces.ContainsKey(body.bodyName);
        }

        //  A body's mean ground colour in linear light, from every seventh point of its map.
        private static Color MeanOf(Globe globe)
        {
            // Every seventh pixel: from a 512 by 256 map, that is 18,725 points, each counted
            // alike.
            double r = 0.0, g = 0.0, b = 0.0;
            int n = 0;
            for (int i = 0; i < globe.Map.Length; i += 7)
            {
                Color c = ((Color)globe.Map[i]).linear;
                r += c.r; g += c.g; b += c.b; n++;
            }
            return n > 0 ? new Color((float)(r / n), (float)(g / n), (float)(b / n)) : new Color(0.1f, 0.1f, 0.1f);
        }

        //  A body's one colour as seen from afar: its map's mean, else its stock colour, with some of its
        //  sky's colour added where it has air.
        internal static Color FaceOf(CelestialBody body)
        {
            Color made; float retry;
            // A cached face is returned unless its body is waiting to be read again and that time
            // has passed. A face made from the stock colour is then made again from the map.
            if (faces.TryGetValue(body.bodyName, out made) && (!lookAgain.TryGetValue(body.bodyName, out retry) || Time.realtimeSinceStartup < retry))
                return made;

            Globe g = GlobeOf(body);
            Color face = g != null ? MeanOf(g) : (StockGround(body.bodyName, out face) ? face : new Color(0.1f, 0.1f, 0.1f));
            if (body.atmosphere)
            {
                Color ambient = body.atmosphericAmbientColor;
                float m = Mathf.Max(ambient.r, Mathf.Max(ambient.g, ambient.b));
                // Where there is air, 0.16 of the sky's half-whitened ambient colour is added, in
                // linear light.
                if (m > 0.01f) face += Color.Lerp(ambient / m, Color.white, 0.5f).linear * 0.16f;
            }
            faces[body.bodyName] = face;
            return face;
        }

        private string Shining()
        {
            // Empty when no other world lights the craft.
            if (worldName == null) return "";
            return "  " + worldName + "'s light " + Mathf.LinearToGammaSpace(worldLight * 1.06f).ToString("F2")
                + " (" + Hex(worldFace) + "), " + Mathf.RoundToInt(worldHigh).ToString() + "° up, bearing "
                + Mathf.RoundToInt(worldBearing).ToString() + "°.";
        }

        // --- World-shine: the other worlds lighting the craft in their own colours -----------------------

        private void Worlds(ref SphericalHarmonicsL2 made, CelestialBody home, CelestialBody sun, Vector3d place, Vector3 up, float sunUp, double height, float skyLight)
        {
            float strength = (float)worlds;
            if (strength <= 0f || FlightGlobals.Bodies == null)
            {
                Shader.SetGlobalVector(idWorld, Vector4.zero);
                worldName = null;
                return;
            }
            // The sine of the horizon's dip: 0 on the ground, and sqrt(0.75) = 0.87 at a height of
            // one radius.
            double horizonDip = Math.Sqrt(Math.Max(0.0, 1.0 - Math.Pow(home.Radius / (home.Radius + height), 2.0)));
            // 0 while the sun is above the dipped horizon. Otherwise it rises as the sky's light
            // falls below 0.01.
            float nightness = sunUp > -horizonDip ? 0f : 1f - Mathf.Clamp01(skyLight / 0.01f);
            // 1 by day. At full night with 'eyes' at 1, the eye opens 1500 times.
            float open = 1f + (1500f * (float)eyes - 1f) * nightness;
            // With the film's eye working, only 22 percent of the extra opening is kept.
            if (Eye != null) open = Mathf.Lerp(open, 1f + (open - 1f) * 0.22f, FilmLook.Working * Mathf.Clamp01((float)Eye));

            double sunFar = (sun.position - place).magnitude;
            worldName = null;
            float brightest = 0f;
            Vector3 brightestFrom = Vector3.zero;
            Color brightestLight = Color.black;
            foreach (CelestialBody other in FlightGlobals.Bodies)
            {
                if (other == null || other == home || other == sun || other.isStar) continue;
                Vector3d toOther = other.position - place;
                double far = toOther.magnitude;
                // Skipped when the place lies inside the body.
                if (far <= other.Radius) continue;
                // Its apparent size, (r/d)². Below 2e−8, that is r/d under about 1.4e−4, it is too
                // small to count.
                double size = other.Radius / far * (other.Radius / far);
                if (size < 2e-8) continue;
                Vector3 from = (Vector3)(toOther / far);
                double down = -Vector3.Dot(from, up);
                if (down > horizonDip + 0.01) continue;
                // Fades in over a band of 0.02 round the dipped horizon.
                float overHorizon = Mathf.Clamp01((float)((horizonDip + 0.01 - down) / 0.02));

                //  How much of its lit side is turned this way, and how near it is to the sun.
                Vector3d sunFromOther = sun.position - other.position;
                Vector3d back = -toOther;
                double cosPhase = Vector3d.Dot(sunFromOther.normalized, back.normalized);
                double phase = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosPhase)));
                // The lit share for a phase angle α: 1 when full, 1/π ≈ 0.32 at a half, 0 when
                // new.
                double lit = ((Math.PI - phase) * Math.Cos(phase) + Math.Sin(phase)) / Math.PI;
                // The inverse square of the world's distance from the sun, relative to the craft's
                // own.
                double sunNear = sunFar / sunFromOther.magnitude * (sunFar / sunFromOther.magnitude);
                float light = (float)(0.52693 * size * lit * sunNear) * strength * open * overHorizon;

                Color colour = FaceOf(other);
                float most = Mathf.Max(colour.r, Mathf.Max(colour.g, colour.b));
                if (most <= 1e-5f) continue;
                // The colour's brightest channel goes into the light, so the colour's largest
                // channel is 1.
                light *= most;
                colour /= most;
                light = Mathf.Min(light, 0.06f * strength);
                // At night the colour shifts towards a blue-grey made from its green channel, by
                // 0.8 × nightness × eyes.
                colour = Color.Lerp(colour, new Color(0.6f * colour.g, 0.84f * colour.g, 1.14f * colour.g), 0.8f * nightness * Mathf.Clamp01((float)eyes));
                if (light < 2e-5f) continue;

                made.AddDirectionalLight(from, colour, light);
                made.AddAmbientLight(colour * (light * 0.1f));
                // The brightest world is kept for the readout and the shaders.
                if (light > brightest)
                {
                    brightest = light;
                    brightestFrom = from;
                    brightestLight = colour * light;
                    Vector3 northHere = Vector3.ProjectOnPlane(home.transform.up, up).normalized;
                    Vector3 east = Vector3.Cross(up, northHere);
                    worldName = other.bodyName;
                    worldLight = light;
                    worldFace = colour.gamma;
                    worldHigh = Mathf.Asin(Mathf.Clamp(Vector3.Dot(from, up), -1f, 1f)) * Mathf.Rad2Deg;
                    // Bearing from north, turning towards east, wrapped into 0 to 360.
                    worldBearing = Mathf.Repeat(Mathf.Atan2(Vector3.Dot(from, east), Vector3.Dot(from, northHere)) * Mathf.Rad2Deg, 360f);
                }
            }
            // Direction in xyz, and w = 1 only when some world is lighting the craft.
            Shader.SetGlobalVector(idWorld, new Vector4(brightestFrom.x, brightestFrom.y, brightestFrom.z, brightest > 0f ? 1f : 0f));
            Shader.SetGlobalVector(idWorldLight, new Vector4(brightestLight.r, brightestLight.g, brightestLight.b, nightness));
        }

        private void GiveStrengthBack()
        {
            // Only restores a strength that Before changed.
            if (!strengthSet) return;
            Light light = Sun.Instance != null ? Sun.Instance.sunLight : null;
            if (light != null) light.intensity = strengthWas;
            strengthSet = false;
        }

        //  The cameras that draw the craft and what is near it.
        private static bool Local(Camera cam)
        {
            // Picked by camera name.
            string name = cam.name;
            return name == "Camera 00" || name == "Camera 01" || name == "FXCamera";
        }

        private static float Share(float found, float set)
        {
            // The ratio clamped to 0 to 2: finding 0.45 where 0.5 was set gives 0.9. Where almost
            // nothing was set, the ratio is taken as 1.
            return set > 0.0001f ? Mathf.Clamp(found / set, 0f, 2f) : 1f;
        }

        //  The cameras that draw a cabin or the crew's portraits.
        private static bool Inside(Camera cam)
        {
            // A camera counts as inside when it draws any layer of the first mask and none of the
            // second.
            return (cam.cullingMask & 1114112) != 0 && (cam.cullingMask & 32768) == 0;
        }

        /// <summary>
        /// Set when the weather throws on a flash, and then flashes are never asked for again.
        /// </summary>
        private static bool flashMissing;
        /// <summary>
        /// Flashes light the inside at a fifth of their strength.
        /// </summary>
        private const float FlashIn = 0.2f;

        //  A lightning flash this frame, from the weather: its colour, where it comes from and how much of
        //  it lights all round. False where there is none, or the weather cannot say.
        internal static bool Flash(out Color light, out Vector3 from, out float round)
        {
            light = Color.black; from = Vector3.up; round = 0f;
            if (flashMissing) return false;
            try { return AskFlash(out light, out from, out round); }
            catch (Exception) { flashMissing = true; return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool AskFlash(out Color light, out Vector3 from, out float round)
        {
            light = Keystone.Weather.FlashLight;
            from = Keystone.Weather.FlashLightFrom;
            round = Keystone.Weather.FlashLightRound;
            // Counts only when the weather's flash is stamped with this frame and is not black.
            return Keystone.Weather.FlashLightFrame == Time.frameCount && (light.r > 0f || light.g > 0f || light.b > 0f);
        }

        //  The cabin's light: the mean of the light outside, with a warm glow of its own, and the cabin's
        //  lamps dimmed where it is dark outside.
        private void InsideLight()
        {
            Cockpits.Look();
            // The outside probe's mean over six directions. 60 percent of it, plus a warm glow of
            // the cabin's own, makes a flat cabin light.
            probe.Evaluate(six, sixLights);
            Color mean = Color.black;
            foreach (Color c in sixLights) mean += c / 6f;
            SphericalHarmonicsL2 made = new SphericalHarmonicsL2();
            made.AddAmbientLight(mean * 0.6f + CabinGlow);
            insideProbe = made;
            haveInside = true;
            float bright = 0.2126f * mean.r + 0.7152f * mean.g + 0.0722f * mean.b;
            // 0.4 in the dark, rising to 1 as the outside brightness reaches 0.02: 0.01 gives 0.7.
            float level = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(bright / 0.02f));
            float filmed = Filmed != null && (bool)Filmed && Eye != null ? Mathf.Clamp01((float)Eye) : 0f;
            // With the film's eye working, the cockpit's lamps go towards 0.4, since the eye's
            // opening makes up for them.
            float cockpit = Mathf.Lerp(level, 0.4f, filmed);
            CabinLamps(level, cockpit);
        }

        private void CabinLamps(float level, float cockpit)
        {
            // Moves at 0.5 a second, with the frame time capped, so going from 1 to 0.4 takes 1.2
            // s.
            cabinLevel = Mathf.MoveTowards(cabinLevel, level, 0.5f * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
            cockpitLevel = Mathf.MoveTowards(cockpitLevel, cockpit, 0.5f * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
            // Looks for cabin lights every two seconds: non-directional lights drawn only inside,
            // not this mod's own.
            if (Time.realtimeSinceStartup - cabinLooked > 2f)
            {
                cabinLooked = Time.realtimeSinceStartup;
                cabin.Clear();
                foreach (Light l in Object.FindObjectsOfType<Light>())
                {
                    if (l != null && l.type != LightType.Directional && (l.cullingMask & 1114112) != 0
                        && (l.cullingMask & 32768) == 0 && !l.name.StartsWith("Natural Light"))
                        cabin.Add(l);
                }
            }
            SetCabin(cabinLevel);
        }

        private void SetCabin(float level)
        {
            foreach (Light l in cabin)
            {
                if (l == null) continue;
                float set;
                // The intensity is re-recorded when a light is new or something else changed it
                // since it was last set here. Without that, the level would be applied again on
                // top of itself.
                if (!cabinWas.ContainsKey(l) || !cabinSet.TryGetValue(l, out set) || Mathf.Abs(l.intensity - set) > 0.0001f)
                    cabinWas[l] = l.intensity;
                float now = cabinWas[l] * level;
                l.intensity = now;
                cabinSet[l] = now;
            }
        }

        private static bool CockpitView(Camera cam)
        {
            return InternalCamera.Instance != null && cam.gameObject == InternalCamera.Instance.gameObject;
        }

        private void CabinBack()
        {
            // Only lights still at the value set here are given back, so a change made by
            // something else stands.
            foreach (KeyValuePair<Light, float> was in cabinWas)
            {
                float set;
                if (was.Key != null && cabinSet.TryGetValue(was.Key, out set) && Mathf.Abs(was.Key.intensity - set) < 0.0001f)
                    was.Key.intensity = was.Value;
            }
            cabinWas.Clear();
            cabinSet.Clear();
            cabin.Clear();
            cabinLevel = 1f;
            cockpitLevel = 1f;
            CabinSunBack();
        }

        //  The sun as the main camera draws it, for the cabin's own sun.
        private void Drawing(Camera cam)
        {
            // Records the colour and intensity after Before's pre-cull dimming, so the cabin's sun
            // is dimmed by cloud as the outside sun is.
            if (cam == null || !Keystone.Names.Is(cam, "Camera 00")) return;
            Light light = Sun.Instance != null ? Sun.Instance.sunLight : null;
            if (light == null) return;
            drawnColour = light.color;
            drawnStrength = light.intensity;
        }

        private void CabinSun()
        {
            // Nothing to copy until the main camera has drawn once.
            if (drawnStrength < 0f) return;
            // Looks again at most every two seconds while the list is empty or holds a destroyed
            // sun.
            if (cabinSuns.Count == 0 || cabinSuns.Exists(s => s == null))
            {
                if (Time.realtimeSinceStartup - cabinSunsLooked > 2f)
                {
                    cabinSunsLooked = Time.realtimeSinceStartup;
                    cabinSuns.Clear();
                    cabinSuns.AddRange(Object.FindObjectsOfType<IVASun>());
                }
            }
            foreach (IVASun s in cabinSuns)
            {
                if (s == null) continue;
                Light light = s.GetComponent<Light>();
                if (light == null) continue;
                // Only the colour is recorded and given back. The intensity follows the drawn sun
                // times the cabin sun's own scalar.
                if (!cabinSunWas.ContainsKey(s)) cabinSunWas[s] = light.color;
                light.color = drawnColour;
                light.intensity = drawnStrength * s.intensityScalar;
            }
        }

        private void CabinSunBack()
        {
            foreach (KeyValuePair<IVASun, Color> was in cabinSunWas)
            {
                if (was.Key == null) continue;
                Light light = was.Key.GetComponent<Light>();
                if (light != null) light.color = was.Value;
            }
            cabinSunWas.Clear();
            cabinSuns.Clear();
            cabinSunsLooked = -10f;
        }

        //  Lays the probe into the ambient light for the cameras it is for, and gives the game's own back
        //  for the rest.
        private void Before(Camera cam)
        {
            // Runs for every camera before it culls. The shared ambient state is set afresh for
            // each one.
            if (cam == null) return;
            if (have && (bool)on && Local(cam))
            {
                Light light = Sun.Instance != null ? Sun.Instance.sunLight : null;
                // Scales the sun by the cloud when the weather has not already dimmed it. Once
                // scaled, it keeps being set, so it goes back to full as the cloud clears.
                if (light != null && (cloudSunNow < 0.999f && !sunDimmedElsewhere || strengthSet))
                {
                    // The game's intensity is read once a frame. A second local camera in the same
                    // frame would otherwise scale an already scaled value.
                    if (strengthAt != Time.frameCount)
                    {
                        strengthWas = light.intensity;
                        strengthAt = Time.frameCount;
                    }
                    light.intensity = strengthWas * (sunDimmedElsewhere ? 1f : cloudSunNow);
                    strengthSet = true;
                }
                Light drawn = Sun.Instance != null ? Sun.Instance.sunLight : null;
                // Measured only with the main camera, and only on the frame the colour was set
                // here, when the difference can come only from another mod.
                if (drawn != null && sunSetAt == Time.frameCount && Keystone.Names.Is(cam, "Camera 00"))
                {
                    //  What another mod has done to the sun's colour since it was set here.
                    Color c = drawn.color;
                    Color share = new Color(Share(c.r, sunSet.r), Share(c.g, sunSet.g), Share(c.b, sunSet.b));
                    // Accepted only when no channel was raised by more than 2 percent, so another
                    // mod can only dim the sun.
                    others = share.r <= 1.02f && share.g <= 1.02f && share.b <= 1.02f ? share : Color.white;
                }
                // The game's mode is saved before the first override.
                if (!changed)
                {
                    itsMode = RenderSettings.ambientMode;
                    changed = true;
                }
                // The ambient probe is used only in Custom mode.
                RenderSettings.ambientMode = AmbientMode.Custom;
                RenderSettings.ambientProbe = probe;
                return;
            }
            // Interior cameras: the sun's strength is given back first, since the cabin has a sun
            // of its own.
            if (have && (bool)on && inside != null && (bool)inside && haveInside && Inside(cam))
            {
                GiveStrengthBack();
                if (!changed)
                {
                    itsMode = RenderSettings.ambientMode;
                    changed = true;
                }
                RenderSettings.ambientMode = AmbientMode.Custom;
                // A copy of the struct, so a flash never gets into the outside probe.
                SphericalHarmonicsL2 lit = probe;
                Color flash;
                Vector3 flashFrom;
                float flashRound;
                if (Flash(out flash, out flashFrom, out flashRound))
                {
                    flash *= FlashIn;
                    lit.AddDirectionalLight(flashFrom, flash, 1f);
                    lit.AddAmbientLight(flash * flashRound);
                }
                SphericalHarmonicsL2 cockpit;
                // The cockpit's own probe where Cockpits makes one, else the flat cabin probe.
                RenderSettings.ambientProbe = Cockpits.Probe(cam, lit, CabinGlow, drawnStrength > 0f ? drawnColour * drawnStrength : Color.black, out cockpit)
                    ? cockpit : insideProbe;
                CabinSun();
                // The internal camera gets the cockpit level and other inside cameras the cabin
                // level.
                SetCabin(CockpitView(cam) ? cockpitLevel : cabinLevel);
                return;
            }
            if (changed || strengthSet)
            {
                GiveStrengthBack();
                RenderSettings.ambientMode = itsMode;
                // While the mod keeps working, 'changed' stays set. Otherwise a later local camera
                // could save this mod's own Custom mode as the game's.
                if (!have || !(bool)on) changed = false;
            }
        }

        /// <summary>
        /// How open the sky is to the north, east, south and west. Filled by Surroundings.Open and
        /// read by Sides.
        /// </summary>
        private readonly float[] openSides = { 1f, 1f, 1f, 1f };
        /// <summary>
        /// The cloud's share of the sun and of all the light, from the last LateUpdate.
        /// </summary>
        private float cloudSunNow = 1f;
        private float cloudShare = 1f;
        private float eyeLight = 1f;
        /// <summary>
        /// The colour last put on the sun, which Before compares with what is drawn.
        /// </summary>
        private Color sunSet = Color.white;
        /// <summary>
        /// The share of the sun's colour that another mod leaves. Multiplied into the light seen in
        /// SunThrough.
        /// </summary>
        private Color others = Color.white;
        private Color reaching = Color.white;
        private Color reachingClear = Color.white;
        /// <summary>
        /// The eye's gain. It eases between frames and goes back to 1 when the work stops.
        /// </summary>
        private float gain = 1f;
        /// <summary>
        /// NaN until the game's shadow strength is saved.
        /// </summary>
        private float itsShadows = float.NaN;
        /// <summary>
        /// The clear sun's brightness. Set by SunThrough and read by the next frame's UnderCloud.
        /// </summary>
        private float sunClear = 1f;
        /// <summary>
        /// The frame when the sun's colour was set here. −1 while it is not being set.
        /// </summary>
        private int sunSetAt = -1;
        /// <summary>
        /// The game's sun intensity and the frame it was read on, so it is read only once a frame.
        /// </summary>
        private float strengthWas = 1f;
        private int strengthAt = -1;
        /// <summary>
        /// The first holds each cabin light's own intensity and the second the value last set on
        /// it.
        /// </summary>
        private readonly Dictionary<Light, float> cabinWas = new Dictionary<Light, float>();
        private readonly Dictionary<Light, float> cabinSet = new Dictionary<Light, float>();
        private readonly List<Light> cabin = new List<Light>();
        private float cabinLooked = -10f;
        private float cabinLevel = 1f;
        private float cockpitLevel = 1f;
        private Color drawnColour = Color.white;
        /// <summary>
        /// −1 until the main camera has drawn the sun.
        /// </summary>
        private float drawnStrength = -1f;
        private readonly Dictionary<IVASun, Color> cabinSunWas = new Dictionary<IVASun, Color>();
        private readonly List<IVASun> cabinSuns = new List<IVASun>();
        private float cabinSunsLooked = -10f;

        /// <summary>
        /// Shared buffers for evaluating probes. Used only on the main thread, from LateUpdate.
        /// </summary>
        private static readonly Vector3[] six = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        private static readonly Color[] sixLights = new Color[6];
        /// <summary>
        /// Stored in linear light, like every colour put into the probes.
        /// </summary>
        private static readonly Color CabinGlow = new Color(0.115f, 0.105f, 0.095f).linear;

        //  The probe's light from six ways, and their mean, for other classes.
        private static readonly Vector3[] sixWays = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        private static readonly Color[] sixFound = new Color[6];
        /// <summary>
        /// The probe's mean light over the six directions, for other classes.
        /// </summary>
        public static Color Around = Color.black;

        //  The sunlight reaching the craft, and the ground's colour beneath, for other classes.
        public static Color Sunlight = Color.white;
        public static Color GroundNow = new Color(0.3f, 0.3f, 0.3f);

        //  The last frame the flight scene was ready.
        private static int readyFrame = -100;
        /// <summary>
        /// Updated each LateUpdate. Starting at 1 means the sun counts as high before the first
        /// frame.
        /// </summary>
        public static float SunUp = 1f;
    }
}
