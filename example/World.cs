// The start's world: it does the game's part. It makes a small world with what each part of the
// plug-in looks for, found the way the plug-in's code finds it (game singletons, names, layers,
// modules, shader names and properties, textures, cameras), starts the plug-in for a scene as the
// game's add-on starter does, and says what the plug-in made. The tests use it too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalLight.Example
{
    /// <summary>
    /// The world: a sun, a home world with air and a map, two moons and a far planet, the galaxy
    /// cube, the space centre (tall buildings, a runway, two launch pads, their lamps and clocks),
    /// a winged craft with a cockpit, engine, lamp and smoke, a kerbal on EVA, the editors' crew,
    /// and the cameras the plug-in names.
    /// </summary>
    public static class World
    {
        // The game's layers.
        public const int Parts = 0;
        /// <summary>
        /// Each layer number is used in two ways: as a GameObject's layer, and shifted as 1
        /// &lt;&lt; n as a bit in the culling masks built below. Changing one moves objects out of
        /// the cameras and lights that select them by that bit.
        /// </summary>
        public const int ScaledScenery = 10;
        public const int Scenery = 15;
        public const int Kerbals = 16;
        public const int Eva = 17;
        public const int Galaxy = 18;
        /// <summary>
        /// The cabin, its lamp, the cabin's sun and both cabin cameras use only this layer and
        /// Kerbals. The flight cameras' mask leaves both out, so the cabin is drawn only by its own
        /// cameras.
        /// </summary>
        public const int InternalLayer = 20;

        /// <summary>The game's sun light mask (all but UI, the scaled and the internal layers).</summary>
        public const int SunMask = -1115681;

        // What the planet system is made of (kept through scene changes, as the game keeps it).
        public static CelestialBody Star, Home, Moon, SmallMoon, FarWorld;
        /// <summary>
        /// Launch makes this directional light once. Make turns it again every scene so that it
        /// shines from the sun's height over the place.
        /// </summary>
        public static Light SunLight;
        /// <summary>
        /// Set by MakeGalaxy. CubeColour reads the property block on this object's GalaxyCube_PX
        /// child.
        /// </summary>
        public static GalaxyCubeControl Cube;
        /// <summary>
        /// GalaxyCamera sees only the Galaxy layer. ScaledCam sees ScaledScenery and layer 9. Both
        /// are made once in Launch and survive scene loads.
        /// </summary>
        public static Camera GalaxyCamera, ScaledCam;

        // What the last scene made.
        public static GameScenes Scene;
        /// <summary>
        /// Degrees above the horizon, set by Make. Night reads it for the lamps, and PutMun
        /// measures the Mun's angle from it.
        /// </summary>
        public static float SunHeight;
        /// <summary>
        /// Forget sets all five to null at every scene start. Near and Far exist for the space
        /// centre and flight, Inside and Portrait only in flight (made by MakeCabin), and
        /// EditorCamera only in the editor.
        /// </summary>
        public static Camera Near, Far, Inside, Portrait, EditorCamera;
        /// <summary>
        /// Craft and Walker are set only in flight. Relay is made for the space centre and flight
        /// scenes and added to FlightGlobals.Vessels after the scene's own list is in place.
        /// </summary>
        public static Vessel Craft, Walker, Relay;
        /// <summary>
        /// The SpaceCenter object's transform. Facility, Building and the north launch site hang
        /// under it, so their positions are local to it.
        /// </summary>
        public static Transform Centre;

        /// <summary>The place the scene is about (the space centre, or the craft in flight).</summary>
        public static Vector3 Place;

        /// <summary>Earth-like distances of the game's home system.</summary>
        const double HomeRadius = 600000.0;
        /// <summary>
        /// Used both as the home world's semi-major axis and as the distance at which Make puts the
        /// Star from the place each scene.
        /// </summary>
        const double HomeOrbit = 13599840256.0;
        /// <summary>
        /// Degrees. Launch turns it to radians and rotates the home world by it.
        /// </summary>
        const double CentreLongitude = -74.5;

        /// <summary>
        /// The home world's centre lies one radius below the origin, so the world origin is a point
        /// on its surface straight above its centre. The space centre and its buildings sit at that
        /// origin.
        /// </summary>
        static readonly Vector3 HomeCentre = new Vector3(0f, -(float)HomeRadius, 0f);
        /// <summary>
        /// East is +x and North is +z. Way, the sun's direction in Make and PutMun are all built
        /// from these with Vector3.up.
        /// </summary>
        static readonly Vector3 East = Vector3.right, North = Vector3.forward;
        /// <summary>
        /// Static initialisers run in text order, so East and North are already set when Way reads
        /// them here. This is the Mun's resting place, 12 000 km from the home centre, which
        /// matches the semi-major axis Launch gives its orbit.
        /// </summary>
        static readonly Vector3 MunRound = HomeCentre + Way(0.8f, -0.4f, 0.45f) * 12000000f;

        /// <summary>The scene a command-line word names.</summary>
        public static GameScenes SceneNamed(string word)
        {
            // A null word becomes an empty string and falls to the default case. Matching ignores
            // case, so "KSC", "ksc" and "SpaceCentre" all give SPACECENTER.
            switch ((word ?? "").ToLowerInvariant())
            {
                case "spacecentre":
                case "spacecenter":
                case "ksc":
                    return GameScenes.SPACECENTER;
                case "flight":
                    return GameScenes.FLIGHT;
                case "editor":
                case "editors":
                case "vab":
                case "sph":
                    return GameScenes.EDITOR;
                default:
                    // Any other word throws. The message lists one word for each of the three
                    // scenes.
                    throw new ArgumentException("no scene called '" + word + "': spacecentre, flight or editor");
            }
        }

        /// <summary>
        /// Everything the game does before the first frame of a scene: at launch (once a run, or
        /// again after Player.Reset) the plug-in started and the planet system made; then the scene
        /// loaded (the old scene's objects destroyed, the scene's add-ons made) and the scene's own
        /// objects made. Call it again to change scenes.
        /// </summary>
        public static void Start(string scene, float sunHeightDegrees)
        {
            // SceneNamed runs before any work, so an unknown word throws before the root path,
            // add-ons or world are touched.
            Start(SceneNamed(scene), sunHeightDegrees);
        }

        public static void Start(GameScenes scene, float sunHeightDegrees)
        {
            // Set on every call, ahead of both the add-on start and the scene load, so the path is
            // in place before any add-on runs.
            KSPUtil.ApplicationRootPath = RootPath();
            // A null Home marks a run that has not launched yet. Add-ons are started from the
            // plug-in's assembly first, and only then does Launch build the planet system.
            if (Home == null)
            {
                AddonLoader.StartAddons(typeof(Daylight).Assembly);
                Launch();
            }
            // Make comes after LoadScene, so the scene objects it builds are not among those the
            // load destroys, and the scene's add-ons already exist when they appear.
            AddonLoader.LoadScene(scene);
            Make(scene, sunHeightDegrees);
        }

        /// <summary>The folder holding GameData/ (the repository's root), walking up from where the program runs.</summary>
        public static string RootPath()
        {
            // Walks from the program's base folder up through each parent. The first folder with a
            // GameData subfolder wins, and its path is returned with a trailing separator.
            for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                if (Directory.Exists(Path.Combine(d.FullName, "GameData"))) return d.FullName + Path.DirectorySeparatorChar;
            }
            // Run from elsewhere: the repository this program was built in.
            string built = typeof(World).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Where(a => a.Key == "RepositoryRoot").Select(a => a.Value).FirstOrDefault();
            // The stamped root is used only if it still holds GameData.
            if (built != null && Directory.Exists(Path.Combine(built, "GameData"))) return built + Path.DirectorySeparatorChar;
            // Last resort: the current directory, whether or not it has GameData.
            return Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
        }

        // --- The planet system, made once a run and kept ---------------------------------------

        /// <summary>The planet system, as the game makes it while loading; kept through scenes.</summary>
        public static void Launch()
        {
            // Makes the method idempotent. Start and Make both call it, and only the first call
            // after a reset builds anything.
            if (Home != null) return;

            // Kept marks each object here to survive scene loads, so the planet system, sun,
            // galaxy and the two sky cameras outlive every scene change.
            GameObject clock = Kept("Planetarium");
            // Clock advances Planetarium.UniversalTime by Time.deltaTime each Update, counting
            // from the zero set here.
            Planetarium.fetch = clock.AddComponent<Planetarium>();
            clock.AddComponent<Clock>();
            Planetarium.UniversalTime = 0.0;

            // Starts at the origin. Make moves the Star every scene so that it sits along the
            // sun's direction from the place.
            Star = Body("Sun", null, 261600000.0, Vector3.zero, new Color32(255, 240, 200, 255));
            Star.isStar = true;
            Star.GeeASL = 28.0;
            Planetarium.fetch.Sun = Star;

            // A ground colour with alpha 0 tells Body to give no one-colour map. The home world
            // gets HomeMap instead, further down.
            Home = Body("Kerbin", Star, HomeRadius, HomeCentre, new Color32(0, 0, 0, 0));
            Home.isHomeWorld = true;
            Home.atmosphere = true;
            Home.atmosphereDepth = 70000.0;
            Home.ocean = true;
            Home.atmosphericAmbientColor = new Color(0.22f, 0.27f, 0.35f);
            Home.orbit = new Orbit { semiMajorAxis = HomeOrbit };
            // Longitude -74.5 at the equator straight up from the centre, north along +z.
            float lon = (float)(CentreLongitude * Math.PI / 180.0);
            // The body's local forward is turned to (cos, sin, 0) of that angle, about (0.267,
            // -0.964, 0), and its local up is kept on North (+z).
            Home.transform.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(lon), Mathf.Sin(lon), 0f), North);
            // Parented without keeping world position, so the atmosphere object sits at the body's
            // origin and turns with it.
            GameObject air = new GameObject("Kerbin atmosphere");
            air.transform.SetParent(Home.transform, false);
            Home.afg = air.AddComponent<AtmosphereFromGround>();
            Home.afg.waveLength = new Color(0.65f, 0.57f, 0.475f, 1f);
            Home.pqsController = Home.gameObject.AddComponent<PQS>();
            // The sea lies east of the centre.
            Home.pqsController.height = (lat, lo) => lo > -74.3 && lo < 20.0 ? -200.0 : 5.0;
            // Replaces the scaled copy's _MainTex, which Body left unset for this body.
            Home.scaledBody.GetComponent<Renderer>().sharedMaterial.SetTexture("_MainTex", HomeMap());

            // Placed at MunRound. PutMun can move it later and keeps its scaled copy in step.
            Moon = Body("Mun", Home, 200000.0, MunRound, new Color32(115, 112, 108, 255));
            Moon.GeeASL = 0.166;
            Moon.orbit = new Orbit { semiMajorAxis = 12000000.0 };
            // Put 47 000 km from the home centre along Way(0.5, 0.3, -0.8), the same length as the
            // semi-major axis given to its orbit.
            SmallMoon = Body("Minmus", Home, 60000.0, HomeCentre + Way(0.5f, 0.3f, -0.8f) * 47000000f, new Color32(150, 200, 170, 255));
            SmallMoon.GeeASL = 0.05;
            SmallMoon.orbit = new Orbit { semiMajorAxis = 47000000.0 };
            // Put 7e9 m from the home centre along Way(0.6, -0.75, 0.2). Its reference body is the
            // Star.
            FarWorld = Body("Duna", Star, 320000.0, HomeCentre + Way(0.6f, -0.75f, 0.2f) * 7.0e9f, new Color32(170, 90, 60, 255));
            FarWorld.atmosphere = true;
            FarWorld.atmosphereDepth = 50000.0;
            FarWorld.atmospherePressureSeaLevel = 6.7;
            FarWorld.atmosphericAmbientColor = new Color(0.3f, 0.2f, 0.15f);
            FarWorld.GeeASL = 0.3;
            FarWorld.orbit = new Orbit { semiMajorAxis = 20726155264.0 };
            // The order of the list is Star, Home, Moon, SmallMoon, FarWorld.
            FlightGlobals.Bodies = new List<CelestialBody> { Star, Home, Moon, SmallMoon, FarWorld };

            // One kept object holds both the game's Sun component and the directional Light that
            // Make turns.
            GameObject sun = Kept("SunLight");
            Sun.Instance = sun.AddComponent<Sun>();
            SunLight = sun.AddComponent<Light>();
            SunLight.type = LightType.Directional;
            SunLight.intensity = 1f;
            SunLight.shadows = LightShadows.Soft;
            SunLight.shadowStrength = 0.85f;
            // The mask from SunMask. The engine and landing lamps made for the craft use the same
            // mask.
            SunLight.cullingMask = SunMask;

            // Builds the galaxy cube before the GalaxyCamera that draws its layer.
            MakeGalaxy();

            GameObject galaxyEye = Kept("GalaxyCamera");
            GalaxyCamera = galaxyEye.AddComponent<Camera>();
            // The Galaxy layer alone, at depth -3. Cameras draw in rising depth order:
            // GalaxyCamera -3, ScaledCam -2, Far -1, Near and EditorCamera 0, Inside 1, Portrait
            // 2.
            GalaxyCamera.cullingMask = 1 << Galaxy;
            GalaxyCamera.depth = -3f;
            // Reaches far past the cube's faces, which sit 500 units from its centre.
            GalaxyCamera.farClipPlane = 20000f;

            GameObject scaledEye = Kept("Camera ScaledSpace");
            ScaledCam = scaledEye.AddComponent<Camera>();
            // Sees the scaled bodies' layer and layer 9, with a far plane of 3e7 for the small
            // scaled copies.
            ScaledCam.cullingMask = (1 << ScaledScenery) | (1 << 9);
            ScaledCam.depth = -2f;
            ScaledCam.nearClipPlane = 1f;
            ScaledCam.farClipPlane = 3.0e7f;
            ScaledCamera.Instance = scaledEye.AddComponent<ScaledCamera>();

            // Holds the facility and launch-site lists. Forget empties them, and MakeCentre fills
            // them.
            GameObject setup = Kept("PSystemSetup");
            PSystemSetup.Instance = setup.AddComponent<PSystemSetup>();
            MapView.MapIsEnabled = false;
        }

        /// <summary>A direction from up, east and north shares.</summary>
        static Vector3 Way(float up, float east, float north)
        {
            // Normalised, so the shares need not add up to a unit length. Way(0.8, -0.4, 0.45) has
            // length about 1.001 before normalising.
            return (Vector3.up * up + East * east + North * north).normalized;
        }

        /// <summary>
        /// A named object marked DontDestroyOnLoad, so loading a new scene leaves it alive.
        /// </summary>
        static GameObject Kept(string name)
        {
            GameObject go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go;
        }

        /// <summary>A body at a place, with its small copy in scaled space holding a map of one colour.</summary>
        static CelestialBody Body(string name, CelestialBody parent, double radius, Vector3 at, Color32 ground)
        {
            // Both the body and its scaled copy are kept across scene loads.
            GameObject go = Kept(name);
            go.transform.position = at;
            CelestialBody b = go.AddComponent<CelestialBody>();
            b.bodyName = name;
            b.Radius = radius;
            // A body with no parent, such as the Star, is given itself as its reference body.
            b.referenceBody = parent != null ? parent : b;
            GameObject scaled = Kept(name + " (scaled)");
            scaled.layer = ScaledScenery;
            // The scaled copy's position comes from ScaledSpace's conversion of the body's place.
            scaled.transform.position = (Vector3)ScaledSpace.LocalToScaledSpace(at);
            // The copy is a unit box scaled to the body's diameter divided by
            // ScaledSpace.ScaleFactor, so its size in scaled space matches the body.
            scaled.transform.localScale = Vector3.one * (float)(2.0 * radius / ScaledSpace.ScaleFactor);
            scaled.AddComponent<MeshFilter>().sharedMesh = Box(Vector3.one);
            Material m = new Material(GameShader("Terrain/Scaled Planet (RimAerial)")) { name = name + " scaled" };
            // A map is made only for a ground colour with alpha above 0. Each one is 64 by 32 and
            // speckled.
            if (ground.a > 0) m.SetTexture("_MainTex", Picture(name + "_map", 64, 32, (x, y) => Speckled(ground, x, y)));
            scaled.AddComponent<MeshRenderer>().sharedMaterial = m;
            b.scaledBody = scaled;
            return b;
        }

        static Color32 Speckled(Color32 c, int x, int y)
        {
            // Mixes x and y into a whole number from 0 to 31 with the final & 31.
            int n = ((x * 73856093) ^ (y * 19349663)) & 31;
            // k runs from 0.85 at n = 0 to 1.15 at n = 31, so each pixel is up to 15% darker or
            // lighter than the given colour.
            float k = 0.85f + n / 31f * 0.3f;
            // Brightened channels are capped at 255: 255 × 1.15 = 293 is stored as 255, while 176
            // × 1.15 = 202.4 stays as 202. Alpha is always opaque.
            return new Color32((byte)Mathf.Min(255f, c.r * k), (byte)Mathf.Min(255f, c.g * k), (byte)Mathf.Min(255f, c.b * k), 255);
        }

        /// <summary>The home world's colour map: u = (90 - longitude) / 360, v = (latitude + 90) / 180.</summary>
        static Texture2D HomeMap()
        {
            return Picture("Kerbin_map", 256, 128, (x, y) =>
            {
                // Samples each pixel's centre. x = 0 gives 90 - 0.5/256 × 360 ≈ 89.3, and
                // longitude falls as x grows.
                double lon = 90.0 - (x + 0.5) / 256.0 * 360.0;
                // Wraps back into range. x = 255 first gives about -269.3, which becomes 90.7.
                if (lon < -180.0) lon += 360.0;
                // y = 0 gives about -89.3 and y = 127 about 89.3, south at the bottom of the
                // picture.
                double lat = (y + 0.5) / 128.0 * 180.0 - 90.0;
                // Every pixel beyond 70° of latitude is polar ice, before land or sea is tested.
                if (Math.Abs(lat) > 70.0) return new Color32(232, 236, 242, 255);
                // && binds tighter than ||, so land is two boxes: a western one and an eastern
                // one.
                bool land = lon > -150.0 && lon < -74.3 && Math.Abs(lat) < 50.0
                    || lon > 20.0 && lon < 100.0 && lat > -30.0 && lat < 40.0;
                // Everything that is neither ice nor land is speckled sea.
                if (!land) return Speckled(new Color32(22, 52, 104, 255), x, y);
                // A strip of desert inside the western land.
                if (lon > -130.0 && lon < -110.0) return Speckled(new Color32(176, 146, 96, 255), x, y);
                return Speckled(new Color32(64, 104, 52, 255), x, y);
            });
        }

        /// <summary>The galaxy cube: six inward faces on the galaxy layer, a band of stars round the middle.</summary>
        static void MakeGalaxy()
        {
            // The cube object is kept, and its six faces are children, so they survive scene loads
            // with it.
            GameObject cube = Kept("GalaxyCube");
            Cube = cube.AddComponent<GalaxyCubeControl>();
            // CubeColour shows this maximum colour when the plug-in has set no colour on the
            // faces.
            Cube.maxGalaxyColor = new Color(0.6f, 0.6f, 0.6f, 1f);
            Cube.minGalaxyColor = new Color(0f, 0f, 0f, 1f);
            GalaxyCubeControl.Instance = Cube;
            // names[i] and outs[i] go together: each face's name tells the axis it sits on.
            string[] names = { "GalaxyCube_PX", "GalaxyCube_NX", "GalaxyCube_PY", "GalaxyCube_NY", "GalaxyCube_PZ", "GalaxyCube_NZ" };
            Vector3[] outs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            Shader sky = GameShader("KSP/Unlit");
            Mesh quad = Quad();
            // Each face is the unit quad scaled to 1000 and placed 500 out along its axis, so the
            // six meet at the edges of a 1000-unit cube.
            for (int i = 0; i < 6; i++)
            {
                GameObject face = new GameObject(names[i]) { layer = Galaxy };
                face.transform.SetParent(cube.transform, false);
                face.transform.localPosition = outs[i] * 500f;
                // LookRotation needs an up that is not along the forward direction, so the top and
                // bottom faces use forward as their up.
                Vector3 up = Mathf.Abs(outs[i].y) > 0.5f ? Vector3.forward : Vector3.up;
                // Local +z points outward. The quad faces -z, so its drawn side looks in toward
                // the cube's centre.
                face.transform.localRotation = Quaternion.LookRotation(outs[i], up);
                face.transform.localScale = Vector3.one * 1000f;
                face.AddComponent<MeshFilter>().sharedMesh = quad;
                // The star band goes only on the four side faces, whose outward axis has no y
                // part.
                bool banded = Mathf.Abs(outs[i].y) < 0.5f;
                // A for loop's i is one variable shared by every closure made in the loop. Each
                // lambda therefore gets its own copy.
                int seed = i;
                Material m = new Material(sky) { name = names[i] };
                m.SetTexture("_MainTex", Picture(names[i] + "_stars", 64, 64, (x, y) => Stars(seed, banded, x, y)));
                face.AddComponent<MeshRenderer>().sharedMaterial = m;
            }
        }

        static Color32 Stars(int seed, bool banded, int x, int y)
        {
            // Mixes x, y and the face's seed into one unsigned hash, so each face gets a different
            // star field.
            uint h = (uint)(x * 374761393 + y * 668265263 + seed * 982451653);
            h = (h ^ (h >> 13)) * 1274126177u;
            // Hash values below 12 out of 1024, about 1.2% of pixels, are stars at 0.9. The rest
            // are a dim 0.03.
            float dot = (h & 1023) < 12 ? 0.9f : 0.03f;
            // A bell curve around row 32 of the 64. y = 32 adds 0.45, and y = 38 adds exp(-36/40)
            // × 0.45 ≈ 0.18.
            float band = banded ? Mathf.Exp(-(y - 32f) * (y - 32f) / 40f) * 0.45f : 0f;
            // Clamped to a byte. A star in the band's middle, 255 × 1.35, becomes 255, and a plain
            // pixel off the band, 255 × 0.03, becomes 7.
            byte v = (byte)Mathf.Clamp(255f * (dot + band), 0f, 255f);
            // Blue is lifted by 10 and capped at 255, so the stars and the band lean slightly
            // blue.
            return new Color32(v, v, (byte)Mathf.Min(255, v + 10), 255);
        }

        // --- The scene ----------------------------------------------------------------------------

        /// <summary>
        /// What the scene has, as the game loads it: the sun set to its height over the place, the
        /// cameras, and for the space centre and flight the centre itself; for flight the craft and
        /// a kerbal on EVA; for the editors the building floor and the ground crew.
        /// </summary>
        public static void Make(GameScenes scene, float sunHeightDegrees)
        {
            // Calling Launch here means Make also works when called on its own, without Start.
            Launch();
            Scene = scene;
            SunHeight = sunHeightDegrees;
            // Clears the last scene's singletons and lists before anything for the new scene is
            // made or registered.
            Forget();

            // In flight the place is (-700, 1.6, -600). That is the runway's spawn point (local x
            // -1000 under a runway at x 300, z -600), 1.6 m up.
            Place = scene == GameScenes.FLIGHT ? new Vector3(-700f, 1.6f, -600f) : Vector3.zero;
            float h = sunHeightDegrees * Mathf.Deg2Rad;
            // A direction in the east-up plane. sun = -4 gives about (0.998, -0.070, 0): due east
            // and a little below the horizon.
            Vector3 toSun = (East * Mathf.Cos(h) + Vector3.up * Mathf.Sin(h)).normalized;
            // The Star is put HomeOrbit metres from the place along that direction.
            Star.transform.position = Place + toSun * (float)HomeOrbit;
            // The light shines back along -toSun, keeping North as its up, so it comes from the
            // sun's side of the sky.
            SunLight.transform.rotation = Quaternion.LookRotation(-toSun, North);

            // Watching starts before the scene's cameras exist, so their first draws are recorded.
            Watch();
            // The editor builds its own hall and returns. It gets no space centre, relay or centre
            // cameras.
            if (scene == GameScenes.EDITOR)
            {
                MakeEditor();
                return;
            }
            MakeCentre();
            if (scene == GameScenes.FLIGHT) MakeFlight();
            else MakeCentreCameras();
            // Added after MakeFlight has replaced the list. Outside flight it goes into the empty
            // list Forget made.
            Relay = MakeRelay();
            FlightGlobals.Vessels.Add(Relay);
        }

        /// <summary>The Mun where it goes round (NaN), or that many degrees from the sun as seen from the place, as far off as it is now.</summary>
        public static void PutMun(float fromSun)
        {
            // The sun's height plus the offset. With the sun at -4 and an offset of 10, the Mun is
            // put 6° above the eastern horizon. For NaN this value is not used.
            float h = (SunHeight + fromSun) * Mathf.Deg2Rad;
            // Keeps the Mun's present distance from the place, |MunRound - Place|, and changes
            // only its direction.
            Vector3 at = float.IsNaN(fromSun) ? MunRound : Place + (East * Mathf.Cos(h) + Vector3.up * Mathf.Sin(h)) * (MunRound - Place).magnitude;
            Moon.transform.position = at;
            // The scaled copy is moved to match, so the body and its copy in the scaled scene
            // agree.
            Moon.scaledBody.transform.position = (Vector3)ScaledSpace.LocalToScaledSpace(at);
        }

        /// <summary>A far craft, unloaded, 400 km up and 150 km east of the centre: a point of light.</summary>
        static Vessel MakeRelay()
        {
            GameObject go = new GameObject("Relay 1");
            // 400 km above the surface point at the origin (a radius plus 400 km up from the home
            // centre) and 150 km east of it.
            go.transform.position = HomeCentre + Vector3.up * (float)(HomeRadius + 400000.0) + East * 150000f;
            Vessel relay = go.AddComponent<Vessel>();
            relay.vesselName = "Relay 1";
            relay.vesselType = VesselType.Ship;
            relay.mainBody = Home;
            // An unloaded vessel described only by its snapshot: three part snapshots, with the
            // third carrying a solar panel module.
            relay.loaded = false;
            relay.protoVessel = new ProtoVessel();
            for (int i = 0; i < 3; i++) relay.protoVessel.protoPartSnapshots.Add(new ProtoPartSnapshot());
            relay.protoVessel.protoPartSnapshots[2].modules.Add(new ProtoPartModuleSnapshot { moduleName = "ModuleDeployableSolarPanel" });
            return relay;
        }

        /// <summary>Clears the game's scene singletons the last scene set.</summary>
        static void Forget()
        {
            // Resets the flight singletons the last scene may have set.
            FlightGlobals.ready = false;
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.Vessels = new List<Vessel>();
            FlightGlobals.currentMainBody = null;
            FlightCamera.fetch = null;
            InternalCamera.Instance = null;
            InternalSpace.Instance = null;
            CameraManager.Instance = null;
            SpaceCenter.Instance = null;
            // PSystemSetup.Instance must already exist here. Make calls Launch before Forget, so
            // it always does.
            PSystemSetup.Instance.SpaceCenterFacilities = new PSystemSetup.SpaceCenterFacility[0];
            PSystemSetup.Instance.SpaceCenterFacilityLaunchSites = new PSystemSetup.SpaceCenterFacility[0];
            PSystemSetup.Instance.LaunchSites = new List<LaunchSite>();
            // The five cameras, the craft, the walker and the centre go back to null. Relay is not
            // touched here.
            Near = Far = Inside = Portrait = EditorCamera = null;
            Craft = Walker = null;
            Centre = null;
        }

        /// <summary>How far the windows and lamps are on by the sun's height: off above 3 degrees, full below -4.</summary>
        static float Night => Mathf.Clamp01((3f - SunHeight) / 7f);

        /// <summary>
        /// Each clocked object gets a TimeOfDayAnimation whose emissive alpha is Night, worked out
        /// once when the object is made: Night = clamp01((3 - height) / 7). A height of -4 gives 1,
        /// a height of 3 gives 0, and a height of 0 gives about 0.43.
        /// </summary>
        static TimeOfDayAnimation Clocked(GameObject on)
        {
            TimeOfDayAnimation clock = on.AddComponent<TimeOfDayAnimation>();
            clock.emissiveColor = new Color(1f, 0.9f, 0.75f, Night);
            return clock;
        }

        /// <summary>The ground (the home world's terrain, a PQ), and the space centre on it.</summary>
        static void MakeCentre()
        {
            // The ground sits at y -10 with a collider 20 tall, so the collider's top is at y 0,
            // where buildings and slabs stand.
            GameObject ground = new GameObject("Kerbin terrain (PQ)") { layer = Scenery };
            ground.transform.position = new Vector3(0f, -10f, 0f);
            ground.AddComponent<PQ>();
            ground.AddComponent<BoxCollider>().size = new Vector3(30000f, 20f, 30000f);

            GameObject centre = new GameObject("SpaceCenter");
            Centre = centre.transform;
            // The centre is registered as SpaceCenter.Instance with the home world as its body,
            // and it is clocked like the facilities.
            SpaceCenter.Instance = centre.AddComponent<SpaceCenter>();
            SpaceCenter.Instance.cb = Home;
            Clocked(centre);

            Shader glows = GameShader("KSP/Emissive/Specular");
            Shader plain = GameShader("KSP/Bumped Specular");
            // One 64 by 64 window picture is shared by all three buildings as their emissive
            // texture.
            Texture2D windows = Picture("ksc_windows_emissive", 64, 64, Windows);
            Texture2D concrete = Picture("ksc_concrete", 8, 8, (x, y) => Speckled(new Color32(150, 146, 138, 255), x, y));

            // Building wraps each box's material with the concrete picture and the windows.
            // Heights are 80, 45 and 25 m.
            var vab = Building("VehicleAssemblyBuilding", new Vector3(-350f, 0f, 150f), new Vector3(60f, 80f, 40f), glows, concrete, windows);
            var admin = Building("Administration", new Vector3(-150f, 0f, 350f), new Vector3(30f, 45f, 24f), glows, concrete, windows);
            var tracking = Building("TrackingStation", new Vector3(-600f, 0f, -100f), new Vector3(20f, 25f, 20f), glows, concrete, windows);

            // The runway, east-west, a little proud of the ground; its lamps along both edges.
            var runway = Facility("Runway", new Vector3(300f, 0f, -600f));
            // A slab 2400 m long east to west and 70 m wide, 1 m thick, with its top 0.1 m above
            // the runway's origin.
            Slab("runway_surface", runway.facilityTransform, new Vector3(2400f, 1f, 70f), 0.1f, plain, new Color(0.25f, 0.25f, 0.26f));
            List<Vector3> edge = new List<Vector3>();
            // Every 60 m from -1200 to 1200 inclusive: 41 stations on each edge, 82 lamps in all.
            // They sit at z ±36, just outside the 35 m half-width.
            for (float x = -1200f; x <= 1200f; x += 60f)
            {
                edge.Add(new Vector3(x, 0.15f, 36f));
                edge.Add(new Vector3(x, 0.15f, -36f));
            }
            // Lamps builds all 82 squares into one mesh with one renderer under the runway.
            Lamps("runway_lights", runway.facilityTransform, edge, glows, "runway_lights_emissive");
            // Local x -1000 under a runway at x 300 puts the spawn at world x -700, which is where
            // Make places the craft in flight.
            Spawn(runway.facilityTransform, "runway_spawn", new Vector3(-1000f, 0.1f, 0f));
            // The spawn point's URL is the name of the transform Spawn made just above.
            runway.spawnPoints = new[] { new PSystemSetup.SpaceCenterFacility.SpawnPoint { spawnTransformURL = "runway_spawn" } };

            // The launch pad, with a tall tower and lamps round its edge.
            var pad = Facility("LaunchPad", new Vector3(600f, 0f, 200f));
            // A 4 m thick pad with its top 0.1 m up, so most of it lies below ground level.
            Slab("launchpad_surface", pad.facilityTransform, new Vector3(50f, 4f, 50f), 0.1f, plain, new Color(0.45f, 0.44f, 0.42f));
            // A 45 m tower 21 m west of the pad's centre, inside the pad's 25 m half-width. It
            // gets no emissive picture.
            Tower("launchpad_tower", pad.facilityTransform, new Vector3(-21f, 0f, 0f), new Vector3(6f, 45f, 6f), plain, concrete);
            // Ring(24, 12) gives 48 lamp positions, 12 on each side, 1 m inside the pad's edge.
            Lamps("launchpad_lights", pad.facilityTransform, Ring(24f, 12), glows, "pad_lights_emissive");
            Spawn(pad.facilityTransform, "pad_spawn", new Vector3(0f, 0.1f, 0f));
            pad.spawnPoints = new[] { new PSystemSetup.SpaceCenterFacility.SpawnPoint { spawnTransformURL = "pad_spawn" } };

            // A second launch site north of the centre.
            GameObject north = new GameObject("LaunchSite_North");
            // 900 m east and 1800 m north of the centre, and clocked like the facilities.
            north.transform.SetParent(Centre, false);
            north.transform.localPosition = new Vector3(900f, 0f, 1800f);
            Clocked(north);
            // Same pad surface as the main pad but 40 m square, with Ring(19, 8) giving 32 lamps
            // just inside its 20 m half-width.
            Slab("site_surface", north.transform, new Vector3(40f, 4f, 40f), 0.1f, plain, new Color(0.45f, 0.44f, 0.42f));
            Lamps("site_lights", north.transform, Ring(19f, 8), glows, "site_lights_emissive");
            Spawn(north.transform, "site_spawn", new Vector3(0f, 0.1f, 0f));
            // Recorded as a LaunchSite with its own spawn point, not as a facility.
            LaunchSite site = new LaunchSite { name = "LaunchSite_North", launchSiteTransform = north.transform };
            site.spawnPoints.Add(new LaunchSite.SpawnPoint { spawnTransformURL = "site_spawn" });

            // Five facilities in all. Only the runway and the pad are also listed as launch-site
            // facilities.
            PSystemSetup.Instance.SpaceCenterFacilities = new[] { vab, admin, tracking, runway, pad };
            PSystemSetup.Instance.SpaceCenterFacilityLaunchSites = new[] { runway, pad };
            PSystemSetup.Instance.LaunchSites = new List<LaunchSite> { site };
        }

        static PSystemSetup.SpaceCenterFacility Facility(string name, Vector3 at)
        {
            // On the Scenery layer, placed by local position under Centre, and clocked for its
            // night glow.
            GameObject go = new GameObject(name) { layer = Scenery };
            go.transform.SetParent(Centre, false);
            go.transform.localPosition = at;
            Clocked(go);
            return new PSystemSetup.SpaceCenterFacility { name = name, facilityTransform = go.transform };
        }

        /// <summary>A building: a box standing on the ground, its windows in its emissive picture, a collider.</summary>
        static PSystemSetup.SpaceCenterFacility Building(string name, Vector3 at, Vector3 size, Shader glows, Texture2D paint, Texture2D windows)
        {
            // The box goes under a child named "model", not directly on the facility transform.
            var f = Facility(name, at);
            GameObject model = new GameObject("model") { layer = Scenery };
            model.transform.SetParent(f.facilityTransform, false);
            Tower(name + "_body", model.transform, Vector3.zero, size, glows, paint, windows);
            return f;
        }

        /// <summary>A box on the ground (bottom at y 0 of its parent) with a renderer and a collider.</summary>
        static GameObject Tower(string name, Transform under, Vector3 at, Vector3 size, Shader shader, Texture2D paint, Texture2D glow = null)
        {
            GameObject go = new GameObject(name) { layer = Scenery };
            go.transform.SetParent(under, false);
            // Raised by half the height so the box's bottom rests at 'at'. An 80 m building's
            // centre is 40 m up.
            go.transform.localPosition = at + Vector3.up * (size.y / 2f);
            go.AddComponent<MeshFilter>().sharedMesh = Box(size);
            Material m = new Material(shader) { name = name };
            m.SetTexture("_MainTex", paint);
            m.SetColor("_Color", Color.white);
            // The emissive texture and colour are set only when a glow picture is given. The
            // launch pad's tower has none.
            if (glow != null)
            {
                m.SetTexture("_Emissive", glow);
                m.SetColor("_EmissiveColor", new Color(1f, 0.9f, 0.75f, 1f));
            }
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>A flat surface whose top is 'top' above its parent's origin.</summary>
        static void Slab(string name, Transform under, Vector3 size, float top, Shader shader, Color colour)
        {
            GameObject go = new GameObject(name) { layer = Scenery };
            go.transform.SetParent(under, false);
            // The centre is put at top minus half the thickness. The runway's is at 0.1 - 0.5 =
            // -0.4, so it spans -0.9 to 0.1.
            go.transform.localPosition = Vector3.up * (top - size.y / 2f);
            go.AddComponent<MeshFilter>().sharedMesh = Box(size);
            Material m = new Material(shader) { name = name };
            m.SetColor("_Color", colour);
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            go.AddComponent<BoxCollider>().size = size;
        }

        static void Spawn(Transform under, string name, Vector3 at)
        {
            // An empty marker. Spawn points find it by matching spawnTransformURL to this name.
            GameObject go = new GameObject(name);
            go.transform.SetParent(under, false);
            go.transform.localPosition = at;
        }

        static List<Vector3> Ring(float half, int each)
        {
            List<Vector3> at = new List<Vector3>();
            for (int i = 0; i < each; i++)
            {
                // s steps from -half by 2·half/each and stops one step short of +half. Each side
                // starts at a corner the side before it leaves out, so each corner gets one lamp.
                // Ring(24, 12) gives s = -24, -20, …, 20.
                float s = -half + 2f * half * i / each;
                at.Add(new Vector3(s, 0.15f, -half));
                at.Add(new Vector3(half, 0.15f, s));
                at.Add(new Vector3(-s, 0.15f, half));
                at.Add(new Vector3(-half, 0.15f, -s));
            }
            return at;
        }

        /// <summary>
        /// Lamps: one renderer (its name has "light") of small flat squares, each mapped onto the
        /// bright middle of its emissive picture, on an emissive material.
        /// </summary>
        static void Lamps(string name, Transform under, List<Vector3> at, Shader glows, string picture)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            foreach (Vector3 p in at)
            {
                // Four vertices per lamp: a flat 1 m square at the lamp's height, centred on its
                // position.
                int first = v.Count;
                v.Add(p + new Vector3(-0.5f, 0f, -0.5f));
                v.Add(p + new Vector3(0.5f, 0f, -0.5f));
                v.Add(p + new Vector3(0.5f, 0f, 0.5f));
                v.Add(p + new Vector3(-0.5f, 0f, 0.5f));
                // The UVs cover only the picture's middle half, 0.25 to 0.75, which falls inside
                // the lit square drawn at 716.
                uv.Add(new Vector2(0.25f, 0.25f));
                uv.Add(new Vector2(0.75f, 0.25f));
                uv.Add(new Vector2(0.75f, 0.75f));
                uv.Add(new Vector2(0.25f, 0.75f));
                // Two triangles per square, wound in the same order as Box's faces.
                t.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }
            Mesh mesh = new Mesh { name = name };
            mesh.vertices = v.ToArray();
            mesh.uv = uv.ToArray();
            mesh.triangles = t.ToArray();
            mesh.RecalculateBounds();
            GameObject go = new GameObject(name) { layer = Scenery };
            go.transform.SetParent(under, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Material m = new Material(glows) { name = name };
            // The main texture is named after the picture without "_emissive", e.g. runway_lights,
            // and is a flat pale grey.
            m.SetTexture("_MainTex", Picture(picture.Replace("_emissive", ""), 8, 8, (x, y) => new Color32(200, 200, 190, 255)));
            // A 16 by 16 picture, bright for x and y from 3 to 12 and near black elsewhere. The UV
            // range 0.25 to 0.75 covers pixels 4 to 12, so each lamp shows only bright pixels.
            m.SetTexture("_Emissive", Picture(picture, 16, 16, (x, y) => x >= 3 && x < 13 && y >= 3 && y < 13 ? new Color32(255, 236, 200, 255) : new Color32(8, 8, 8, 255)));
            m.SetColor("_EmissiveColor", new Color(1f, 0.92f, 0.8f, 1f));
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
        }

        /// <summary>Three bands of lit windows round the walls (the picture is wrapped on each face).</summary>
        static Color32 Windows(int x, int y)
        {
            // Three window bands, at rows 12–19, 28–35 and 44–51, across columns 6 to 57. Every
            // eighth column is left dark as a frame: x = 8 is dark, x = 9 is lit.
            bool pane = (y >= 12 && y < 20 || y >= 28 && y < 36 || y >= 44 && y < 52) && x >= 6 && x < 58 && x % 8 != 0;
            return pane ? new Color32(255, 228, 180, 255) : new Color32(14, 14, 16, 255);
        }

        static void MakeCentreCameras()
        {
            // Both centre cameras sit at (250, 70, -300), looking down toward (-250, 20, 150).
            MainCameras(new Vector3(250f, 70f, -300f), new Vector3(-250f, 20f, 150f));
        }

        /// <summary>"Camera 01" (far) and "Camera 00" (near, tagged MainCamera) at one place.</summary>
        static void MainCameras(Vector3 at, Vector3 lookAt)
        {
            // Layers 0, 1, 4, Scenery and Eva. Kerbals, Internal, Galaxy and ScaledScenery are
            // left out.
            int mask = (1 << Parts) | (1 << 1) | (1 << 4) | (1 << Scenery) | (1 << Eva);
            // Far draws first (depth -1) from 300 m out. Near draws over it (depth 0) from 0.2 m,
            // with the same far plane of 750 km.
            Far = Eye("Camera 01", at, lookAt, mask, -1f);
            Far.nearClipPlane = 300f;
            Far.farClipPlane = 750000f;
            Near = Eye("Camera 00", at, lookAt, mask, 0f);
            Near.nearClipPlane = 0.2f;
            Near.farClipPlane = 750000f;
            // Only Near is tagged MainCamera, so Unity's Camera.main finds Near and not Far.
            Near.gameObject.tag = "MainCamera";
        }

        static Camera Eye(string name, Vector3 at, Vector3 lookAt, int mask, float depth)
        {
            GameObject go = new GameObject(name);
            go.transform.position = at;
            // The camera faces the look-at point with world up as its up.
            go.transform.rotation = Quaternion.LookRotation(lookAt - at, Vector3.up);
            Camera cam = go.AddComponent<Camera>();
            cam.cullingMask = mask;
            cam.depth = depth;
            return cam;
        }

        // --- Flight ---------------------------------------------------------------------------------

        /// <summary>A winged craft on the runway at take-off, a kerbal on EVA beside it, and the flight's cameras.</summary>
        static void MakeFlight()
        {
            // 18 m west, 12 m south and 3 m above the place, looking at a point just ahead of the
            // craft.
            MainCameras(Place + new Vector3(-18f, 3f, -12f), Place + new Vector3(4f, 0f, -3f));
            // FlightCamera sits on Near's object and names Near as its main camera.
            FlightCamera.fetch = Near.gameObject.AddComponent<FlightCamera>();
            FlightCamera.fetch.mainCamera = Near;
            GameObject manager = new GameObject("CameraManager");
            CameraManager.Instance = manager.AddComponent<CameraManager>();
            CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.Flight;

            Craft = MakeCraft();
            // Place minus 1.6 m in height puts the kerbal's feet at y 0, 6 m south of the craft's
            // centre.
            Walker = MakeKerbal(Place + new Vector3(2f, -1.6f, -6f));
            // Replaces the empty list from Forget. Make then adds Relay after it.
            FlightGlobals.Vessels = new List<Vessel> { Craft, Walker };
            FlightGlobals.ActiveVessel = Craft;
            FlightGlobals.currentMainBody = Home;
            FlightGlobals.ready = true;
        }

        /// <summary>
        /// An aeroplane, nose east. As in the game, the craft's reference transform points its up
        /// along the nose and its forward down through the belly; its right is the span.
        /// </summary>
        static Vessel MakeCraft()
        {
            GameObject root = new GameObject("Aeroplane");
            root.transform.position = Place;
            root.transform.rotation = Quaternion.LookRotation(Vector3.down, East);
            Vessel v = root.AddComponent<Vessel>();
            v.vesselName = "Aeroplane";
            v.mainBody = Home;
            v.situation = Vessel.Situations.LANDED;
            // The craft is landed but rolling at 24 m/s.
            v.srfSpeed = 24.0;

            Shader hull = GameShader("KSP/Bumped Specular");
            // Offsets are in world axes from the place: the nose is 3.2 m east, the engine 2.6 m
            // west, and the lamp 4.2 m east and 0.6 m down.
            Part cockpit = MakePart(v, "Cockpit", new Vector3(3.2f, 0f, 0f), new Vector3(2.5f, 1.25f, 1.25f), hull);
            cockpit.partInfo = new AvailablePart { title = "Cockpit" };
            cockpit.protoModuleCrew.Add(new ProtoCrewMember { name = "Jebediah Kerman" });
            Part body = MakePart(v, "Fuselage", new Vector3(0.3f, 0f, 0f), new Vector3(3.2f, 1.25f, 1.25f), hull);
            // The wings go 3.2 m north and south, each 5 m across in z, and both get a lift
            // coefficient of 1.2.
            Part left = MakePart(v, "Wing (left)", new Vector3(0f, 0f, 3.2f), new Vector3(1.8f, 0.2f, 5f), hull);
            left.gameObject.AddComponent<ModuleLiftingSurface>().deflectionLiftCoeff = 1.2f;
            Part right = MakePart(v, "Wing (right)", new Vector3(0f, 0f, -3.2f), new Vector3(1.8f, 0.2f, 5f), hull);
            right.gameObject.AddComponent<ModuleLiftingSurface>().deflectionLiftCoeff = 1.2f;
            Part tail = MakePart(v, "Tail fin", new Vector3(-2.4f, 1.2f, 0f), new Vector3(1.2f, 1.4f, 0.15f), hull);
            // The tail fin is a control surface with a lower coefficient of 0.4, above and behind
            // the fuselage.
            tail.gameObject.AddComponent<ModuleControlSurface>().deflectionLiftCoeff = 0.4f;
            Part engine = MakePart(v, "Engine", new Vector3(-2.6f, 0f, 0f), new Vector3(1.6f, 1.1f, 1.1f), hull);
            MakeEngine(engine);
            Part lamp = MakePart(v, "Landing light", new Vector3(4.2f, -0.6f, 0f), new Vector3(0.3f, 0.3f, 0.3f), hull);
            MakeLamp(lamp);
            // The vessel's part list in this order: cockpit first, landing light last.
            v.parts = new List<Part> { cockpit, body, left, right, tail, engine, lamp };
            // The cabin is built last and links back to the cockpit part given here.
            MakeCabin(cockpit);
            return v;
        }

        /// <summary>A part at an offset from the craft's place (in world axes), its model a box.</summary>
        static Part MakePart(Vessel v, string name, Vector3 offset, Vector3 size, Shader shader)
        {
            GameObject go = new GameObject(name) { layer = Parts };
            go.transform.SetParent(v.transform, false);
            // Set in world space after parenting, so the offset is along world axes, not the
            // craft's turned frame.
            go.transform.position = v.transform.position + offset;
            // Each part's rotation is reset to identity, so its box lines up with the world axes
            // even though the vessel's root is turned.
            go.transform.rotation = Quaternion.identity;
            Part p = go.AddComponent<Part>();
            p.vessel = v;
            // Two attach nodes, one at each x end of the box, both of size 1.
            p.attachNodes.Add(new AttachNode { position = new Vector3(size.x / 2f, 0f, 0f), size = 1 });
            p.attachNodes.Add(new AttachNode { position = new Vector3(-size.x / 2f, 0f, 0f), size = 1 });
            // The hierarchy is part → "model" → mesh, and every level is on the Parts layer.
            GameObject model = new GameObject("model") { layer = Parts };
            model.transform.SetParent(go.transform, false);
            GameObject mesh = new GameObject(name + " mesh") { layer = Parts };
            mesh.transform.SetParent(model.transform, false);
            mesh.AddComponent<MeshFilter>().sharedMesh = Box(size);
            Material m = new Material(shader) { name = name };
            m.SetColor("_Color", new Color(0.8f, 0.8f, 0.82f));
            mesh.AddComponent<MeshRenderer>().sharedMaterial = m;
            mesh.AddComponent<BoxCollider>().size = size;
            return p;
        }

        /// <summary>A burning rocket engine: its nozzle points west, a stock exhaust light, and its smoke.</summary>
        static void MakeEngine(Part engine)
        {
            ModuleEngines e = engine.gameObject.AddComponent<ModuleEngines>();
            // Set up as a burning engine: ignited, not flamed out, at 120 thrust, on liquid fuel
            // and oxidiser.
            e.EngineIgnited = true;
            e.flameout = false;
            e.finalThrust = 120f;
            e.propellants.Add(new Propellant { name = "LiquidFuel" });
            e.propellants.Add(new Propellant { name = "Oxidizer" });
            GameObject nozzle = new GameObject("thrustTransform");
            nozzle.transform.SetParent(engine.transform, false);
            // The nozzle is 0.9 m west of the engine's centre, about 3.5 m west of the place, and
            // faces west.
            nozzle.transform.position = engine.transform.position - East * 0.9f;
            nozzle.transform.rotation = Quaternion.LookRotation(-East, Vector3.up);
            e.thrustTransforms.Add(nozzle.transform);

            // A point light at the nozzle's origin. It takes the nozzle's westward facing and
            // SunMask as its mask.
            GameObject stock = new GameObject("fx_exhaustLight_yellow");
            stock.transform.SetParent(nozzle.transform, false);
            Light l = stock.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.8f, 0.5f);
            l.intensity = 0.8f;
            l.range = 10f;
            l.cullingMask = SunMask;

            GameObject smoke = new GameObject("fx_smokeTrail_light");
            smoke.transform.SetParent(nozzle.transform, false);
            // Four metres along the nozzle's forward, so the smoke trails west behind the craft.
            smoke.transform.localPosition = new Vector3(0f, 0f, 4f);
            ParticleSystemRenderer puff = smoke.AddComponent<ParticleSystemRenderer>();
            Material m = new Material(GameShader("KSP/Particles/Alpha Blended")) { name = "fx_smoke" };
            // A grey tint with alpha 0.4 over a flat, partly clear picture.
            m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.4f));
            m.SetTexture("_MainTex", Picture("smoke", 16, 16, (x, y) => new Color32(200, 200, 200, 180)));
            puff.sharedMaterial = m;
        }

        /// <summary>A lamp part: its light module and a spot light shining ahead and down.</summary>
        static void MakeLamp(Part lamp)
        {
            lamp.gameObject.AddComponent<ModuleLight>();
            GameObject go = new GameObject("spotlight");
            go.transform.SetParent(lamp.transform, false);
            // A world rotation, 3 parts east to 1 part down, about 18.4° below level toward the
            // nose.
            go.transform.rotation = Quaternion.LookRotation((East * 3f + Vector3.down).normalized, Vector3.up);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Spot;
            l.spotAngle = 45f;
            l.range = 60f;
            l.intensity = 1.2f;
            l.color = new Color(1f, 0.97f, 0.9f);
            l.cullingMask = SunMask;
        }

        /// <summary>
        /// The cockpit's cabin, in the internal space apart from the world: walls with a window in
        /// front (internal +y, the craft's nose), a seat with a kerbal's eye, a cabin lamp, the
        /// cabin's sun, the internal camera (off outside IVA) and the crew portrait camera.
        /// </summary>
        static void MakeCabin(Part cockpit)
        {
            // The cabin space sits 3000 m above the origin, apart from the runway scene.
            GameObject space = new GameObject("InternalSpace");
            space.transform.position = new Vector3(0f, 3000f, 0f);
            InternalSpace.Instance = space.AddComponent<InternalSpace>();

            GameObject cabin = new GameObject("Cockpit interior") { layer = InternalLayer };
            cabin.transform.SetParent(space.transform, false);
            // The link is made both ways: the model names the cockpit, and the cockpit names the
            // model.
            InternalModel model = cabin.AddComponent<InternalModel>();
            model.internalName = "cockpitInternal";
            model.part = cockpit;
            cockpit.internalModel = model;
            GameObject walls = new GameObject("cabin walls") { layer = InternalLayer };
            walls.transform.SetParent(cabin.transform, false);
            walls.AddComponent<MeshFilter>().sharedMesh = Cabin();
            Material wall = new Material(GameShader("KSP/Bumped Specular")) { name = "cabin walls" };
            wall.SetColor("_Color", new Color(0.6f, 0.6f, 0.6f));
            walls.AddComponent<MeshRenderer>().sharedMaterial = wall;

            GameObject seat = new GameObject("seat");
            seat.transform.SetParent(cabin.transform, false);
            // The seat's forward is cabin +y, toward the big window, and its up is -z.
            seat.transform.localPosition = new Vector3(0f, -0.2f, -0.3f);
            seat.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.back);
            GameObject pilot = new GameObject("Jebediah Kerman (IVA)") { layer = Kerbals };
            pilot.transform.SetParent(seat.transform, false);
            Kerbal kerbal = pilot.AddComponent<Kerbal>();
            GameObject eye = new GameObject("eye");
            eye.transform.SetParent(pilot.transform, false);
            // 0.45 m along the pilot's z, which the seat turns to +y. The eye ends up at about (0,
            // 3000.25, -0.3).
            eye.transform.localPosition = new Vector3(0f, 0f, 0.45f);
            kerbal.eyeTransform = eye.transform;
            GameObject suit = new GameObject("body") { layer = Kerbals };
            suit.transform.SetParent(pilot.transform, false);
            SkinnedMeshRenderer skin = suit.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = Box(new Vector3(0.4f, 0.4f, 0.7f));
            skin.sharedMaterial = new Material(GameShader("KSP/Bumped Specular")) { name = "suit" };
            // The seat records both its transform and the kerbal sitting in it.
            model.seats.Add(new InternalSeat { seatTransform = seat.transform, kerbalRef = kerbal });

            GameObject lamp = new GameObject("cabin light") { layer = InternalLayer };
            lamp.transform.SetParent(cabin.transform, false);
            lamp.transform.localPosition = new Vector3(0f, 0.2f, 0.7f);
            Light cabinLight = lamp.AddComponent<Light>();
            cabinLight.type = LightType.Point;
            cabinLight.range = 3f;
            cabinLight.intensity = 0.6f;
            cabinLight.color = new Color(1f, 0.93f, 0.82f);
            // The cabin lamp lights only the Kerbals and Internal layers, so it reaches nothing in
            // the outside world.
            cabinLight.cullingMask = (1 << Kerbals) | (1 << InternalLayer);

            GameObject ivaSun = new GameObject("IVASun");
            ivaSun.transform.SetParent(space.transform, false);
            Light inSun = ivaSun.AddComponent<Light>();
            inSun.type = LightType.Directional;
            inSun.cullingMask = (1 << Kerbals) | (1 << InternalLayer);
            // The cabin's own directional sun on the same two layers, with an intensity scalar of
            // 0.9.
            ivaSun.AddComponent<IVASun>().intensityScalar = 0.9f;

            // Read after the seat and eye are parented, so this is the eye's final world position.
            Vector3 at = eye.transform.position;
            // Looks straight up the cabin's +y, out through the window, at depth 1 above Near.
            Inside = Eye("InternalCamera", at, at + Vector3.up, (1 << Kerbals) | (1 << InternalLayer), 1f);
            Inside.gameObject.AddComponent<InternalCamera>();
            InternalCamera.Instance = Inside.GetComponent<InternalCamera>();
            // Off by default. Program enables it and sets the camera mode to IVA when view=iva is
            // given.
            Inside.enabled = false;
            // Sits 0.6 m above the eye, looking down at it, and draws into a 128 by 128 texture at
            // depth 2.
            Portrait = Eye("Kerbal portrait camera", at + Vector3.up * 0.6f, at, (1 << Kerbals) | (1 << InternalLayer), 2f);
            Portrait.targetTexture = new RenderTexture(128, 128, 16, RenderTextureFormat.ARGB32) { name = "portrait" };
        }

        /// <summary>A 2 m cabin, its walls facing in, with a window of 1.0 by 0.7 m in its +y wall and a small one in its +x wall.</summary>
        static Mesh Cabin()
        {
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            // The half-size. Each wall is 2 m square, from -1 to 1 on its two axes.
            float s = 1f;
            // Each wall is the square [-1,1]² in its own (a, b) axes at 'off' along 'n', with an optional hole.
            void Wall(Vector3 n, Vector3 a, Vector3 b, float holeA, float holeB)
            {
                if (holeA <= 0f)
                {
                    // A wall with no hole is one rectangle.
                    Rect(n * s, a, b, -s, s, -s, s);
                    return;
                }
                // Four rectangles go round the hole: full strips below and above it, then pieces
                // left and right between ±holeB.
                Rect(n * s, a, b, -s, s, -s, -holeB);
                Rect(n * s, a, b, -s, s, holeB, s);
                Rect(n * s, a, b, -s, -holeA, -holeB, holeB);
                Rect(n * s, a, b, holeA, s, -holeB, holeB);
            }
            // Corners in the order (a0,b0), (a1,b0), (a1,b1), (a0,b1), joined as two triangles.
            void Rect(Vector3 c, Vector3 a, Vector3 b, float a0, float a1, float b0, float b1)
            {
                int first = v.Count;
                v.Add(c + a * a0 + b * b0);
                v.Add(c + a * a1 + b * b0);
                v.Add(c + a * a1 + b * b1);
                v.Add(c + a * a0 + b * b1);
                t.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            // A hole of 0.5 by 0.35 half-sizes, which gives a 1.0 by 0.7 m window in the +y wall.
            Wall(Vector3.up, Vector3.right, Vector3.forward, 0.5f, 0.35f);
            Wall(Vector3.down, Vector3.right, Vector3.forward, 0f, 0f);
            // The +x wall gets a 0.4 m square window. The other four walls are solid.
            Wall(Vector3.right, Vector3.up, Vector3.forward, 0.2f, 0.2f);
            Wall(Vector3.left, Vector3.up, Vector3.forward, 0f, 0f);
            Wall(Vector3.forward, Vector3.right, Vector3.up, 0f, 0f);
            Wall(Vector3.back, Vector3.right, Vector3.up, 0f, 0f);
            Mesh m = new Mesh { name = "cabin walls" };
            m.vertices = v.ToArray();
            m.triangles = t.ToArray();
            // The mesh gets vertices and triangles only, with no normals or UVs.
            m.RecalculateBounds();
            return m;
        }

        /// <summary>A kerbal on EVA: a craft of one part with the EVA module, a suit and a visor.</summary>
        static Vessel MakeKerbal(Vector3 at)
        {
            GameObject root = new GameObject("Bill Kerman");
            root.transform.position = at;
            Vessel v = root.AddComponent<Vessel>();
            v.vesselName = "Bill Kerman";
            v.vesselType = VesselType.EVA;
            v.mainBody = Home;
            v.situation = Vessel.Situations.LANDED;
            // A one-part vessel: the root object itself holds the Vessel, the Part and KerbalEVA.
            Part p = root.AddComponent<Part>();
            p.vessel = v;
            p.protoModuleCrew.Add(new ProtoCrewMember { name = "Bill Kerman" });
            root.AddComponent<KerbalEVA>();
            v.parts = new List<Part> { p };

            // The EVA model is on the Eva layer, which the flight cameras' mask includes.
            GameObject model = new GameObject("model") { layer = Eva };
            model.transform.SetParent(root.transform, false);
            GameObject suit = new GameObject("body01") { layer = Eva };
            suit.transform.SetParent(model.transform, false);
            // The 1 m body is centred 0.5 m up, so its bottom is at the root, on the ground.
            suit.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            SkinnedMeshRenderer skin = suit.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = Box(new Vector3(0.5f, 1f, 0.35f));
            skin.sharedMaterial = new Material(GameShader("KSP/Bumped Specular")) { name = "suit" };
            GameObject helmet = new GameObject("helmet") { layer = Eva };
            helmet.transform.SetParent(model.transform, false);
            helmet.transform.localPosition = new Vector3(0f, 1.25f, 0f);
            helmet.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(0.45f, 0.45f, 0.45f));
            helmet.AddComponent<MeshRenderer>().sharedMaterial = new Material(GameShader("KSP/Bumped Specular")) { name = "helmet" };
            GameObject visor = new GameObject("visor") { layer = Eva };
            visor.transform.SetParent(helmet.transform, false);
            // The visor reaches from z -0.23 to -0.17. The helmet's front is at -0.225, so the
            // visor stands 5 mm proud of it.
            visor.transform.localPosition = new Vector3(0f, 0f, -0.2f);
            visor.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(0.36f, 0.3f, 0.06f));
            Material glass = new Material(GameShader("Standard")) { name = "visor" };
            // A dark tint with alpha 0.6 on the Standard shader.
            glass.SetColor("_Color", new Color(0.1f, 0.1f, 0.12f, 0.6f));
            visor.AddComponent<MeshRenderer>().sharedMaterial = glass;
            return v;
        }

        // --- The editors ----------------------------------------------------------------------------

        /// <summary>
        /// The assembly building's floor (lightmapped, on the scenery layer) with its shadow
        /// receiver, a rocket being built (parts layer), the ground crew and a truck (crew layer,
        /// under an Animator or Animation), the building's shadow-casting light and the editor camera.
        /// </summary>
        static void MakeEditor()
        {
            Shader plain = GameShader("KSP/Bumped Specular");
            GameObject hall = new GameObject("VAB interior");
            GameObject floor = new GameObject("VAB floor") { layer = Scenery };
            floor.transform.SetParent(hall.transform, false);
            // A 0.1 m thick floor centred 5 cm down, so its top is at y 0.
            floor.transform.localPosition = new Vector3(0f, -0.05f, 0f);
            floor.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(40f, 0.1f, 40f));
            Material concrete = new Material(plain) { name = "VAB floor" };
            concrete.SetColor("_Color", new Color(0.55f, 0.55f, 0.52f));
            MeshRenderer floorShown = floor.AddComponent<MeshRenderer>();
            floorShown.sharedMaterial = concrete;
            // Lightmap index 0 marks the floor as lightmapped.
            floorShown.lightmapIndex = 0;
            floor.AddComponent<BoxCollider>().size = new Vector3(40f, 0.1f, 40f);

            GameObject receiver = new GameObject("ShadowReceiver") { layer = Scenery };
            receiver.transform.SetParent(hall.transform, false);
            // A thin receiver 1 cm above the floor, smaller than it at 30 m square.
            receiver.transform.localPosition = new Vector3(0f, 0.01f, 0f);
            receiver.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(30f, 0.01f, 30f));
            Material shade = new Material(GameShader("KSP/Scenery/Shadow Receiver")) { name = "shadow receiver" };
            // Sets the receiver's _ShadowIntensity to 0.55.
            shade.SetFloat("_ShadowIntensity", 0.55f);
            receiver.AddComponent<MeshRenderer>().sharedMaterial = shade;

            GameObject rocket = new GameObject("Rocket (being built)") { layer = Parts };
            // A 12 m box centred 6 m up, so it stands on the floor.
            rocket.transform.position = new Vector3(0f, 6f, 0f);
            rocket.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(2.5f, 12f, 2.5f));
            rocket.AddComponent<MeshRenderer>().sharedMaterial = new Material(plain) { name = "rocket" };
            rocket.AddComponent<BoxCollider>().size = new Vector3(2.5f, 12f, 2.5f);

            // Each crewman is under an Animator, with a skinned body and a plain helmet.
            Crewman("Ground crew (Valentina)", new Vector3(3f, 0f, 1f));
            Crewman("Ground crew (Bob)", new Vector3(-4f, 0f, -3f));
            Crewman("Ground crew (Gene)", new Vector3(8f, 0f, 6f));
            GameObject truck = new GameObject("Crew truck");
            truck.transform.position = new Vector3(-8f, 0f, 6f);
            // The truck uses a legacy Animation instead of an Animator. Its driver is skinned and
            // its body is not.
            truck.AddComponent<Animation>();
            CrewPiece("truck body", truck.transform, new Vector3(0f, 1f, 0f), new Vector3(6f, 2f, 2.4f), false);
            CrewPiece("truck driver", truck.transform, new Vector3(2f, 1.6f, 0f), new Vector3(0.5f, 1f, 0.4f), true);

            GameObject lamp = new GameObject("VAB light");
            // A slanted downward light with soft shadows and a culling mask of -1, so it lights
            // every layer.
            lamp.transform.rotation = Quaternion.LookRotation(new Vector3(0.3f, -1f, 0.4f), Vector3.forward);
            Light light = lamp.AddComponent<Light>();
            light.type = LightType.Directional;
            light.shadows = LightShadows.Soft;
            light.cullingMask = -1;

            // Sees every layer except Galaxy, ScaledScenery and Internal.
            EditorCamera = Eye("Main Camera", new Vector3(0f, 10f, -28f), new Vector3(0f, 5f, 0f), ~((1 << Galaxy) | (1 << ScaledScenery) | (1 << InternalLayer)), 0f);
            EditorCamera.gameObject.tag = "MainCamera";
        }

        static void Crewman(string name, Vector3 at)
        {
            GameObject go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<Animator>();
            CrewPiece(name + " body", go.transform, new Vector3(0f, 0.6f, 0f), new Vector3(0.5f, 1.2f, 0.35f), true);
            CrewPiece(name + " helmet", go.transform, new Vector3(0f, 1.4f, 0f), new Vector3(0.45f, 0.45f, 0.45f), false);
        }

        static void CrewPiece(string name, Transform under, Vector3 at, Vector3 size, bool skinned)
        {
            // Each piece is on the Kerbals layer, which the editor camera sees.
            GameObject go = new GameObject(name) { layer = Kerbals };
            go.transform.SetParent(under, false);
            go.transform.localPosition = at;
            Material m = new Material(GameShader("KSP/Bumped Specular")) { name = name };
            m.SetColor("_Color", new Color(0.9f, 0.9f, 0.9f, 1f));
            // A skinned piece holds its mesh on the SkinnedMeshRenderer and gets no MeshFilter.
            if (skinned)
            {
                SkinnedMeshRenderer s = go.AddComponent<SkinnedMeshRenderer>();
                s.sharedMesh = Box(size);
                s.sharedMaterial = m;
            }
            else
            {
                go.AddComponent<MeshFilter>().sharedMesh = Box(size);
                go.AddComponent<MeshRenderer>().sharedMaterial = m;
            }
        }

        // --- Pieces ---------------------------------------------------------------------------------

        /// <summary>A shader the game has (the stand-in's Find answers the names it is told of).</summary>
        public static Shader GameShader(string name)
        {
            // The name is added to Shader.Known before Shader.Find asks for it.
            Shader.Known.Add(name);
            return Shader.Find(name);
        }

        /// <summary>A readable picture made pixel by pixel (x, y from the bottom left).</summary>
        public static Texture2D Picture(string name, int w, int h, Func<int, int, Color32> pixel)
        {
            // RGBA32 with no mipmaps.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[x + y * w] = pixel(x, y);
            t.SetPixels32(px);
            // No mipmaps are updated, and the picture is left readable.
            t.Apply(false, false);
            return t;
        }

        /// <summary>A box round the origin, each face with its own corners and a whole 0-1 picture.</summary>
        public static Mesh Box(Vector3 size)
        {
            // Half-extents. Each face is placed and spanned by scaling unit axes with them.
            Vector3 e = size / 2f;
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            void Face(Vector3 normal, Vector3 a, Vector3 b)
            {
                // The face's centre is its normal scaled by the half-extents. a and b span it to
                // its four corners.
                Vector3 c = Vector3.Scale(normal, e);
                Vector3 ea = Vector3.Scale(a, e), eb = Vector3.Scale(b, e);
                int first = v.Count;
                v.Add(c - ea - eb);
                v.Add(c + ea - eb);
                v.Add(c + ea + eb);
                v.Add(c - ea + eb);
                // Each face has its own four vertices and its own normal, so edges stay hard: 24
                // vertices and 36 indices per box.
                for (int i = 0; i < 4; i++) n.Add(normal);
                uv.Add(new Vector2(0f, 0f));
                uv.Add(new Vector2(1f, 0f));
                uv.Add(new Vector2(1f, 1f));
                uv.Add(new Vector2(0f, 1f));
                t.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }
            Face(Vector3.right, Vector3.forward, Vector3.up);
            Face(Vector3.left, Vector3.back, Vector3.up);
            Face(Vector3.up, Vector3.right, Vector3.forward);
            Face(Vector3.down, Vector3.right, Vector3.back);
            Face(Vector3.forward, Vector3.left, Vector3.up);
            Face(Vector3.back, Vector3.right, Vector3.up);
            // The mesh name includes the size, e.g. "box (2.5, 12.0, 2.5)".
            Mesh m = new Mesh { name = "box " + size };
            m.vertices = v.ToArray();
            m.normals = n.ToArray();
            m.uv = uv.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>A unit square in x and y, facing -z, with its picture's corners at (0,0), (1,0), (0,1).</summary>
        public static Mesh Quad()
        {
            Mesh m = new Mesh { name = "quad" };
            m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            // The same winding as Box, so the quad's drawn side matches the facing its summary
            // gives.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateBounds();
            return m;
        }

        // --- Watching -------------------------------------------------------------------------------

        /// <summary>What one camera was given as it drew: the ambient mode and probe, and the frame.</summary>
        public sealed class Sight
        {
            /// <summary>
            /// The ambient mode and probe in RenderSettings at the moment the camera began to draw.
            /// </summary>
            public AmbientMode Mode;
            public SphericalHarmonicsL2 Probe;
            /// <summary>
            /// Time.frameCount when the camera drew.
            /// </summary>
            public int Frame;
        }

        /// <summary>By camera name, the ambient light each camera drew with last.</summary>
        public static readonly Dictionary<string, Sight> Seen = new Dictionary<string, Sight>();

        static void Watch()
        {
            // Cleared every scene, so cameras from the last scene no longer show.
            Seen.Clear();
            // Removing first and then adding means repeated Watch calls leave exactly one handler
            // attached.
            Camera.onPreRender -= Saw;
            Camera.onPreRender += Saw;
        }

        static void Saw(Camera cam)
        {
            // Skips a null camera.
            if (cam == null) return;
            // Keyed by camera name, so a later draw by the same name overwrites the earlier one.
            // Program prints these values per camera.
            Seen[cam.name] = new Sight { Mode = RenderSettings.ambientMode, Probe = RenderSettings.ambientProbe, Frame = Time.frameCount };
        }

        /// <summary>A probe's light straight up and straight down.</summary>
        public static Color[] UpDown(SphericalHarmonicsL2 probe)
        {
            // Evaluates the probe in two directions: index 0 is up and index 1 is down, which is
            // how Program prints them.
            Color[] found = new Color[2];
            probe.Evaluate(new[] { Vector3.up, Vector3.down }, found);
            return found;
        }

        /// <summary>Each part's report, by part.</summary>
        public static List<KeyValuePair<string, string>> Reports()
        {
            // A fixed list in a fixed order. Program prints only the entries whose text is not
            // empty.
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Surroundings", Surroundings.Report),
                new KeyValuePair<string, string>("Eclipse", Eclipse.By.Length > 0 ? Eclipse.By + " leaves " + Eclipse.Left.ToString("F3") + " of the sun" : ""),
                new KeyValuePair<string, string>("Cockpits", Cockpits.Said()),
                new KeyValuePair<string, string>("RunwayLamps", RunwayLamps.Report),
                new KeyValuePair<string, string>("Beacons", Beacons.Report),
                new KeyValuePair<string, string>("Floodlights", Floodlights.Report),
                new KeyValuePair<string, string>("NavLights", NavLights.Report),
                new KeyValuePair<string, string>("EngineLamps", EngineLamps.Report),
                new KeyValuePair<string, string>("LitSmoke", LitSmoke.Report),
                new KeyValuePair<string, string>("CraftBeams", CraftBeams.Report),
                new KeyValuePair<string, string>("WeatherVeil", WeatherVeil.Report),
                new KeyValuePair<string, string>("Visors", Visors.Report),
                new KeyValuePair<string, string>("GroundCrew", GroundCrew.Report),
                new KeyValuePair<string, string>("DeepSky", DeepSky.Report),
                new KeyValuePair<string, string>("FarLights", FarLights.Report),
                new KeyValuePair<string, string>("FilmLook", FilmLook.Report),
                new KeyValuePair<string, string>("SunShafts", SunShafts.Report),
            };
        }

        /// <summary>The galaxy cube's colour as its faces are drawn: the plug-in's, or the game's own.</summary>
        public static string CubeColour()
        {
            // Reads the renderer's property block on the +x face. An empty block means the plug-in
            // set nothing there.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            Cube.transform.Find("GalaxyCube_PX").GetComponent<Renderer>().GetPropertyBlock(block);
            // Shows the cube's maximum colour when the block is empty, or else the block's _Color.
            return block.isEmpty ? "the game's own (max " + Cube.maxGalaxyColor + ")" : block.GetColor("_Color").ToString();
        }

        /// <summary>The plug-in's add-on objects alive now, by type name.</summary>
        public static List<string> AddonsAlive()
        {
            // The plug-in's assembly, found through a type it defines.
            Assembly plugin = typeof(Daylight).Assembly;
            // Keeps live behaviours from that assembly whose type carries KSPAddon. Each type name
            // appears once however many copies are alive.
            return UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()
                .Where(b => b.GetType().Assembly == plugin && b.GetType().GetCustomAttribute<KSPAddon>() != null)
                .Select(b => b.GetType().Name)
                .Distinct()
                .ToList();
        }

        /// <summary>The objects the plug-in made ("Natural Light …" and what hangs under them), as lines; one drawn says lit or dark.</summary>
        public static List<string> Made()
        {
            List<string> lines = new List<string>();
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                // Only top-level plug-in objects: names starting "Natural Light" whose ancestors
                // have no such name. Objects under them are counted instead.
                if (!t.name.StartsWith("Natural Light") || (t.parent != null && Ours(t.parent))) continue;
                Renderer r = t.GetComponent<Renderer>();
                // A renderer on the object adds "lit" or "dark" by whether it is enabled.
                lines.Add(t.name + " at " + t.position.ToString("F1") + (t.parent != null ? " under " + t.parent.name : "")
                    + (t.childCount > 0 ? ", " + Count(t) + " objects" : "")
                    + (r != null ? (r.enabled ? ", lit" : ", dark") : ""));
            }
            return lines;
        }

        /// <summary>The lights the plug-in made, as lines.</summary>
        public static List<string> Lights()
        {
            List<string> lines = new List<string>();
            foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                // Any light on or under an object whose name starts "Natural Light".
                if (!Ours(l.transform)) continue;
                // The range is shown to whole metres, and the colour as an RGB hex string without
                // alpha.
                lines.Add(Named(l.transform) + ": " + l.type + " " + (l.enabled ? "on" : "off") + ", intensity " + l.intensity.ToString("F3")
                    + ", colour " + ColorUtility.ToHtmlStringRGB(l.color) + ", range " + l.range.ToString("F0") + " m, at " + l.transform.position.ToString("F1"));
            }
            return lines;
        }

        static bool Ours(Transform t)
        {
            // Checks the transform itself and then every ancestor up to the root.
            for (; t != null; t = t.parent)
                if (t.name.StartsWith("Natural Light")) return true;
            return false;
        }

        static int Count(Transform t)
        {
            int n = 0;
            // Counts every child and all of its descendants. A child with two children of its own
            // counts as 3.
            for (int i = 0; i < t.childCount; i++) n += 1 + Count(t.GetChild(i));
            return n;
        }

        static string Named(Transform t)
        {
            string p = t.name;
            // Prefixes parent names until the path starts with a "Natural Light" name. A light
            // "beam" under "lamp" under "Natural Light X" becomes "Natural Light X/lamp/beam".
            for (Transform up = t.parent; up != null && !p.StartsWith("Natural Light"); up = up.parent) p = up.name + "/" + p;
            return p;
        }

        /// <summary>The game's clock: universal time moves on with the game's time.</summary>
        sealed class Clock : MonoBehaviour
        {
            void Update()
            {
                // Adds each frame's Time.deltaTime, counting from the zero set in Launch.
                Planetarium.UniversalTime += Time.deltaTime;
            }
        }
    }
}
